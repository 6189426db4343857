using Microsoft.Maui.Controls;
using AndroidSpecific = Microsoft.Maui.Controls.PlatformConfiguration.AndroidSpecific;

namespace TelroRel
{
    /// <summary>
    /// A TabbedPage whose tab bar can sit at the bottom on Android. CustomTabbedPageHandler picks
    /// up its bottom navigation view for the tab badges.
    /// </summary>
    public class CustomTabbedPage : TabbedPage
    {
        public CustomTabbedPage(bool bottom)
        {
            // Android only reads the placement before the page is shown, so it is set here.
            if (bottom)
                AndroidSpecific.TabbedPage.SetToolbarPlacement(this, AndroidSpecific.ToolbarPlacement.Bottom);
        }
    }
}
