// Stands in for FFImageLoading.Maui: CachedImage, used by the app as an Image with caching; here it is
// MAUI's own Image (Source, SourceProperty and Aspect are Image's).
namespace FFImageLoading.Maui;

public class CachedImage : Microsoft.Maui.Controls.Image
{
}
