/*
 * Exercises messaging and hand-offs to the device. This covers chat delta sync, sending, deleting
 * and forwarding, push notifications and their taps, and listing and cancelling notifications. It
 * also covers dialling, mail, external apps, calendar and contact inserts, the clipboard, sharing
 * and opening files. ReadChat and WriteChat let a test change a conversation between runs, or read
 * what the app sent, through the portal's state copy. Most checks match lines prefixed 'Gerät:' in
 * the output after a command.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace TelroRel.Tests;

public class JobsMessagingTests
{
    /// <summary>
    /// Opens the club chat. Both J25 tests use it, and the delta-sync test uses it a second time
    /// after the portal copy has been changed.
    /// </summary>
    static readonly string[] Chat = { "tap Nachrichten", "tap Vereinschat" };

    // A conversation as the portal holds it now (its state wins over the sample data).
    static JsonObject ReadChat(Session session, string id)
    {
        string state = Path.Combine(session.PortalData, "state", "chats", id + ".json");
        // Falls back to the sample copy while the state folder has none yet; if neither exists,
        // ReadAllText throws.
        string file = File.Exists(state) ? state : Path.Combine(session.PortalData, "chats", id + ".json");
        // Comments in the JSON are skipped when parsing.
        return JsonNode.Parse(File.ReadAllText(file), null, new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip })!.AsObject();
    }

    static void WriteChat(Session session, string id, JsonObject chat)
    {
        string state = Path.Combine(session.PortalData, "state", "chats", id + ".json");
        // The state chats folder may not exist before the first write.
        Directory.CreateDirectory(Path.GetDirectoryName(state));
        // The whole conversation is overwritten, and ReadChat reads this copy from now on.
        File.WriteAllText(state, chat.ToJsonString());
    }

    [Fact]
    public void J25_ChatDeltaSyncBringsNewAndDropsDeletedInBareChat()
    {
        using var session = new Session();
        string first = Session.After(session.Run(Session.Login.Concat(Chat).ToArray()), "tap Vereinschat");
        // The first open offers to load four older messages and marks the unseen message as NEU.
        Assert.Contains("ältere laden (4)", first);
        Assert.Contains("07:45 - Ben Keller - NEU / Ich bin dabei.", first);

        // Meanwhile Ben writes a new message and an old one is deleted on the portal.
        var chat = ReadChat(session, "1");
        var messages = chat["nachrichten"].AsArray();
        // Message 2 is flagged as deleted rather than removed, and message 6 is appended with a
        // later time.
        messages.First(m => (int)m["id"] == 2)["geloescht"] = true;
        messages.Add(new JsonObject { ["id"] = 6, ["von"] = "ben", ["zeit"] = "2025-06-05T12:00:00", ["text"] = "Treffpunkt 17 Uhr am Vereinsheim." });
        WriteChat(session, "1", chat);

        // The second run starts with 'finger ok' instead of the login script and ends on the full
        // history.
        string output = session.Run(new[] { "finger ok" }.Concat(Chat).Append("tap Ganzer Verlauf").ToArray());
        string full = Session.After(output, "tap Ganzer Verlauf");
        Assert.Contains("Nachrichten › Vereinschat › Verlauf", full);
        Assert.Contains("Willkommen im Vereinschat des TSV Musterstadt!", full);
        Assert.Contains("12:00 - Ben Keller / Treffpunkt 17 Uhr am Vereinsheim.", full);
        // The deleted message's text must be gone, and the full history shows no load-more entry.
        Assert.DoesNotContain("Hallo Ben, das Training", full);
        Assert.DoesNotContain("ältere laden", full);
    }

    [Fact]
    public void J25_ChatSendQuickSendDeleteAndForward()
    {
        using var session = new Session();
        string output = session.Run(Session.Login.Concat(Chat).Concat(new[]
        {
            "tap Schreiben", "type Nachricht Bis Donnerstag!", "tap Senden",
            "tap Schreiben", "type Nachricht Schnell gesagt", "tap Schnell senden",
            "tap pokal.png", "answer Bild löschen",
            "tap mannschaft.jpg", "answer Nachricht mit diesem Bild weiterleiten", "choose An Vorstand", "tap Weiterleiten",
        }).ToArray());
        string sent = Session.After(output, "tap Schnell senden");
        // Both messages sent this way must show under a hh:mm time stamp by the output after the
        // quick send.
        Assert.Matches(@"\d\d:\d\d / Bis Donnerstag!", sent);
        Assert.Matches(@"\d\d:\d\d / Schnell gesagt", sent);
        // Deleting an image from a message removes it from the view.
        Assert.DoesNotContain("pokal.png", Session.After(output, "answer Bild löschen"));
        // Choosing to forward prefills the text with a quoted header and the original line, each
        // prefixed with '> '.
        Assert.Contains("[Text Nachricht: > Ben Keller schrieb am 04.06.2025 07:45: / > Ich bin dabei.", Session.After(output, "answer Nachricht mit diesem Bild"));
        Assert.Contains("Die Nachricht wurde an „Vorstand“ weitergeleitet.", Session.After(output, "tap Weiterleiten"));

        var club = ReadChat(session, "1")["nachrichten"].AsArray();
        Assert.Contains(club, m => (string)m["von"] == "anna" && (string)m["text"] == "Bis Donnerstag!");
        Assert.Contains(club, m => (string)m["von"] == "anna" && (string)m["text"] == "Schnell gesagt");
        // After pokal.png is deleted, message 5 keeps its remaining attachments in their order.
        Assert.Equal(new[] { "mannschaft.jpg", "training.mp4" }, club.First(m => (int)m["id"] == 5)["anhaenge"].AsArray().Select(a => (string)a));
        var forwarded = ReadChat(session, "2")["nachrichten"].AsArray().Last();
        // The forward lands as the last message of conversation 2, with the quoted text and the
        // image attached.
        Assert.StartsWith("> Ben Keller schrieb am 04.06.2025 07:45:\n> Ich bin dabei.", (string)forwarded["text"]);
        Assert.EndsWith("mannschaft.jpg", (string)forwarded["anhaenge"][0]);
    }

    [Fact]
    public void J26_PushShowsNotificationAndItsTapOpensTheChat()
    {
        using var session = new Session();
        string output = session.Run(Session.Login.Concat(new[]
        {
            "push title=Vereinschat body=\"Ben Keller: Neue Nachricht\" badge=3 command=gruppenchat id=1 caption=Vereinschat",
            "notification 1", "push Termine \"Neuer Termin am Freitag\"",
            "sleep", "push Verein \"Neuer Beitrag\" command=pinnwand badge=4", "notification 2",
        }).ToArray());
        // A push given as key=value pairs sets the title, body, badge and tap target. Its numbered
        // list entry and the icon badge show at once.
        string push = Session.After(output, "push title=");
        Assert.Contains("1) Vereinschat – Ben Keller: Neue Nachricht", push);
        Assert.Contains("Gerät: Symbol-Badge: 3", push);
        string opened = Session.Shown(output, "notification 1");
        Assert.Contains("Gerät: Benachrichtigung angetippt: Vereinschat", opened);
        Assert.Contains("== Vereinschat ==", opened);
        Assert.Contains("Ich bin dabei. Bilder vom Turnier", opened);
        Assert.DoesNotContain("Benachrichtigungen:", opened);
        // The device registry in the portal state now holds a push entry.
        Assert.Contains("\"push\"", File.ReadAllText(Path.Combine(session.PortalData, "state", "geraete.json")));
        // The short form takes the title and body as plain arguments.
        Assert.Contains("1) Termine – Neuer Termin am Freitag", Session.Shown(output, "push Termine \"Neuer Termin am Freitag\""));
        // This push comes after 'sleep' and shows as a system notification with an FCM id. Tapping
        // it opens Pinnwand and applies badge 4.
        Assert.Contains("Gerät: Benachrichtigung FCM-Notification:1#0: Verein – Neuer Beitrag", Session.Shown(output, "push Verein \"Neuer Beitrag\" command=pinnwand badge=4"));
        Assert.Contains("== Pinnwand ==", Session.After(output, "notification 2"));
        Assert.Contains("Gerät: Symbol-Badge: 4", Session.After(output, "notification 2"));     // NotificationTapped
    }

    [Fact]
    public void J27_NotificationsAreListedAndCancelled()
    {
        using var session = new Session();
        string output = session.Run(Session.Login.Concat(new[]
        {
            "push title=Vereinschat body=\"Ben: Hallo\" tag=chat1 id=7", "push title=Termine body=\"Neuer Termin\" id=8",
            "tap Nachrichten", "tap Vereinschat",
            "push title=Vereinschat body=\"Ben: Noch was\" tag=chat1 id=9",
            "tap Übersicht", "tap Extras", "tap Erinnerung anlegen", "tap Chat-Benachrichtigungen entfernen",
            "tap Benachrichtigungen anzeigen", "answer OK", "tap Alle Benachrichtigungen entfernen",
        }).ToArray());
        // Opening the chat removes its pending notification tagged chat1, id 7.
        Assert.Contains("Gerät: Benachrichtigung entfernt chat1#7: Vereinschat", Session.After(output, "tap Vereinschat"));
        // The reminder is a notification with id 1001.
        Assert.Contains("Gerät: Benachrichtigung #1001: Training – Heute 18 Uhr Training in der großen Halle", Session.After(output, "tap Erinnerung anlegen"));
        // A chat1 push that arrives later (id 9) stays until the dedicated button removes it.
        Assert.Contains("Gerät: Benachrichtigung entfernt chat1#9: Vereinschat", Session.After(output, "tap Chat-Benachrichtigungen"));
        // The listing shows the extras of what remains: the Termine push and the reminder, and no
        // chat1 entry.
        string list = Session.After(output, "tap Benachrichtigungen anzeigen");
        Assert.Contains("android.text = Neuer Termin", list);
        Assert.Contains("android.title = Training", list);
        Assert.DoesNotContain("chat1", list);
        // Removing all of them reports the count, two here.
        Assert.Contains("Gerät: Alle Benachrichtigungen entfernt (2)", Session.After(output, "tap Alle Benachrichtigungen"));
    }

    [Fact]
    public void J28_DialMailAndExternalApps()
    {
        using var session = new Session();
        string output = session.Run(Session.Login.Concat(new[]
        {
            "tap Mehr", "tap Mitglieder", "tap Anna Berger", "tap Anrufen", "tap Mobil anrufen", "tap E-Mail schreiben",
            "tap Übersicht", "tap Extras", "tap Ausweis im Browser",
            "menu", "tap Der Verein", "tap 030 1234567", "tap info@tsv-musterstadt.example",
        }).ToArray());
        // Call buttons use DIAL with the number as given, spaces included.
        Assert.Contains("Gerät: Aktivität: android.intent.action.DIAL tel:030 1234567", Session.After(output, "tap Anrufen"));
        Assert.Contains("Gerät: Aktivität: android.intent.action.DIAL tel:0170 1112233", Session.After(output, "tap Mobil anrufen"));
        Assert.Contains("Gerät: Aktivität: android.intent.action.VIEW mailto:anna.berger@tsv-musterstadt.example", Session.After(output, "tap E-Mail schreiben"));
        // The browser link carries the app token and asks for the ausweis HTML page. Port and
        // token vary, so they are matched by pattern.
        Assert.Matches(@"Gerät: Aktivität: android\.intent\.action\.VIEW http://127\.0\.0\.1:\d+/member-association/\?app&token=[0-9a-f]+&.*&action=html&name=ausweis", Session.After(output, "tap Ausweis im Browser"));
        // The phone text on the club page reports a dial with the spaces removed.
        Assert.Contains("Gerät: Telefon wählt 0301234567", Session.After(output, "tap 030 1234567"));
        Assert.Contains("Gerät: E-Mail an info@tsv-musterstadt.example", Session.After(output, "tap info@"));
    }

    [Fact]
    public void J29_EventToCalendarAndMemberToContacts()
    {
        using var session = new Session();
        string output = session.Run(Session.Login.Concat(new[]
        {
            "tap Extras", "tap Sommerfest in den Kalender", "tap Mehr", "tap Mitglieder", "tap Ben Keller", "tap Als Kontakt speichern",
        }).ToArray());
        string calendar = Session.After(output, "tap Sommerfest in den Kalender");
        // The calendar insert lists its extras as key=value pairs. The begin and end times are
        // Unix milliseconds and are checked separately.
        Assert.Contains("android.intent.action.INSERT content://com.android.calendar/events {calendar_id=2, title=Sommerfest, description=Grillen, Musik und Kinderturnier,", calendar);
        Assert.Contains("eventLocation=Sportplatz am Stadtpark}", calendar);
        var berlin = TimeZoneInfo.FindSystemTimeZoneById("Europe/Berlin");
        // At finds key=digits in the output, reads them as Unix milliseconds and converts them to
        // Berlin time. The expected 15:00 and 23:00 therefore hold whatever the machine's time
        // zone.
        DateTime At(string key) => TimeZoneInfo.ConvertTime(DateTimeOffset.FromUnixTimeMilliseconds(long.Parse(Regex.Match(calendar, key + @"=(\d+)").Groups[1].Value)), berlin).DateTime;
        Assert.Equal("21.06.2025 15:00", At("beginTime").ToString("dd.MM.yyyy HH:mm", CultureInfo.InvariantCulture));
        Assert.Equal("21.06.2025 23:00", At("endTime").ToString("dd.MM.yyyy HH:mm", CultureInfo.InvariantCulture));
        string contact = Session.After(output, "tap Als Kontakt speichern");
        // The missing second phone number and second email are sent as empty values.
        Assert.Contains("android.intent.action.INSERT vnd.android.cursor.dir/contact {company=TSV Musterstadt 1908 e.V., name=Ben Keller, phone=030 2345678, secondary_phone=, email=ben.keller@tsv-musterstadt.example, secondary_email=}", contact);
        // After the contact insert, the member list page is shown again with a back arrow.
        Assert.Contains("← == Mehr › Mitglieder ==", contact);
    }

    [Fact]
    public void J30_ShareClipboardAndFiles()
    {
        using var session = new Session();
        session.Edit("lists/dokumente.json", "file=satzung.pdf&", "file=fehlt.pdf&");   // a row whose file the portal no longer has
        string output = session.Run(Session.Login.Concat(new[]
        {
            "tap Extras", "tap Bankverbindung kopieren", "tap Einladung teilen", "back",
            "tap Dokumente", "tap Satzung teilen", "tap Satzung öffnen", "tap Beitragsordnung in die Wallet", "tap Website teilen", "tap Hallenplan",
            "tap Satzung",
        }).ToArray());
        // The row pointed at the missing file must report a failed download and save nothing under
        // Dateien.
        Assert.Contains("Download nicht möglich", Session.Shown(output, "tap Satzung"));
        Assert.False(File.Exists(Path.Combine(session.PhoneData, "Dateien", "fehlt.pdf")));
        Assert.Contains("Gerät: In die Zwischenablage kopiert: IBAN DE00 1234 5678 0000 0000 00", Session.After(output, "tap Bankverbindung"));
        Assert.Contains("Gerät: Teilen \"Einladung\": Komm doch mal zum Training vorbei! TSV Musterstadt 1908 e.V.", Session.After(output, "tap Einladung teilen"));
        // Sharing the website sends its link as text; the port is matched by pattern.
        Assert.Matches(@"Gerät: Teilen ""Website"": http://127\.0\.0\.1:\d+/member-association/\?app&action=html&name=verein", Session.After(output, "tap Website teilen"));

        string files = Path.Combine(session.PortalData, "files");
        // Same reads the path printed after the given device message and checks that it is the
        // expected place under PhoneData. It then checks that its bytes equal the portal file of
        // the same name.
        void Same(string command, string news, string file)
        {
            string path = Regex.Match(Session.After(output, command), "Gerät: " + Regex.Escape(news) + @" (\S+)").Groups[1].Value;
            Assert.Equal(Path.Combine(session.PhoneData, file), path);
            Assert.Equal(File.ReadAllBytes(Path.Combine(files, Path.GetFileName(file))), File.ReadAllBytes(path));
        }
        // Shared files and some opened ones land in Dateien, others in cache, so each call names
        // the expected folder.
        Same("tap Satzung teilen", "Teilen \"Satzung\": Datei", Path.Combine("Dateien", "satzung.pdf"));
        Same("tap Satzung öffnen", "Datei geöffnet:", Path.Combine("cache", "satzung.pdf"));
        Same("tap Beitragsordnung", "Datei geöffnet:", Path.Combine("cache", "beitragsordnung.txt"));
        Same("tap Hallenplan", "Datei geöffnet:", Path.Combine("Dateien", "hallenplan.png"));
    }
}
