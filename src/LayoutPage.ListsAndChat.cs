/*
 * Turns JSON list data into colored list rows, builds the chat feed as ChatItem entries, and
 * provides helpers for buttons, grid layout and text placeholders. In ListViewBuildList, rows are
 * filtered by search words and colored by template, and remote icons are cached in the background.
 * ChatAddRow splits each message into date headers, formatted text with tappable links, images,
 * videos, invitation buttons and a closing entry, all appended to chatItems through AddToChat,
 * which honors the chatInsert position. Image file names pass through GetFilename and
 * CombineInFolder, and the image builders download missing files synchronously. For Grid layouts,
 * AddLayout only queues views in gridViews; GenerateGrid places them later, and SetEnter only
 * hooks Entry views that are already queued.
 */
using System;
using CommunityToolkit.Maui.Views;
using FFImageLoading.Maui;
using System.Diagnostics;
using System.Text.RegularExpressions;

namespace TelroRel
{
    // Dynamische Layoutseite erstellen für layout=* mit oder ohne Items
    public partial class LayoutPage
    {
        /// <summary>
        /// Given savefiles, http icons already cached are replaced by their local file; if any is
        /// missing, a background task fetches every http icon still in the result. On an exception
        /// the result keeps the items added so far, plus one "Fehler" item carrying the message,
        /// and the error is reported. A null or empty json gives an empty list.
        /// </summary>
        private List<ListItem> ListViewBuildList(string json, string suche = null, string template = null, string savefiles = null)
        {
            var data = new List<ListItem>();
            try
            {
                if (!String.IsNullOrEmpty(json))
                {
                    var dt = ReadJson.ListItems(json);
                    var loadfiles = false;

                    // Search words are split on single spaces; the empty pieces that come from
                    // double spaces are skipped below. An item is kept only if every word occurs
                    // in caption or details. Only the item text is lowered here; the callers
                    // hand in the search words lowered.
                    var suchteile = String.IsNullOrEmpty(suche) ? null : suche.Split(' ');
                    foreach (var dtitem in dt)
                    {
                        // Null caption or details become empty, so the lowered Contains search
                        // below and later consumers never see null.
                        if (dtitem.caption == null) dtitem.caption = "";
                        if (dtitem.details == null) dtitem.details = "";

                        if (!String.IsNullOrEmpty(suche))
                        {
                            var suchok = true;
                            foreach (var suchwort in suchteile)
                            {
                                if (String.IsNullOrEmpty(suchwort.Trim())) continue;
                                // Example: suche "max  berlin" gives the parts "max", "" and
                                // "berlin". The empty part is skipped, and the item survives only
                                // if "max" occurs in caption or details and "berlin" does too, in
                                // either field.
                                if (!dtitem.caption.ToLower().Contains(suchwort.Trim()) && !dtitem.details.ToLower().Contains(suchwort.Trim()))
                                {
                                    suchok = false;
                                    break;
                                }
                            }
                            if (!suchok) continue;
                        }

                        // The item color may be a comma list; the third argument picks the entry.
                        // For "table", entry 0 is text and 1 is background. For "box" and the
                        // default, 0 is caption, 1 is details and 2 is background. Example:
                        // "#ff0000,,#00ff00" in the default template gives a red caption,
                        // AppColors.Text for details because the entry is empty, and a green
                        // background.
                        if (template == "table")
                        {
                            dtitem.captioncolor = GetItemColor(dtitem.color, AppColors.ButtonText, 0);
                            dtitem.backgroundcolor = GetItemColor(dtitem.color, AppColors.ButtonBack, 1);
                        }
                        else if (template == "box")
                        {
                            dtitem.captioncolor = GetItemColor(dtitem.color, Colors.Black, 0);
                            dtitem.detailscolor = GetItemColor(dtitem.color, AppColors.Text, 1);
                            dtitem.backgroundcolor = GetItemColor(dtitem.color, Colors.White, 2);
                        }
                        else
                        {
                            dtitem.captioncolor = GetItemColor(dtitem.color, AppColors.Text, 0);
                            dtitem.detailscolor = GetItemColor(dtitem.color, AppColors.Text, 1);
                            dtitem.backgroundcolor = GetItemColor(dtitem.color, AppColors.Back, 2);
                        }

                        // Only the presence of "/" decides, so any URL or file path counts as an
                        // image symbol, and any other icon text counts as a character.
                        if (dtitem.icon == null || !dtitem.icon.Contains("/"))
                        {
                            dtitem.tintcolor = AppColors.Text;  // Sonderzeichen einfärben
                        }
                        else
                        {
                            dtitem.tintcolor = Colors.Transparent;      // nicht einfärben beim Symbol
                        }

                        if (savefiles != null && !String.IsNullOrEmpty(dtitem.icon))
                        {
                            if (dtitem.icon.StartsWith("http"))
                            { // externes Werbebild zwischenspeichern
                                // The local name comes from the URL's last segment, or from extra3
                                // when it starts with savefiles. If that file exists the row uses
                                // it at once; otherwise the row keeps the URL for this build.
                                var dfile = GetImageFileName(dtitem.icon, savefiles, dtitem.extra3);
                                if (Common.Exists(dfile))
                                {
                                    dtitem.icon = dfile;
                                }
                                else
                                {
                                    loadfiles = true;
                                }
                            }
                        }

                        // Selected rows get the same color as their normal background.
                        dtitem.selectedcolor = dtitem.backgroundcolor;
                        if (!String.IsNullOrEmpty(dtitem.swipecolor1))
                        {
                            // Swipe colors use pos -1, so the whole string is parsed as a single
                            // color; an empty or unparsable value ends up light gray.
                            dtitem.swipecolor1c = GetItemColor(dtitem.swipecolor1, Colors.LightGray, -1);
                        }
                        if (!String.IsNullOrEmpty(dtitem.swipecolor2))
                        {
                            dtitem.swipecolor2c = GetItemColor(dtitem.swipecolor2, Colors.LightGray, -1);
                        }
                        if (!String.IsNullOrEmpty(dtitem.swipecolor3))
                        {
                            dtitem.swipecolor3c = GetItemColor(dtitem.swipecolor3, Colors.LightGray, -1);
                        }

                        data.Add(dtitem);
                    }

                    // The task starts after the list is built and does not change any item.
                    // Downloaded files are only picked up by a later build that finds them on
                    // disk. Rows already switched to a local file no longer start with "http" and
                    // are skipped, and rows removed by the search are never downloaded.
                    if (loadfiles)
                    {
                        var task = new System.Threading.Tasks.Task(() =>
                        {
                            foreach (var dtitem in data)
                            {
                                if (!String.IsNullOrEmpty(dtitem.icon) && dtitem.icon.StartsWith("http"))
                                {
                                    GetImageFile(dtitem.icon, savefiles, dtitem.extra3);
                                }
                            }
                        });
                        task.Start();
                    }

                }
            }
            catch (Exception ex)
            {
                var dtitem = new ListItem();
                dtitem.caption = "Fehler";
                dtitem.details = ex.Message;
                // JSON, message and stack trace are joined with CRLF and URL-escaped into one
                // report string.
                Common.CallWebservice("exeption:" + Uri.EscapeDataString(json + "\r\n" + ex.Message + "\r\n" + ex.StackTrace));
                data.Add(dtitem);
            }
            return data;
        }

        // Farbe holen
        // Param kann string oder ControlItem sein, 'color' darf auch #-Liste mit x Farben sein pos=0,1,2...
        public static Color GetItemColor(object parameter, Color defaultcolor, int pos = -1)
        {
            // A string or ControlItem is accepted; any other type gives defaultcolor. With pos -1
            // the whole string is one color. Otherwise it is split on commas and the entry at pos
            // is used. Missing, empty or unparsable entries fall back to defaultcolor, because
            // parse exceptions are caught. Example: "#000000,#ffffff" gives white for pos 1 and
            // the default for pos 2.
            if (parameter == null) return defaultcolor;

            string color;
            if (parameter is string)
            {
                color = (parameter as string);
            } else if (parameter is ControlItem)
            {
                color = (parameter as ControlItem).color;
            } else return defaultcolor;

            if (String.IsNullOrEmpty(color)) return defaultcolor;

            try
            {
                if (pos == -1)
                {   // nur 1-farbig
                    if (color != "")
                    {
                        return Color.FromArgb(color);
                    }
                } else
                {
                    var farben = color.Split(',');
                    if (farben.Length > pos && !String.IsNullOrEmpty(farben[pos]))
                    {
                        return Color.FromArgb(farben[pos]);
                    }
                }
            }
            catch (Exception ex) { } 
            return defaultcolor;
        }


        // Bild speichern unter
        private string GetImageFileName(string url, string subpfad, string extra = null)
        {
            // When extra starts with subpfad, extra is taken as a path below ConfigPath and the
            // URL is ignored. Otherwise the name is cut from the URL, cleaned, and resolved in the
            // download folder.
            var path = new TelroRelCmd().GetDownloadPath(subpfad);
            if (extra != null && extra.StartsWith(subpfad))
            {       // aus Configpath
                return CombineInFolder(Common.ConfigPath, extra);
            }
            // Keeps only the text after the last "/": "a/b/c.png" becomes "b/c.png" and then
            // "c.png".
            while (url.Contains("/"))
            {
                url = url.Substring(url.IndexOf("/") + 1);
            }

            if (url.StartsWith("?"))
            {
                Common.Parse(ref url, "id=");   // id wegwerfen
            }
            // The replacement happens before the "bilder_" prefix check, so names carrying that
            // sequence are handled by the prefix branch too.
            url = url.Replace("~|~", "_"); // Bildername aus fileuploader mit IVR-Code
            if (url.StartsWith("bilder_"))
            {       // Bildername aus fileuploader 
                Common.Parse(ref url, "_"); // bilder_
                Common.Parse(ref url, "_"); // ID (oder Verz bei doka)
            }
            // Going through GetFilename keeps the name inside the download folder and creates the
            // .nomedia marker on non-iOS devices.
            return GetFilename(subpfad, url);
        }
        // Bild runterladen und in neuem Dateinamen speichern
        // ACHTUNG: zunächst nur für ios,android testen
        private string GetImageFile(string url, string subpfad, string extra = null)
        {
            // Without filesystem permission this returns an empty string and downloads nothing. An
            // existing target file is never downloaded again. Download errors are reported, and
            // the path is returned whether or not the file arrived. The call blocks its thread;
            // ListViewBuildList runs it inside its background task.
            var hlp = new TelroRelCmd();
            if (!hlp.HasPermissionFilesystem()) return "";

            var path = hlp.GetDownloadPath(subpfad);
            string dfile;
            if (extra != null && extra.StartsWith(subpfad))
            {       // aus Configpath
                dfile = CombineInFolder(Common.ConfigPath, extra);
            } else
            {
                dfile = GetImageFileName(url, subpfad);
            }
            if (!Common.Exists(dfile))
            {
                try
                {
                    using (var webclient = new System.Net.WebClient())
                        webclient.DownloadFile(url, dfile);
                }
                catch (Exception ex)
                {
                    Common.CallWebservice("exeption:" + Uri.EscapeDataString(ex.Message + "\r\n" + ex.StackTrace));
                }
            }
            return dfile;
        }


        /// <summary>
        /// The vor argument carries the last header between calls, so consecutive messages with the
        /// same first ten caption characters share one header. The caption must have at least ten
        /// characters. Rows whose details are "#-" add nothing and leave vor unchanged.
        /// </summary>
        private void ChatAddRow(ListItem itm, ref string vor)
        {
            if (itm.details == "#-") return;    // soll nicht dargestellt werden (etwa für cooldown bei wk)

            // Example: if vor already holds the same ten-character prefix as this caption, no
            // header is added; the first row of a new prefix adds one as a text-only item with no
            // list item.
            if (vor == "" || vor != itm.caption.Substring(0, 10))
            {
                AddTextToChat(null, itm.caption.Substring(0, 10));
            }
            vor = itm.caption.Substring(0, 10);

            // Rows with link "i" add only their details as a small text item. They skip the
            // bubble, buttons, attachments and the closing "#" entry, but still count for the
            // header above.
            if (itm.link == "i")
            {   // simple Anzeige des Texts in hellgrau
                AddTextToChat(itm, itm.details);
                return;
            }
            var text = itm.details;

            // BILD: enthält (1) name, (2) width, (3) height für Bilderanzeige
            string bild = null;
            // Example: details "#BILD:x.jpg|Hallo" gives bild "x.jpg" and text "Hallo". Everything
            // before the first "|" is taken as the image name.
            if (text.StartsWith("#BILD:"))
            {
                bild = text.Substring(6, text.IndexOf('|') - 6);
                text = text.Substring(text.IndexOf('|') + 1);
            }
            // A link containing "l" makes the bubble type "l", with the ChatOther color; all other
            // rows become "r", with the ChatMe color.
            var inout = itm.link.Contains("l");
            var fs = new FormattedString();
            // The part of the caption after its first ten characters is shown, trimmed, in
            // ChatDate color ahead of the text.
            if (!String.IsNullOrEmpty(itm.caption) && itm.caption.Length > 10)
            {
                fs.Spans.Add(AddSpan(itm.caption.Substring(10).Trim(), inout ? "" : "r", AppColors.ChatDate));
            }
            // A "u" in link appends a bold " - NEU" marker after the caption part.
            if (itm.link.Contains("u"))
            {
                fs.Spans.Add(AddSpan(" - NEU", "b", AppColors.ChatNewMark));
            }
            if (!String.IsNullOrEmpty(text))
            {
                fs.Spans.Add(AddSpan("\n", ""));    // neue Zeile für Text
                // The text is split into plain and link sections; sections with empty text are
                // dropped.
                var ss = ProcessString(text);
                foreach (var s in ss)
                {
                    if (!string.IsNullOrEmpty(s.Text))
                    {
                        fs.Spans.Add(AddSpan(s));
                    }
                }
            }
            AddFormatToChat(itm, fs, inout ? "l" : "r", null, bild);

            if (itm.controls != null && itm.controls.Count > 0)
            {
                foreach (var ctl in itm.controls)
                {       // nur Buttons unterstützen inkl. babber
                    // Only button controls whose webservice starts with "einladungannehmen" become
                    // chat buttons; every other control is ignored.
                    if (ctl.type == "button" && ctl.webservice.StartsWith(@"einladungannehmen"))
                    {
                        AddButtonToChat(itm, ctl);
                    }
                }
            }

            // The #BILD image becomes attachment 0, so its image item gets the plain row id. Lines
            // of attachments are numbered from 1, with empty lines skipped, so image ids get the
            // suffixes "-1", "-2" and so on. Video items never get a suffix.
            if (bild != null)
            {
                AddChatAttachment(itm, bild, 0);
            }
            if (!String.IsNullOrEmpty(itm.attachments))
            {
                var nr = 1;
                var bilder = itm.attachments.Split('\n');
                foreach (var b in bilder)
                {
                    if (b != "")
                    {
                        AddChatAttachment(itm, b, nr++);
                    }
                }
            }
            AddBackButtonToChat(itm);
        }

        /// <summary>
        /// Names ending in ".mp4" become a video item that plays the full URL. Other names get a
        /// preview URL whose width is the page width minus 160, plus a tappable full URL. The image
        /// is cached under "Chat-Bilder" with a height of 200.
        /// </summary>
        private void AddChatAttachment(ListItem itm, string bild, int nr)
        {
            if (bild.EndsWith(".mp4"))
            {
                var fullUrlV = new Uri(Common.Url + "?bild=" + bild);
                AddVideoToChat(itm, fullUrlV);

                return;
            }
            var previewUrl = new Uri(Common.Url + "?bild=" + bild + "&width=" + (Application.Current.MainPage.Width - 160).ToString());
            var fullUrl = new Uri(Common.Url + "?bild=" + bild);
            var img = GetFFImage(previewUrl, fullUrl, "Chat-Bilder", bild, 200);
            AddImageToChat(itm, img, fullUrl, bild, nr);
        }


        // Holt Dateinamen im Download-Verzeichnis
        // subpfad: 0-Dateien, 1-Icons, 2-Chat-Bilder, 3-Bildergalerie
        private string GetFilename(string subpfad, string filename)
        {
            // The .nomedia check runs on every non-iOS call, so the first file resolved for a
            // folder creates the marker. The returned name is then confined to the folder.
            var path = new TelroRelCmd().GetDownloadPath(subpfad);
            if (!Common.iOS)
            {
                var nm = Path.Combine(path, ".nomedia");
                if (!Common.Exists(nm))
                {       // .medianame anlegen um aussen liegende jpg/png im Fotoverzeichnis zu verstecken
                    Common.Write(nm, "");
                }
            }
            return CombineInFolder(path, filename);
        }

        // Dateiname innerhalb des Verzeichnisses halten, sonst nur den reinen Dateinamen verwenden
        private static string CombineInFolder(string folder, string name)
        {
            // The joined path is kept only if its full form lies under the folder; otherwise only
            // the file-name part of name is used. Example: folder "/d" with name "../x/y.png"
            // resolves to "/x/y.png", which is outside, so the result is "/d/y.png". A rooted name
            // "/e/a" replaces the folder in Path.Combine and likewise ends up as "/d/a".
            var combined = Path.Combine(folder, name);
            var root = Path.GetFullPath(String.IsNullOrEmpty(folder) ? "." : folder);
            // The trailing separator stops a sibling such as "/data2" from passing as inside
            // "/data". An empty folder is resolved against the current directory.
            if (!Path.EndsInDirectorySeparator(root)) root += Path.DirectorySeparatorChar;
            if (Path.GetFullPath(combined).StartsWith(root, StringComparison.Ordinal)) return combined;
            return Path.Combine(folder, Path.GetFileName(name));
        }

        /// <summary>
        /// If the cached file exists, it is shown at once. Otherwise uriPreview is downloaded into
        /// that file before returning. When the download leaves no file or an empty one, the image
        /// has no source. In both paths, a positive height sets the minimum and requested height,
        /// and the optional resize handler and the tap that opens uriFull are attached.
        /// </summary>
        private Microsoft.Maui.Controls.Image GetImage(Uri uriPreview, Uri uriFull, string subpfad, string filename, long height, EventHandler handler = null)
        {
            var file = GetFilename(subpfad, filename);
            var img = new Microsoft.Maui.Controls.Image { Aspect = Aspect.AspectFit };
            if (height > 0)
            {
                img.MinimumHeightRequest = height;
            }
            if (height > 0)
            {
                img.HeightRequest = height;
            }
            TapGestureRecognizer tgr = null;
            if (uriFull != null)
            {
                tgr = new TapGestureRecognizer();
                tgr.Tapped += (s, e) =>
                {
                    Common.OpenUrl(uriFull);
                };
            }
            if (Common.Exists(file))
            {
                img.Source = ImageSource.FromFile(file);
                // bei Änderung des layouts kommt Größenanpassung (z.B. Menue öffnen, Geräteänderung), da sich 100% width von parent ändert und .HeightRequest ändert sich
                if (handler != null) img.SizeChanged += handler;       // https://stackoverflow.com/questions/35734856/resize-xamarin-image-when-container-size-changes
                if (uriFull != null) img.GestureRecognizers.Add(tgr);
            } else
            {
                Common.Download(uriPreview.AbsoluteUri, file); // synchron
                var fi = new FileInfo(file);
                // A zero-length file is deleted, so the next call finds no file and tries the
                // download again instead of showing an empty image.
                if (fi.Exists && fi.Length > 0)
                {
                    img.Source = ImageSource.FromFile(file);
                }
                else if (fi.Exists)
                {       // bei Fehler bleibt leeres file 
                    fi.Delete();
                }
                if (handler != null) img.SizeChanged += handler;
                if (uriFull != null) img.GestureRecognizers.Add(tgr);
            }

            return img;
        }

        /// <summary>
        /// Follows the same cache-or-download steps as GetImage but returns an FFImageLoading
        /// CachedImage. In this code it is the builder used for chat attachments.
        /// </summary>
        private CachedImage GetFFImage(Uri uriPreview, Uri uriFull, string subpfad, string filename, long height, EventHandler handler = null)
        {
            var file = GetFilename(subpfad, filename);
            var img = new CachedImage { Aspect = Aspect.AspectFit };
            if (height > 0)
            {
                img.MinimumHeightRequest = height;
            }
            if (height > 0)
            {
                img.HeightRequest = height;
            }
            TapGestureRecognizer tgr = null;
            if (uriFull != null)
            {
                tgr = new TapGestureRecognizer();
                tgr.Tapped += (s, e) =>
                {
                    Common.OpenUrl(uriFull);
                };
            }
            if (Common.Exists(file))
            {
                img.Source = ImageSource.FromFile(file);
                // bei Änderung des layouts kommt Größenanpassung (z.B. Menue öffnen, Geräteänderung), da sich 100% width von parent ändert und .HeightRequest ändert sich
                if (handler != null) img.SizeChanged += handler;       // https://stackoverflow.com/questions/35734856/resize-xamarin-image-when-container-size-changes
                if (uriFull != null) img.GestureRecognizers.Add(tgr);
            } else
            {
                Common.Download(uriPreview.AbsoluteUri, file); // synchron
                var fi = new FileInfo(file);
                // An empty file is removed so a later call retries the download.
                if (fi.Exists && fi.Length > 0)
                {
                    img.Source = ImageSource.FromFile(file);
                }
                else if (fi.Exists)
                {       // bei Fehler bleibt leeres file 
                    fi.Delete();
                }
                if (handler != null) img.SizeChanged += handler;
                if (uriFull != null) img.GestureRecognizers.Add(tgr);
            }

            return img;
        }

        /// <summary>
        /// The id is the list item's id, with "-n" added for attachment n above 0. A chatInsert of
        /// 0 appends. Otherwise the item goes to index chatInsert-1 and the counter advances, so a
        /// batch keeps its order: starting at 1, the first item lands at index 0 and the second at
        /// index 1.
        /// </summary>
        private void AddToChat(ChatItem itm, int attnr = 0)
        {
            if (itm.Item != null)
            {
                itm.id = itm.Item.id + (attnr == 0 ? "" : ("-" + attnr.ToString()));
            }
            if (chatInsert == 0)
            {
                chatItems.Add(itm);
            }
            else
            {
                chatItems.Insert(chatInsert - 1, itm);
                chatInsert++;
            }
        }

        private void AddTextToChat(ListItem listitem, string txt)
        {
            // Null or empty text adds nothing. The span uses font size offset -2 and type "", so
            // it gets no bubble color. The text is also stored in Vor.
            if (String.IsNullOrEmpty(txt)) return;

            var fsa = new FormattedString();
            fsa.Spans.Add(AddSpan(txt, "", null, -2));
            AddFormatToChat(listitem, fsa, "", txt);
        }

        private void AddFormatToChat(ListItem listitem, FormattedString fs, string typ, string vor = null, string bild = null)
        {
            // Typ "l" and "r" get bubble colors; all other types leave Color unset.
            var newItem = new ChatItem
            {
                Typ = typ,
                Text = fs,
                Vor = vor,
                Item = listitem
            };
            if (bild != null)
            {
                // This full URL has the form Url + "bilder/" + name, whereas AddChatAttachment
                // builds its full URLs with "?bild=".
                newItem.FullUrl = new Uri(Common.Url + "bilder/" + bild);
            }

            if (typ == "l")
            {
                newItem.Color = AppColors.ChatOther;
            }
            if (typ == "r")
            {
                newItem.Color = AppColors.ChatMe;
            }

            AddToChat(newItem);
        }

        private void AddImageToChat(ListItem listitem, CachedImage img, Uri fullUrl, string filename, int attnr = 0)
        {
            // ImageSource is copied from the image when the item is created, so it is null when
            // the preview download produced nothing. Filename is resolved again under
            // "Chat-Bilder".
            var newItem = new ChatItem
            {
                Typ = "i",
                Image = img,
                ImageSource = img.Source,

                FullUrl = fullUrl,
                Filename = GetFilename("Chat-Bilder", filename),
                Item = listitem
            };
            AddToChat(newItem, attnr);
        }

        private void AddVideoToChat(ListItem listitem, Uri fullUrl)
        {
            // No attachment number is passed, so the video item shares the plain row id.
            var newItem = new ChatItem
            {
                Typ = "v",
                FullUrl = fullUrl,
                VideoSrc = MediaSource.FromUri(fullUrl),
                Item = listitem
            };
            AddToChat(newItem);
        }

        private void AddButtonToChat(ListItem listitem, ControlItem ctl)
        {
            // The command sends the control to ButtonClick, and its can-execute delegate always
            // returns true.
            var newItem = new ChatItem
            {
                Typ = "b",
                ButtonText = ctl.caption,

                Command = new Command(() =>
                {
                    ButtonClick(ctl);
                }, 
                () => { // cant_execute
                    return true;
                }),

                Item = listitem
            };
            AddToChat(newItem);
        }

        private void AddBackButtonToChat(ListItem listitem)
        {
            // This "#" entry closes every shown message except hidden rows and "i" rows.
            var newItem = new ChatItem
            {
                Typ = "#",
                Item = listitem
            };
            AddToChat(newItem);
        }


        // ------------ Parameter-Layout ------------

        // Button
        // ACHTUNG: Parameter-Layout gibt bei ohne angabe HeightRequest 44 (50 bei iOS) zurück
        public static Microsoft.Maui.Controls.Button GetButton(string caption = "", ControlItem ctl = null)
        {
            // Text color comes from entry 0 of the control's color list and background from entry
            // 1, with the app button colors as defaults. The properties buttonfontsize and
            // buttonradius are converted with Convert.ToInt32, so a non-integer value throws a
            // FormatException. Any non-empty buttonfontbold value turns on bold.
            var btn = new Microsoft.Maui.Controls.Button();
            btn.Text = caption;

            AutomationProperties.SetIsInAccessibleTree(btn, true);
            AutomationProperties.SetHelpText(btn, btn.Text);

            btn.TextColor = GetItemColor(ctl, AppColors.ButtonText, 0);     // fixe Farbe
            btn.BackgroundColor = GetItemColor(ctl, AppColors.ButtonBack, 1);     // fixe Farbe

            Common.SetFont(btn);
            var fs = Common.GetProperty("buttonfontsize");
            if (!String.IsNullOrEmpty(fs))
            {
                btn.FontSize = Convert.ToInt32(fs);
            }
            if (!String.IsNullOrEmpty(Common.GetProperty("buttonfontbold")))
            {
                btn.FontAttributes = FontAttributes.Bold;
            }

            var rundung = Common.GetProperty("buttonradius");
            if (!String.IsNullOrEmpty(rundung))
            {
                btn.CornerRadius = Convert.ToInt32(rundung);
            }

            return btn;
        }

        private Microsoft.Maui.Controls.View GetButtonX(string caption, string icon, string badge, ControlItem ctl = null, EventHandler fkt = null, string margin = "0,0,5,2")
        {
            // The control's caption is overwritten, and its name and value are set to empty.
            // Because value is "", GetButtonGrid gets "" instead of "arrowright1.png" and never
            // calls SetEnter. Tapping calls fkt with null arguments rather than ButtonClick. With
            // the "border" config, the grid gets margin "0" and is wrapped in a Border that takes
            // its margin from the control config.
            var border = ctl != null && ctl.HasConfig("border");
            ctl.caption = caption;
            ctl.name = "";
            ctl.value = "";
            var gb = GetButtonGrid(ctl, icon, Replace(badge), false, border ? "0" : margin);
            gb.GestureRecognizers.Add(new TapGestureRecognizer { Command = new Command(() => fkt(null, null)) });
            if (border)
            {
                return new Border
                {
                    BackgroundColor = ctl.GetConfigColor("border", Color.FromArgb("#e0e0e0")),
                    Content = gb,
                    StrokeThickness = 1,
                    Margin = ctl.GetConfigThickness("margin", "0,0,5,0")
                };
            }
            return gb;
        }

        private Microsoft.Maui.Controls.Grid GetButtonGrid(ControlItem ctl, string icon, string badge = null, bool tap = true, string margin = "0,0,5,0", string padding = "0,0,5,0")
        {
            // A null ctl.value passes "arrowright1.png" as the last cell argument. For the
            // background, the control's "backcolor" config wins over the buttongridcolor property.
            // The buttongridpadding property replaces the padding argument, and the control's
            // margin and padding configs override both.
            var gb = TableCellGrid(icon, Replace(ctl.caption), Replace(badge), ctl.name, ctl, ctl.value == null ? "arrowright1.png" : ctl.value);
            if (tap) gb.GestureRecognizers.Add(new TapGestureRecognizer { Command = new Command(() => ButtonClick(ctl)) });
            var conf = Common.GetProperty("buttongridcolor");   // Vorgabe aus Konfigfile
            var pad = Common.GetProperty("buttongridpadding");
            if (!String.IsNullOrEmpty(pad)) padding = pad;
            if (ctl.HasConfig("backcolor"))
            {
                gb.BackgroundColor = Color.FromArgb(ctl.GetConfig("backcolor", ""));
            }
            else if (!String.IsNullOrEmpty(conf))
            {
                gb.BackgroundColor = Color.FromArgb(conf);
            }
            gb.Margin = ctl.GetConfigThickness("margin", margin);
            gb.Padding = ctl.GetConfigThickness("padding", padding);

            // SetEnter only hooks Entry views already queued in gridViews, so this must come after
            // those entries were added.
            if (ctl.value == "Enter")
            { // set auf defualt für enter in entry-felden
                SetEnter(ctl);
            }
            return gb;
        }

        private void AddLayout(View view, bool star = false, bool setMargin = true)
        {
            // For a Grid, a row definition is added now, Star or Auto, and the view is only queued
            // with its margin flag; it appears once GenerateGrid runs. Any other layout is cast to
            // HorizontalStackLayout and receives the view directly.
            if (currentLayout is Grid)
            {
                (currentLayout as Grid).RowDefinitions.Add(new RowDefinition { Height = star ? GridLength.Star : GridLength.Auto });
                gridViews.Add(view, setMargin);
            }
            else
            {
                (currentLayout as HorizontalStackLayout).Add(view);
            }
        }
        public void GenerateGrid(bool setMargin = false)
        {
            // Queued views go to column 0 in rows 0, 1, 2 and so on, in gridViews order, matching
            // the row definitions AddLayout created. The margin 10,3,10,3 is used only when both
            // this call's flag and the view's own flag are true; otherwise the margin is zero.
            var rowpos = 0;
            if (currentLayout is Grid)
            {
                foreach (var gv in gridViews)
                {
                    if (setMargin && gv.Value)
                    {
                        gv.Key.Margin = new Thickness(10, 3, 10, 3);
                    } else
                    {
                        gv.Key.Margin = new Thickness(0);
                    }
                    (currentLayout as Grid).Add(gv.Key, 0, rowpos++);
                }
            }
        }

        // auf Enter-Key bei Entry-Feldern springen
        private void SetEnter(ControlItem ctl, string postprefix = null)
        {
            // Every Entry queued at this moment gets a Completed handler that calls ButtonClick
            // with ctl and postprefix. Entries added later are not hooked, and each call adds
            // further handlers. Nothing happens unless the current layout is a Grid.
            if (currentLayout is Grid)
            {
                foreach (var gv in gridViews)
                {
                    if (gv.Key is Entry)
                    {
                        (gv.Key as Entry).Completed += (object sender, EventArgs e) =>
                        {
                            ButtonClick(ctl, postprefix);
                        };
                    }
                }
            }
        }

        private Span AddSpan(string text, string art = "", Color? color = null, int fontsizeoffset = 0)
        {
            // The art letter "b" sets bold and "i" sets italic; with both, italic replaces bold,
            // and other letters have no effect here. A null color gives AppColors.ChatText.
            var s = new Span();
            s.Text = text;
            s.FontSize = Common.GetFontSize(typeof(Label), fontsizeoffset);
            Common.SetFont(s);
            if (art.Contains("b"))
            {
                s.FontAttributes = FontAttributes.Bold;
            }
            if (art.Contains("i"))
            {
                s.FontAttributes = FontAttributes.Italic;
            }
            if (color != null)
            {
                s.TextColor = color;        // default=black
            } else
            {
                s.TextColor = AppColors.ChatText;
            }
            return s;
        }

        private Span AddSpan(StringSection section)
        {
            // A section with a link shows its text followed by "\n(Link: url)" in ChatLink color;
            // tapping it opens the link.
            var s = new Span();
            s.Text = section.Text;
            s.FontSize = Common.GetFontSize(typeof(Label), 0);
            Common.SetFont(s);
            if (!String.IsNullOrEmpty(section.Link))
            {
                s.Text = section.Text + "\n(Link: " + section.Link + ")";
                s.GestureRecognizers.Add(new TapGestureRecognizer
                {
                    Command = new Command<string>(async (url) =>
                        {
                            Common.OpenUrl(url);
                        }),
                    CommandParameter = section.Link
                });
                s.TextColor = AppColors.ChatLink;        // default=black
            } else
            {
                s.TextColor = AppColors.ChatText;        // default=black
            }
            return s;
        }

        // Mit der Match-Regex wird überprüft, ob eine URL im Text gefunden wird. Wenn eine URL gefunden wird,
        // wird der Text in zwei Teile geteilt: den Text vor der URL und den Link selbst.
        // Der TappableLabel-Event wird auf den Text-Teil gesetzt, um einen Tap-Event zu erzeugen.
        // Wenn auf den Text geklickt wird, wird die URL aus dem Text extrahiert und im Browser geöffnet.
        // Bei Verein-intern-Versand scheint nur class="internal" in <A> ein a mit URL in .attname enthalten, normalerweise ist es nur <u>
        public IList<StringSection> ProcessString(string rawText)
        {
            rawText = rawText.Replace("<A", "<a").Replace("</A", "</a");   // Tags werden klein ausgegeben
            // The non-greedy Singleline pattern lets an anchor span line breaks while matching
            // each anchor separately.
            var matches = Regex.Matches(rawText, "(<a.*?>.*?</a>)", RegexOptions.Singleline);
            IList<StringSection> sections = new List<StringSection>();

            var currentIndex = 0;
            foreach (Match m in matches)
            {
                var value = m.Value;
                if (m.Index > currentIndex)
                {
                    ProcessStringText(ref sections, rawText.Substring(currentIndex, m.Index - currentIndex));
                }
                // Tags are stripped to get the visible text. The href must be double-quoted with
                // no whitespace inside; otherwise the link is empty and the section shows as plain
                // text.
                currentIndex = m.Index + m.Length;

                // Strip HTML
                sections.Add(new StringSection(Regex.Replace(m.Value, @"<.*?>", string.Empty), Regex.Match(m.Value, "(?<=href=\\\")[\\S]+(?=\\\")").Value));
            }

            // Text after the last anchor, or the whole text when there are no anchors, is scanned
            // for bare URLs.
            if (currentIndex < rawText.Length)
            {
                ProcessStringText(ref sections, rawText.Substring(currentIndex));
            }
            return sections;
        }

        private void ProcessStringText(ref IList<StringSection> sections, string text)
        {
            while (text.Length > 0)
            {
                int pos = GetFirst(text, new string[] { "http://", "https://" });
                if (pos < 0)
                {       // all remain
                    sections.Add(new StringSection(text));
                    return;
                }
                if (pos > 0)
                {       // add normal text in front of link
                    sections.Add(new StringSection(text.Substring(0, pos)));
                }
                var pos2 = GetFirst(text, new string[] { " ", "\r", "\n", "<" }, pos);
                var url = pos2 < 0 ? text.Substring(pos) : text.Substring(pos, pos2 - pos);
                text = pos2 < 0 ? "" : text.Substring(pos2);
                sections.Add(new StringSection(url, url));
            }
        }

        private int GetFirst(string text, string[] find, int startPos = 0)
        {
            // Returns the smallest index at or after startPos where any of the strings occurs, or
            // -1 when none does.
            int result = -1;
            foreach (var f in find)
            {
                var pos = text.IndexOf(f, startPos);
                if (pos >= 0)
                {
                    if (pos < result || result == -1) result = pos;
                }
            }
            return result;
        }

        public string Replace(string txt)
        {
            // Null becomes "". The order is MainLayout.Replace with Auswahl, then #ACCOUNTID#,
            // #CONFIG#, #INFO#, then the #FIELD:name# values from the post fields, then each
            // property as #key#, and finally #familie# is removed. Because properties are replaced
            // last, a field value containing "#key#" is expanded too.
            if (txt == null) return "";
            // wird hier gesetzt
            txt = MainLayout.Replace(txt, Auswahl);
            txt = txt.Replace("#ACCOUNTID#", AccountID.ToString());
            txt = txt.Replace("#CONFIG#", main.configuration.Text());

            //#INFO#        Parameterinformation in Tabelle
            if (txt.Contains("#INFO#"))
            {
                txt = txt.Replace("#INFO#", GetInfo());
            }
            if (txt.Contains("#FIELD:"))
            {
                var fields = GetPostFields();
                var newtxt = "";
                // Field names missing from the post fields add nothing, so their placeholder
                // simply disappears from the result.
                while (txt.Contains("#FIELD:"))
                {
                    newtxt += Common.Parse(ref txt, "#FIELD:");
                    var fieldname = Common.Parse(ref txt, "#");
                    if (fields.ContainsKey(fieldname))
                    {
                        newtxt += fields[fieldname];
                    }
                }
                txt = newtxt + txt;
            }

            foreach (var p in Common.properties)
            {
                txt = txt.Replace("#" + p.Key + "#", p.Value == null ? "" : p.Value);
            }

            // Webservice#script mit #familie
            txt = txt.Replace("#familie#", "");

            return txt;
        }

        //#INFO#        Parameterinformation in Tabelle
        private string GetInfo()
        {
            // Builds the HTML shown for #INFO#. Each lookup has its own try, so a failing one
            // shows its exception message in place of the value while the rest still appears.
            // Download paths are queried with the variants 0 to 3.
            var cmd = new TelroRelCmd();
            string push;
            try
            {
                push = cmd == null ? "NULL" : Common.Read("pushtoken.txt");
            }
            catch (Exception ex)
            {
                push = ex.Message;
            }
            string pdir;
            try
            {
                pdir = cmd == null ? "NULL" : cmd.GetDownloadPath("Dateien", 0);
            }
            catch (Exception ex)
            {
                pdir = ex.Message;
            }
            string p1, p2, p3;
            try
            {
                p1 = cmd == null ? "NULL" : cmd.GetDownloadPath("Dateien", 1);
            }
            catch (Exception ex)
            {
                p1 = ex.Message;
            }
            try
            {
                p2 = cmd == null ? "NULL" : cmd.GetDownloadPath("Dateien", 2);
            }
            catch (Exception ex)
            {
                p2 = ex.Message;
            }
            try
            {
                p3 = cmd == null ? "NULL" : cmd.GetDownloadPath("Dateien", 3);
            }
            catch (Exception ex)
            {
                p3 = ex.Message;
            }

            var help = "<B>Push-Token:</B><BR>" + push + "<BR>";
            help += "<BR>";
            help += "<B>App-ID:</B><BR>";
            help += Common.GetProperty("AppID") + "<BR>";
            help += "<BR>";
            help += "<B>App-Verzeichnis:</B><BR>";
            help += Common.ConfigPath + " (" + (System.IO.Directory.Exists(Common.ConfigPath) ? "existiert" : "existiert nicht") + ")<BR>";
            help += "<BR>";
            help += "<B>Download-Verzeichnis:</B><BR>";
            help += pdir + " (" + (System.IO.Directory.Exists(pdir) ? "existiert" : "existiert nicht") + ")<BR>";
            try
            {
                if (!Common.iOS)
                {
                    // On non-iOS devices this line reports whether the .nomedia marker that
                    // GetFilename creates exists in the Icons folder.
                    var NoMedia = Path.Combine(cmd.GetDownloadPath("Icons"), ".nomedia");
                    help += NoMedia + " (" + (Common.Exists(NoMedia) ? "existiert" : "existiert nicht") + ")<BR>";
                }
                help += "<BR>";
                // Variants that return an empty path are left out of the list.
                if (p1 != "")
                {
                    help += "#1 " + p1 + " (" + (System.IO.Directory.Exists(p1) ? "existiert" : "existiert nicht") + ")<BR>";
                }
                if (p2 != "")
                {
                    help += "#2 " + p2 + " (" + (System.IO.Directory.Exists(p2) ? "existiert" : "existiert nicht") + ")<BR>";
                }
                if (p3 != "")
                {
                    help += "#3 " + p3 + " (" + (System.IO.Directory.Exists(p3) ? "existiert" : "existiert nicht") + ")<BR>";
                }

                help += "<BR>";
                help += "<B>Offline-Dateien:</B> " + Common.ConfigPath + " (" + (System.IO.Directory.Exists(Common.ConfigPath) ? "existiert" : "existiert nicht") + ")<BR>";
                // Offline listings follow for the config folder itself and the four download
                // subfolders used by the code above.
                help += GetInfoOfflinePath("");                         // Config-Dir
                help += GetInfoOfflinePath("Dateien");
                help += GetInfoOfflinePath("Icons");
                help += GetInfoOfflinePath("Chat-Bilder");
                help += GetInfoOfflinePath("Bildergalerie");
            }
            catch (Exception ex)
            {
                help += ex.Message;
            }
            return help;
        }
    }
}
