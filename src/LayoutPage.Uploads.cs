/*
 * Keeps a multi-selection of attached files (images, videos, documents) for a layout page.
 * MultiauswahlAdd scales images through ResizeImage and SetScalePixels, stores each item in
 * multiauswahlItems, and mirrors it in postFields as base64 content plus a filename entry.
 * MultiauswahlInitControls then rebuilds the carousel. Removing an item from the carousel blanks
 * both the item and its postFields entries and rebuilds the view. SaveFotosLokal prepares those
 * fields for sending and ChatAddPostData shows the sent message as a chat row; the file also
 * refreshes geo-position pickers and runs an in-app purchase that returns status strings.
 */
using CommunityToolkit.Maui.Views;
using Microsoft.Maui.Dispatching;
using Newtonsoft.Json;
using SkiaSharp;
using Font = Microsoft.Maui.Font;

namespace TelroRel
{
    public partial class LayoutPage
    {
        /// <summary>
        /// Builds a new list of display copies on every call and skips removed items, so a removed
        /// entry keeps its slot and number in multiauswahlItems but leaves the carousel.
        /// multiauswahlCarousel is assigned only in the create branch, so a call with false relies
        /// on an earlier call with true.
        /// </summary>
        void MultiauswahlInitControls(bool create = false)
        {
            var itms = new List<MultiAuswahl>();
            foreach (var itm in multiauswahlItems)
            {
                // An empty filename is how the carousel's remove command marks an item as removed.
                if (itm.filename != "")
                {
                    var nitm = new MultiAuswahl();
                    nitm.filename = itm.filename;
                    nitm.bytes = itm.bytes;
                    nitm.isImage = itm.isImage;
                    nitm.isVideo = itm.isVideo;
                    nitm.extension = itm.extension;
                    nitm.name = itm.name;

                    if (itm.isImage)
                        nitm.image = ImageSource.FromStream(() => Common.BytesToStream(nitm.bytes));
                    if (itm.isVideo)
                    {
                        // MediaSource is built from a file path here, so video bytes are first
                        // written to the download folder under their own filename; two videos with
                        // the same filename share one file.
                        var fname = Path.Combine(new TelroRelCmd().GetDownloadPath("Dateien", 0), itm.filename);
                        Common.SaveStreamToFile(Common.BytesToStream(nitm.bytes), fname);
                        nitm.video = MediaSource.FromFile(fname);
                    }
                    itms.Add(nitm);
                }
            }
            if (create)
            {
                multiauswahlCarousel = new CarouselView();
                multiauswahlCarousel.Loop = false;
                multiauswahlCarousel.PeekAreaInsets = new Thickness(20);
                multiauswahlCarousel.ItemsLayout.ItemSpacing = 6;
                multiauswahlCarousel.Margin = new Thickness(0, 0, 0, 0);
                multiauswahlCarousel.IndicatorView = multiauswahlIndicator;
                multiauswahlCarousel.HeightRequest = 200;
                // The command receives the filename as its parameter. Each matching item is
                // confirmed separately, so with duplicate filenames the user is asked once per
                // item, and answering "Nein" stops the loop and leaves the later matches in place.
                multiauswahlCarousel.ItemTemplate = new CarouselMultiAuswahlSelector(new Command(
                    async (par) =>
                    {
                        if (par == null)
                            return;
                        var filename = par.ToString();
                        foreach (var itm in multiauswahlItems)
                        {
                            if (itm.filename == filename)
                            {
                                if (!await Page.DisplayAlert("Dieses " + (itm.isImage ? Common.Dict("Bild") : (itm.isVideo ? "Video" : Common.Dict("Dokument"))) + " aus der Auswahl entfernen?", filename, "Ja", "Nein"))
                                    return;
                                // The item stays in the list with its fields blanked. The next
                                // MultiauswahlAdd numbers from Count+1, so removing it would let
                                // that number repeat and make postFields.Add hit an existing key.
                                // The emptied Entry texts make SaveFotosLokal skip this slot.
                                itm.filename = "";
                                itm.bytes = null;
                                itm.image = null;
                                itm.video = null;
                                (postFields[itm.name] as Entry).Text = "";
                                (postFields[itm.name + "name"] as Entry).Text = "";
                            }
                        }
                        // The rebuild runs after 300 ms and only once, because the callback
                        // returns false.
                        Microsoft.Maui.Controls.Application.Current.Dispatcher.StartTimer(
                            TimeSpan.FromMilliseconds(300),
                            () =>
                            {
                                MultiauswahlInitControls(false);
                                return false;
                            });
                    }));
                AddLayout(multiauswahlCarousel, false, true);
                AddLayout(multiauswahlIndicator, false, true);
            }
            multiauswahlCarousel.ItemsSource = null;
            multiauswahlCarousel.ItemsSource = itms;
            multiauswahlCarousel.IsVisible = itms.Count > 0;
            multiauswahlIndicator.IsVisible = itms.Count > 0;
            if (itms.Count > 0)
            {
                // Selects the last item, the most recently added one, in both carousel and
                // indicator.
                multiauswahlCarousel.CurrentItem = itms[itms.Count - 1];
                multiauswahlIndicator.Position = itms.Count - 1;
            }
        }

        /// <summary>
        /// The number counts removed slots too: with two items already in the list and name "foto",
        /// the new item is "foto3", with postFields keys "foto3" for the base64 bytes and
        /// "foto3name" for the filename.
        /// </summary>
        void MultiauswahlAdd(Byte[] bytes, string name, string filename, string resize = "", string extension = "jpg", string contenttype = "image")
        {
            var nr = multiauswahlItems.Count + 1;
            if (contenttype.StartsWith("image"))
                bytes = ResizeImage(bytes, resize, contenttype);

            multiauswahlItems.Add(new MultiAuswahl { bytes = bytes, filename = filename, isImage = contenttype.StartsWith("image"), isVideo = contenttype.StartsWith("video"), extension = extension, name = name + nr.ToString() });
            MultiauswahlInitControls();
            postFields.Add(name + nr.ToString(), new Entry { Text = Convert.ToBase64String(bytes) });
            postFields.Add(name + nr.ToString() + "name", new Entry { Text = filename });
        }

        /// <summary>
        /// HEIC/HEIF, an empty resize or "0" returns the bytes unchanged. A non-numeric resize
        /// throws from Convert.ToInt32, outside the try. Otherwise an image is scaled only if a
        /// side exceeds size, keeping the aspect ratio with integer division: 4000x3000 at size
        /// 1000 gives 1000x750, and 3000x4000 gives 750x1000.
        /// </summary>
        Byte[] ResizeImage(Byte[] bytes, string resize, string contenttype)
        {
            if (contenttype == "image/heic" || contenttype == "image/heif")
                return bytes;

            var size = string.IsNullOrEmpty(resize) ? 0 : Convert.ToInt32(resize);
            if (size == 0)
                return bytes;

            try
            {
                using var image = SkiaSharp.SKImage.FromEncodedData(bytes);
                if (image.Width > size || image.Height > size)
                {
                    SKImageInfo ii;
                    if (image.Width > image.Height)
                        ii = new SKImageInfo(size, image.Height * size / image.Width);
                    else
                        ii = new SKImageInfo(image.Width * size / image.Height, size);
                    bytes = SetScalePixels(image, ii, contenttype);
                }
            }
            catch (Exception ex)
            {
                // The alert is not awaited; the method goes on and returns the bytes it had before
                // the failure.
                Page.DisplayAlert(ex.Message, ex.StackTrace, "OK");
            }
            return bytes;
        }

        /// <summary>
        /// Picks the encoder from the content type: png, webp, gif, x-icon and bmp keep their
        /// format and every other type is encoded as JPEG, at quality 80 with medium filter
        /// quality.
        /// </summary>
        Byte[] SetScalePixels(SKImage image, SKImageInfo ii, string contenttype)
        {
            SKEncodedImageFormat fmt;
            if (contenttype == "image/png")
                fmt = SKEncodedImageFormat.Png;
            else if (contenttype == "image/webp")
                fmt = SKEncodedImageFormat.Webp;
            else if (contenttype == "image/gif")
                fmt = SKEncodedImageFormat.Gif;
            else if (contenttype == "image/x-icon")
                fmt = SKEncodedImageFormat.Ico;
            else if (contenttype == "image/bmp")
                fmt = SKEncodedImageFormat.Bmp;
            else
                fmt = SKEncodedImageFormat.Jpeg;
            using SKImage img = SKImage.Create(ii);
            // ScalePixels writes the scaled result straight into the pixel buffer of the new
            // image, whose size comes from ii.
            image.ScalePixels(img.PeekPixels(), SKFilterQuality.Medium);
            using var data = img.Encode(fmt, 80);
            return Common.StreamToMemory(data.AsStream()).ToArray();
        }

        /// <summary>
        /// Collects the non-empty "foto" keys that do not contain "name", so "foto3" is sent and
        /// "foto3name" only names it. A leading "!" on the webservice is dropped before the prefix
        /// checks.
        /// </summary>
        Dictionary<string, string> SaveFotosLokal(ControlItem ctl, string postprefix)
        {
            var post_fields = GetPostFields(postprefix);
            var list = new List<string>();
            foreach (var itm in post_fields)
            {
                if (itm.Key.StartsWith("foto") && !itm.Key.Contains("name"))
                {
                    if (!string.IsNullOrEmpty(itm.Value))
                        list.Add(itm.Key);
                }
            }

            var webservice = ctl.webservice;
            if (webservice.StartsWith("!"))
                webservice = webservice.Substring(1);
            foreach (string fld in list)
            {
                // A missing or empty name defaults to "foto.jpg". For every webservice except
                // "savedata" the name gets a "yyyyMMddHHmmss_" prefix, and the renamed value is
                // written back into the returned fields.
                if (!post_fields.ContainsKey(fld + "name") || post_fields[fld + "name"] == "")
                    post_fields[fld + "name"] = "foto.jpg";
                var filename = post_fields[fld + "name"];
                if (!webservice.StartsWith("savedata"))
                {
                    filename = System.DateTime.Now.ToString("yyyyMMddHHmmss") + "_" + filename;
                    post_fields[fld + "name"] = filename;
                }

                // Only JPG/PNG names are copied locally. "send" stores into Chat-Bilder, and
                // "savepicture" stores into Bildergalerie with ".jpg" turned into "_l.jpg"
                // (lowercase only). Other services write nothing, and FileMode.Create overwrites
                // an existing file.
                if (Common.IsImageJPGPNG(filename))
                {
                    string dirName = null;
                    if (webservice.StartsWith("send"))
                        dirName = GetFilename("Chat-Bilder", filename);
                    if (webservice.StartsWith("savepicture"))
                        dirName = GetFilename("Bildergalerie", filename.Replace(".jpg", "_l.jpg"));
                    if (dirName != null)
                    {
                        using var bitmap = SKBitmap.Decode(Convert.FromBase64String(post_fields[fld]));
                        using (var stream = System.IO.File.Open(dirName, FileMode.Create))
                            bitmap.Encode(stream, filename.ToLower().EndsWith(".png") ? SKEncodedImageFormat.Png : SKEncodedImageFormat.Jpeg, 80);
                    }
                }
            }
            // The returned fields hold the final filenames that ChatAddPostData shows as
            // attachment names.
            return post_fields;
        }

        /// <summary>
        /// Takes Vor from the last chat entry whose Item is null, searching from the end. It needs
        /// a "nachricht" key, and a "fotoNname" entry for each non-empty fotoN, which
        /// SaveFotosLokal ensures.
        /// </summary>
        void ChatAddPostData(Dictionary<string, string> fields, ControlItem ctl)
        {
            string vor = "";
            for (int n = parent.chatItems.Count - 1; n >= 0; n--)
            {
                if (parent.chatItems[n].Item == null)
                {
                    vor = parent.chatItems[n].Vor;
                    break;
                }
            }
            var item = new ListItem { caption = System.DateTime.Now.ToString("dd.MM.yyyy HH:mm"), details = fields["nachricht"], link = "r", status = "", id = "0", attachments = "" };
            foreach (var fld in fields)
            {
                if (fld.Key.StartsWith("foto") && !fld.Key.Contains("name"))
                {
                    if (!string.IsNullOrEmpty(fld.Value))
                        item.attachments += (item.attachments == "" ? "" : "\n") + fields[fld.Key + "name"];
                }
            }
            // vor goes by ref, so ChatAddRow can change it.
            parent.ChatAddRow(item, ref vor);
            parent.RefreshChatSource();
        }

        public enum FotoType
        {
            Button,
            Source,
            Edit,
            /// <summary>
            /// Cut has the same value as Button (0), so the two compare equal.
            /// </summary>
            Cut = Button,   // "camera" sendet das Foto sofort
        }

        /// <summary>
        /// Only controls whose webservice contains "getpos" and whose postFields entry is a Picker
        /// are refreshed; an empty service result loads an empty list.
        /// </summary>
        public void UpdateGeoPos()
        {
            foreach (var ctl in pageitem.controls)
            {
                if (ctl.webservice != null && ctl.webservice.Contains("getpos") && postFields != null && postFields.ContainsKey(ctl.name) && postFields[ctl.name] is Picker)
                {
                    var fld = postFields[ctl.name] as Picker;
                    Common.CallWebservice(
                        Replace(ctl.webservice),
                        new Common.WebserviceDelegate((string result) =>
                        {
                            fld.ItemsSource = result == "" ? new List<ListItem>() : ReadJson.ListItems(result);
                        }),
                        null, true, false);
                }
            }
        }

        /// <summary>
        /// Drops a single trailing colon: "Ort:" gives "Ort", "a::" gives "a:", and null gives "".
        /// </summary>
        string RemoveDoppelpunkt(string txt)
        {
            if (txt == null)
                return "";
            if (txt.EndsWith(":"))
                return txt.Substring(0, txt.Length - 1);
            return txt;
        }

        /// <summary>
        /// Returns a string starting with "OK:" or "ERROR:" rather than throwing. The finally block
        /// disconnects the billing connection on every exit path, including the offline return.
        /// </summary>
        public async Task<string> PurchaseItem(string productId)
        {
            var billing = Plugin.InAppBilling.CrossInAppBilling.Current;
            try {
                var connected = await billing.ConnectAsync(true);
                if (!connected)
                    return "ERROR:Offline: Kein Kontakt zum App-Store";

               var productIds = new [] { productId };

                // The product types are tried in order, and the first one that returns product
                // info is used for the purchase; the later types are not tried after that.
                var productItemTypes = new[] { Plugin.InAppBilling.ItemType.InAppPurchase, Plugin.InAppBilling.ItemType.InAppPurchaseConsumable, Plugin.InAppBilling.ItemType.Subscription };
                foreach (var productItemType in productItemTypes)
                {
                    var items = await billing.GetProductInfoAsync(productItemType, productIds);
                    if (items.Count() > 0)
                    {
                        var purchase = await billing.PurchaseAsync(productId, productItemType);

                        // possibility that a null came through.
                        if (purchase == null)
                        {
                            return "ERROR:Kauf abgebrochen";
                        }
                        else if (purchase.State == Plugin.InAppBilling.PurchaseState.Purchased)
                        {
                            // A purchased item is finalized by its transaction identifier, and the
                            // result is included in the OK text.
                            var recon = await Plugin.InAppBilling.CrossInAppBilling.Current.FinalizePurchaseAsync(new[] { purchase.TransactionIdentifier });
                            return "OK: Status Ack: " + recon.ToString();
                        }

                        return "ERROR:Status: " + purchase.State.ToString();
                    }
                }

                // Reached only when no product type returned info for the id.
                return "ERROR:Produkt nicht gefunden: " + productId;
            }
            catch (Plugin.InAppBilling.InAppBillingPurchaseException purchaseEx)
            {
                return "ERROR:" + purchaseEx.Message;
            }
            catch (Exception ex)
            {
                return "ERROR:" + ex.Message;
            }
            finally
            {
                            await billing.DisconnectAsync();
            }
        }

    }

}
