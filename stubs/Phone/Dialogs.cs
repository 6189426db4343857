// Stands in for the phone's dialogs: the alert, action sheet and prompt that MAUI asks Android to show
// (through its internal IAlertManagerSubscription, plugged into each window's AlertManager), and the
// photo or file chooser the app waits on. They are shown on the screen and answered by the user.
using System.Reflection;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Internals;

namespace Phone;

public class Dialogs : DispatchProxy
{
    // Open dialogs, oldest first; the phone shows the oldest.
    static readonly List<object> open = new();
    const BindingFlags Any = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;

    /// <summary>A chooser the app waits on: answered by `photo`/`file` (or `answer Abbrechen`).</summary>
    public record Pick(string What, Action<string[]> Done);

    protected override object Invoke(MethodInfo method, object[] args)
    {
        if (method.Name != "OnPageBusy") open.Add(args[1]);
        return null;
    }

    /// <summary>Puts the dialog subscription into the window's AlertManager and lets every page of the
    /// window show dialogs (pages flush their waiting dialogs when the platform is enabled).</summary>
    public static void Attach(Window window)
    {
        var manager = typeof(Window).GetProperty("AlertManager", Any).GetValue(window);
        var field = manager.GetType().GetField("_subscription", Any);
        if (field.GetValue(manager) is not Dialogs)
        {
            var iface = typeof(Window).Assembly.GetType("Microsoft.Maui.Controls.Platform.IAlertManagerSubscription");
            field.SetValue(manager, Create(iface, typeof(Dialogs)));
        }
        Enable(window.Page);
    }

    static void Enable(Element element)
    {
        if (element is VisualElement { IsPlatformEnabled: false } v)
        {
            v.IsPlatformEnabled = true;
            if (v is Page page) typeof(Page).GetMethod("FlushPendingActions", Any).Invoke(page, [null, EventArgs.Empty]);
        }
        if (element is Page p) foreach (var modal in p.Navigation.ModalStack) Enable(modal);
        foreach (var child in ((IElementController)element)?.LogicalChildren ?? []) Enable(child);
    }

    public static void Wait(string what, Action<string[]> done) => open.Add(new Pick(what, done));

    public static bool IsOpen => open.Count > 0;

    /// <summary>The open dialog as text, null when none is open.</summary>
    public static string Describe()
    {
        if (open.Count == 0) return null;
        string more = open.Count > 1 ? $"  (+{open.Count - 1} weitere)" : "";
        return open[0] switch
        {
            AlertArguments a => $"[Dialog] {a.Title}{more}\n  {a.Message}\n  " + Buttons(a.Accept, a.Cancel),
            ActionSheetArguments s => $"[Auswahl] {s.Title}{more}\n  " + Buttons([.. s.Buttons, s.Destruction, s.Cancel]),
            PromptArguments p => $"[Eingabe] {p.Title}{more}\n  {p.Message}\n  Feld: \"{p.InitialValue}\"" + (string.IsNullOrEmpty(p.Placeholder) ? "" : $" ({p.Placeholder})")
                + "\n  " + Buttons(p.Accept, p.Cancel) + $"   answer {p.Accept} TEXT",
            Pick k => $"[Auswahl] {k.What}{more}\n  " + (k.What.StartsWith("Foto") ? "photo DATEI" : "file DATEI...") + "   " + Buttons("Abbrechen"),
            _ => null,
        };
    }

    static string Buttons(params string[] buttons) => string.Join(" ", buttons.Where(b => !string.IsNullOrEmpty(b)).Select(b => $"[{b}]"));

    /// <summary>Presses a button of the open dialog; for a prompt the words after the accept button are the
    /// text typed. Returns null on success, else a message (nothing changes).</summary>
    public static string Answer(string answer)
    {
        if (open.Count == 0) return "Kein Dialog offen";
        var dialog = open[0];
        bool Is(string button, out string rest)
        {
            rest = "";
            if (string.IsNullOrEmpty(button)) return false;
            if (answer.Equals(button, StringComparison.OrdinalIgnoreCase)) return true;
            if (!answer.StartsWith(button + " ", StringComparison.OrdinalIgnoreCase)) return false;
            rest = answer[(button.Length + 1)..];
            return true;
        }
        switch (dialog)
        {
            case AlertArguments a when Is(a.Accept, out _): open.Remove(a); a.SetResult(true); return null;
            case AlertArguments a when Is(a.Cancel, out _): open.Remove(a); a.SetResult(false); return null;
            case ActionSheetArguments s when new[] { s.Destruction, s.Cancel }.Concat(s.Buttons).FirstOrDefault(b => Is(b, out var r) && r == "") is string b:
                open.Remove(s); s.SetResult(b); return null;
            case PromptArguments p when Is(p.Accept, out var text): open.Remove(p); p.SetResult(text == "" ? p.InitialValue ?? "" : text); return null;
            case PromptArguments p when Is(p.Cancel, out _): open.Remove(p); p.SetResult(null); return null;
            case Pick k when Is("Abbrechen", out _): open.Remove(k); k.Done(null); return null;
        }
        return "nicht im Dialog: " + answer;
    }

    /// <summary>The back key: closes the open dialog as its cancel button does. False when none is open.</summary>
    public static bool Back()
    {
        switch (open.FirstOrDefault())
        {
            case null: return false;
            case AlertArguments a: open.Remove(a); a.SetResult(false); break;
            case ActionSheetArguments s: open.Remove(s); s.SetResult(s.Cancel); break;
            case PromptArguments p: open.Remove(p); p.SetResult(null); break;
            case Pick k: open.Remove(k); k.Done(null); break;
        }
        return true;
    }

    /// <summary>Answers the oldest waiting chooser of that kind with the files (null = cancelled).</summary>
    public static bool AnswerPick(bool photo, string[] files)
    {
        var k = open.OfType<Pick>().FirstOrDefault(k => k.What.StartsWith("Foto") == photo);
        if (k == null) return false;
        open.Remove(k);
        k.Done(files);
        return true;
    }
}
