/*
 * Drives a logged-in session through device-facing features and checks both the rendered output
 * and the files each run leaves behind. The features are location, store and external-app payment,
 * saved settings, the offline cache, status-bar colour, update offers and diagnostics. Each test
 * builds a fresh Session and sometimes edits its sample data first. It then runs one command
 * script, or two in a row on the same session, and inspects sections of the output, the portal's
 * state folder or the phone's data folder. State is the shared reader for portal state files.
 */
using System.Text.RegularExpressions;

namespace TelroRel.Tests;

public class JobsDeviceTests
{
    /// <summary>
    /// Opening the settings page takes these two commands. J33 appends the array twice, so the
    /// second visit is the one checked for prefilled values.
    /// </summary>
    static readonly string[] Settings = { "menu", "tap Einstellungen" };

    static string State(Session session, string file)
    {
        // Portal state lives under PortalData/state; the caller names the file, such as
        // geraete.json or protokoll.log.
        string path = Path.Combine(session.PortalData, "state", file);
        // A missing file yields an empty string, so a DoesNotContain check on a file that was
        // never written passes instead of throwing.
        return File.Exists(path) ? File.ReadAllText(path) : "";
    }

    [Fact]
    public void J31_PositionShownSentAndSortsPlacesOrHidesWhenLocationOff()
    {
        using var session = new Session();
        // The first map visit has location on. After 'geo off' and 121 seconds, the second visit
        // must show the unknown-distance notice. A later fix at 52.51/13.42, followed by another
        // 121 seconds, is expected to list the places sorted by distance.
        string output = session.Run(Session.Login.Concat(new[]
        {
            "tap Karte", "back", "geo off", "wait 121", "tap Karte", "geo 52.51 13.42", "wait 121",
        }).ToArray());
        // The first and second map visits are compared pairwise: each must show what the other
        // must not.
        string on = Session.Shown(output, "tap Karte", 1), off = Session.Shown(output, "tap Karte", 2);
        Assert.Contains("Mein Standort @52.52,13.405", on);
        Assert.DoesNotContain("Standort nicht freigegeben", on);
        Assert.Contains("Standort nicht freigegeben – Entfernungen unbekannt.", off);
        Assert.DoesNotContain("Mein Standort", off);
        Assert.Contains("Auswahl Sportstätten nach Entfernung: – ▾ Vereinsheim (0,1 km) | Sporthalle Musterstadt (1,5 km)", Session.Shown(output, "wait 121", 2));
        // The stored position is matched with either '.' or ',' as its decimal separator, so the
        // check does not depend on the culture that formatted it.
        Assert.Matches(@"""anna"": \{\s*""wert"": ""52[.,]51/13[.,]42/", State(session, "geraete.json"));
    }

    [Fact]
    public void J32_StorePurchaseStaysUnpaidAndSumUpIsLaunched()
    {
        using var session = new Session();
        session.Url = session.Url.Replace("member-association", "chiro");    // the tenant whose app takes the payment app's return
        string output = session.Run(Session.Login.Concat(new[]
        {
            "tap Beiträge", "tap Beitrag im App-Store bezahlen", "answer OK", "tap Beitrag mit SumUp bezahlen",
            "sleep", "intent chirosumup://result?smp-status=success&smp-tx-code=T1",
        }).ToArray());
        // The intent command plays the payment app's return, and its query string must be echoed
        // back unchanged.
        Assert.Contains("Rückmeldung von SumUp: smp-status=success&smp-tx-code=T1", Session.After(output, "intent "));
        Assert.Contains("Produkt nicht gefunden: beitrag2025", Session.Shown(output, "tap Beitrag im App-Store bezahlen"));
        // The failed store purchase must leave no purchase entry in the device registry.
        Assert.DoesNotContain("kauf", State(session, "geraete.json"));
        // The launch intent carries the amount, currency, title and transaction id, plus the
        // callback scheme of the tenant chosen above. The same URL is also written to the log.
        Assert.Contains("Gerät: Aktivität: android.intent.action.VIEW sumupmerchant://pay/1.0?affiliate-key=&app-id=de.telrorel.app"
            + "&total=120.00&currency=EUR&title=Mitgliedsbeitrag 2025&foreign-tx-id=b2025&callback=chirosumup://result",
            Session.Shown(output, "tap Beitrag mit SumUp bezahlen"));
        Assert.Contains("info:sumupmerchant://pay/1.0?affiliate-key=&app-id=de.telrorel.app&total=120.00", State(session, "protokoll.log"));
    }

    [Fact]
    public void J33_SavedSettingsChooseStartPageAndArePrefilled()
    {
        using var session = new Session();
        string output = session.Run(Session.Login.Concat(Settings).Concat(new[]
        {
            "choose Schriftgröße Groß", "choose Startseite Termine", "tap Speichern",
        }).Concat(Settings).ToArray());
        // Saving with the start page set to Termine leads straight to that page.
        Assert.Contains("== Termine ==", Session.Shown(output, "tap Speichern"));
        // The phone's config.txt keeps the short stored values, such as g for the large font. The
        // reopened page lists these same values under 'Gespeichert'.
        string config = File.ReadAllText(Path.Combine(session.PhoneData, "config.txt"));
        Assert.Contains("FontSize=g", config);
        Assert.Contains("StartPageXX=refreshtermine", config);
        string again = Session.Shown(output, "tap Einstellungen", 2);
        Assert.Contains("[Auswahl Schriftgröße: Groß ▾", again);
        Assert.Contains("[Auswahl Startseite: Termine ▾", again);
        Assert.Contains("Gespeichert: / FontSize: g / StartPageXX: refreshtermine", again);
    }

    [Fact]
    public void J34_OfflineShowsCachedPagesResyncReloadsChatAndClearingEmptiesCache()
    {
        using var session = new Session();
        string first = session.Run(Session.Login.Concat(new[]
        {
            "tap Diagnose", "back", "offline", "tap Diagnose", "back", "online", "tap Nachrichten", "tap Vereinschat",
        }).ToArray());
        // This is the second diagnostics visit, made after 'offline'. It must come from stored
        // data and still know the logged-in member.
        string offline = Session.Shown(first, "tap Diagnose", 2);
        Assert.Contains("Verbindung: offline (gespeicherte Daten)", offline);
        Assert.Contains("Angemeldet als Anna Berger", offline);

        // Meanwhile Ben's message is corrected on the portal (no new message, so deltasync brings nothing).
        session.Edit(Path.Combine("chats", "1.json"), "Ich bin dabei.", "Ich bin auch dabei.");
        // The second run continues the same session and ends with the cache cleared while offline.
        // The diagnostics page then has nothing to show, and its cached file in the phone's data
        // must be gone.
        string output = session.Run("finger ok", "tap Nachrichten", "tap Vereinschat", "back", "tap Übersicht",
            "tap Diagnose", "tap Vereinschat neu synchronisieren", "back", "tap Nachrichten", "tap Vereinschat",
            "menu", "tap Einstellungen", "tap Zwischenspeicher löschen", "answer Ja", "offline", "tap Mehr", "tap Diagnose");
        // The first chat visit of this run still shows the old text. The second comes after the
        // resync on the diagnostics page.
        Assert.Contains("07:45 - Ben Keller / Ich bin dabei.", Session.Shown(output, "tap Vereinschat", 1));
        Assert.Contains("07:45 - Ben Keller / Ich bin auch dabei.", Session.Shown(output, "tap Vereinschat", 2));
        Assert.Contains("Die Daten konnten nicht geladen werden.", Session.Shown(output, "tap Diagnose", 2));
        Assert.False(File.Exists(Path.Combine(session.PhoneData, "diagnose")));
    }

    [Fact]
    public void J35_StatusBarTakesTheLayoutsTitleColour()
    {
        using var session = new Session();
        // The layout's titleback colour is swapped before login, so a match proves that the status
        // bar follows the edited layout value.
        session.Edit("layout.json", @"{ ""key"": ""titleback"", ""val"": ""#1E5AA8"" }", @"{ ""key"": ""titleback"", ""val"": ""#2E7D32"" }");
        string output = session.Run(Session.Login);
        Assert.Contains("Gerät: Statusleiste: #2E7D32", Session.Shown(output, "tap Anmelden"));
    }

    [Fact]
    public void J36_UpdateOfferedAtStartAndOnCheckThenStoreOpened()
    {
        using var session = new Session();
        // Raising checkversion from 44 to 45 makes the installed build 44 the older one, and the
        // offer then appears at start. It is declined with 'answer Nein' and accepted later from
        // the settings page.
        session.Edit("layout.json", @"""checkversion"", ""val"": ""44""", @"""checkversion"", ""val"": ""45""");
        string output = session.Run(new[] { "answer Nein" }.Concat(Settings).Concat(new[]
        {
            "tap Nach Updates suchen", "answer Ja", "tap Im App-Store öffnen",
        }).ToArray());
        // The start dialog is looked for in the text before the first "\n> " separator, that is,
        // ahead of any command's section.
        Assert.Contains("[Dialog] Neue Version verfügbar", output.Split("\n> ")[0]);
        Assert.Contains("Es ist die neue App-Version 1.4.2 verfügbar. Installiert ist die Version 1.0.44.", Session.Shown(output, "tap Nach Updates suchen"));
        Assert.Contains("Gerät: App-Store geöffnet", Session.Shown(output, "answer Ja"));
        Assert.Contains("Gerät: App-Store geöffnet", Session.Shown(output, "tap Im App-Store öffnen"));
    }

    [Fact]
    public void J37_DiagnosticsShowStatusInfoSetPropertyAndErrorsAreReported()
    {
        using var session = new Session();
        File.Delete(Path.Combine(session.PortalData, "files", "pokal.png"));    // a news picture gone from the portal
        string output = session.Run(Session.Login.Concat(new[] { "tap Diagnose", "tap Navigation in der Seite" }).ToArray());
        string diagnose = Session.Shown(output, "tap Diagnose");
        // The version, a 64-hex-digit push token and a numeric app id are matched by pattern
        // rather than by fixed text.
        Assert.Matches(@"App: 1\.0\.44/44 \(online\)", diagnose);
        Assert.Matches(@"Push-Token: [0-9a-f]{64} App-ID: \d+", diagnose);
        string inPlace = Session.Shown(output, "tap Navigation in der Seite");
        Assert.Contains("Hallo Anna Berger!", inPlace);
        Assert.Contains("<sf_return.png>", inPlace);
        // The deleted news picture must surface as a logged 404 that includes its stack trace.
        Assert.Matches(@"anna exeption:The remote server returned an error: \(404\) Not Found\.\s+at System\.Net", State(session, "protokoll.log"));
    }
}
