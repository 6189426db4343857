/*
 * Handles user interaction on a layout page: it builds the button row, offers actions on chat
 * entries, loads older chat rows, fills list views and grid lists from webservice responses,
 * collects the values of posted input fields and dispatches button clicks. ButtonClick guards
 * against re-entry and hands over to ButtonClickExec, which posts the fields and then branches on
 * the response or on the control's "#..." action. The methods share the page state chatItems,
 * chatDaten, chatPos, chat, listviews, postFields and Auswahl. After every change to chatItems,
 * chat.ItemsSource is set to null and then reassigned, so the list view shows the changed rows.
 */
using System;
using System.Collections.Generic;
using System.Web;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Layouts;
using ZXing.Net.Maui;
using ZXing.Net.Maui.Controls;
using SkiaSharp;
using System.ComponentModel;
using Newtonsoft.Json;
using Microsoft.Maui.Devices.Sensors;
using Microsoft.Maui.Networking;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.ApplicationModel.DataTransfer;
using System.Threading.Tasks;
using Microsoft.Maui.Graphics;

namespace TelroRel
{
    public partial class LayoutPage
    {
        /// <summary>
        /// Creates the button row: buttons are right-aligned (FlexJustify.End) and wrap onto
        /// further lines when the row is full. The row is kept in buttonsFlexLine and handed to
        /// AddLayout with the flags false and true.
        /// </summary>
        private void AddButtonFlexLine()
        {
            buttonsFlexLine = new FlexLayout
            {
                Margin = new Thickness(0, 0, 0, 0),
                JustifyContent = FlexJustify.End,
                Wrap = FlexWrap.Wrap,
                Padding = new Thickness(0)
            };
            buttonsFlexLine.Margin = new Thickness(0);
            AddLayout(buttonsFlexLine, false, true);
        }

        #region //////////////// Interaktion: Buttons, ListViews, Chat... /////////////////

        /// <summary>
        /// Parses "lat/lon" into a Location. Commas become dots first, so "48,1/11,5" turns into
        /// "48.1/11.5" and parses with the invariant culture to 48.1 and 11.5. Only the first two
        /// parts are read. Input without "/" throws an IndexOutOfRangeException, and non-numeric
        /// parts throw a FormatException.
        /// </summary>
        public Location GetLocation(string geopos)
        {
            var pos = geopos.Replace(",", ".").Split('/');
            var lat = Double.Parse(pos[0], System.Globalization.CultureInfo.InvariantCulture.NumberFormat);
            var lon = Double.Parse(pos[1], System.Globalization.CultureInfo.InvariantCulture.NumberFormat);
            return new Location(lat, lon);
        }

        /// <summary>
        /// The user is asked only when the permission is not granted yet. The result is true only
        /// if the final status is Granted.
        /// </summary>
        async Task<bool> RequestPermissionCamera()
        {
            var status = await Permissions.CheckStatusAsync<Permissions.Camera>();
            if (status != PermissionStatus.Granted)
                status = await Permissions.RequestAsync<Permissions.Camera>();

            return status == PermissionStatus.Granted;
        }

        /// <summary>
        /// Shows an action sheet for a tapped chat entry and carries out the choice. Entries
        /// without an Item, with an empty Typ or with Typ "b" are ignored. An id without "-" stands
        /// for the whole message. An id with "-" stands for one attachment row of that message.
        /// </summary>
        async void ChatAction(ChatItem itm, string webservice)
        {
            if (itm == null) return;
            if (itm.Typ == "" || itm.Typ == "b" || itm.Item == null) return;

            var optionen = new List<string>();

            // nachricht starts as the message details. If the message embeds a file, it is cut
            // down to the text after that file.
            var nachricht = itm.Item.details;
            if (!itm.id.Contains("-"))
            {
                var hasBild = nachricht != null && nachricht.StartsWith("#BILD:");

                var bild = "";
                var anhang = "";
                var anzahl = 0;
                if (hasBild)
                {
                    bild = nachricht.Substring(6, nachricht.IndexOf('|') - 6);
                    nachricht = nachricht.Substring(nachricht.IndexOf('|') + 1);

                    // anhang is the label for the file kind and the prefix of every option text.
                    // The branches below compare the chosen text against the same composed
                    // strings.
                    if (Common.IsImage(bild))
                        anhang = Common.Dict("Bild");
                    else if (bild.ToLower().EndsWith(".mp4"))
                        anhang = "Video";
                    else
                        anhang = Common.Dict("Dokument");
               }

                if (itm.Item.attachments != null)
                {
                    // attachments is a newline-separated list, and only non-empty entries are
                    // counted. For example, "a.pdf\n" counts 1.
                    var attachments = itm.Item.attachments.Split('\n');
                    foreach (var att in attachments)
                        if (att != "") anzahl++;

                    // A single attachment without an embedded file is labelled by the kind of the
                    // first entry. An embedded file together with attachments, or several
                    // attachments, gives "Anhänge".
                    if (bild == "" && anzahl == 1)
                    {
                        if (Common.IsImage(attachments[0]))
                            anhang = Common.Dict("Bild");
                        else if (attachments[0].ToLower().EndsWith(".mp4"))
                            anhang = "Video";
                        else
                            anhang = Common.Dict("Dokument");
                    }
                    else if (anzahl > 0)
                    {
                        anhang = "Anhänge";
                    }
                }
                // hasanhang is true when there is an embedded file or at least one attachment.
                var hasanhang = hasBild || anzahl > 0;

                // Open is offered only when a FullUrl exists, and share only when a local file
                // name exists.
                if (itm.FullUrl != null)
                    optionen.Add(anhang + " öffnen");
                if (!string.IsNullOrEmpty(itm.Filename))
                    optionen.Add(anhang + " teilen");

                // A "D" in the status allows deleting. The second delete option removes only the
                // embedded file and keeps the message.
                if (itm.Item.status.Contains("D")) 
                    optionen.Add(hasanhang ? "Nachricht + " + anhang + " löschen" : "Nachricht löschen");
                if (hasBild && itm.Item.status.Contains("D"))
                    optionen.Add(anhang + " löschen");

                // The forward options depend on whether a file is attached and whether there is
                // text to quote.
                if (hasanhang && nachricht != null)
                    optionen.Add("Nachricht + " + anhang + " weiterleiten");
                if (hasanhang && nachricht != null)
                    optionen.Add("Nachricht ohne " + anhang + " weiterleiten");
                if (hasBild && nachricht != null)
                    optionen.Add(anhang + " weiterleiten");
                if (!hasanhang && nachricht != null)
                    optionen.Add("Nachricht weiterleiten");

                // The sheet returns the chosen text, or null when dismissed. The exact "<anhang>
                // löschen" test comes before the generic Contains("löschen"), so only the
                // message-deleting options reach the second delete branch.
                var aktion = await Page.DisplayActionSheet("Aktion ausführen", "Abbrechen", null, optionen.ToArray());
                if (aktion == null || aktion == "Abbrechen")
                    return;
                else if (aktion == anhang + " öffnen")
                {
                    Common.OpenUrl(itm.FullUrl);
                }
                else if (aktion == anhang + " teilen")
                {
                    var request = new ShareFileRequest
                    {
                        Title = anhang,
                        File = new ShareFile(itm.Filename)
                    };
                    await Share.RequestAsync(request);
                }
                else if (aktion == anhang + " löschen")
                {
                    if (!await this.Page.DisplayAlert(anhang + " löschen", "Wirklich löschen?", "Ja", "Nein"))
                        return;

                    // Tells the server, then removes only the rows of this message that show an
                    // image or video. The loop runs backwards so that RemoveAt does not shift the
                    // indices still to be visited.
                    Common.CallWebservice("deletechatimage&id=" + itm.Item.id);
                    for (var i = chatItems.Count - 1; i >= 0; i--)
                        if (chatItems[i].Item != null && chatItems[i].Item.id == itm.Item.id)
                            if (chatItems[i].Image != null || chatItems[i].VideoSrc != null)
                                chatItems.RemoveAt(i);
                    // Setting ItemsSource to the same reference would not change the property, so
                    // it is cleared first to make the list rebind.
                    chat.ItemsSource = null;
                    chat.ItemsSource = chatItems;

                    Common.Delete(webservice, false);
                    // The local copy of the embedded file under "Chat-Bilder" is deleted as well.
                    System.IO.File.Delete(GetFilename("Chat-Bilder", bild));
                }
                else if (aktion.Contains("löschen"))
                {
                    if (!await Page.DisplayAlert("Nachricht löschen", "Wirklich löschen?", "Ja", "Nein"))
                        return;

                    // Every row carrying this item id goes, including its attachment rows.
                    Common.CallWebservice("deletechatmessage&id=" + itm.Item.id);
                    for (var i = chatItems.Count - 1; i >= 0; i--)
                        if (chatItems[i].Item != null && chatItems[i].Item.id == itm.Item.id)
                            chatItems.RemoveAt(i);
                    chat.ItemsSource = null;
                    chat.ItemsSource = chatItems;

                    // As for the attachment, the stored copy is dropped so the message does not
                    // come back from it.
                    Common.Delete(webservice, false);
                    // The local file is deleted only when the message embedded one.
                    if (hasBild)
                        System.IO.File.Delete(GetFilename("Chat-Bilder", bild));
                }
                else if (aktion.Contains("weiterleiten"))
                {
                    // The forwarded content goes to the "messagessend" page in a ListItem: extra4
                    // holds the quoted text and extra5 the file names.
                    var item = new ListItem();
                    var von = itm.Item.caption;
                    // The caption is split at " - ", or else at " / ". The return value of
                    // Common.Parse is used as the date, and what remains in von is used as the
                    // sender, "Ich" if it is empty.
                    var datum = von.Contains(" - ") ? Common.Parse(ref von, " - ") : Common.Parse(ref von, " / ");
                    var from = "> " + (string.IsNullOrEmpty(von) ? "Ich" : von) + " schrieb am " + datum + ":\n";
                    if (aktion == "Nachricht + " + anhang + " weiterleiten")
                    {
                        // The embedded file comes first, then the attachment list. Without an
                        // embedded file, bild is "" and extra5 starts with an empty line.
                        item.extra5 = bild + "\n" + itm.Item.attachments;
                        item.extra4 = from + Zitiere(nachricht);
                    }
                    else if (aktion == anhang + " weiterleiten")
                    {
                        item.extra5 = bild + "\n" + itm.Item.attachments;
                    }
                    else
                    {
                        // This branch covers "Nachricht ohne … weiterleiten" and "Nachricht
                        // weiterleiten", which send the quoted text only.
                        item.extra4 = from + Zitiere(nachricht);
                    }
                    OpenPage("messagessend", item);
                }
            }
            else
            {
                // After Common.Parse, nr is used as a 1-based index. For example, nr "2" selects
                // attachments[1]. A value outside the list throws.
                var nr = itm.id;
                Common.Parse(ref nr, "-");
                var attachments = itm.Item.attachments.Split('\n');
                var attachment = attachments[Convert.ToInt32(nr) - 1];
                // In this mode the label is always the image word, whatever the file kind.
                var bezeichnung = Common.Dict("Bild");
                optionen.Add(bezeichnung + " öffnen");

                if (!string.IsNullOrEmpty(itm.Filename))
                    optionen.Add(bezeichnung + " teilen");

                if (itm.Item.status.Contains("D"))
                    optionen.Add(bezeichnung + " löschen");

                if (nachricht != null)
                    optionen.Add("Nachricht mit diesem " + bezeichnung + " weiterleiten");

                optionen.Add(bezeichnung + " weiterleiten");

                // The ListItem is created up front, and only the two forwarding branches fill and
                // send it.
                var aktion = await Page.DisplayActionSheet("Aktion ausführen: " + bezeichnung, "Abbrechen", null, optionen.ToArray());
                var item = new ListItem();
                if (aktion == null || aktion == "Abbrechen")
                    return;
                else if (aktion == bezeichnung + " öffnen")
                {
                     Common.OpenUrl(itm.FullUrl);
                }
                else if (aktion == bezeichnung + " teilen")
                {
                    var request = new ShareFileRequest
                    {
                        Title = bezeichnung,
                        File = new ShareFile(itm.Filename)
                    };
                    await Share.RequestAsync(request);
                }
                else if (aktion == bezeichnung + " löschen")
                {
                    // Uses the row id including its suffix, so only this one attachment row is
                    // removed locally.
                    Common.CallWebservice("deletechatimage&id=" + itm.id);
                    for (var i = chatItems.Count - 1; i >= 0; i--)
                        if (chatItems[i].id == itm.id)
                            chatItems.RemoveAt(i);
                    chat.ItemsSource = null;
                    chat.ItemsSource = chatItems;

                    Common.Delete(webservice, false);
                    // Deletes the local copy of exactly this attachment.
                    System.IO.File.Delete(GetFilename("Chat-Bilder", attachment));
                }
                else if (aktion == "Nachricht mit diesem " + bezeichnung + " weiterleiten")
                {
                    var von = itm.Item.caption;
                    var datum = von.Contains(" - ") ? Common.Parse(ref von, " - ") : Common.Parse(ref von, " / ");
                    var from = "> " + (string.IsNullOrEmpty(von) ? "Ich" : von) + " schrieb am " + datum + ":\n";
                    item.extra4 = from + Zitiere(nachricht);
                    // Unlike whole-message forwarding, extra5 carries only the single attachment.
                    item.extra5 = attachment;
                    OpenPage("messagessend", item);
                }
                else if (aktion == bezeichnung + " weiterleiten")
                {
                    item.extra5 = attachment;
                    OpenPage("messagessend", item);
                }
            }
        }

        /// <summary>
        /// Prefixes every line with "&gt; ". "\r" is dropped first, so "a\r\nb" becomes "&gt;
        /// a\n&gt; b\n". A null txt throws.
        /// </summary>
        private string Zitiere(string txt)
        {
            var res = "";
            foreach (var line in txt.Replace("\r", "").Split('\n'))
                res += "> " + line + "\n";

            return res;
        }

        /// <summary>
        /// Loads the next older chunk of chatDaten. chatPos is the index of the oldest row shown.
        /// For example, chatPos 120 with a chunk size of 50 gives cstart 70: rows 70–119 are added
        /// and the button reads "ältere laden (70)". With chatPos 30, cstart is 0 and the button is
        /// hidden.
        /// </summary>
        private void ChatWeitereLaden()
        {
            var cstart = chatPos - chatChunkSize < 0 ? 0 : chatPos - chatChunkSize;
            chatInsert = 1;
            var oldday = "";
            chatBtn.IsVisible = cstart > 0;
            // The button stays disabled while the rows are added and is enabled again once the
            // loop is done.
            chatBtn.IsEnabled = false;
            chatBtnLabel.Text = "ältere laden (" + cstart.ToString() + ")";

            for (var i = cstart; i < chatPos; i++)
                ChatAddRow(chatDaten[i], ref oldday);
            // chatInsert is set to 1 before ChatAddRow runs and is read here after it. If the
            // entry just before that position has an empty Typ and its Vor equals the last day
            // seen (oldday), it is removed, so the day is not marked twice where old and newly
            // added rows meet.
            if (chatItems[chatInsert - 1].Typ == "" && chatItems[chatInsert - 1].Vor == oldday)
                chatItems.RemoveAt(chatInsert - 1);

            chatBtn.IsEnabled = true;
            // Lowering chatPos means that later refreshes, which rebuild from chatPos, keep the
            // rows loaded here.
            chatPos = cstart;
            chat.ItemsSource = null;
            chat.ItemsSource = chatItems;
            // Scrolls to the top, where the older rows were added.
            ScrollToListViewPos(0);
        }

        /// <summary>
        /// Builds a centred 350×350 QR code view for the given value.
        /// </summary>
        private BarcodeGeneratorView GenerateQR(string codeValue)
        {
            var barcode = new BarcodeGeneratorView
            {
                Format = BarcodeFormat.QrCode,
                Value = codeValue,
                WidthRequest = 350,
                HeightRequest = 350,
                VerticalOptions = LayoutOptions.Center,
                HorizontalOptions = LayoutOptions.Center
            };

            return barcode;
        }

        /// <summary>
        /// Fills a ListView from the page's list webservice. A response starting "INFO:" shows its
        /// text in listviewLabel and empties the list by treating the result as "[]". "ERROR:"
        /// shows an alert instead. Any other response is built into items with the template. The
        /// second callback only hides the waiting indicator. Without a webservice, the list is set
        /// empty.
        /// </summary>
        private void ListViewWebservice(ListView listview, string template = null, bool showWaiting = true)
        {
            if (!string.IsNullOrEmpty(ControlListViewOrChat.webservice))
            {
                if (showWaiting)
                    ShowWaiting(true);

                Common.CallWebservice(Replace(ControlListViewOrChat.webservice), result =>
                {
                    try
                    {
                        if (showWaiting)
                            ShowWaiting(false);
                        if (result.StartsWith("INFO:"))
                        {
                            if (listviewLabel != null)
                            {
                                listviewLabel.Text = result.Substring(5);
                                listviewLabel.IsVisible = true;
                            }
                            result = "[]";
                        }
                        else if (listviewLabel != null)
                            listviewLabel.IsVisible = false;

                        if (result.StartsWith("ERROR:")) // Fehler
                        {
                            var msg = result.Substring(6);
                            var act = "";
                            if (msg.Contains("|ACTION:"))
                            {
                                // The 8 is the length of "|ACTION:". For example, "ERROR:Kein
                                // Zugriff|ACTION:#close" gives msg "Kein Zugriff" and act
                                // "#close".
                                act = msg.Substring(msg.IndexOf("|ACTION:") + 8);
                                msg = msg.Substring(0, msg.IndexOf("|ACTION:"));
                            }
                            // The alert is not awaited, so the follow-up action starts while it is
                            // still on screen.
                            Page.DisplayAlert("Fehler", msg, "OK");
                            if (act != "")
                            {
                                var btn = new ControlItem();
                                btn.action = act;
                                ExecuteAction(btn, null, false);
                            }
                        }
                        else
                        {
                            List<ListItem> items = null;
                            try
                            {
                                items = ListViewBuildList(result, null, template);
                                listview.ItemsSource = items;
                            }
                            catch (Exception x)
                            {
                                Common.AlertFehler("Listen-Fehler", x);
                            }

                            // On pages whose name starts with "refresh", a successful load also
                            // refreshes the badges.
                            if (pageitem.name.StartsWith("refresh"))
                                main.RefreshBadges(false, true);
                        }
                    }
                    catch (Exception x)
                    {
                        Common.AlertFehler("Listen-Fehler", x);
                    }
                }, result =>
                {
                    if (showWaiting)
                        ShowWaiting(false);
                }, true);
            }
            else
            {
                listview.ItemsSource = new List<ListItem>();
            }
        }

        /// <summary>
        /// Fills a VerticalStackLayout through BindableLayout, using the "table" list built from
        /// the webservice response. The grid template gets ctl.value and a command.
        /// </summary>
        private void ListGridWebservice(ControlItem ctl, VerticalStackLayout sl)
        {
            if (!string.IsNullOrEmpty(ctl.webservice))
            {
                ShowWaiting(true);
                Common.CallWebservice(Replace(ctl.webservice), result =>
                {
                    try
                    {
                        ShowWaiting(false);
                        try
                        {
                            var items = ListViewBuildList(result, null, "table");
                            BindableLayout.SetItemsSource(sl, items);
                            var tmpl = ListViewTemplates.ListViewTableTemplateGrid(ctl.value, new Command((object par) =>
                            {
                                // The command parameter is a row id. The matching item becomes
                                // Auswahl and is clicked through a temporary ControlItem that
                                // carries the item's link and its own action, or the control's
                                // action if it has none. The loop does not stop after a match, so
                                // duplicate ids click once each.
                                if (par == null) return;
                                var par_id = par.ToString();
                                foreach (var itm in items)
                                    if (itm.id == par_id)
                                    {
                                        Auswahl = itm;
                                        var fake = new ControlItem();
                                        fake.webservice = itm.link;
                                        fake.action = (string.IsNullOrEmpty(itm.action) ? ctl.action : itm.action);
                                        ButtonClick(fake);
                                    }
                            }));
                            BindableLayout.SetItemTemplate(sl, tmpl);
                        }
                        catch (Exception x)
                        {
                            Common.AlertFehler("8", x);
                        }

                    }
                    catch (Exception x)
                    {
                    }
                }, result =>
                {
                    ShowWaiting(false);
                }, true);
            }
        }

        /// <summary>
        /// Collects postFields into a name/value map. With a postprefix, only keys starting with it
        /// are kept, with the prefix stripped; for example, "p1_name" with "p1_" becomes "name".
        /// Dictionary.Add throws on duplicate keys, such as two stripped keys that are equal.
        /// </summary>
        private Dictionary<string, string> GetPostFields(string postprefix = null)
        {
            var dict = new Dictionary<string, string>();

            foreach (var kvp in postFields)
            {
                var key = kvp.Key;
                if (postprefix != null)
                {
                    if (!key.StartsWith(postprefix)) continue;
                    key = key.Substring(postprefix.Length);
                }

                // For radio buttons, the field key is ignored. Only a checked button contributes,
                // keyed by its GroupName with its Content as the value.
                if (kvp.Value is RadioButton)
                {
                    var radio = kvp.Value as RadioButton;
                    if (radio.IsChecked)
                        dict.Add(radio.GroupName, radio.Content.ToString());
                }
                else
                {
                    var val = GetFieldValue(kvp.Value);
                    // Text controls can return null, which is stored as "".
                    dict.Add(key, string.IsNullOrEmpty(val) ? "" : val);
                }
            }

            return dict;
        }

        /// <summary>
        /// Maps an input control to its posted string: the Text of text controls, the id of the
        /// selected ListItem for a Picker, "1" or "" for switches, and the date as dd.MM.yyyy for a
        /// DatePicker. Null and any other type give "".
        /// </summary>
        private string GetFieldValue(Object field)
        {
            if (field == null) return "";
            if (field is Editor) return (field as Editor).Text;
            if (field is Entry) return (field as Entry).Text;
            if (field is Picker) return ((field as Picker).SelectedItem == null ? "" : ((field as Picker).SelectedItem as ListItem).id);
            if (field is SwitchCell) return ((field as SwitchCell).On ? "1" : "");
            if (field is Switch) return ((field as Switch).IsToggled ? "1" : "");
            if (field is EntryCell) return (field as EntryCell).Text;
            if (field is SearchBar) return (field as SearchBar).Text;
            if (field is DatePicker ) return ((field as DatePicker).Date.Value.ToString("dd.MM.yyyy"));
            return "";
        }

        /// <summary>
        /// Reloads the current list or chat. On "refresh…" pages, the first list view gets the new
        /// items. On chat pages, the chat is rebuilt from chatPos onward. Any exception is sent to
        /// the server as an escaped message with its stack trace.
        /// </summary>
        public void RefreshListViewOrChat(bool deltasync = true)
        {
            if (ControlListViewOrChat == null) return;
            try
            {
                if (pageitem.name.StartsWith("refresh") && listviews != null && listviews.Count > 0)
                    Common.CallWebservice(Replace(ControlListViewOrChat.webservice), result =>
                    {
                        if (result.StartsWith("ERROR:"))
                            return;

                        var items = ListViewBuildList(result);
                        listviews[0].ItemsSource = items;
                    });
                else if (pageitem.name.EndsWith("chat") || pageitem.name.EndsWith("chat~vapp"))
                {
                    var ws = Replace(ControlListViewOrChat.webservice);
                    // A full reload (deltasync false) deletes the stored response first. deltasync
                    // is also passed on to CallWebservice.
                    if (!deltasync) Common.Delete(ws, false);
                    Common.CallWebservice(ws, result =>
                    {
                        if (result.StartsWith("ERROR:"))
                            return;

                        var items = ListViewBuildList(result);
                        var oldday = "";
                        chatItems.Clear();
                        var ungelesen = false;

                        for (var i = chatPos; i < items.Count; i++)
                        {
                            ChatAddRow(items[i], ref oldday);
                            // A single item whose link contains "u" is enough to refresh the
                            // badges after the rebuild.
                            ungelesen = ungelesen || items[i].link.Contains("u");
                        }

                        chat.ItemsSource = null;
                        chat.ItemsSource = chatItems;
                        ScrollToListViewEnd();

                        if (ungelesen)
                            main.RefreshBadges(false, true);
                    },
                    null, true, deltasync);
                }
            }
            catch (Exception x)
            {
                Common.CallWebservice("exeption:" + Uri.EscapeDataString(x.Message + "\r\n" + x.StackTrace));
            }
        }

        /// <summary>
        /// Sets each menu button's text to the badge that main reports for its key.
        /// </summary>
        public void RefreshButtonsMenu()
        {
            if (buttonsmenu != null)
                foreach (var kvp in buttonsmenu)
                    kvp.Value.Text = main.GetBadge(kvp.Key);
        }

        /// <summary>
        /// Runs a button: it asks for confirmation if the control has a confirm text, then either
        /// calls the webservice or handles a local "#…" action. A webservice starting with "!" is
        /// quick: the call's result is ignored and the page goes on at once. The fields come from
        /// SaveFotosLokal and are posted as JSON.
        /// </summary>
        private async void ButtonClickExec(ControlItem ctl, string postprefix = null)
        {
            try
            {
                if (ctl.action == null) ctl.action = "";
                if (!string.IsNullOrEmpty(ctl.confirm))
                {
                    if (!await Page.DisplayAlert(ctl.caption, ctl.confirm, "Ja", "Nein"))
                        return;
                }

                if (!string.IsNullOrEmpty(ctl.webservice))
                {
                    var ws = Replace(ctl.webservice);
                    var quick = ws.StartsWith("!");
                    var fields = SaveFotosLokal(ctl, postprefix);
                    var json = Newtonsoft.Json.JsonConvert.SerializeObject(fields);

                    if (!quick)
                    {
                        // The waiting indicator is shown only for the close, closereload and
                        // refreshchat actions, or when the control's "waiting" config is "ja".
                        var showWaiting = (ctl.action == "#close" || ctl.action == "#closereload" || ctl.action == "#refreshchat" || ctl.GetConfig("waiting", "") == "ja");
                        if (showWaiting) ShowWaiting(true);
                        Common.CallWebservice(ws, json, result =>
                        {
                            if (showWaiting) ShowWaiting(false);
                            if (result.StartsWith("ERROR:")) // Fehler
                            {
                                var msg = result.Substring(6);
                                var act = "";
                                if (msg.Contains("|ACTION:"))
                                {
                                    act = msg.Substring(msg.IndexOf("|ACTION:") + 8);
                                    msg = msg.Substring(0, msg.IndexOf("|ACTION:"));
                                }
                                Page.DisplayAlert("Fehler", msg, "OK");
                                if (act != "")
                                {
                                    var btn = new ControlItem();
                                    btn.action = act;
                                    ExecuteAction(btn, null, false);
                                }
                                return;
                            }

                            // The checks run in a fixed order: errors first, then actions whose
                            // result is not JSON, and only then the result is read as a
                            // dictionary.
                            if (ctl.action == "#refreshlistview") // Suche, liefert items
                            {
                                if (listviews != null)
                                    listviews[0].ItemsSource = ListViewBuildList(result);
                                return;
                            }

                            if (ctl.action == "#refreshchat") // Chat wurde neu eingeführt
                            {
                                // When the page was pushed, it is popped and the parent chat gets
                                // the result through RefreshChat. Otherwise GotoPageBack is used.
                                if (Common.IsPush())
                                {
                                    this.Page.Navigation.PopAsync();
                                    if (parent != null)
                                        parent.RefreshChat(result);
                                }
                                else
                                    GotoPageBack();

                                return;
                            }

                            Dictionary<string, string> dict;
                            try
                            {
                                dict = ReadJson.Dictionary(result);
                            }
                            catch (Exception x)
                            {
                                dict = new Dictionary<string, string>();
                                Page.DisplayAlert("?", result, "OK");
                            }

                            if (dict.ContainsKey("ok"))
                                Page.DisplayAlert("Hinweis", dict["ok"], "OK");

                            // The "auswahl" item's action overwrites ctl.action on the control
                            // itself, so later clicks of this control run that action.
                            if (dict.ContainsKey("auswahl")) // DropDown auswählen, enthält activitem
                            {
                                var item = ReadJson.ListItem(dict["auswahl"]);
                                if (item != null)
                                    if (item.action != null && item.action != "")
                                        ctl.action = item.action;
                                ExecuteAction(ctl, item, false);
                                return;
                            }

                            // For both login and saveprofil, a returned token is kept in App.token
                            // and token.txt and the layout is reloaded. Login stops there, while
                            // saveprofil goes on to ExecuteAction.
                            if (ctl.webservice == "login") // Einloggen
                            {
                                if (dict.ContainsKey("token"))
                                {
                                    App.token = dict["token"];
                                    Common.Write("token.txt", App.token);
                                    main.LoadLayout(null, true);
                                }
                                return;
                            }
                            else if (ctl.webservice == "saveprofil")// Profil speichern: Token wird benötigt
                            {
                                if (dict.ContainsKey("token"))
                                {
                                    App.token = dict["token"];
                                    Common.Write("token.txt", App.token);
                                    main.LoadLayout(null, true);
                                }
                            }
                            ExecuteAction(ctl, null, false);
                        }, result =>            // im Fehlerfall
                        {
                            if (showWaiting) ShowWaiting(false);
                            // If the call fails during a search, the list falls back to the
                            // content of Common.Read(ws), filtered by the lower-cased "suche"
                            // field.
                            if (ctl.action == "#refreshlistview")
                            {
                                var txt = Common.Read(ws);
                                var suche = fields.ContainsKey("suche") ? fields["suche"].ToLower() : null;
                                if (listviews != null)
                                    listviews[0].ItemsSource = ListViewBuildList(txt, suche);
                            }
                            else if (!(string.IsNullOrEmpty(result)))
                                Page.DisplayAlert("Fehler", result, "OK");
                        });
                    }
                    else
                    {
                        // Substring(1) drops the "!". The empty callback discards the response.
                        Common.CallWebservice(ws.Substring(1), json, result => { });
                        if (ctl.action == "#refreshlistview")
                        {
                        }
                        else if (ctl.action == "#refreshchat")
                        {
                            if (Common.IsPush())
                            {
                                await this.Page.Navigation.PopAsync();
                                // After the pop, ChatAddPostData is called with the posted fields
                                // and the control, but only when a parent page exists.
                                if (parent != null)
                                    ChatAddPostData(fields, ctl);
                            }
                            else
                                GotoPageBack();
                        }
                        else
                        {
                            ExecuteAction(ctl, null, false);
                        }
                    }
                }
                else if (ctl.action.StartsWith("#refreshlistview:")) // Suchfeld wurde geändert
                {
                    // "#refreshlistview:<source>" filters locally read content by the "suche"
                    // field. The hit count, for example "12 Treffer", is visible only while a
                    // search term is set.
                    var fields = GetPostFields();
                    var txt = Common.Read(Replace(ctl.action.Substring("#refreshlistview:".Length)));

                    var suche = fields.ContainsKey("suche") ? fields["suche"].ToLower() : null;
                    var items = ListViewBuildList(txt, suche);
                    fieldSearchLabel.Text = items.Count.ToString() + " " + Common.Dict("Treffer");
                    fieldSearchLabel.IsVisible = !string.IsNullOrEmpty(suche);
                      
                    if (listviews != null)
                        listviews[0].ItemsSource = items;
                }
                else if (ctl.action == "#cacheloeschen") // Cache löschen
                {
                    // Clears the cache, returns to the root page if pages were pushed, then
                    // reloads the layout.
                    Common.CacheLoeschen("");
                    if (Common.IsPush())
                        await Page.Navigation.PopToRootAsync();
                    main.LoadLayout(null, true);
                }
                else if (ctl.action.StartsWith("#show:"))// switcht Buttonsub
                {
                    // "#show:x" makes visible only the buttonsubs whose value equals x and hides
                    // all the others.
                    var showsub = ctl.action.Substring(6);
                    if (buttonsubs != null)
                        foreach (var btn in buttonsubs)
                            btn.Key.IsVisible = (showsub == btn.Value);
                }
                else if (ctl.action.StartsWith("#badge"))
                {
                    // The text after "#badge" is passed on; for example, "#badge5" gives "5".
                    Common.SetBadge(ctl.action.Substring(6));
                }
                else
                    ExecuteAction(ctl, Auswahl, false);
            }
            catch (Exception x)
            {
                Common.AlertFehler("9", x);
            }
        }

        /// <summary>
        /// isInButton blocks re-entry only while ButtonClickExec runs synchronously up to its first
        /// await. The flag is cleared as soon as that call returns.
        /// </summary>
        private void ButtonClick(ControlItem ctl, string postprefix = null)
        {
            if (isInButton)
                return;
            isInButton = true;

            ButtonClickExec(ctl, postprefix);
            isInButton = false;
        }

        /// <summary>
        /// Appends the rows of a JSON result to the chat, with the day tracking starting from "",
        /// then rebinds and scrolls to the end.
        /// </summary>
        public void RefreshChat(string result)
        {
            var items = ReadJson.ListItems(result);
            var oldday = "";
            foreach (var itm in items)
                ChatAddRow(itm, ref oldday);
            RefreshChatSource();
        }

        /// <summary>
        /// Rebinds the chat to chatItems and scrolls to the newest row.
        /// </summary>
        public void RefreshChatSource()
        {
            chat.ItemsSource = null;          
            chat.ItemsSource = chatItems;
            ScrollToListViewEnd();
        }
        #endregion
    }
}
