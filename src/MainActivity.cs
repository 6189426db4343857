/*
 * Main Android activity that starts Firebase push messaging, gathers missing runtime permissions,
 * and routes tapped push notifications and returning intents into the app's layout. OnCreate sets
 * the order. The static Instance is set first because the Firebase setup reads it. Then messaging
 * is registered, the notification channel is created and the launch intent is passed to the
 * plugin. Only after that are all gathered permissions requested at once. The permissions list is
 * shared: the channel setup may add the notification permission, which CheckAppPermissions then
 * sends along with the storage and media ones.
 */
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Plugin.Fingerprint;

namespace TelroRel
{
    /// <summary>
    /// SingleTop sends an intent meant for the running top instance to OnNewIntent instead of
    /// starting another activity; the listed configuration changes are handled without recreating
    /// the activity.
    /// </summary>
    [Activity(Theme = "@style/Maui.SplashTheme", MainLauncher = true, ConfigurationChanges = ConfigChanges.ScreenSize | ConfigChanges.Orientation | ConfigChanges.UiMode | ConfigChanges.ScreenLayout | ConfigChanges.SmallestScreenSize | ConfigChanges.Density, Exported =true, LaunchMode = LaunchMode.SingleTop)]
    public class MainActivity : Microsoft.Maui.MauiAppCompatActivity
    {
        /// <summary>
        /// Set in OnCreate and read by TelroRelCmd and the Firebase setup to reach the live
        /// activity; it is null until OnCreate runs.
        /// </summary>
        internal static MainActivity Instance { get; private set; }
        /// <summary>Die noch nicht erteilten Berechtigungen, in CheckAppPermissions zusammen angefragt</summary>
        readonly List<string> permissions = new List<string>();

        protected override void OnCreate(Bundle bundle)
        {
            Instance = this;
            Firebase.FirebaseApp.InitializeApp(this);
            FirebaseRegisterServices();
            FirebaseCreateNotificationChannel();
            // Hands the launch intent to the messaging plugin, so a notification tap that started
            // the app is handled too.
            FirebaseIntent(Intent);
            CheckAppPermissions();
            base.OnCreate(bundle);
            // The fingerprint plugin resolves this activity whenever it needs one to show its
            // prompt.
            CrossFingerprint.SetCurrentActivityResolver(() => this);
            // One-shot timer: returning false stops it after the first tick, so App.CheckAuth runs
            // once, about a second after creation.
            Microsoft.Maui.Controls.Application.Current.Dispatcher.StartTimer(TimeSpan.FromSeconds(1), () =>
            {
                App.CheckAuth();
                return false;
            });
        }

        static void FirebaseIntent(Intent intent)
        {
            Plugin.Firebase.CloudMessaging.FirebaseCloudMessagingImplementation.OnNewIntent(intent);
        }

        void FirebaseCreateNotificationChannel()                                     // Benachrichtungs-Kanal für Android 8+ anlegen
        {
            // ask for permission
            if (Build.VERSION.SdkInt >= BuildVersionCodes.Tiramisu)
            {
                // From Android 13, posting notifications needs a runtime grant; the permission is
                // only queued here and is requested together with the others in
                // CheckAppPermissions.
                if (AndroidX.Core.Content.ContextCompat.CheckSelfPermission(this, AndroidX.Core.Manifest.Permission.PostNotifications) != Android.Content.PM.Permission.Granted)
                {
                    permissions.Add(AndroidX.Core.Manifest.Permission.PostNotifications);
                }
            }

            // create notification channel
            var notificationManager = (NotificationManager)GetSystemService(NotificationService);
            if (notificationManager != null && Build.VERSION.SdkInt >= BuildVersionCodes.O)
            {
                // The id "default" must match the channel id that TelroRelCmd.Alert builds and
                // posts to; channels exist only from Android 8, hence the version check.
                var channel = new NotificationChannel("default", "Standard", NotificationImportance.Default);
                channel.SetShowBadge(true);
                notificationManager.CreateNotificationChannel(channel);
            }
            // Points the messaging plugin at the same channel and the app icon for the
            // notifications it shows itself.
            Plugin.Firebase.CloudMessaging.FirebaseCloudMessagingImplementation.ChannelId = "default";
            Plugin.Firebase.CloudMessaging.FirebaseCloudMessagingImplementation.SmallIconRef = Resource.Drawable.icon;

        }

        /// <summary>
        /// async void, so FirebaseRegisterServices continues at once while the token is fetched;
        /// the token goes to the web service and into pushtoken.txt, which InitToken reads back.
        /// </summary>
        async void FirebaseSaveToken()
        {
            await Plugin.Firebase.CloudMessaging.CrossFirebaseCloudMessaging.Current.CheckIfValidAsync();

            var token = await Plugin.Firebase.CloudMessaging.CrossFirebaseCloudMessaging.Current.GetTokenAsync();
            System.Console.WriteLine("FCM token: " + token);
            Common.CallWebservice("settoken&pushtoken=" + token);
            Common.Write("pushtoken.txt", token);
        }

        void FirebaseRegisterServices()
        {
            // global firebase
            Plugin.Firebase.Core.Platforms.Android.CrossFirebase.Initialize(MainActivity.Instance);
            Plugin.Firebase.CloudMessaging.CrossFirebaseCloudMessaging.Current.CheckIfValidAsync(); // registriert im Hintergrund
            FirebaseSaveToken();

            // Runs when the user taps a push notification: it applies a badge value, turns command
            // data into PushData, reposts the text as a local notification and refreshes the
            // layout badges.
            Plugin.Firebase.CloudMessaging.CrossFirebaseCloudMessaging.Current.NotificationTapped += (sender, e) =>
            {
                var data = e.Notification.Data;
                var badge = 0;
                if (data.ContainsKey("badge"))
                {
                    // Convert.ToInt32 needs numeric text such as "3"; the same count is passed on
                    // to Alert below.
                    badge = Convert.ToInt32(data["badge"]);
                    Common.SetBadge(badge);
                }
                if (data.ContainsKey("command"))                                                         // per Push Nachricht Layout in Pages gefüllt?
                {
                    // Copies the plugin's data into a plain dictionary, the form that PushData
                    // takes.
                    Dictionary<string, string> lst = new();
                    foreach (KeyValuePair<string, string> d in data)
                    {
                        lst.Add(d.Key, d.Value);
                    }
                    var p = new PushData(lst);                                      // Page erwartet
                }

                // A data message with a title and a non-empty body is preferred; only otherwise is
                // the notification's own body used, and an empty body posts nothing.
                if (data.ContainsKey("title") && data.ContainsKey("body") && !string.IsNullOrEmpty(data["body"]))            // Custom-Keys = Data-senden (Silent Push)
                {
                    TelroRelCmd alert = new TelroRelCmd();            // Local Notification bei "Silent Push"
                    alert.Alert(data["title"], data["body"], badge, data);
                }
                else if (e.Notification.Body != null)
                {
                    TelroRelCmd alert = new TelroRelCmd();            // Local Notification bei "Sichtbar"
                    if (!string.IsNullOrEmpty(e.Notification.Body))
                    {
                        alert.Alert(e.Notification.Title, e.Notification.Body, badge, data);
                    }
                }
                // Badges are refreshed only once the layout page exists, so a tap during startup
                // skips this step.
                if (App.layoutPage != null)
                {
                    App.mainLayout.RefreshBadges(true, true);
                }
            };

        }

        void CheckAppPermissions()
        {
            // Before Android 6, permissions are granted at install, so there is nothing to ask
            // for.
            if (Build.VERSION.SdkInt < BuildVersionCodes.M)
                return;

            // Each permission not yet granted is appended to the list, which may already hold the
            // notification permission.
            if (AndroidX.Core.Content.ContextCompat.CheckSelfPermission(this, Android.Manifest.Permission.WriteExternalStorage) != Android.Content.PM.Permission.Granted)
            {
                permissions.Add(Android.Manifest.Permission.WriteExternalStorage);
            }
            if (AndroidX.Core.Content.ContextCompat.CheckSelfPermission(this, Android.Manifest.Permission.ReadExternalStorage) != Android.Content.PM.Permission.Granted)
            {
                permissions.Add(Android.Manifest.Permission.ReadExternalStorage);
            }

            if (AndroidX.Core.Content.ContextCompat.CheckSelfPermission(this, Android.Manifest.Permission.ReadMediaAudio) != Android.Content.PM.Permission.Granted)
            {
                permissions.Add(Android.Manifest.Permission.ReadMediaAudio);
            }

            if (AndroidX.Core.Content.ContextCompat.CheckSelfPermission(this, Android.Manifest.Permission.ReadMediaImages) != Android.Content.PM.Permission.Granted)
            {
                permissions.Add(Android.Manifest.Permission.ReadMediaImages);
            }

            if (AndroidX.Core.Content.ContextCompat.CheckSelfPermission(this, Android.Manifest.Permission.ReadMediaVideo) != Android.Content.PM.Permission.Granted)
            {
                permissions.Add(Android.Manifest.Permission.ReadMediaVideo);
            }

            if (AndroidX.Core.Content.ContextCompat.CheckSelfPermission(this, Android.Manifest.Permission.WriteSettings) != Android.Content.PM.Permission.Granted)
            {
                permissions.Add(Android.Manifest.Permission.WriteSettings);
            }
            // Android answers only one request at a time, so all are asked for together.
            if (permissions.Count > 0)
                AndroidX.Core.App.ActivityCompat.RequestPermissions(this, permissions.ToArray(), 0);
        }

        /// <summary>
        /// Forwards the answer to MAUI so that awaiting Permissions requests complete, then to the
        /// base activity.
        /// </summary>
        public override void OnRequestPermissionsResult(int requestCode, string[] permissions, [Android.Runtime.GeneratedEnum] Android.Content.PM.Permission[] grantResults)
        {
            Microsoft.Maui.ApplicationModel.Platform.OnRequestPermissionsResult(requestCode, permissions, grantResults);
            base.OnRequestPermissionsResult(requestCode, permissions, grantResults);
        }

        protected override void OnNewIntent(Intent intent)                          // wird aufgerufen wenn die App im Multitasking wieder in den Vordergrund geholt wird
        {
            base.OnNewIntent(intent);
            // The plugin sees the intent first, so tapped notifications reach its handlers before
            // the command check below.
            FirebaseIntent(intent);

            // Extras come from TelroRelCmd.Alert, which copies every push key into the intent; a
            // "command" key means the push describes pages to open, so all extras become PushData
            // for ShowStart.
            if (intent != null && intent.Extras != null && intent.Extras.ContainsKey("command"))  // per Push Nachricht Layout in Pages gefüllt?
            {
                Dictionary<string, string> lst = new();
                foreach (var k in intent.Extras.KeySet())
                {
                    // Each extra is turned into text with ToString, because the dictionary holds
                    // only strings.
                    lst.Add(k, intent.Extras.Get(k).ToString());
                }
                var p = new PushData(lst);                                      // Page erwartet
	            App.mainLayout.ShowStart(p);
            }
            else if (Config.Url.Contains("chiro") || Config.Url.Contains("osteo"))       // Rückkehr aus SumUp-Apo-Payment
            {
                if (intent != null && intent.Data != null && intent.Data.Query != null)
                {                                                               // Result von SumUp
                    // The whole query string of the returning URI is passed unparsed as extra1 of
                    // a single page, for example "a=1&b=2".
                    var pd = new PushDataPage(new Dictionary<string, string>() { { "command", "sumupresult" }, { "extra1", intent.Data.Query } });
                    var p = new PushData();
                    p.pages.Add(pd);
                    App.mainLayout.ShowStart(p);
                }
            }
        }


    }
}
