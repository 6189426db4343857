// Stands in for the phone's UI thread (Android's main looper): one thread runs the queued work,
// delayed work and timers of MAUI's dispatcher and the continuations of `await` (SynchronizationContext).
// Its clock is the real one plus the time that `wait` (and waiting for short timers) skips ahead.
using System.Diagnostics;
using Microsoft.Maui.Dispatching;

namespace Phone;

public class UiThread : SynchronizationContext, IDispatcher, IDispatcherProvider
{
    public static readonly UiThread Main = new();
    readonly Thread thread = Thread.CurrentThread;
    readonly List<(TimeSpan due, long seq, Action work, bool shortTimer)> queue = new();
    readonly Stopwatch watch = Stopwatch.StartNew();
    TimeSpan skipped;
    long seq;
    static int httpInFlight;
    static long lastResponse;

    /// <summary>Called whenever no work is due (the phone lets pages show their dialogs).</summary>
    public Action Idle;

    public TimeSpan Now => watch.Elapsed + skipped;

    // IDispatcherProvider / IDispatcher
    public IDispatcher GetForCurrentThread() => Thread.CurrentThread == thread ? this : null;
    public bool IsDispatchRequired => Thread.CurrentThread != thread;
    public bool Dispatch(Action action) => Queue(TimeSpan.Zero, action, false);
    public bool DispatchDelayed(TimeSpan delay, Action action) => Queue(delay, action, delay <= TimeSpan.FromSeconds(1));
    public IDispatcherTimer CreateTimer() => new Timer(this);

    // SynchronizationContext: `await` continuations come back to this thread
    public override void Post(SendOrPostCallback d, object state) => Queue(TimeSpan.Zero, () => d(state), false);
    public override void Send(SendOrPostCallback d, object state)
    {
        if (Thread.CurrentThread == thread) d(state);
        else { var done = new ManualResetEventSlim(); Queue(TimeSpan.Zero, () => { try { d(state); } finally { done.Set(); } }, false); done.Wait(); }
    }
    public override SynchronizationContext CreateCopy() => this;

    bool Queue(TimeSpan delay, Action work, bool shortTimer)
    {
        lock (queue)
        {
            queue.Add((Now + delay, ++seq, work, shortTimer));
            Monitor.PulseAll(queue);
        }
        return true;
    }

    (TimeSpan due, long seq, Action work, bool shortTimer)? Next()
    {
        lock (queue) return queue.Count == 0 ? null : queue.MinBy(q => (q.due, q.seq));
    }

    // Runs one piece of work that is due; false when none is.
    bool RunDue()
    {
        var next = Next();
        if (next == null || next.Value.due > Now) return false;
        lock (queue) queue.Remove(next.Value);
        try { next.Value.work(); }
        catch (Exception ex) { Stubs.Device.Report("Ausnahme in der App: " + ex.GetType().Name + ": " + ex.Message + Environment.NewLine + ex.StackTrace); }
        return true;
    }

    void WaitForPost(int ms)
    {
        lock (queue) Monitor.Wait(queue, ms);
    }

    /// <summary>Runs the app until it is idle: no work due, no HTTP request in flight, nothing posted for a
    /// short while after the last work. A short timer (one second or less) that comes due within a second
    /// counts as work: the clock skips ahead to it, `maxSkip` seconds in all. Real time is capped at `maxReal`.</summary>
    public void RunUntilIdle(double maxSkip = 3, bool settle = true, double maxReal = 15)
    {
        var start = watch.Elapsed;
        var skipStart = skipped;
        var quietSince = watch.Elapsed;
        while (watch.Elapsed - start < TimeSpan.FromSeconds(maxReal))
        {
            if (RunDue()) { quietSince = watch.Elapsed; settle = true; continue; }
            Idle?.Invoke();
            if (Volatile.Read(ref httpInFlight) > 0) { WaitForPost(20); quietSince = watch.Elapsed; settle = true; continue; }
            // A reply's body is still read after its headers came: give it a moment to reach the app.
            if (Stopwatch.GetElapsedTime(Volatile.Read(ref lastResponse)) < TimeSpan.FromMilliseconds(400)) { WaitForPost(10); continue; }
            if (settle && watch.Elapsed - quietSince < TimeSpan.FromMilliseconds(80)) { WaitForPost(10); continue; }
            TimeSpan due;
            lock (queue) due = queue.Where(q => q.shortTimer).Select(q => q.due).DefaultIfEmpty(TimeSpan.MaxValue).Min();
            if (due == TimeSpan.MaxValue || due - Now > TimeSpan.FromSeconds(1) || skipped - skipStart + (due - Now) > TimeSpan.FromSeconds(maxSkip)) return;
            if (due > Now) skipped += due - Now;
        }
    }

    /// <summary>Lets `seconds` of the phone's time pass: all work and timers due in that time run, in order.</summary>
    public void Wait(double seconds)
    {
        var end = Now + TimeSpan.FromSeconds(seconds);
        for (;;)
        {
            RunUntilIdle(0, false);
            var next = Next();
            if (next == null || next.Value.due > end) break;
            if (next.Value.due > Now) skipped += next.Value.due - Now;
        }
        if (end > Now) skipped += end - Now;
        RunUntilIdle();
    }

    /// <summary>Counts the HTTP requests in flight from the events of HttpClient's diagnostics handler.</summary>
    public static void CountHttpRequests()
    {
        DiagnosticListener.AllListeners.Subscribe(new Observer<DiagnosticListener>(listener =>
        {
            if (listener.Name != "HttpHandlerDiagnosticListener") return;
            listener.Subscribe(new Observer<KeyValuePair<string, object>>(e =>
            {
                if (e.Key == "System.Net.Http.Request") Interlocked.Increment(ref httpInFlight);
                else if (e.Key == "System.Net.Http.Response") { Volatile.Write(ref lastResponse, Stopwatch.GetTimestamp()); Interlocked.Decrement(ref httpInFlight); }
            }), (name, _, _) => true);
        }));
    }

    class Observer<T>(Action<T> next) : IObserver<T>
    {
        public void OnNext(T value) => next(value);
        public void OnCompleted() { }
        public void OnError(Exception error) { }
    }

    class Timer(UiThread ui) : IDispatcherTimer
    {
        long generation;
        public TimeSpan Interval { get; set; }
        public bool IsRepeating { get; set; } = true;
        public bool IsRunning { get; private set; }
        public event EventHandler Tick;

        public void Start()
        {
            if (IsRunning) return;
            IsRunning = true;
            Schedule(++generation);
        }

        public void Stop()
        {
            IsRunning = false;
            generation++;
        }

        void Schedule(long gen) => ui.Queue(Interval, () =>
        {
            if (!IsRunning || gen != generation) return;
            if (!IsRepeating) IsRunning = false;
            Tick?.Invoke(this, EventArgs.Empty);
            if (IsRunning && IsRepeating && gen == generation) Schedule(gen);
        }, Interval <= TimeSpan.FromSeconds(1));
    }
}
