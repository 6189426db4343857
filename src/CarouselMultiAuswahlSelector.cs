using System.Windows.Input;
using CommunityToolkit.Maui.Views;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;

namespace TelroRel
{
    /// <summary>
    /// Cards of the carousel with the files chosen for an upload (MultiAuswahl): a picture, a
    /// video player or, for any other file, its name. Tapping a card sends its filename to the
    /// command, which offers to remove the file.
    /// </summary>
    public class CarouselMultiAuswahlSelector : DataTemplateSelector
    {
        DataTemplate image, video, document;

        public CarouselMultiAuswahlSelector(ICommand command)
        {
            image = ImageDataTemplate(command);
            video = VideoDataTemplate(command);
            document = DocumentDataTemplate(command);
        }

        protected override DataTemplate OnSelectTemplate(object item, BindableObject container)
        {
            // Items of any other type get no template.
            MultiAuswahl ma = item as MultiAuswahl;
            if (ma == null)
                return null;
            if (ma.isImage)
                return image;
            if (ma.isVideo)
                return video;
            return document;
        }

        DataTemplate ImageDataTemplate(ICommand command)
        {
            return new DataTemplate(() =>
            {
                Image img = new Image { Aspect = Aspect.AspectFit };
                img.SetBinding(Image.SourceProperty, "image");
                return Card(img, command);
            });
        }

        DataTemplate VideoDataTemplate(ICommand command)
        {
            return new DataTemplate(() =>
            {
                MediaElement media = new MediaElement();
                media.SetBinding(MediaElement.SourceProperty, "video");
                return Card(media, command);
            });
        }

        DataTemplate DocumentDataTemplate(ICommand command)
        {
            return new DataTemplate(() =>
            {
                Image icon = new Image { Source = "sf_file.png", WidthRequest = 40, HeightRequest = 40 };
                Label name = new Label { TextColor = AppColors.Text, HorizontalTextAlignment = TextAlignment.Center, LineBreakMode = LineBreakMode.MiddleTruncation };
                name.SetBinding(Label.TextProperty, "filename");
                Common.SetFont(name);
                Label extension = new Label { TextColor = AppColors.Text, FontSize = 12, HorizontalTextAlignment = TextAlignment.Center };
                extension.SetBinding(Label.TextProperty, "extension");
                VerticalStackLayout layout = new VerticalStackLayout { Spacing = 4, VerticalOptions = LayoutOptions.Center, Children = { icon, name, extension } };
                return Card(layout, command);
            });
        }

        /// <summary>
        /// Frames the content; the tap on the card, not on the content, carries the filename, so
        /// it also works beside a picture or a player.
        /// </summary>
        static View Card(View content, ICommand command)
        {
            Frame frame = new Frame
            {
                Content = content,
                BorderColor = Colors.Gray,
                BackgroundColor = Colors.White,
                Padding = 4,
                HasShadow = false,
                CornerRadius = 8,
                IsClippedToBounds = true
            };
            TapGestureRecognizer tap = new TapGestureRecognizer { Command = command };
            tap.SetBinding(TapGestureRecognizer.CommandParameterProperty, "filename");
            frame.GestureRecognizers.Add(tap);
            return frame;
        }
    }
}
