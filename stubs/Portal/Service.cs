// Stands in for the member-association portal's web service: answers the app's calls
// (SERVER-API.md) from the data folder. Nothing is canned: every answer is computed from the stored
// data and the request. What the calls change goes to <data>/state (same relative paths win there).
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Portal;

// One call of the app: ?app&token=…&v=…&action=NAME&k=v… (+ JSON body of a POST).
class Call
{
    public string Name = "", Raw = "", Url = "", Token = "", User;
    public bool Post;
    public Dictionary<string, string> Std = new(), P = new(), Fields = new();
    public string Get(string k) => P.TryGetValue(k, out var v) ? v : "";
    public string Field(string k) => Fields.TryGetValue(k, out var v) ? v : "";
}

public class Service
{
    readonly string data, state;
    readonly object gate = new();
    static readonly JsonDocumentOptions Lenient = new() { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true };
    static readonly JsonSerializerOptions Out = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
    static readonly JsonSerializerOptions Pretty = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping, WriteIndented = true };
    static readonly HashSet<string> NoFilter = new() { "lastid", "sektion", "suche", "liste", "antwort" };
    static readonly CultureInfo De = new("de-DE");
    // Calls that need a logged-in user and answer with data (others are sinks).
    static readonly HashSet<string> Members = new() { "profil", "saveprofil", "chats", "getchat", "sendchat", "forwardchat", "zusage", "einladungannehmen",
        "suche", "scan", "aendern", "eintrag", "getpos", "standort", "diagnose", "verbindungstest", "bilderliste", "speichern", "savedata", "savepicture" };

    public Service(string dataDir)
    {
        data = dataDir;
        state = Path.Combine(dataDir, "state");
    }

    public async Task Handle(HttpContext ctx)
    {
        var req = ctx.Request;
        string path = req.Path.Value ?? "/";
        string file = req.Query.ContainsKey("bild") ? req.Query["bild"].ToString() : null;
        foreach (var dir in new[] { "/fotosklein/", "/bilder/" })
        {
            if (path.Contains(dir)) file = path[(path.IndexOf(dir) + dir.Length)..];
        }
        if (file != null)
        {
            await SendFile(ctx, file);
            return;
        }
        string query = req.QueryString.Value ?? "";
        if (!query.StartsWith("?app"))
        {
            ctx.Response.StatusCode = 404;
            return;
        }
        string body = req.Method == "POST" ? await new StreamReader(req.Body).ReadToEndAsync() : null;
        string url = req.Scheme + "://" + req.Host + path[..(path.LastIndexOf('/') + 1)];
        object reply;
        lock (gate)
        {
            var call = Parse(query, body, url);
            try
            {
                reply = Answer(call);
            }
            catch (Exception e)
            {
                Log(call, "Fehler bei " + call.Raw + ": " + e);
                ctx.Response.StatusCode = 500;
                return;
            }
        }
        if (reply is FileReply f)
        {
            await SendFile(ctx, f.Name);
            return;
        }
        ctx.Response.ContentType = "text/plain; charset=utf-8";
        await ctx.Response.WriteAsync((string)reply);
    }

    record FileReply(string Name);

    // The action is taken verbatim: its name up to the first '&', then its own k=v params (lenient).
    Call Parse(string query, string body, string url)
    {
        var c = new Call { Url = url };
        string raw = query[1..];
        int a = raw.IndexOf("&action=");
        foreach (var part in (a < 0 ? raw : raw[..a]).Split('&'))
        {
            var kv = part.Split('=', 2);
            c.Std[Un(kv[0])] = kv.Length > 1 ? Un(kv[1]) : "";
        }
        if (a >= 0)
        {
            var parts = raw[(a + 8)..].Split('&');
            c.Raw = Un(raw[(a + 8)..]);
            c.Name = Un(parts[0]);
            foreach (var part in parts.Skip(1))
            {
                var kv = part.Split('=', 2);
                c.P[Un(kv[0])] = kv.Length > 1 ? Un(kv[1]) : "";
            }
        }
        c.Token = c.Std.GetValueOrDefault("token", "");
        c.User = c.Token == "" ? null : S(Obj("tokens.json")[c.Token]?["benutzer"]);
        if (c.User == "") c.User = null;
        c.Post = body != null;
        if (body != null)
        {
            try
            {
                if (JsonNode.Parse(body) is JsonObject o) foreach (var kv in o) c.Fields[kv.Key] = S(kv.Value);
            }
            catch (JsonException) { }
        }
        return c;
    }

    static string Un(string s) => Uri.UnescapeDataString(s);

    object Answer(Call c)
    {
        if (c.Raw.Contains("exeption:") || c.Name.StartsWith("info:"))
        {
            Log(c, c.Raw);
            return "";
        }
        switch (c.Name)
        {
            case "menu": return Menu(c);
            case "login": return Login(c);
            case "settoken": Device(c, "push", c.Get("pushtoken")); return "";
            case "getversion": return Key(Load("layout.json")["config"].AsArray(), "currentversion");
            case "html": return Fill(ReadText("html/" + Safe(c.Get("name")) + ".html"), c, false);
        }
        if (c.User == null)
        {
            if (c.Name.StartsWith("getfile")) return new FileReply(null);
            if (c.Name == "refreshbadges") return "{}";
            if (c.Name == "getaccounts") return "[]";
            if (Members.Contains(c.Name) || LoadList(c.Name) != null) return "ERROR:Bitte melden Sie sich an.|ACTION:#logout";
            Log(c, "ohne Anmeldung: " + c.Raw);
            return "";
        }
        if (c.Name.StartsWith("getfile")) return new FileReply(c.Name.StartsWith("getfile:") ? c.Name[8..] : c.Get("file"));
        if (c.Name.StartsWith("speichern") || c.Name.StartsWith("savedata") || c.Name.StartsWith("savepicture")) return Store(c, c.Get("liste"));
        switch (c.Name)
        {
            case "logout": var t = Obj("tokens.json"); t.Remove(c.Token); Save("tokens.json", t); return "";
            case "geopos": Device(c, "pos", c.Get("pos")); return "";
            case "savebilling": Device(c, "kauf", c.Get("produkt")); return "";
            case "deletechatmessage": return DeleteChat(c, false);
            case "deletechatimage": return DeleteChat(c, true);
            case "getaccounts": return Accounts(c);
            case "refreshbadges": return Badges(c);
            case "profil": return Profile(c);
            case "saveprofil": return SaveProfile(c);
            case "chats": return ChatList(c);
            case "getchat": return Chat(c);
            case "sendchat": case "forwardchat": return SendChat(c);
            case "zusage": return Attend(c, true);
            case "einladungannehmen": return Attend(c, false);
            case "suche": return ServeList(c, c.Get("liste"), c.Field("suche"));
            case "scan": return Scan(c);
            case "aendern": return Change(c);
            case "eintrag": return Entry(c);
            case "getpos": return Nearby(c);
            case "standort": return Position(c);
            case "diagnose": return Diagnosis(c);
            case "verbindungstest": return ConnectionTest(c);
            case "bilderliste": return ImageList(c);
        }
        if (LoadList(c.Name) != null) return c.Post ? Store(c, c.Name) : ServeList(c, c.Name, c.Get("suche"));
        Log(c, "unbekannte Aktion: " + c.Raw);
        return "";
    }

    // ---- session ----

    string Menu(Call c)
    {
        if (c.Token != "" && c.User == null) return "ERROR:Ihre Anmeldung ist abgelaufen. Bitte melden Sie sich neu an.|ACTION:login";
        if (c.Get("pushtoken") != "") Device(c, "push", c.Get("pushtoken"));
        var layout = Load("layout.json").AsObject();
        var config = layout["config"].AsArray();
        SetKey(config, "mitglied", c.User == null ? "" : NameOf(c.User));
        SetKey(config, "vorstand", c.User != null && IsBoard(c.User) ? "ja" : "");
        // checkversion holds the lowest app version (v) that needs no update prompt.
        if (int.TryParse(c.Std.GetValueOrDefault("v"), out int v) && int.TryParse(Key(config, "checkversion"), out int min) && v >= min)
            SetKey(config, "checkversion", "");
        return Fill(Json(layout), c, true);
    }

    string Login(Call c)
    {
        var u = Users().Select(x => x.AsObject()).FirstOrDefault(x => S(x["benutzer"]).Equals(c.Field("benutzer").Trim(), StringComparison.OrdinalIgnoreCase));
        if (u == null || S(u["passwort"]) != Hash(c.Field("passwort"))) return "ERROR:Benutzername oder Passwort ist falsch.";
        return Json(new JsonObject { ["token"] = NewToken(S(u["benutzer"])) });
    }

    string NewToken(string user)
    {
        var tokens = Obj("tokens.json");
        string token = Convert.ToHexString(RandomNumberGenerator.GetBytes(12)).ToLower();
        tokens[token] = new JsonObject { ["benutzer"] = user, ["seit"] = Now() };
        Save("tokens.json", tokens);
        return token;
    }

    string Profile(Call c)
    {
        var u = UserObj(Users(), c.User);
        var d = new JsonObject();
        foreach (var kv in u["profil"].AsObject()) d[kv.Key] = S(kv.Value);
        d["caption"] = c.Get("titel") != "" ? c.Get("titel") : NameOf(c.User);
        d["details"] = S(u["status"]).Replace("|", ", ");
        d["extra1"] = S(u["profil"]["mitgliedsnr"]);
        d["icon"] = S(u["profil"]["foto"]);
        return Json(d);
    }

    string SaveProfile(Call c)
    {
        var users = Users();
        var u = UserObj(users, c.User);
        var profile = u["profil"].AsObject();
        var fields = new Dictionary<string, string>(c.Fields);
        Uploads(fields);
        string password = fields.GetValueOrDefault("passwort", "");
        fields.Remove("passwort");
        foreach (var kv in fields)
        {
            var date = Regex.Match(kv.Value, @"^(\d\d)\.(\d\d)\.(\d{4})$");
            profile[kv.Key] = date.Success ? $"{date.Groups[3]}-{date.Groups[2]}-{date.Groups[1]}" : kv.Value;
        }
        var reply = new JsonObject { ["ok"] = "Ihr Profil wurde gespeichert." };
        if (password != "")
        {
            u["passwort"] = Hash(password);
            var tokens = Obj("tokens.json");
            foreach (var old in tokens.Where(kv => S(kv.Value["benutzer"]) == c.User).Select(kv => kv.Key).ToList()) tokens.Remove(old);
            Save("tokens.json", tokens);
            reply["ok"] = "Ihr Profil und Ihr neues Passwort wurden gespeichert.";
            reply["token"] = NewToken(c.User);
        }
        Save("users.json", users);
        return Json(reply);
    }

    string Accounts(Call c)
    {
        var mine = UserObj(Users(), c.User)["konten"].AsArray().Select(S).ToHashSet();
        var list = new JsonArray();
        foreach (var a in Load("accounts.json").AsArray().Where(a => mine.Contains(S(a["id"])))) list.Add(a.DeepClone());
        return Json(list);
    }

    // Unread items of the token's user: chat messages, list items not yet fetched (badges.json).
    string Badges(Call c)
    {
        var reads = Obj("reads.json");
        var counts = new JsonObject();
        int messages = 0;
        foreach (var id in ChatIds())
        {
            var chat = ChatObj(id);
            if (Member(chat, c.User)) messages += Unread(chat, c.User, ReadMark(reads, c.User, "chat" + id));
        }
        counts["messages"] = messages.ToString();
        int total = messages;
        var accounts = UserObj(Users(), c.User)["konten"].AsArray().Select(S).ToList();
        foreach (var kv in Load("badges.json").AsObject())
        {
            foreach (var account in kv.Key.Contains("{id}") ? accounts : new List<string> { "" })
            {
                var spec = S(kv.Value).Replace("{id}", account).Split('&');
                var p = spec.Skip(1).Select(x => x.Split('=', 2)).ToDictionary(x => x[0], x => x.Length > 1 ? x[1] : "");
                var list = LoadList(spec[0]);
                if (list == null) continue;
                var seen = Seen(reads, c.User, spec[0]);
                int n = Items(list, c.User, p, null).Count(it => !seen.Contains(S(it["id"])));
                counts[kv.Key.Replace("{id}", account)] = n.ToString();
                total += n;
            }
        }
        counts["badge"] = total.ToString();
        return Json(counts);
    }

    // ---- lists ----

    JsonObject LoadList(string name)
    {
        if (!Regex.IsMatch(name ?? "", @"^[\w-]+$")) return null;
        var n = Load("lists/" + name + ".json");
        return n is JsonArray a ? new JsonObject { ["items"] = a } : n as JsonObject;
    }

    // Items the user may see: own items only where an item names its "benutzer" or "konto"; params
    // filter items that have that field; "suche" keeps items whose caption/details hold every word.
    List<JsonObject> Items(JsonObject list, string user, IDictionary<string, string> p, string search)
    {
        var words = (search ?? "").ToLower().Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var accounts = UserObj(Users(), user)["konten"].AsArray().Select(S).ToHashSet();
        var res = new List<JsonObject>();
        foreach (var node in list["items"].AsArray())
        {
            var it = node.DeepClone().AsObject();
            if (it["benutzer"] != null && S(it["benutzer"]) != user) continue;
            if (it["konto"] != null && !accounts.Contains(S(it["konto"]))) continue;
            if (p.Any(kv => !NoFilter.Contains(kv.Key) && it[kv.Key] != null && S(it[kv.Key]) != kv.Value)) continue;
            string text = (S(it["caption"]) + " " + S(it["details"])).ToLower();
            if (words.All(text.Contains)) res.Add(it);
        }
        return res;
    }

    string ServeList(Call c, string name, string search)
    {
        var list = LoadList(name);
        if (list == null) return "ERROR:Die Liste " + name + " gibt es nicht.";
        var items = Items(list, c.User, c.P, search);
        if (items.Count == 0 && list["leer"] != null) return "INFO:" + S(list["leer"]);
        var reads = Obj("reads.json");
        var seen = Seen(reads, c.User, name);
        var rows = new JsonArray();
        string by = c.Get("sektion"), section = null;
        foreach (var it in items)
        {
            Decorate(it, c.User, name, seen);
            if (by != "" && S(it[by]) != section)
            {
                section = S(it[by]);
                rows.Add(new JsonObject { ["id"] = "sektion" + rows.Count, ["caption"] = section, ["details"] = "#SECTION#", ["link"] = "" });
            }
            rows.Add(it);
        }
        foreach (var it in items.Where(it => !seen.Contains(S(it["id"])))) Seen(reads, c.User, name, S(it["id"]));
        Save("reads.json", reads);
        return Fill(Json(rows), c, true);
    }

    // What an item shows for this user: "neu" until fetched once, attendance with its swipe action.
    static void Decorate(JsonObject it, string user, string list, HashSet<string> seen)
    {
        if (it["teilnehmer"] is JsonArray t)
        {
            bool mine = t.Any(x => S(x) == user);
            it["extra5"] = t.Count + (t.Count == 1 ? " Zusage" : " Zusagen") + (mine ? ", Sie sind dabei" : "");
            it["swipecaption1"] = mine ? "Absagen" : "Zusagen";
            it["swipecommand1"] = "zusage&liste=" + list + "&id=" + S(it["id"]);
            it["swipecolor1"] = mine ? "#C62828" : "#2E7D32";
            it["swipevisible1"] = true;
            it.Remove("teilnehmer");
        }
        if (it["badge"] == null && !seen.Contains(S(it["id"]))) it["badge"] = "neu";
        it.Remove("benutzer");
    }

    // A form POST: new item(s) from the list's "neu" template, {field} = posted field; uploaded
    // files are stored and named by {datei}, {bild} (image URL), {typ}.
    string Store(Call c, string name)
    {
        var list = LoadList(name);
        if (list == null || !c.Post) return "ERROR:Die Liste " + name + " nimmt keine Einträge an.";
        var fields = new Dictionary<string, string>(c.Fields);
        var files = Uploads(fields);
        var vals = new Dictionary<string, string>(fields) { ["autor"] = NameOf(c.User), ["benutzer"] = c.User, ["jetzt"] = Now(), ["url"] = "{url}" };
        var template = list["neu"]?.ToJsonString(Out) ?? "{\"caption\":\"{titel}\",\"details\":\"{text}\"}";
        var items = list["items"].AsArray();
        var each = list["jeDatei"]?.GetValue<bool>() == true && files.Count > 0 ? files : new() { files.FirstOrDefault() };
        foreach (var (_, file) in each)
        {
            vals["datei"] = file ?? "";
            vals["typ"] = file == null ? "" : Mime(file);
            vals["bild"] = file != null && Mime(file).StartsWith("image/") ? "{url}bilder/" + file : "";
            var it = new JsonObject { ["id"] = (items.Select(x => int.TryParse(S(x["id"]), out int i) ? i : 0).DefaultIfEmpty(0).Max() + 1).ToString() };
            var filled = JsonNode.Parse(Regex.Replace(template, @"\{(\w+)\}", m => JsonEncodedText.Encode(vals.GetValueOrDefault(m.Groups[1].Value, ""), JavaScriptEncoder.UnsafeRelaxedJsonEscaping).ToString())).AsObject();
            foreach (var kv in filled.ToList())
            {
                filled.Remove(kv.Key);
                it[kv.Key] = kv.Value;
            }
            var extra = new JsonObject();
            foreach (var kv in fields) extra[kv.Key] = kv.Value;
            it["extra"] = extra;
            if (list["neueOben"]?.GetValue<bool>() == true) items.Insert(0, it);
            else items.Add(it);
        }
        Save("lists/" + name + ".json", list);
        if (c.Get("antwort") == "liste") return ServeList(c, name, null);
        string ok = Regex.Replace(S(list["ok"] ?? "Gespeichert."), @"\{(\w+)\}", m => vals.GetValueOrDefault(m.Groups[1].Value, ""));
        return Json(new JsonObject { ["ok"] = ok });
    }

    // listgrid row link: aendern&liste=L&id=N&field=value… ({jetzt}, {autor} filled in).
    string Change(Call c)
    {
        var list = LoadList(c.Get("liste"));
        var it = list?["items"].AsArray().FirstOrDefault(x => S(x["id"]) == c.Get("id") && (x["benutzer"] == null || S(x["benutzer"]) == c.User));
        if (it == null) return "ERROR:Den Eintrag gibt es nicht.";
        foreach (var kv in c.P.Where(kv => kv.Key is not ("liste" or "id")))
            it[kv.Key] = kv.Value.Replace("{jetzt}", Now()).Replace("{autor}", NameOf(c.User));
        Save("lists/" + c.Get("liste") + ".json", list);
        return Json(new JsonObject { ["ok"] = "„" + S(it["caption"]) + "“ wurde aktualisiert." });
    }

    // Page webservice: one item as flat dict (eintrag&liste=L&id=N).
    string Entry(Call c)
    {
        var list = LoadList(c.Get("liste"));
        var it = list == null ? null : Items(list, c.User, new Dictionary<string, string>(), null).FirstOrDefault(x => S(x["id"]) == c.Get("id"));
        var d = new JsonObject();
        if (it != null)
        {
            Decorate(it, c.User, c.Get("liste"), Seen(Obj("reads.json"), c.User, c.Get("liste")));
            foreach (var kv in it.Where(kv => kv.Value is JsonValue)) d[kv.Key] = S(kv.Value);
        }
        return Fill(Json(d), c, true);
    }

    // Swipe (zusage: toggles, answers the row, caption green when attending, red when not) or button/chat invitation (einladungannehmen: accepts).
    string Attend(Call c, bool toggle)
    {
        var list = LoadList(c.Get("liste"));
        var it = list?["items"].AsArray().FirstOrDefault(x => S(x["id"]) == c.Get("id"))?.AsObject();
        if (it == null) return "ERROR:Den Termin gibt es nicht.";
        if (it["teilnehmer"] is not JsonArray t) it["teilnehmer"] = t = new JsonArray();
        var mine = t.FirstOrDefault(x => S(x) == c.User);
        if (mine != null && toggle) t.Remove(mine);
        else if (mine == null) t.Add(c.User);
        Save("lists/" + c.Get("liste") + ".json", list);
        bool now = mine == null || !toggle;
        string count = t.Count + (t.Count == 1 ? " Zusage" : " Zusagen");
        if (toggle) return Json(new JsonObject { ["caption"] = S(it["caption"]), ["details"] = (now ? "Sie haben zugesagt" : "Sie haben abgesagt") + " (" + count + ")", ["color"] = now ? "#2E7D32" : "#C62828" });
        return Json(new JsonObject { ["ok"] = "Sie haben für „" + S(it["caption"]) + "“ zugesagt (" + count + ")." });
    }

    // Scanned member card: answers the member as selection for the page "mitglied".
    string Scan(Call c)
    {
        string code = c.Field("code").Trim();
        var it = Items(LoadList("mitglieder"), c.User, new Dictionary<string, string>(), null).FirstOrDefault(x => S(x["extra"]?["nr"]) == code);
        if (it == null) return "ERROR:Zum Ausweis „" + code + "“ gibt es kein Mitglied.";
        it["action"] = "mitglied";
        return Json(new JsonObject { ["auswahl"] = Fill(Json(it), c, true) });
    }

    string ImageList(Call c)
    {
        var names = new[] { state, data }.Select(d => Path.Combine(d, "files")).Where(Directory.Exists)
            .SelectMany(Directory.GetFiles).Select(Path.GetFileName)
            .Where(n => n.StartsWith(c.Get("muster")) && Mime(n).StartsWith("image/")).Distinct().Order();
        return Json(new JsonArray(names.Select(n => (JsonNode)(c.Url + "bilder/" + n)).ToArray()));
    }

    // ---- places ----

    static (double, double)? Pos(string s)
    {
        var p = (s ?? "").Replace(',', '.').Split('/');
        return p.Length >= 2 && double.TryParse(p[0], CultureInfo.InvariantCulture, out var lat) && double.TryParse(p[1], CultureInfo.InvariantCulture, out var lon) ? (lat, lon) : null;
    }

    static double Km((double, double) a, (double, double) b)
    {
        double r = Math.PI / 180, dlat = (b.Item1 - a.Item1) * r, dlon = (b.Item2 - a.Item2) * r;
        double h = Math.Pow(Math.Sin(dlat / 2), 2) + Math.Cos(a.Item1 * r) * Math.Cos(b.Item1 * r) * Math.Pow(Math.Sin(dlon / 2), 2);
        return 12742 * Math.Asin(Math.Sqrt(h));
    }

    // Places of a list, nearest first from the request's geopos, with their distance.
    List<(JsonObject It, double Km)> Places(Call c)
    {
        var here = Pos(c.Std.GetValueOrDefault("geopos"));
        var items = Items(LoadList(c.Get("liste") == "" ? "orte" : c.Get("liste")), c.User, new Dictionary<string, string>(), null);
        var res = items.Select(it => (it, here == null || Pos(S(it["extra1"])) == null ? -1 : Km(here.Value, Pos(S(it["extra1"])).Value))).ToList();
        return here == null ? res : res.OrderBy(x => x.Item2).ToList();
    }

    string Nearby(Call c)
    {
        var rows = new JsonArray();
        foreach (var (it, km) in Places(c))
            rows.Add(new JsonObject { ["id"] = S(it["id"]), ["caption"] = S(it["caption"]) + (km < 0 ? "" : " (" + km.ToString("0.0", De) + " km)"), ["details"] = S(it["details"]) });
        return Json(rows);
    }

    string Position(Call c)
    {
        var near = Places(c).FirstOrDefault();
        string here = c.Std.GetValueOrDefault("geopos", "");
        return Json(new JsonObject
        {
            ["caption"] = "Karte",
            ["details"] = near.It == null || near.Km < 0 ? "Ihr Standort ist nicht bekannt." : "Nächster Ort: " + S(near.It["caption"]) + " (" + near.Km.ToString("0.0", De) + " km)",
            ["extra1"] = here,
        });
    }

    // ---- chats ----

    IEnumerable<string> ChatIds() => new[] { state, data }.Select(d => Path.Combine(d, "chats")).Where(Directory.Exists)
        .SelectMany(d => Directory.GetFiles(d, "*.json")).Select(Path.GetFileNameWithoutExtension).Distinct().OrderBy(x => x.Length).ThenBy(x => x);

    JsonObject ChatObj(string id) => Regex.IsMatch(id ?? "", @"^\d+$") ? Load("chats/" + id + ".json") as JsonObject : null;

    static bool Member(JsonObject chat, string user) => chat != null && chat["mitglieder"].AsArray().Any(m => S(m) == user);

    static int Id(JsonNode m) => int.Parse(S(m["id"]));

    static bool Gone(JsonNode m) => m["geloescht"]?.GetValue<bool>() == true;

    static IEnumerable<JsonObject> Messages(JsonObject chat) => chat["nachrichten"].AsArray().Select(m => m.AsObject()).OrderBy(Id);

    static int Unread(JsonObject chat, string user, int read) => Messages(chat).Count(m => !Gone(m) && S(m["von"]) != "" && S(m["von"]) != user && Id(m) > read);

    // One chat row as the app reads it (SERVER-API.md §8.5.2).
    JsonObject Row(JsonObject m, string user, int read)
    {
        string from = S(m["von"]);
        var time = DateTime.Parse(S(m["zeit"]), CultureInfo.InvariantCulture);
        var row = new JsonObject
        {
            ["id"] = Id(m).ToString(),
            ["caption"] = time.ToString("dd.MM.yyyy HH:mm", CultureInfo.InvariantCulture) + (from == "" || from == user ? "" : " - " + NameOf(from)),
            ["details"] = (m["bild"] != null ? "#BILD:" + S(m["bild"]) + "|" : "") + S(m["text"]),
            ["link"] = from == "" ? "i" : from == user ? "" : "l" + (Id(m) > read ? "u" : ""),
            ["status"] = from != "" && (from == user || IsBoard(user)) ? "D" : "",
            ["attachments"] = string.Join("\n", (m["anhaenge"] as JsonArray ?? new JsonArray()).Select(S)),
        };
        if (m["einladung"] != null)
        {
            row["controls"] = new JsonArray(new JsonObject
            {
                ["type"] = "button", ["caption"] = "Zusagen", ["action"] = "",
                ["webservice"] = "einladungannehmen&liste=termine&id=" + S(m["einladung"]),
            });
        }
        return row;
    }

    // getchat&id=N[&lastid=L]: without lastid the whole chat, with it only newer messages and "#-"
    // for deleted ones; ascending ids; marks the chat read for the user.
    string Chat(Call c)
    {
        string id = c.Get("id");
        var chat = ChatObj(id);
        if (!Member(chat, c.User)) return "ERROR:Sie gehören nicht zu dieser Unterhaltung.|ACTION:#close";
        var reads = Obj("reads.json");
        int read = ReadMark(reads, c.User, "chat" + id), max = read;
        bool delta = int.TryParse(c.Get("lastid"), out int last);
        var rows = new JsonArray();
        foreach (var m in Messages(chat))
        {
            max = Math.Max(max, Id(m));
            if (delta && Id(m) <= last)
            {
                if (Gone(m)) rows.Add(new JsonObject { ["id"] = Id(m).ToString(), ["caption"] = "", ["details"] = "#-", ["link"] = "" });
            }
            else if (!Gone(m)) rows.Add(Row(m, c.User, read));
        }
        reads[c.User] ??= new JsonObject();
        reads[c.User]["chat" + id] = max;
        Save("reads.json", reads);
        return Json(rows);
    }

    string ChatList(Call c)
    {
        var reads = Obj("reads.json");
        var rows = new JsonArray();
        foreach (var id in ChatIds())
        {
            var chat = ChatObj(id);
            if (!Member(chat, c.User)) continue;
            int unread = Unread(chat, c.User, ReadMark(reads, c.User, "chat" + id));
            var last = Messages(chat).LastOrDefault(m => !Gone(m));
            string from = last == null ? "" : S(last["von"]);
            rows.Add(new JsonObject
            {
                ["id"] = id, ["caption"] = S(chat["caption"]), ["action"] = "gruppenchat",
                ["details"] = last == null ? "" : (from == "" ? "" : (from == c.User ? "Ich" : NameOf(from)) + ": ") + (S(last["text"]) != "" ? S(last["text"]) : "Bild"),
                ["badge"] = unread > 0 ? unread.ToString() : "",
            });
        }
        return Json(rows);
    }

    // sendchat&id=N answers the new row (#refreshchat); forwardchat (conversation in field "chat") answers ok.
    string SendChat(Call c)
    {
        string id = c.Get("id") != "" ? c.Get("id") : c.Field("chat");
        var chat = ChatObj(id);
        if (!Member(chat, c.User)) return "ERROR:Sie gehören nicht zu dieser Unterhaltung.";
        var fields = new Dictionary<string, string>(c.Fields);
        var files = Uploads(fields);
        string text = fields.GetValueOrDefault("nachricht", "").Trim();
        if (text == "" && files.Count == 0) return "ERROR:Bitte geben Sie eine Nachricht ein.";
        int next = ChatIds().Select(ChatObj).SelectMany(Messages).Select(Id).DefaultIfEmpty(0).Max() + 1;
        var m = new JsonObject { ["id"] = next, ["von"] = c.User, ["zeit"] = DateTime.Now.ToString("s"), ["text"] = text };
        if (files.Any(f => f.Key == "foto")) m["bild"] = files.First(f => f.Key == "foto").Name;
        var more = files.Where(f => f.Key != "foto").Select(f => (JsonNode)f.Name).ToArray();
        if (more.Length > 0) m["anhaenge"] = new JsonArray(more);
        chat["nachrichten"].AsArray().Add(m);
        Save("chats/" + id + ".json", chat);
        if (c.Name == "forwardchat") return Json(new JsonObject { ["ok"] = "Die Nachricht wurde an „" + S(chat["caption"]) + "“ weitergeleitet." });
        return Json(new JsonArray(Row(m, c.User, next)));
    }

    // deletechatmessage&id=N / deletechatimage&id=N[-k]: only the author or the board.
    string DeleteChat(Call c, bool image)
    {
        var parts = c.Get("id").Split('-');
        foreach (var id in ChatIds())
        {
            var chat = ChatObj(id);
            var m = Messages(chat).FirstOrDefault(x => S(x["id"]) == parts[0]);
            if (m == null) continue;
            if (S(m["von"]) != c.User && !IsBoard(c.User)) return "";
            if (!image) m["geloescht"] = true;
            else if (parts.Length == 1) m.Remove("bild");
            else if (m["anhaenge"] is JsonArray a && int.TryParse(parts[1], out int n) && n >= 1 && n <= a.Count) a.RemoveAt(n - 1);
            Save("chats/" + id + ".json", chat);
        }
        return "";
    }

    // ---- status pages ----

    string Diagnosis(Call c)
    {
        var devices = Obj("geraete.json");
        int sessions = Obj("tokens.json").Count(kv => S(kv.Value["benutzer"]) == c.User);
        string pos = S(devices["pos"]?[c.User]?["wert"]);
        return Json(new JsonObject
        {
            ["caption"] = "Diagnose",
            ["details"] = "Angemeldet als " + NameOf(c.User) + " (" + sessions + " Anmeldung" + (sessions == 1 ? "" : "en") + "), Standort: " + (pos == "" ? "unbekannt" : pos),
            ["extra1"] = "home",
            // What the portal sees of this app (extra6…extra12).
            ["extra6"] = c.Std.GetValueOrDefault("v", "?"),
            ["extra7"] = c.Std.GetValueOrDefault("os", "?"),
            ["extra8"] = c.Std.GetValueOrDefault("lng", "?"),
            ["extra9"] = c.Std.GetValueOrDefault("appid", "?"),
            ["extra10"] = devices["push"]?[c.User] != null ? "registriert" : "fehlt",
            ["extra11"] = UserObj(Users(), c.User)["konten"].AsArray().Count.ToString(),
            ["extra12"] = S(UserObj(Users(), c.User)["status"]).Replace("|", ", "),
        });
    }

    string ConnectionTest(Call c)
    {
        int members = LoadList("mitglieder")["items"].AsArray().Count, events = LoadList("termine")["items"].AsArray().Count;
        int chats = ChatIds().Count(id => Member(ChatObj(id), c.User));
        return Json(new JsonObject { ["ok"] = "Verbindung in Ordnung: " + members + " Mitglieder, " + events + " Termine, " + chats + " Unterhaltungen für " + NameOf(c.User) + "." });
    }

    // ---- users, state, files ----

    JsonArray Users() => Load("users.json").AsArray();

    static JsonObject UserObj(JsonArray users, string user) => users.First(u => S(u["benutzer"]) == user).AsObject();

    string NameOf(string user) => S(Users().FirstOrDefault(u => S(u["benutzer"]) == user)?["profil"]?["name"]) is var n && n != "" ? n : user;

    bool IsBoard(string user) => S(Users().FirstOrDefault(u => S(u["benutzer"]) == user)?["status"]).Contains("Vorstand");

    static string Hash(string password) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(password))).ToLower();

    static int ReadMark(JsonObject reads, string user, string key) => int.TryParse(S(reads[user]?[key]), out int n) ? n : 0;

    static HashSet<string> Seen(JsonObject reads, string user, string list, string add = null)
    {
        reads[user] ??= new JsonObject();
        if (reads[user][list] is not JsonArray a) reads[user][list] = a = new JsonArray();
        if (add != null) a.Add(add);
        return a.Select(S).ToHashSet();
    }

    // settoken / menu pushtoken, geopos, savebilling: kept per user (or per appid before login).
    void Device(Call c, string kind, string value)
    {
        var devices = Obj("geraete.json");
        var group = devices[kind] as JsonObject ?? new JsonObject();
        devices[kind] = group;
        string who = c.User ?? "appid:" + c.Std.GetValueOrDefault("appid");
        var entry = new JsonObject { ["wert"] = value, ["zeit"] = Now() };
        if (kind == "kauf") (group[who] as JsonArray ?? (JsonArray)(group[who] = new JsonArray())).Add(entry);
        else group[who] = entry;
        Save("geraete.json", devices);
    }

    void Log(Call c, string text)
    {
        Directory.CreateDirectory(state);
        File.AppendAllText(Path.Combine(state, "protokoll.log"), DateTime.Now.ToString("s") + " " + (c.User ?? "-") + " " + (text.Length > 4000 ? text[..4000] : text) + "\n");
    }

    // Base64 fields with a "<key>name" field are files: stored under state/files, the field then holds the name.
    List<(string Key, string Name)> Uploads(Dictionary<string, string> fields)
    {
        var files = new List<(string Key, string Name)>();
        foreach (var key in fields.Keys.Order(StringComparer.Ordinal).ToList())
        {
            if (!fields.TryGetValue(key + "name", out var name) || name == "" || fields[key] == "") continue;
            byte[] bytes;
            try
            {
                bytes = Convert.FromBase64String(fields[key]);
            }
            catch (FormatException)
            {
                continue;
            }
            name = Safe(Path.GetFileName(name));
            Directory.CreateDirectory(Path.Combine(state, "files"));
            // Another upload of the same name keeps its file: this one gets "-2", "-3"… before the extension.
            string given = name;
            for (int n = 2; File.Exists(Path.Combine(state, "files", name)) && !File.ReadAllBytes(Path.Combine(state, "files", name)).SequenceEqual(bytes); n++)
                name = Path.GetFileNameWithoutExtension(given) + "-" + n + Path.GetExtension(given);
            File.WriteAllBytes(Path.Combine(state, "files", name), bytes);
            fields[key] = name;
            files.Add((key, name));
        }
        // The "<key>name" fields go; upload fields left empty go too (nothing to store).
        foreach (var key in fields.Keys.Where(k => fields.ContainsKey(k + "name")).ToList())
        {
            fields.Remove(key + "name");
            if (!files.Any(f => f.Key == key)) fields.Remove(key);
        }
        return files;
    }

    static string Safe(string name) => Regex.Replace(name ?? "", @"[^\w.\-]", "_").TrimStart('.');

    async Task SendFile(HttpContext ctx, string name)
    {
        name = Safe(Path.GetFileName(name ?? ""));
        var path = new[] { state, data }.Select(d => Path.Combine(d, "files", name)).FirstOrDefault(File.Exists);
        if (name == "" || path == null)
        {
            ctx.Response.StatusCode = 404;
            return;
        }
        ctx.Response.ContentType = Mime(name);
        await ctx.Response.Body.WriteAsync(await File.ReadAllBytesAsync(path));
    }

    static string Mime(string name) => Path.GetExtension(name).ToLower() switch
    {
        ".png" => "image/png", ".jpg" or ".jpeg" => "image/jpeg", ".gif" => "image/gif", ".webp" => "image/webp",
        ".mp4" => "video/mp4", ".pdf" => "application/pdf", ".txt" => "text/plain", ".html" => "text/html",
        _ => "application/octet-stream",
    };

    JsonNode Load(string rel)
    {
        string text = ReadText(rel);
        return text == "" ? null : JsonNode.Parse(text, null, Lenient);
    }

    string ReadText(string rel)
    {
        var path = new[] { state, data }.Select(d => Path.Combine(d, rel)).FirstOrDefault(File.Exists);
        return path == null ? "" : File.ReadAllText(path);
    }

    JsonObject Obj(string rel) => Load(rel) as JsonObject ?? new JsonObject();

    void Save(string rel, JsonNode node)
    {
        var path = Path.Combine(state, rel);
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        File.WriteAllText(path, node.ToJsonString(Pretty));
    }

    // {url} = the portal's URL as the app called it, {p:key} = a profile field of the user.
    string Fill(string text, Call c, bool json)
    {
        var profile = c.User == null ? null : UserObj(Users(), c.User)["profil"];
        return Regex.Replace(text, @"\{(url|p:\w+)\}", m =>
        {
            string v = m.Groups[1].Value == "url" ? c.Url : S(profile?[m.Groups[1].Value[2..]]);
            return json ? JsonEncodedText.Encode(v, JavaScriptEncoder.UnsafeRelaxedJsonEscaping).ToString() : v;
        });
    }

    static string Key(JsonArray config, string key) => S(config.FirstOrDefault(kv => S(kv["key"]) == key)?["val"]);

    static void SetKey(JsonArray config, string key, string val)
    {
        var kv = config.FirstOrDefault(x => S(x["key"]) == key);
        if (kv != null) kv["val"] = val;
        else config.Add(new JsonObject { ["key"] = key, ["val"] = val });
    }

    static string Json(JsonNode node) => node.ToJsonString(Out);

    static string Now() => DateTime.Now.ToString("dd.MM.yyyy HH:mm", CultureInfo.InvariantCulture);

    static string S(JsonNode n) => n is JsonValue v ? (v.TryGetValue(out string s) ? s : v.ToJsonString()) : n?.ToJsonString() ?? "";
}
