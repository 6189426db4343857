/*
 * Builds parts of a data-driven page from lists of ControlItem entries: toolbar items (or an iOS
 * popup menu), tappable table rows, tiles and image slideshows placed in an AbsoluteLayout, HTML
 * wrappers, network-status labels and a file listing of the config folder. Every tap, toolbar
 * click and menu choice ends in ButtonClick with a ControlItem that carries the action string, so
 * the action logic lives in one place. The methods share page fields such as Page, Auswahl,
 * currentLayout, absolute, usagecount, buttonsmenu, chatBtnLabel and postFields. Slideshow timers
 * run on the application dispatcher and decide on each tick, by checking App.layoutPage and
 * usagecount, whether to keep going.
 */
using CommunityToolkit.Maui.Views;
using Microsoft.Maui.Dispatching;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Layouts;
using Microsoft.Maui.Networking;
using Microsoft.Maui.Primitives;
using System;
using Aspect = Microsoft.Maui.Aspect;
using Grid = Microsoft.Maui.Controls.Grid;
using Label = Microsoft.Maui.Controls.Label;
using Page = Microsoft.Maui.Controls.Page;

namespace TelroRel;

public partial class LayoutPage
{
    /// <summary>
    /// Builds an HTML fragment that lists the files under Common.ConfigPath/verz, each with its
    /// size in bytes from FileInfo.Length, and recurses into subfolders. The header line is written
    /// only for the top call (root true); nested calls pass root false and extend pre. For example,
    /// file "a.png" in subfolder "img" is listed as "- img/a.png (1234)". A folder that does not
    /// exist gives "".
    /// </summary>
    private string GetInfoOfflinePath(string verz, string pre = "", bool root = true)
    {
        string info = "";
        string ppath = Path.Combine(Common.ConfigPath, verz);
        if (!Directory.Exists(ppath))
        {
            return "";
        }
        DirectoryInfo parent = new DirectoryInfo(ppath);
        FileInfo[] fi = parent.GetFiles();
        if (root)
        {
            // Picks "Datei" when there is exactly one file and "Dateien" otherwise, including
            // zero.
            info += "<BR>Verzeichnis " + verz + ": " + fi.Length + " " + (fi.Length == 1 ? "Datei" : "Dateien") + "<BR>";
        }
        foreach (FileInfo f in fi)
        {
            info += "- " + pre + f.Name + " (" + f.Length + ")<BR>";
        }
        // When verz is "" the listing covers the config folder itself, and its subfolders are not
        // walked.
        if (verz != "")
        {
            foreach (var subfolder in parent.GetDirectories())
            {
                info += GetInfoOfflinePath(Path.Combine(verz, subfolder.Name), pre + subfolder.Name + "/", false);
            }
        }
        return info;
    }

    /// <summary>
    /// Adds one toolbar entry per visible control, or on iOS turns the Secondary list into a single
    /// Primary "punkte.png" button that opens a popup menu. A null list adds nothing.
    /// </summary>
    private void AddToolbarItems(List<ControlItem> list, ToolbarItemOrder order)
    {
        if (list != null)
        {
            if (Common.iOS && order == ToolbarItemOrder.Secondary)
            {
                //punkte
                var toolbarItemMore = new ToolbarItem();
                toolbarItemMore.IconImageSource = "punkte.png";
                toolbarItemMore.Order = ToolbarItemOrder.Primary;
                // The menu list is built when the button is pressed, not when it is added, so
                // visibility and the info suffix reflect the Auswahl at tap time.
                toolbarItemMore.Command = new Microsoft.Maui.Controls.Command((sender) =>
                {
                    var popup = new CommunityToolkit.Maui.Views.Popup();
                    var lvMenu = new Microsoft.Maui.Controls.ListView();
                    lvMenu.SeparatorVisibility = SeparatorVisibility.None;
                    lvMenu.Margin = new Thickness(0);
                    lvMenu.HasUnevenRows = true;
                    lvMenu.ItemTemplate = new MenuTemplateSelector();
                    lvMenu.BackgroundColor = AppColors.MenuBack;

                    List<MenuItem> items = new List<MenuItem>();
                    foreach (ControlItem ctl in list)
                    {
                        // A null result drops the control from the menu. A non-empty result is
                        // appended to the caption after ": ", so caption "Export" with info "3"
                        // reads "Export: 3".
                        string info = MainLayout.IsActionVisible(ctl, Auswahl);
                        if (info != null)
                        {
                            if (info != "")
                            {
                                info = ": " + info;
                            }
                            MenuItem mi = new MenuItem();
                            mi.caption = ctl.caption + info;
                            mi.action = ctl.action;
                            // Menu rows without an icon fall back to "sf_bill.png" so every row
                            // has an image.
                            mi.icon = string.IsNullOrEmpty(ctl.icon) ? "sf_bill.png" : ctl.icon;
                            items.Add(mi);
                        }
                    }
                    lvMenu.ItemsSource = items;
                    lvMenu.ItemSelected += async (at, e) =>
                    {
                        if (e.SelectedItem is MenuItem selectedMenuItem)
                        {
                            // Rows whose action is "-" or "#" do nothing when picked.
                            if (selectedMenuItem.action != "-" && selectedMenuItem.action != "#")         // Seperator
                            {
                                ControlItem ctl = new ControlItem();
                                // The popup is awaited closed before ButtonClick runs, so any
                                // navigation or dialog the action starts does not happen under an
                                // open popup.
                                await popup.CloseAsync();
                                ctl.action = selectedMenuItem.action;
                                // Only the action is copied into a fresh ControlItem, so
                                // ButtonClick sees none of the other fields of the original
                                // control.
                                ButtonClick(ctl);
                            }
                        }
                    };

                    var frame = new Microsoft.Maui.Controls.Frame();
                    frame.Margin = new Thickness(0);
                    frame.Padding = new Thickness(0);
                    frame.Content = lvMenu;
                    popup.Content = frame;
                    popup.VerticalOptions = Microsoft.Maui.Primitives.LayoutAlignment.Center;
                    popup.HorizontalOptions = Microsoft.Maui.Primitives.LayoutAlignment.Fill;
                    this.Page.ShowPopup(popup);
                });
                Page.ToolbarItems.Add(toolbarItemMore);
            }
            else
            {
                foreach (var ctl in list)
                {
                    // Same visibility rule as the popup branch: null skips the control, and a
                    // non-empty info becomes a ": info" suffix on the text.
                    string info = MainLayout.IsActionVisible(ctl, Auswahl);
                    if (info != null)
                    {
                        if (info != "")
                        {
                            info = ": " + info;
                        }
                        ToolbarItem menuItem = new ToolbarItem();
                        // Text and icon are set only when present, so icon-only entries get no
                        // empty text and text-only entries get no empty image source.
                        if (!string.IsNullOrEmpty(ctl.caption + info)) menuItem.Text = ctl.caption + info;
                        if (!string.IsNullOrEmpty(ctl.icon)) menuItem.IconImageSource = ctl.icon;
                        menuItem.Order = order;
                        // Non-iOS platforms handle the Clicked event, while iOS entries get a
                        // Command. Both paths call ButtonClick with the original control.
                        if (!Common.iOS)
                        {
                            menuItem.Clicked += (_sender, _e) =>
                            {
                                ButtonClick(ctl);
                            };
                        }
                        else
                        {
                            menuItem.Command = new Microsoft.Maui.Controls.Command(sender =>
                            {
                                ButtonClick(ctl);
                            });
                        }
                        Page.ToolbarItems.Add(menuItem);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Shows or hides the waiting indicator and enables or disables the buttons while it runs. Only
    /// Button instances that are direct children of a Grid currentLayout are changed, so buttons
    /// nested in inner layouts stay as they are.
    /// </summary>
    private void ShowWaiting(bool show)
    {
        if (waiting != null)
        {
            waiting.IsVisible = show;
            waiting.IsRunning = show;
        }
        if (currentLayout != null && currentLayout is Microsoft.Maui.Controls.Grid)
        {
            var grid = currentLayout as Microsoft.Maui.Controls.Grid;
            foreach (var child in grid.Children)
            {
                if (child is Microsoft.Maui.Controls.Button)
                {
                    (child as Microsoft.Maui.Controls.Button).IsEnabled = !show;
                }
            }
        }
    }

    /// <summary>
    /// Wraps an HTML fragment in a full document whose body style carries the app font size in
    /// points, the background and text colours, and Arial on iOS.
    /// </summary>
    private string FormatHtml(string html)
    {
        // The offset passed to GetFontSize differs by platform (10 on iOS, -2 elsewhere), and the
        // result is cut to an integer for the pt value.
        int fontsiz = System.Convert.ToInt32(Common.GetFontSize(typeof(Label), Common.iOS ? 10 : -2));
        string style = (Common.iOS ? "font-family:Arial;" : "");
        style += "font-size:" + fontsiz + "pt;";
        // ToHex returns "#RRGGBB". Substring(1) drops the "#", leaving the RRGGBB that CSS
        // expects.
        style += "background-color:#" + AppColors.Back.ToHex().Substring(1) + ";";
        style += "color:#" + AppColors.Text.ToHex().Substring(1) + ";";
        return "<HTML><BODY style=\"" + style + "\">" + html + "</BODY></HTML>";
    }

    /// <summary>
    /// Cycles the page background through the images at a fixed interval. The first image appears
    /// only after the first interval because StartTimer fires after its period. With three images
    /// the order is 0, 1, 2, 0, and so on. An empty array starts no timer.
    /// </summary>
    private void ShowSlider(string[] images, int sekunden)
    {
        if (images.Length == 0) { return; }
        int imagepos = 0;
        Application.Current.Dispatcher.StartTimer(TimeSpan.FromSeconds(sekunden), () =>
        {
            // Returning false stops the timer for good once this page is no longer App.layoutPage,
            // unlike the absolute slider, which only pauses.
            if (this != App.layoutPage)
            {
                return false;
            }
            Page.BackgroundImageSource = images[imagepos];
            imagepos = (imagepos + 1) % images.Length;
            return true;
        });
    }

    /// <summary>
    /// Slideshow inside the given AbsoluteLayout in which each image slowly zooms while it is
    /// shown. thisusagecount captures usagecount at start, so a later change of that field ends
    /// this timer.
    /// </summary>
    private void ShowSliderAbsolute(AbsoluteLayout absolute, string[] images, uint sekunden, double faktor)
    {
        if (images.Length == 0) { return; }
        int imagepos = 0;
        Image lastimage = null;
        int thisusagecount = usagecount;
        Application.Current.Dispatcher.StartTimer(TimeSpan.FromSeconds(sekunden), () =>
        {
            // Once the page is rebuilt or closed the timer stops. While another page is current
            // it skips the tick but returns true, so the slideshow goes on when it is shown again.
            if (thisusagecount != usagecount || Page.Parent == null)
            {
                return false;
            }
            if (this != App.layoutPage)
            {
                return true;
            }
            var newimage = new Image()
            {
                Source = images[imagepos],
                Margin = new Thickness(0),
                VerticalOptions = LayoutOptions.Start,
                Aspect = Aspect.AspectFill,
            };
            // The zoom runs for the whole interval, so the image reaches faktor just as the next
            // one replaces it. With sekunden 2 and faktor 1.3 it scales to 1.3 over 2000 ms. The
            // animation task is not awaited, so the tick returns at once.
            newimage.ScaleTo(faktor, sekunden * 1000);
            // Proportional bounds (0,0,1,1) with All flags make the image fill the whole layout.
            AbsoluteLayout.SetLayoutBounds(newimage, new Rect(0, 0, 1, 1));
            AbsoluteLayout.SetLayoutFlags(newimage, AbsoluteLayoutFlags.All);
            // The new image is added before the old one is removed, so it is drawn on top and no
            // frame goes blank between images.
            absolute.Children.Add(newimage);
            if (lastimage != null)
            {
                absolute.Children.Remove(lastimage);
            }
            lastimage = newimage;
            imagepos = (imagepos + 1) % images.Length;
            return true;
        });
    }

    private View AddScroll(View view)
    {
        return new ScrollView { Content = view };
    }

    /// <summary>
    /// Fills the page's absolute field from the controls: single images, slideshows, grid-placed
    /// tiles, or a label for unknown types. Any exception from a control stops the loop and is
    /// reported with code "11".
    /// </summary>
    private void BuildControlsAbsolute(List<ControlItem> controls, Dictionary<string, string> fields = null, string postprefix = null)
    {
        try
        {
            foreach (ControlItem ctl in controls)
            {
                if (ctl.type == "image" || ctl.type == "imagelower")
                {
                    var image = new Image()
                    {
                        Source = Replace(ctl.value),
                        Margin = new Thickness(0),
                        VerticalOptions = LayoutOptions.Start,
                        Aspect = Aspect.AspectFill
                    };
                    // Only when "sekunden" is configured does a single image zoom to "faktor" over
                    // that many seconds.
                    if (ctl.HasConfig("sekunden"))
                    {
                        // The factor is parsed with de-DE culture, so the default "1,3" reads as
                        // 1.3.
                        image.ScaleTo(Convert.ToDouble(ctl.GetConfig("faktor", "1,3"), System.Globalization.CultureInfo.GetCultureInfo("de-DE")), (uint)ctl.GetConfigInt("sekunden") * 1000);
                    }
                    AbsoluteLayout.SetLayoutBounds(image, new Rect(0, 0, 1, 1));
                    AbsoluteLayout.SetLayoutFlags(image, AbsoluteLayoutFlags.All);
                    absolute.Children.Add(image);
                }
                else if (ctl.type == "images")
                {
                    // Slideshows default to 2 seconds per image and a zoom factor of 1.3.
                    uint secs = (uint)ctl.GetConfigInt("sekunden", 2);
                    double faktor = Convert.ToDouble(ctl.GetConfig("faktor", "1,3"), System.Globalization.CultureInfo.GetCultureInfo("de-DE"));
                    if (!string.IsNullOrEmpty(ctl.webservice))
                    {
                        // With a webservice, the image list comes from the JSON response and the
                        // slideshow starts only when that callback runs. Otherwise value is a
                        // comma-separated list of image sources.
                        Common.CallWebservice(this.Replace(ctl.webservice), (response) =>
                        {
                            List<string> images = ReadJson.Strings(response);
                            ShowSliderAbsolute(absolute, images.ToArray(), secs, faktor);
                        });
                    }
                    else
                    {
                        string[] images = ctl.value.Split(',');
                        ShowSliderAbsolute(absolute, images, secs, faktor);
                    }
                }
                else if (ctl.type.StartsWith("box"))
                {
                    // A bare "box" type with no raster after it is skipped without output.
                    if (ctl.type.Length > 3)
                    {
                        string[] config = ctl.color == null ? null : ctl.color.Split(',');
                        string raster = ctl.type.Substring(3);
                        string position = ctl.value;
                        // A type such as "box3x5" gives count 3 (the columns before "x") and
                        // rows 5 (the rest). A value "2,4" gives x = 2 and y = 4. Convert
                        // throws on malformed parts, and the catch below reports that.
                        int count = Convert.ToInt32(Common.Parse(ref raster, "x"));
                        int rows = Convert.ToInt32(raster);
                        int x = Convert.ToInt32(Common.Parse(ref position, ","));
                        int y = Convert.ToInt32(position);
                        double height = 0.1;
                        // Each row is 0.11 of the height: with rows 5 and y = 4, posy = 1 -
                        // 0.11 = 0.89, so the largest y sits at the bottom. The box is 0.1 high,
                        // which leaves a gap of 0.01.
                        double posy = 1 - (0.11 * (rows - y));
                        // posx is a proportional position: with count 3, x = 1 gives 0 (left), x =
                        // 2 gives 0.5 (centre) and x = 3 gives 1 (right). With width 1/3, these
                        // fill three columns. A count of 1 avoids dividing by zero.
                        double posx = count == 1 ? 0 : (x - 1) / (count - 1.0);
                        double width = 1.0 / count;
                        // Box
                        var box = new BoxView();
                        box.Margin = new Thickness(10);
                        box.CornerRadius = 20;
                        // color holds up to four comma-separated parts: box colour, text colour,
                        // font size and "B" for bold. Parts that are missing keep their defaults,
                        // and the font size falls back to 20.
                        if (config != null && config.Length > 0) box.Color = Microsoft.Maui.Graphics.Color.FromArgb(config[0]);
                        AbsoluteLayout.SetLayoutBounds(box, new Rect(posx, posy, width, height));
                        AbsoluteLayout.SetLayoutFlags(box, AbsoluteLayoutFlags.All);
                        absolute.Children.Add(box);
                        // Label
                        var label = new Label();
                        label.Text = ctl.caption; 
                        if (config != null && config.Length > 1) label.TextColor = Microsoft.Maui.Graphics.Color.FromArgb(config[1]);
                        if (config != null && config.Length > 2) label.FontSize = Convert.ToInt32(config[2]);
                        else label.FontSize = 20;
                        if (config != null && config.Length > 3) label.FontAttributes = config[3] == "B" ? FontAttributes.Bold : FontAttributes.None;
                        label.VerticalTextAlignment = TextAlignment.Center;
                        label.HorizontalTextAlignment = TextAlignment.Center;
                        var tapGestureRecognizer = new TapGestureRecognizer();
                        tapGestureRecognizer.Tapped += (sender, args) =>
                        {
                            ButtonClick(ctl);
                        };
                        label.GestureRecognizers.Add(tapGestureRecognizer);
                        AbsoluteLayout.SetLayoutBounds(label, new Rect(posx, posy, width, height));
                        AbsoluteLayout.SetLayoutFlags(label, AbsoluteLayoutFlags.All);
                        absolute.Children.Add(label);
                    }
                }
                else
                {
                    // Unknown types still produce a visible label naming the type, rather than
                    // being ignored.
                    absolute.Children.Add(Controls.GetLabel("Unbekannter Typ: " + ctl.type, false, false));
                }
            }
        }
        catch (Exception e)
        {
            Common.AlertFehler("11", e);
        }
    }

    /// <summary>
    /// Returns the row as a plain tappable view; the caption goes through Replace first. For menu
    /// rows (isMenu) the action is also passed as the badge key, and ResetCallstack runs before the
    /// action.
    /// </summary>
    private View TableCellView(string icon, string caption, string badge, string details, string action, ControlItem ctl, string right = "arrowright1.png", bool isMenu = false)
    {
        Grid control = TableCellGrid(icon, Replace(caption), badge, details, ctl, right, isMenu ? action : null);
        var gesture = new TapGestureRecognizer();
        gesture.Command = new Microsoft.Maui.Controls.Command(() =>
        {
            if (isMenu)
            {
                ResetCallstack();
            }
            ButtonClick(new ControlItem { action = action });
        });
        control.GestureRecognizers.Add(gesture);
        // The "margin" config of the control sets the row margin, so ctl must not be null here.
        control.Margin = ctl.GetConfigThickness("margin");
        return control;
    }

    /// <summary>
    /// Same row as TableCellView but wrapped in a ViewCell for table or list views, with the
    /// caption used unchanged and the tap handled by the cell's Tapped event.
    /// </summary>
    private ViewCell TableCell(string icon, string caption, string badge, string details, string action, ControlItem ctl, string right = "arrowright1.png", bool isMenu = false)
    {
        Grid grid = TableCellGrid(icon, caption, badge, details, ctl, right, isMenu ? action : null);
        var viewcell = new ViewCell { View = grid };
        viewcell.Tapped += (sender, e) =>
        {
            if (isMenu)
            {
                ResetCallstack();
            }
            ButtonClick(new ControlItem { action = action });
        };
        return viewcell;
    }

    /// <summary>
    /// Lays out one row: icon column, caption column, optional badge column and optional right
    /// arrow column, with an optional details line and a 1-unit separator row at the bottom.
    /// </summary>
    private Grid TableCellGrid(string icon, string caption, string badgeinfo, string details, ControlItem ctl, string right = "arrowright1.png", string action = null)
    {
        string hstr = Common.GetProperty("buttongridheight");
        // The row height is the "buttongridheight" property, 60 when that is empty, and a
        // control's own config can replace it.
        int height = string.IsNullOrEmpty(hstr) ? 60 : Convert.ToInt32(hstr);
        if (ctl != null) height = ctl.GetConfigHeight(height);
        Grid grid = new Grid();
        var separator = new BoxView();
        separator.BackgroundColor = Colors.LightGray;
        separator.HeightRequest = 0;
        separator.VerticalOptions = LayoutOptions.End;

        // A badge column is reserved when there is badge text or an action key, so menu rows keep
        // a place for a badge that is filled in later.
        string etikett = !string.IsNullOrEmpty(badgeinfo) || !string.IsNullOrEmpty(action) ? "E" : "";

        bool hasDetails = !string.IsNullOrEmpty(details);

        bool rightimage = !string.IsNullOrEmpty(right);
        // An icon with no caption and no details gets a single full-width column holding only the
        // tinted image, then returns early.
        if (!string.IsNullOrEmpty(icon) && string.IsNullOrEmpty(caption) && string.IsNullOrEmpty(details))
        {
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
            grid.RowDefinitions.Add(new RowDefinition { Height = height });
            grid.RowDefinitions.Add(new RowDefinition { Height = 1 });
            grid.BackgroundColor = AppColors.Back;
            var actionimage = new TintedImage();
            actionimage.Margin = new Thickness(5, 0, 5, 0);
            actionimage.TintColor = AppColors.ButtonText;
            actionimage.HeightRequest = height;
            actionimage.Source = icon;
            grid.Add(actionimage, 0, 0);
            grid.Add(separator, 0, 1);
            return grid;
        }
        // The icon column is as wide as the row is high, so a square icon fits. Then come a star
        // column for text, 20 for the badge and 25 for the right image.
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = height });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
        if (etikett != "")
        {
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = 20 });
        }
        if (rightimage)
        {
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = 25 });
        }
        if (!string.IsNullOrEmpty(details))
        {
            // With details the row height is split into two halves (60 gives 30 and 30) for
            // caption and details. Without details there is one full-height row.
            grid.RowDefinitions.Add(new RowDefinition { Height = (int)(height / 2) });
        }
        if (!string.IsNullOrEmpty(details))
        {
            grid.RowDefinitions.Add(new RowDefinition { Height = (int)(height / 2) });
        }
        if (string.IsNullOrEmpty(details))
        {
            grid.RowDefinitions.Add(new RowDefinition { Height = height });
        }
        grid.RowDefinitions.Add(new RowDefinition { Height = 1 });

        TintedImage actionimage1 = new TintedImage();
        if (!string.IsNullOrEmpty(icon))
        {
            actionimage1.Margin = 0;
            actionimage1.TintColor = AppColors.ButtonText;
            actionimage1.HeightRequest = height;
            actionimage1.Source = Common.GetImageSource(icon, AppColors.ButtonText);
            grid.Add(actionimage1, 0, 0);
        }
        var actiontext = new Label();
        // The row with caption "ältere laden" keeps its label in chatBtnLabel so that label can be
        // changed after the row is built.
        if (caption == "ältere laden")
        {
            chatBtnLabel = actiontext;
        }
        if (string.IsNullOrEmpty(details)) actiontext.VerticalTextAlignment = TextAlignment.Center;
        if (string.IsNullOrEmpty(details))
        {
            actiontext.Margin = new Thickness(0, 2, 0, 2);
        }
        else
        {
            actiontext.Margin = new Thickness(0, 4, 0, 0);
        }
        if (ctl != null && ctl.HasConfig("color"))
        {
            actiontext.TextColor = Microsoft.Maui.Graphics.Color.FromArgb(ctl.GetConfig("color"));
        }
        else
        {
            actiontext.TextColor = AppColors.ButtonText;
        }
        actiontext.Text = caption;
        actiontext.FontSize = Common.GetFontSize(typeof(Label), -2);
        Common.SetFont(actiontext);
        grid.Add(actiontext, 1, 0);

        // The badge is always created, because the RowSpan code below refers to it, but it is
        // added to the grid only when the badge column exists.
        Badge actionetikett = new Badge(20, 10, AppColors.BadgeColor);
        if (etikett != "")
        {
            actionetikett.Text = badgeinfo;
            grid.Add(actionetikett, 2, 0);
            if (!string.IsNullOrEmpty(action))
            {
                // Registering the badge under the action lets other code update the count later;
                // the same action key is needed to find it.
                buttonsmenu.Add(action, actionetikett);
            }
        }

        TintedImage actionrightimage = new TintedImage();
        if (rightimage)
        {
            actionrightimage.Margin = 0;
            actionrightimage.TintColor = Colors.Gray;
            actionrightimage.Source = !rightimage ? "arrowright0.png" : right;
            actionrightimage.HeightRequest = height;
            // The right image takes column 3 when a badge column sits before it, otherwise column
            // 2.
            grid.Add(actionrightimage, (etikett != "") ? 3 : 2, 0);
        }
        if (hasDetails)
        {
            var labeldetail = new Label() { FontSize = 12 };
            labeldetail.Margin = 0;
            labeldetail.Text = details;
            labeldetail.TextColor = AppColors.ButtonText;
            labeldetail.FontSize = Common.GetFontSize(typeof(Label), -2);
            Common.SetFont(labeldetail);
            grid.Add(labeldetail, 1, 1);
            // With details, the side images and the badge span both text rows so they stay
            // vertically centred across the whole row.
            if (!string.IsNullOrEmpty(icon))
            {
                Grid.SetRowSpan(actionimage1, 2);
            }
            if (etikett != "")
            {
                Grid.SetRowSpan(actionetikett, 2);
            }
            if (rightimage)
            {
                Grid.SetRowSpan(actionrightimage, 2);
            }
        }
        else
        {
            Grid.SetRowSpan(actionrightimage, 2);

        }
        // The separator goes in the last row and spans every column that was added, however many
        // that is.
        grid.Add(separator, 0, hasDetails ? 2 : 1);
        Grid.SetColumnSpan(separator, grid.ColumnDefinitions.Count);
        grid.BackgroundColor = AppColors.ButtonBack;
        return grid;
    }

    /// <summary>
    /// A back button is wanted only when the page was not opened by a push and its "page" property
    /// does not contain "noback".
    /// </summary>
    private bool IsBackBtn()
    {
        return !Common.IsPush() && !Common.GetProperty("page").Contains("noback");
    }

    /// <summary>
    /// Only NetworkAccess.Internet counts as online; every other state shows the offline text and
    /// colours. The colours come from control config, with defaults. The "networkstatusoffline"
    /// type shows the label only while offline.
    /// </summary>
    private void SetNetworkstatus(NetworkAccess networkaccess, ControlItem ctl, Label lbl)
    {
        bool online = networkaccess == NetworkAccess.Internet;
        lbl.Text = online ? "Es besteht eine Verbindung zum Internet" : "Es besteht keine Verbindung zum Internet";
        lbl.BackgroundColor = online ? ctl.GetConfigColor("backcoloronline", Colors.LightGreen) : ctl.GetConfigColor("backcoloroffline", Colors.Red);
        lbl.TextColor = online ? ctl.GetConfigColor("coloronline", Colors.Black) : ctl.GetConfigColor("coloroffline", Colors.White);
        if (ctl.type == "networkstatusoffline")
        {
            lbl.IsVisible = !online;
        }
    }

    /// <summary>
    /// The fixed network label is visible in every state except full Internet access.
    /// </summary>
    private void SetNetworkstatusFix(NetworkAccess networkaccess, NetworkLabel lbl)
    {
        lbl.IsVisible = networkaccess != NetworkAccess.Internet;
    }

    /// <summary>
    /// Clears the multi-selection state and rebuilds postFields without the keys that start with
    /// name. This is a prefix match, so name "a" also removes "ab". A new dictionary is built
    /// because removing entries while enumerating a Dictionary would throw.
    /// </summary>
    private void MultiauswahlClear(string name)
    {
        multiauswahlItems = new List<MultiAuswahl>();
        // The controls are reset with false right after the list is emptied, so they show no
        // selection.
        MultiauswahlInitControls(false);
        Dictionary<string, object> neupost = new Dictionary<string, object>();
        foreach (var entry in postFields)
        {
            if (!entry.Key.StartsWith(name))
            {
                neupost.Add(entry.Key, entry.Value);
            }
        }
        postFields = neupost;
    }
}
