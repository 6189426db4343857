// Stands in for the Xamarin Firebase bindings (FirebaseApp, FirebaseMessagingService, RemoteMessage) and
// Plugin.Firebase (CrossFirebase, CrossFirebaseCloudMessaging). The push service issues one token per
// install, kept in the app data folder; the phone delivers pushes through FirebaseMessagingService.Deliver
// (OnMessageReceived, or in the background the system's notification); the tap on such a notification
// reaches NotificationTapped through FirebaseCloudMessagingImplementation.OnNewIntent.
namespace Firebase
{
    public class FirebaseApp
    {
        public static FirebaseApp Instance { get; private set; }

        public static FirebaseApp InitializeApp(global::Android.Content.Context context) => Instance ??= new FirebaseApp();
    }
}

namespace Firebase.Messaging
{
    public class RemoteMessage
    {
        readonly Notification notification;

        public RemoteMessage(IDictionary<string, string> data, string title = null, string body = null)
        {
            Data = data;
            if (title != null || body != null)
                notification = new Notification { Title = title, Body = body };
        }

        public IDictionary<string, string> Data { get; }

        public Notification GetNotification() => notification;

        public class Notification
        {
            public string Title { get; init; }
            public string Body { get; init; }
        }
    }

    public class FirebaseMessagingService
    {
        static int shown;

        /// <summary>The extra that marks the intent of a push notification that the system showed.</summary>
        public const string MessageId = "google.message_id";

        /// <summary>As the FCM SDK hands a message on: in the background one with a notification part goes to the
        /// status bar as the system shows it (fallback channel; a tap opens the launcher activity with the data as
        /// extras, marked with the message id) and the service hears nothing; every other one goes to OnMessageReceived.</summary>
        public void Deliver(RemoteMessage message, bool background)
        {
            var note = message.GetNotification();
            if (!background || note == null)
            {
                OnMessageReceived(message);
                return;
            }
            var context = global::Android.App.Application.Context;
            var manager = (global::Android.App.NotificationManager)context.GetSystemService(global::Android.Content.Context.NotificationService);
            manager.CreateNotificationChannel(new global::Android.App.NotificationChannel("fcm_fallback_notification_channel", "Sonstiges", global::Android.App.NotificationImportance.Default));
            var intent = new global::Android.Content.Intent("android.intent.action.MAIN").PutExtra(MessageId, shown + 1);
            foreach (var kv in message.Data)
                intent.PutExtra(kv.Key, kv.Value);
            var tap = global::Android.App.PendingIntent.GetActivity(context, ++shown, intent, global::Android.App.PendingIntentFlags.Immutable);
            manager.Notify("FCM-Notification:" + shown, 0, new global::AndroidX.Core.App.NotificationCompat.Builder(context, "fcm_fallback_notification_channel")
                .SetContentTitle(note.Title).SetContentText(note.Body).SetAutoCancel(true).SetContentIntent(tap).Build());
        }

        public virtual void OnNewToken(string token)
        {
        }

        public virtual void OnMessageReceived(RemoteMessage message)
        {
        }
    }
}

namespace Plugin.Firebase.Core.Platforms.Android
{
    public static class CrossFirebase
    {
        public static void Initialize(global::Android.App.Activity activity) => global::Firebase.FirebaseApp.InitializeApp(activity);
    }
}

namespace Plugin.Firebase.CloudMessaging
{
    public class FCMNotification
    {
        public FCMNotification(string body, string title, IDictionary<string, string> data)
        {
            Body = body;
            Title = title;
            Data = data;
        }

        public string Body { get; }
        public string Title { get; }
        public IDictionary<string, string> Data { get; }
    }

    public class FCMNotificationTappedEventArgs : EventArgs
    {
        public FCMNotificationTappedEventArgs(FCMNotification notification) => Notification = notification;

        public FCMNotification Notification { get; }
    }

    public static class FirebaseCloudMessagingImplementation
    {
        public static string ChannelId { get; set; }
        public static int SmallIconRef { get; set; }

        /// <summary>Raises NotificationTapped for the intent of a push notification that the system showed, with the
        /// push's data from its extras; any other intent raises nothing.</summary>
        public static void OnNewIntent(global::Android.Content.Intent intent)
        {
            var extras = intent?.Extras;
            if (extras == null || !extras.ContainsKey(global::Firebase.Messaging.FirebaseMessagingService.MessageId))
                return;
            var data = extras.KeySet().Where(k => k != global::Firebase.Messaging.FirebaseMessagingService.MessageId).ToDictionary(k => k, k => extras.Get(k)?.ToString());
            CrossFirebaseCloudMessaging.Current.Tap(new FCMNotification(null, null, data));
        }
    }

    public class CrossFirebaseCloudMessaging
    {
        public static CrossFirebaseCloudMessaging Current { get; } = new();

        public event EventHandler<FCMNotificationTappedEventArgs> NotificationTapped;

        public Task CheckIfValidAsync() => Task.CompletedTask;

        /// <summary>This install's push token: made once, then kept in the app data folder.</summary>
        public async Task<string> GetTokenAsync()
        {
            var file = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), ".fcm", "token");
            if (File.Exists(file))
                return await File.ReadAllTextAsync(file);
            var token = Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(32)).ToLowerInvariant();
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            await File.WriteAllTextAsync(file, token);
            return token;
        }

        /// <summary>The user tapped a push notification shown by the system.</summary>
        internal void Tap(FCMNotification notification) => NotificationTapped?.Invoke(this, new FCMNotificationTappedEventArgs(notification));
    }
}
