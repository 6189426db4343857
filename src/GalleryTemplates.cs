using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;

namespace TelroRel
{
    /// <summary>
    /// Item templates of the picture gallery (CollectionView of ListItem): the picture in icon
    /// over its caption.
    /// </summary>
    public static class GalleryTemplates
    {
        public static DataTemplate GalleryTemplate()
        {
            return new DataTemplate(() =>
            {
                VerticalStackLayout layout = new VerticalStackLayout { Spacing = 0 };

                // The picture fills the cell width and keeps its aspect ratio.
                ImageFit image = new ImageFit { Aspect = Aspect.AspectFit };
                image.SetBinding(Image.SourceProperty, "icon");

                Label caption = new Label { FontSize = 12, HorizontalTextAlignment = TextAlignment.Center, Margin = new Thickness(5, 2, 5, 4) };
                caption.SetBinding(Label.TextProperty, "caption");
                caption.SetBinding(Label.TextColorProperty, "captioncolor");
                // An empty caption takes no space under the picture.
                caption.SetBinding(VisualElement.IsVisibleProperty, new Binding("caption", converter: new BadgeVisibleValueConverter()));
                Common.SetFont(caption);

                layout.Add(image);
                layout.Add(caption);
                return layout;
            });
        }
    }
}
