using System.Diagnostics;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;

namespace TelroRel.Tests;

/// <summary>
/// A job run as its users run it: the portal stand-in on a free loopback port with a copy of its
/// sample data, the app on the phone stand-in (its own process, with its own storage), and the
/// commands typed one a line. Run gives back what the phone printed.
/// </summary>
public sealed class Session : IDisposable
{
    public static readonly string[] Login = { "type #1 anna", "type #2 sommer25", "tap Anmelden" };

    public static readonly string Root = FindRoot();
    readonly WebApplication portal;
    public string PortalData { get; }
    public string PhoneData { get; }
    public string Url { get; set; }

    public Session()
    {
        string dir = Path.Combine(Path.GetTempPath(), "telrorel-" + Guid.NewGuid().ToString("N"));
        PortalData = Path.Combine(dir, "portal");
        PhoneData = Path.Combine(dir, "phone");
        Copy(Path.Combine(Root, "stubs", "Portal", "data"), PortalData);
        portal = Portal.Program.Start("http://127.0.0.1:0", PortalData);
        Url = portal.Urls.First() + "/member-association/";
    }

    /// <summary>Starts the app on the phone, types the commands, quits, and returns the phone's output.</summary>
    public string Run(params string[] commands)
    {
        string config = AppContext.BaseDirectory.Contains("Release") ? "Release" : "Debug";
        var start = new ProcessStartInfo("dotnet")
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        start.ArgumentList.Add(Path.Combine(Root, "stubs", "Phone", "bin", config, "net10.0", "Phone.dll"));
        start.ArgumentList.Add(Url);
        start.ArgumentList.Add(PhoneData);
        using var phone = Process.Start(start);
        var output = phone.StandardOutput.ReadToEndAsync();
        var errors = phone.StandardError.ReadToEndAsync();
        foreach (var command in commands.Append("quit"))
            phone.StandardInput.WriteLine(command);
        phone.StandardInput.Close();
        if (!phone.WaitForExit(TimeSpan.FromMinutes(4)))
        {
            phone.Kill(true);
            throw new TimeoutException("Das Telefon hat nicht geendet:\n" + output.Result);
        }
        return output.Result + errors.Result;
    }

    /// <summary>What the phone printed after the last typed command that starts with the given text.</summary>
    public static string After(string output, string command)
    {
        int at = output.LastIndexOf("> " + command, StringComparison.Ordinal);
        Assert.True(at >= 0, "Befehl nicht ausgeführt: " + command + "\n" + output);
        return output.Substring(at);
    }

    /// <summary>What the phone printed after the n-th time (0: the last time) the command was typed, up to the next command.</summary>
    public static string Shown(string output, string command, int n = 0)
    {
        var shown = output.Split("\n> ").Where(s => s.StartsWith(command + "\n", StringComparison.Ordinal)).ToList();
        Assert.True(shown.Count >= Math.Max(n, 1), "Befehl nicht ausgeführt: " + command + "\n" + output);
        return shown[n == 0 ? shown.Count - 1 : n - 1];
    }

    /// <summary>The items of a list as this session's portal stored them.</summary>
    public JsonArray Stored(string list) =>
        JsonNode.Parse(File.ReadAllText(Path.Combine(PortalData, "state", "lists", list + ".json")))["items"].AsArray();

    /// <summary>Changes a data file of this session's portal, as the portal's staff would.</summary>
    public void Edit(string file, string from, string to)
    {
        string path = Path.Combine(PortalData, file);
        string text = File.ReadAllText(path);
        Assert.Contains(from, text);
        File.WriteAllText(path, text.Replace(from, to));
    }

    public void Dispose()
    {
        portal.StopAsync().Wait();
        try { Directory.Delete(Path.GetDirectoryName(PortalData), true); } catch (IOException) { }
    }

    static void Copy(string from, string to)
    {
        foreach (string file in Directory.GetFiles(from, "*", SearchOption.AllDirectories))
        {
            string rel = Path.GetRelativePath(from, file);
            if (rel.StartsWith("state")) continue;
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(to, rel)));
            File.Copy(file, Path.Combine(to, rel));
        }
    }

    static string FindRoot()
    {
        string dir = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(dir, "TelroRel.sln"))) dir = Path.GetDirectoryName(dir);
        return dir;
    }
}
