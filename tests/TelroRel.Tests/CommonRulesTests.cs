/*
 * Uses xUnit tests against the shared RulesApp fixture to check how Common parses text, builds
 * request URIs, calls the web service with its cache and delta sync, and clears the cache. It also
 * checks how Ini reads and saves settings, how ReadJson treats bad replies and how TelroRelCmd
 * keeps its notifications apart. The fixture's Answers script what the server replies per action,
 * and its Calls record the requests that reached it, so tests can assert both what came back and
 * what was asked. xUnit builds a new instance for each test, so the constructor's Reset runs
 * before every test of the "Rules" collection.
 */
using System.Globalization;

namespace TelroRel.Tests;

/// <summary>The rules of Common, Ini and ReadJson that every request, cache and setting rests on; TelroRelCmd's notifications.</summary>
[Collection("Rules")]
public class CommonRulesTests
{
    readonly RulesApp app;

    public CommonRulesTests(RulesApp app)
    {
        this.app = app;
        app.Reset();
    }

    /// <summary>
    /// ok and error stay null unless their callback runs, so the tuple tells success, failure and
    /// no answer apart; the second argument of CallWebservice is always null here.
    /// </summary>
    async Task<(string ok, string error)> Call(string action, bool cache, bool deltasync = false)
    {
        string ok = null, error = null;
        await Common.CallWebservice(action, null, r => ok = r, e => error = e, cache, deltasync);
        return (ok, error);
    }

    [Theory]
    [InlineData("x#KEYy#KEYz", "#KEY", "x", "y#KEYz")]  // up to the first separator, which goes whole
    [InlineData("abc", "=", "abc", "")]                 // none: all of it, nothing left (loops on the rest end)
    public void ParseTakesTheTextUpToTheFirstSeparator(string text, string separator, string taken, string left)
    {
        Assert.Equal(taken, Common.Parse(ref text, separator));
        // text is passed by ref, so what Parse leaves in it is checked as well as what it returns.
        Assert.Equal(left, text);
    }

    [Theory]
    [InlineData("eins\r\nzwei", "eins")]
    [InlineData("eins\nzwei\r\n", "eins")]
    public void ParseLineTakesOneLineWithOrWithoutCarriageReturn(string text, string line)
    {
        Assert.Equal(line, Common.ParseLine(ref text));
        Assert.StartsWith("zwei", text);
    }

    [Theory]
    [InlineData("", null, "")]
    [InlineData("tk1", "52,5/13,4/34", "&token=tk1&geopos=52,5%2F13,4%2F34")]
    [InlineData("tk1", "error:permission exception", "&token=tk1")]
    public void GetUriSendsTokenAndPositionOnlyWhenKnownAndTheActionLast(string token, string geopos, string known)
    {
        App.token = token;
        Common.geopos = geopos;
        // Removing AppID makes GetUri set a new one, which is then read back through GetProperty
        // and must be 13 digits.
        Common.properties.Remove("AppID");
        string uri = Common.GetUri("action=getchat&id=12").AbsoluteUri;
        string appid = Common.GetProperty("AppID");
        Assert.Matches("^[0-9]{13}$", appid);
        // For token "tk1" and position "52,5/13,4/34" the query gains
        // "&token=tk1&geopos=52,5%2F13,4%2F34", with the slashes escaped and the commas kept; a
        // position starting "error:" is left out while the token stays.
        Assert.Equal($"{app.Url}?app{known}&v=44&os=And&appid={appid}&lng={CultureInfo.CurrentCulture.TwoLetterISOLanguageName}&action=getchat&id=12", uri);
        Thread.Sleep(5);
        Assert.Equal(uri, Common.GetUri("action=getchat&id=12").AbsoluteUri);     // the same appid on every request
    }

    [Theory]
    [InlineData(200, "[1]", true, "[1]", null, "[1]")]
    [InlineData(200, "[1]", false, "[1]", null, "alt")]
    [InlineData(200, "ERROR:kaputt", true, "ERROR:kaputt", null, "alt")]
    [InlineData(500, "", true, "alt", null, "alt")]
    [InlineData(500, "", false, null, "keine Daten empfangen, Internal Server Error InternalServerError", "alt")]
    [InlineData(0, "", true, "alt", null, "alt")]          // 0: nothing listens (offline)
    [InlineData(0, "", false, null, "(HttpRequestException)", "alt")]
    public async Task CachedCallsKeepTheLastGoodReplyAndServeItWhenTheServerFails(int status, string reply, bool cache, string delivered, string error, string cached)
    {
        Common.Write("liste&id=1", "alt");
        app.Answers["liste"] = _ => (status, reply);
        if (status == 0) Config.Url = "http://127.0.0.1:9/app/";
        var (ok, failed) = await Call("liste&id=1", cache);
        // Traced rows: with cache on, a 200 reply is delivered and cached unless it starts
        // "ERROR:", while a 500 or a failed connection delivers the cached "alt" as success; with
        // cache off, a 500 or a failed connection calls only the error callback.
        Assert.Equal(delivered, ok);
        if (error == null) Assert.Null(failed); else Assert.Contains(error, failed);
        Assert.Equal(cached, Common.Read("liste&id=1"));
        Assert.Equal(status == 200 ? "online" : "offline", App.status);
    }

    [Fact]
    public async Task EmptyWebserviceAnswersAnEmptyListWithoutAsking()
    {
        Assert.Equal(("[]", (string)null), await Call("empty", true));
        Assert.Empty(app.Calls);
    }

    [Fact]
    public async Task DeltasyncAsksAfterTheLastCachedIdAndMergesNewItemsAndDeletionMarkers()
    {
        const string full = """[{"id":"1","link":"lu"},{"id":"2","link":"u"},{"id":"2","link":"xu"},{"id":"3","link":""}]""";
        const string delta = """[{"id":"4","link":"lu","details":"neu"},{"id":"2","details":"#-"}]""";
        Common.Delete("getchat&id=7");
        app.Answers["getchat"] = c => (200, c.Action.Contains("&lastid=") ? delta : full);
        // Without a cache: the whole list, kept as it came.
        Assert.Equal(full, (await Call("getchat&id=7", true, true)).ok);
        Assert.Equal("getchat&id=7", app.Calls.Last().Action);
        Assert.Equal(full, Common.Read("getchat&id=7"));
        // Then only what is newer than the last id: new items appended, the first item of a "#-" id
        // removed, the unread "u" taken from the links of the items seen before.
        string merged = (await Call("getchat&id=7", true, true)).ok;
        Assert.Equal("getchat&id=7&lastid=3", app.Calls.Last().Action);
        // Traced: the "#-" marker drops the first id-2 item (link "u") and is not itself appended;
        // "lu" and "xu" become "l" and "x", and the new item 4 keeps "lu".
        Assert.Equal(["1:l", "2:x", "3:", "4:lu"], ReadJson.ListItems(merged).Select(i => i.id + ":" + i.link));
        Assert.Equal(merged, Common.Read("getchat&id=7"));
    }

    [Fact]
    public void CacheLoeschenKeepsOnlyLoginAndSettingsFilesAndEmptiesTheAppFolders()
    {
        string root = Common.ConfigPath;
        string[] kept = ["auth.txt", "config.txt", "pushtoken.txt", "token.txt"];
        foreach (string file in kept.Concat(["layout.txt", "termine&id=1", "Dateien/a.pdf", "Icons/i.png", "Chat-Bilder/c.jpg", "Bildergalerie/b_l.jpg", "Eigenes/e.txt"]))
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(root, file)));
            File.WriteAllText(Path.Combine(root, file), "");
        }
        Common.CacheLoeschen();
        // Only the four kept files remain at the root, compared in sorted order; the four app
        // folders are gone while "Eigenes" keeps its file.
        Assert.Equal(kept, Directory.GetFiles(root).Select(Path.GetFileName).Order());
        Assert.DoesNotContain(Directory.GetDirectories(root).Select(Path.GetFileName), d => d is "Dateien" or "Icons" or "Chat-Bilder" or "Bildergalerie");
        Assert.True(File.Exists(Path.Combine(root, "Eigenes/e.txt")));
    }

    [Fact]
    public void IniReadsKeyValueLinesWhereTheFirstKeyWinsAndSavesThemBack()
    {
        // Lines end in \r\n or \n; StartPageXX appears twice, "url=a=b" splits at its first "=",
        // and "leer=" has an empty value that falls back to the default, as a missing key does.
        Common.Write("config.txt", "StartPageXX=news\r\nurl=a=b\nStartPageXX=start\nleer=\n");
        var ini = new Ini();
        Assert.Equal("news", ini.Get("StartPageXX"));
        Assert.Equal("a=b", ini.Get("url"));
        Assert.Equal("std", ini.Get("leer", "std"));
        Assert.Equal("std", ini.Get("fehlt", "std"));
        // Set replaces the value of a present key and adds a new one; after Save a fresh Ini reads
        // all three back, and then the file is deleted.
        ini.Set("StartPageXX", "termine");
        ini.Set("FontSize", "gross");
        ini.Save();
        var saved = new Ini();
        Assert.Equal(["termine", "a=b", "gross"], new[] { "StartPageXX", "url", "FontSize" }.Select(k => saved.Get(k)));
        Common.Delete("config.txt");
    }

    [Theory]
    [InlineData("ListItems", "{kaputt", "[]", true)]
    [InlineData("ListItems", "", "[]", false)]
    [InlineData("ListItems", "null", "null", false)]
    [InlineData("Dictionary", """{"a":{"b":"c"}}""", "{}", true)]       // nested: not a flat dictionary
    [InlineData("Dictionary", "", "{}", false)]
    [InlineData("Strings", """{"a":"b"}""", "[]", true)]
    [InlineData("ListItem", "[1]", "item", true)]
    [InlineData("ListItem", "", "null", false)]
    [InlineData("Layout", "ERROR:Wartung", "layout", true)]
    [InlineData("Layout", "", "null", false)]
    public async Task ReadJsonGivesEmptyResultsForBadRepliesAndReportsThem(string parser, string reply, string result, bool reported)
    {
        object parsed = parser switch
        {
            "ListItems" => ReadJson.ListItems(reply),
            "Dictionary" => ReadJson.Dictionary(reply),
            "Strings" => ReadJson.Strings(reply),
            "ListItem" => ReadJson.ListItem(reply),
            _ => ReadJson.Layout(reply),
        };
        // Turns the result into a label: null, an empty dictionary or collection, a ListItem with
        // neither id nor caption, or a Layout without pages; anything else gives "?", which no row
        // expects.
        Assert.Equal(result, parsed switch
        {
            null => "null",
            System.Collections.IDictionary d when d.Count == 0 => "{}",
            System.Collections.ICollection l when l.Count == 0 => "[]",
            ListItem i when i.id == null && i.caption == null => "item",
            Layout l when l.pages == null => "layout",
            _ => "?",
        });
        // The report: the reply, then "exeption:" with the message, as the action.
        for (int i = 0; i < 50 && !app.Calls.Any(c => c.Action.Contains("exeption:")); i++) await Task.Delay(20);
        // The loop above polls up to 50 times at 20 ms, about one second, because the report may
        // reach the fixture after the parser returns; an empty reply or "null" must not be
        // reported at all.
        Assert.Equal(reported, app.Calls.Any(c => c.Action.StartsWith(reply + "\r\nexeption:")));
    }

    [Fact]
    public void EveryNotificationHasItsOwnIdAndOpensWithItsOwnExtras()
    {
        Android.App.NotificationManager.Active.Clear();
        new TelroRelCmd().Alert("Termin", "a");
        new TelroRelCmd().Alert("Pinnwand", "b");
        // Both alerts stay in Active, in order, and each opens with its own "title" extra, so the
        // second did not replace the first.
        Assert.Equal(["Termin", "Pinnwand"], Android.App.NotificationManager.Active.Select(n => n.Notification.ContentIntent.Intent.Extras.GetString("title")));
    }
}
