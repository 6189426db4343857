/*
 * Chooses one of five carousel card layouts for each ListItem and builds that layout's views from
 * the item's bound properties. The constructor builds all five DataTemplates once, with one shared
 * tap command and one height. OnSelectTemplate only hands back those cached instances, choosing by
 * the item's caption, extra2, details and icon values. Each template's factory runs for every
 * realized item, so each card gets its own views. Each tap recognizer sends the item's bound id to
 * the shared command as its parameter.
 */
using System.Windows.Input;
using Microsoft.Maui.Controls;
using System.Text.Json;


namespace TelroRel
{
    public class CarouselTemplateSelector : DataTemplateSelector
    {
        /// <summary>
        /// Built once in the constructor and returned unchanged for every matching item; bildtext
        /// is the bild layout with an extra details row.
        /// </summary>
        private DataTemplate std;
        private DataTemplate icon;
        private DataTemplate bild;
        private DataTemplate bildtext;
        private DataTemplate image;



        /// <summary>
        /// command receives the tapped item's id. height fixes the card height for the std and icon
        /// templates and the image height for the image template.
        /// </summary>
        public CarouselTemplateSelector(ICommand command, int height)
        {
            std = StdCarouselDataTemplate(command, height);
            icon = IconCarouselDataTemplate(command, height);
            bild = BildCarouselDataTemplate(command, height);
            bildtext = BildCarouselDataTemplate(command, height, true);
            image = ImageCarouselDataTemplate(command, height);
        }

        /// <summary>
        /// Checks run in a fixed order and the first match wins. An item whose caption or extra2 is
        /// "IMAGE" gets the image template even if it has an icon, and a "BILD" caption wins over a
        /// non-empty icon. For example, caption "BILD" with details "x" returns bildtext, caption
        /// "BILD" with empty details returns bild, and any other caption with icon set returns
        /// icon. An item that is not a ListItem gets null.
        /// </summary>
        protected override DataTemplate OnSelectTemplate(object item, BindableObject container)
        {
            var listItem = item as ListItem;

            if (listItem == null)
            {
                return null;
            }

            if (listItem.caption == "IMAGE" || listItem.extra2 == "IMAGE")
            {
                return image;
            }
            else if (listItem.caption == "BILD" && !string.IsNullOrEmpty(listItem.details))
            {
                return bildtext;
            }
            else if (listItem.caption == "BILD")
            {
                return bild;
            }
            else if (!string.IsNullOrEmpty(listItem.icon))
            {
                return icon;
            }
            else
            {
                return std;
            }



        }

        /// <summary>
        /// A card with two equal star rows, caption on top and smaller details below, in a single
        /// star column that fills the card width.
        /// </summary>
        private DataTemplate StdCarouselDataTemplate(ICommand command, int height)
        {
            return new DataTemplate(() =>
            {
                // Grid erstellen

                var grid = new Grid();
                grid.ColumnDefinitions.Add(new ColumnDefinition
                {
                    Width = GridLength.Star
                });

                grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) }); // Caption

                grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) }); // Details

                // Caption-Label hinzufügen

                var captionLabel = new Label();
                if (Config.Font == "")
                {
                    captionLabel.FontAttributes = FontAttributes.Bold;
                }
                captionLabel.VerticalOptions = LayoutOptions.Start;
                captionLabel.Margin = new Thickness(0, 6, 0, 0);
                captionLabel.SetBinding(Label.TextProperty, "caption");
                captionLabel.SetBinding(Label.TextColorProperty, "captioncolor");
                Common.SetFont(captionLabel);

                // Details-Label hinzufügen
                var detailsLabel = new Label();
                detailsLabel.FontSize = 12;
                detailsLabel.Margin = new Thickness(0, 0, 0, 6);
                detailsLabel.SetBinding(Label.TextProperty, "details");
                detailsLabel.SetBinding(Label.TextColorProperty, "detailscolor");
                Common.SetFont(detailsLabel);

                grid.Add(captionLabel, 0, 0);

                grid.Add(detailsLabel, 0, 1);

                // The selected color is bound on the grid, so it paints only inside the frame's
                // padding, while the frame's own background stays white.
                grid.SetBinding(Grid.BackgroundColorProperty, new Binding("selectedcolor"));

                // ScrollView
                ScrollView scrollView = new ScrollView();
                // The ScrollView lets caption and details that are longer than the fixed card
                // height scroll inside the card.
                scrollView.Content = grid;

                // Frame
                var frame = new Frame
                {
                    Content = scrollView,
                    BorderColor = Colors.Gray,
                    BackgroundColor = Colors.White,
                    Padding = 10,
                    Margin = 8,
                    HasShadow = true,
                    CornerRadius = 20,
                };

                // Fixed height from the constructor, so every std card has the same height
                // whatever its text length.
                frame.HeightRequest = height;

                TapGestureRecognizer tapGestureRecognizer = new TapGestureRecognizer
                {
                    Command = command,
                };
                tapGestureRecognizer.SetBinding(TapGestureRecognizer.CommandParameterProperty, "id");
                // The recognizer sits on the grid, so only taps on the text area run the command
                // with the item's id; taps on the frame padding around it do not.
                grid.GestureRecognizers.Add(tapGestureRecognizer);

                var vstackLayout = new VerticalStackLayout
                {
                    Children = { frame}
                };

                return vstackLayout;
            });
        }

        /// <summary>
        /// Same card as the std template, but a 100-unit first column holds a tinted icon spanning
        /// both text rows, and caption and details move to the second column.
        /// </summary>
        private DataTemplate IconCarouselDataTemplate(ICommand command, int height)
        {
            return new DataTemplate(() =>
            {
                // Grid erstellen
                var grid = new Grid();
                grid.ColumnDefinitions.Add(new ColumnDefinition
                {
                    Width = 100
                });

                grid.ColumnDefinitions.Add(new ColumnDefinition
                {
                    Width = GridLength.Star
                });

                grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) }); // Caption

                grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) }); // Details

                // Caption-Label hinzufügen
                var captionLabel = new Label();
                if (Config.Font == "")
                {
                    captionLabel.FontAttributes = FontAttributes.Bold;
                }
                captionLabel.VerticalOptions = LayoutOptions.Start;
                captionLabel.Margin = new Thickness(0, 6, 0, 0);
                captionLabel.SetBinding(Label.TextProperty, "caption");
                captionLabel.SetBinding(Label.TextColorProperty, "captioncolor");
                Common.SetFont(captionLabel);

                // Details-Label hinzufügen
                var detailsLabel = new Label();
                detailsLabel.FontSize = 12;
                detailsLabel.Margin = new Thickness(0, 0, 0, 6);
                detailsLabel.SetBinding(Label.TextProperty, "details");
                detailsLabel.SetBinding(Label.TextColorProperty, "detailscolor");
                Common.SetFont(detailsLabel);

                var image = new TintedImage();
                image.Margin = new Thickness(7, 6, 15, 6);
                image.Aspect = Aspect.AspectFit;
                image.MinimumWidthRequest = 30;
                image.WidthRequest = 30;
                image.MinimumHeightRequest = 40;
                // The icon requests 30 by 50 and aligns to the top of its span. With its left
                // margin of 7 and right margin of 15 it uses 52 of the column's 100 units across.
                image.HeightRequest = 50;
                image.VerticalOptions = LayoutOptions.Start;

                image.SetBinding(Image.SourceProperty, "icon");
                // tintcolor recolors each item's icon through TintedImage's TintColorProperty.
                image.SetBinding(TintedImage.TintColorProperty, "tintcolor");

                grid.Add(image, 0, 0);
                grid.Add(captionLabel, 1, 0);

                grid.Add(detailsLabel, 1, 1);

                // A row span of 2 sets the icon beside both the caption row and the details row
                // instead of only the caption row.
                Grid.SetRowSpan(image, 2);

                grid.SetBinding(Grid.BackgroundColorProperty, new Binding("selectedcolor"));

                // ScrollView
                ScrollView scrollView = new ScrollView();
                scrollView.Content = grid;

                // Frame
                var frame = new Frame
                {
                    Content = scrollView,
                    BorderColor = Colors.Gray,
                    BackgroundColor = Colors.White,
                    Padding = 10,
                    Margin = 8,
                    HasShadow = true,
                    CornerRadius = 20,
                };

                frame.HeightRequest = height;

                TapGestureRecognizer tapGestureRecognizer = new TapGestureRecognizer
                {
                    Command = command,
                };
                tapGestureRecognizer.SetBinding(TapGestureRecognizer.CommandParameterProperty, "id");

                grid.GestureRecognizers.Add(tapGestureRecognizer);

                var vstackLayout = new VerticalStackLayout
                {
                    Children = { frame}
                };

                return vstackLayout;

            });
        }


        /// <summary>
        /// A frameless picture layout. When detailsFlag is true, a second Auto row adds centered
        /// details text under the picture. Both rows are Auto, so the grid takes the natural
        /// heights of the image and the label.
        /// </summary>
        private DataTemplate BildCarouselDataTemplate(ICommand command, int height, bool detailsFlag = false)
        {
            return new DataTemplate(() =>
            {
                // Grid erstellen
                var grid = new Grid();

                

                // Image erstellen
                var image = new Image();

                image.Margin = new Thickness(0);
                image.Aspect = Aspect.AspectFit;
                image.MinimumWidthRequest = 30;
                image.VerticalOptions = LayoutOptions.Start;

                // Image-Quelle setzen
                image.SetBinding(Image.SourceProperty, "icon");




                grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

                if (detailsFlag)
                {
                    // Details-Label hinzufügen

                    var detailsLabel = new Label();

                    detailsLabel.FontSize = 12;

                    detailsLabel.HorizontalTextAlignment = TextAlignment.Center;
                    detailsLabel.Margin = new Thickness(0, 0, 0, 0);
                    detailsLabel.SetBinding(Label.TextProperty, "details");
                    detailsLabel.SetBinding(Label.TextColorProperty, "detailscolor");
                    Common.SetFont(detailsLabel);

                    grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

                    grid.Add(image, 0, 0);
                    grid.Add(detailsLabel, 0, 1);


                }
                else
                {
                    // Without a position, the image goes to column 0, row 0, which is the single
                    // Auto row.
                    grid.Add(image);
                }

                TapGestureRecognizer tapGestureRecognizer = new TapGestureRecognizer
                {
                    Command = command,
                };

                tapGestureRecognizer.SetBinding(TapGestureRecognizer.CommandParameterProperty, "id");
                // Only the image carries the tap recognizer, so tapping the details text under it
                // runs no command.
                image.GestureRecognizers.Add(tapGestureRecognizer);
                return grid;
            });
        }

        /// <summary>
        /// A bare image with no grid or frame. Its height comes from the constructor, and AspectFit
        /// scales the picture to fit within that height.
        /// </summary>
        private DataTemplate ImageCarouselDataTemplate(ICommand command, int height)
        {
            return new DataTemplate(() =>
            {
                // Image erstellen
                var image = new Image();

                // Image-Eigenschaften setzen
                image.Margin = new Thickness(0);
                image.Aspect = Aspect.AspectFit;
                image.MinimumWidthRequest = 30;
                image.HeightRequest = height;
                image.VerticalOptions = LayoutOptions.Start;

                // Image-Quelle setzen
                image.SetBinding(Image.SourceProperty, "icon");

                TapGestureRecognizer tapGestureRecognizer = new TapGestureRecognizer
                {
                    Command = command,
                };

                tapGestureRecognizer.SetBinding(TapGestureRecognizer.CommandParameterProperty, "id");
                image.GestureRecognizers.Add(tapGestureRecognizer);


                return image;

            });
        }


    }
}
