// Stands in for the phone's screen: draws the app's window as text – page stack, titles, toolbar, tabs with
// their badges, every visible view in order (lists and collections through their templates, maps, QR codes),
// popups, the fingerprint prompt and the open dialog – one line per view, indented by depth. Input.cs (the
// touch screen) acts on the same views.
using System.Globalization;
using System.Net;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.RegularExpressions;
using CommunityToolkit.Maui.Views;
using Google.Android.Material.BottomNavigation;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Maps.Handlers;
using Microsoft.Maui.Platform;
using ZXing.Net.Maui.Controls;
using Map = Microsoft.Maui.Controls.Maps.Map;

namespace Phone;

public static partial class Ui
{
    // One thing on the screen: its line (or, when Inline, a part of the line before it), the texts the
    // user names it by (Keys; fields are named and numbered apart, by Group), what a tap on it does (Act;
    // without one the tap goes up the Up chain).
    class Node
    {
        public int Depth, Up = -1;
        public string Pre = "", Post = "", Group = "";
        public string[] Keys = [];
        public Func<string> Act;
        public object El;
        public bool Inline, Hidden;
    }

    static List<Node> nodes = new();
    static int popupStart = -1;
    static bool inRow;
    // The views made from the item templates of each collection, per item, so taps reach the rows shown.
    static readonly ConditionalWeakTable<ItemsView, Dictionary<object, View>> rows = new();
    // The bottom bar of each tabbed page, made once as Android's handler would.
    static readonly ConditionalWeakTable<TabbedPage, BottomNavigationView> bars = new();
    static IMauiContext mauiContext;
    const BindingFlags Any = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;
    static readonly MethodInfo sendTapped = typeof(TapGestureRecognizer).GetMethod("SendTapped", Any);
    static readonly MethodInfo cellTapped = typeof(Cell).GetMethod("OnTapped", Any);

    // Android makes a view's handler when the view is attached to the window, not when the screen is drawn:
    // a map's then (it draws its markers once the map is ready), a tabbed page's then (CustomTabbedPageHandler
    // keeps the bottom bar of the last one made, none for tabs at the top, and the tab badges go there).
    public static void Attach(Application app) => app.DescendantAdded += (_, e) =>
    {
        if (e.Element is Map m && m.Handler == null && TelroRel.Config.MauiApp != null)
            m.ToHandler(mauiContext ??= new MauiContext(TelroRel.Config.MauiApp.Services));
        if (e.Element is TelroRel.CustomTabbedPage t && !made.TryGetValue(t, out _))
        {
            made.Add(t, null);
            bool bottom = Microsoft.Maui.Controls.PlatformConfiguration.AndroidSpecific.TabbedPage.GetToolbarPlacement(t)
                == Microsoft.Maui.Controls.PlatformConfiguration.AndroidSpecific.ToolbarPlacement.Bottom;
            TelroRel.CustomTabbedPageHandler.bottomNavigationView = bottom ? bars.GetValue(t, _ => new BottomNavigationView()) : null;
        }
    };
    static readonly ConditionalWeakTable<TabbedPage, object> made = new();

    public static string Render()
    {
        Collect();
        var sb = new StringBuilder();
        var seen = new Dictionary<string, int>();
        var total = Totals(0);
        StringBuilder line = null;
        void Flush()
        {
            if (line == null) return;
            var s = line.ToString().TrimEnd();
            sb.AppendLine(s.EndsWith('•') || s.EndsWith('▸') ? s + " —" : s);
        }
        for (int i = 0; i < nodes.Count; i++)
        {
            if (i == popupStart) { seen.Clear(); total = Totals(popupStart); }
            var n = nodes[i];
            var keys = n.Keys.Select(k =>
            {
                int c = seen[n.Group + "\n" + k] = seen.GetValueOrDefault(n.Group + "\n" + k) + 1;
                return Cut(k, 200) + (total.GetValueOrDefault(n.Group + "\n" + k) > 1 && c > 1 ? "#" + c : "");
            }).ToList();
            if (n.Hidden) continue;
            string text = n.Pre + string.Join(" · ", keys) + n.Post;
            if (n.Inline && line != null)
            {
                if (text.Length == 0) continue;
                if (line.Length > 0 && line[^1] != ' ') line.Append(" · ");
                line.Append(text);
            }
            else
            {
                Flush();
                line = new StringBuilder(new string(' ', 2 * n.Depth) + text);
            }
        }
        Flush();
        if (Dialogs.Describe() is string dialog) sb.AppendLine(dialog);
        return sb.ToString().TrimEnd();
    }

    // How often each text occurs from `from` on (within the page or within the popups), for the #N numbers.
    static Dictionary<string, int> Totals(int from)
    {
        var total = new Dictionary<string, int>();
        for (int i = from; i < nodes.Count && (from > 0 || popupStart < 0 || i < popupStart); i++)
            foreach (var k in nodes[i].Keys) total[nodes[i].Group + "\n" + k] = total.GetValueOrDefault(nodes[i].Group + "\n" + k) + 1;
        return total;
    }

    // Walks the window as the user sees it and lists its views in nodes.
    static void Collect()
    {
        nodes = new();
        popupStart = -1;
        inRow = false;
        var root = Application.Current?.Windows.FirstOrDefault()?.Page;
        if (root == null) { Line(0, "(kein Fenster)"); return; }
        var modals = root.Navigation.ModalStack;
        if (modals.Count > 0) { Line(0, "(modal)"); Page(modals[^1], 0); }
        else Page(root, 0);
        if (Popup.Open.Count > 0)
        {
            popupStart = nodes.Count;
            foreach (var popup in Popup.Open.ToList()) { Line(0, "┌ Popup"); Walk(popup.Content, 1, -1); }
        }
        if (Stubs.Device.FingerprintPrompt != null) Line(0, "[Fingerabdruck: " + Stubs.Device.FingerprintPrompt + "] (finger ok|fail)");
    }

    static void Page(Page p, int d)
    {
        switch (p)
        {
            case FlyoutPage f:
                // While the flyout is open, only the flyout's page is listed. On a phone, Android
                // slides the flyout over the detail page, which stays partly visible behind it.
                Add(new Node { Depth = d, Pre = "[≡ ", Keys = ["Menü"], Post = f.IsPresented ? "] offen" : "]", Act = () => Menu() });
                Page(f.IsPresented ? f.Flyout : f.Detail, f.IsPresented ? d + 1 : d);
                break;
            case NavigationPage n:
                var stack = n.Navigation.NavigationStack;
                string titles = string.Join(" › ", stack.Select(x => x.Title).Where(t => !string.IsNullOrEmpty(t)));
                // Android's navigation bar shows only the current page's title, but here the
                // titles of every page on the stack are joined with ›.
                if (n.CurrentPage != null && NavigationPage.GetHasNavigationBar(n.CurrentPage) && (titles != "" || stack.Count > 1))    // the bar follows the shown page only
                    Line(d, (stack.Count > 1 ? "← " : "") + (titles == "" ? "" : "== " + titles + " =="));
                if (n.CurrentPage != null) Page(n.CurrentPage, d);
                break;
            case TabbedPage t:
                Toolbar(t, d);
                Tabs(t, d);
                if (t.CurrentPage != null) Page(t.CurrentPage, d);
                break;
            case ContentPage c:
                // Here the title and toolbar items of a content page are printed even outside a
                // navigation page. On Android such a page has no bar to hold them.
                if (c.Parent is not NavigationPage && !string.IsNullOrEmpty(c.Title)) Line(d, "== " + c.Title + " ==");
                Toolbar(c, d);
                if (c.BackgroundImageSource != null) Line(d, "<Hintergrund " + Src(c.BackgroundImageSource) + ">");
                Walk(c.Content, d, -1);
                break;
            default:
                Line(d, "(" + p.GetType().Name + ")");
                break;
        }
    }

    static void Tabs(TabbedPage t, int d)
    {
        BottomNavigationView bar = null;
        if (t is TelroRel.CustomTabbedPage)
            bars.TryGetValue(t, out bar);
        int i = 0;
        foreach (var child in t.Children)
        {
            int index = i++;
            string badge = bar != null && bar.Badges.TryGetValue(index, out var b) && b.IsVisible ? (b.Number > 0 ? $" ({b.Number})" : " (•)") : "";
            Add(new Node
            {
                Depth = d, Inline = index > 0, Pre = (index == 0 ? "Tabs: " : "") + (child == t.CurrentPage ? "▶" : ""),
                Keys = Key(child.Title), Post = badge, El = child, Act = () => { t.CurrentPage = child; return null; },
            });
        }
    }

    static void Toolbar(Page p, int d)
    {
        bool first = true;
        foreach (var item in p.ToolbarItems)
        {
            // Here secondary items are listed and tapped directly like primary ones, marked ⋮.
            // Android hides them in the overflow menu until that menu is opened.
            Add(new Node
            {
                Depth = d, Inline = !first, Pre = (first ? "Toolbar: " : "") + (item.Order == ToolbarItemOrder.Secondary ? "⋮[" : "["),
                Keys = Key(string.IsNullOrEmpty(item.Text) ? Src(item.IconImageSource) : item.Text), Post = "]", El = item,
                Act = () => { if (!item.IsEnabled) return "Nicht aktiv: " + item.Text; ((IMenuItemController)item).Activate(); return null; },
            });
            first = false;
        }
    }

    // One view and what it holds; partner is the text of the label beside a switch.
    static void Walk(Element e, int d, int up, string partner = null)
    {
        if (e == null || e is VisualElement { IsVisible: false }) return;
        try
        {
            var tap = e is View v ? TapAct(v.GestureRecognizers, v) : null;
            switch (e)
            {
                case TelroRel.Badge b: Add(d, up, "(" + b.Text + ")", null, "", b); break;
                case TelroRel.RatingBar r: Rating(r, d, up); break;
                case Label l: LabelNode(l, d, up, tap); break;
                case Button b:
                    Add(d, up, "[", string.IsNullOrEmpty(b.Text) ? Src(b.ImageSource) : b.Text, "]" + Off(b), b, Press(b, b.Text, () => ((IButtonController)b).SendClicked()));
                    break;
                case ImageButton ib: Add(d, up, "[Bild-Button ", Src(ib.Source), "]" + Off(ib), ib, Press(ib, Src(ib.Source), () => ((IButtonController)ib).SendClicked())); break;
                case Entry en: Field(d, up, "Feld", en.Placeholder, en.IsPassword ? new string('•', en.Text?.Length ?? 0) : en.Text, en); break;
                case Editor ed: Field(d, up, "Text", ed.Placeholder, ed.Text, ed); break;
                case SearchBar sb: Field(d, up, "Suche", sb.Placeholder, sb.Text, sb); break;
                case Picker pk:
                    string chosen = pk.SelectedIndex >= 0 && pk.SelectedIndex < pk.Items.Count ? pk.Items[pk.SelectedIndex] : "–";
                    Field(d, up, "Auswahl", Name(pk.Title, pk), chosen + " ▾ " + Cut(string.Join(" | ", pk.Items), 150), pk);
                    break;
                case DatePicker dp: Field(d, up, "Datum", Name(null, dp), dp.Date?.ToString(dp.Format ?? "d"), dp); break;
                case Slider sl: Field(d, up, "Regler", Name(null, sl), sl.Value.ToString(CultureInfo.InvariantCulture), sl); break;
                case Switch sw: Add(d, up, sw.IsToggled ? "[x] " : "[ ] ", partner ?? "Schalter", Off(sw), sw, Press(sw, partner, () => sw.IsToggled = !sw.IsToggled)); break;
                case CheckBox cb: Add(d, up, cb.IsChecked ? "[x] " : "[ ] ", partner ?? "Kästchen", Off(cb), cb, Press(cb, partner, () => cb.IsChecked = !cb.IsChecked)); break;
                case RadioButton rb: Add(d, up, rb.IsChecked ? "(•) " : "( ) ", rb.Content?.ToString(), Off(rb), rb, Press(rb, rb.Content?.ToString(), () => rb.IsChecked = true)); break;
                case Image im: if (im.Source is not (null or FontImageSource)) Add(d, up, "<", Src(im.Source), ">", im, tap); break;
                case WebView w: Add(d, up, "<Web ", WebText(w.Source), ">", w, tap); WebLinks(w, d, up); break;
                case ActivityIndicator ai: if (ai.IsRunning) Line(d, "(lädt …)"); break;
                case MediaElement me: Add(d, up, "<Video ", me.Source?.ToString(), ">", me, tap); break;
                case Map m: MapNode(m, d, up); break;
                case BarcodeGeneratorView g: Qr(g, d, up); break;
                case CameraBarcodeReaderView cam: Add(d, up, "[Kamera: Code scannen]", null, "", cam); break;
                case ListView lv: ListRows(lv, d, up); break;
                case TableView tv: Table(tv, d, up); break;
                case ItemsView iv: Items(iv, d, up); break;
                case SwipeView s: Walk(s.Content, d, up); Swipes(s, d, up); break;
                case IndicatorView or BoxView: break;
                case Layout or ScrollView or ContentView or Border:
                    if (tap != null) Row(e, d, up, "▸ ", tap, self: true);
                    else Kids(e, d, up);
                    break;
                default: Add(d, up, "(" + e.GetType().Name + ")", null, "", e, tap); break;
            }
        }
        catch (Exception ex)
        {
            Line(d, $"({e.GetType().Name}: {ex.GetType().Name}: {ex.Message})");
        }
    }

    static void Kids(Element e, int d, int up)
    {
        switch (e)
        {
            case Layout l: LayoutKids(l, d, up); break;
            case ScrollView s: Walk(s.Content, d, up); break;
            case ContentView c: Walk(c.Content, d, up); break;
            case Border b: Walk(b.Content, d, up); break;
        }
    }

    // Children in the order seen (a grid row by row); a label beside a switch (in a grid: in its row) becomes the switch's text.
    static void LayoutKids(Layout l, int d, int up)
    {
        var kids = l.Children.OfType<View>().Where(v => v.IsVisible).ToList();
        if (l is Grid) kids = kids.OrderBy(Grid.GetRow).ThenBy(Grid.GetColumn).ToList();
        var partner = new Dictionary<View, string>();
        var used = new HashSet<View>();
        for (int i = 0; i < kids.Count; i++)
        {
            if (kids[i] is not (Switch or CheckBox)) continue;
            foreach (int j in new[] { i - 1, i + 1 })
                if (j >= 0 && j < kids.Count && kids[j] is Label lb && !used.Contains(lb) && lb.GestureRecognizers.Count == 0 && !string.IsNullOrWhiteSpace(lb.Text)
                    && (l is not Grid || Grid.GetRow(lb) == Grid.GetRow(kids[i])))
                {
                    partner[kids[i]] = Clean(lb.Text);
                    used.Add(lb);
                    break;
                }
        }
        int cd = kids.Count - used.Count > 1 && !inRow && l.Parent is not (Microsoft.Maui.Controls.Page or ScrollView or RefreshView or Popup) ? d + 1 : d;
        foreach (var k in kids)
            if (!used.Contains(k)) Walk(k, cd, up, partner.GetValueOrDefault(k));
    }

    // A row (list row, cell, tappable box): one line, its views joined on it; a tap on any of its texts
    // that has no action of its own acts on the row.
    static void Row(Element content, int d, int up, string mark, Func<string> act, object el = null, bool self = false)
    {
        int r = Add(new Node { Depth = d, Up = up, Pre = inRow ? "" : mark, Act = act, El = el });
        bool was = inRow;
        inRow = true;
        if (self) Kids(content, d + 1, r);
        else Walk(content, d + 1, r);
        inRow = was;
        // Pictures that only decorate a row with text (icons, arrows) are not drawn; they can still be tapped.
        var parts = nodes.Skip(r + 1).ToList();
        if (parts.Any(n => n.El is not Image && n.Keys.Length > 0 && !n.Hidden))
            foreach (var n in parts.Where(n => n.El is Image && n.Act == null)) n.Hidden = true;
    }

    static void LabelNode(Label l, int d, int up, Func<string> tap)
    {
        var spans = l.FormattedText?.Spans;
        string text = spans is { Count: > 0 } ? string.Concat(spans.Select(s => s.Text)) : l.Text;
        // Links in the text (spans with their own tap) come first, so a part of their text finds them.
        foreach (var s in spans ?? [])
            if (TapAct(s.GestureRecognizers, l) is { } a)
                Add(new Node { Depth = d, Up = up, Keys = Key(s.Text), Act = a, Hidden = true });
        // In the rows of a page's list a text in a colour of its own (not black, white or grey) shows it: ‹#RRGGBB›.
        string colour = listRow && l.TextColor != null && l.TextColor.GetSaturation() > 0.25 ? " ‹" + l.TextColor.ToArgbHex() + "›" : "";
        if (!string.IsNullOrWhiteSpace(text)) Add(d, up, "", text, colour, l, tap);
    }

    // The links of a web view's HTML, named by their text: a tap is the web view navigating there (the app may
    // cancel it, else the page is loaded). An address is loaded as on Android: the app is asked first
    // (Navigating), then the page is fetched – pages of the portal (loopback) only; its text is shown below.
    static void WebLinks(WebView w, int d, int up)
    {
        bool Allowed(string url)
        {
            var e = new WebNavigatingEventArgs(WebNavigationEvent.NewPage, w.Source, url);
            ((IWebViewController)w).SendNavigating(e);
            return !e.Cancel;
        }
        string html = (w.Source as HtmlWebViewSource)?.Html;
        if (w.Source is UrlWebViewSource u)
        {
            if (!loaded.TryGetValue(w, out var page) || page.Item1 != u)
                loaded.AddOrUpdate(w, page = Tuple.Create(u, Allowed(u.Url) ? Fetch(u.Url) : null));
            html = page.Item2;
            Line(d + 1, html == null ? "(Seite nicht geladen)" : Cut(HtmlText(html), 200));
        }
        // Here only anchors whose href is in double quotes become tappable links, and scripts
        // never run. A real web view follows any link its markup or scripts produce.
        foreach (Match m in Regex.Matches(html ?? "", "<a\\s[^>]*href=\"([^\"]*)\"[^>]*>(.*?)</a>", RegexOptions.Singleline | RegexOptions.IgnoreCase))
        {
            string url = WebUtility.HtmlDecode(m.Groups[1].Value);
            if (w.Source is UrlWebViewSource b && Uri.TryCreate(b.Url, UriKind.Absolute, out var at) && Uri.TryCreate(at, url, out var full)) url = full.ToString();
            Add(new Node { Depth = d, Up = up, Keys = Key(WebUtility.HtmlDecode(Regex.Replace(m.Groups[2].Value, "<[^>]*>", ""))), El = w, Hidden = true, Act = () =>
            {
                if (!Allowed(url)) return null;
                var s = new UrlWebViewSource { Url = url };
                loaded.AddOrUpdate(w, Tuple.Create(s, Fetch(url)));    // asked once per link, as Android does
                w.Source = s;
                return null;
            } });
        }
    }

    // The page each web view with an address has loaded (null: cancelled or not reachable).
    static readonly ConditionalWeakTable<WebView, Tuple<UrlWebViewSource, string>> loaded = new();
    static readonly HttpClient browser = new() { Timeout = TimeSpan.FromSeconds(10) };

    static string Fetch(string url)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) || !uri.IsLoopback || uri.Scheme is not ("http" or "https")) return null;
        try { return browser.GetStringAsync(uri).GetAwaiter().GetResult(); }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException) { return null; }
    }

    static void Rating(TelroRel.RatingBar r, int d, int up)
    {
        var stars = (r.Content as Layout)?.Children.OfType<Image>().ToList() ?? [];
        string bar = string.Concat(stars.Select(s => Src(s.Source).Contains("fill") ? "★" : "☆"));
        Line(d, $"[Bewertung {bar}] (tap Stern1 … Stern{stars.Count})");
        for (int i = 0; i < stars.Count; i++)
            Add(new Node { Depth = d, Up = up, Keys = ["Stern" + (i + 1)], El = stars[i], Act = TapAct(stars[i].GestureRecognizers, stars[i]), Hidden = true });
    }

    static bool listRow;

    static void ListRows(ListView lv, int d, int up)
    {
        bool was = listRow;
        listRow = lv.ItemTemplate is not TelroRel.MenuTemplateSelector;
        try { ListRowsOf(lv, d, up); }
        finally { listRow = was; }
    }

    static void ListRowsOf(ListView lv, int d, int up)
    {
        var items = ((ITemplatedItemsView<Cell>)lv).TemplatedItems;
        if (items.Count == 0) Line(d, "(leere Liste)");
        for (int g = 0; g < items.Count; g++)
        {
            if (!lv.IsGroupingEnabled)
            {
                int i = g;
                var c = items[i];
                CellRow(c, d, up, Press(lv, "Liste", () => lv.NotifyRowTapped(i, c)));
                continue;
            }
            var group = items.GetGroup(g);
            if (group.HeaderContent is Cell h) CellRow(h, d, up, null, "— ");
            for (int i = 0; i < group.Count; i++)
            {
                int gi = g, ii = i;
                var c = group[i];
                CellRow(c, d + 1, up, Press(lv, "Liste", () => lv.NotifyRowTapped(gi, ii, c)));
            }
        }
    }

    static void Table(TableView tv, int d, int up)
    {
        foreach (var section in tv.Root)
        {
            if (!string.IsNullOrEmpty(section.Title)) Line(d, "— " + section.Title + " —");
            foreach (var c in section)
                CellRow(c, d, up, () => { cellTapped.Invoke(c, BindingFlags.DoNotWrapExceptions, null, null, null); return null; });
        }
    }

    static void CellRow(Cell c, int d, int up, Func<string> act, string mark = "• ")
    {
        switch (c)
        {
            case ViewCell vc: if (vc.View?.IsVisible != false) Row(vc.View, d, up, mark, act, c); break;
            case SwitchCell sc: Add(d, up, mark + (sc.On ? "[x] " : "[ ] "), sc.Text, "", sc, () => { sc.On = !sc.On; return null; }); break;
            case EntryCell ec: Add(d, up, mark + "[Feld ", ec.Label, ": " + ec.Text + "]", ec); break;
            case TextCell tc:
                int r = Add(d, up, mark, tc.Text, "", tc, act);
                if (!string.IsNullOrEmpty(tc.Detail)) Add(new Node { Depth = d, Up = r, Inline = true, Keys = Key(tc.Detail) });
                break;
        }
    }

    // CollectionView, CarouselView: each item through its template (made once per item and kept).
    static void Items(ItemsView iv, int d, int up)
    {
        var cache = rows.GetValue(iv, _ => new(ReferenceEqualityComparer.Instance));
        var fresh = new Dictionary<object, View>(ReferenceEqualityComparer.Instance);
        var items = iv.ItemsSource?.Cast<object>().Where(x => x != null).ToList() ?? [];
        if (items.Count == 0)
        {
            if (iv.EmptyView is View empty) Walk(empty, d, up);
            else if (iv.EmptyView != null) Line(d, Clean(iv.EmptyView.ToString()));
        }
        var selectable = iv as SelectableItemsView;
        int position = iv is CarouselView cv ? cv.Position : -1, index = 0;
        void One(object item, int rd)
        {
            if (!cache.TryGetValue(item, out var view))
            {
                var template = iv.ItemTemplate is DataTemplateSelector s ? s.SelectTemplate(item, iv) : iv.ItemTemplate;
                var content = template?.CreateContent();
                view = content as View ?? (content as ViewCell)?.View ?? new Label { Text = item.ToString() };
                view.BindingContext = item;
            }
            if (view.Parent != iv) iv.AddLogicalChild(view);
            fresh.TryAdd(item, view);
            string mark = index++ == position ? "▶ " : selectable?.SelectedItem == item || selectable?.SelectedItems?.Contains(item) == true ? "✓ " : "• ";
            Func<string> act = selectable is { SelectionMode: not SelectionMode.None } ? Press(iv, "Liste", () => Select(selectable, item)) : null;
            Row(view, rd, up, mark, act, item);
        }
        foreach (var item in items)
        {
            if (iv is GroupableItemsView { IsGrouped: true } gv && item is System.Collections.IEnumerable group and not string)
            {
                Line(d, "— " + Clean(gv.GroupHeaderTemplate?.CreateContent() is View h ? Text(h, group) : item.ToString()) + " —");
                foreach (var inner in group) if (inner != null) One(inner, d + 1);
            }
            else One(item, d);
        }
        foreach (var old in cache.Where(kv => !fresh.ContainsKey(kv.Key)).ToList()) iv.RemoveLogicalChild(old.Value);
        cache.Clear();
        foreach (var kv in fresh) cache[kv.Key] = kv.Value;
    }

    static void Select(SelectableItemsView sv, object item)
    {
        if (sv.SelectionMode == SelectionMode.Multiple)
        {
            if (!sv.SelectedItems.Remove(item)) sv.SelectedItems.Add(item);
        }
        else sv.SelectedItem = item;
    }

    static void Swipes(SwipeView s, int d, int up)
    {
        foreach (var item in s.LeftItems.Concat(s.RightItems).Concat(s.TopItems).Concat(s.BottomItems))
        {
            // Here a swipe item is invoked by tapping its line. On Android the row must first be
            // swiped open to reveal it.
            if (item is not Microsoft.Maui.Controls.ISwipeItem { IsVisible: true } si) continue;
            string text = item switch { SwipeItem m => string.IsNullOrEmpty(m.Text) ? Src(m.IconImageSource) : m.Text, SwipeItemView v => Text(v, null), _ => "" };
            Add(d, up, "[swipe: ", text, "]", item, () => { ((Microsoft.Maui.ISwipeItem)si).OnInvoked(); return null; });
        }
    }

    static void MapNode(Map m, int d, int up)
    {
        // Made by the app's handler factory (its CustomMapHandler), which draws the markers once the map is ready.
        if (m.Handler == null && TelroRel.Config.MauiApp != null)
            m.ToHandler(mauiContext ??= new MauiContext(TelroRel.Config.MauiApp.Services));
        var c = m.VisibleRegion?.Center;
        Add(d, up, FormattableString.Invariant($"<Karte {c?.Latitude:0.####},{c?.Longitude:0.####}>"), null, "", m);
        if ((m.Handler as IMapHandler)?.Map?.Markers is { } markers)
            foreach (var mk in markers)
                Add(d + 1, up, "◉ ", mk.Title, (string.IsNullOrEmpty(mk.Snippet) ? "" : " – " + mk.Snippet)
                    + FormattableString.Invariant($" @{mk.Position?.Latitude:0.#####},{mk.Position?.Longitude:0.#####}") + (mk.Icon == null ? "" : $" [{mk.Icon}]"), mk);
        else
            foreach (var p in m.Pins)
                Add(d + 1, up, "◉ ", p.Label, (string.IsNullOrEmpty(p.Address) ? "" : " – " + p.Address)
                    + FormattableString.Invariant($" @{p.Location?.Latitude:0.#####},{p.Location?.Longitude:0.#####} (Pin)"), p);
    }

    // The code as half blocks: each character two modules high, quiet zone cut to one module.
    static void Qr(BarcodeGeneratorView g, int d, int up)
    {
        Add(d, up, "<QR ", g.Value, ">", g);
        var m = g.Encode();
        if (m == null) return;
        int x0 = m.Width, y0 = m.Height, x1 = 0, y1 = 0;
        for (int y = 0; y < m.Height; y++)
            for (int x = 0; x < m.Width; x++)
                if (m[x, y]) { x0 = Math.Min(x0, x); y0 = Math.Min(y0, y); x1 = Math.Max(x1, x); y1 = Math.Max(y1, y); }
        bool At(int x, int y) => x >= 0 && y >= 0 && x < m.Width && y < m.Height && m[x, y];
        for (int y = y0 - 1; y <= y1; y += 2)
        {
            var sb = new StringBuilder();
            for (int x = x0 - 1; x <= x1 + 1; x++)
                sb.Append((At(x, y), At(x, y + 1)) switch { (true, true) => '█', (true, false) => '▀', (false, true) => '▄', _ => ' ' });
            Line(d + 1, sb.ToString());
        }
    }

    // What a tap on the view's tap recognizers does: their command with its parameter, then Tapped.
    static Func<string> TapAct(IList<IGestureRecognizer> gestures, View sender)
    {
        var taps = gestures.OfType<TapGestureRecognizer>().ToList();
        if (taps.Count == 0) return null;
        return Press(sender, "", () =>
        {
            // Here every tap recognizer on the view fires on a single tap, whatever its
            // NumberOfTapsRequired. On Android a recognizer fires only after its own count of
            // taps.
            foreach (var t in taps) sendTapped.Invoke(t, BindingFlags.DoNotWrapExceptions, null, [sender, null], null);
        });
    }

    static Func<string> Press(VisualElement v, string name, Action act) => () =>
    {
        if (!v.IsEnabled) return "Nicht aktiv: " + name;
        act();
        return null;
    };

    static int Add(Node n)
    {
        n.Inline |= inRow;
        nodes.Add(n);
        return nodes.Count - 1;
    }

    static int Add(int d, int up, string pre, string key, string post = "", object el = null, Func<string> act = null) =>
        Add(new Node { Depth = d, Up = up, Pre = pre, Keys = Key(key), Post = post, El = el, Act = act });

    static void Line(int d, string text) => Add(new Node { Depth = d, Pre = text });

    static void Field(int d, int up, string kind, string name, string value, VisualElement el) => Add(new Node
    {
        Depth = d, Up = up, Pre = "[" + kind + (string.IsNullOrEmpty(name) ? "" : " "), Keys = Key(name), Post = ": " + Clean(value) + "]" + Off(el),
        El = el, Group = el is InputView ? "type" : el.GetType().Name,
    });

    static string[] Key(string text) => string.IsNullOrWhiteSpace(text) ? [] : [Clean(text)];

    static string Name(string own, BindableObject b) => string.IsNullOrEmpty(own) ? AutomationProperties.GetHelpText(b) : own;

    static string Off(VisualElement v) => v.IsEnabled ? "" : " (gesperrt)";

    static string Clean(string s) => s == null ? "" : Regex.Replace(s.Trim(), @"[ \t]*\r?\n\s*", " / ");

    static string Cut(string s, int max) => s.Length <= max ? s : s[..max] + "…";

    static string Src(object source) => source switch
    {
        null => "",
        FileImageSource f => Path.GetFileName(f.File ?? ""),
        UriImageSource u => u.Uri?.ToString(),
        FontImageSource f => $"Symbol {(int)(f.Glyph + " ")[0]:X4}",
        StreamImageSource => "Bilddaten",
        _ => source.ToString(),
    };

    static string WebText(WebViewSource source) => source switch
    {
        UrlWebViewSource u => u.Url,
        HtmlWebViewSource h => "html: " + Cut(HtmlText(h.Html), 200),
        _ => "",
    };

    static string HtmlText(string html) => Regex.Replace(WebUtility.HtmlDecode(Regex.Replace(
        html ?? "", @"<(script|style)\b.*?</\1>|<[^>]*>", " ", RegexOptions.Singleline | RegexOptions.IgnoreCase)), @"\s+", " ").Trim();

    // The texts of a view made from a template (group headers, swipe items), joined.
    static string Text(View v, object context)
    {
        if (context != null) v.BindingContext = context;
        var texts = new List<string>();
        void Gather(Element e)
        {
            if (e is Label l && !string.IsNullOrWhiteSpace(l.Text)) texts.Add(Clean(l.Text));
            foreach (var c in ((IElementController)e).LogicalChildren) Gather(c);
        }
        Gather(v);
        return string.Join(" ", texts);
    }
}
