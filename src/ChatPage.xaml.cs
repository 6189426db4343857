/*
 * Picks a chat row layout for each ChatItem from its one-character Typ and builds the row's views
 * from the item's bound properties. All seven templates are created once in the constructor and
 * reused. The passed command is wired only into the image and back-button templates, which send
 * the item's id on tap. The button template instead binds its command from each item.
 */
using System.Runtime.CompilerServices;
using System.Windows.Input;
using Microsoft.Maui.Controls.Shapes;

namespace TelroRel;

public class ChatTemplateSelector : DataTemplateSelector
{

    private DataTemplate center;
    private DataTemplate left;
    private DataTemplate right;
    private DataTemplate image;
    private DataTemplate video;
    private DataTemplate button;
    private DataTemplate backbutton;


    /// <summary>
    /// Left and right message bubbles share one factory. Margins of 10 and 60 push "l" bubbles
    /// toward the left edge and "r" bubbles toward the right edge.
    /// </summary>
    public ChatTemplateSelector(ICommand command)
    {
        center = CenterDataTemplate();
        left = MessageDataTemplate(10, 60);
        right = MessageDataTemplate(60, 10);
        image = ImageDataTemplate(command);
        video = VideoDataTemplate();
        button = ButtonDataTemplate();
        backbutton = BackButtonDataTemplate(command);
    }

    /// <summary>
    /// Typ is compared case-sensitively against l, r, i, v, b and #. Any other value, including
    /// null, falls through to the centered text template, and an item that is not a ChatItem yields
    /// null.
    /// </summary>
    protected override DataTemplate OnSelectTemplate(object item, BindableObject container)
    {
        var msg = item as ChatItem;

        if (msg == null)
        {
            return null;
        }

        if (msg.Typ == "l")
        {
            return left;
        }
        else if (msg.Typ == "r")
        {
            return right;
        }
        else if (msg.Typ == "i")
        {
            return image;
        }
        else if (msg.Typ == "v")
        {
            return video;
        }
        else if (msg.Typ == "b")
        {
            return button;
        }
        else if (msg.Typ == "#")
        {
            return backbutton;
        }
        else
        {
            return center;
        }
    }

    // Methode zur Erstellung von DataTemplate für Nachrichten
    private DataTemplate MessageDataTemplate(int left, int right)
    {
        return new DataTemplate(() =>
        {
            var label = new Label();
            label.SetBinding(Label.FormattedTextProperty, "Text");
            label.Margin = new Thickness(0);
            // The frame has no padding and the label adds 10, so the bound Color fills the whole
            // bubble around the text.
            label.Padding = new Thickness(10);
            label.FontSize = Common.GetFontSize(typeof(Label), 0);

            var frame = new Frame();
            frame.SetBinding(VisualElement.BackgroundColorProperty, "Color");
            // left and right become the outer margins, which leaves a gap 50 units wider on one
            // side of the bubble than on the other.
            frame.Margin = new Thickness(left, 10, right, 0);
            frame.Padding = new Thickness(0);
            frame.HasShadow = false;
            frame.CornerRadius = 10;
            frame.VerticalOptions = LayoutOptions.Fill;
            // Clipping keeps the label inside the frame's 10-unit rounded corners.
            frame.IsClippedToBounds = true;

            frame.Content = label;

            // On iOS the frame is wrapped in a VerticalStackLayout; on other platforms the frame
            // itself is the row.
            if (Common.iOS == false)
            {
                return frame;
            }
            var stack = new VerticalStackLayout();
            stack.Add(frame);

            return stack;

        });
    }

    private DataTemplate BackButtonDataTemplate(ICommand command)
    {
        return new DataTemplate(() =>
        {
            var image = new FFImageLoading.Maui.CachedImage();
            // Every # item shows the same fixed icon; only the id passed with the tap comes from
            // the item.
            image.Source = "sf_foreward.png";
            image.HeightRequest = 20;           
            image.Margin = new Thickness(0,0,0,10);

            TapGestureRecognizer tapGestureRecognizer = new TapGestureRecognizer
            {
                Command = command,
            };

            tapGestureRecognizer.SetBinding(TapGestureRecognizer.CommandParameterProperty, "id");
            image.GestureRecognizers.Add(tapGestureRecognizer);

            return image;
        });
    }





    // Methode zur Erstellung von DataTemplate für zentrierte Texte
    private DataTemplate CenterDataTemplate()
    {
        return new DataTemplate(() =>
        {
            // Centered text whose background color comes from the item, inset by 10 on both sides.
            var label = new Label();
            label.SetBinding(Label.FormattedTextProperty, "Text");
            label.SetBinding(Label.BackgroundColorProperty, "Color");
            label.HorizontalTextAlignment = TextAlignment.Center;
            label.Margin = new Thickness(10, 0, 10, 0);
            return label;
        });
    }

    // Methode zur Erstellung von DataTemplate für Bilder

    private DataTemplate ImageDataTemplate(ICommand command)
    {
        return new DataTemplate(() =>
        {
            var image = new FFImageLoading.Maui.CachedImage();

            image.Margin = new Thickness(10, 5, 10, 5);
            image.Aspect = Aspect.AspectFit;
            image.SetBinding(FFImageLoading.Maui.CachedImage.SourceProperty, "ImageSource");
            // Minimum and requested height are both 200, so every chat image row has the same
            // height, with the picture scaled to fit by AspectFit.
            image.MinimumHeightRequest = 200;
            image.HeightRequest = 200;

            TapGestureRecognizer tapGestureRecognizer = new TapGestureRecognizer
            {
                Command = command,
            };

            tapGestureRecognizer.SetBinding(TapGestureRecognizer.CommandParameterProperty, "id");
            image.GestureRecognizers.Add(tapGestureRecognizer);

            return image;
        });
    }

    // Methode zur Erstellung von DataTemplate für Videos
    private DataTemplate VideoDataTemplate()
    {
        return new DataTemplate(() =>
        {
            // The video player takes its source from VideoSrc and gets no tap recognizer, unlike
            // the image rows.
            var image = new CommunityToolkit.Maui.Views.MediaElement();
            image.SetBinding(CommunityToolkit.Maui.Views.MediaElement.SourceProperty, "VideoSrc");
            image.MinimumHeightRequest = 250;
            image.HeightRequest = 250;
            image.Margin = new Thickness(10, 5, 10, 5);
            return image;
        });
    }

    // Methode zur Erstellung von DataTemplate für Schaltflächen
    private DataTemplate ButtonDataTemplate()
    {
        return new DataTemplate(() =>
        {
            var button = new Button();
            button.Margin = new Thickness(10, 10, 10, 10);
            button.SetBinding(Button.TextProperty, "ButtonText");
            // The button runs the command bound from the item's own Command property, not the
            // command passed to the selector.
            button.SetBinding(Button.CommandProperty, "Command");
            return button;
        });
    }
}
