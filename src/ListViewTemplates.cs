/*
 * Builds .NET MAUI DataTemplates for list rows: a framed card with image, caption and details, a
 * lone image, and two grid rows whose columns come from a pipe-separated spec string of
 * "kind:width" entries. Each template's factory lambda runs once per created row, so the spec is
 * split and the views are built again for every row. All content binds by property name to the
 * row's binding context, such as caption, details, icon, extraN, badge and id. The two table
 * variants share the same parsing. They differ in button sizing, in whether the grid is wrapped in
 * a ViewCell, and in a whole-row tap gesture.
 */
using System.Windows.Input;

namespace TelroRel;

public class ListViewTemplates
{
    /// <summary>
    /// Lists
    /// </summary>
    static public DataTemplate ListViewBoxTemplate(ControlItem ctl)
    {
        return new DataTemplate(() =>
        {
            VerticalStackLayout layout = new VerticalStackLayout();

            Label label1 = new Label();

            // Bold is applied only when Config.Font equals the empty string; otherwise the caption
            // keeps default attributes. Common.SetFont runs afterwards in both cases.
            if(Config.Font == "")
            {
                label1.FontAttributes = FontAttributes.Bold;
            }


            label1.VerticalOptions = LayoutOptions.Start;
            label1.Margin = new Thickness(10, 6, 10, 0);
            label1.SetBinding(Label.TextProperty, "caption");
            label1.SetBinding(Label.TextColorProperty, "captioncolor");
            
            Common.SetFont(label1);

            Label label2 = new Label() { FontSize = 12 };
            label2.Margin = new Thickness(10, 0, 10, 10);

            label2.SetBinding(Label.TextProperty, "details");
            label2.SetBinding(Label.TextColorProperty, "detailscolor");

            Common.SetFont(label2);

            // The image is added first, so the stack shows it above the caption and the details.
            ImageFit image = new ImageFit();
            image.Margin = new Thickness(0, 0, 0, 6);
            image.Aspect = Aspect.AspectFit;
            image.SetBinding(Image.SourceProperty, "icon");

            layout.Add(image);
            layout.Add(label1);
            layout.Add(label2);

            // IsClippedToBounds with CornerRadius 8 keeps the image inside the rounded card
            // corners.
            Frame frame = new Frame
            {
                Content = layout,
                BorderColor = Colors.Gray,
                BackgroundColor = Colors.White,
                Margin = 8,
                Padding = 0,
                HasShadow = true,
                CornerRadius = 8,
                IsClippedToBounds = true
            };

            return new ViewCell
            {
                View = frame
            };
        });
    }
    static public DataTemplate ListViewImageTemplate(ControlItem ctl)
    {
        return new DataTemplate(() =>
        {
            ImageFit image = new ImageFit();

            // With no ControlItem the margin is fixed; otherwise the "marginitem" setting is used,
            // falling back to the same "0,0,0,6" default.
            if(ctl == null)
            {
                image.Margin = new Thickness(0, 0, 0, 6);
            }
            else
            {
                image.Margin = ctl.GetConfigThickness("marginitem", "0,0,0,6");
            }
            // AspectFill lets the image fill its cell and crop, unlike the AspectFit used by the
            // card template.
            image.Aspect = Aspect.AspectFill;
            image.SetBinding(Image.SourceProperty, "icon");

            return new ViewCell
            {
                View = image
            };
        });
    }

    static public DataTemplate ListViewTableTemplate(string value,ICommand command)
    {
        return new DataTemplate(() =>
        {
            // Spec example: "image60:auto|label:*|button:120". Every entry must contain a colon,
            // because td[1] is read for the column width.
            string[] list = value.Split('|');

            bool secondRow = false;

            // Any entry that starts with "label2" switches the grid to two star-height rows, so
            // the other cells are made to span both rows.
            foreach(string item in list)
            {
                if(item.StartsWith("label2"))
                    secondRow = true;
            }

            Grid grid = new Grid();
            grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

            if(secondRow)
                grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });


            // Each entry adds one column, in spec order. "*" gives a star width and "auto" gives
            // auto width; any other value is parsed by Convert.ToInt32 as an absolute width, so
            // non-numeric text throws FormatException. For "label:*|button:120" the grid gets a
            // star column and a 120-unit column.
            foreach (string item in list)
            {
                string[] td = item.Split(':');
                ColumnDefinition column;
                if(td[1] == "*")
                    column = new ColumnDefinition { Width = GridLength.Star };
                else if(td[1] == "auto")
                    column = new ColumnDefinition { Width = GridLength.Auto };
                else
                    column = new ColumnDefinition { Width = Convert.ToInt32(td[1]) };

                grid.ColumnDefinitions.Add(column);
            }

            // i is the 1-based entry position. Entry i binds to "extra" + i and goes into column i
            // - 1, so the third entry binds extra3 in column 2.
            int i = 0;
            foreach (string item in list)
            {
                string[] td = item.Split(':');

                i++;
                // label2 stacks a bold label bound to extraN in row 0 over a label in row 1. The
                // second label is always bound to extra5, whatever the entry's position.
                if (td[0] == "label2")
                {
                    Label label = new Label();
                    label.FontAttributes = FontAttributes.Bold;
                    label.TextColor = Colors.Black;
                    label.VerticalOptions = LayoutOptions.Start;
                    label.Margin = new Thickness(0, 6, 0, 0);
                    label.SetBinding(Label.TextProperty, "extra" + i.ToString());
                    Common.SetFont(label);
                    grid.Add(label, i - 1, 0);

                    Label label2 = new Label();
                    label2.TextColor = Colors.Black;
                    label2.VerticalOptions = LayoutOptions.Start;
                    label2.Margin = new Thickness(0, 0, 0, 0);
                    label2.SetBinding(Label.TextProperty, "extra5");
                    Common.SetFont(label2);
                    grid.Add(label2, i - 1, 1);
                }
                else if (td[0].StartsWith("label"))
                {
                    Label label = new Label();
                    label.FontAttributes = td[0] == "labelbold" ? FontAttributes.Bold : FontAttributes.None;
                    label.VerticalOptions = LayoutOptions.Start;
                    label.Margin = new Thickness(0, 6, 0, 0);
                    label.SetBinding(Label.TextProperty, "extra" + i.ToString());
                    Common.SetFont(label);
                    grid.Add(label, i - 1, 0);

                    if (secondRow)
                        Microsoft.Maui.Controls.Grid.SetRowSpan(label, 2);
                }
                else if (td[0].StartsWith("image"))
                {
                    // "image" alone gives a height of 50. Digits after the five letters set the
                    // height, so "image80" gives 80.
                    int height = td[0].Length == 5 ? 50 : Convert.ToInt32(td[0].Substring(5));

                    Image image = new Image
                    {
                        Margin = new Thickness(7, 6, 15, 6),
                        Aspect = Aspect.AspectFit,
                        HeightRequest = height,
                        VerticalOptions = LayoutOptions.Start
                    };
                    image.SetBinding(Image.SourceProperty, "extra" + i.ToString());
                    grid.Add(image, i - 1, 0);

                    if (secondRow)
                        Microsoft.Maui.Controls.Grid.SetRowSpan(image, 2);
                } else if(td[0] == "button")
                {
                    // Every button shares the one command. Binding CommandParameter to "id" passes
                    // the tapped row's id to it.
                    Button button = LayoutPage.GetButton();

                    button.FontSize = 12;
                    button.HeightRequest = 50;
                    button.LineBreakMode = LineBreakMode.WordWrap;
                    button.SetBinding(Button.TextProperty, "extra" + i.ToString());
                    button.SetBinding(Button.TextColorProperty, "captioncolor");
                    button.SetBinding(Button.BackgroundColorProperty, "backgroundcolor");
                    button.SetBinding(Button.IsVisibleProperty, "isvisible");

                    button.SetBinding(Button.CommandParameterProperty, "id");
                    button.Margin = new Thickness(0);
                    button.Padding = new Thickness(0);
                    button.Command = command;

                    grid.Add(button, i - 1, 0);

                    if (secondRow)
                        Microsoft.Maui.Controls.Grid.SetRowSpan(button, 2);

                }
                else if (td[0] == "date")
                {
                    // The DateFrame takes its value from the entry's extraN property.
                    DateFrame frame = new DateFrame();
                    frame.SetBinding(DateFrame.DateValueProperty, "extra" + i.ToString());
                    grid.Add(frame, i - 1, 0);

                    if (secondRow)
                        Microsoft.Maui.Controls.Grid.SetRowSpan(frame, 2);
                } else if(td[0] == "badge")
                {
                    // The badge binds to the fixed "badge" property, so its position in the spec
                    // only selects its column.
                    Badge badge = new Badge(20, 10, AppColors.BadgeColor);
                    badge.SetBinding(Badge.TextProperty, "badge");
                    grid.Add(badge, i - 1, 0);

                    if (secondRow)
                        Microsoft.Maui.Controls.Grid.SetRowSpan(badge, 2);
                }
            }

            // The grid is wrapped in a ViewCell, as the other ListView templates are.
            return new ViewCell
            {
                View = grid
            };
        });
    }
    /// <summary>
    /// Same spec format and column parsing as ListViewTableTemplate. Here the command is optional,
    /// the grid is returned without a ViewCell, and a row tap is added when there is no button
    /// column.
    /// </summary>
    static public DataTemplate ListViewTableTemplateGrid(string value,ICommand command = null)
    {
        return new DataTemplate(() =>
        {
            string[] list = value.Split('|');

            bool secondRow = false;

            foreach (string item in list)
            {
                if (item.StartsWith("label2"))
                    secondRow = true;
            }

            Grid grid = new Grid();
            grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

            if (secondRow)
                grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });


            foreach (string item in list)
            {
                string[] td = item.Split(':');
                ColumnDefinition column;
                if (td[1] == "*")
                    column = new ColumnDefinition { Width = GridLength.Star };
                else if (td[1] == "auto")
                    column = new ColumnDefinition { Width = GridLength.Auto };
                else
                    column = new ColumnDefinition { Width = Convert.ToInt32(td[1]) };

                grid.ColumnDefinitions.Add(column);
            }

            int i = 0;

            // A button column is detected by the "button:" prefix, which matches the exact
            // "button" kind used when placing cells.
            bool anyButton = false;
            foreach (string item in list)
            {
                if(item.StartsWith("button:"))
                    anyButton = true;
            }

            foreach (string item in list)
            {
                string[] td = item.Split(':');

                i++;
                // Unlike the table template, neither label here sets a text color, so both keep
                // their default color.
                if (td[0] == "label2")
                {
                    Label label = new Label();
                    label.FontAttributes = FontAttributes.Bold;
                    label.VerticalOptions = LayoutOptions.Start;
                    label.Margin = new Thickness(0, 6, 0, 0);
                    label.SetBinding(Label.TextProperty, "extra" + i.ToString());
                    Common.SetFont(label);
                    grid.Add(label, i - 1, 0);

                    Label label2 = new Label();
                    label2.VerticalOptions = LayoutOptions.Start;
                    label2.Margin = new Thickness(0, 0, 0, 0);
                    label2.SetBinding(Label.TextProperty, "extra5");
                    Common.SetFont(label2);
                    grid.Add(label2, i - 1, 1);
                }
                else if (td[0].StartsWith("label"))
                {
                    Label label = new Label();
                    label.FontAttributes = td[0] == "labelbold" ? FontAttributes.Bold : FontAttributes.None;
                    label.VerticalOptions = LayoutOptions.Start;
                    label.Margin = new Thickness(0, 6, 0, 0);
                    label.SetBinding(Label.TextProperty, "extra" + i.ToString());
                    Common.SetFont(label);
                    grid.Add(label, i - 1, 0);

                    if (secondRow)
                        Microsoft.Maui.Controls.Grid.SetRowSpan(label, 2);
                }
                else if (td[0].StartsWith("image"))
                {
                    int height = td[0].Length == 5 ? 50 : Convert.ToInt32(td[0].Substring(5));

                    Image image = new Image
                    {
                        Margin = new Thickness(7, 6, 15, 6),
                        Aspect = Aspect.AspectFit,
                        HeightRequest = height,
                        VerticalOptions = LayoutOptions.Start
                    };
                    image.SetBinding(Image.SourceProperty, "extra" + i.ToString());
                    grid.Add(image, i - 1, 0);

                    if (secondRow)
                        Microsoft.Maui.Controls.Grid.SetRowSpan(image, 2);
                }
                else if (td[0] == "button")
                {
                    // This button is 20 high with a margin of 10, and it keeps the font size and
                    // padding that LayoutPage.GetButton gives it.
                    Button button = LayoutPage.GetButton();

                    button.HeightRequest = 20;
                    button.SetBinding(Button.TextProperty, "extra" + i.ToString());
                    button.SetBinding(Button.TextColorProperty, "captioncolor");
                    button.SetBinding(Button.BackgroundColorProperty, "backgroundcolor");
                    button.SetBinding(Button.IsVisibleProperty, "isvisible");
                    button.SetBinding(Button.CommandParameterProperty, "id");
                    button.Margin = new Thickness(10);
                    button.Command = command;

                    grid.Add(button, i - 1, 0);

                    if (secondRow)
                        Microsoft.Maui.Controls.Grid.SetRowSpan(button, 2);

                }
                else if (td[0] == "date")
                {
                    DateFrame frame = new DateFrame();
                    frame.SetBinding(DateFrame.DateValueProperty, "extra" + i.ToString());
                    grid.Add(frame, i - 1, 0);

                    if (secondRow)
                        Microsoft.Maui.Controls.Grid.SetRowSpan(frame, 2);
                }
                else if (td[0] == "badge")
                {
                    Badge badge = new Badge(20, 10, AppColors.BadgeColor);
                    badge.SetBinding(Badge.TextProperty, "badge");
                    grid.Add(badge, i - 1, 0);

                    if (secondRow)
                        Microsoft.Maui.Controls.Grid.SetRowSpan(badge, 2);
                }
            }

            // The whole row becomes tappable only when there is no button column and a command was
            // passed. The gesture also sends the row's id, so one handler serves both cases.
            if(!anyButton && command != null)
            {
                TapGestureRecognizer gesture = new TapGestureRecognizer();
                gesture.Command = command;
                gesture.SetBinding(TapGestureRecognizer.CommandParameterProperty, "id");

                grid.GestureRecognizers.Add(gesture);
            }
            // The grid itself is the template's content, not a ViewCell.
            return grid;
        });
    }
}
