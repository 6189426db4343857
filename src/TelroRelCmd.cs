/*
 * Android implementation of ITelroRel, registered for MAUI's DependencyService by the assembly
 * attribute, so shared code reaches dialing, notifications, files, calendar, contacts, badges and
 * version info through it. Most methods build an Android intent and start it from the application
 * context or from MainActivity.Instance, which MainActivity.OnCreate must already have set. Alert
 * is the central notification path: the push handlers call it, and the extras it stores in the tap
 * intent are what MainActivity.OnNewIntent reads back. Notification ids and pending-intent request
 * codes come from the shared counters App.messageId and App.pendingIntentId.
 */
using Android.App;
using Android.Content;
using Android.OS;
using Microsoft.Maui.Platform;
using TelroRel;
using Path = System.IO.Path;

[assembly: Microsoft.Maui.Controls.Dependency(typeof(TelroRelCmd))]
namespace TelroRel
{
    public class TelroRelCmd : ITelroRel
    {
        /// <summary>
        /// ActionDial only opens the dialer with the number filled in; nothing is called until the
        /// user confirms. The intent is started only when IsIntentAvailable finds a handler or
        /// telephony.
        /// </summary>
        public void Dial(string number)
        {
            var intent = new Android.Content.Intent(Android.Content.Intent.ActionDial);
            intent.SetData(Android.Net.Uri.Parse("tel:" + number));
            if (IsIntentAvailable(MainActivity.Instance, intent))
            {
                MainActivity.Instance.StartActivity(intent);
            }
        }

        public void Exit()
        {
            // Finishes this activity and the activities below it in the same task.
            MainActivity.Instance.FinishAffinity();
        }

        public void SetStatusColor(Color col)
        {
            CommunityToolkit.Maui.Core.Platform.StatusBar.SetColor(col);
        }

        /// <summary>
        /// Returns true when any service or activity accepts the intent; otherwise it falls back to
        /// asking whether the device has a phone radio, where PhoneType None means it has none.
        /// </summary>
        static bool IsIntentAvailable(Context context, Android.Content.Intent intent)
        {
            var packageManager = context.PackageManager;

            var list = packageManager.QueryIntentServices(intent, 0).Union(packageManager.QueryIntentActivities(intent, 0));
            if (list.Any())
                return true;

            var manager = Android.Telephony.TelephonyManager.FromContext(context);
            return manager.PhoneType != Android.Telephony.PhoneType.None;
        }

        /// <summary>
        /// Posts a local notification whose tap reopens MainActivity with the title, text, every
        /// key and the badge as extras. Optional keys steer it: channel names the channel,
        /// category, group and groupsummary shape the notification, and id and tag choose how it is
        /// posted. Any exception is swallowed, so a failure posts nothing.
        /// </summary>
        public void Alert(string titel, string text, int badge = 0, IDictionary<string, string> keys = null)
        {
            try
            {
                var Manager = (NotificationManager)Android.App.Application.Context.GetSystemService(Android.Content.Context.NotificationService);

                string channelName = "Standard";
                if (keys != null && keys.ContainsKey("channel"))
                {
                    channelName = keys["channel"];
                }

                // The channel constructor takes a Java char sequence, so the name is wrapped.
                var name = new Java.Lang.String(channelName);

                // The id is always "default"; if that channel already exists, Android only updates
                // its name and description and does not raise its importance.
                var notificationChannel = new NotificationChannel("default", name, NotificationImportance.High)
                {
                    Description = channelName
                };

                Manager.CreateNotificationChannel(notificationChannel);

                Intent intent = new Intent(Android.App.Application.Context, typeof(MainActivity));
                intent.PutExtra("title", titel);
                intent.PutExtra("message", text);
                if (keys != null)
                {
                    foreach (var p in keys)
                    {
                        intent.PutExtra(p.Key, p.Value);
                    }
                }
                // An empty string stands for no badge, so 0 never reaches the receiving side as a
                // number.
                intent.PutExtra("badge", badge == 0 ? "" : badge.ToString());

                PendingIntentFlags flags;
                // From Android 12, every PendingIntent must declare its mutability; Immutable is
                // enough because nothing fills in the intent later.
                if (Build.VERSION.SdkInt >= BuildVersionCodes.S)
                    flags = PendingIntentFlags.UpdateCurrent | PendingIntentFlags.Immutable;
                else
                    flags = PendingIntentFlags.UpdateCurrent;
                // A fresh request code per call keeps each notification's pending intent separate;
                // with a reused code, UpdateCurrent would overwrite the extras of an earlier
                // notification still on screen.
                PendingIntent resultPendingIntent = PendingIntent.GetActivity(Android.App.Application.Context, App.pendingIntentId++, intent, flags);

                // contruct the Notification
                var builder = new AndroidX.Core.App.NotificationCompat.Builder(Android.App.Application.Context, "default");
                builder.SetContentIntent(resultPendingIntent);
                builder.SetContentTitle(titel);
                builder.SetContentText(text);
                builder.SetAutoCancel(true);
                builder.SetSmallIcon(Resource.Drawable.icon);
                // These defaults apply only before Android 8; from then on, the channel settings
                // decide sound, vibration and lights.
                builder.SetDefaults((int)Android.App.NotificationDefaults.Sound | (int)Android.App.NotificationDefaults.Vibrate | (int)Android.App.NotificationDefaults.Lights);

                if(keys != null && keys.ContainsKey("category"))
                {
                    builder.SetCategory(keys["category"]);
                }
                if (keys != null && keys.ContainsKey("group"))
                {
                    builder.SetGroup(keys["group"]);
                }
                // Only the presence of groupsummary counts; its value is ignored.
                if (keys != null && keys.ContainsKey("groupsummary"))
                {
                    builder.SetGroupSummary(true);
                }
                // SetNumber sets the count that some launchers show; a badge of zero or below is
                // left out.
                if (badge > 0)
                {
                    builder.SetNumber(badge);
                }

                var notification = builder.Build();

                // display notification
                if (keys != null && keys.ContainsKey("id") && keys.ContainsKey("tag"))
                {
                    Manager.Notify(keys["tag"].ToString(), Convert.ToInt32(keys["id"]), notification);
                }
                else if (keys != null && keys.ContainsKey("id"))
                {
                    Manager.Notify(Convert.ToInt32(keys["id"]), notification);
                }
                else if (keys != null && keys.ContainsKey("tag"))
                {
                    Manager.Notify(keys["tag"].ToString(), App.messageId++, notification);
                }
                else
                {
                    Manager.Notify(App.messageId++, notification);
                }
            }
            catch (Exception) { }
        }

        public string InitToken()
        {
            // Returns the token last written to pushtoken.txt by FirebaseSaveToken or OnNewToken.
            return Common.Read("pushtoken.txt");
        }

        /// <summary>
        /// Builds the path from Common.ConfigPath, a slash and verz, creating the folder first if
        /// needed; for example, verz "docs" gives ConfigPath + "/docs".
        /// </summary>
        public string GetDownloadPath(string verz, int nr = 0)
        {
            string dir = Common.ConfigPath + "/" + verz;
            if (!Directory.Exists(dir))
                Directory.CreateDirectory(dir);
                
            return dir;
        }

        /// <summary>
        /// Opens the file at tmpfile in a viewer app chosen for mimetype. Returns an empty string
        /// once a viewer has been started, and otherwise a message or the exception text, so
        /// callers test for empty.
        /// </summary>
        public string OpenFile(string filename, string mimetype, string tmpfile)
        {
            if (!File.Exists(tmpfile))
            {
                return "Datei existiert nicht!";                    // Datei bereits gelöscht
            }

            Java.IO.File javaFile = new Java.IO.File(tmpfile);
            // Marks the file readable so the receiving app can open it.
            javaFile.SetReadable(true);
            string appPackageName = MainActivity.Instance.PackageName;
            try
            {
                if (string.IsNullOrEmpty(appPackageName) || string.IsNullOrEmpty(tmpfile) || javaFile == null)
                    return "keine Daten";

                Android.Net.Uri uri;
                if ((int)Build.VERSION.SdkInt < 24)
                    uri = Android.Net.Uri.FromFile(javaFile);
                else
                    uri = AndroidX.Core.Content.FileProvider.GetUriForFile(MainActivity.Instance, appPackageName + ".fileprovider", javaFile);

                Android.Content.Intent intent = new Android.Content.Intent(Android.Content.Intent.ActionView);
                intent.SetDataAndType(uri, mimetype);
                intent.SetFlags(ActivityFlags.NewDocument | ActivityFlags.NewTask);
                // Lets the viewer read the content URI without holding a storage permission
                // itself.
                intent.AddFlags(Android.Content.ActivityFlags.GrantReadUriPermission);
                intent.AddFlags(Android.Content.ActivityFlags.NewTask);
                // Starting from the application context requires NewTask, which is set above.
                Android.App.Application.Context.StartActivity(intent);
                return "";
            }
            catch (Exception ex)
            {
                return ex.ToString();
            }

        }

        /// <summary>
        /// Downloads the URL synchronously and decodes the bytes; it returns null for an empty
        /// response or undecodable data, and throws on download errors.
        /// </summary>
        Android.Graphics.Bitmap GetImageBitmapFromUrl(string url)
        {
            Android.Graphics.Bitmap imageBitmap = null;

            using (var webClient = new System.Net.WebClient())
            {
                var imageBytes = webClient.DownloadData(url);
                if (imageBytes != null && imageBytes.Length > 0)
                {
                    imageBitmap = Android.Graphics.BitmapFactory.DecodeByteArray(imageBytes, 0, imageBytes.Length);
                }
            }

            return imageBitmap;
        }

        public bool HasPermissionFilesystem()
        {
  
            // Before Android 6 permissions come with installation, and from Android 10 the method
            // reports access without checking, so only versions 6 to 9 test that both read and
            // write storage are granted.
            if ((int)Build.VERSION.SdkInt < 23)
                return true;
            if ((int)Build.VERSION.SdkInt >= 29)
                return true;

            return (MainActivity.Instance.PackageManager.CheckPermission(Android.Manifest.Permission.ReadExternalStorage, MainActivity.Instance.PackageName) == Android.Content.PM.Permission.Granted) &&
                   (MainActivity.Instance.PackageManager.CheckPermission(Android.Manifest.Permission.WriteExternalStorage, MainActivity.Instance.PackageName) == Android.Content.PM.Permission.Granted);
        }

        /// <summary>
        /// Returns VersionName, a slash and VersionCode; if the lookup fails, a slash and the
        /// exception message are appended to whatever was built so far, often giving just "/" plus
        /// the message.
        /// </summary>
        public string GetAppVersion()
        {
            string appVersion = "";
            try
            {
                Android.Content.Context appCont = Android.App.Application.Context;
                Android.Content.PM.PackageInfo pinfo = appCont.PackageManager.GetPackageInfo(appCont.PackageName, 0);
                appVersion = pinfo.VersionName;
                appVersion = appVersion + "/" + pinfo.VersionCode.ToString();
            }
            catch (Exception ex)
            {
                appVersion = appVersion + "/" + ex.Message;
            }
            return appVersion;
        }

        public bool IsDarkMode()
        {
            // Always reports light mode.
            return false;
        }

        /// <summary>
        /// Opens the system contact editor prefilled through the insert extras; the result is
        /// (true, "") once the editor starts and (false, message) if starting throws. Whether the
        /// user saves is not reported, and because nothing is awaited, the task is already complete
        /// when returned.
        /// </summary>
        public async Task<(bool, string)> AddContact(string firma, string name, string telefon, string telefon2, string email, string email2)
        {
            bool ret = true;
            string txt = string.Empty;

            try
            {
                var intent = new Intent(Intent.ActionInsert);
                intent.AddFlags(ActivityFlags.NewTask);
                intent.SetType(Android.Provider.ContactsContract.Contacts.ContentType); // "vnd.android.cursor.dir/contact"
                intent.PutExtra("company", firma);
                intent.PutExtra("name", name);
                intent.PutExtra("phone", telefon);
                intent.PutExtra("secondary_phone", telefon2);
                intent.PutExtra("email", email);
                intent.PutExtra("secondary_email", email2);

                Android.App.Application.Context.StartActivity(intent);
            }
            catch(Exception x)
            {
                ret = false;
                txt = x.Message;
            }

            return (ret, txt);
        }

        /// <summary>
        /// Opens the calendar's new-event screen prefilled with title, description, location and
        /// times; like AddContact, it reports only whether the screen could be started.
        /// </summary>
        public async Task<(bool, string)> AddEventToCalendar(DateTime startDate, DateTime endDate, string title, string description, string location)
        {
            bool ret = true;
            string txt = string.Empty;

            try
            {
                var intent = new Intent(Intent.ActionInsert);
                intent.SetData(Android.Provider.CalendarContract.Events.ContentUri);
                intent.AddFlags(ActivityFlags.NewTask);
                intent.PutExtra("calendar_id", 2);
                intent.PutExtra("title", title);
                intent.PutExtra("description", description);
                // Times are passed as milliseconds since the epoch, computed by GetDateTimeMS as
                // Berlin local time.
                intent.PutExtra("beginTime", GetDateTimeMS(startDate));
                intent.PutExtra("endTime", GetDateTimeMS(endDate));
                intent.PutExtra("eventTimezone", "Europe/Berlin");
                intent.PutExtra("eventEndTimezone", "Europe/Berlin");
                intent.PutExtra("eventLocation", location);

                Android.App.Application.Context.StartActivity(intent);
            }
            catch (Exception x)
            {
                ret = false;
                txt = x.Message;
            }

            return (ret, txt);
        }
        /// <summary>
        /// Reads the date's day, hour, minute, month and year as wall-clock time in Europe/Berlin,
        /// whatever its Kind. Java months count from 0, so month 3 is stored as 2. Seconds and
        /// milliseconds are not set and keep the values of the moment of the call. For example,
        /// 14:30 in a winter month becomes the instant 13:30 UTC, since Berlin is then UTC+1.
        /// </summary>
        static long GetDateTimeMS(DateTime date)
        {
            Java.Util.Calendar c = Java.Util.Calendar.GetInstance(Java.Util.TimeZone.GetTimeZone("Europe/Berlin"));
            c.Set(Java.Util.CalendarField.DayOfMonth, date.Day);
            c.Set(Java.Util.CalendarField.HourOfDay, date.Hour);
            c.Set(Java.Util.CalendarField.Minute, date.Minute);
            c.Set(Java.Util.CalendarField.Month, date.Month - 1);
            c.Set(Java.Util.CalendarField.Year, date.Year);
            return (long)c.TimeInMillis;
        }

        #region Authentication

        public string GetAuthenticationType()
        {
            // No authentication type is offered, so callers get an empty string.
            return "";
        }

        /// <summary>
        /// Returns an already completed task with the result "?"; no prompt is shown.
        /// </summary>
        public Task<string> AuthenticateUser(string at, bool forcePass = false)
        {
            TaskCompletionSource<string> tcs = new TaskCompletionSource<string>();
            tcs.SetResult("?");
            return tcs.Task;
        }
        #endregion
        public void CancelAllNotifications()
        {
            var notificationManager = Android.App.Application.Context.GetSystemService(Android.Content.Context.NotificationService) as NotificationManager;
            // Removes every notification this app has posted.
            notificationManager.CancelAll();

        }

        /// <summary>
        /// Cancels only the active notifications whose tag equals tag, using their own ids; a null
        /// tag matches untagged notifications, since two null strings compare equal.
        /// </summary>
        public void CancelNotifications(string tag)
        {
            var notifManager = Android.App.Application.Context.GetSystemService(Context.NotificationService) as NotificationManager;
            var notifications = notifManager?.GetActiveNotifications();
            foreach (var n in notifications)
            {
                if (n.Tag == tag)
                    notifManager.Cancel(tag, n.Id);
            }
        }

        /// <summary>
        /// Lists the app's active notifications in an alert. Each entry gets a dashed line, then
        /// its id, its tag if set and every extra holding a string, one "key = value" per line.
        /// Extras of other types give null from GetString and are left out.
        /// </summary>
        public void  ShowNotifications(Microsoft.Maui.Controls.Page page)
        {
            var notifications = new List<Dictionary<string, string>>();
            var notifManager = Android.App.Application.Context.GetSystemService(Context.NotificationService) as NotificationManager;
            var active = notifManager?.GetActiveNotifications();

            foreach (var n in active)
            {
                Dictionary<string, string> data = new();
                data.Add("id", n.Id.ToString());
                if (n.Tag != null)
                {
                    data.Add("tag", n.Tag);
                }

                foreach (var k in n.Notification.Extras.KeySet())
                {
                    if (n.Notification.Extras.GetString(k) != null)
                    {
                        data.Add(k, n.Notification.Extras.GetString(k));
                    }
                }

                notifications.Add(data);

            }

            string txt = "";
            foreach (var not in notifications)
            {
                txt += "--------\n";
                foreach (var n in not)
                {
                    txt += n.Key + " = " + n.Value + "\n";
                }
            }

            // DisplayAlert must run on the UI thread, so it is dispatched.
            Microsoft.Maui.Controls.Application.Current.Dispatcher.Dispatch(() =>
            {
                page.DisplayAlert("Info", txt, "OK");
            });
        }

        /// <summary>
        /// Hands the URL to whichever app handles it; NewTask is needed when starting from the
        /// application context. If no app can, the error is posted as a local notification through
        /// Alert, with the URL as its text.
        /// </summary>
        public void LaunchApp(string url)
        {
            try
            {
                Intent intent = new Intent(Intent.ActionView, Android.Net.Uri.Parse(url));
                intent.SetFlags(ActivityFlags.NewTask);
                Android.App.Application.Context.StartActivity(intent);
            }
            catch (Exception ex)
            {
                Microsoft.Maui.Controls.Application.Current.Dispatcher.Dispatch(() =>
                {
                    this.Alert("ERROR: " + ex.Message, url);
                });
            }

        }

        public void SetIconBadge(int count)
        {
            // ShortcutBadger writes the count to the launcher icon; without an app context,
            // nothing happens.
            if(Microsoft.Maui.ApplicationModel.Platform.AppContext != null)
                ME.Leolin.Shortcutbadger.ShortcutBadger.ApplyCount(Microsoft.Maui.ApplicationModel.Platform.AppContext, count);
        }

        public void SetTabBadge(int tab, int count)
        {
            // tab is passed to GetOrCreateBadge as the bottom navigation's menu item id. The badge
            // shows only for a positive count, and its colors are reapplied on each call. Nothing
            // happens until CustomTabbedPageHandler has stored its navigation view.
            if (CustomTabbedPageHandler.bottomNavigationView != null)
            {
                var badge = CustomTabbedPageHandler.bottomNavigationView.GetOrCreateBadge(tab);
                badge.SetVisible(count > 0);
                badge.Number = count;
                badge.BackgroundColor = AppColors.BadgeTabColor.ToPlatform();
                badge.BadgeTextColor = AppColors.BadgeTextColor.ToPlatform();
            }
        }

        public void AddAppleWalletPass(string caption, string pkpassfile)
        {
            // Opens the file through MAUI's launcher with caption as the title; the returned task
            // is not awaited, so the call returns before the file is opened.
            Microsoft.Maui.ApplicationModel.Launcher.OpenAsync(new Microsoft.Maui.ApplicationModel.OpenFileRequest(caption, new Microsoft.Maui.Storage.ReadOnlyFile(pkpassfile)));
        }
    }

    /// <summary>
    /// Derives from the generated resource constants so that Resource.Drawable.icon resolves within
    /// this namespace.
    /// </summary>
    public class Resource : _Microsoft.Android.Resource.Designer.ResourceConstant
    {
        public Resource() : base()
        {
        }
    }

}
