// Stands in for the phone's hardware and OS state that the stand-ins of stubs/Stubs share:
// what the device did (shown by the phone, stubs/Phone) and what the user answers on it.
namespace Stubs;

public static class Device
{
    /// <summary>What the device did since the phone last printed the screen, one line each.</summary>
    public static readonly List<string> News = new();

    public static void Report(string line)
    {
        lock (News) News.Add(line);
    }

    /// <summary>The status bar's colour as last set by the app (null = system default).</summary>
    public static Microsoft.Maui.Graphics.Color StatusBarColor { get; set; }

    /// <summary>Whether the phone has an enrolled fingerprint sensor.</summary>
    public static bool FingerprintSensor = true;

    /// <summary>The text of the fingerprint prompt now waiting, null when none waits.</summary>
    public static string FingerprintPrompt;

    /// <summary>Completed by the phone's `finger ok|fail` while a prompt waits (true = recognised).</summary>
    public static TaskCompletionSource<bool> FingerprintAnswer;

    /// <summary>Takes the lines reported so far and clears them.</summary>
    public static List<string> TakeNews()
    {
        lock (News)
        {
            var lines = new List<string>(News);
            News.Clear();
            return lines;
        }
    }
}
