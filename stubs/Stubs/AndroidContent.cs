// Stands in for the Android.Content, Android.Content.PM and Android.Net parts of the Android binding
// (Mono.Android): contexts that start activities (recorded for the phone), intents with their extras,
// and the package manager answering from the handlers and permissions the phone declares.
using Android.App;
using Android.Content.PM;
using Android.OS;

namespace Android.Content
{
    public class Context
    {
        public const string NotificationService = "notification";

        static readonly PackageManager packageManager = new();

        public PackageManager PackageManager => packageManager;

        public string PackageName => PackageManager.PackageName;

        public object GetSystemService(string name)
        {
            // Any name other than the notification service gives null here, while Android returns
            // a system service for each name it knows, such as the telephony one.
            return name == NotificationService ? NotificationManager.Instance : null;
        }

        /// <summary>As Android: an intent no installed app handles throws ActivityNotFoundException.</summary>
        public void StartActivity(Intent intent)
        {
            // An intent naming a component never throws here, even when no such activity exists.
            if (intent.Component == null && PackageManager.QueryIntentActivities(intent, 0).Count == 0)
                throw new ActivityNotFoundException("No Activity found to handle " + intent);
            Activity.Started.Add(intent);
            Stubs.Device.Report("Aktivität: " + intent);
        }
    }

    public class ActivityNotFoundException : Exception
    {
        public ActivityNotFoundException(string message) : base(message)
        {
        }
    }

    [Flags]
    public enum ActivityFlags
    {
        GrantReadUriPermission = 0x1,
        NewDocument = 0x80000,
        NewTask = 0x10000000
    }

    public class Intent
    {
        public const string ActionDial = "android.intent.action.DIAL";
        public const string ActionView = "android.intent.action.VIEW";
        public const string ActionInsert = "android.intent.action.INSERT";

        public Intent(string action)
        {
            Action = action;
        }

        public Intent(string action, Android.Net.Uri uri) : this(action)
        {
            Data = uri;
        }

        public Intent(Context context, Type type)
        {
            Component = type.FullName;
        }

        public string Action { get; }
        /// <summary>The class of the app's own activity this intent names, if any.</summary>
        public string Component { get; }
        public Android.Net.Uri Data { get; private set; }
        public string Type { get; private set; }
        public ActivityFlags Flags { get; private set; }
        /// <summary>Null until an extra is put, as on Android.</summary>
        public Bundle Extras { get; private set; }

        public Intent SetData(Android.Net.Uri data)
        {
            Data = data;
            Type = null;
            return this;
        }

        public Intent SetType(string type)
        {
            Type = type;
            Data = null;
            return this;
        }

        public Intent SetDataAndType(Android.Net.Uri data, string type)
        {
            Data = data;
            Type = type;
            return this;
        }

        public Intent SetFlags(ActivityFlags flags)
        {
            Flags = flags;
            return this;
        }

        public Intent AddFlags(ActivityFlags flags)
        {
            Flags |= flags;
            return this;
        }

        public Intent PutExtra(string name, string value) => Put(name, value);
        public Intent PutExtra(string name, int value) => Put(name, value);
        public Intent PutExtra(string name, long value) => Put(name, value);

        Intent Put(string name, object value)
        {
            Extras ??= new Bundle();
            Extras.Put(name, value);
            return this;
        }

        /// <summary>Same action, data, type and component (extras and flags aside), as Intent.filterEquals.</summary>
        public bool FilterEquals(Intent other)
        {
            return Action == other.Action && Data?.ToString() == other.Data?.ToString() && Type == other.Type && Component == other.Component;
        }

        public override string ToString()
        {
            // The text is the action (or component), data, type and extras joined by spaces, not
            // Android's "Intent { act=... }" form.
            return string.Join(" ", new object[] { Action ?? Component, Data, Type, Extras }.Where(p => p != null));
        }
    }
}

namespace Android.Content.PM
{
    public enum Permission
    {
        Denied = -1,
        Granted = 0
    }

    [Flags]
    public enum ConfigChanges
    {
        Orientation = 0x80,
        ScreenLayout = 0x100,
        UiMode = 0x200,
        ScreenSize = 0x400,
        SmallestScreenSize = 0x800,
        Density = 0x1000
    }

    public enum LaunchMode
    {
        SingleTop = 1
    }

    public class ResolveInfo
    {
    }

    public class PackageInfo
    {
        public string VersionName { get; init; }
        public int VersionCode { get; init; }
    }

    public class PackageManager
    {
        public static string PackageName = "de.telrorel.app";
        public static string VersionName = "1.0.44";
        public static int VersionCode = 44;

        /// <summary>Actions or URI schemes the installed apps' activities handle.</summary>
        public static readonly List<string> Handlers = new() { Intent.ActionDial, Intent.ActionView, Intent.ActionInsert };

        /// <summary>Actions or URI schemes the installed apps' services handle.</summary>
        public static readonly List<string> ServiceHandlers = new();

        /// <summary>Permissions the user granted the app.</summary>
        public static readonly HashSet<string> Granted = new();

        public IList<ResolveInfo> QueryIntentActivities(Intent intent, int flags) => Resolve(Handlers, intent);

        public IList<ResolveInfo> QueryIntentServices(Intent intent, int flags) => Resolve(ServiceHandlers, intent);

        static IList<ResolveInfo> Resolve(List<string> handlers, Intent intent)
        {
            // One empty ResolveInfo per entry equal to the action or to the data's scheme; Android
            // instead matches each intent filter on action, categories, data type and scheme
            // together.
            return handlers.Where(h => h == intent.Action || h == intent.Data?.Scheme).Select(h => new ResolveInfo()).ToList();
        }

        public Permission CheckPermission(string permName, string packageName)
        {
            return Granted.Contains(permName) ? Permission.Granted : Permission.Denied;
        }

        public PackageInfo GetPackageInfo(string packageName, int flags)
        {
            // The package name and flags are ignored and the fixed values are always returned,
            // whereas Android throws NameNotFoundException for a package that is not installed.
            return new PackageInfo { VersionName = VersionName, VersionCode = VersionCode };
        }
    }
}

namespace Android.Net
{
    public class Uri
    {
        readonly string text;

        Uri(string text)
        {
            this.text = text;
        }

        public static Uri Parse(string uriString) => new(uriString);

        public static Uri FromFile(Java.IO.File file) => new("file://" + file.AbsolutePath);

        /// <summary>The part before the first ':', if no '/', '?' or '#' comes first.</summary>
        public string Scheme
        {
            get
            {
                int colon = text.IndexOf(':');
                return colon > 0 && text.IndexOfAny(new[] { '/', '?', '#' }, 0, colon) < 0 ? text[..colon] : null;
            }
        }

        /// <summary>The decoded query (between '?' and '#'), null without one.</summary>
        public string Query
        {
            get
            {
                int start = text.IndexOf('?');
                if (start < 0)
                    return null;
                int end = text.IndexOf('#', start);
                return System.Uri.UnescapeDataString(end < 0 ? text[(start + 1)..] : text[(start + 1)..end]);
            }
        }

        public override string ToString() => text;
    }
}
