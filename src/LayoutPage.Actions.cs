/*
 * Turns a control's action string into navigation, file picking, camera capture, downloads,
 * sharing, payment, calendar, contact and platform launches, and keeps a back stack for pages that
 * are swapped in place. ExecuteAction first expands the action with Replace. It then matches exact
 * keywords and prefixes such as "#share:" or ":", and treats any other text as a page name. In
 * push mode it moves through the MAUI navigation stack. Otherwise GotoPage rebuilds the same Page
 * and records the previous page name and selection in callStack, which GotoPageBack and
 * GotoPageTop unwind. Picked or captured files become Base64 text in postFields entries or are
 * handed to MultiauswahlAdd.
 */
using Microsoft.Maui.Controls;
using Microsoft.Maui.Media;
using Microsoft.Maui.Storage;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.ApplicationModel.DataTransfer;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Web;
using System.Text.Json;
using System;
using SkiaSharp;

namespace TelroRel
{
    public partial class LayoutPage
    {
        /// <summary>
        /// Because this is async void, callers cannot await it, and an exception that a branch does
        /// not catch does not reach the caller. The Substring offsets below equal the length of
        /// each prefix. For example, "#resyncchat:" is 12 characters, so "#resyncchat:7" yields
        /// "7".
        /// </summary>
        public async void ExecuteAction(ControlItem ctl, ListItem auswahl = null, bool checkconfirm = false)
        {
            // A yes/no dialog appears only when checkconfirm is set and the control has confirm
            // text. Answering no ends the method before any action runs.
            if (checkconfirm && !string.IsNullOrEmpty(ctl.confirm)) {
                if (!await Page.DisplayAlert(auswahl.caption, ctl.confirm, "Ja", "Nein")) return;
            }
            // Every comparison below works on the expanded text, not on the raw ctl.action.
            string action = Replace(ctl.action);
            // An empty action, "-" and "#test" do nothing.
            if (string.IsNullOrEmpty(action) || action == "-" || action == "#test") return;
            if (action == "#close")
            {
                // IsPush selects between the two navigation modes used throughout: popping the
                // MAUI navigation stack, or returning to the last callStack entry on this same
                // Page.
                if (Common.IsPush())
                {
                    await Page.Navigation.PopAsync();
                }
                else
                {
                    GotoPageBack();
                }
            } else if (action == "#closereload")
            {
                if (Common.IsPush())
                {
                    await Page.Navigation.PopAsync();
                    // After the pop, the parent LayoutPage is rebuilt with InitPage so that it
                    // shows current data on return.
                    if (parent != null)
                    {
                        parent.InitPage();
                    }
                }
                else
                {
                    GotoPageBack();
                }
            }
            else if (action.StartsWith("#closeresyncchat:"))
            {
                if (Common.IsPush())
                {
                    // The chat id follows the 17-character prefix. For example,
                    // "#closeresyncchat:42" deletes "getchat&id=42" before the page is left.
                    Common.Delete("getchat&id=" + action.Substring(17));
                    await Page.Navigation.PopAsync();
                    if (parent != null)
                    {
                        // In push mode the badges are refreshed after the pop.
                        main.RefreshBadges(true, false);
                    }
                }
                else
                {
                    Common.Delete("getchat&id=" + action.Substring(17));
                    GotoPageBack();
                }
            }
            else if (action.StartsWith("#resyncchat:"))
            {
                // This variant passes false as a second argument to Common.Delete and stays on the
                // page, only refreshing the badges.
                Common.Delete("getchat&id=" + action.Substring(12), false);
                main.RefreshBadges(true, false);
            }
            else if (action == "#closereloadlistview")
            {
                if (Common.IsPush())
                {
                    await Page.Navigation.PopAsync();
                    // Only the first list view of the parent is reloaded.
                    if (parent != null && parent.listviews != null)
                    {
                        parent.ListViewWebservice(parent.listviews[0], null, true);
                    }
                }
                else
                {
                    GotoPageBack();
                }
            }
            else if (action == "#saveconfig")
            {
                // Every posted field from GetPostFields(null) is copied into the configuration and
                // saved. The callstack is then cleared before the layout reloads, so back
                // navigation cannot return to pages built under the old settings.
                foreach (KeyValuePair<string, string> kv in GetPostFields(null)) {
                    App.mainLayout.configuration.Set(kv.Key, kv.Value);
                }
                App.mainLayout.configuration.Save();
                ResetCallstack();
                main.LoadLayout(null, true);
            }
            else if (action == "#refreshstart")
            {
                ResetCallstack();
                main.LoadLayout(null, true);
            }
            else if (action == "#top")
            {
                // Push mode first pops to the root page. In both modes the layout is reloaded, but
                // callStack is not cleared here.
                if (Common.IsPush())
                {
                    await Page.Navigation.PopToRootAsync();
                }
                main.LoadLayout(null, true);
            }
            else if (action == "#exit")
            {
                main.Exit();
            }
            else if (action == "#alert")
            {
                new TelroRelCmd().Alert(ctl.name, ctl.value);
            }
            else if (action == "#logout")
            {
                main.Logout();
            }
            else if (action == "#bildauswahl" || action == "#fileauswahl" || action == "#videoauswahl" || action == "#multiauswahlfile")
            {
                // The waiting indicator turned on here is turned off after the pick completes or
                // is cancelled.
                ShowWaiting(true);
                FileResult result = null;
                MediaPickerOptions mo = new MediaPickerOptions() { Title = "!?!" };
                // Only "#bildauswahl" uses the photo picker. The other three actions use the
                // generic file picker with no type filter.
                if (action == "#bildauswahl") {
                    result = await MediaPicker.PickPhotoAsync(mo);
                } else {
                    result = await FilePicker.PickAsync(new PickOptions { PickerTitle = "Datei-Auswahl" });
                }
                if (result !=null)
                {
                    string filename = result.FileName;
                    // The picked stream is copied into memory so that the bytes can be resized,
                    // Base64-encoded and reused by the preview's stream factory.
                    MemoryStream s = Common.StreamToMemory(await result.OpenReadAsync());
                    byte[] bytes = s.ToArray();
                    if (action == "#multiauswahlfile")
                    {
                        // The multi-selection path passes the raw bytes with an empty resize
                        // value, extension and content type.
                        MultiauswahlAdd(bytes, ctl.name, filename, "", "", "");
                    }
                    else
                    {
                        // Only .jpg, .jpeg and .png names are resized with ctl.resize, and ToLower
                        // lets ".JPG" match too. Other files are stored unchanged.
                        if (filename.ToLower().EndsWith(".jpg") || filename.ToLower().EndsWith(".jpeg"))
                        {
                            bytes = ResizeImage(bytes, ctl.resize, "image/jpg");
                        }
                        else if (filename.ToLower().EndsWith(".png"))
                        {
                            bytes = ResizeImage(bytes, ctl.resize, "image/png");
                        }
                        (postFields[ctl.name] as Entry).Text = Convert.ToBase64String(bytes);
                        (postFields[ctl.name + "name"] as Entry).Text = filename;
                        // The Base64 content and file name have just been written to the entries
                        // postFields[name] and postFields[name + "name"]. Any video preview for
                        // the same control is then cleared and hidden.
                        if (videos != null && videos.ContainsKey(ctl.name))
                        {
                            videos[ctl.name].Source = "";
                            videos[ctl.name].IsVisible = false;
                        }
                        // The image preview is cleared first, so a picked non-photo file leaves no
                        // stale preview behind. Only a photo pick makes the preview visible again.
                        if (fotoimages.ContainsKey(ctl.name)) fotoimages[ctl.name].Source = "";
                        if (ctl != null && fotoimages.ContainsKey(ctl.name) && action == "#bildauswahl")
                        {
                            fotoimages[ctl.name].IsVisible = true;
                            // The factory returns a new stream over the same bytes each time the
                            // image source asks for one.
                            fotoimages[ctl.name].Source = ImageSource.FromStream(() => { return Common.BytesToStream(bytes); });
                        }
                        if (lblFile != null)
                        {
                            lblFile.Text = filename;
                        }
                    }
                }
                ShowWaiting(false);
            }
            else if (action == "#multicamera")
            {
                // This branch captures with the camera in multi mode, so TakePhoto adds the photo
                // through MultiauswahlAdd instead of filling an entry.
                TakePhoto(ctl, FotoType.Source, true);
            }
            else if (action == "#multiauswahl" || action == "#multiauswahlvideo")
            {
                // "#multiauswahlvideo" restricts the picker to videos, and "#multiauswahl"
                // restricts it to images. A cancelled pick yields null and does nothing.
                var files = await FilePicker.PickMultipleAsync(new PickOptions { PickerTitle = "Bitte auswählen", FileTypes= action == "#multiauswahlvideo" ? FilePickerFileType.Videos : FilePickerFileType.Images });
                if (files != null)
                {
                    foreach (FileResult file in files) { 
                        // FileInfo is only used for its Extension, which includes the leading dot.
                        FileInfo f = new FileInfo (file.FullPath);

                        string filename;
                        if (!string.IsNullOrEmpty(file.FileName))
                        {
                            filename = file.FileName;
                        }
                        else
                        {
                            // With no file name, one is built from the current time and a random
                            // number from 1099 to 9998, because the upper bound of Random.Next is
                            // exclusive.
                            filename = DateTime.Now.ToString("yyyyMMddHHmmss") + "_" + new Random().Next(1099, 9999) + "." + f.Extension;
                        }
                        byte[] bytes = Common.StreamToMemory(await file.OpenReadAsync()).ToArray();
                        // Unlike single picks, each file here is handed on with ctl.resize, its
                        // extension and its content type, one call per file in picker order.
                        MultiauswahlAdd(bytes, ctl.name, filename, ctl.resize, f.Extension, file.ContentType);
                    }
                }
            }
            else if (action == "#camera")
            {
                TakePhoto(ctl, FotoType.Source);
            }
            else if (action == "#reloadlistview")
            {
                if (listviews != null)
                {
                    // Only the first list view on this page is reloaded.
                    ListViewWebservice(listviews[0], null, true);
                }
            }
            else if (action.StartsWith("#setproperty:"))
            {
                // For "#setproperty:theme=dark", s becomes "theme=dark". Common.Parse takes
                // "theme" as the key and leaves "dark" in s as the value.
                string s = action.Substring(13);
                string k = Common.Parse(ref s, "=");
                Common.SetProperty(k, s);
                // With a selection, a non-empty extra1 then moves on to that page without pushing
                // the current page onto the callstack.
                if (!string.IsNullOrEmpty(auswahl?.extra1))
                {
                    // GotoPage is called with addStk false, so the page that set the property is
                    // not recorded for back navigation.
                    GotoPage(auswahl.extra1, null, true);
                }
            }
            else if (action.StartsWith("#openfile:"))
            {
                TelroRelCmd cmd = new TelroRelCmd();
                if (cmd.HasPermissionFilesystem())
                {
                    string s = action.Substring(10);
                    // The text before "&file=" is skipped, and the file name is the part between
                    // "&file=" and "&type=". The whole text after the prefix is still sent as the
                    // action to Common.GetUri.
                    Common.Parse(ref s, "&file=");
                    string filename = Common.Parse(ref s, "&type=");
                    string downloadDir = cmd.GetDownloadPath("Dateien");
                    string tmpfile = Path.Combine(downloadDir, filename);
                    // The download goes ahead only if the file name resolves inside the download
                    // folder. A name such as "../x" is rejected with an alert.
                    if (!IsInsideFolder(downloadDir, tmpfile))
                    {
                        await Page.DisplayAlert("Fehler", "Download nicht möglich", "OK");
                        return;
                    }
                    ShowWaiting(true);
                    // The success callback opens the downloaded file and the failure callback
                    // reports an error. Both callbacks turn the waiting indicator off.
                    Common.DownloadFile(Common.GetUri("action=" + action.Substring(10)), tmpfile, delegate () {
                        Common.OpenFile(tmpfile);
                        ShowWaiting(false);
                    }, delegate () {
                        ShowWaiting(false);
                        Page.DisplayAlert("Fehler", "Download nicht möglich", "OK");
                    });
                }
                else
                {
                    await Page.DisplayAlert("Fehler", "Zugriff auf Dateisystem nicht erlaubt", "OK");
                }
            }
            else if (action.StartsWith(":"))
            {
                // A ":" prefix swaps the page in place. GotoPage records the current page on
                // callStack unless the app is in push mode.
                GotoPage(action.Substring(1), auswahl);
            }
            else if (action.StartsWith(">"))
            {
                // The shared cancellation token is cancelled and replaced, as GotoPage also does.
                // Unlike GotoPage, this path leaves callStack, the toolbar and the title
                // unchanged.
                App.cts.Cancel();
                App.cts = new CancellationTokenSource();
                pageitem = Common.GetPage(action.Substring(1));
                if (auswahl != null)
                {
                    Auswahl = auswahl;
                }
                InitPage();
            }
            else if (action.StartsWith("https://") || action.StartsWith("http://"))
            {
                // An http(s) action opens the URL in a new page with a web view. currentLayout and
                // gridViews are reset and rebuilt for it. The title comes from ctl.caption,
                // falling back to the selection's caption.
                ContentPage p = new ContentPage();
                p.Title = string.IsNullOrEmpty(ctl.caption) ? (string.IsNullOrEmpty(auswahl.caption) ? "" : auswahl.caption) : ctl.caption;
                currentLayout = new Grid();
                gridViews.Clear();
                WebView webView = Controls.GetWebView(ctl);
                webView.Source = action;
                AddLayout(AddScroll(webView));
                GenerateGrid(false);
                p.Content = currentLayout;
                // When the app's main page is a NavigationPage, the web page is pushed onto it.
                // Otherwise it replaces the main page.
                if (App.app.GetMainPage() is NavigationPage)
                {
                    await Page.Navigation.PushAsync(p);
                }
                else
                {
                    App.app.SetMainPage(p);
                }

            }
            else if (action.StartsWith("#html:"))
            {
                // "#html:" rebuilds this page's own content with a header image and a web view.
                // After Replace, a URL becomes the web view source, and any other text is
                // formatted with FormatHtml and shown as inline HTML.
                ContentPage cp = new ContentPage();
                cp.Title = string.IsNullOrEmpty(ctl.caption) ? (string.IsNullOrEmpty(auswahl.caption) ? "" : auswahl.caption) : ctl.caption;
                currentLayout = new Grid();
                gridViews.Clear();

                BuildHeaderImage(pageitem);
                WebView w = Controls.GetWebView(ctl);
                if (auswahl != null)
                {
                    Auswahl = auswahl;
                }
                string src = Replace(action.Substring(6));
                if (src.StartsWith("https://") || src.StartsWith("http://")) w.Source = src;
                else w.Source = new HtmlWebViewSource { Html = FormatHtml(src) };
                AddLayout(AddScroll(w), true, false);
                // The back button re-renders the current pageitem in place through a ">" action
                // instead of using callStack.
                if (IsBackBtn())
                {
                    View v = GetButtonX("", "sf_return.png", null, new ControlItem(), delegate (object sender, EventArgs e)
                    {
                        ButtonClick(new ControlItem() { action = ">" + pageitem.name });
                    }, "0,0,5,2");
                    v.Margin = 10;
                    v.HorizontalOptions = LayoutOptions.End;
                    AddLayout(v, false, true);
                }
                GenerateGrid(false);
                (Page as ContentPage).Content = currentLayout;
            }
            else if (action.StartsWith("##html:"))
            {
                // "##html:" opens its web view on a separate page through main.OpenNewPage. The
                // grid has a single star-sized row filling the page.
                ContentPage cp = new ContentPage();
                cp.Title = auswahl==null || string.IsNullOrEmpty(auswahl.caption) ? ctl.caption : auswahl.caption;
                Grid g = new Grid();
                g.RowDefinitions.Add(new RowDefinition() { Height = GridLength.Star });
                WebView w = Controls.GetWebView(ctl);
                w.Source = ctl.action.Substring(7);
                g.Add(AddScroll(w), 0, 0);
                cp.Content = g; 
                main.OpenNewPage(Page, this, cp, false);
            }
            else if (action.StartsWith("#pushcancel:"))
            {
                // "info" shows the notifications and "all" cancels all of them. Any other text is
                // passed on to CancelNotifications. The badges are refreshed in every case.
                string s = action.Substring(12);
                if (s == "info")
                {
                    new TelroRelCmd().ShowNotifications(Page);
                }
                else if (s == "all")
                {
                    new TelroRelCmd().CancelAllNotifications();
                }
                else
                {
                    new TelroRelCmd().CancelNotifications(s);
                }
                main.RefreshBadges(true, true);

            } else if (action.StartsWith("#sumup:"))
            {
                // The fields are separated by '~': total, title, phone, email, a non-empty
                // skip-success flag, foreign transaction id, and an optional affiliate key. For
                // example, "#sumup:12.50~Coffee~~~x~T1" gives total=12.50, title=Coffee,
                // skip-screen-success=true and foreign-tx-id=T1.
                string[] parts = action.Substring(7).Split('~');
                string affiliatekey = parts.Length > 6 ? parts[6] : Common.GetProperty("sumupaffiliatekey");
                string toURL = "?affiliate-key=" + affiliatekey + "&app-id=" + Microsoft.Maui.ApplicationModel.AppInfo.PackageName + "&total=" + parts[0] + "&currency=EUR&title=" + parts[1] + (string.IsNullOrEmpty(parts[2]) ? "" : "&receipt-mobilephone=" + parts[2]) + (string.IsNullOrEmpty(parts[3]) ? "" : "&receipt-email=" + parts[3]) + (string.IsNullOrEmpty(parts[4]) ? "" : "&skip-screen-success=true") + "&foreign-tx-id=" + parts[5] + "&callback=chirosumup://result";
                // On iOS the amount and the two extra callbacks are added. Spaces are then
                // removed, and ':' and '/' are percent-encoded in the query only, because the
                // scheme prefix is added afterwards.
                if (Common.iOS)
                {
                    toURL += "&amount=" + parts[0];
                    toURL += "&callbackfail=chirosumup://result";
                    toURL += "&callbacksuccess=chirosumup://result";

                    toURL = toURL.Replace(" ", "");
                    toURL = toURL.Replace(":", "%3A");
                    toURL = toURL.Replace("/", "%2F");
                }
                toURL = "sumupmerchant://pay/1.0" + toURL;
                // The final payment URL is URL-encoded and reported to the webservice before the
                // payment app is launched.
                Common.CallWebservice("info:" + HttpUtility.UrlEncode(toURL));
                new TelroRelCmd().LaunchApp(toURL);
            }
            else if (action.StartsWith("#billing:"))
            {
                string productid = action.Substring(9);
                string result = await PurchaseItem(productid);
                // PurchaseItem marks a failure with the prefix "ERROR:", and Substring(6) strips
                // that prefix for the alert. A success is recorded with the webservice before it
                // is confirmed to the user.
                if (!result.StartsWith("ERROR:"))
                {
                    Common.CallWebservice("savebilling&produkt=" + productid);
                    await Page.DisplayAlert("Kauf erfolgreich\n(" + productid + ")", result, "OK");
                }
                else
                {
                    await Page.DisplayAlert("Fehler\n(" + productid + ")", result.Substring(6), "OK");
                }
            }
            else if (action.StartsWith("pdf:"))
            {
                await Browser.OpenAsync(action.Substring(4));
            }
            else if (action.StartsWith("DIAL:"))
            {
                // The numbers come from the current Auswahl, not the auswahl parameter. For
                // example, "DIAL:1" with dial "111~222" dials "222".
                string[] s = Auswahl.dial!.Split('~');
                int ind = Convert.ToInt32(action.Substring(5));
                new TelroRelCmd().Dial(s[ind]);
            }
            else if (action.StartsWith("#addevent:"))
            {
                try
                {
                    // The fields are start~end followed by three strings for the event. Parse
                    // errors and too few fields raise exceptions, which are shown in the alert
                    // below.
                    string[] s = action.Substring(10).Split('~');

                    await new TelroRelCmd().AddEventToCalendar(DateTime.Parse(s[0]), DateTime.Parse(s[1]), s[2], s[3], s[4]);
                }
                catch (Exception ex)
                {
                    await Page.DisplayAlert(ex.Message, ex.StackTrace, "OK");
                }
            }
            else if (action.StartsWith("#addcontact:"))
            {
                try
                {
                    string[] s = action.Substring(12).Split('~');
                    // The contact is added only when exactly six '~' fields are present. The page
                    // is closed in either case.
                    if (s.Length == 6)
                    {
                        await new TelroRelCmd().AddContact(s[0], s[1], s[2], s[3], s[4], s[5]);
                    }
                    if (Common.IsPush())
                    {
                        await Page.Navigation.PopAsync();
                    }
                    else
                    {
                        GotoPageBack();
                    }
                }
                catch (Exception ex)
                {
                    await Page.DisplayAlert(ex.Message, ex.StackTrace, "OK");
                }
            }
            else if (action.StartsWith("#clipboard:"))
            {
                await Clipboard.SetTextAsync(action.Substring(11));
            }
            else if (action.StartsWith("#share:"))
            {
                string s = action.Substring(7);
                // The format is type~caption~rest. The type "url" shares a link, "file" downloads
                // and shares a file, "localfile" shares from the config path, and any other type
                // shares the rest as text. For example, "#share:text~Hi~Hello" shares "Hello" with
                // the title "Hi".
                string typ = Common.Parse(ref s, "~");
                string cap = Common.Parse(ref s, "~");
                if (typ == "url")
                {
                    await Share.RequestAsync(new ShareTextRequest
                    {
                        Title = cap,
                        Uri = s
                    }) ;
                } else if (typ == "file")
                {
                    TelroRelCmd cmd = new TelroRelCmd();
                    if (cmd.HasPermissionFilesystem())
                    {
                        // Here the text before "&file=" is sent as the download action, and the
                        // part between "&file=" and "&type=" names the local file.
                        string file = Common.Parse(ref s, "&file=");
                        string filename = Common.Parse(ref s, "&type=");
                        string downloadDir = cmd.GetDownloadPath("Dateien");
                        string tmpfile = Path.Combine(downloadDir, filename);
                        if (!IsInsideFolder(downloadDir, tmpfile))
                        {
                            await Page.DisplayAlert("Fehler", "Download nicht möglich", "OK");
                            return;
                        }
                        ShowWaiting(true);
                        Common.DownloadFile(Common.GetUri("action=" + file), tmpfile, delegate () {
                            ShowWaiting(false);
                            // The share request inside the success callback is started but not
                            // awaited.
                            Share.RequestAsync(new ShareFileRequest { Title = cap, File = new ShareFile(tmpfile) });
                        }, delegate () {
                            ShowWaiting(false);
                            Page.DisplayAlert("Fehler", "Download nicht möglich", "OK");
                        });
                    }
                    else
                    {
                        await Page.DisplayAlert("Fehler", "Zugriff auf Dateisystem nicht erlaubt", "OK");
                    }
                } else if (typ == "localfile")
                {
                    TelroRelCmd cmd = new TelroRelCmd();
                    // Local files are taken from Common.ConfigPath. A path that resolves outside
                    // it is silently ignored.
                    string tmpfile = Common.ConfigPath + "/" + s;
                    if (IsInsideFolder(Common.ConfigPath + "/", tmpfile))
                    {
                        await Share.RequestAsync(new ShareFileRequest { Title = cap, File = new ShareFile(tmpfile) });
                    }
                } else
                {
                    await Share.RequestAsync(new ShareTextRequest
                    {
                        Text = s,
                        Title = cap
                    });
                }

            }
            else if (action.StartsWith("#launchurl:"))
            {
                TelroRelCmd cmd = new TelroRelCmd();
                // The rest of the action is turned into a webservice URI, and its absolute form is
                // launched as an app URL.
                Uri uri = Common.GetUri("action=" + action.Substring(11));
                cmd.LaunchApp(uri.AbsoluteUri);
            }    
            else if (action.StartsWith("#launch:"))
            {
                TelroRelCmd cmd = new TelroRelCmd();
                cmd.LaunchApp(action.Substring(8));
            }
            else if (action.StartsWith("#open:") || action.StartsWith("#wallet:"))
            {
                bool wallet = action.StartsWith("#wallet:");
                // The format is caption~action&file=name. The file is downloaded into the cache
                // directory, then either opened with the system launcher or added as a wallet
                // pass.
                string s = action.Substring(wallet ? 8 : 6);
                string cap = Common.Parse(ref s, "~");
                string file = Common.Parse(ref s, "&file=");
                string filename = s;
                TelroRelCmd cmd = new TelroRelCmd();
                if (cmd.HasPermissionFilesystem())
                {
                    string tmpfile = Path.Combine(FileSystem.CacheDirectory, filename);
                    if (!IsInsideFolder(FileSystem.CacheDirectory, tmpfile))
                    {
                        await Page.DisplayAlert("Fehler", "Download nicht möglich", "OK");
                        return;
                    }

                    Common.DownloadFile(Common.GetUri("action=" + file), tmpfile, delegate ()
                    {
                        if (!wallet)
                        {
                            Launcher.Default.OpenAsync(new OpenFileRequest(cap, new ReadOnlyFile(tmpfile)));
                        }
                        else
                        {
                            cmd.AddAppleWalletPass(cap, tmpfile);
                        }
                    }, delegate () {
                        ShowWaiting(false);
                        Page.DisplayAlert("Fehler", "Download nicht möglich", "OK");
                    });

                }
            }
            else if (action == "#checkupdate")
            {
                // The webservice version answer is handed to main.CheckUpdate, with true as its
                // second argument.
                Common.CallWebservice("getversion", new Common.WebserviceDelegate(delegate (string result) {
                    main.CheckUpdate(result, true);
                }));
            }
            else if (action == "#appstore")
            {
                await Plugin.LatestVersion.CrossLatestVersion.Current.OpenAppInStore();
            }
            else
            {
                // Any other text is treated as a page name. It is opened as a new page in push
                // mode and swapped in place otherwise.
                if (Common.IsPush())
                {
                    OpenPage(action, auswahl);
                }
                else
                {
                    GotoPage(action, auswahl);
                }
            }
        }
        /// <summary>
        /// GotoPage rebuilds this Page for another page definition. In non-push mode it records the
        /// current page first, unless addStk is false. A missing page shows an alert and stops
        /// before pageitem changes. The previous Auswahl is kept when no selection is passed in.
        /// The toolbar is rebuilt with menu items as primary and context items as secondary, then
        /// the title is expanded and InitPage renders the page.
        /// </summary>
        public async void GotoPage(string pagename, ListItem auswahl = null, bool addStk = true)
        {
            if (addStk && !Common.IsPush())
            {
                AddCallstack();
            }
            App.cts.Cancel();
            App.cts = new CancellationTokenSource();
            PageItem newpage = Common.GetPage(pagename);
            if (newpage == null)
            {
                await Page.DisplayAlert("Fehler", "Seite " + pagename + " nicht gefunden", "OK");
                return;
            }
            pageitem = newpage;
            if (auswahl != null)
            {
                Auswahl = auswahl;
            }
            Page.ToolbarItems.Clear();
            AddToolbarItems(pageitem.menu, ToolbarItemOrder.Primary);
            AddToolbarItems(pageitem.context, ToolbarItemOrder.Secondary);
            Page.Title = Replace(pageitem.caption);
            InitPage();
        }
        /// <summary>
        /// GotoPageBack removes the last callStack entry and returns to it. It passes addStk false
        /// so that the return is not recorded again. An empty stack does nothing.
        /// </summary>
        private void GotoPageBack()
        {
            if (callStack.Count == 0) return;
            CallStack cs = callStack[callStack.Count - 1];
            callStack.RemoveAt(callStack.Count - 1);
            GotoPage(cs.name, cs.auswahl, false);
        }
        /// <summary>
        /// GotoPageTop returns to the first recorded page and discards the whole stack.
        /// </summary>
        private void GotoPageTop()
        {
            if (callStack.Count == 0) return;
            CallStack cs = callStack[0];
            callStack.Clear();
            GotoPage(cs.name, cs.auswahl, false);
        }
        /// <summary>
        /// AddCallstack stores a clone of Auswahl rather than the live object, so that selection
        /// changes on later pages do not alter the saved entry.
        /// </summary>
        private void AddCallstack()
        {
            if (Auswahl == null)
            {
                callStack.Add(new CallStack() { name = pageitem.name, auswahl = null });
            }
            else
            {
                callStack.Add(new CallStack() { name = pageitem.name, auswahl = (ListItem)Auswahl.Clone() });
            }
        }
        public void ResetCallstack()
        {
            callStack.Clear();
        }

        /// <summary>
        /// IsInsideFolder resolves both paths to full paths and adds a trailing separator to the
        /// folder, so "/data/files" does not match "/data/files2/x". The comparison is ordinal and
        /// case-sensitive. For example, folder "/cache" and path "/cache/../etc/x" resolve to
        /// "/etc/x", which gives false. An empty folder means the current directory.
        /// </summary>
        private static bool IsInsideFolder(string folder, string path)
        {
            string baseFull = Path.GetFullPath(string.IsNullOrEmpty(folder) ? "." : folder);
            if (!baseFull.EndsWith(Path.DirectorySeparatorChar))
            {
                baseFull += Path.DirectorySeparatorChar;
            }
            return Path.GetFullPath(path).StartsWith(baseFull, StringComparison.Ordinal);
        }

        /// <summary>
        /// TakePhoto checks camera support and permission, then captures one photo. isMulti takes
        /// precedence over fototype. Source resizes the photo and shows a preview. Cut stores the
        /// raw Base64 and runs the control's action. Edit replaces the page with a cropper whose
        /// save button stores the crop as JPEG at quality 80 and then runs the action. Any
        /// exception hides the waiting indicator and shows error "10".
        /// </summary>
        private async void TakePhoto(ControlItem ctl, FotoType fototype, bool isMulti = false)
        {
            try
            {
                if (!MediaPicker.Default.IsCaptureSupported)
                {
                    await Page.DisplayAlert("Info", "keine Kamera verfügbar", "OK");
                    return;
                }
                if (await RequestPermissionCamera())
                {
                    ShowWaiting(true);
                    FileResult photo = await MediaPicker.Default.CapturePhotoAsync(new MediaPickerOptions { Title = "Kamera...." });
                    if (photo != null)
                    {
                        Stream s = await photo.OpenReadAsync();
                        if (s != null)
                        {
                            byte[] bytes = Common.StreamToMemory(s).ToArray();
                            if(isMulti)
                            {
                                // Captured photos in multi mode are named from the timestamp, a
                                // seven-digit random number and "_cam.jpg". They are passed with
                                // extension "jpg" without a dot and content type "image".
                                string filename = DateTime.Now.ToString("yyyyMMddHHmmss") + "_" + new Random().Next(1000000, 9999999).ToString() + "_cam.jpg";
                                MultiauswahlAdd(bytes, ctl.name, filename, ctl.resize, "jpg", "image");
                            }
                            else if (fototype == FotoType.Source)
                            {
                                Entry ent = postFields[ctl.name] as Entry;
                                bytes = ResizeImage(bytes, ctl.resize, "image/jpg");
                                ent.Text = Convert.ToBase64String(bytes);
                                fotoimages[ctl.name].Source = ImageSource.FromStream(() => { return Common.BytesToStream(bytes); });
                                fotoimages[ctl.name].IsVisible = true;
                            }
                            else if (fototype == FotoType.Cut)
                            {
                                (postFields[ctl.name] as Entry).Text = Convert.ToBase64String(bytes);
                                ButtonClick(ctl);
                            }
                            else if (fototype == FotoType.Edit)
                            {
                                Entry ent = postFields[ctl.name] as Entry;
                                SKBitmap bitmap = SKBitmap.Decode(bytes);
                                var photoCropper = new PhotoCropperCanvasView(bitmap);
                                Grid g = new Grid();
                                g.RowDefinitions.Add(new RowDefinition() { Height = GridLength.Star });
                                g.RowDefinitions.Add(new RowDefinition() { Height = GridLength.Auto });
                                g.Add(photoCropper, 0, 0);
                                Button save = new Button { Text = "Speichern" };
                                save.Clicked += (sender, e) =>
                                {
                                    var image = photoCropper.CroppedBitmap;

                                    ent.Text = Convert.ToBase64String(Common.StreamToMemory(image.Encode(SKEncodedImageFormat.Jpeg, 80).AsStream()).ToArray());
                                    ButtonClick(ctl);
                                };
                                g.Add(save, 0, 1);

                                (Page as ContentPage).Content = g;
                            }
                        }
                    }
                }
                else
                {
                    await Page.DisplayAlert("Hinweis", "Kamera-Nutzung ist der App nicht erlaubt.", "OK");
                }
                // The waiting indicator is also turned off when the capture is cancelled and photo
                // is null.
                ShowWaiting(false);
            }
            catch (Exception ex)
            {
                ShowWaiting(false);
                Common.AlertFehler("10", ex);
            }


        }
        /// <summary>
        /// OpenPage checks whether the page is already a tab. If so, it selects that tab by its
        /// position in the tab list and starts a new empty callStack instead of opening a page.
        /// Otherwise it creates the page and opens it, without a header when the page type contains
        /// "noheader".
        /// </summary>
        public async void OpenPage(string pagename, ListItem auswahl)
        {
            PageItem pi = Common.GetPage(pagename);
            if (pi != null)
            {
                foreach (KeyValuePair<TabbedPage, List<TabbedData>> item in main.tablist)
                {
                    int ind = 0;
                    foreach(TabbedData t in item.Value)
                    {
                        if (t.name == pi.name)
                        {
                            item.Key.CurrentPage = item.Key.Children[ind];
                            callStack = new List<CallStack>();
                            return;
                        }
                        ind++;
                    }
                }
                Page page = main.CreatePage(pi, this, auswahl, null, AccountID);
                main.OpenNewPage(Page, this, page, pi.type != null && pi.type.Contains("noheader"));
            }
            else
            {
                await Page.DisplayAlert("Fehler", "Seite " + pagename + " nicht gefunden", "OK");
            }
        }
        private void ScrollToListViewEnd()
        {
            // Scrolling only happens when there is at least one chat item.
            if (chatItems.Count > 0)
            {
                ScrollToListViewPos(chatItems.Count - 1);
            }
        }
        private void ScrollToListViewPos(int pos)
        {
            // The scroll is dispatched to the UI thread. It uses group index -1 and no animation.
            Application.Current.Dispatcher.Dispatch(() =>
            {
                chat.ScrollTo(pos, -1, ScrollToPosition.MakeVisible, false);
            });
        }
    }
}
