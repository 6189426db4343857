// Stands in for the AndroidX bindings (Xamarin.AndroidX.Core): permission checks and requests (the user
// grants what is asked), FileProvider content URIs, and NotificationCompat.Builder building notifications.
using Android.App;
using Android.Content;
using Android.Content.PM;

namespace AndroidX.Core
{
    public static class Manifest
    {
        public static class Permission
        {
            public const string PostNotifications = "android.permission.POST_NOTIFICATIONS";
        }
    }
}

namespace AndroidX.Core.Content
{
    public static class ContextCompat
    {
        public static Permission CheckSelfPermission(Context context, string permission)
        {
            return context.PackageManager.CheckPermission(permission, context.PackageName);
        }
    }

    public class FileProvider
    {
        /// <summary>A content URI of the authority naming the file's full path (a root-path provider).</summary>
        public static Android.Net.Uri GetUriForFile(Context context, string authority, Java.IO.File file)
        {
            // Any file gets a URI here, while AndroidX's FileProvider throws
            // IllegalArgumentException for a file outside the paths configured for the authority.
            return Android.Net.Uri.Parse("content://" + authority + "/root" + file.AbsolutePath);
        }
    }
}

namespace AndroidX.Core.App
{
    public static class ActivityCompat
    {
        /// <summary>The user agrees to each permission asked; the activity then gets the result, as on Android.</summary>
        public static void RequestPermissions(Activity activity, string[] permissions, int requestCode)
        {
            // Everything happens before the call returns, with no dialog shown, whereas Android
            // answers later, after the user's choice, and can deny.
            foreach (var permission in permissions)
            {
                if (PackageManager.Granted.Add(permission))
                    Stubs.Device.Report("Berechtigung erteilt: " + permission);
            }
            activity.OnRequestPermissionsResult(requestCode, permissions, permissions.Select(p => Permission.Granted).ToArray());
        }
    }

    public class NotificationCompat
    {
        public class Builder
        {
            readonly Notification notification = new();

            public Builder(Context context, string channelId)
            {
                notification.ChannelId = channelId;
            }

            public Builder SetContentIntent(PendingIntent intent)
            {
                notification.ContentIntent = intent;
                return this;
            }

            public Builder SetContentTitle(string title)
            {
                notification.Title = title;
                return this;
            }

            public Builder SetContentText(string text)
            {
                notification.Text = text;
                return this;
            }

            public Builder SetAutoCancel(bool autoCancel)
            {
                notification.AutoCancel = autoCancel;
                return this;
            }

            public Builder SetSmallIcon(int icon)
            {
                notification.SmallIcon = icon;
                return this;
            }

            public Builder SetDefaults(int defaults)
            {
                notification.Defaults = defaults;
                return this;
            }

            public Builder SetCategory(string category)
            {
                notification.Category = category;
                return this;
            }

            public Builder SetGroup(string group)
            {
                notification.Group = group;
                return this;
            }

            public Builder SetGroupSummary(bool groupSummary)
            {
                notification.GroupSummary = groupSummary;
                return this;
            }

            public Builder SetNumber(int number)
            {
                notification.Number = number;
                return this;
            }

            /// <summary>Title and text also go to the extras under Android's keys.</summary>
            public Notification Build()
            {
                // Each Build returns the same Notification object, so setters called afterwards
                // change notifications already built, unlike NotificationCompat, which makes a new
                // one per call.
                notification.Extras.PutString("android.title", notification.Title);
                notification.Extras.PutString("android.text", notification.Text);
                return notification;
            }
        }
    }
}
