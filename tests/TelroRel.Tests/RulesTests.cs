/*
 * Runs the app in this process against a loopback Kestrel server that records every request as a
 * Call and replies from Answers by action name. A dedicated background thread is the app's UI
 * thread: Ui queues work onto it and waits until the app is idle. The constructor starts the
 * server first, then calls Reset so Config.Url points at it, then starts the UI thread and boots
 * the app there. Between tests, Reset restores state and Dialogs closes whatever the app left
 * open.
 */
using System.Collections.Concurrent;
using System.Globalization;
using Android.OS;
using Android.Runtime;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Dispatching;

namespace TelroRel.Tests;

/// <summary>The rule tests share the app's statics, so they run one at a time and apart from the rest.</summary>
[CollectionDefinition("Rules", DisableParallelization = true)]
public class RulesCollection : ICollectionFixture<RulesApp> { }

/// <summary>One request as the server saw it: the action (all after "&amp;action=", decoded), the whole query, the body.</summary>
public record Call(string Action, string Query, string Body, string ContentType);

/// <summary>
/// The app in this process, started as the phone starts it (its UI thread, Essentials and dialogs from
/// stubs/Phone), against a loopback server whose answer per action name each test sets.
/// </summary>
public sealed class RulesApp : IDisposable
{
    /// <summary>
    /// Reset registers this as the server's reply to the "menu" action.
    /// </summary>
    public const string LayoutJson = """
        { "config": [ { "key": "flyout", "val": "nein" }, { "key": "verein", "val": "TSV" } ],
          "menu": [],
          "pages": [
            { "name": "login", "caption": "Anmelden", "webservice": "-", "controls": [] },
            { "name": "start", "caption": "Start", "webservice": "-", "controls": [] },
            { "name": "news", "caption": "News #ID#", "webservice": "-", "controls": [] },
            { "name": "reiter", "type": "tabbottom", "caption": "Reiter", "controls": [ { "type": "button", "caption": "News", "action": "news" } ] },
            { "name": "konten", "type": "autotab", "caption": "Konten", "webservice": "-", "controls": [] },
            { "name": "termine", "caption": "Termine", "webservice": "-", "controls": [
              { "type": "fieldsearch", "name": "suche", "action": "#refreshlistview:termine" },
              { "type": "listview", "webservice": "termine" } ] },
            { "name": "formular", "caption": "Formular", "webservice": "-", "controls": [
              { "type": "field", "name": "name", "value": "#verein#" },
              { "type": "fieldtext", "name": "text", "value": "" },
              { "type": "fieldradio", "name": "farbe", "confirm": "rot,blau", "value": "blau" },
              { "type": "fieldcheckbox", "name": "ok", "value": "x" },
              { "type": "fielddate", "name": "datum" },
              { "type": "controls", "webservice": "positionen" },
              { "type": "button", "caption": "Senden", "webservice": "senden" } ] },
            { "name": "anhaenge", "caption": "Anhänge", "webservice": "-", "controls": [
              { "type": "buttonfile", "name": "anhang", "caption": "Datei wählen" },
              { "type": "buttonmulti", "name": "fotos", "value": "pokal.png" },
              { "type": "button", "caption": "Senden", "webservice": "senden" } ] },
            { "name": "chat", "caption": "Chat", "webservice": "-", "controls": [ { "type": "chat20", "webservice": "chat" } ] },
            { "name": "messagessend", "caption": "Weiterleiten", "controls": [ { "type": "label", "caption": "#EXTRA5#" } ] } ] }
        """;
    /// <summary>
    /// Reset registers this as the reply to "positionen", the web service named by the "controls"
    /// entry on the "formular" page.
    /// </summary>
    const string Positionen = """
        [ { "id": "7", "controls": [ { "type": "field", "name": "menge", "value": "2" },
                                     { "type": "button", "caption": "Nur 7", "webservice": "senden" } ] } ]
        """;

    /// <summary>
    /// Every request, in arrival order. Kestrel handlers add to it from pool threads while tests
    /// read it, so it must be concurrent; Reset empties it.
    /// </summary>
    public readonly ConcurrentQueue<Call> Calls = new();
    /// <summary>
    /// Keyed by the action up to its first '&amp;'. Each function takes the call and returns the
    /// status and the body. An action with no entry gets 200 and an empty body.
    /// </summary>
    public readonly ConcurrentDictionary<string, Func<Call, (int, string)>> Answers = new();
    public string Url { get; }
    readonly WebApplication server;
    /// <summary>
    /// The UI thread runs these actions one at a time; Dispose calls CompleteAdding, which ends
    /// that thread's loop.
    /// </summary>
    readonly BlockingCollection<Action> work = new();
    /// <summary>
    /// Captured once the app has started, so Reset can put it back. It is still null during the
    /// constructor's own Reset, so that step is skipped there.
    /// </summary>
    readonly Layout layout;
    readonly string data;

    public RulesApp()
    {
        // A fresh temp directory for the app's data, given to Essentials, set as XDG_DATA_HOME and
        // deleted by Dispose.
        data = Directory.CreateTempSubdirectory("telrorel-rules-").FullName;
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", data);
        var builder = WebApplication.CreateSlimBuilder();
        // Port 0 lets the OS pick a free port; the real address is read back from server.Urls once
        // the server has started.
        builder.WebHost.UseUrls("http://127.0.0.1:0");
        // Error reports carry the whole reply and a stack trace in the query.
        builder.WebHost.ConfigureKestrel(k => k.Limits.MaxRequestLineSize = k.Limits.MaxRequestHeadersTotalSize = 1 << 20);
        builder.Logging.ClearProviders();
        server = builder.Build();
        server.Run(async ctx =>
        {
            // The whole query is decoded first. The action is everything after the first
            // "&action=" (8 characters): "?a=1&action=menu&id=3" gives "menu&id=3", and the lookup
            // below uses "menu". A query without "&action=" gives an empty action.
            string query = Uri.UnescapeDataString(ctx.Request.QueryString.Value ?? "");
            int at = query.IndexOf("&action=");
            var call = new Call(at < 0 ? "" : query[(at + 8)..], query, await new StreamReader(ctx.Request.Body).ReadToEndAsync(), ctx.Request.ContentType);
            Calls.Enqueue(call);
            var (status, reply) = Answers.TryGetValue(call.Action.Split('&')[0], out var answer) ? answer(call) : (200, "");
            ctx.Response.StatusCode = status;
            await ctx.Response.WriteAsync(reply);
        });
        // Blocks until the server listens, so Urls holds the bound port.
        server.StartAsync().GetAwaiter().GetResult();
        Url = server.Urls.First() + "/app/";
        Reset();
        // The UI thread installs itself as the synchronization context and dispatcher and sets a
        // German culture. Whenever the app goes idle, it attaches the dialogs of every window.
        new Thread(() =>
        {
            var ui = Phone.UiThread.Main;
            SynchronizationContext.SetSynchronizationContext(ui);
            DispatcherProvider.SetCurrent(ui);
            CultureInfo.CurrentCulture = CultureInfo.CurrentUICulture = new CultureInfo("de-DE");
            ui.Idle = () => { foreach (var window in Application.Current?.Windows ?? []) Phone.Dialogs.Attach(window); };
            foreach (var action in work.GetConsumingEnumerable()) action();
        }) { IsBackground = true }.Start();
        // Boot runs on the UI thread in this order: request counting, Essentials, patches,
        // application OnCreate, UI attach, then MainActivity creation.
        Ui(() =>
        {
            Phone.UiThread.CountHttpRequests();
            Phone.Essentials.Install(data);
            Phone.Patches.Install();
            new MainApplication(IntPtr.Zero, JniHandleOwnership.DoNotTransfer).OnCreate();
            Phone.Ui.Attach(Application.Current);
            new MainActivity().PerformCreate(new Bundle());
        });
        layout = App.layout;
        // The app must come up on the login page; Dialogs then closes anything it opened on start.
        Assert.Equal("Anmelden", Shown.Title);
        Dialogs();
    }

    /// <summary>Back to the started app: logged out, its own layout, the server's default answers.</summary>
    public void Reset()
    {
        Config.Url = Url;
        App.token = "";
        Common.Write("token.txt", "");
        Common.geopos = null;
        if (layout != null) App.layout = layout;
        Answers.Clear();
        Answers["menu"] = _ => (200, LayoutJson);
        Answers["positionen"] = _ => (200, Positionen);
        Calls.Clear();
    }

    /// <summary>Runs the action on the app's UI thread, then lets the app run until it is idle.</summary>
    public void Ui(Action action)
    {
        // Completes only after the action has run and the app has drained to idle. An exception
        // from either faults the task, so Wait rethrows it wrapped. A hang fails after one minute.
        var done = new TaskCompletionSource();
        work.Add(() =>
        {
            try { action(); Phone.UiThread.Main.RunUntilIdle(); done.SetResult(); }
            catch (Exception ex) { done.SetException(ex); }
        });
        Assert.True(done.Task.Wait(TimeSpan.FromMinutes(1)), "Die App wurde nicht fertig");
    }

    /// <summary>The dialogs the app has open, as the phone shows them; each is closed.</summary>
    public string Dialogs()
    {
        string shown = "";
        // Describes the top dialog and closes it, repeating until none is described or Back fails.
        // A dialog that cannot be closed is left out of the result.
        Ui(() => { while (Phone.Dialogs.Describe() is string d && Phone.Dialogs.Back()) shown += d + "\n"; });
        return shown;
    }

    /// <summary>
    /// Inside a NavigationPage this is the page on top; otherwise it is the main page itself.
    /// </summary>
    public static Page Shown => App.app.GetMainPage() is NavigationPage nav ? nav.CurrentPage : App.app.GetMainPage();

    /// <summary>
    /// Pre-order walk: the element first, then each logical child's whole subtree.
    /// </summary>
    static IEnumerable<Element> All(Element e) => ((IElementController)e).LogicalChildren.SelectMany(All).Prepend(e);

    public static IEnumerable<T> Views<T>(Element root) => All(root).OfType<T>();

    /// <summary>Opens a page of the layout as the menu does and gives it once it is built.</summary>
    public Page Open(string page)
    {
        Ui(() => App.mainLayout.ExecuteCommand("", page));
        return Shown;
    }

    public void Dispose()
    {
        work.CompleteAdding();
        server.StopAsync().Wait();
        // An IOException, such as one from a file still in use, leaves the directory behind.
        try { Directory.Delete(data, true); } catch (IOException) { }
    }
}
