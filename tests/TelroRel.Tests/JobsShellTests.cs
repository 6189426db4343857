/*
 * Drives the app end to end through scripted text sessions: each test starts a fresh Session,
 * feeds it commands such as menu, tap, back, answer, finger or geo, and checks the transcript that
 * Run returns. Session.Login is put in front of the commands wherever a test needs to be signed
 * in. Session.Shown cuts out the screen printed in reply to one command, so each assertion looks
 * at a single step. Some tests also read the files the session keeps under PortalData and
 * PhoneData, or call Run again on the same Session so that state carries over from one Run to the
 * next.
 */
namespace TelroRel.Tests;

public class JobsShellTests
{
    [Fact]
    public void J4_SideMenuFollowsLoginAndOpensPageWithSelection()
    {
        using var session = new Session();
        // The menu is opened once before logging in and once after, so one transcript holds both
        // versions of the side menu; 'back' closes the first one.
        string output = session.Run(new[] { "menu", "back" }.Concat(Session.Login).Concat(new[] { "menu", "tap Sommerfest" }).ToArray());
        // Everything before the '> back' echo is the logged-out part; if that echo were absent,
        // IndexOf would give -1 and the range would throw, failing the test.
        string loggedOut = output[..output.IndexOf("> back")], menu = Session.Shown(output, "menu");
        Assert.Contains("• Anmelden", loggedOut);
        Assert.DoesNotContain("• Abmelden", loggedOut);
        Assert.Contains("• Abmelden", menu);
        Assert.Contains("• Termine · (4)", menu);
        string page = Session.Shown(output, "tap Sommerfest");
        Assert.Contains("== Sommerfest 2025 ==", page);
        Assert.Contains("Am 21. Juni feiern wir auf dem Sportplatz", page);
        Assert.DoesNotContain("] offen", page);
    }

    [Fact]
    public void J5_ExitEndsTheApp()
    {
        using var session = new Session();
        string output = session.Run(Session.Login.Concat(new[] { "menu", "tap Beenden", "screen" }).ToArray());
        Assert.Contains("Gerät: App beendet", Session.Shown(output, "tap Beenden"));
        // Once the app has ended, later commands are no longer echoed, so '> screen' must be
        // missing from the transcript.
        Assert.DoesNotContain("> screen", output);
    }

    [Fact]
    public void J6_AccountsPageHasOneTabPerAccountWithoutModuleE()
    {
        using var session = new Session();
        string output = session.Run(Session.Login.Concat(new[] { "menu", "tap Konten", "tap Förderverein" }).ToArray());
        string first = Session.Shown(output, "tap Konten");
        // Carriage returns are stripped so the trailing newline matches on any line ending; ▶
        // marks the selected tab, and each tab's count follows its caption.
        Assert.Contains("Tabs: ▶TSV Musterstadt (2) · Förderverein (1)\n", first.Replace("\r", ""));
        // The first account's tab is selected on opening, so its movements show until the second
        // tab is tapped.
        Assert.Contains("Kontobewegungen (Konto 1)", first);
        Assert.Contains("Hallenmiete", first);
        string second = Session.Shown(output, "tap Förderverein");
        Assert.Contains("Kontobewegungen (Konto 2)", second);
        Assert.Contains("Spende Sommerfest", second);
    }

    [Fact]
    public void J7_LogoutAndExpiredSessionLeadToLogin()
    {
        using var session = new Session();
        // The portal's stored session tokens; overwriting this file further down makes the portal
        // lose the session.
        string tokens = Path.Combine(session.PortalData, "state", "tokens.json");
        string output = session.Run(Session.Login.Concat(new[] { "menu", "tap Abmelden", "menu" }).ToArray());
        Assert.Contains("Hallo Anna Berger!", Session.Shown(output, "tap Anmelden"));
        string loggedOut = Session.Shown(output, "tap Abmelden");
        Assert.Contains("== Anmelden ==", loggedOut);
        Assert.DoesNotContain("[Dialog]", loggedOut);
        // Logging out must clear the session on both sides: the portal's token file no longer
        // names the user, and the phone's token file is left empty.
        Assert.DoesNotContain("benutzer", File.ReadAllText(tokens));
        Assert.Equal("", File.ReadAllText(Path.Combine(session.PhoneData, "token.txt")));
        Assert.DoesNotContain("• Abmelden", Session.Shown(output, "menu"));

        // The same Session is reused, so this second login carries on from where the first Run
        // stopped.
        session.Run(Session.Login);
        File.WriteAllText(tokens, "{}");    // the portal forgets the session
        // With the token no longer known to the portal, the next step must show the expiry notice,
        // return to the login page and empty the phone's token again.
        output = session.Run("answer OK");
        Assert.Contains("Ihre Anmeldung ist abgelaufen. Bitte melden Sie sich neu an.", output);
        Assert.Contains("== Anmelden ==", Session.Shown(output, "answer OK"));
        Assert.Equal("", File.ReadAllText(Path.Combine(session.PhoneData, "token.txt")));
    }

    [Fact]
    public void J8_FingerprintGuardsTheSessionAndFailureLogsOut()
    {
        using var session = new Session();
        session.Run(Session.Login);
        // The fingerprint is asked for at start, asked again after sleep and resume, and a failed
        // answer ends the session.
        string output = session.Run("tap Termine", "finger ok", "sleep", "resume", "finger fail");
        // The prompt appears before the first tap, so only the part before the '> tap Termine'
        // echo is searched.
        Assert.Contains("[Fingerabdruck: Login: Bitte bestätigen Sie Ihre Identität]", output[..output.IndexOf("> tap Termine")]);
        // While the fingerprint is still pending, a tap is refused with a notice instead of
        // opening the page.
        Assert.Contains("Fingerabdruck erwartet", Session.Shown(output, "tap Termine"));
        Assert.Contains("Hallo Anna Berger!", Session.Shown(output, "finger ok"));
        Assert.Contains("[Fingerabdruck:", Session.Shown(output, "resume"));
        Assert.Contains("== Anmelden ==", Session.Shown(output, "finger fail"));
        Assert.Equal("", File.ReadAllText(Path.Combine(session.PhoneData, "token.txt")));
    }

    [Fact]
    public void J9_PageWebserviceFillsItsFieldsAndGetsThePositionFirst()
    {
        using var session = new Session();
        // Location is switched off and a new position is set only just before the map page opens,
        // so the distance shown proves the page fetched that position before filling its fields.
        string output = session.Run(Session.Login.Concat(new[]
        {
            "tap Diagnose", "back", "geo off", "wait 125", "geo 52.5 13.4", "tap Karte",
        }).ToArray());
        string diagnose = Session.Shown(output, "tap Diagnose");
        Assert.Contains("== Übersicht › Diagnose ==", diagnose);
        Assert.Contains("Beim Portal: Version 44, System And, Sprache de, App-ID 1", diagnose);
        Assert.Contains(", Push registriert, 3 Konten, Mitglied, Vorstand", diagnose);
        Assert.Contains("Nächster Ort: Vereinsheim (1,8 km)", Session.Shown(output, "tap Karte"));
    }

    [Fact]
    public void J10_StartTabsShowBadgesAndAPageOpenedAgainSwitchesTab()
    {
        using var session = new Session();
        // Tapping from the Mehr tab a page that is also a start tab switches to that tab; '#2'
        // picks the second 'Termine' on screen, since the tab bar shows one as well.
        string output = session.Run(Session.Login.Concat(new[] { "tap Mehr", "tap Termine#2", "menu", "tap Der Verein", "tap Kontakt" }).ToArray());
        Assert.Contains("Tabs: ▶Übersicht · Nachrichten (1) · Termine (4) · Mehr", Session.Shown(output, "tap Anmelden"));
        string jumped = Session.Shown(output, "tap Termine#2");
        Assert.Contains("· ▶Termine", jumped);
        Assert.Contains("== Termine ==", jumped);
        Assert.Contains("Mitgliederversammlung", jumped);
        // A page opened from the side menu brings its own tab bar.
        Assert.Contains("Tabs: ▶Über uns · Vorstand · Kontakt", Session.Shown(output, "tap Der Verein"));
        Assert.Contains("E-Mail · info@tsv-musterstadt.example", Session.Shown(output, "tap Kontakt"));
    }

    [Fact]
    public void J11_PushedPagesCloseAndReloadInPlacePagesGoBack()
    {
        using var session = new Session();
        string output = session.Run(Session.Login.Concat(new[]
        {
            "tap Termine", "tap Sommerfest", "tap Zusagen", "answer OK",
            "tap Übersicht", "tap Diagnose", "tap Navigation in der Seite", "tap Pinnwand", "tap sf_return",
            "menu", "tap Mitgliedsausweis",
        }).ToArray());
        // Each list row offers a swipe action; it reads Zusagen before the answer and Absagen
        // after it, which shows that the list was reloaded when the pushed page closed.
        Assert.Matches(@"• Sommerfest · .*\[swipe: Zusagen", Session.Shown(output, "tap Termine"));
        Assert.Contains("← == Termine › Sommerfest ==", Session.Shown(output, "tap Sommerfest"));
        string back = Session.Shown(output, "answer OK");
        Assert.Contains("== Termine ==", back);
        Assert.Matches(@"• Sommerfest · Grillen, Musik und Kinderturnier · \[swipe: Absagen", back);
        string inPlace = Session.Shown(output, "tap Pinnwand");
        Assert.Contains("← == Übersicht › Pinnwand ==", inPlace);
        Assert.Contains("<sf_return.png>", inPlace);
        string returned = Session.Shown(output, "tap sf_return");
        // The return image on an in-place page goes back to the page it replaced, and the ←
        // breadcrumb stays.
        Assert.Contains("← == Übersicht › Übersicht ==", returned);
        Assert.Contains("Hallo Anna Berger!", returned);
        string card = Session.Shown(output, "tap Mitgliedsausweis");
        Assert.Contains("Mitgliedsnummer M-1001", card);
        // The membership card page has no title line at all.
        Assert.DoesNotContain("==", card);
    }

    [Fact]
    public void J12_WebPagesShowTheirContentAndHandLinksOutside()
    {
        using var session = new Session();
        string output = session.Run(Session.Login.Concat(new[]
        {
            "tap Extras", "tap Gruß in dieser Seite", "back", "tap Extras", "tap Vereinsseite (neue Seite)",
            "tap unserer Website", "tap info@tsv-musterstadt.example", "tap 030 1234567", "menu", "tap Website",
        }).ToArray());
        // Content opened 'in dieser Seite' renders as html inside the current page, with the
        // placeholders filled.
        Assert.Contains("<Web html: TSV Musterstadt 1908 e.V. Hallo Anna Berger, schön dass Sie da sind.>", Session.Shown(output, "tap Gruß in dieser Seite"));
        string page = Session.Shown(output, "tap Vereinsseite (neue Seite)");
        Assert.Contains("== Übersicht › Extras › Vereinsseite (neue Seite) ==", page);
        Assert.Contains("Seit 1908 Sport für alle", page);
        // Links inside web content leave the app: web, mail and phone links go to the device's
        // browser, mail program and dialer, and the phone number loses its spaces.
        Assert.Contains("Gerät: Browser öffnet https://tsv-musterstadt.example/", Session.Shown(output, "tap unserer Website"));
        Assert.Contains("Gerät: E-Mail an info@tsv-musterstadt.example", Session.Shown(output, "tap info@tsv-musterstadt.example"));
        Assert.Contains("Gerät: Telefon wählt 0301234567", Session.Shown(output, "tap 030 1234567"));
        string site = Session.Shown(output, "tap Website");
        Assert.Contains("== Website ==", site);
        Assert.Contains("Seit 1908 Sport für alle", site);
    }
}
