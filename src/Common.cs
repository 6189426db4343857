/*
 * Static helpers for the app. They build request URIs for the configured server, call its
 * webservice over HTTP, and cache the replies as files under the local application data folder.
 * They also download files, read the device location, and apply configured fonts, colors and sizes
 * to controls. CallWebservice stores a reply under the webservice name through Write, and returns
 * it through Read when a later request fails and caching was asked for. GetUri reads shared static
 * state: the AppID property, App.token and geopos. Most network helpers report through callback
 * delegates rather than return values.
 */
namespace TelroRel;
using System.Net;
using System.Globalization;
using Microsoft.Maui.Controls;
using System.Diagnostics;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Devices.Sensors;

/// <summary>
/// Pairs a display text with a link. The one-argument constructor sets Link to an empty string, so
/// Link is not null after either constructor.
/// </summary>
public class StringSection {

    public string Text { get; set; }
    public string Link { get; set; }

    public StringSection(string txt) {
        Text = txt;
        Link = "";
    }

    public StringSection(string txt, string lnk) {
        Text = txt;
        Link = lnk;
    }
}

public class Common {

    /// <summary>
    /// True only when the running device platform is iOS. GetUri and SetStdColors branch on it.
    /// </summary>
    public static bool iOS {
        get {
            return DeviceInfo.Current.Platform == DevicePlatform.iOS;
        }
    }

    public static bool init = false;

    /// <summary>
    /// Callback shapes for the network helpers. The first receives reply text or an error message,
    /// and the second takes nothing.
    /// </summary>
    public delegate void WebserviceDelegate(string result);
    public delegate void WebserviceDelegate0();

    public static string Url { get { return Config.Url; } }
    /// <summary>
    /// Position text that GetUri adds to requests only when it contains a slash. An example is the
    /// latitude/longitude/altitude form that GetGeoPos hands to its callback.
    /// </summary>
    public static string geopos = null;
    public static bool HasGeoPos {
        get {
            return geopos != null && geopos.Contains("/");
        }
    }

    /// <summary>
    /// Matching lowercases the name first, so "PHOTO.JPG" counts. IsImage also accepts gif and
    /// webp.
    /// </summary>
    public static bool IsImageJPGPNG(string bild) {
        return
           bild.ToLower().EndsWith(".jpg") ||
           bild.ToLower().EndsWith(".jpeg") ||
           bild.ToLower().EndsWith(".png");
    }

    public static bool IsImage(string bild) {
        return
           bild.ToLower().EndsWith(".jpg") ||
           bild.ToLower().EndsWith(".jpeg") ||
           bild.ToLower().EndsWith(".png") ||
           bild.ToLower().EndsWith(".gif") ||
           bild.ToLower().EndsWith(".webp");
    }

    /// <summary>
    /// Builds the query from Url plus "?app" and then adds token, geopos, version, OS, AppID,
    /// language and the optional extra part, in that order. For example, par "action=news" yields
    /// something like
    /// Url?app&amp;token=…&amp;v=…&amp;os=And&amp;appid=…&amp;lng=de&amp;action=news. Only geopos
    /// is escaped, with slashes turned into %2F. The other values are appended as they are.
    /// </summary>
    public static Uri GetUri(string par = null) {
        // The AppID is created once from the current Unix time in milliseconds and kept in the
        // in-memory properties map. Later calls reuse it, so requests from this run share one id.
        if (GetProperty("AppID") == "") {
            SetProperty("AppID", DateTimeOffset.UtcNow.ToUnixTimeMilliseconds().ToString());
        }
        string url = Url;
        url += "?app";
        if (!string.IsNullOrEmpty(App.token)) {
            url += "&token=" + App.token;
        }
        if (HasGeoPos) {
            url += "&geopos=" + geopos.Replace("/", "%2F");
        }
        url += "&v=" + App.version;
        url += "&os=" + (iOS ? "iOS" : "And");
        url += "&appid=" + GetProperty("AppID");
        url += "&lng=" + CultureInfo.CurrentCulture.TwoLetterISOLanguageName;
        if (!string.IsNullOrEmpty(par)) {
            url += "&" + par;
        }
        return new Uri(url);
    }

    /// <summary>
    /// Linear search of App.layout.pages by name. Returns the first match, or null when no page has
    /// that name.
    /// </summary>
    public static PageItem GetPage(string action) {
        foreach (PageItem page in App.layout.pages) {
            if (page.name == action) {
                return page;
            }
        }
        return null;
    }

    /// <summary>
    /// Root folder for Write, Read, Delete, Exists and CacheLoeschen. File names passed to them are
    /// relative to it.
    /// </summary>
    public static string ConfigPath {
        get {
            return Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        }
    }

    public static void OpenUrl(string url) {
        OpenUrl(new Uri(url));
    }

    /// <summary>
    /// Any exception thrown while starting the browser is ignored.
    /// </summary>
    public static void OpenUrl(Uri uri) {
        try {
            Browser.OpenAsync(uri);
        } catch (Exception) {

        }
    }

    /// <summary>
    /// A null path does nothing, and launcher failures are ignored.
    /// </summary>
    public static async void OpenFile(string file) {
        if (file != null) {
            try {
                await Launcher.OpenAsync(new OpenFileRequest {
                    File = new ReadOnlyFile(file)
                });
            } catch (Exception) {
            }
        }
    }

    /// <summary>
    /// Write failures are swallowed, so callers get no sign that the file was not saved.
    /// </summary>
    public static void Write(string file, string text) {
        try {
            File.WriteAllText(Path.Combine(ConfigPath, file), text);
        } catch (Exception) {
        }
    }

    /// <summary>
    /// A missing file yields "", which callers treat as "nothing cached". Read errors on an
    /// existing file are not caught.
    /// </summary>
    public static string Read(string file) {
        string fp = Path.Combine(ConfigPath, file);
        if (!File.Exists(fp)) {
            return "";
        }
        return File.ReadAllText(fp);
    }

    /// <summary>
    /// When aehliche is true, this also deletes top-level files whose names start with file +
    /// "&amp;". For example, Delete("news", true) removes "news" and "news&amp;page=2".
    /// </summary>
    public static void Delete(string file, bool aehliche = false) {
        string fp = Path.Combine(ConfigPath, file);
        if (File.Exists(fp)) {
            File.Delete(fp);
        }
        if (aehliche) {
            DirectoryInfo d = new DirectoryInfo(ConfigPath);
            FileInfo[] Files = d.GetFiles();
            foreach (FileInfo file_ in Files) {
                if (file_.Name.StartsWith(file + "&")) {
                    file_.Delete();
                }
            }
        }
    }

    public static bool Exists(string file) {
        return File.Exists(Path.Combine(ConfigPath, file));
    }

    /// <summary>
    /// Decodes the Base64 text to bytes and reads them as UTF-8. Input that is not valid Base64
    /// throws FormatException.
    /// </summary>
    public static string Base64Decode(string base64EncodedData) {
        var base64EncodedBytes = System.Convert.FromBase64String(base64EncodedData);
        return System.Text.Encoding.UTF8.GetString(base64EncodedBytes);
    }

    /// <summary>
    /// Splits off the text before the first ch and leaves the rest after ch in txt. For example,
    /// txt "a=b=c" with "=" returns "a" and leaves "b=c". When ch is absent, the whole text is
    /// returned and txt becomes "".
    /// </summary>
    public static string Parse(ref string txt, string ch) {
        int i = txt.IndexOf(ch);
        if (i >= 0) {
            string r = txt.Substring(0, i);
            txt = txt.Substring(i + ch.Length);
            return r;
        } else {
            string r = txt;
            txt = "";
            return r;
        }
    }

    /// <summary>
    /// Takes the next line and drops a trailing carriage return, so both \n and \r\n line endings
    /// work.
    /// </summary>
    public static string ParseLine(ref string str) {
        string txt = Parse(ref str, "\n");
        if (txt.EndsWith("\r")) {
            return txt.Substring(0, txt.Length - 1);
        }
        return txt;
    }

    /// <summary>
    /// Returns the id of the last item in the cached list for this webservice, or "" when there is
    /// no cache or the list is empty.
    /// </summary>
    public static string GetLastID(string webservice) {
        string json = Read(webservice);
        if (string.IsNullOrEmpty(json)) {
            return "";
        }
        var list = ReadJson.ListItems(json);
        if (list.Count > 0) {
            return list[list.Count - 1].id;
        }
        return "";
    }

    /// <summary>
    /// Forwards with no POST body and does not wait for the returned task. Results arrive only
    /// through the callbacks.
    /// </summary>
    public static void CallWebservice(string webservice, WebserviceDelegate success = null, WebserviceDelegate error = null, bool cache = false, bool deltasync = false) {
        CallWebservice(webservice, null, success, error, cache, deltasync);
    }

    /// <summary>
    /// Sends a GET when postdata is null and a POST with a JSON body otherwise. Both can be
    /// cancelled through App.cts. The method sets App.status to "online" or "offline" and answers
    /// through success or error. Every path that returns gives true.
    /// </summary>
    public static async Task<bool> CallWebservice(string webservice, string postdata, WebserviceDelegate success, WebserviceDelegate error = null, bool cache = false, bool deltasync = false) {

        try {
            // "empty" answers at once with an empty JSON array and touches neither the network nor
            // the cache.
            if (webservice == "empty") {
                if (success != null) {
                    success("[]");
                }
                return true;
            }

            if (!init) {
                init = true;
            }

            HttpClient client = new HttpClient();

            client.MaxResponseContentBufferSize = int.MaxValue - 9;

            string lastid = "";
            List<ListItem> dataAlt = null;
            HttpResponseMessage response;
            if (postdata == null) {
                // Delta sync adds the id of the last cached item as lastid. The merge below runs
                // only when cache is also true. With deltasync alone, the partial reply is handed
                // on as it came.
                if (deltasync) {
                    string json_ = Read(webservice);
                    if (!string.IsNullOrEmpty(json_)) {
                        dataAlt = ReadJson.ListItems(json_);
                        if (dataAlt.Count > 0) {
                            lastid = dataAlt[dataAlt.Count - 1].id;
                        }
                    }
                }
                // A null webservice sends the request with no action parameter.
                Uri uri = GetUri((webservice == null ? null : "action=" + webservice + (!string.IsNullOrEmpty(lastid) ? ("&lastid=" + lastid) : "")));
                response = await client.GetAsync(uri, App.cts.Token);
            } else {
                var content = new StringContent(postdata, System.Text.Encoding.UTF8, "application/json");
                Uri uri = GetUri("action=" + webservice);
                response = await client.PostAsync(uri, content, App.cts.Token);
            }

            // On a non-success status, the cached copy (if cache is set and one exists) goes to
            // success and no error is raised.
            if (!response.IsSuccessStatusCode) {
                App.status = "offline";
                if (cache) {
                    string json = Read(webservice);
                    if (!string.IsNullOrEmpty(json)) {
                        if (success != null) {
                            success(json);
                        }
                        return true;
                    }
                }
                if (error != null) {
                    error("keine Daten empfangen, " + response.ReasonPhrase + " " + response.StatusCode.ToString());
                }
            } else {
                string json = await response.Content.ReadAsStringAsync();

                // Replies starting with "ERROR:" are not written to the cache, but they still
                // reach success, and App.status is set to "online".
                if (cache && !json.StartsWith("ERROR:")) {
                    // Merges the reply into the cached list. Ordinary items are appended. An item
                    // whose details is "#-" removes the first cached item with the same id. For
                    // example, cached ids 1,2,3 and a reply of [4, {id 2, "#-"}] give 1,3,4. The
                    // merged list is serialized again, stored, and passed to success.
                    if (!string.IsNullOrEmpty(lastid)) {
                        var list = ReadJson.ListItems(json);
                        foreach (ListItem item1 in dataAlt) {
                            // Every letter "u" is removed from the links of the previously cached
                            // items, but not from the new ones.
                            item1.link = item1.link.Replace("u", "");
                        }

                        foreach (ListItem item2 in list) {
                            if (item2.details != "#-") {
                                dataAlt.Add(item2);
                            } else {
                                foreach (ListItem item1 in dataAlt) {
                                    if (item2.id == item1.id) {
                                        // The break is needed because the foreach would throw on
                                        // its next step once the list it walks has changed.
                                        dataAlt.Remove(item1);
                                        break;
                                    }
                                }
                            }
                        }
                        json = Newtonsoft.Json.JsonConvert.SerializeObject(dataAlt);
                    }
                    Write(webservice, json);
                }
                App.status = "online";
                if (success != null) {
                    success(json);
                }
            }
        } catch (OperationCanceledException) {
            // On cancellation the status becomes "offline" and neither callback is called.
            App.status = "offline";
        } catch (Exception ex) {
            App.status = "offline";
            // The same cache fallback as for a failed status applies, so a cached reply hides the
            // exception from the caller.
            if (cache) {
                string json = Read(webservice);
                if (!string.IsNullOrEmpty(json)) {
                    if (success != null) {
                        success(json);
                    }
                    return true;
                }
            }
            // The exception is matched by type name only, so any exception type with these names
            // takes these branches. A SocketException reports an empty message. Any other
            // exception reports its message and type name.
            if (ex.GetType().Name == "UnknownHostException") {
                if (error != null) {
                    error("Für diese Funktion ist eine aktive Internet-Verbindung erforderlich.");
                }
            } else if (ex.GetType().Name == "WebException") {
                if (error != null) {
                    error("Für die Nutzung der App ist eine aktive Internet-Verbindung erforderlich.");
                }
            } else if (ex.GetType().Name == "SocketException") {
                if (error != null) {
                    error("");
                }
            } else {
                if (error != null) {
                    error(ex.Message + " (" + ex.GetType().Name + ")");
                }
            }
        }
        return true;
    }

    /// <summary>
    /// Blocks on the request and returns the body whatever the status code. Any exception turns
    /// into "". No cancellation token is passed.
    /// </summary>
    public static string CallWebserviceSync(string webservice) {

        try {
            if (!init) {
                init = true;
            }

            HttpClient client = new HttpClient();

            client.MaxResponseContentBufferSize = int.MaxValue - 9;

            Uri uri = GetUri((webservice == null ? null : "action=" + webservice));
            var response = client.GetAsync(uri).Result;
            return response.Content.ReadAsStringAsync().Result;
        } catch (Exception) {
            return "";
        }
    }

    /// <summary>
    /// Saves to filename as given, not under ConfigPath. All errors are swallowed.
    /// </summary>
    public static void Download(string url, string filename) {
        try {
            if (!init) {
                init = true;
            }
            WebClient webClient = new WebClient();
            webClient.DownloadFile(url, filename);
        } catch (Exception) {

        }
    }
    /// <summary>
    /// Returns "" on failure, which cannot be told apart from an empty body.
    /// </summary>
    public static string DownloadString(Uri url) {
        try {
            if (!init) {
                init = true;
            }
            WebClient webClient = new WebClient();
            string ret = webClient.DownloadString(url);
            return ret;
        } catch (Exception) {

        }
        return "";
    }

    /// <summary>
    /// The file is written under dst only once it has come whole with a success status. The
    /// success callback also fires after a failure if dst exists, so an older file counts as
    /// downloaded.
    /// </summary>
    public static async void DownloadFile(Uri uri, string dst, WebserviceDelegate0 success, WebserviceDelegate0 error = null) {
        try {
            // Headers are read first and the body is copied in 80 KB chunks, so the whole file is
            // never held in memory.
            using (var client = new HttpClient())
            using (var response = (await client.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, App.cts.Token)).EnsureSuccessStatusCode())
            using (Stream streamToReadFrom = await response.Content.ReadAsStreamAsync())
            using (Stream streamToWriteTo = File.Open(dst + ".part", FileMode.Create)) {
                await streamToReadFrom.CopyToAsync(streamToWriteTo, 80 * 1024, App.cts.Token);
            }
            // The move overwrites any existing dst.
            File.Move(dst + ".part", dst, true);
            if (success != null) {
                success();
            }
        } catch (OperationCanceledException) {
            // Cancellation reports an error even when an older dst exists, unlike the other
            // failures below.
            if (error != null) {
                error();
            }
        } catch (Exception) {
            if (File.Exists(dst)) {
                if (success != null) {
                    success();
                }
                return;
            }
            if (error != null) {
                error();
            }
        }
    }

    /// <summary>
    /// Tries the last known location first, then a fresh medium-accuracy fix with a 10-second
    /// timeout. Success and failure both go to success. Failures start with "error:". The numbers
    /// use the current culture, and a missing altitude leaves the text after the last slash empty,
    /// as in "48.1/11.5/".
    /// </summary>
    public static async void GetGeoPos(WebserviceDelegate success = null) {
        try {
            var request = new GeolocationRequest(GeolocationAccuracy.Medium, TimeSpan.FromSeconds(10));
            var cts = new CancellationTokenSource();
            var location = await Geolocation.GetLastKnownLocationAsync();
            if (location == null) {
                location = await Geolocation.GetLocationAsync(request, cts.Token);
            }
            if (location != null) {
                if (success != null) {
                    success(location.Latitude + "/" + location.Longitude + "/" + location.Altitude);
                }
            } else {
                if (success != null) {
                    success("error:unable to get location...");
                }
            }
        } catch (FeatureNotSupportedException) {
            if (success != null) {
                success("error:not supported on device");
            }
        } catch (FeatureNotEnabledException) {
            if (success != null) {
                success("error:not enabled on device");
            }
        } catch (PermissionException) {
            if (success != null) {
                success("error:permission exception");
            }
        } catch (Exception) {
            if (success != null) {
                success("error:unable to get location");
            }
        }
    }

    public static void SetFont(Label ctl) {
        if (!string.IsNullOrEmpty(Config.Font)) {
            ctl.FontFamily = Config.Font;
        }
        // Only Label gets the fixed size 14 when IsChiro is set. The other overloads only set the
        // font family, and an empty Config.Font keeps the control's default.
        if (IsChiro) {
            ctl.FontSize = 14;
        }
    }

    public static void SetFont(Button ctl) {
        if (!string.IsNullOrEmpty(Config.Font)) {
            ctl.FontFamily = Config.Font;
        }
    }

    public static void SetFont(Span ctl) {
        if (!string.IsNullOrEmpty(Config.Font)) {
            ctl.FontFamily = Config.Font;
        }
    }

    public static void SetFont(Picker ctl) {
        if (!string.IsNullOrEmpty(Config.Font)) {
            ctl.FontFamily = Config.Font;
        }
    }

    public static void SetFont(DatePicker ctl) {
        if (!string.IsNullOrEmpty(Config.Font)) {
            ctl.FontFamily = Config.Font;
        }
    }

    public static void SetFont(Entry ctl) {
        if (!string.IsNullOrEmpty(Config.Font)) {
            ctl.FontFamily = Config.Font;
        }
    }

    public static void SetFont(SearchBar ctl) {
        if (!string.IsNullOrEmpty(Config.Font)) {
            ctl.FontFamily = Config.Font;
        }
    }

    public static void SetFont(Editor ctl) {
        if (!string.IsNullOrEmpty(Config.Font)) {
            ctl.FontFamily = Config.Font;
        }
    }

    public static void SetFont(RadioButton ctl) {
        if (!string.IsNullOrEmpty(Config.Font)) {
            ctl.FontFamily = Config.Font;
        }
    }

    public static void SetStdColors() {
        // Applies only on iOS with Config.SwitchDarkMode on. The theme is read when this is
        // called, so a later theme change needs another call.
        if (Config.SwitchDarkMode && iOS) {
            bool dark = Microsoft.Maui.Controls.Application.Current.RequestedTheme == AppTheme.Dark;
            AppColors.Add("back", dark ? Colors.Black : Colors.White);
            AppColors.Add("text", dark ? Colors.White : Color.FromArgb("202020"));
            AppColors.Add("menuback", dark ? Colors.Black : Colors.White);
            AppColors.Add("menutext", dark ? Colors.White : Color.FromArgb("404040"));
        }
    }

    /// <summary>
    /// In-memory string settings. GetProperty turns a missing key or a null value into "".
    /// </summary>
    public static Dictionary<string, string> properties = new Dictionary<string, string>();

    public static string GetProperty(string key) {
        if (!properties.ContainsKey(key)) {
            return "";
        }
        if (properties[key] == null) {
            return "";
        }
        return properties[key];
    }

    /// <summary>
    /// Inserts the key if it is new and overwrites it otherwise.
    /// </summary>
    public static void SetProperty(string key, string value) {
        if (properties.ContainsKey(key)) {
            properties[key] = value;
        } else {
            properties.Add(key, value);
        }
    }

    /// <summary>
    /// Deletes the files directly in the given folder, except token.txt, pushtoken.txt, auth.txt
    /// and config.txt. Called with no argument, it then clears and removes the four named
    /// subfolders with all their contents. A folder that does not exist is skipped. Other
    /// subfolders of the root are left alone.
    /// </summary>
    public static void CacheLoeschen(string verz = "") {
        string path = Path.Combine(Common.ConfigPath, verz);
        if (!Directory.Exists(path)) {
            return;
        }
        DirectoryInfo di = new DirectoryInfo(path);
        FileInfo[] Files = di.GetFiles();
        foreach (FileInfo file in Files) {
            if (file.Name != "token.txt" && file.Name != "pushtoken.txt" && file.Name != "auth.txt" && file.Name != "config.txt") {
                file.Delete();
            }
        }
        if (verz == "") {
            CacheLoeschen("Dateien");
            CacheLoeschen("Icons");
            CacheLoeschen("Chat-Bilder");
            CacheLoeschen("Bildergalerie");
        } else {
            di.Delete(true);
        }
    }

    /// <summary>
    /// The FontSize setting maps to a margin: a value starting with "k" gives 2, one starting with
    /// "g" gives 10, and anything else gives 6.
    /// </summary>
    public static int GetSizeMargin() {
        string p = App.mainLayout.configuration.Get("FontSize", "");
        int f = 1;
        if (p.StartsWith("k")) {
            f--;
        }
        if (p.StartsWith("g")) {
            f++;
        }
        if (f < 0) {
            return 0;
        } else if (f == 0) {
            return 2;
        } else if (f >= 2) {
            return 10;
        }
        return 6;
    }

    /// <summary>
    /// Starts at 13 plus offset, takes 4 for a setting starting with "k" and adds 3 for one
    /// starting with "g". For example, offset 2 with a "g…" setting gives 18.
    /// </summary>
    public static double GetFontSize(System.Type type, int offset = 0) {
        double size = 13 + offset;
        string p = App.mainLayout.configuration.Get("FontSize", "");
        if (p.StartsWith("k")) {
            size -= 4;
        }
        if (p.StartsWith("g")) {
            size += 3;
        }
        return size;
    }

    /// <summary>
    /// Copies from the stream's current position in 16 KB chunks. The returned stream is left at
    /// its end, so set Position to 0 before reading it.
    /// </summary>
    public static MemoryStream StreamToMemory(Stream stream) {
        byte[] buffer = new byte[16 * 1024];
        MemoryStream ms = new MemoryStream();
        int read;
        while ((read = stream.Read(buffer, 0, buffer.Length)) > 0) {
            ms.Write(buffer, 0, read);
        }
        return ms;
    }

    /// <summary>
    /// The stream is rewound to 0, so it is ready to read.
    /// </summary>
    public static MemoryStream BytesToStream(Byte[] bytes) {
        MemoryStream stream = new MemoryStream();
        stream.Write(bytes, 0, bytes.Length);
        stream.Position = 0;
        return stream;
    }

    /// <summary>
    /// Rewinds ms and writes its whole content, whatever its position was. An existing file is
    /// replaced.
    /// </summary>
    public static void SaveStreamToFile(MemoryStream ms, string filename) {
        using (FileStream output = new FileStream(filename, FileMode.Create, System.IO.FileAccess.Write)) {
            Byte[] buffer = new byte[ms.Length];
            ms.Position = 0;
            ms.Read(buffer, 0, (int)ms.Length);
            output.Write(buffer, 0, buffer.Length);
        }
    }

    /// <summary>
    /// Socket errors are ignored. Any other exception's message and stack trace are sent,
    /// URI-escaped, as the action of a webservice call, and also shown in an alert.
    /// </summary>
    public static void AlertFehler(string nr, Exception ex) {
        if (ex is System.Net.Sockets.SocketException) {
            return;
        }
        CallWebservice("exeption:" + Uri.EscapeDataString(ex.Message + "\r\n" + ex.StackTrace));
        var cmd = new TelroRelCmd();
        cmd.Alert("Fehler! " + nr, ex.Message + "\n" + ex.StackTrace);
    }

    /// <summary>
    /// "iconfont:" (9 characters) marks a MaterialIcons glyph drawn in the given color. Any other
    /// text becomes an ImageSource through its implicit conversion from string.
    /// </summary>
    public static ImageSource GetImageSource(string icon, Color color) {
        if (!icon.StartsWith("iconfont:")) {
            return icon;
        }
        return new FontImageSource {
            FontFamily = "MaterialIcons",
            Glyph = icon.Substring(9),
            Color = color
        };
    }

    public static void ClearBadge() {
        SetBadge(0);
    }

    /// <summary>
    /// Null or empty text clears the badge. Otherwise the text must parse as Int32, or Convert
    /// throws.
    /// </summary>
    public static void SetBadge(string count) {
        if (string.IsNullOrEmpty(count)) {
            Common.ClearBadge();
            return;
        }
        Common.SetBadge(Convert.ToInt32(count));
    }

    public static void SetBadge(int count) {
        var cmd = new TelroRelCmd();
        cmd.SetIconBadge(count);
    }

    /// <summary>
    /// A missing "page" property reads as "", so push counts as on unless "nopush" appears.
    /// </summary>
    public static bool IsPush() {
        return !GetProperty("page").Contains("nopush");
    }

    /// <summary>
    /// Empty or null gives 0. Text that is not a number throws FormatException.
    /// </summary>
    public static int ToInt(string txt) {
        if (string.IsNullOrEmpty(txt)) {
            return 0;
        }
        return Convert.ToInt32(txt);
    }

    /// <summary>
    /// Translates only when Config.Url contains "/mbs/". For example, "Bild" gives "Image". Words
    /// not in the list come back prefixed with "?", and with other URLs the text is returned
    /// unchanged.
    /// </summary>
    public static string Dict(string txt) {
        if (!Config.Url.Contains("/mbs/")) {
            return txt;
        }
        if (txt == "Treffer") {
            return "Hits";
        }
        if (txt == "Kamera") {
            return "Camera";
        }
        if (txt == "Bild") {
            return "Image";
        }
        if (txt == "Bilder") {
            return "Images";
        }
        if (txt == "Dokument") {
            return "Document";
        }
        if (txt == "Datei") {
            return "File";
        }
        return "?" + txt;
    }

    /// <summary>
    /// True when Config.Url contains either of two host fragments. SetFont(Label) uses this flag.
    /// </summary>
    public static bool IsChiro {
        get {
            return Config.Url.Contains("health-one.example") || Config.Url.Contains("health-two.example");
        }
    }

    /// <summary>
    /// Tested the same way, by substring on Config.Url.
    /// </summary>
    public static bool IsMSC {
        get {
            return Config.Url.Contains("club-two") || Config.Url.Contains("demo_club_two_system");
        }
    }


}
