// Stands in for the phone's touch screen, keyboard and keys: taps, typing, choosing in a picker, setting a date,
// the back key, the menu (hamburger) button, dragging and pinching with the fingers and the camera seeing a code –
// each on what Screen.cs shows.
// Every command returns null when done, else a message, and then has changed nothing.
using System.Globalization;
using System.Text.RegularExpressions;
using CommunityToolkit.Maui.Views;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Graphics;
using ZXing.Net.Maui.Controls;

namespace Phone;

public static partial class Ui
{
    /// <summary>Taps the Nth ("TEXT#N") thing on the screen whose text is TEXT (else: contains it, any case):
    /// button, row, tab, toolbar or menu item, cell, switch, radio, swipe item, link, tappable picture or box.
    /// A text without an action of its own taps the row or box it is in. While a popup is open only the popup.</summary>
    public static string Tap(string target)
    {
        Collect();
        var node = Find(target, n => n.Keys.Length > 0 && n.Group == "", n => n.Keys, out var error);
        if (node == null) return error;
        for (var n = node; n != null; n = n.Up >= 0 ? nodes[n.Up] : null)
            if (n.Act != null) return n.Act();
        return "Nicht antippbar: " + target;
    }

    /// <summary>Types into the entry, editor or search bar named by its placeholder, the label before it or
    /// "#N" (the Nth field). A trailing "\n" is the Enter key: an entry raises Completed, a search bar
    /// searches; in an editor every "\n" is a line break.</summary>
    public static string Type(string field, string text)
    {
        Collect();
        var node = Find(field, n => n.El is InputView, Names, out var error);
        if (node == null) return error;
        var input = (InputView)node.El;
        if (!input.IsEnabled) return "Nicht aktiv: " + field;
        bool enter = text.EndsWith("\\n");
        if (enter) text = text[..^2];
        switch (input)
        {
            case Editor editor: editor.Text = (enter ? text + "\\n" : text).Replace("\\n", "\n"); break;
            case Entry entry:
                entry.Text = text;
                if (enter) entry.SendCompleted();
                break;
            case SearchBar search:
                search.Text = text;
                if (enter) search.OnSearchButtonPressed();
                break;
        }
        return null;
    }

    /// <summary>Chooses, in the picker named by its title, the label before it or "#N", the item shown as TEXT
    /// (else: the first that contains it).</summary>
    public static string Choose(string picker, string text)
    {
        Collect();
        var node = Find(picker, n => n.El is Picker, Names, out var error);
        if (node == null) return error;
        var p = (Picker)node.El;
        if (!p.IsEnabled) return "Nicht aktiv: " + picker;
        int i = p.Items.IndexOf(text);
        if (i < 0) i = p.Items.ToList().FindIndex(s => s != null && s.Contains(text, StringComparison.OrdinalIgnoreCase));
        if (i < 0) return $"Nicht in {picker}: {text} (da sind: {string.Join(", ", p.Items)})";
        p.SelectedIndex = i;
        return null;
    }

    /// <summary>Sets the date picker named by the label before it or "#N" to the day (dd.MM.yyyy).</summary>
    public static string Date(string field, string ddMMyyyy)
    {
        if (!DateTime.TryParseExact(ddMMyyyy, ["dd.MM.yyyy", "d.M.yyyy", "ddMMyyyy"], CultureInfo.InvariantCulture, DateTimeStyles.None, out var day))
            return "Kein Datum (TT.MM.JJJJ): " + ddMMyyyy;
        Collect();
        var node = Find(field, n => n.El is DatePicker, Names, out var error);
        if (node == null) return error;
        var picker = (DatePicker)node.El;
        if (!picker.IsEnabled) return "Nicht aktiv: " + field;
        if (day < picker.MinimumDate || day > picker.MaximumDate) return "Datum außerhalb der Auswahl: " + ddMMyyyy;
        picker.Date = day;
        return null;
    }

    /// <summary>The back key: closes the top popup, else pops the top modal page, else closes the open flyout,
    /// else pops the innermost shown navigation stack, else tells the shown page (OnBackButtonPressed).</summary>
    public static string Back()
    {
        if (Popup.Open.Count > 0)
        {
            _ = Popup.Open[^1].CloseAsync();
            return null;
        }
        var root = Application.Current?.Windows.FirstOrDefault()?.Page;
        if (root == null) return "Kein Fenster";
        if (root.Navigation.ModalStack.Count > 0)
        {
            _ = root.Navigation.PopModalAsync();
            return null;
        }
        var page = root;
        NavigationPage nav = null;
        for (;;)
        {
            if (page is FlyoutPage { IsPresented: true } open) { open.IsPresented = false; return null; }
            if (page is NavigationPage n && n.Navigation.NavigationStack.Count > 1) nav = n;
            var next = page switch { FlyoutPage f => f.Detail, NavigationPage n2 => n2.CurrentPage, TabbedPage t => t.CurrentPage, _ => null };
            if (next == null) break;
            page = next;
        }
        if (nav != null)
        {
            _ = nav.PopAsync();
            return null;
        }
        return page.SendBackButtonPressed() ? null : "Zurück: nichts mehr zu schließen (Android würde die App schließen)";
    }

    /// <summary>Pulls the screen down: the first list on it that refreshes when pulled, else the refresh view
    /// around what is shown, starts its refresh as the user's swipe down would.</summary>
    public static string Pull()
    {
        Collect();
        foreach (var node in nodes)
            for (var e = node.El as Element; e != null; e = e.Parent)
            {
                if (e is ListView { IsPullToRefreshEnabled: true, IsRefreshing: false } lv) { ((IListViewController)lv).SendRefreshing(); return null; }
                if (e is RefreshView { IsEnabled: true, IsRefreshing: false } rv) { rv.IsRefreshing = true; return null; }
            }
        return "Hier lässt sich nichts herunterziehen";
    }

    /// <summary>The hamburger button: opens or closes the flyout menu.</summary>
    public static string Menu()
    {
        var page = Application.Current?.Windows.FirstOrDefault()?.Page;
        while (page is not FlyoutPage && page != null)
            page = page switch { NavigationPage n => n.CurrentPage, TabbedPage t => t.CurrentPage, _ => null };
        if (page is not FlyoutPage flyout) return "Kein Menü auf dem Bildschirm";
        flyout.IsPresented = !flyout.IsPresented;
        return null;
    }

    /// <summary>The camera of the scanner on the screen sees a code with this text.</summary>
    public static string Scan(string code)
    {
        Collect();
        var camera = nodes.Skip(Math.Max(popupStart, 0)).Select(n => n.El).OfType<CameraBarcodeReaderView>().FirstOrDefault();
        if (camera == null) return "Keine Kamera auf dem Bildschirm";
        camera.Detect(code);
        return null;
    }

    /// <summary>One finger drags by (dx, dy) screen units on the first view shown that a pan recognizer watches:
    /// MAUI's recognizer hears the start, the move and the end.</summary>
    public static string Drag(double dx, double dy)
    {
        var (view, pan) = Watched<PanGestureRecognizer>();
        if (view == null) return "Hier lässt sich nichts ziehen";
        IPanGestureController c = pan;
        c.SendPanStarted(view, 1);
        c.SendPan(view, dx, dy, 1);
        c.SendPanCompleted(view, 1);
        return null;
    }

    /// <summary>Two fingers spread (factor > 1) or pinch (< 1) on the first view shown that a pinch recognizer
    /// watches, around its middle.</summary>
    public static string Pinch(double factor)
    {
        var (view, pinch) = Watched<PinchGestureRecognizer>();
        if (view == null) return "Hier lässt sich nichts zoomen";
        IPinchGestureController c = pinch;
        c.SendPinchStarted(view, new Point(0.5, 0.5));
        c.SendPinch(view, factor, new Point(0.5, 0.5));
        c.SendPinchEnded(view);
        return null;
    }

    // The first view shown (or around a view shown) with a recognizer of that kind; its page is laid out to the
    // screen first, as Android has it before a finger can touch it.
    static (View, T) Watched<T>() where T : GestureRecognizer
    {
        Collect();
        foreach (var node in nodes.Skip(Math.Max(popupStart, 0)))
            for (var e = node.El as Element; e != null; e = e.Parent)
                if (e is View v && v.GestureRecognizers.OfType<T>().FirstOrDefault() is T r)
                {
                    var page = v.Parent;
                    while (page != null && page is not ContentPage) page = page.Parent;
                    if (v.Width <= 0 && (page as ContentPage)?.Content is ICrossPlatformLayout content)
                    {
                        var screen = DeviceDisplay.MainDisplayInfo;
                        var size = new Size(screen.Width / screen.Density, screen.Height / screen.Density);
                        content.CrossPlatformMeasure(size.Width, size.Height);
                        content.CrossPlatformArrange(new Rect(Point.Zero, size));
                    }
                    return (v, r);
                }
        return (null, null);
    }

    // The Nth node of a kind whose name is the text ("TEXT#N"; "#N" alone: the Nth of the kind), else the
    // Nth whose name contains it (any case). Only the popups' nodes while a popup is open.
    static Node Find(string target, Func<Node, bool> kind, Func<Node, IEnumerable<string>> names, out string error)
    {
        error = null;
        var m = Regex.Match(target.Trim(), @"^(.*?)#(\d+)$");
        string text = Clean(m.Success ? m.Groups[1].Value : target);
        int nth = m.Success ? int.Parse(m.Groups[2].Value) : 1;
        var pool = nodes.Skip(Math.Max(popupStart, 0)).Where(kind).ToList();
        var hits = text == "" ? pool : pool.Where(n => names(n).Contains(text)).ToList();
        if (hits.Count == 0 && text != "") hits = pool.Where(n => names(n).Any(k => k.Contains(text, StringComparison.OrdinalIgnoreCase))).ToList();
        if (nth >= 1 && hits.Count >= nth) return hits[nth - 1];
        error = hits.Count == 0 ? "Nicht auf dem Bildschirm: " + target : $"Nur {hits.Count}× auf dem Bildschirm: {text}";
        return null;
    }

    // A field's names: its placeholder or title, its accessibility help text and the label just before it.
    static IEnumerable<string> Names(Node n)
    {
        foreach (var k in n.Keys) yield return k;
        if (n.El is BindableObject b && AutomationProperties.GetHelpText(b) is { Length: > 0 } help) yield return Clean(help);
        int i = nodes.IndexOf(n) - 1;
        while (i >= 0 && nodes[i].Hidden) i--;
        if (i >= 0 && nodes[i].El is Label && nodes[i].Keys.Length > 0) yield return nodes[i].Keys[0];
    }
}
