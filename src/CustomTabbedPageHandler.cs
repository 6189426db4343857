/*
 * Adds a mapping step that, for CustomTabbedPage views only, reads the Android bottom navigation
 * view out of private framework fields by reflection and stores it in a static field for other
 * code.
 */
using Google.Android.Material.BottomNavigation;
using Microsoft.Maui.Controls.PlatformConfiguration;
using Microsoft.Maui.Graphics.Platform;
using Microsoft.Maui.Handlers;

namespace TelroRel;

public class CustomTabbedPageHandler : TabbedViewHandler
{
    public static BottomNavigationView bottomNavigationView = null;

    public CustomTabbedPageHandler()
    {
        Mapper.AppendToMapping("CustomTabbedPage", (handler, view) =>
        {
            if (view is not CustomTabbedPage)
                return;
            // Depends on private field names; if either field is missing, the null-conditional
            // calls leave bottomNavigationView null instead of throwing.
            var tabbedPageManager = typeof(TabbedPage)
                .GetField("_tabbedPageManager", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)
                ?.GetValue(view);
            var bottomNavigationViewField = tabbedPageManager?.GetType()
                .GetField("_bottomNavigationView", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
            bottomNavigationView = bottomNavigationViewField?.GetValue(tabbedPageManager) as BottomNavigationView;

            return;
        });
    }
}
