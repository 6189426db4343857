/*
 * Draws a round colored marker with centered text, and the marker's visibility and width follow
 * its Text property. The constructor stacks a BoxView and a Label, both stretched to fill the
 * layout. It then binds the label text, the layout's WidthRequest and its IsVisible to Text
 * through two converters, so setting Text is the only call needed to update the badge.
 */
using System;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Layouts;

namespace TelroRel
{
    public class Badge : AbsoluteLayout
    {
        public static readonly BindableProperty TextProperty = BindableProperty.Create(nameof(Text), typeof(string), typeof(Badge), "", BindingMode.OneWay);
        public string Text
        {
            get => (string)GetValue(TextProperty);
            set => SetValue(TextProperty, value);
        }


        protected BoxView box;
        protected Label Label;

        public Badge(double size, double fontSize, Color color)
        {
            HeightRequest = size;
            WidthRequest = HeightRequest;
            VerticalOptions = LayoutOptions.Center;
            HorizontalOptions = LayoutOptions.Center;
            box = new BoxView();
            // The radius is half the initial size, which gives a circle while width equals height.
            // When longer text widens the badge, the same radius rounds the ends into a pill.
            box.CornerRadius = HeightRequest / 2;
            box.Color = color;
            Children.Add(box);
            AbsoluteLayout.SetLayoutBounds(box, new Rect(0, 0, 1, 1));
            AbsoluteLayout.SetLayoutFlags(box, AbsoluteLayoutFlags.All);
            // The text color is copied from AppColors at construction, so later overrides do not
            // reach badges that already exist.
            Label = new Label { TextColor = AppColors.BadgeTextColor, FontSize = fontSize, HorizontalTextAlignment = TextAlignment.Center, VerticalTextAlignment = TextAlignment.Center };
            Label.SetBinding(Label.TextProperty, new Binding(nameof(Text), BindingMode.OneWay, source: this));
            Children.Add(Label);
            AbsoluteLayout.SetLayoutBounds(Label, new Rect(0, 0, 1, 1));
            AbsoluteLayout.SetLayoutFlags(Label, AbsoluteLayoutFlags.All);

            // The current WidthRequest, which equals size at this point, is captured as the
            // converter's base width before this binding takes over WidthRequest.
            SetBinding(WidthRequestProperty, new Binding(nameof(Text), BindingMode.OneWay, source: this, converter: new BadgeWidthConverter(WidthRequest)));
            SetBinding(IsVisibleProperty, new Binding(nameof(Text), BindingMode.OneWay, source: this, converter: new BadgeVisibleValueConverter()));
        }
    }

    class BadgeVisibleValueConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Null, empty or non-string values hide the badge.
            return string.IsNullOrEmpty(value as string) ? false : true;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }

    class BadgeWidthConverter : IValueConverter
    {
        const double widthRatio = 0.33;
        readonly double baseWidth;
        public BadgeWidthConverter(double baseWidth)
        {
            this.baseWidth = baseWidth;
        }
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Width grows by a third of the base for each extra character. With base 20 and text
            // "123": 20 * (1 + 0.33 * 2) = 33.2. Null, empty or one-character text keeps 20.
            if (value is string text && text.Length > 1)
            {
                return baseWidth * (1 + widthRatio * (text.Length - 1));
            }
            return baseWidth;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
