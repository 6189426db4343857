/*
 * Declares an empty partial application class in the EvlaNia namespace.
 */
using Microsoft.Maui.Controls;

namespace EvlaNia;

public partial class App : Application
{
	public App()
	{
	}
}
