// Stands in for the Xamarin Firebase bindings (FirebaseApp, FirebaseMessagingService, RemoteMessage) and
// Plugin.Firebase (CrossFirebase, CrossFirebaseCloudMessaging). The push service issues one token per
// install, kept in the app data folder; the phone delivers pushes through OnMessageReceived and taps on
// push notifications through CrossFirebaseCloudMessaging.Current.Tap.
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
        public void Tap(FCMNotification notification) => NotificationTapped?.Invoke(this, new FCMNotificationTappedEventArgs(notification));
    }
}
