/*
 * Checks how page elements described by the portal are rendered and acted on for a logged-in
 * member. The elements covered are list rows with swipe and search, grid rows and table cells,
 * server-composed form controls, carousel and media pages, map pins and badges. LoggedIn puts the
 * login script in front of each test's commands. Assertions read the output after a command and,
 * where a tap posts data, the portal's stored list.
 */
using System.Text.RegularExpressions;

namespace TelroRel.Tests;

public class JobsDisplayTests
{
    /// <summary>
    /// The params array is appended after Session.Login, so every test starts logged in.
    /// </summary>
    static string[] LoggedIn(params string[] commands) => Session.Login.Concat(commands).ToArray();

    [Fact]
    public void J13_ListRowsSwipeSearchAndTap()
    {
        using var session = new Session();
        string output = session.Run(LoggedIn("tap Termine", "tap Zusagen", "type \"Termine durchsuchen\" sommer", "tap Sommerfest"));
        Assert.Contains("• Juli 2025", Session.After(output, "tap Termine"));
        // The swipe reply (one row) replaces the row's details and colours its caption.
        Assert.Contains("• Training Turnen ‹#2E7D32› · Sie haben zugesagt (2 Zusagen)", Session.After(output, "tap Zusagen"));
        // The swipe's reply is also stored: the first event's participant list now contains the
        // member's login name.
        Assert.Contains("anna", session.Stored("termine")[0]["teilnehmer"].ToJsonString());
        string search = Session.After(output, "type");
        // Searching for 'sommer' leaves two matches and drops the training row from the results.
        Assert.Contains("2 Treffer", search);
        Assert.DoesNotContain("Training Turnen", search);
        Assert.Contains("== Termine › Sommerfest ==", Session.After(output, "tap Sommerfest"));
        Assert.Contains("Ort: Sportplatz am Stadtpark", Session.After(output, "tap Sommerfest"));
    }

    [Fact]
    public void J14_GridRowPostsItsLinkAndTableCellRunsItsAction()
    {
        using var session = new Session();
        string output = session.Run(LoggedIn("tap Beiträge", "tap \"Bezahlt melden\"", "answer OK", "back", "menu", "tap \"Der Verein\"", "tap Kontakt", "tap Anrufen"));
        string grid = Session.After(output, "tap \"Bezahlt melden\"");
        Assert.Contains("„Beitrag 2025“ wurde aktualisiert.", grid);
        Assert.Contains("[Gemeldet]", grid);
        // The grid row's post sets extra3 of the first fee row to the new status, matching the
        // label the row now shows.
        Assert.Equal("Gemeldet", session.Stored("beitraege")[0]["extra3"].ToString());
        Assert.Contains("— Geschäftsstelle —", Session.After(output, "tap Kontakt"));
        // The table cell's action opens the dialer through a VIEW intent with a tel: URI.
        Assert.Contains("Gerät: Aktivität: android.intent.action.VIEW tel:030 1234567", Session.After(output, "tap Anrufen"));
    }

    [Fact]
    public void J15_ServerComposedControlsPostWithTheirPrefix()
    {
        using var session = new Session();
        string output = session.Run(LoggedIn("tap Formulare", "tap Kursanmeldung", "choose #3 XL", "type Allergien Nüsse", "tap Shuttle", "tap Absenden", "answer Ja"));
        string form = Session.After(output, "tap Kursanmeldung");
        Assert.Contains("T-Shirt-Größe", form);
        Assert.Contains("[ ] Shuttle", form);
        Assert.Contains("[x] Essen", form);
        // The posted keys keep the server-given q and o prefixes. The shuttle box starts empty and
        // is ticked, while the meal box is already ticked and posts 1 without a tap.
        var posted = session.Stored("anmeldungen").Last()["extra"];
        Assert.Equal("XL", posted["q1_shirt"].ToString());
        Assert.Equal("Nüsse", posted["q2_allergien"].ToString());
        Assert.Equal("1", posted["o1_shuttle"].ToString());
        Assert.Equal("1", posted["o2_essen"].ToString());
    }

    [Fact]
    public void J16_CarouselGalleryAndMediaPage()
    {
        using var session = new Session();
        string output = session.Run(LoggedIn("wait 9", "tap Galerie", "tap Mannschaftsfoto", "back", "back",
            "tap Extras", "tap Medien", "wait 5"));
        // After nine seconds the carousel shows the news slide.
        Assert.Contains("▶ Neue Hallenzeiten", Session.After(output, "wait 9"));
        Assert.Contains("bilder/mannschaft.jpg>", Session.After(output, "tap Mannschaftsfoto"));
        Assert.Contains("Mannschaftsfoto – Saison 2025", Session.After(output, "tap Mannschaftsfoto"));
        // The zooming image is awaited before the rest of the page is built.
        string media = Session.After(output, "tap Medien");
        Assert.Contains("<Hintergrund " + session.Url + "bilder/hintergrund2.png>", media);
        Assert.Contains("<Video " + session.Url + "?bild=training.mp4>", media);
        Assert.Contains("▶ Mannschaftsfoto · Saison 2025", media);
        // The media page first shows hintergrund2, and after five more seconds the background is
        // hintergrund1.
        Assert.Contains("<Hintergrund " + session.Url + "bilder/hintergrund1.png>", Session.After(output, "wait 5"));
    }

    [Fact]
    public void J17_MapsDrawPinsWithTheirImages()
    {
        using var session = new Session();
        string output = session.Run(LoggedIn("tap Karte"));
        string map = Session.After(output, "tap Karte");
        // Each pin line shows its caption, address, coordinates and the pin image the layout
        // assigns. The member's own position uses its own image.
        Assert.Contains("◉ Sporthalle Musterstadt – Hallenweg 1 @52.52,13.405 [pin.png]", map);
        Assert.Contains("◉ Sportplatz am Stadtpark – Parkallee 12 @52.531,13.385 [pinrot.png]", map);
        Assert.Contains("◉ Mein Standort @52.52,13.405 [pinpink.png]", map);
    }

    [Fact]
    public void J18_BadgesOnTabsMenuAndIcon()
    {
        using var session = new Session();
        string output = session.Run(LoggedIn("tap Termine", "menu", "back", "tap Übersicht", "tap Extras", "tap \"App-Symbol: 3\""));
        string start = Session.After(output, "tap Anmelden");
        Assert.Contains("Tabs: ▶Übersicht · Nachrichten (1) · Termine (4) · Mehr", start);
        // The icon badge at login is read rather than fixed. Viewing Termine clears its (4), so
        // the badge must drop by four; a start value of 9 would become 5.
        int before = int.Parse(Regex.Match(start, @"Gerät: Symbol-Badge: (\d+)").Groups[1].Value);
        string seen = Session.After(output, "tap Termine");
        Assert.Contains("Tabs: Übersicht · Nachrichten (1) · ▶Termine · Mehr", seen);
        Assert.Contains("Gerät: Symbol-Badge: " + (before - 4), seen);
        // The side menu shows a badge of its own on the Übersicht entry.
        Assert.Contains("• Übersicht · (1)", Session.After(output, "menu"));
        // The 'App-Symbol: 3' button sets the icon badge directly to 3.
        Assert.Contains("Gerät: Symbol-Badge: 3", Session.After(output, "tap \"App-Symbol: 3\""));
    }
}
