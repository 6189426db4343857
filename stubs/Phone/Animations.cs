// Stands in for Android's animation clock (the frame callback behind MAUI's ticker) and for the application
// handler in whose MAUI context view animations (ScaleTo, FadeTo…) find their animation manager: frames run
// on the UI thread by the phone's clock, so an awaited zoom ends while the app runs until idle.
using Microsoft.Maui;
using Microsoft.Maui.Animations;
using Microsoft.Maui.Dispatching;
using Microsoft.Maui.Handlers;
using Animation = Microsoft.Maui.Animations.Animation;

namespace Phone;

public class Animations : IAnimationManager, ITicker
{
    readonly List<Animation> running = new();
    IDispatcherTimer timer;
    TimeSpan last;

    public double SpeedModifier { get; set; } = 1;
    public bool AutoStartTicker { get; set; } = true;
    public ITicker Ticker => this;
    public bool IsRunning => timer?.IsRunning == true;
    public bool SystemEnabled => true;
    public int MaxFps { get; set; } = 60;
    public Action Fire { get; set; }

    public void Add(Animation animation)
    {
        if (!running.Contains(animation)) running.Add(animation);
        if (AutoStartTicker) Start();
    }

    public void Remove(Animation animation)
    {
        running.Remove(animation);
        if (running.Count == 0) Stop();
    }

    public void Start()
    {
        if (IsRunning) return;
        last = UiThread.Main.Now;
        timer = UiThread.Main.CreateTimer();
        timer.Interval = TimeSpan.FromMilliseconds(1000.0 / MaxFps);
        timer.Tick += (_, _) => Frame();
        timer.Start();
    }

    public void Stop() => timer?.Stop();

    // One frame: each animation moves on by the phone time since the frame before.
    void Frame()
    {
        double ms = (UiThread.Main.Now - last).TotalMilliseconds * SpeedModifier;
        last = UiThread.Main.Now;
        foreach (var animation in running.ToList())
        {
            if (!animation.HasFinished) animation.Tick(ms);
            if (animation.HasFinished) running.Remove(animation);
        }
        if (running.Count == 0) Stop();
    }

    /// <summary>Gives the application its handler, as Android's MauiApplication does, with this clock in its context.</summary>
    public static void Install(Microsoft.Maui.Controls.Application app, IServiceProvider services)
    {
        var handler = new AppHandler();
        handler.SetMauiContext(new Context(new MauiContext(services), new Animations()));
        app.Handler = handler;
    }

    class AppHandler() : ElementHandler<IApplication, object>(new PropertyMapper<IApplication>())
    {
        protected override object CreatePlatformElement() => new();
    }

    class Context(IMauiContext inner, IAnimationManager animations) : IMauiContext, IServiceProvider
    {
        public IServiceProvider Services => this;
        public IMauiHandlersFactory Handlers => inner.Handlers;
        public object GetService(Type type) => type == typeof(IAnimationManager) ? animations : inner.Services.GetService(type);
    }
}
