/*
 * Tests the layout classes directly inside a shared RulesApp fixture rather than through a text
 * session. Each test gets the fixture reset in the constructor. It then sets static state such as
 * App.token, App.layout, stored files or canned portal answers in app.Answers, runs UI work
 * through app.Ui, and inspects the views, the recorded calls or the text that app.Dialogs returns.
 * Because this state is static and shared, the class sits in the 'Rules' collection, whose tests
 * xUnit does not run in parallel, and several tests restore what they change in finally blocks.
 */
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Maps;
using Newtonsoft.Json;

namespace TelroRel.Tests;

/// <summary>
/// The rules of MainLayout, MenuPage and LayoutPage that the pages rest on: placeholders, visibility,
/// the start page, menu commands, list search, posted fields, the ERROR:/INFO: replies, the lock and the badges.
/// </summary>
[Collection("Rules")]
public class LayoutRulesTests
{
    /// <summary>
    /// Three rows for the list tests: the first two carry the same word in their details in
    /// different case, and the third has no details, so a case-blind search can match two, one or
    /// none of them.
    /// </summary>
    const string Termine = """
        [ { "id": "1", "caption": "Sommerfest", "details": "Am Vereinsheim" },
          { "id": "2", "caption": "Training", "details": "Jugend VEREINSHEIM" }, { "id": "3", "caption": "Vorstand" } ]
        """;
    readonly RulesApp app;

    public LayoutRulesTests(RulesApp app)
    {
        this.app = app;
        // Reset runs before every test because the same fixture object serves all of them.
        app.Reset();
    }

    /// <summary>
    /// Comma-joined captions of the page's one ListView, so a test compares what the list shows as
    /// one string; Single fails if there are no lists or several.
    /// </summary>
    static string Rows(Page page) => string.Join(",", ((IEnumerable<ListItem>)RulesApp.Views<ListView>(page).Single().ItemsSource).Select(i => i.caption));

    /// <summary>
    /// The exact text app.Dialogs gives for an error alert titled Fehler with one OK button.
    /// </summary>
    static string Alert(string message) => $"[Dialog] Fehler\n  {message}\n  [OK]\n";

    /// <summary>
    /// Clicks go through the button controller so the Clicked handlers run as on a real tap; the
    /// button is found by its exact text.
    /// </summary>
    void Tap(Page page, string button) => app.Ui(() => ((IButtonController)RulesApp.Views<Button>(page).Single(b => b.Text == button)).SendClicked());

    /// <summary>Opens a page "neu" without webservice or selection, of that type with those controls.</summary>
    Page Own(string type, params ControlItem[] controls)
    {
        App.layout = new Layout { pages = [new PageItem { name = "neu", caption = "Neu", type = type, webservice = "-", controls = [.. controls] }], config = [] };
        return app.Open("neu");
    }

    static WebView Web(Page page) => RulesApp.Views<WebView>(page).Single();

    [Fact]
    public void ReplaceFillsTheSelectionFieldsAndDropsUnknownKeys()
    {
        // Each placeholder maps to a selection field, #TOKEN# to App.token and #KEYname# to that
        // key in extra; a missing extra key becomes empty, while #x#, which is no known
        // placeholder, stays as written.
        App.token = "tk";
        var selection = new ListItem
        {
            id = "1", caption = "c", details = "d", html = "h", link = "l", status = "s", icon = "i", badge = "b",
            extra1 = "e1", extra12 = "e12", extra = new() { ["tel"] = "030" },
        };
        Assert.Equal("1|c|d|h|l|s|i|b|e1|e12|tk|030||#x#",
            MainLayout.Replace("#ID#|#CAPTION#|#DETAILS#|#HTML#|#LINK#|#DEBUGSTATUS#|#ICON#|#BADGE#|#EXTRA1#|#EXTRA12#|#TOKEN#|#KEYtel#|#KEYfax#|#x#", selection));
        // Without a selection the selection placeholders become empty too, and a null template
        // gives "" rather than null.
        Assert.Equal("||#x#", MainLayout.Replace("#ID#|#KEYtel#|#x#", null));
        Assert.Equal("", MainLayout.Replace(null, selection));
    }

    [Theory]
    [InlineData("""[{"id":"3"},{"id":"4"}]""", "4")]
    [InlineData(null, "9")]
    public void LastIdIsTheLastCachedBlogChatIdElseThatOfItsFallback(string blogchat, string lastid)
    {
        // Any cached blog chat of id 5 is removed first, so in the null case only the getblogchat0
        // copy exists.
        Common.Delete("getblogchat&id=va5");
        if (blogchat != null) Common.Write("getblogchat&id=va5", blogchat);
        Common.Write("getblogchat0&id=va5", """[{"id":"8"},{"id":"9"}]""");
        // #LASTID# takes the id of the last cached element: 4 from the primary cache in the first
        // row, and 9 from the fallback in the second.
        Assert.Equal("lastid=" + lastid, MainLayout.Replace("lastid=#LASTID#", new ListItem { id = "5" }));
    }

    [Fact]
    public void PageReplaceAddsAccountFormFieldsAndSettings()
    {
        string replaced = null;
        app.Ui(() =>
        {
            // A LayoutPage built by hand with selection id 5 and account id 7, so its own Replace
            // can be checked without opening a page.
            var page = new LayoutPage(new ContentPage(), new PageItem { name = "x" }, App.mainLayout, null, new ListItem { id = "5" }, 7, false);
            page.postFields = new() { ["menge"] = new Entry { Text = "3" } };
            // #FIELD:name# reads the text of the posted field with that name, and a missing field
            // gives empty; #verein# and #familie# read settings, one with a value and one without.
            replaced = page.Replace("#ID#/#ACCOUNTID#/#FIELD:menge#/#FIELD:fehlt#/#verein#/#familie#");
        });
        Assert.Equal("5/7/3//TSV/", replaced);
    }

    [Theory]
    [InlineData("#verein#", null, null, "")]                        // a setting with a value shows it
    [InlineData("#leer#", null, null, null)]                        // an empty setting hides it
    [InlineData("#familie#", null, null, null)]
    [InlineData("#network:online", null, null, "")]
    [InlineData("#network:offline", null, null, null)]
    [InlineData("#ifgeo", null, null, null)]                        // no position known
    [InlineData("#ifnotgeo", null, null, "")]
    [InlineData(null, "DIAL:1", "a~b~c", "b")]                      // the number's part of the selection's dial
    [InlineData(null, "DIAL:3", "a~b~c", null)]
    [InlineData("token:ab", null, null, "")]                        // token "abc"
    [InlineData("token:x", null, null, null)]
    [InlineData("Mitglied-Privat", null, "Gast|Mitglied", "")]      // a part of the selection's status in the control's
    [InlineData("Vorstand", null, "Gast|Mitglied", null)]
    public void IsActionVisibleRules(string status, string action, string selection, string visible)
    {
        // The token is 'abc', so 'token:ab' is shown and 'token:x' hidden, because only the first
        // is part of it.
        App.token = "abc";
        // An explicitly empty setting for the hiding case; it is removed in finally because
        // Common.properties outlives the test.
        Common.SetProperty("leer", "");
        try
        {
            var control = new ControlItem { status = status, action = action };
            // One string serves as both dial and status of the selection; for DIAL the number
            // picks a zero-based part of 'a~b~c' split at ~, so 1 gives b and 3 lies past the end
            // and hides the control.
            Assert.Equal(visible, MainLayout.IsActionVisible(control, new ListItem { dial = selection, status = selection }));
        }
        finally { Common.properties.Remove("leer"); }
    }

    [Theory]
    [InlineData("", "news", "home", "login,news,home,start", "login")]
    [InlineData("tk", "news", "home", "login,news,home,start", "news")]
    [InlineData("tk", "", "home", "login,home,start", "home")]
    [InlineData("tk", "", null, "login,start", "start")]
    [InlineData("tk", "weg", null, "login,startintern,startextern", "startintern")]
    [InlineData("", "", null, "startintern,startextern", "startextern")]
    [InlineData("tk", "", null, "login", "Layout 'start' nicht gefunden")]
    public void ShowStartTakesLoginWithoutTokenElseTheChosenThenTheLayoutsStartPage(string token, string startPage, string start, string pages, string shown)
    {
        // Order traced by the rows: without a token the login page, or startextern when the layout
        // has none; with a token, the StartPageXX setting if that page exists, then the layout's
        // start entry, then a page named start, then startintern; failing all of these, an alert.
        App.token = token;
        App.layout = new Layout
        {
            pages = pages.Split(',').Select(p => new PageItem { name = p, caption = p, webservice = "-", controls = [] }).ToList(),
            config = start == null ? [] : [new KeyValItem { key = "start", val = start }],
        };
        // The chosen start page lives in the configuration and is cleared in finally, since later
        // tests share it.
        App.mainLayout.configuration.Set("StartPageXX", startPage);
        try { app.Ui(() => App.mainLayout.ShowStart()); }
        finally { App.mainLayout.configuration.Set("StartPageXX", ""); }
        string dialogs = app.Dialogs();
        // A start page that cannot be found shows an error alert instead of changing the shown
        // page.
        if (shown.StartsWith("Layout")) Assert.Equal(Alert(shown), dialogs);
        else Assert.Equal(shown, RulesApp.Shown.Title);
    }

    [Theory]
    [InlineData("news-4-2", "News 4-2")]                            // page, then the selection's id after the first "-"
    [InlineData("news", "News ")]
    [InlineData("https://portal.example/x", "Web")]
    [InlineData("nix-1", "Layout nix nicht gefunden")]
    public void ExecuteCommandOpensThePageWithTheIdAfterItsFirstDash(string action, string shown)
    {
        // In the fixture's layout the news title ends in the id, so 'news' without a dash shows an
        // empty id; a URL opens a web page titled with the first argument, and an unknown page
        // gives the alert.
        app.Ui(() => App.mainLayout.ExecuteCommand("Web", action));
        string dialogs = app.Dialogs();
        if (shown.StartsWith("Layout")) Assert.Equal(Alert(shown), dialogs);
        else Assert.Equal(shown, RulesApp.Shown.Title);
    }

    [Theory]
    [InlineData("", "", true)]
    [InlineData("extern", "", true)]
    [InlineData("intern", "", false)]
    [InlineData("intern", "tk", true)]
    [InlineData("extern", "tk", false)]
    public void MenuShowsExternItemsLoggedOutAndInternItemsLoggedIn(string sichtbar, string token, bool shown)
    {
        App.token = token;
        Assert.Equal(shown, MenuPage.MenuSichtbar(sichtbar));
    }

    [Theory]
    [InlineData("VEREIN", "Sommerfest,Training", "2 Treffer")]     // any case, in caption or details
    [InlineData("som  verein", "Sommerfest", "1 Treffer")]          // every word, extra spaces skipped
    [InlineData("", "Sommerfest,Training,Vorstand", null)]
    public void SearchFieldFiltersTheCachedListByEveryWord(string search, string rows, string hits)
    {
        // Typing 'zzz' first makes the second assignment a real text change even for an empty
        // search, so the list is filtered again from the rows it already holds; the hit count
        // label only shows while a search is active.
        app.Answers["termine"] = _ => (200, Termine);
        var page = app.Open("termine");
        var bar = RulesApp.Views<SearchBar>(page).Single();
        app.Ui(() => bar.Text = "zzz");
        app.Ui(() => bar.Text = search);
        Assert.Equal(rows, Rows(page));
        Assert.Equal(hits, RulesApp.Views<Label>(page).SingleOrDefault(l => l.IsVisible && l.Text?.EndsWith("Treffer") == true)?.Text);
    }

    [Theory]
    [InlineData("Senden", "7_menge=2;datum={heute};farbe=blau;name=TSV;ok=1;text=")]
    [InlineData("Nur 7", "menge=2")]                                // a nested form's button: only its fields, unprefixed
    public void SubmitPostsTheFormsFieldsAndShowsTheOkReply(string button, string posted)
    {
        // The formular page has a nested form: the main Senden posts every field, prefixing the
        // nested ones with '7_', while the nested button posts only its own fields; an 'ok' reply
        // shows as a Hinweis dialog.
        app.Answers["senden"] = _ => (200, """{"ok":"Gespeichert"}""");
        var page = app.Open("formular");
        Tap(page, button);
        var call = app.Calls.Single(c => c.Action == "senden");
        Assert.Equal("application/json; charset=utf-8", call.ContentType);
        // Keys are sorted ordinally so the expected string does not depend on the order in which
        // the app writes the fields.
        var fields = JsonConvert.DeserializeObject<Dictionary<string, string>>(call.Body).OrderBy(f => f.Key, StringComparer.Ordinal);
        // {heute} becomes today's date as dd.MM.yyyy, the value the date field posts by default.
        Assert.Equal(posted.Replace("{heute}", DateTime.Now.ToString("dd.MM.yyyy")), string.Join(";", fields.Select(f => f.Key + "=" + f.Value)));
        Assert.Equal("[Dialog] Hinweis\n  Gespeichert\n  [OK]\n", app.Dialogs());
    }

    /// <summary>
    /// Body of the single 'senden' call as a field dictionary; Single fails if the page posted zero
    /// times or more than once.
    /// </summary>
    Dictionary<string, string> Posted() => JsonConvert.DeserializeObject<Dictionary<string, string>>(app.Calls.Single(c => c.Action == "senden").Body);

    [Fact]
    public void ChosenFileIsPostedUnderTheControlsName()
    {
        string file = Path.Combine(Session.Root, "stubs", "Portal", "data", "files", "satzung.pdf");
        // The device's file picker will return this stub file; the post then carries its name
        // under the control's name plus 'name', and its bytes, base64-encoded, under the name
        // itself.
        Phone.Essentials.NextFiles = [file];
        var page = app.Open("anhaenge");
        Tap(page, "Datei wählen");
        Tap(page, "Senden");
        Assert.Equal("satzung.pdf", Posted()["anhangname"]);
        Assert.Equal(Convert.ToBase64String(File.ReadAllBytes(file)), Posted()["anhang"]);
    }

    [Fact]
    public void PreloadedFilesArePostedUnderTheControlsName()
    {
        // A picture placed in the Chat-Bilder download folder beforehand is posted without being
        // picked; EndsWith lets the check hold whatever comes before the file name.
        File.Copy(Path.Combine(Session.Root, "stubs", "Portal", "data", "files", "pokal.png"), Path.Combine(new TelroRelCmd().GetDownloadPath("Chat-Bilder"), "pokal.png"), true);
        Tap(app.Open("anhaenge"), "Senden");
        Assert.EndsWith("pokal.png", Posted()["fotos1name"]);
    }

    [Fact]
    public void ForwardGivesThePictureAndTheAttachmentsOneALine()
    {
        // The row's details start with a #BILD: picture marker and the row has one attachment;
        // forwarding the attachments must put both file names on separate lines of one label.
        app.Answers["chat"] = _ => (200, """[{"id":"3","caption":"02.06.2025 10:02 - Ben","details":"#BILD:training.jpg|Foto","link":"l","status":"","attachments":"pokal.png"}]""");
        app.Open("chat");
        app.Ui(() => Phone.Ui.Tap("sf_foreward.png"));
        app.Ui(() => Phone.Dialogs.Answer("Anhänge weiterleiten"));
        Assert.Contains("training.jpg\npokal.png", RulesApp.Views<Label>(RulesApp.Shown).Select(l => l.Text));
    }

    [Fact]
    public void DeletedChatMessageDoesNotComeBackFromTheStoredCopy()
    {
        bool deleted = false;
        // Removes any stored chat copy left by an earlier test. The portal answers with the
        // message only on the first full load; after the delete, or for an incremental &lastid=
        // load, it answers empty.
        Common.Delete("chat");
        app.Answers["chat"] = c => (200, deleted || c.Action.Contains("&lastid=") ? "[]" : """[{"id":"3","caption":"02.06.2025 10:02 - Ben","details":"Hallo","link":"l","status":"D"}]""");
        app.Answers["deletechatmessage"] = _ => { deleted = true; return (200, ""); };
        app.Open("chat");
        app.Ui(() => Phone.Ui.Tap("sf_foreward.png"));
        app.Ui(() => Phone.Dialogs.Answer("Nachricht löschen"));
        app.Ui(() => Phone.Dialogs.Answer("Ja"));
        // Opening the chat again must not restore the deleted message from the copy stored during
        // the first load.
        var chat = RulesApp.Views<CollectionView>(app.Open("chat")).Single();
        Assert.DoesNotContain((IEnumerable<ChatItem>)chat.ItemsSource, i => i.Item?.id == "3");
    }

    [Fact]
    public void TextFieldWithoutValueIsBuiltBesideTheFieldsThePageGot()
    {
        // The webservice reply has only 'name', so the field control is filled from it, while the
        // fieldtext control, which has no value key, still gets an editor with empty text.
        app.Answers["profil"] = _ => (200, """{"name":"Anna"}""");
        App.layout = new Layout { pages = [new PageItem { name = "neu", caption = "Neu", webservice = "profil", controls = [
            new ControlItem { type = "field", name = "name", value = "name" }, new ControlItem { type = "fieldtext", name = "notiz" }] }], config = [] };
        var page = app.Open("neu");
        Assert.Equal("Anna", RulesApp.Views<Entry>(page).Single().Text);
        Assert.Equal("", RulesApp.Views<Editor>(page).Single().Text);
    }

    [Fact]
    public void UnknownPageLeavesTheShownPageAsItWas()
    {
        // An action starting with ':' names a page to open; a missing page gives the alert.
        var page = Own(null, new ControlItem { type = "button", caption = "Kaputt", action = ":gibtsnicht" });
        Tap(page, "Kaputt");
        Assert.Equal(Alert("Seite gibtsnicht nicht gefunden"), app.Dialogs());
        app.Ui(() => App.layoutPage.Page_Appearing(null, null));   // shown again, as when a page pushed over it closes
        Assert.Equal("Neu", RulesApp.Shown.Title);
    }

    [Fact]
    public void SubmitErrorShowsTheMessageThenRunsTheAction()
    {
        // An error reply may add, after '|', an ACTION: to run; the alert shows first and then the
        // login page opens.
        app.Answers["senden"] = _ => (200, "ERROR:Ungültig|ACTION:login");
        Tap(app.Open("formular"), "Senden");
        Assert.Equal(Alert("Ungültig"), app.Dialogs());
        Assert.Equal("Anmelden", RulesApp.Shown.Title);
    }

    [Theory]
    [InlineData("INFO:Keine Termine", "Termine", null, "")]
    [InlineData("ERROR:Kein Zugriff|ACTION:login", "Anmelden", "Kein Zugriff", null)]
    [InlineData("""[{"id":"1","caption":"Sommerfest"}]""", "Termine", null, "Sommerfest")]
    public void ListRepliesShowInfoTextOrTheErrorAndRunItsAction(string reply, string shown, string alert, string rows)
    {
        app.Answers["termine"] = _ => (200, reply);
        var page = app.Open("termine");
        Assert.Equal(alert == null ? "" : Alert(alert), app.Dialogs());
        Assert.Equal(shown, RulesApp.Shown.Title);
        // In the error case the list page has been replaced by the login page, so its rows are not
        // checked.
        if (rows == null) return;
        Assert.Equal(rows, Rows(page));
        // The INFO: text shows as a visible label only for the INFO reply, not for a JSON list.
        Assert.Equal(reply.StartsWith("INFO:"), RulesApp.Views<Label>(page).Any(l => l.IsVisible && l.Text == "Keine Termine"));
        Assert.DoesNotContain(app.Calls, c => c.Action.Contains("exeption:"));     // an INFO: text is no parse error
    }

    [Theory]
    [InlineData("ERROR:Abgelaufen|ACTION:login", "Abgelaufen", "", 2)]    // with an action: logged out, layout reloaded
    [InlineData("ERROR:Wartung", "Wartung", "alt", 1)]
    public void MenuErrorShowsTheMessageAndWithAnActionLogsOut(string reply, string alert, string token, int menuCalls)
    {
        App.token = "alt";
        Common.Write("token.txt", "alt");
        // Only a menu request carrying the old token gets the error reply. With an action the
        // token is cleared in memory and in token.txt, and the layout is loaded again without it,
        // which makes two menu calls; without an action the token stays and one call is made.
        app.Answers["menu"] = c => (200, c.Query.Contains("&token=alt&") ? reply : RulesApp.LayoutJson);
        app.Ui(() => App.mainLayout.LoadLayout(null, false));
        Assert.Equal(Alert(alert), app.Dialogs());
        Assert.Equal(token, App.token);
        Assert.Equal(token, Common.Read("token.txt"));
        Assert.Equal(menuCalls, app.Calls.Count(c => c.Action.StartsWith("menu")));
    }

    [Fact]
    public void PullOnARefreshviewShowsTheRebuiltControls()
    {
        app.Answers["termine"] = _ => (200, Termine);
        var page = Own("refreshview", new ControlItem { type = "listview", webservice = "termine" }, new ControlItem { type = "button", caption = "Laden", action = "#reloadlistview" });
        app.Answers["termine"] = _ => (200, """[{"id":"4","caption":"Neu"}]""");
        // Running the RefreshView's command acts as a pull; the rebuilt controls must show the
        // changed answer.
        app.Ui(() => RulesApp.Views<RefreshView>(page).Single().Command.Execute(null));
        Assert.Equal("Neu", Rows(page));
        app.Answers["termine"] = _ => (200, """[{"id":"5","caption":"Später"}]""");
        Tap(page, "Laden");                                         // a reload after the pull goes to the list on screen
        Assert.Equal("Später", Rows(page));
    }

    [Fact]
    public void SetPropertyOnAPageWithoutSelectionSetsItAndThrowsNothing()
    {
        var page = Own(null, new ControlItem { type = "button", caption = "Aus", action = "#setproperty:networkstatus=nein" });
        // Emptying the device log first means the later check only sees messages from this tap.
        Stubs.Device.TakeNews();
        try
        {
            Tap(page, "Aus");
            Assert.Equal("nein", Common.GetProperty("networkstatus"));
            Assert.DoesNotContain(Stubs.Device.TakeNews(), n => n.StartsWith("Ausnahme"));
        }
        finally { Common.properties.Remove("networkstatus"); }
    }

    [Fact]
    public void HtmlControlOpensTheFirstTappedLinkInTheBrowser()
    {
        var web = Web(Own(null, new ControlItem { type = "html", caption = "<a href=\"https://example.org/\">Extern</a>" }));
        var e = new WebNavigatingEventArgs(WebNavigationEvent.NewPage, web.Source, "https://example.org/");
        // Navigating from the html control to an external link must be cancelled inside the view,
        // as the link goes to the browser instead.
        app.Ui(() => ((IWebViewController)web).SendNavigating(e));
        Assert.True(e.Cancel);
    }

    [Fact]
    public void HtmlControlGivesCssTheColoursAsRrggbb()
    {
        var web = Web(Own(null, new ControlItem { type = "html", caption = "<p>Text</p>" }));
        // Colours reach the generated CSS as six-digit hex values after '#'.
        Assert.Contains("background-color:#FFFFFF;color:#202020;", ((HtmlWebViewSource)web.Source).Html);
    }

    [Fact]
    public void MapWithAWebserviceShowsTheOwnPositionBesideThePortalsPins()
    {
        // With a known position in Common.geopos, the own position comes first on the map,
        // followed by one pin per portal row, whose extra1 holds a position in the same
        // slash-separated form.
        Common.geopos = "47.7036/12.0119";
        app.Answers["orte"] = _ => (200, """[{"id":"1","caption":"Halle","extra1":"52.52/13.405"}]""");
        var map = RulesApp.Views<Microsoft.Maui.Controls.Maps.Map>(Own(null, new ControlItem { type = "map120", webservice = "orte" })).Single();
        Assert.Equal("Mein Standort,Halle", string.Join(",", ((IEnumerable<Pin>)map.ItemsSource).Select(p => p.Label)));
    }

    [Theory]
    [InlineData("1.0.100", "[Dialog] Neue Version verfügbar")]     // installed: 1.0.44
    [InlineData("1.0.5", "[Dialog] Check Version")]
    public void CheckUpdateComparesVersionNumbers(string latest, string dialog)
    {
        // Compared part by part as numbers, 100 is above 44 and gives the update dialog, while 5
        // is below it; comparing the version strings as text would give the opposite result in
        // both rows.
        app.Ui(() => App.mainLayout.CheckUpdate(latest, true));
        Assert.StartsWith(dialog, app.Dialogs());
    }

    [Fact]
    public void LockPageWithTheSideMenuOnIsTheWholeWindow()
    {
        // With the side menu switched on, NotAuth must replace the whole main page with the lock
        // label, not just the page inside the flyout.
        app.Ui(() => { App.app.InitPage(true); App.mainLayout.NotAuth(); });
        Assert.Equal("Zugriff verweigert.", ((App.app.MainPage as ContentPage)?.Content as Label)?.Text);
        // Badges refreshed and the layout loaded again while locked, as for a push's page that needs
        // a login: no error, and the side menu comes back.
        app.Answers["menu"] = _ => (200, RulesApp.LayoutJson.Replace("\"val\": \"nein\"", "\"val\": \"\""));
        Stubs.Device.TakeNews();
        app.Ui(() => App.mainLayout.RefreshBadges());
        app.Ui(() => App.mainLayout.LoadLayout());
        Assert.DoesNotContain(Stubs.Device.TakeNews(), n => n.Contains("Fehler") || n.StartsWith("Ausnahme"));
        // Assert.Same checks that the flyout is the existing menu object itself again.
        Assert.Same(App.mainLayout.menu, (App.app.MainPage as FlyoutPage)?.Flyout);
    }

    [Fact]
    public void SuccessfulCheckWhileLockedBuildsTheAppAsAtTheStart()
    {
        // 'all' in auth.txt makes CheckAuth ask for the fingerprint, which the test then answers
        // through FingerprintAnswer.
        Common.Write("auth.txt", "all");
        app.Ui(() => { App.mainLayout.NotAuth(); App.app.SetMainPage(new ContentPage { Title = "Push" }); App.CheckAuth(); });
        app.Ui(() => Stubs.Device.FingerprintAnswer.TrySetResult(true));
        Assert.Equal("Anmelden", RulesApp.Shown.Title);             // a page opened by a push replaced the lock page
        Common.Write("auth.txt", "all");                            // the rebuilt layout wrote its own
        app.Ui(() => { App.app.SetMainPage(new ContentPage { Title = "Push" }); App.CheckAuth(); });
        app.Ui(() => Stubs.Device.FingerprintAnswer.TrySetResult(true));
        Assert.Equal("Push", RulesApp.Shown.Title);                 // not locked since: nothing built again
    }

    [Fact]
    public void LayoutStoresTheStatusBarColourWhereTheStartReadsIt()
    {
        // The layout's colors list carries the status-bar colour; it must end up under
        // ColorBarBack in the platform Preferences.
        app.Answers["menu"] = _ => (200, RulesApp.LayoutJson.Replace("\"menu\": []", "\"colors\": [ { \"key\": \"titleback\", \"val\": \"#123456\" } ], \"menu\": []"));
        app.Ui(() => App.mainLayout.LoadLayout(null, false));
        Assert.Equal("#123456", Microsoft.Maui.Storage.Preferences.Get("ColorBarBack", ""));
    }

    [Theory]
    [InlineData("reiter", "news", 0)]
    [InlineData("konten", "konten2", 1)]                            // autotab: a tab per account, key page name + account id
    public void TabBadgesGoOnTheBarOfTheTabbedPageOnceItIsShown(string page, string key, int tab)
    {
        // Badges are keyed by page name; on the konten page the tabs come from getaccounts, so the
        // second account's tab has index 1 and takes the badge of key konten2.
        app.Answers["getaccounts"] = _ => (200, """[{"id":"1","caption":"A"},{"id":"2","caption":"B"}]""");
        App.mainLayout.badges = new() { [key] = "3" };
        app.Open(page);
        Assert.Equal(3, CustomTabbedPageHandler.bottomNavigationView.GetOrCreateBadge(tab).Number);
    }

    [Fact]
    public void BadgeRefreshBeforeAnyLayoutPageLeavesThePagesAlone()
    {
        // With no layout page yet, refreshing badges must log no exception; the page is put back
        // in finally for later tests.
        var page = App.layoutPage;
        App.layoutPage = null;
        Stubs.Device.TakeNews();
        try { app.Ui(() => App.mainLayout.RefreshBadges()); }
        finally { App.layoutPage = page; }
        Assert.DoesNotContain(Stubs.Device.TakeNews(), n => n.StartsWith("Ausnahme"));
    }

    [Fact]
    public void BadgeZeroClearsTheIconBadge()
    {
        // A refreshbadges reply of 0 must reset to zero the launcher icon count, which was set to
        // 2 just before.
        app.Answers["refreshbadges"] = _ => (200, """{"badge":"0"}""");
        Common.SetBadge(2);
        app.Ui(() => App.mainLayout.RefreshBadges());
        Assert.Equal(0, ME.Leolin.Shortcutbadger.ShortcutBadger.Count);
    }
}
