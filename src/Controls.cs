/*
 * Builds the app's shared MAUI controls and keeps a stack of parent pages for back navigation.
 * CreateNavigationPage pushes the parent onto App.pageStack and hooks Popped; the Popped handler
 * pops that stack and re-runs the parent's Page_Appearing, so pushes and pops stay paired last-in
 * first-out. The other methods each return one styled view. They read colors from AppColors and,
 * when a ControlItem is passed, sizes, margins and colors from its configuration.
 */
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;

namespace TelroRel
{
    public class Controls
    {
        public static NavigationPage CreateNavigationPage(Page page, LayoutPage pageParent, bool noheader = false)
        {
            // Only a non-null parent is pushed; a null parent adds nothing to the stack.
            if (pageParent != null)
                App.pageStack.Add(pageParent);
            var navpage = new NavigationPage(page);
            navpage.Popped += Navpage_Popped;
            if (noheader)
                NavigationPage.SetHasNavigationBar(page, false);
            navpage.BackgroundColor = AppColors.Back;
            navpage.BarBackgroundColor = AppColors.TitleBack;
            navpage.BarTextColor = AppColors.TitleText;
            return navpage;
        }

        /// <summary>
        /// This handler is shared by every navigation page built here, so a pop on any of them
        /// removes the most recent stack entry. It then calls that page's Page_Appearing with null
        /// arguments so the page can refresh. With an empty stack it does nothing.
        /// </summary>
        private static void Navpage_Popped(object sender, NavigationEventArgs e)
        {
            if (App.pageStack.Count == 0)
                return;
            TelroRel.LayoutPage prevpage = App.pageStack[App.pageStack.Count - 1];
            App.pageStack.RemoveAt(App.pageStack.Count - 1);
            prevpage.Page_Appearing(null, null);
        }

        public static WebView GetWebView(ControlItem ctl = null)
        {
            // Width is the screen width converted from pixels to device-independent units; for
            // example, 1080 px at density 2.75 gives about 392.7. Height is 5000 without a
            // ControlItem, and otherwise is taken from its "height" setting with 5000 passed
            // along.
            WebView v = new WebView
            {
                BackgroundColor = AppColors.Back,
                WidthRequest = DeviceDisplay.Current.MainDisplayInfo.Width / DeviceDisplay.MainDisplayInfo.Density,
                HeightRequest = ctl == null ? 5000 : ctl.GetConfigHeight(5000, "height"),
                Margin = ctl == null ? new Thickness(0) : ctl.GetConfigMargin(Common.iOS ? "10" : "5")
            };
            // Stays true until the first navigation that falls through to the final branch, which
            // marks the initial load as done.
            bool first = true;
            // Special schemes are passed to the system and the in-view navigation is cancelled.
            // Mail and phone links are taken by the scheme they start with; the other checks use
            // Contains on the whole URL, so a scheme appearing anywhere in the link matches.
            v.Navigating += (sender, e) =>
            {
                if (e.Url.ToLower().StartsWith("mailto:"))
                {
                    // Substring(7) strips "mailto:".
                    string[] t = { e.Url.Substring(7) };
                    Email.ComposeAsync("", "", t);
                    e.Cancel = true;
                }
                else if (e.Url.ToLower().StartsWith("tel:"))
                {
                    // Substring(4) strips "tel:".
                    PhoneDialer.Open(e.Url.Substring(4));
                    e.Cancel = true;
                }
                else if (e.Url.ToLower().Contains("msteams:"))
                {
                    Launcher.OpenAsync(e.Url);
                    e.Cancel = true;
                }
                else if (e.Url.ToLower().Contains("intent:"))
                {
                    new TelroRelCmd().LaunchApp(e.Url);
                    e.Cancel = true;
                }
                else if (ctl != null && (!first || v.Source is HtmlWebViewSource))
                {
                    Browser.OpenAsync(e.Url);
                    e.Cancel = true;
                }
                else
                    first = false;
            };
            return v;
        }

        public static Label GetLabel(string text = null, bool setStandard = false, bool center = false, ControlItem ctl = null)
        {
            var lbl = new Label();
            if (text != null)
                lbl.Text = text;
            // setStandard takes precedence: it forces a zero margin and ignores any "margin"
            // setting on ctl.
            if (setStandard)
            {
                lbl.FontAttributes = Common.iOS ? FontAttributes.Bold : FontAttributes.None;
                lbl.Margin = new Thickness(0);
            }
            else if (ctl != null && ctl.HasConfig("margin"))
            {
                lbl.Margin = ctl.GetConfigThickness("margin", "0");
            }
            if (center)
                lbl.HorizontalOptions = LayoutOptions.Center;

            lbl.FontSize = Common.GetFontSize(typeof(Label));
            lbl.TextColor = LayoutPage.GetItemColor(ctl, AppColors.LabelText, 0);
            lbl.BackgroundColor = LayoutPage.GetItemColor(ctl, AppColors.Back, 1);

            lbl.Padding = ctl == null ? new Thickness(0) : ctl.GetConfigThickness("padding");

            Common.SetFont(lbl);
            AutomationProperties.SetIsInAccessibleTree(lbl, true);
            // The help text is taken from the text at creation time. Later changes to Text do not
            // update it, and a label created without text gets none.
            AutomationProperties.SetHelpText(lbl, lbl.Text);
            return lbl;
        }

        public static Label GetLabelCenter(string text)
        {
            var lbl = new Label
            {
                Margin = new Thickness(3),
                Text = text,
                HorizontalTextAlignment = TextAlignment.Center,
                LineBreakMode = LineBreakMode.WordWrap,
                TextColor = AppColors.Text,
                BackgroundColor = AppColors.Back
            };
            Common.SetFont(lbl);
            return lbl;
        }

        public static HorizontalStackLayout GetCheckbox(LayoutPage layout, string caption, string name, bool value)
        {
            var hsl = new HorizontalStackLayout() { Children = { Controls.GetLabel(caption) } };
            var cb = new Switch() { IsToggled = value };
            hsl.Children.Add(cb);
            // The switch is registered in the page's postFields under name, so the page can reach
            // its toggled state by that key.
            layout.postFields.Add(name, cb);
            return hsl;
        }

        /// <summary>
        /// Lays out a section header in one row 30 units high: a 12-wide colored bar, the caption
        /// sized to its text, and a second bar filling the remaining width.
        /// </summary>
        public static View GetSection(ControlItem ctl, bool setCaption)
        {
            Grid grd = new Grid { Margin = ctl.GetConfigThickness("margin") };
            grd.ColumnDefinitions.Add(new ColumnDefinition() { Width = 12 });
            grd.ColumnDefinitions.Add(new ColumnDefinition() { Width = GridLength.Auto });
            grd.ColumnDefinitions.Add(new ColumnDefinition() { Width = GridLength.Star });
            grd.RowDefinitions.Add(new RowDefinition() { Height = 30 });

            BoxView box = new BoxView() { HeightRequest = 30, WidthRequest = 12, BackgroundColor = LayoutPage.GetItemColor(ctl, AppColors.BarBack) };
            grd.Add(box, 0, 0);
            Label lbl = new Label();
            // When setCaption is false, the text binds to a "caption" property of the inherited
            // BindingContext instead of being copied once from ctl.
            if (setCaption)
                lbl.Text = ctl.caption;
            else
                lbl.SetBinding(Label.TextProperty, "caption");
            lbl.FontSize = ctl.GetConfigInt("size", 20);
            lbl.BackgroundColor = LayoutPage.GetItemColor(ctl, AppColors.MenuBack);
            lbl.TextColor = LayoutPage.GetItemColor(ctl, AppColors.MenuText, 2);
            lbl.Margin = new Thickness(5, 0, 5, 0);
            lbl.HeightRequest = 30;
            lbl.HorizontalTextAlignment = TextAlignment.Center;
            grd.Add(lbl, 1, 0);

            BoxView box1 = new BoxView() { HeightRequest = 30, BackgroundColor = LayoutPage.GetItemColor(ctl, AppColors.BarBack) };
            grd.Add(box1, 2, 0);

            return grd;
        }
    }
}
