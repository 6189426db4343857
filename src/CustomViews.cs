/*
 * Custom MAUI views used by pages: a date tile that splits a ten-character date string into a day
 * line over a coloured month abbreviation, a fixed-text offline banner, an image tinted through a
 * toolkit behavior, and a template selector for list views. The selector builds its three cell
 * templates once from a ControlItem and hands one out per ListItem by checking the item's details
 * field for section markers. The standard cell binds caption, details, icon, badge and up to three
 * swipe actions to ListItem properties. Invoking a swipe action calls a web service and patches
 * the cell from the JSON reply.
 */
using CommunityToolkit.Maui.Behaviors;
using Microsoft.Maui.Controls.Shapes;
using System;

namespace TelroRel {
    public class DateFrame : Frame {
        /// <summary>
        /// Two-way string property holding the date. It has no CLR wrapper, so the change handler
        /// reads it back with GetValue.
        /// </summary>
        public static BindableProperty DateValueProperty = BindableProperty.Create("DateValue", typeof(string), typeof(DateFrame), "", BindingMode.TwoWay);
        Label labelTag, labelMonat;
        /// <summary>
        /// Three letters per month in calendar order, so month n starts at index (n-1)*3; for month
        /// 3 the slice is Substring(6, 3).
        /// </summary>
        const string Monate = "JanFebMärAprMaiJunJulAugSepOktNovDez";
        /// <summary>
        /// Zero padding and clipped bounds let the month strip fill the bottom edge inside the
        /// rounded corners.
        /// </summary>
        public DateFrame() {
            BorderColor = Colors.Gray;
            BackgroundColor = Colors.White;
            Margin = new Thickness(10);
            Padding = 0;
            HasShadow = false;
            CornerRadius = 8;
            IsClippedToBounds = true;
            VerticalOptions = LayoutOptions.Start;
            VerticalStackLayout vsl = new VerticalStackLayout() { Spacing = 0 };
            labelTag = new Label { Margin = 0, Padding = 0, HorizontalTextAlignment = TextAlignment.Center, FontSize = 16, TextColor = Colors.Black };
            vsl.Children.Add(labelTag);
            labelMonat = new Label { BackgroundColor = Color.FromArgb("b00000"), TextColor = Colors.White, Margin = 0, Padding = 0, HorizontalTextAlignment = TextAlignment.Center, FontSize = 12 };
            vsl.Children.Add(labelMonat);
            Content = vsl;
        }
        protected override void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = null) {
            base.OnPropertyChanged(propertyName);
            // Only changes to DateValue refresh the labels; the bindable property raises this
            // override under its registered name.
            if(propertyName == "DateValue") {
                string DateValue = (string)GetValue(DateValueProperty);
                // A value that is null or not exactly ten characters long leaves both labels
                // unchanged.
                if(DateValue != null && DateValue.Length == 10) {
                    // Characters 5–6 are parsed as the month and the text from index 8 on is the
                    // day, matching a year-month-day layout. Convert.ToInt32 throws a
                    // FormatException if those two characters are not a number.
                    int monat = Convert.ToInt32(DateValue.Substring(5, 2));
                    labelTag.Text = DateValue.Substring(8);
                    // A month outside 1–12 still updates the day but keeps the previous month
                    // text.
                    if(monat >= 1 && monat <= 12) {
                        labelMonat.Text = Monate.Substring(monat * 3 - 3, 3);
                    }
                }
            }
        }
    }
    /// <summary>
    /// Fixed-text label stating there is no internet connection, styled as a gold strip with a
    /// small bottom margin; nothing in it is bound.
    /// </summary>
    class NetworkLabel : Label {
        public NetworkLabel() {
            Text = "keine Verbindung zum Internet";
            Padding = 4;
            Margin = new Thickness(0, 0, 0, 3);
            BackgroundColor = Colors.Gold;
            TextColor = Colors.Black;
        }
    }
    public class TintedImage : Image {
        public static readonly BindableProperty TintColorProperty = BindableProperty.Create(propertyName: nameof(TintColor), returnType: typeof(Color), declaringType: typeof(TintedImage), defaultValue: default(Color), defaultBindingMode: BindingMode.OneWay, propertyChanged: OnTintColorPropertyChanged);
        public Color TintColor {
            get => (Color)GetValue(TintColorProperty);
            set => SetValue(TintColorProperty, value);
        }
        static void OnTintColorPropertyChanged(BindableObject bindable, object oldValue, object newValue) {
            // The existing tint behaviors are copied with ToList before removal, because changing
            // Behaviors while enumerating it would throw.
            var image = (TintedImage)bindable;
            // A new colour replaces the tint of the one before.
            foreach (var tint in image.Behaviors.OfType<IconTintColorBehavior>().ToList()) image.Behaviors.Remove(tint);
            // Afterwards exactly one IconTintColorBehavior remains, holding the new colour.
            image.Behaviors.Add(new IconTintColorBehavior { TintColor = (Color)newValue });
        }
    }
    /// <summary>
    /// The three templates are created once per selector, so all items with the same marker share a
    /// template, while each template builds a fresh cell every time it is used.
    /// </summary>
    public class ListViewTemplateSelector : DataTemplateSelector {
        DataTemplate std, section, sectionmsc;
        public ListViewTemplateSelector(ControlItem ctl, int spalte1, LayoutPage layoutPage) {
            std = ListViewDataTemplate(ctl, spalte1, layoutPage);
            section = ListViewDataSection(ctl);
            sectionmsc = ListViewDataSectionMSC(ctl);
        }
        /// <summary>
        /// Items that are not ListItem get no template. A details value equal to a section marker
        /// picks a section cell; anything else gets the standard cell.
        /// </summary>
        protected override DataTemplate OnSelectTemplate(object item, BindableObject container) {
            ListItem li = item as ListItem;
            if(li == null)
                return null;
            if(li.details == "#SECTION#")
                return section;
            if(li.details == "#SECTIONMSC#")
                return sectionmsc;
            return std;
        }
        DataTemplate ListViewDataTemplate(ControlItem ctl, int spalte1, LayoutPage layoutPage) {
            return new DataTemplate(() => {
                Grid grid = new Grid();
                // Columns hold the icon at the caller's width spalte1, caption and details in the
                // remaining width, and the badge at a fixed 40. Two equal rows put caption above
                // details, while icon and badge span both rows.
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = spalte1 });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = 40 });
                grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
                grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

                Label caption = new Label();
                if(Config.Font == "")
                    caption.FontAttributes = FontAttributes.Bold;
                caption.VerticalOptions = LayoutOptions.Start;
                caption.Margin = new Thickness(0, Common.GetSizeMargin(), 0, 0);
                caption.SetBinding(Label.TextProperty, "caption");
                caption.SetBinding(Label.TextColorProperty, "captioncolor");
                caption.FontSize = Common.GetFontSize(typeof(Label), 0);
                Common.SetFont(caption);
                Label details = new Label();
                details.Margin = new Thickness(0, 0, 0, Common.GetSizeMargin());
                details.SetBinding(Label.TextProperty, "details");
                details.SetBinding(Label.TextColorProperty, "detailscolor");
                details.FontSize = Common.GetFontSize(typeof(Label), -2);
                Common.SetFont(details);
                Badge badge = new Badge(20, 10, LayoutPage.GetItemColor(ctl, AppColors.BadgeColor));
                badge.SetBinding(Badge.TextProperty, "badge");
                Image icon = new Image { Margin = new Thickness(2, 5, 8, 5), Aspect = Aspect.AspectFit, VerticalOptions = LayoutOptions.Start };
                icon.SetBinding(Image.SourceProperty, "iconsrc");
                grid.Add(icon, 0, 0);
                grid.Add(caption, 1, 0);
                grid.Add(details, 1, 1);
                grid.Add(badge, 2, 0);
                Grid.SetRowSpan(icon, 2);
                Grid.SetRowSpan(badge, 2);
                grid.SetBinding(VisualElement.BackgroundColorProperty, new Binding("selectedcolor"));
                SwipeView swipeView = new SwipeView();
                // Three right-hand swipe items, numbered 1–3, bind to swipecaption, swipecolor…c,
                // swipecommand and swipevisible with that number as suffix. A ListItem therefore
                // hides an action through its swipevisible flag.
                for(int i = 1; i <= 3; i++) {
                    SwipeItemView swipeItemView = new SwipeItemView();
                    Label lbl = new Label();
                    Frame f = new Frame { Content = lbl, CornerRadius = 30 };
                    f.SetBinding(VisualElement.BackgroundColorProperty, "swipecolor" + i.ToString() + "c");
                    lbl.SetBinding(Label.TextProperty, "swipecaption" + i.ToString());
                    swipeItemView.Content = f;
                    swipeItemView.Command = new Command((par) => {
                        // The bound swipecommand value is the request; without one, nothing is
                        // called.
                        if(par == null)
                            return;
                        // The command parameter passes through layoutPage.Replace before it is
                        // sent as the web service URL.
                        string url = layoutPage.Replace(par.ToString());
                        Common.CallWebservice(url, (result) => {
                            // The reply is read as a ListItem. Each field that is present
                            // overwrites the matching control of this cell directly, and absent
                            // fields leave the control as it is. The bound ListItem itself is not
                            // changed here.
                            ListItem responseItem = ReadJson.ListItem(result);
                            if(responseItem != null && responseItem.caption != null)
                                caption.Text = responseItem.caption;
                            if(responseItem != null && responseItem.details != null)
                                details.Text = responseItem.details;
                            if(responseItem != null && responseItem.color != null)
                                caption.TextColor = LayoutPage.GetItemColor(responseItem.color, AppColors.Text);
                            if(responseItem != null && responseItem.icon != null)
                                icon.Source = responseItem.icon;
                            // A returned action is wrapped in a new ControlItem so ExecuteAction
                            // can run it with the reply as the item.
                            if(responseItem != null && responseItem.action != null) {
                                ControlItem control = new ControlItem();
                                control.action = responseItem.action;
                                layoutPage.ExecuteAction(control, responseItem);
                            }
                        }, (result) => {
                            // On failure the error text is shown in an alert on the page.
                            layoutPage.Page.DisplayAlert("Fehler", result, "OK");
                        });
                    });
                    swipeItemView.SetBinding(SwipeItemView.CommandParameterProperty, "swipecommand" + i.ToString());
                    swipeItemView.SetBinding(VisualElement.IsVisibleProperty, "swipevisible" + i.ToString());
                    swipeView.RightItems.Add(swipeItemView);
                }
                // The swipe closes once an item is tapped.
                swipeView.RightItems.SwipeBehaviorOnInvoked = SwipeBehaviorOnInvoked.Close;
                swipeView.Content = grid;
                ViewCell viewCell = new ViewCell { View = swipeView };
                return viewCell;
            });
        }
        /// <summary>
        /// Section header cell made of a single label. Its margin and padding come from the
        /// control's sectionmargin and sectionpadding settings, and the padding defaults to
        /// 10,5,10,5.
        /// </summary>
        DataTemplate ListViewDataSection(ControlItem ctl) {
            return new DataTemplate(() => {
                Label classLabel = new Label();
                if(Config.Font == "")
                    classLabel.FontAttributes = FontAttributes.Bold;
                classLabel.VerticalOptions = LayoutOptions.Start;
                classLabel.Margin = ctl.GetConfigThickness("sectionmargin");
                classLabel.Padding = ctl.GetConfigThickness("sectionpadding", "10,5,10,5");
                classLabel.SetBinding(Label.TextProperty, "caption");
                classLabel.SetBinding(Label.TextColorProperty, "captioncolor");
                // For section items, detailscolor serves as the label's background rather than as
                // a text colour.
                classLabel.SetBinding(VisualElement.BackgroundColorProperty, "detailscolor");
                Common.SetFont(classLabel);
                ViewCell viewCell = new ViewCell
                {
                    View = classLabel
                };
                return viewCell;
            });
        }
        /// <summary>
        /// Cell for the #SECTIONMSC# marker; its content is whatever Controls.GetSection builds for
        /// the control, created anew for each cell.
        /// </summary>
        DataTemplate ListViewDataSectionMSC(ControlItem ctl) {
            return new DataTemplate(() => {
                View v = Controls.GetSection(ctl, false);
                ViewCell viewCell = new ViewCell
                {
                    View = v
                };
                return viewCell;
            });
        }
    }
}
