/*
 * Extends the map pin with a bindable ImageSource, null by default, so each pin can carry its own
 * image.
 */
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Maps;

namespace TelroRel
{
    public class CustomPin : Pin
    {
        public static readonly BindableProperty ImageSourceProperty = BindableProperty.Create(nameof(ImageSource), typeof(ImageSource), typeof(CustomPin), null);
        public ImageSource ImageSource
        {
            get => (ImageSource)GetValue(ImageSourceProperty);
            set => SetValue(ImageSourceProperty, value);
        }
    }
}
