// Stands in for the Google Material binding (Xamarin.Google.Android.Material): the bottom navigation bar of a
// tabbed page and the badges on its tabs, kept per tab so the phone (stubs/Phone) can show them.
using Google.Android.Material.Badge;

namespace Google.Android.Material.BottomNavigation
{
    public class BottomNavigationView
    {
        public BottomNavigationView(global::Android.Content.Context context = null)
        {
        }

        /// <summary>The badges by menu item id (MAUI gives each tab its index as id).</summary>
        public readonly Dictionary<int, BadgeDrawable> Badges = new();

        public BadgeDrawable GetOrCreateBadge(int menuItemId)
        {
            if (!Badges.TryGetValue(menuItemId, out var badge))
                Badges[menuItemId] = badge = new BadgeDrawable();
            return badge;
        }
    }
}

namespace Google.Android.Material.Badge
{
    public class BadgeDrawable
    {
        public bool IsVisible { get; private set; } = true;
        public int Number { get; set; }
        public int BackgroundColor { get; set; }
        public int BadgeTextColor { get; set; }

        public void SetVisible(bool visible)
        {
            IsVisible = visible;
        }
    }
}
