/*
 * Declares the platform operations the shared app code calls, from dialing and notifications to
 * files, calendar, contacts and badges; TelroRelCmd is the Android implementation, registered for
 * dependency lookup.
 */
using Microsoft.Maui.Graphics;

namespace TelroRel
{
    public interface ITelroRel
    {
        void Dial(string number);
        void Exit();
        void SetStatusColor(Color col);
        void Alert(string titel, string text, int badge=0, IDictionary<string, string> keys=null);
        string InitToken();
        string OpenFile(string filename, string application, string tmpfile);
        string GetDownloadPath(string verz, int fallbackConfig = 0);
        bool HasPermissionFilesystem();
        string GetAppVersion();
        /// <summary>
        /// The calendar and contact methods return a success flag together with an error message,
        /// which is empty when nothing failed.
        /// </summary>
        Task<(bool, string)> AddEventToCalendar(DateTime startDate, DateTime endDate, string title, string description, string location);
        Task<(bool, string)> AddContact(string firma, string name, string telefon, string telefon2, string email, string email2);
        string GetAuthenticationType();
        Task<string> AuthenticateUser(string at, bool forcePass = false);
        void CancelAllNotifications();
        void CancelNotifications(string tag);
        void ShowNotifications(Page page);
        void LaunchApp(string url);
        void SetIconBadge(int count);
        void SetTabBadge(int tab, int count);
        void AddAppleWalletPass(string caption, string pkpassfile);
     }
}
