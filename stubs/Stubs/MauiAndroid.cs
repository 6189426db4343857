// Stands in for MAUI's Android-only members (Microsoft.Maui.Controls/Core for net-android): MauiApplication and
// MauiAppCompatActivity running the app as MAUI does on a phone (CreateMauiApp, IApplication.CreateWindow, the
// window lifecycle of MAUI's Android lifecycle mapping), Color.ToPlatform, and Platform.AppContext and
// Platform.OnRequestPermissionsResult as C# 14 static extension members.
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.Hosting;

namespace Microsoft.Maui
{
    public abstract class MauiApplication : global::Android.App.Application, IPlatformApplication
    {
        protected MauiApplication(IntPtr handle, global::Android.Runtime.JniHandleOwnership ownership)
        {
        }

        public static MauiApplication Current { get; private set; }

        public IServiceProvider Services { get; private set; }

        public IApplication Application { get; private set; }

        protected abstract MauiApp CreateMauiApp();

        public override void OnCreate()
        {
            Current = this;
            IPlatformApplication.Current = this;
            Services = CreateMauiApp().Services;
            Application = Services.GetRequiredService<IApplication>();
            base.OnCreate();
        }
    }

    public class MauiAppCompatActivity : global::Android.App.Activity
    {
        IWindow window;

        /// <summary>Creates the window through IApplication.CreateWindow (MAUI adds it to Application.Windows).</summary>
        protected override void OnCreate(global::Android.OS.Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            var services = MauiApplication.Current.Services;
            window = MauiApplication.Current.Application.CreateWindow(new ActivationState(new MauiContext(services)));
        }

        /// <summary>Android's start: onCreate, then onPostCreate (window Created → App.OnStart) and onResume (Activated).</summary>
        public void PerformCreate(global::Android.OS.Bundle savedInstanceState)
        {
            OnCreate(savedInstanceState);
            window.Created();
            window.Activated();
        }

        /// <summary>A new intent for the running activity (SingleTop), e.g. a tapped notification.</summary>
        public void PerformNewIntent(global::Android.Content.Intent intent)
        {
            Intent = intent;
            OnNewIntent(intent);
        }

        /// <summary>The app goes to the background: onPause (Deactivated), onStop (Stopped → App.OnSleep).</summary>
        public void PerformPause()
        {
            window.Deactivated();
            window.Stopped();
        }

        /// <summary>The app comes back: onRestart (Resumed → App.OnResume), onResume (Activated).</summary>
        public void PerformResume()
        {
            window.Resumed();
            window.Activated();
        }
    }
}

namespace Microsoft.Maui.Platform
{
    public static class AndroidColorExtensions
    {
        public static global::Android.Graphics.Color ToPlatform(this Microsoft.Maui.Graphics.Color color)
        {
            color.ToRgba(out byte r, out byte g, out byte b, out byte a);
            return new global::Android.Graphics.Color(a << 24 | r << 16 | g << 8 | b);
        }
    }
}

namespace Microsoft.Maui.ApplicationModel
{
    public static class AndroidPlatformExtensions
    {
        extension(Platform)
        {
            public static global::Android.Content.Context AppContext => global::Android.App.Application.Context;

            /// <summary>MAUI hands the result to its pending Permissions requests; the phone answers those
            /// itself, so none is pending here.</summary>
            public static void OnRequestPermissionsResult(int requestCode, string[] permissions, global::Android.Content.PM.Permission[] grantResults)
            {
            }
        }
    }
}
