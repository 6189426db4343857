	/*
	 * Holds the app's shared static state, builds the window, and gates access with biometric or
	 * device authentication. CreateWindow creates the shared MainLayout first, and InitPage,
	 * GetMainPage and SetMainPage then place pages either at the window root or in a flyout's
	 * detail pane, depending on isFlyout. At window creation on iOS, and on every resume, the code
	 * applies theme colors and runs CheckFaceID on iOS or CheckAuth elsewhere. Depending on the
	 * result, these checks leave the app as is, show the lock page or log out.
	 */
	using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Storage;
using Plugin.Fingerprint;
using Plugin.Fingerprint.Abstractions;
using SkiaSharp;
using System;
using System.Collections.Generic;
using System.Threading;
using EvlaNia;

namespace TelroRel
{
    public class App : Application
    {
        public static Layout layout = null;
        public static MainLayout mainLayout = null;
        public static string token = "";
        public static string status = "";
        public static string version = "44";
        public static LayoutPage layoutPage = null;
        public static bool isDark = false;
        public static CancellationTokenSource cts = new CancellationTokenSource();
        /// <summary>
        /// Ticks of the latest CheckFaceID attempt. 0 means no attempt yet, and an attempt within
        /// the last 2 seconds makes CheckFaceID skip.
        /// </summary>
        public static long lastTick = 0;
        public static long lastaccountid = 0;
        public static int pendingIntentId = 0;
        public static int messageId = 1001;
        public static List<LayoutPage> pageStack = new List<LayoutPage>();
        public static App app = null;
        public App()
        {
            // Stores this instance in the static field, so a later instance would replace it.
            app = this;
        }
        protected override Window CreateWindow(IActivationState? activationState)
        {
            MainPage = new ContentPage();
            // Must exist before InitPage(true), which uses its menu as the flyout pane.
            mainLayout = new MainLayout();
            // The callback returns false, so the timer fires only once, one second after the
            // window is requested.
            if (Common.iOS) this.Dispatcher.StartTimer(TimeSpan.FromSeconds(1), () =>
            {
                CheckFaceID();
                return false;
            });
            return base.CreateWindow(activationState);
        }
        public static bool isFlyout = false;
        public void InitPage(bool flyout)
        {
            isFlyout = flyout;
            if (isFlyout == false)
            {
                MainPage = new ContentPage();
                return;
            }
            // An existing flyout is kept, so repeated calls in flyout mode leave the current
            // detail page in place.
            if (MainPage is FlyoutPage == false)
            {
                FlyoutPage p = new FlyoutPage();
                p.Detail = new ContentPage();
                p.Flyout = mainLayout.menu;
                MainPage = p;
            }
        }

        public Microsoft.Maui.Controls.Page GetMainPage()
        {
            // Relies on isFlyout matching MainPage's type, and InitPage sets both together.
            if (isFlyout) return (MainPage as FlyoutPage).Detail;
            return MainPage;
        }

        public void SetMainPage(Microsoft.Maui.Controls.Page page)
        {
            if (isFlyout)
            {
                (MainPage as FlyoutPage).Detail = page;
                return;
            }
            MainPage = page;
        }

        protected override void OnStart()
        {
            if (Common.iOS)
            {
                isDark = Application.Current.RequestedTheme == AppTheme.Dark;
            }
            if (Common.iOS == false)
            {
                string c = Preferences.Get("ColorBarBack", "");
                // An empty stored value falls back to the default bar color. Otherwise the text is
                // parsed as a hex color.
                Color color = string.IsNullOrEmpty(c) ? AppColors.BarBack : Color.FromArgb(c);
                TelroRelCmd cmd = new TelroRelCmd();
                cmd.SetStatusColor(color);
            }
        }

        protected override void OnSleep(){}
        protected override void OnResume()
        {
            if (Common.iOS)
            {
                bool dark = Application.Current.RequestedTheme == AppTheme.Dark;
                // Only a theme change since start or the last resume triggers recoloring and a
                // full layout reload.
                if (dark != isDark)
                {
                    isDark = dark;
                    Common.SetStdColors();
                    mainLayout.LoadLayout(null, true);
                }
            }
            if (Common.iOS == false)
            {
                // Runs once, one second after resume, because the callback returns false.
                this.Dispatcher.StartTimer(TimeSpan.FromSeconds(1), () =>
                {
                    CheckAuth();
                    return false;
                });
                return;
            }
            CheckFaceID();
        }

        public static async void CheckAuth()
        {
            string auth = Common.Read("auth.txt");
            // "all" locks the whole app, and "login" applies only while a token is stored. Any
            // other value, or an unavailable sensor, skips authentication entirely.
            if (auth == "all" || (auth == "login" && Common.Read("token.txt") != ""))
            {
                if (await CrossFingerprint.Current.IsAvailableAsync(false))
                {
                    AuthenticationRequestConfiguration conf = new AuthenticationRequestConfiguration(auth == "login" ? "Login" : "App entsperren", "Bitte bestätigen Sie Ihre Identität");
                    
                    var AuthResult = await CrossFingerprint.Current.AuthenticateAsync(conf, default(CancellationToken));
                    if (AuthResult.Authenticated == false)
                    {
                        // A failed unlock of the whole app shows the lock page, while a failed
                        // login check logs out instead.
                        if (auth == "all")
                        {
                            mainLayout.NotAuth();
                            return;
                        }
                        mainLayout.Logout();
                    }
                    else if (mainLayout.notAuthPage != null)
                    {
                        // Unlocked: built again as at the start, whatever page replaced the lock
                        // page meanwhile.
                        mainLayout.notAuthPage = null;
                        mainLayout.LoadLayout();
                    }
                }
            }
        }

        private async void CheckFaceID()
        {
            string s = Common.GetProperty("auth");
            if (s == "") return;
            if (s == "login" && Common.Read("token.txt") == "") return;
            if (lastTick > 0)
            {
                // 20,000,000 ticks are 2 seconds, so a resume right after the startup check does
                // not prompt a second time.
                if (DateTime.Now.Ticks - lastTick < 20000000) return;
            }
            try
            {
                TelroRelCmd cmd = new TelroRelCmd();
                bool forcePass = false;
                // Makes at most two attempts. A first result starting with "Fehler" retries with
                // forcePass set, while any other failure, a null result or type "None" ends in
                // logout.
                for (; ; )
                {
                    // Stamped on each attempt, so the 2-second guard counts from the latest
                    // prompt.
                    lastTick = DateTime.Now.Ticks;
                    string type = cmd.GetAuthenticationType();
                    if (type == "None") break;
                    string result = await cmd.AuthenticateUser(type, forcePass);
                    if (result == "OK") return;
                    if (result == null) break;
                    if (result.StartsWith("Fehler") == false) break;
                    if (forcePass == true) break;
                    forcePass = true;
                }
                mainLayout.Logout();
            }
            catch (Exception)
            {
                // An exception ends the check without logging out.
                return;
            }
        }
    }
}
