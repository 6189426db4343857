// Stands in for the phone: Android starting the app (MainApplication, MainActivity, their lifecycle,
// notifications and pushes) and the device's screen and keys, as text. After each typed command the
// app runs until it is idle, then the screen and what the device did are printed.
//   dotnet run --project stubs/Phone -- PORTAL_URL DATA_DIR   (commands: see README.md)
using System.Globalization;
using System.Text.RegularExpressions;
using Android.App;
using Android.OS;
using Android.Runtime;
using Microsoft.Maui.Devices.Sensors;
using Microsoft.Maui.Dispatching;
using TelroRel;

namespace Phone;

public static class Program
{
    static MainActivity activity;
    static bool asleep;

    public static int Main(string[] args)
    {
        if (args.Length != 2)
        {
            Console.Error.WriteLine("Aufruf: dotnet run --project stubs/Phone -- PORTAL_URL DATA_DIR");
            return 2;
        }
        // The app's storage: LocalApplicationData (Common.ConfigPath) is $XDG_DATA_HOME, read on each call.
        string data = Directory.CreateDirectory(Path.GetFullPath(args[1])).FullName;
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", data);
        Config.Url = args[0];
        // The culture is fixed to German on every run, whatever the host's settings; on a phone
        // the user's own language and region setting decides it.
        CultureInfo.DefaultThreadCurrentCulture = CultureInfo.DefaultThreadCurrentUICulture = new CultureInfo("de-DE");
        CultureInfo.CurrentCulture = CultureInfo.CurrentUICulture = CultureInfo.DefaultThreadCurrentCulture;

        var ui = UiThread.Main;
        SynchronizationContext.SetSynchronizationContext(ui);
        DispatcherProvider.SetCurrent(ui);
        ui.Idle = () =>
        {
            foreach (var window in Microsoft.Maui.Controls.Application.Current?.Windows ?? [])
                Dialogs.Attach(window);
        };
        UiThread.CountHttpRequests();
        Essentials.Install(data);
        Patches.Install();

        // Android starts the process's application, then the launcher activity.
        new MainApplication(IntPtr.Zero, JniHandleOwnership.DoNotTransfer).OnCreate();
        Ui.Attach(Microsoft.Maui.Controls.Application.Current);
        Animations.Install(Microsoft.Maui.Controls.Application.Current, MauiApplication.Current.Services);
        activity = new MainActivity();
        // On a fresh launch Android hands onCreate a null saved state, but here it gets an empty
        // Bundle, so code that checks the saved state for null finds one present.
        activity.PerformCreate(new Bundle());
        Show();

        string line;
        while (!Activity.Finished && (line = Console.ReadLine()) != null)
        {
            line = line.Trim();
            if (line == "" || line.StartsWith('#')) continue;
            if (Console.IsInputRedirected) Console.WriteLine("> " + line);
            if (line == "quit") break;
            string error;
            try { error = Command(line); }
            catch (Exception ex) { error = "Ausnahme in der App: " + ex; }
            if (error != null) Console.WriteLine(error);
            else Show();
        }
        return 0;
    }

    /// <summary>Runs the app until idle and prints the screen and the device's news.</summary>
    static void Show()
    {
        UiThread.Main.RunUntilIdle();
        Essentials.KeepGranted();
        Console.WriteLine(new string('─', 60));
        Console.WriteLine(asleep ? "(App im Hintergrund)" : Ui.Render());
        var bar = NotificationManager.Active.Select((n, i) => $"  {i + 1}) {n.Notification.Title} – {n.Notification.Text}").ToList();
        if (bar.Count > 0) Console.WriteLine("Benachrichtigungen:\n" + string.Join("\n", bar));
        foreach (var news in Stubs.Device.TakeNews()) Console.WriteLine("Gerät: " + news);
        Console.WriteLine(new string('─', 60));
    }

    /// <summary>Splits into words; "quoted words" and key="quoted value" stay one word.</summary>
    static List<string> Words(string text) => Regex.Matches(text, "(?:[^\\s\"]+|\"[^\"]*\")+").Select(m => m.Value.Replace("\"", "")).ToList();

    /// <summary>Does one command: null on success, else a message (and nothing changed).</summary>
    static string Command(string line)
    {
        var words = Words(line);
        string verb = words[0].ToLowerInvariant();
        string rest = line[words[0].Length..].Trim();
        string whole = rest.Length > 1 && rest[0] == '"' && rest[^1] == '"' ? rest[1..^1] : rest;
        // The field or picker named first (quoted when it has spaces), then the rest as it was typed.
        (string first, string text) Split()
        {
            var m = Regex.Match(rest, "^(\"[^\"]*\"|\\S+)\\s*(.*)$");
            return (m.Groups[1].Value.Trim('"'), m.Groups[2].Value);
        }
        // A number as typed, with a decimal point or comma.
        static bool Number(string word, out double number) => double.TryParse(word.Replace(',', '.'), CultureInfo.InvariantCulture, out number);
        bool onScreen = verb is "tap" or "type" or "choose" or "date" or "menu" or "scan" or "pull" or "drag" or "pinch";
        if (asleep && (onScreen || verb is "back" or "answer" or "finger")) return "Die App ist im Hintergrund (resume)";
        if (onScreen && Stubs.Device.FingerprintPrompt != null) return "Fingerabdruck erwartet: finger ok|fail";
        if (onScreen && Dialogs.IsOpen) return "Ein Dialog ist offen: answer KNOPF";
        switch (verb)
        {
            case "screen": return null;
            case "tap" when rest != "": return Ui.Tap(whole);
            case "type" when words.Count > 1: { var (f, t) = Split(); return Ui.Type(f, t); }
            case "choose" when words.Count > 2: { var (f, t) = Split(); return Ui.Choose(f, t); }
            case "date" when words.Count > 2 && DateTime.TryParseExact(words[^1], "dd.MM.yyyy", null, DateTimeStyles.None, out _):
                return Ui.Date(string.Join(" ", words[1..^1]), words[^1]);
            case "answer" when rest != "": return Dialogs.Answer(rest);
            case "back" when words.Count == 1 && Stubs.Device.FingerprintPrompt != null:    // cancels the fingerprint prompt
                Stubs.Device.FingerprintAnswer?.TrySetResult(false);
                return null;
            case "back" when words.Count == 1: return Dialogs.Back() ? null : Ui.Back();
            case "menu" when words.Count == 1: return Ui.Menu();
            case "pull" when words.Count == 1: return Ui.Pull();
            case "scan" when rest != "": return Ui.Scan(whole);
            case "photo" or "file": return Pick(verb == "photo", words.Skip(1).ToArray());
            case "finger" when words.Count == 2 && words[1] is "ok" or "fail" or "none":
                if (words[1] == "none") { Stubs.Device.FingerprintSensor = false; return null; }
                if (Stubs.Device.FingerprintPrompt == null || Stubs.Device.FingerprintAnswer == null) return "Kein Fingerabdruck erwartet";
                Stubs.Device.FingerprintAnswer.TrySetResult(words[1] == "ok");
                return null;
            case "geo" when words.Count is 3 or 4 && words.Skip(1).All(w => Number(w, out _)):
                var n = words.Skip(1).Select(w => Number(w, out double d) ? d : 0).ToArray();
                Essentials.Position = n.Length == 3 ? new Location(n[0], n[1], n[2]) : new Location(n[0], n[1]);
                return null;
            case "geo" when rest == "off": Essentials.Position = null; return null;
            case "offline" or "online" when words.Count == 1: Essentials.SetOnline(verb == "online"); return null;
            case "push" when words.Count > 1 && words.Skip(1).Count(w => !w.Contains('=')) is 0 or 2:    // the two words without '=': the notification part
                var push = words.Skip(1).Where(w => w.Contains('=')).Select(w => w.Split('=', 2)).ToDictionary(kv => kv[0], kv => kv[1]);
                var note = words.Skip(1).Where(w => !w.Contains('=')).ToList();
                new MyFirebaseMessagingService().Deliver(new Firebase.Messaging.RemoteMessage(push, note.ElementAtOrDefault(0), note.ElementAtOrDefault(1)), asleep);
                return null;
            case "notification" when words.Count == 2 && int.TryParse(words[1], out int i):
                if (i < 1 || i > NotificationManager.Active.Count) return "Keine Benachrichtigung " + i;
                var tapped = NotificationManager.Active[i - 1];
                if (tapped.Notification.AutoCancel) ((NotificationManager)activity.GetSystemService(Android.Content.Context.NotificationService)).Cancel(tapped.Tag, tapped.Id);
                Stubs.Device.Report("Benachrichtigung angetippt: " + tapped.Notification.Title);
                if (tapped.Notification.ContentIntent?.Intent is { } intent) activity.PerformNewIntent(intent);
                if (asleep) { asleep = false; activity.PerformResume(); }
                return null;
            case "intent" when words.Count == 2:    // another app calls the app back with an address (VIEW intent)
                activity.PerformNewIntent(new Android.Content.Intent(Android.Content.Intent.ActionView, Android.Net.Uri.Parse(words[1])));
                if (asleep) { asleep = false; activity.PerformResume(); }
                return null;
            case "drag" when words.Count == 3 && Number(words[1], out double dx) && Number(words[2], out double dy):
                return Ui.Drag(dx, dy);
            case "pinch" when words.Count == 2 && Number(words[1], out double f) && f > 0:
                return Ui.Pinch(f);
            case "sleep" when words.Count == 1:
                if (asleep) return "Die App ist schon im Hintergrund";
                asleep = true;
                activity.PerformPause();
                return null;
            case "resume" when words.Count == 1:
                if (!asleep) return "Die App ist schon im Vordergrund";
                asleep = false;
                activity.PerformResume();
                return null;
            case "wait" when words.Count == 2 && Number(words[1], out double s) && s >= 0:
                UiThread.Main.Wait(s);
                return null;
        }
        return "Unbekannter Befehl: " + line;
    }

    /// <summary>`photo FILE` / `file FILE...`: answers the chooser the app waits on, or is the user's answer
    /// to the next one; without files it cancels the waiting chooser.</summary>
    static string Pick(bool photo, string[] files)
    {
        files = files.Select(Path.GetFullPath).ToArray();
        if (files.FirstOrDefault(f => !File.Exists(f)) is string missing) return "Datei nicht gefunden: " + missing;
        if (photo && files.Length > 1) return "Ein Foto: photo DATEI";
        if (Dialogs.AnswerPick(photo, files.Length == 0 ? null : files)) return null;
        if (files.Length == 0) return "Keine Auswahl offen";
        if (photo) Essentials.NextPhoto = files; else Essentials.NextFiles = files;
        Console.WriteLine((photo ? "Nächstes Foto: " : "Nächste Auswahl: ") + string.Join(", ", files));
        return null;
    }
}
