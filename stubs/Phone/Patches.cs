// Stands in for the phone where MAUI's Essentials throw on net10.0 and offer no hook: runtime
// permissions (granted when the app asks, as the user would), the picker's file types and reading a
// picked file. Patched with Lib.Harmony.
using System.Reflection;
using Android.Content.PM;
using HarmonyLib;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Storage;

namespace Phone;

public static class Patches
{
    public static void Install()
    {
        var harmony = new Harmony("phone");
        void Patch(Type type, string method, string prefix) => harmony.Patch(
            type.GetMethod(method, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance | BindingFlags.DeclaredOnly),
            prefix: new HarmonyMethod(typeof(Patches).GetMethod(prefix)));
        Patch(typeof(Permissions.BasePlatformPermission), "CheckStatusAsync", nameof(CheckStatus));
        Patch(typeof(Permissions.BasePlatformPermission), "RequestAsync", nameof(Request));
        foreach (var kind in new[] { "Image", "Png", "Jpeg", "Video", "Pdf" })
            Patch(typeof(FilePickerFileType), "Platform" + kind + "FileType", nameof(FileType));
        Patch(typeof(FileBase), "PlatformOpenReadAsync", nameof(OpenRead));
    }

    // The Android permission behind MAUI's permission class (kept with the others the user granted).
    static string Manifest(Permissions.BasePermission permission) => permission switch
    {
        Permissions.LocationWhenInUse => "android.permission.ACCESS_FINE_LOCATION",
        _ => "android.permission." + permission.GetType().Name.ToUpperInvariant(),
    };

    public static bool CheckStatus(Permissions.BasePermission __instance, ref Task<PermissionStatus> __result)
    {
        __result = Task.FromResult(PackageManager.Granted.Contains(Manifest(__instance)) ? PermissionStatus.Granted : PermissionStatus.Denied);
        return false;
    }

    /// <summary>The user allows what the app asks for.</summary>
    public static bool Request(Permissions.BasePermission __instance, ref Task<PermissionStatus> __result)
    {
        if (PackageManager.Granted.Add(Manifest(__instance))) Stubs.Device.Report("Berechtigung erteilt: " + Manifest(__instance));
        __result = Task.FromResult(PermissionStatus.Granted);
        return false;
    }

    public static bool FileType(MethodBase __originalMethod, ref FilePickerFileType __result)
    {
        string kind = __originalMethod.Name[8..^8].ToLowerInvariant();
        string mime = kind switch { "image" => "image/*", "video" => "video/*", "pdf" => "application/pdf", _ => "image/" + kind };
        __result = new FilePickerFileType(new Dictionary<DevicePlatform, IEnumerable<string>> { [DevicePlatform.Android] = [mime] });
        return false;
    }

    public static bool OpenRead(FileBase __instance, ref Task<Stream> __result)
    {
        __result = Task.FromResult<Stream>(File.OpenRead(__instance.FullPath));
        return false;
    }
}
