// Stands in for the Android.App and Android.Service.Notification parts of the Android binding (Mono.Android):
// application and activity contexts, the manifest attributes, and the notification manager that keeps the
// channels and the posted notifications the phone (stubs/Phone) shows and taps.
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.Service.Notification;

namespace Android.App
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ActivityAttribute : Attribute
    {
        public string Theme { get; set; }
        public bool MainLauncher { get; set; }
        public ConfigChanges ConfigurationChanges { get; set; }
        public bool Exported { get; set; }
        public LaunchMode LaunchMode { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ApplicationAttribute : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ServiceAttribute : Attribute
    {
        public bool Exported { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class IntentFilterAttribute : Attribute
    {
        public IntentFilterAttribute(string[] actions)
        {
            Actions = actions;
        }

        public string[] Actions { get; }
    }

    public class Application : Context
    {
        /// <summary>The running application (the first activity while no application exists).</summary>
        public static Context Context { get; set; }

        public Application()
        {
            Context = this;
        }

        public virtual void OnCreate()
        {
        }
    }

    public class Activity : Context
    {
        /// <summary>Every intent an app context started, in order.</summary>
        public static readonly List<Intent> Started = new();

        /// <summary>Set when the app ended itself (FinishAffinity).</summary>
        public static bool Finished;

        public Activity()
        {
            Application.Context ??= this;
        }

        /// <summary>The intent that launched the activity; the launcher's by default.</summary>
        public Intent Intent { get; set; } = new Intent("android.intent.action.MAIN");

        /// <summary>
        /// The body is empty in this stub. Android's Activity.OnCreate does the activity's setup,
        /// and Android throws SuperNotCalledException when an override does not call it.
        /// </summary>
        protected virtual void OnCreate(Bundle savedInstanceState)
        {
        }

        protected virtual void OnNewIntent(Intent intent)
        {
        }

        public virtual void OnRequestPermissionsResult(int requestCode, string[] permissions, Permission[] grantResults)
        {
        }

        /// <summary>
        /// This stub only sets the Finished flag and reports to the device. Android's
        /// FinishAffinity actually finishes this activity and the activities below it in the same
        /// task.
        /// </summary>
        public void FinishAffinity()
        {
            Finished = true;
            Stubs.Device.Report("App beendet");
        }
    }

    public enum NotificationImportance
    {
        Default = 3,
        High = 4
    }

    [Flags]
    public enum NotificationDefaults
    {
        Sound = 1,
        Vibrate = 2,
        Lights = 4
    }

    [Flags]
    public enum PendingIntentFlags
    {
        Mutable = 0x02000000,
        Immutable = 0x04000000,
        UpdateCurrent = 0x08000000
    }

    public class NotificationChannel
    {
        public NotificationChannel(string id, string name, NotificationImportance importance)
        {
            Id = id;
            Name = name;
            Importance = importance;
        }

        public NotificationChannel(string id, Java.Lang.ICharSequence name, NotificationImportance importance)
            : this(id, name?.ToString(), importance)
        {
        }

        public string Id { get; }
        public string Name { get; private set; }
        public string Description { get; set; }
        public NotificationImportance Importance { get; }
        public bool ShowBadge { get; private set; } = true;

        public void SetShowBadge(bool showBadge)
        {
            ShowBadge = showBadge;
        }

        internal void UpdateFrom(NotificationChannel other)
        {
            Name = other.Name;
            Description = other.Description;
        }
    }

    public class Notification
    {
        public string ChannelId { get; internal set; }
        public string Title { get; internal set; }
        public string Text { get; internal set; }
        public string Category { get; internal set; }
        public string Group { get; internal set; }
        public bool GroupSummary { get; internal set; }
        public bool AutoCancel { get; internal set; }
        public int Number { get; internal set; }
        public int SmallIcon { get; internal set; }
        public int Defaults { get; internal set; }
        public Bundle Extras { get; } = new();
        public PendingIntent ContentIntent { get; internal set; }
    }

    public class PendingIntent
    {
        static readonly List<PendingIntent> issued = new();

        public Intent Intent { get; private set; }
        public int RequestCode { get; private set; }

        /// <summary>As Android: one PendingIntent per request code and intent filter; UpdateCurrent gives the
        /// existing one the new intent's extras, so every notification holding it opens with them.</summary>
        public static PendingIntent GetActivity(Context context, int requestCode, Intent intent, PendingIntentFlags flags)
        {
            if (Build.VERSION.SdkInt >= BuildVersionCodes.S && (flags & (PendingIntentFlags.Immutable | PendingIntentFlags.Mutable)) == 0)
                throw new ArgumentException("Targeting S+ requires FLAG_IMMUTABLE or FLAG_MUTABLE when creating a PendingIntent.");
            var pending = issued.Find(p => p.RequestCode == requestCode && p.Intent.FilterEquals(intent));
            if (pending == null)
                issued.Add(pending = new PendingIntent { RequestCode = requestCode });
            else if ((flags & PendingIntentFlags.UpdateCurrent) == 0)
                return pending;
            pending.Intent = intent;
            return pending;
        }
    }

    public class NotificationManager
    {
        internal static readonly NotificationManager Instance = new();

        /// <summary>The notifications in the status bar, in posting order.</summary>
        public static readonly List<StatusBarNotification> Active = new();

        public static readonly Dictionary<string, NotificationChannel> Channels = new();

        public void CreateNotificationChannel(NotificationChannel channel)
        {
            if (Channels.TryGetValue(channel.Id, out var existing))
                existing.UpdateFrom(channel);
            else
                Channels[channel.Id] = channel;
        }

        public void Notify(int id, Notification notification)
        {
            Notify(null, id, notification);
        }

        public void Notify(string tag, int id, Notification notification)
        {
            if (Build.VERSION.SdkInt >= BuildVersionCodes.O && !Channels.ContainsKey(notification.ChannelId ?? ""))
            {
                Stubs.Device.Report($"Benachrichtigung verworfen (kein Kanal \"{notification.ChannelId}\"): {notification.Title}");
                return;
            }
            if (Build.VERSION.SdkInt >= BuildVersionCodes.Tiramisu && !PackageManager.Granted.Contains(AndroidX.Core.Manifest.Permission.PostNotifications))
            {
                Stubs.Device.Report($"Benachrichtigung verworfen (nicht erlaubt): {notification.Title}");
                return;
            }
            var posted = new StatusBarNotification(tag, id, notification);
            int i = Active.FindIndex(n => n.Tag == tag && n.Id == id);
            if (i >= 0)
                Active[i] = posted;
            else
                Active.Add(posted);
            Stubs.Device.Report($"Benachrichtigung {tag}#{id}: {notification.Title} – {notification.Text}");
        }

        public void Cancel(string tag, int id)
        {
            int i = Active.FindIndex(n => n.Tag == tag && n.Id == id);
            if (i < 0)
                return;
            Stubs.Device.Report($"Benachrichtigung entfernt {tag}#{id}: {Active[i].Notification.Title}");
            Active.RemoveAt(i);
        }

        public void CancelAll()
        {
            if (Active.Count > 0)
                Stubs.Device.Report($"Alle Benachrichtigungen entfernt ({Active.Count})");
            Active.Clear();
        }

        public StatusBarNotification[] GetActiveNotifications()
        {
            return Active.ToArray();
        }
    }
}

namespace Android.Service.Notification
{
    public class StatusBarNotification
    {
        public StatusBarNotification(string tag, int id, Android.App.Notification notification)
        {
            Tag = tag;
            Id = id;
            Notification = notification;
        }

        public string Tag { get; }
        public int Id { get; }
        public Android.App.Notification Notification { get; }
    }
}
