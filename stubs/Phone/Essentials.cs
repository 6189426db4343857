// Stands in for the phone's OS services behind MAUI's Essentials (on net10.0 they only throw): each
// interface the app calls gets a proxy, plugged in through the internal static SetDefault/SetCurrent,
// that answers from the phone's state (position, network, files the user picks, preferences kept in
// the data folder) and reports what the device does (browser, launcher, share, clipboard, e-mail, dialler).
using System.Globalization;
using System.Net;
using System.Reflection;
using System.Text.Json;
using Android.Content.PM;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.ApplicationModel.Communication;
using Microsoft.Maui.ApplicationModel.DataTransfer;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Devices.Sensors;
using Microsoft.Maui.Media;
using Microsoft.Maui.Networking;
using Microsoft.Maui.Storage;

namespace Phone;

public class Essentials : DispatchProxy
{
    public static bool Online = true;
    public static Location Position = new(52.52, 13.405);
    public static string[] NextPhoto, NextFiles;
    static string clipboard, prefsFile, grantedFile;
    static Dictionary<string, string> prefs;
    static EventHandler<ConnectivityChangedEventArgs> connectivityChanged;

    static readonly object No = new();
    Func<MethodInfo, object[], object> answer;
    protected override object Invoke(MethodInfo m, object[] a) => answer(m, a);

    static void Plug<T>(Type holder, Func<MethodInfo, object[], object> answer)
    {
        // Any member an answer does not handle throws NotSupportedException here, so a call such
        // as setting DeviceDisplay.KeepScreenOn fails, whereas MAUI's Android implementations
        // carry it out.
        T proxy = Create<T, Essentials>();
        ((Essentials)(object)proxy).answer = (m, a) => answer(m, a) is var r && r != No ? r
            : throw new NotSupportedException($"Das Telefon bildet {typeof(T).Name}.{m.Name} nicht nach");
        var set = holder.GetMethod("SetDefault", BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public, [typeof(T)])
            ?? holder.GetMethod("SetCurrent", BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public, [typeof(T)]);
        set.Invoke(null, [proxy]);
    }

    static Task<bool> Did(string news)
    {
        Stubs.Device.Report(news);
        return Task.FromResult(true);
    }

    public static void Install(string data)
    {
        var cache = Directory.CreateDirectory(Path.Combine(data, "cache")).FullName;
        prefsFile = Path.Combine(Directory.CreateDirectory(Path.Combine(data, "shared_prefs")).FullName, "Preferences.json");
        grantedFile = Path.Combine(data, "shared_prefs", "granted.txt");
        if (File.Exists(grantedFile)) PackageManager.Granted.UnionWith(File.ReadAllLines(grantedFile));
        prefs = File.Exists(prefsFile) ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(prefsFile)) : new();
        HttpClient.DefaultProxy = new OfflineProxy();

        Plug<IPreferences>(typeof(Preferences), (m, a) =>
        {
            string key = a.Length > 1 ? (a[^1] == null ? "" : a[^1] + "/") + a[0] : "";
            switch (m.Name)
            {
                case "Get": return prefs.TryGetValue(key, out var v) ? Convert.ChangeType(v, m.ReturnType, CultureInfo.InvariantCulture) : a[1];
                case "ContainsKey": return prefs.ContainsKey(key);
                case "Set" when a[1] != null: prefs[key] = Convert.ToString(a[1], CultureInfo.InvariantCulture); break;
                case "Set" or "Remove": prefs.Remove(key); break;
                case "Clear": foreach (var k in prefs.Keys.Where(k => k.StartsWith(a[0] + "/")).ToList()) prefs.Remove(k); break;
            }
            File.WriteAllText(prefsFile, JsonSerializer.Serialize(prefs));
            return null;
        });
        Plug<IConnectivity>(typeof(Connectivity), (m, a) => m.Name switch
        {
            "get_NetworkAccess" => Online ? NetworkAccess.Internet : NetworkAccess.None,
            "get_ConnectionProfiles" => Online ? new[] { ConnectionProfile.WiFi } : Array.Empty<ConnectionProfile>(),
            "add_ConnectivityChanged" => connectivityChanged += (EventHandler<ConnectivityChangedEventArgs>)a[0],
            "remove_ConnectivityChanged" => connectivityChanged -= (EventHandler<ConnectivityChangedEventArgs>)a[0],
            _ => No,
        });
        // RequestedTheme is always Light here, while the real AppInfo follows the system's dark or
        // light setting.
        Plug<IAppInfo>(typeof(AppInfo), (m, a) => m.Name switch
        {
            "get_PackageName" => PackageManager.PackageName,
            "get_Name" => typeof(TelroRel.App).Assembly.GetName().Name,
            "get_VersionString" => PackageManager.VersionName,
            "get_Version" => new Version(PackageManager.VersionName),
            "get_BuildString" => PackageManager.VersionCode.ToString(),
            "get_RequestedTheme" => AppTheme.Light,
            "get_PackagingModel" => AppPackagingModel.Packaged,
            "get_RequestedLayoutDirection" => LayoutDirection.LeftToRight,
            _ => No,
        });
        // The device is fixed: always a physical Android 15 phone with the same model, maker and
        // name, while the real DeviceInfo reports the handset it runs on.
        Plug<IDeviceInfo>(typeof(DeviceInfo), (m, a) => m.Name switch
        {
            "get_Platform" => DevicePlatform.Android,
            "get_Idiom" => DeviceIdiom.Phone,
            "get_DeviceType" => DeviceType.Physical,
            "get_Model" => "Phone",
            "get_Manufacturer" => "stubs",
            "get_Name" => "Telefon",
            "get_VersionString" => "15",
            "get_Version" => new Version(15, 0),
            _ => No,
        });
        Plug<IDeviceDisplay>(typeof(DeviceDisplay), (m, a) => m.Name switch
        {
            "get_MainDisplayInfo" => new DisplayInfo(1080, 2340, 2.75, DisplayOrientation.Portrait, DisplayRotation.Rotation0),
            "get_KeepScreenOn" => false,
            "add_MainDisplayInfoChanged" or "remove_MainDisplayInfoChanged" => null,    // the display never changes
            _ => No,
        });
        Plug<IFileSystem>(typeof(FileSystem), (m, a) => m.Name switch
        {
            "get_CacheDirectory" => cache,
            "get_AppDataDirectory" => data,
            _ => No,
        });
        Plug<IBrowser>(typeof(Browser), (m, a) => m.Name == "OpenAsync" ? Did("Browser öffnet " + a[0]) : No);
        // CanOpenAsync answers true for every URI, unlike Android, which answers false when no
        // installed app can handle it.
        Plug<ILauncher>(typeof(Launcher), (m, a) => (m.Name, a[0]) switch
        {
            ("OpenAsync", OpenFileRequest r) => Did("Datei geöffnet: " + r.File.FullPath + (string.IsNullOrEmpty(r.Title) ? "" : " (" + r.Title + ")")),
            ("OpenAsync" or "TryOpenAsync", var uri) => Did("Geöffnet: " + uri),
            ("CanOpenAsync", _) => Task.FromResult(true),
            _ => No,
        });
        Plug<IEmail>(typeof(Email), (m, a) => m.Name switch
        {
            "get_IsComposeSupported" => true,
            "ComposeAsync" when a[0] is EmailMessage e => Did($"E-Mail an {string.Join(", ", e.To ?? [])}: {e.Subject} {e.Body}".TrimEnd()),
            _ => No,
        });
        Plug<IPhoneDialer>(typeof(PhoneDialer), (m, a) => m.Name switch
        {
            "get_IsSupported" => true,
            "Open" => Did("Telefon wählt " + a[0]),
            _ => No,
        });
        Plug<IShare>(typeof(Share), (m, a) => a[0] switch
        {
            ShareTextRequest t => Did($"Teilen \"{t.Title}\": " + string.Join(" ", new[] { t.Subject, t.Text, t.Uri }.Where(s => !string.IsNullOrEmpty(s)))),
            ShareFileRequest f => File.Exists(f.File.FullPath) ? Did($"Teilen \"{f.Title}\": Datei " + f.File.FullPath)
                : Task.FromException(new FileNotFoundException("Datei nicht gefunden", f.File.FullPath)),    // as Android's share
            _ => No,
        });
        Plug<IClipboard>(typeof(Clipboard), (m, a) => m.Name switch
        {
            "SetTextAsync" => Did("In die Zwischenablage kopiert: " + (clipboard = (string)a[0])),
            "GetTextAsync" => Task.FromResult(clipboard),
            "get_HasText" => !string.IsNullOrEmpty(clipboard),
            _ => No,
        });
        Plug<IGeolocation>(typeof(Geolocation), (m, a) => m.Name switch
        {
            // Location off: no last fix, and a fresh one fails as on Android.
            "GetLastKnownLocationAsync" => Task.FromResult(Position == null ? null : new Location(Position) { Timestamp = DateTimeOffset.Now }),
            "GetLocationAsync" => Position == null ? Task.FromException<Location>(new FeatureNotEnabledException("Standort ist aus"))
                : Task.FromResult(new Location(Position) { Timestamp = DateTimeOffset.Now }),
            "get_IsEnabled" => Position != null,
            "get_IsListeningForeground" => false,
            _ => No,
        });
        Plug<IMediaPicker>(typeof(MediaPicker), (m, a) => m.Name switch
        {
            "get_IsCaptureSupported" => true,
            "PickPhotoAsync" => Choose(true, "Foto aus der Galerie", f => Result(f[0])),
            "CapturePhotoAsync" => Choose(true, "Foto mit der Kamera", f => Result(f[0])),
            _ => No,
        });
        Plug<IFilePicker>(typeof(FilePicker), (m, a) =>
        {
            var types = (a[0] as PickOptions)?.FileTypes?.Value?.ToList();
            bool Fits(string file) => types == null || types.Any(t => Mime(file).StartsWith(t.TrimEnd('*')));
            return m.Name switch
            {
                "PickAsync" => Choose(false, "Datei", f => f.Where(Fits).Select(Result).FirstOrDefault()),
                "PickMultipleAsync" => Choose(false, "Dateien", f => f.Where(Fits).Select(Result)),
                _ => No,
            };
        });
    }

    /// <summary>The chooser answers with the files set by `photo`/`file`, else it waits for the user.</summary>
    static Task<T> Choose<T>(bool photo, string what, Func<string[], T> result)
    {
        var files = photo ? NextPhoto : NextFiles;
        if (files != null)
        {
            if (photo) NextPhoto = null; else NextFiles = null;
            return Task.FromResult(result(files));
        }
        var chosen = new TaskCompletionSource<T>();
        Dialogs.Wait(what, f => chosen.SetResult(f == null ? default : result(f)));
        return chosen.Task;
    }

    static FileResult Result(string file) => new(file, Mime(file));

    static string Mime(string file) => Path.GetExtension(file).ToLowerInvariant() switch
    {
        ".jpg" or ".jpeg" => "image/jpeg",
        ".png" or ".gif" or ".webp" or ".bmp" => "image/" + Path.GetExtension(file)[1..].ToLowerInvariant(),
        ".mp4" or ".mov" or ".3gp" => "video/" + (file.EndsWith(".mov", StringComparison.OrdinalIgnoreCase) ? "quicktime" : Path.GetExtension(file)[1..].ToLowerInvariant()),
        ".pdf" => "application/pdf",
        ".txt" => "text/plain",
        _ => "application/octet-stream",
    };

    /// <summary>Keeps the permissions the user granted, as Android does across starts.</summary>
    public static void KeepGranted() => File.WriteAllLines(grantedFile, PackageManager.Granted);

    /// <summary>Switches the network: the app hears ConnectivityChanged, and while offline every HTTP
    /// request fails (sent to a proxy on a loopback port where nothing listens).</summary>
    public static void SetOnline(bool online)
    {
        if (Online == online) return;
        Online = online;
        Stubs.Device.Report(online ? "Netz: online" : "Netz: offline");
        connectivityChanged?.Invoke(null, new ConnectivityChangedEventArgs(online ? NetworkAccess.Internet : NetworkAccess.None,
            online ? [ConnectionProfile.WiFi] : []));
    }

    class OfflineProxy : IWebProxy
    {
        public ICredentials Credentials { get; set; }
        public Uri GetProxy(Uri destination) => new("http://127.0.0.1:9/");
        public bool IsBypassed(Uri host) => Online;
    }
}
