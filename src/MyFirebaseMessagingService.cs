/*
 * Receives Firebase push events while the app runs. A new token is sent to the web service and
 * saved to pushtoken.txt. An incoming message with a body becomes a local notification through
 * TelroRelCmd.Alert, after which the badges are refreshed.
 */
using Android.App;
using Firebase.Messaging;

namespace TelroRel
{

    /// <summary>
    /// Exported=false keeps other apps from starting the service; the intent filter makes Firebase
    /// deliver messaging events to it.
    /// </summary>
    [Service(Exported = false), IntentFilter(new[] { "com.google.firebase.MESSAGING_EVENT" })]
    public class MyFirebaseMessagingService : FirebaseMessagingService
    {
        public override void OnNewToken(string token)
        {
            base.OnNewToken(token);
            System.Console.WriteLine("*FIREBASE* Refreshed token: " + token);
            Common.CallWebservice("settoken&pushtoken=" + token);
            Common.Write("pushtoken.txt", token);
        }

        public override void OnMessageReceived(RemoteMessage message)
        {
            int badge = 0;                                      // badge aus Data wird nur im Silentmode unterstützt, sonst Ignoriert (Apple)
            if (message.Data.ContainsKey("badge"))
            {
                // Common.ToInt turns the text into the count, which is then passed to Alert and to
                // Common.SetBadge below.
                badge = Common.ToInt(message.Data["badge"]);
            }

            // A data-only message with a title and a non-empty body wins over the notification
            // part; otherwise a visible notification with a non-empty body is reposted, and an
            // empty body shows nothing.
            if (message.Data.ContainsKey("title") && message.Data.ContainsKey("body") && !string.IsNullOrEmpty(message.Data["body"]))            // Custom-Keys = Data-senden (Silent Push)
            {
                TelroRelCmd alert = new TelroRelCmd();            // Local Notification bei "Silent Push"
                alert.Alert(message.Data["title"], message.Data["body"], badge, message.Data);
            }
            else if (message.GetNotification() != null)
            {
                var note = message.GetNotification();               // Sichtbarer Push
                if (!string.IsNullOrEmpty(note.Body))
                {
                    TelroRelCmd alert = new TelroRelCmd();            // Local Notification bei "Sichtbar"
                    alert.Alert(note.Title, note.Body, badge, message.Data);
                }
            }

            if (App.layoutPage != null)
                App.mainLayout.RefreshBadges(true, true);

            try
            {
                // Runs with 0 when the message has no badge key; any failure is reported through
                // Common.AlertFehler.
                Common.SetBadge(badge);
             }
            catch (Exception x)
            {
                Common.AlertFehler("X", x);
            }
        }
    }
}
