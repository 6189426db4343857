// Stands in for the ShortcutBadger binding (ME.Leolin.Shortcutbadger): the count on the app's launcher icon.
namespace ME.Leolin.Shortcutbadger
{
    public static class ShortcutBadger
    {
        /// <summary>The count the launcher icon shows (0 = no badge).</summary>
        public static int Count;

        public static bool ApplyCount(Android.Content.Context context, int badgeCount)
        {
            Count = badgeCount;
            Stubs.Device.Report(badgeCount > 0 ? "Symbol-Badge: " + badgeCount : "Symbol-Badge entfernt");
            return true;
        }
    }
}
