/*
 * Covers form input end to end: a form with every input type, and photos from the camera, picker,
 * crop editor and snapshot. It also covers multi-image attachments, single file and video uploads,
 * card scanning and a countdown check-in. Each test runs a command script in a fresh Session, then
 * reads the portal's stored lists and its state/files folder. It compares posted fields, file
 * names, image sizes and bytes. Picture uses SkiaSharp to build oversize test photos next to the
 * session's portal data, and the photo and file commands hand them to the app by path.
 */
using SkiaSharp;

namespace TelroRel.Tests;

public class JobsFormTests
{
    [Fact]
    public void J19_FormWithEveryInputTypeIsPostedAndStored()
    {
        using var session = new Session();
        string output = session.Run(Session.Login.Concat(new[]
        {
            "tap Formulare", "tap Kursanmeldung",
            "type Webseite https://anna.example", "choose Kurs Rückenfit", "choose Niveau Fortgeschrittene",
            "tap Nachmittag", "date Wunschtermin 24.12.2026", "type Personen 2", "tap Stern5",
            "type Bemerkung Bitte mit Matte", "type Nachricht Ich freue mich", "tap Ich akzeptiere die Teilnahmebedingungen",
            "tap Absenden", "answer Ja", "answer OK", "tap Eingegangene Anmeldungen",
        }).ToArray());
        Assert.Contains("Anmeldung jetzt absenden?", Session.After(output, "tap Absenden"));
        // Confirming the dialog sends the form, and the reply names the chosen course.
        Assert.Contains("Danke, Anna Berger! Ihre Anmeldung zum Kurs Rückenfit ist eingegangen.", Session.After(output, "answer Ja"));
        Assert.Contains("Anna Berger: Rückenfit", Session.After(output, "tap Eingegangene Anmeldungen"));
        // The first stored registration's extra object holds the posted fields.
        var posted = session.Stored("anmeldungen")[0]["extra"];
        // Name and member number are never typed, so they must come prefilled from the login.
        // Niveau stores 'Fortgeschritten' although 'Fortgeschrittene' was chosen, so the option's
        // value is posted rather than its caption. The fifth star posts 5, and the accepted terms
        // post 1.
        var expected = new Dictionary<string, string>
        {
            ["name"] = "Anna Berger", ["mitgliedsnr"] = "M-1001", ["webseite"] = "https://anna.example", ["kurs"] = "Rückenfit",
            ["niveau"] = "Fortgeschritten", ["zeit"] = "Nachmittag", ["datum"] = "24.12.2026", ["personen"] = "2",
            ["vorfreude"] = "5", ["bemerkung"] = "Bitte mit Matte", ["nachricht"] = "Ich freue mich", ["agb"] = "1",
        };
        // Only these keys are compared, so additional posted fields do not fail the test; each
        // listed key must hold this exact string.
        foreach (var kv in expected) Assert.Equal(kv.Value, (string)posted[kv.Key]);
    }

    [Fact]
    public void J20_PhotoTakenPickedCroppedOrSnappedReachesTheGallery()
    {
        using var session = new Session();
        // A 2000×1500 JPEG: sky blue on the left half and orange on the right.
        string big = Picture(session, "gross.jpg", 2000, 1500);
        string files = Path.Combine(session.PortalData, "files");
        string output = session.Run(Session.Login.Concat(new[]
        {
            // button #camera + button #bildauswahl
            "tap Galerie", "tap Foto aufnehmen", "type Titel Abendtraining",
            "tap Foto aufnehmen", "photo " + big, "tap Foto auswählen", "photo " + Path.Combine(files, "pokal.png"),
            "tap Hochladen", "answer OK", "back",
            // cameraedit: framed to half the size, moved to the right edge, Speichern; camera: taken when the page is built, sent at once
            "tap Formulare", "tap Foto mit Zuschnitt", "photo " + big, "pinch 0.5", "drag 1000 0", "tap Speichern", "answer OK",
            "tap Schnappschuss", "photo " + Path.Combine(files, "training.jpg"), "answer OK",
        }).ToArray());
        // The picked portal image fills the second image slot of the gallery form.
        Assert.Contains("<Bilddaten#2>", Session.After(output, "photo " + Path.Combine(files, "pokal.png")));
        Assert.Contains("Ihre Bilder sind jetzt in der Galerie.", Session.After(output, "tap Hochladen"));
        Assert.Contains("[Speichern]", Session.After(output, "tap Foto mit Zuschnitt"));
        Assert.Contains("Ihre Bilder sind jetzt in der Galerie.", Session.After(output, "tap Schnappschuss"));
        var items = session.Stored("galerie");
        // newest first: Schnappschuss (camera), Schnappschuss (cameraedit), Abendtraining ×2
        Assert.Equal(new[] { "Schnappschuss", "Schnappschuss", "Abendtraining", "Abendtraining" }, items.Take(4).Select(i => (string)i["caption"]));
        // Decodes only the image header of a stored file to get its width and height.
        SKSizeI Size(int n) => SKBitmap.DecodeBounds(Path.Combine(session.PortalData, "state", "files", (string)items[n]["extra"]["foto"])).Size;
        // Stored names start with a 14-digit timestamp, optionally followed by a dash and one
        // digit, before _foto.jpg.
        Assert.Matches(@"^\d{14}_foto(-\d)?\.jpg$", (string)items[0]["extra"]["foto"]);
        Assert.Equal(File.ReadAllBytes(Path.Combine(files, "training.jpg")), File.ReadAllBytes(Path.Combine(session.PortalData, "state", "files", (string)items[0]["extra"]["foto"])));   // camera: sent as taken
        // Pinch 0.5 frames half of 2000×1500, so the cut is 1000×750. Dragging 1000 px to the
        // right moves that frame onto the photo's right half.
        Assert.Equal(new SKSizeI(1000, 750), Size(1));       // cameraedit: cut to the frame
        // Pixel (0,0) is the cut's top-left corner. Orange has red 255 and SkyBlue red 135, so red
        // above 200 shows that the frame sits in the right half.
        using (var cut = SKBitmap.Decode(Path.Combine(session.PortalData, "state", "files", (string)items[1]["extra"]["foto"])))
            Assert.True(cut.GetPixel(0, 0).Red > 200);      // from the photo's right (orange) half
        Assert.Matches(@"^\d{14}_foto(-\d)?\.jpg$", (string)items[2]["extra"]["foto"]);
        Assert.Equal(new SKSizeI(1000, 750), Size(2));       // #camera: resized to 1000 px
        // The same Abendtraining item also carries the picked portal image as foto2, its name
        // ending in the original file name.
        Assert.EndsWith("_pokal.png", (string)items[2]["extra"]["foto2"]);
    }

    [Fact]
    public void J21_MultiAttachmentsAreAddedRemovedAndUploaded()
    {
        using var session = new Session();
        // A portrait 1200×1600 PNG, used to check that the resize keeps the aspect ratio.
        string big = Picture(session, "gross.png", 1200, 1600);
        string files = Path.Combine(session.PortalData, "files");
        string output = session.Run(Session.Login.Concat(new[]
        {
            "tap Formulare", "tap Fotos hochladen", "type Titel Sommerfest",
            "tap Bilder", $"file {files}/sommerfest.jpg {files}/training.mp4 {big}",
            "tap Bilddaten#1", "answer Ja", "wait 1",
            "tap Kamera", $"photo {files}/training.jpg", "tap Hochladen",
        }).ToArray());
        // Of the three picked files only the two images get slots; the video does not produce a
        // third one.
        Assert.Contains("<Bilddaten#2>", Session.After(output, "file "));
        Assert.DoesNotContain("<Bilddaten#3>", Session.After(output, "file "));   // the video is no image
        // Tapping the first slot asks to remove it and names its file.
        Assert.Matches(@"Dieses Bild aus der Auswahl entfernen\?\s+sommerfest\.jpg", Session.After(output, "tap Bilddaten#1"));
        Assert.Contains("Ihre Bilder sind jetzt in der Galerie.", Session.After(output, "tap Hochladen"));
        var items = session.Stored("galerie");
        // The two new Sommerfest items come before the sample's existing Mannschaftsfoto.
        Assert.Equal(new[] { "Sommerfest", "Sommerfest", "Mannschaftsfoto" }, items.Take(3).Select(i => (string)i["caption"]));
        // Keeps only the fotos keys of the newest item, in the order the JSON object holds them.
        var sent = items[0]["extra"].AsObject().Where(kv => kv.Key.StartsWith("fotos")).Select(kv => kv.Key + "=" + kv.Value).ToList();
        Assert.Equal(2, sent.Count);
        // After the first picture is removed there is no fotos1. The remaining picked PNG is
        // fotos2, and the camera shot fotos3, whose name holds two timestamps and a seven-digit
        // number before _cam.
        Assert.Matches(@"^fotos2=\d{14}_gross\.png$", sent[0]);
        Assert.Matches(@"^fotos3=\d{14}_\d{14}_\d{7}_cam\.jpg$", sent[1]);
        // sent[0][7..] strips the 7 characters of 'fotos2=' to leave the file name. The portrait
        // is scaled so its longer side is 1000: 1600 becomes 1000 and 1200 becomes 750.
        Assert.Equal(new SKSizeI(750, 1000), SKBitmap.DecodeBounds(Path.Combine(session.PortalData, "state", "files", sent[0][7..])).Size);
    }

    [Fact]
    public void J22_SingleFileAndVideoShowTheirNameAndAreStored()
    {
        using var session = new Session();
        string files = Path.Combine(session.PortalData, "files");
        string output = session.Run(Session.Login.Concat(new[]
        {
            "tap Formulare", "tap Dokument hochladen", "type Titel Trainingsplan",
            "tap Datei wählen", "file " + Path.Combine(files, "satzung.pdf"),
            "tap Video wählen", "file " + Path.Combine(files, "training.mp4"),
            "tap Hochladen",
        }).ToArray());
        // Each chosen file shows its name on the form before upload.
        Assert.Contains("satzung.pdf", Session.After(output, "file " + Path.Combine(files, "satzung.pdf")));
        Assert.Contains("training.mp4", Session.After(output, "file " + Path.Combine(files, "training.mp4")));
        Assert.Contains("Das Dokument „Trainingsplan“ wurde hochgeladen.", Session.After(output, "tap Hochladen"));
        var posted = session.Stored("dokumente").Last()["extra"];
        Assert.Equal("satzung.pdf", (string)posted["file"]);
        Assert.Equal("training.mp4", (string)posted["video"]);
        // Both single uploads are stored byte for byte under their own names.
        foreach (var name in new[] { "satzung.pdf", "training.mp4" })
            Assert.Equal(File.ReadAllBytes(Path.Combine(files, name)), File.ReadAllBytes(Path.Combine(session.PortalData, "state", "files", name)));
    }

    [Fact]
    public void J23_ScannedCardOpensTheMemberAndOwnCardShowsQr()
    {
        using var session = new Session();
        string output = session.Run(Session.Login.Concat(new[]
        {
            "tap Formulare", "tap Ausweis scannen", "scan M-1002", "menu", "tap Mitgliedsausweis",
        }).ToArray());
        Assert.Contains("[Kamera: Code scannen]", Session.After(output, "tap Ausweis scannen"));
        string member = Session.After(output, "scan M-1002");
        // Scanning another member's number opens that member's page.
        Assert.Contains("› Ben Keller ==", member);
        Assert.Contains("Trainer Fußball", member);
        // The member's own card shows the logged-in member's number as a QR code.
        Assert.Contains("<QR M-1001>", Session.After(output, "tap Mitgliedsausweis"));
    }

    [Fact]
    public void J24_CountdownChecksInAndWaitingControlSubmitsAtOnce()
    {
        using var session = new Session();
        // A longer countdown than the sample's, so that a slow machine still taps before it ends.
        session.Edit("layout.json", @"""value"": ""5"", ""webservice"": ""speichern&liste=checkins""", @"""value"": ""12"", ""webservice"": ""speichern&liste=checkins""");
        string output = session.Run(Session.Login.Concat(new[]
        {
            "tap Formulare", "tap Check-in", "wait 10", "answer OK",
            "tap Check-in", "tap Abbrechen", "wait 14",
            "tap Verbindung prüfen",
        }).ToArray());
        // Any remaining count from 1 to 99 seconds is accepted, because the exact second depends
        // on when the page is drawn.
        Assert.Matches(@"Check-in in [1-9]\d? Sekunden …", Session.After(output, "tap Check-in"));
        Assert.Contains("Eingecheckt: Anna Berger", Session.After(output, "wait 10"));
        Assert.DoesNotContain("Eingecheckt", Session.After(output, "tap Abbrechen"));
        // Only the first, uncancelled countdown stores a check-in. 'wait 14' outlasts the
        // 12-second countdown, so a cancelled one that still fired would have added a second row.
        Assert.Single(session.Stored("checkins"));
        // The counts are those of the sample data for the logged-in member.
        Assert.Contains("Verbindung in Ordnung: 4 Mitglieder, 4 Termine, 2 Unterhaltungen für Anna Berger.", Session.After(output, "tap Verbindung prüfen"));
    }

    // A photo as a phone camera takes it (larger than the layout's resize), beside the session's data.
    static string Picture(Session session, string name, int width, int height)
    {
        // The file goes into the parent of PortalData, beside the portal data rather than inside
        // its files folder.
        string path = Path.Combine(Path.GetDirectoryName(session.PortalData), name);
        using var bitmap = new SKBitmap(width, height);
        using (var canvas = new SKCanvas(bitmap))
        {
            canvas.Clear(SKColors.SkyBlue);
            // DrawRect(x, y, w, h) starting at x = width/2 fills the right half, which the crop
            // test samples.
            canvas.DrawRect(width / 2, 0, width / 2, height, new SKPaint { Color = SKColors.Orange });    // the right half
        }
        // The extension picks the encoding: PNG for .png, otherwise JPEG at quality 90.
        using var data = SKImage.FromBitmap(bitmap).Encode(name.EndsWith(".png") ? SKEncodedImageFormat.Png : SKEncodedImageFormat.Jpeg, 90);
        File.WriteAllBytes(path, data.ToArray());
        return path;
    }
}
