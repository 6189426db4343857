// Stands in for CommunityToolkit.Maui (+ .Core, .MediaElement, .Markup): the members the app calls –
// MediaElement/MediaSource, the v1-v11 Popup with ShowPopup, StatusBar.SetColor, StatusBarBehavior,
// IconTintColorBehavior and the builder extensions. Popups shown are listed in Popup.Open for the phone.
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Hosting;
using LayoutAlignment = Microsoft.Maui.Primitives.LayoutAlignment;

namespace CommunityToolkit.Maui
{
    public static class MediaElementAppBuilderExtensions
    {
        /// <summary>
        /// Returns the builder unchanged; the library registers its handlers here.
        /// </summary>
        public static MauiAppBuilder UseMauiCommunityToolkitMediaElement(this MauiAppBuilder builder) => builder;
    }
}

namespace CommunityToolkit.Maui.Markup
{
    public static class MarkupAppBuilderExtensions
    {
        public static MauiAppBuilder UseMauiCommunityToolkitMarkup(this MauiAppBuilder builder) => builder;
    }
}

namespace CommunityToolkit.Maui.Views
{
    /// <summary>A video or sound source: a web address or a file path.</summary>
    public class MediaSource
    {
        public Uri Uri { get; private init; }
        public string Path { get; private init; }

        public static MediaSource FromUri(Uri uri) => uri == null ? null : new MediaSource { Uri = uri };

        public static MediaSource FromUri(string uri) => Uri.TryCreate(uri, UriKind.Absolute, out var u) ? FromUri(u) : null;

        public static MediaSource FromFile(string path) => new MediaSource { Path = path };

        public static implicit operator MediaSource(string source) =>
            string.IsNullOrWhiteSpace(source) ? null
            : Uri.TryCreate(source, UriKind.Absolute, out var u) && !u.IsFile ? FromUri(u) : FromFile(source);

        public override string ToString() => Uri?.ToString() ?? Path;
    }

    public class MediaElement : View
    {
        public static readonly BindableProperty SourceProperty =
            BindableProperty.Create(nameof(Source), typeof(MediaSource), typeof(MediaElement));

        public MediaSource Source
        {
            get => (MediaSource)GetValue(SourceProperty);
            set => SetValue(SourceProperty, value);
        }
    }

    /// <summary>The v1-v11 popup: an Element shown over a page until closed.</summary>
    public class Popup : Element
    {
        /// <summary>The popups currently shown, oldest first.</summary>
        public static readonly List<Popup> Open = new();

        View content;

        public View Content
        {
            get => content;
            set
            {
                if (content != null) content.Parent = null;
                content = value;
                if (content != null) content.Parent = this;
            }
        }

        public LayoutAlignment VerticalOptions { get; set; } = LayoutAlignment.Center;
        public LayoutAlignment HorizontalOptions { get; set; } = LayoutAlignment.Center;

        /// <summary>
        /// The result is dropped here, while the toolkit hands it to the caller awaiting the popup.
        /// </summary>
        public Task CloseAsync(object result = null)
        {
            if (Open.Remove(this))
                Stubs.Device.Report("Popup geschlossen");
            return Task.CompletedTask;
        }
    }

    public static class PopupExtensions
    {
        public static void ShowPopup(this Page page, Popup popup)
        {
            popup.Parent = page;
            Popup.Open.Add(popup);
            Stubs.Device.Report("Popup geöffnet");
        }
    }
}

namespace CommunityToolkit.Maui.Core.Platform
{
    public static class StatusBar
    {
        public static void SetColor(Color color)
        {
            Stubs.Device.StatusBarColor = color;
            Stubs.Device.Report("Statusleiste: " + color?.ToArgbHex());
        }
    }
}

namespace CommunityToolkit.Maui.Behaviors
{
    public class StatusBarBehavior : Behavior<Page>
    {
        public static readonly BindableProperty StatusBarColorProperty =
            BindableProperty.Create(nameof(StatusBarColor), typeof(Color), typeof(StatusBarBehavior), Colors.Transparent);

        public Color StatusBarColor
        {
            get => (Color)GetValue(StatusBarColorProperty);
            set => SetValue(StatusBarColorProperty, value);
        }

        protected override void OnAttachedTo(Page page)
        {
            base.OnAttachedTo(page);
            // The colour is set only on attach; the toolkit also reapplies it whenever
            // StatusBarColor changes.
            Core.Platform.StatusBar.SetColor(StatusBarColor);
        }
    }

    /// <summary>
    /// The tint is only stored here and never applied to the view, unlike the toolkit.
    /// </summary>
    public class IconTintColorBehavior : Behavior<View>
    {
        public static readonly BindableProperty TintColorProperty =
            BindableProperty.Create(nameof(TintColor), typeof(Color), typeof(IconTintColorBehavior));

        public Color TintColor
        {
            get => (Color)GetValue(TintColorProperty);
            set => SetValue(TintColorProperty, value);
        }
    }
}
