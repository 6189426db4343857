/*
 * Turns a list of ControlItem descriptions into MAUI views, choosing each view by the item's type
 * string and adding it through AddLayout; input types are also registered in postFields under the
 * name they are posted with. Page fields carry state from one entry to the next: an open TableView
 * and section span from a table entry to "tableend", a button flex line spans consecutive
 * "buttonrow" entries, and "controls" entries swap currentLayout and gridViews while they build
 * nested lists recursively with a name prefix. Many controls are filled later from webservice
 * callbacks, and their timers compare usagecount so they stop once the page is built again. Only
 * the top-level call, made without a prefix, adds the waiting indicator, the network label and the
 * back buttons, and it finishes with GenerateGrid(true).
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Maps;
using Microsoft.Maui.Devices.Sensors;
using Microsoft.Maui.Dispatching;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Maps;
using Microsoft.Maui.Networking;
using Map = Microsoft.Maui.Controls.Maps.Map;

namespace TelroRel
{

	public partial class LayoutPage
	{
		/// <summary>
		/// Being async void, the caller gets control back at the first await inside, such as an
		/// image zoom, the permission request or the awaited map webservice, while the rest of the
		/// list is still being built. The fields dictionary supplies stored values that a control's
		/// value can name. A non-null postprefix marks a nested build from a "controls" entry: it
		/// is prepended to posted names and skips the page-level setup and finish.
		/// </summary>
		private async void BuildControls(List<ControlItem> controls, Dictionary<string, string> fields = null, string postprefix = null) {
		
			try	{
				bool backButton = false;
				// A pre-scan fixes where the shared waiting indicator goes before anything is
				// built. Each later match overwrites the earlier one, so for a list holding
				// "headerimage" and then "wait" the result is 2, and the indicator is placed
				// inline at the "wait" entry.
				int waitPos = 0; // 0=unten, 1=oben, 2=inline
				foreach (ControlItem ctl in controls) {
					if (ctl.type == "headerimage") {
						waitPos = 1;
					} else if (ctl.type == "wait") {
						waitPos = 2;
					}
				}
			
				// Activity Indicator
				if (postprefix == null && currentLayout != null) {
					// This indicator is stored in the page's waiting field, so the "headerimage"
					// and "wait" branches further down add this same instance. Nested builds never
					// create it, because they run with a postprefix.
					waiting = new ActivityIndicator();
					ShowWaiting(false);
					waiting.Color = AppColors.Waiting;
					if (waitPos == 0) AddLayout(waiting);
					// The connectivity label is shown unless the stored property is exactly
					// "nein". It is set once from the current NetworkAccess and is then updated by
					// a ConnectivityChanged handler that captures this label.
					if (Common.GetProperty("networkstatus") != "nein") {
						NetworkLabel network = new NetworkLabel();
						SetNetworkstatusFix(Connectivity.NetworkAccess, network);
						Connectivity.ConnectivityChanged += (sender, args) => SetNetworkstatusFix(args.NetworkAccess, network);
						AddLayout(network);
					}
				}
			
				// alle Controls aufbauen
				foreach (ControlItem ctl in controls) {
				
					// visible?
					string visibleaction = MainLayout.IsActionVisible(ctl, Auswahl);
					// A null result hides the control entirely. This continue runs before the
					// buttonrow check, so a hidden entry between two "buttonrow" entries does not
					// break their shared flex line; any visible non-buttonrow entry sets
					// buttonsFlexLine to null, and the next buttonrow starts a new line.
					if (visibleaction == null) continue;
				
					// buttonrow: build line of buttons
					if (ctl.type != "buttonrow") buttonsFlexLine = null;
			
					// Button
					if (ctl.type == "button") {
					
						// A non-empty visibility text becomes a second caption line. A caption of
						// "Senden" with the text "3 offen" gives the button text "Senden\n3
						// offen".
						if (visibleaction != "") visibleaction = "\n" + visibleaction;
						Button button = GetButton(Replace(ctl.caption) + visibleaction ,ctl);
						button.Margin = ctl.GetConfigThickness("margin", "6");
						// The handler captures postprefix, so a button built inside a nested
						// "controls" list passes that list's prefix on to ButtonClick.
						button.Clicked += (sender, e) => ButtonClick(ctl, postprefix);
						button.FontSize = Common.GetFontSize(typeof(Button));
						AddLayout(button);
						
						// Photo actions get two empty Entries, under the control name and under
						// <name>name, so a picked photo and its file name can be posted later.
						// Dictionary.Add throws when the same name is used twice on one page.
						if (ctl.action == "#bildauswahl" || ctl.action == "#camera") {
							postFields.Add(ctl.name + "name", new Entry());
							postFields.Add(ctl.name, new Entry());
							// The stored file name comes from fields under the control's name.
							// When one is present, the thumbnail is loaded from the server's
							// "fotosklein/" path. Otherwise the Image stays empty until a photo is
							// picked and shown through fotoimages.
							string foto = (fields != null && fields.ContainsKey(ctl.name)) ? fields[ctl.name] : "";
							Image image = new Image();
							if (string.IsNullOrEmpty(ctl.name) == false && !fotoimages.ContainsKey(ctl.name)) fotoimages.Add(ctl.name, image);
							if (!string.IsNullOrEmpty(foto)) image.Source = Common.Url + "fotosklein/" + foto;
							AddLayout(image);
						}
			
						// When the value is "Enter", SetEnter is called with this control and the
						// current prefix.
						if (ctl.value == "Enter") SetEnter(ctl, postprefix);
			
					}
					// table: button as table cell
					else if (ctl.type == "buttontable") {
						// The table made here carries no HasUnevenRows setting, unlike the one
						// made by "tablestart". Cells build up in the open section and reach the
						// page only when a "tableend" or table-mode "buttonsmenu" entry adds the
						// table.
						if (tableView == null) tableView = new TableView { Intent = TableIntent.Form };
						tableView.Margin = ctl.GetConfigThickness("margin", "");

						// A section is created on first use only, so every later "buttontable" or
						// "table" entry lands in the same section until "tablesection" opens a new
						// one.
						if (tableSection == null) tableView.Root.Add(tableSection = new TableSection());
						tableSection.Add(TableCell(ctl.icon, Replace(ctl.caption), "", ctl.name, ctl.action, ctl, "arrowright1.png"));

					}
					// buttonkachel
					else if (ctl.type == "buttongrid")	{
						// Builds a button tile with GetButtonGrid; with the config "align" set to
						// "right", the tile is pushed to the end horizontally.
						var item = GetButtonGrid(ctl, ctl.icon, ctl.badge, true, "0,0,5,0", "0,0,5,0");
						if (ctl.GetConfig("align","") == "right") item.HorizontalOptions = LayoutOptions.End;
						AddLayout(item);
					}
					// buttonrow: several buttons in a row
					else if (ctl.type == "buttonrow")	{
						// The first "buttonrow" of a run opens a flex line, and each one after it
						// adds its button to that line. When Common.IsMSC is set, the margin is
						// "0"; otherwise it is "0,0,5,3".
						if (buttonsFlexLine == null) AddButtonFlexLine();
						string buttonMargin = Common.IsMSC ? "0" : "0,0,5,3";
						var b = GetButtonX(ctl.caption, ctl.icon, ctl.badge, ctl, (sender, e) => ButtonClick(ctl, postprefix), buttonMargin);
						buttonsFlexLine.Children.Add(b);
					}
			
					// Button subfield
					else if (ctl.type == "buttonsub") {
					
						if (visibleaction != "") visibleaction = "\n" + visibleaction;
						Button button = GetButton(Replace(ctl.caption) + visibleaction ,ctl);
						// Sub-buttons are indented by the page config "buttonsubleft" (120 by
						// default) and start hidden. The buttonsubs map links each one to its
						// control name, which is what lets them be shown later.
						button.Margin = new Thickness(pageitem.GetConfigInt("buttonsubleft", 120), 0, 0, 0);
						button.IsVisible = false;
						button.Clicked += (sender, e) => ButtonClick(ctl, postprefix);
						if (buttonsubs == null) buttonsubs = new Dictionary<Button, string>();
						buttonsubs.Add(button, ctl.name);
						AddLayout(button);
					}
			
					// Image button
					else if (ctl.type == "buttonimage") {
						// The caption is used as the image source after placeholder replacement,
						// and the background comes from GetItemColor with ButtonBack as the
						// fallback.
						ImageButton button = new ImageButton();
						button.BackgroundColor = GetItemColor(ctl, AppColors.ButtonBack, -1);
						button.Source = Replace(ctl.caption);
						button.Clicked += (sender, e) => ButtonClick(ctl, postprefix);
						AddLayout(button);				
					}
			
					// foto-auswahl
					else if (ctl.type == "buttonbild") {

						// The buttons go into a one-row grid: camera and picture share the two
						// star columns, and the clear button takes the auto column on the right.
						Grid g = new Grid();
						g.ColumnDefinitions.Add(new ColumnDefinition() { Width = GridLength.Star });
						g.ColumnDefinitions.Add(new ColumnDefinition() { Width = GridLength.Star });
						g.ColumnDefinitions.Add(new ColumnDefinition() { Width = GridLength.Auto });
						g.RowDefinitions.Add(new RowDefinition() { Height = GridLength.Auto });
						AddLayout(g);
						
						// Each handler writes its action into the shared ctl before calling
						// ButtonClick, so the action stays set on that object afterwards. The
						// clones passed to GetButtonX are used only to build the buttons.
						var btnKamera = GetButtonX(Common.Dict("Kamera"), "sf_camera.png", null, (ControlItem)ctl.Clone(), (sender, e) => { ctl.action = "#camera"; ButtonClick(ctl, postprefix); }, "0,0,5,2");
						var btnBild = GetButtonX(Common.Dict("Bild"), "sf_imagesadd.png", null, (ControlItem)ctl.Clone(), (sender, e) => { ctl.action = "#bildauswahl"; ButtonClick(ctl, postprefix); }, "0,0,5,2");
						// Clear looks up both Entries and the Image by the control name, so it
						// relies on the registrations made below under ctl.name and ctl.name +
						// "name". It blanks the posted name and data and hides the preview.
						var btnClear = GetButtonX("", "sf_cancel.png", null, (ControlItem)ctl.Clone(), (sender, e) => {
							((postFields[ctl.name + "name"]) as Entry).Text = "";
							((postFields[ctl.name]) as Entry).Text = "";
							fotoimages[ctl.name].Source = "";
							fotoimages[ctl.name].IsVisible = false;
						}, "0,0,5,2");
						g.Add(btnKamera, 0, 0);
						g.Add(btnBild, 1, 0);
						g.Add(btnClear, 2, 0);
						
						string image = Replace(ctl.value);
						Image img;
						// With no preset image, the two Entries start empty. The preview shows
						// only when fields holds a stored photo name for this control.
						if (string.IsNullOrEmpty(image)) {
							
							postFields.Add(ctl.name + "name", new Entry());
							postFields.Add(ctl.name, new Entry());
							string foto = (fields != null && fields.ContainsKey(ctl.name)) ? fields[ctl.name] : "";
							img = new Image();
							img.IsVisible = !string.IsNullOrEmpty(foto);
							if (string.IsNullOrEmpty(image) && string.IsNullOrEmpty(ctl.name) == false && !fotoimages.ContainsKey(ctl.name)) fotoimages.Add(ctl.name, img);
							if (!string.IsNullOrEmpty(foto)) img.Source = Common.Url + "fotosklein/" + foto;
							
						}
						else {
							
							string url = image.StartsWith("https://") ? image : Common.Url + "?bild=" + image;
							string filename = image;
							while (filename.Contains("/")) Common.Parse(ref filename, "/");
							
							// The file name kept is the part left after the loop has removed every
							// "/" with Common.Parse. That name sets where the download is stored
							// under "Chat-Bilder" and is posted as the photo's name.
							string filepath = GetFilename("Chat-Bilder", filename);
							Common.Download(url, filepath);
							
							// The downloaded file is read back in full, so that a preset image is
							// posted again unchanged even if the user does nothing.
							var bytearray = new MemoryStream();
							using (FileStream fileStream = new FileStream(filepath, FileMode.Open, FileAccess.Read)) {
								fileStream.CopyTo(bytearray);
							}

							// The file name goes under <name>name and the Base64 text of the bytes
							// under the control name. This is the same pair of keys the camera and
							// picture actions fill.
							postFields.Add(ctl.name + "name", new Entry { Text = filename });
							postFields.Add(ctl.name, new Entry { Text = Convert.ToBase64String(bytearray.ToArray()) });
							
							img = GetImage(new Uri(url), null, "Chat-Bilder", filename, 0);
							if (string.IsNullOrEmpty(image) == false	&& string.IsNullOrEmpty(ctl.name) == false && !fotoimages.ContainsKey(ctl.name)) fotoimages.Add(ctl.name, img);

							
						}
						
						// Both branches meet here with img set, so the preview is always 100 units
						// high whether it came from fields or from the download.
						img.HeightRequest = 100;
						AddLayout(img);
						
					}
					else if (ctl.type.StartsWith("buttonmulti")) {

						// The suffix picks the buttons. "buttonmulti" adds video and file buttons,
						// "buttonmultivideo" adds only video, and any other "buttonmulti..." type
						// keeps just camera, pictures and clear.
						bool mitVideo = ctl.type == "buttonmulti" || ctl.type == "buttonmultivideo";
						bool mitDatei = ctl.type == "buttonmulti";

						Grid g = new Grid();
						g.ColumnDefinitions.Add(new ColumnDefinition() { Width = GridLength.Auto });
						g.ColumnDefinitions.Add(new ColumnDefinition() { Width = GridLength.Auto });
						if (mitVideo) g.ColumnDefinitions.Add(new ColumnDefinition() { Width = GridLength.Auto });
						if (mitDatei) g.ColumnDefinitions.Add(new ColumnDefinition() { Width = GridLength.Auto });
						g.ColumnDefinitions.Add(new ColumnDefinition() { Width = GridLength.Auto });
						g.RowDefinitions.Add(new RowDefinition() { Height = GridLength.Auto });
						AddLayout(g);

						View btnKamera = GetButtonX(Common.Dict("Kamera"), "sf_camera.png", null, (ControlItem)ctl.Clone(), (sender, e) => { ctl.action = "#multicamera"; ButtonClick(ctl, postprefix); }, "0,0,5,2");
						View btnBild = GetButtonX(Common.Dict("Bilder"), "sf_imagesadd.png", null, (ControlItem)ctl.Clone(), (sender, e) => { ctl.action = "#multiauswahl"; ButtonClick(ctl, postprefix); }, "0,0,5,2");
						View btnVideo = mitVideo ? GetButtonX("Video", "sf_video.png", null, (ControlItem)ctl.Clone(), (sender, e) => { ctl.action = "#multiauswahlvideo"; ButtonClick(ctl, postprefix); }, "0,0,5,2") : null;
						View btnDatei = mitDatei ? GetButtonX(Common.Dict("Datei"), "sf_file.png", null, (ControlItem)ctl.Clone(), (sender, e) => { ctl.action = "#multiauswahlfile"; ButtonClick(ctl, postprefix); }, "0,0,5,2") : null;
						View btnClear = GetButtonX("", "sf_cancel.png", null, (ControlItem)ctl.Clone(), (sender, e) => MultiauswahlClear(ctl.name), "0,0,5,2");
						// The running column index leaves no gaps. Plain "buttonmulti" fills
						// columns 0 to 4, "buttonmultivideo" fills 0 to 3 with clear in 3, and
						// other variants put clear in column 2.
						int i = 0;
						g.Add(btnKamera, i++, 0);
						g.Add(btnBild, i++, 0);
						if (mitVideo) g.Add(btnVideo, i++, 0);
						if (mitDatei) g.Add(btnDatei, i++, 0);
						g.Add(btnClear, i++, 0);
						
						// The indicator and the item list are page fields, so a second multi
						// control on the same page replaces the first one's collections.
						// MultiauswahlInitControls(true) is called only after both are reset.
						multiauswahlIndicator = new IndicatorView();
						multiauswahlIndicator.IndicatorColor = Colors.LightGray;
						multiauswahlIndicator.SelectedIndicatorColor = Colors.DarkGray;
						multiauswahlIndicator.HorizontalOptions = LayoutOptions.Center;
						multiauswahlIndicator.TranslationY = 0;
						multiauswahlIndicator.Margin = new Thickness(0, 0, 0, 10);
						multiauswahlItems = new List<MultiAuswahl>();
						MultiauswahlInitControls(true);

						if (ctl.value != null) {
							// Each line of the value names a file looked up with GetImageFileName
							// in "Chat-Bilder". Lines whose file is not on the device are skipped
							// without notice.
							foreach (string item in Replace(ctl.value).Split('\n')) {
								var filepath = GetImageFileName(item, "Chat-Bilder");
								if (File.Exists(filepath)) {
									byte[] bytes = File.ReadAllBytes(filepath);
									// The extension is the text after the last dot, in lower case.
									// "Urlaub.JPG" gives "jpg" and the type "image/jpg"; only
									// "mp4" is treated as "video/mp4".
									string name = item.ToLower();
									while (name.Contains(".")) Common.Parse(ref name, ".");
									MultiauswahlAdd(bytes, ctl.name, item, "1000", name, name == "mp4" ? "video/mp4" : "image/" + name);
								}
							}
						}
						
					}
					else if (ctl.type == "buttonvideo" || ctl.type == "buttonfile") {
						
						// Strips the "button" prefix, leaving "video" or "file"; this text is used
						// in the action ("#videoauswahl" or "#fileauswahl").
						string video = ctl.type.Substring("button".Length);
						
						Button button = GetButton(ctl.caption, ctl);
						button.Clicked += (sender, e) => { ctl.action = "#" + video + "auswahl"; ButtonClick(ctl, postprefix); };
						AddLayout(button);

						// lblFile is a single page field, so with several of these controls it
						// ends up pointing at the label of the last one built.
						lblFile = new Label();
						AddLayout(lblFile);
						// Posted under the control name, as the chosen file is written.
						postFields.Add(ctl.name + "name", new Entry());
						postFields.Add(ctl.name, new Entry());
						// Only "buttonvideo" adds a player. It is registered in videos by name and
						// hidden only when it is first registered; a duplicate name leaves the new
						// player visible and unregistered.
						if (ctl.type == "buttonvideo") {
							var vid = new CommunityToolkit.Maui.Views.MediaElement();
							if (string.IsNullOrEmpty(ctl.name) == false && !videos.ContainsKey(ctl.name)) {
								videos.Add(ctl.name, vid);
								vid.IsVisible = false;
							}
							AddLayout(vid);
						}

					}
					else if (ctl.type == "video") {

						// The caption, after placeholder replacement, is the media URI, and the
						// player gets a fixed height of 200.
						var vid = new CommunityToolkit.Maui.Views.MediaElement();
						vid.Source = CommunityToolkit.Maui.Views.MediaSource.FromUri(Replace(ctl.caption));
						vid.HeightRequest = 200;
						AddLayout(vid);
						
					}
					// menu items
					else if (ctl.type ==  "buttonsmenu") {
						
						// buttonsmenu is replaced on every such entry. Items whose sichtbar text
						// MenuPage.MenuSichtbar rejects are skipped in both branches.
						buttonsmenu = new Dictionary<string, Badge>();
						// Without an open table, each menu item becomes a standalone cell view
						// added straight to the layout.
						if (tableView == null) {
							foreach (MenuItem item in main.menu.menu) {
								if (!MenuPage.MenuSichtbar(item.sichtbar)) continue;
								AddLayout(TableCellView(item.icon, item.caption, item.badge, "", item.action, ctl, "arrowright1.png", true));
							}
						}
						else {
							if (tableView == null) {
								tableView = new TableView { Intent = TableIntent.Form, HasUnevenRows = true };
								tableView.Margin = ctl.GetConfigThickness("margin", "");
								tableView.BackgroundColor = AppColors.Back;
							}
							if (tableSection == null) tableView.Root.Add(tableSection = new TableSection());
							
							foreach (MenuItem item in main.menu.menu) {
								if (!MenuPage.MenuSichtbar(item.sichtbar)) continue;
								tableSection.Add(TableCell(item.icon, item.caption, item.badge, "", item.action, ctl, "arrowright1.png", true));
							}
							
							// In table mode, the menu cells are appended to the already open
							// table, which is then added and closed here, so a later "tableend"
							// has no table left to close.
							AddLayout(tableView, true);
							tableView = null;
							tableSection = null;
						}
					}
			
					// table start
					else if (ctl.type == "tablestart")	{
						// Opens a table only when none is open. The margin comes from this entry's
						// config, and cells added later with "table" or "buttontable" go into it.
						if (tableView == null) {
							tableView = new TableView { Intent = TableIntent.Form, HasUnevenRows = true };
							tableView.Margin = ctl.GetConfigThickness("margin", "");
						}
					}
					// table section
					else if (ctl.type == "tablesection") {
						if (tableView == null) {
							tableView = new TableView { Intent = TableIntent.Form, HasUnevenRows = true };
							tableView.Margin = ctl.GetConfigThickness("margin", "");
						}

						// Every "tablesection" opens a new captioned section and makes it current,
						// so the cells that follow go into it. It also sets the whole table's
						// background to white.
						tableView.Root.Add(tableSection = new TableSection(ctl.caption));
						tableSection.TextColor = AppColors.ButtonText;
						tableView.BackgroundColor = Colors.White;
					}
					// table cell
					else if (ctl.type == "table") {
						if (tableView == null) {
							tableView = new TableView { Intent = TableIntent.Form, HasUnevenRows = true };
							tableView.Margin = ctl.GetConfigThickness("margin", "");
						}

						// The cell's value is shown as the detail text, unlike "buttontable",
						// which passes an empty detail and replaces placeholders in the caption.
						if (tableSection == null) tableView.Root.Add(tableSection = new TableSection());
						tableSection.Add(TableCell(ctl.icon, ctl.caption, "", ctl.value, ctl.action, ctl, "arrowright1.png"));

					}
					else if (ctl.type == "tableend")	{
						// Adds the collected table and clears both fields, so the next table entry
						// starts a fresh TableView.
						AddLayout(tableView);
						tableView = null;
						tableSection = null;
					}
					// Sections
					else if (ctl.type.StartsWith("section")) {
						// Every type beginning with "section" is built by Controls.GetSection and
						// added with the flags false, false.
						AddLayout(Controls.GetSection(ctl, true), false, false);
					}
					// Camera
					else if (ctl.type == "camera") {
						// The Entry is registered before TakePhoto runs, so the taken photo has a
						// posted field under the control name. These entries get no postprefix.
						postFields.Add(ctl.name, new Entry());
						TakePhoto(ctl, FotoType.Button );
					}
					// Camera Edit
					else if (ctl.type == "cameraedit") {
						postFields.Add(ctl.name, new Entry());
						TakePhoto(ctl, FotoType.Edit);
					}
					// Waiting
					else if (ctl.type == "waiting") {
						// The local indicator is separate from the page's waiting field. The
						// control's action runs at once through ButtonClickExec, while the page is
						// still being built.
						ActivityIndicator waiting = new ActivityIndicator();
						waiting.IsVisible = true;
						waiting.IsRunning = true;
						AddLayout(waiting);
						ButtonClickExec(ctl, null);
					}
					// Timer
					else if (ctl.type == "auto") {
						Label lbl = new Label();
						string text = ctl.caption;
						if (!string.IsNullOrEmpty(text)) AddLayout(lbl);
						// Convert.ToInt32 gives 0 for a null value, and a non-numeric value
						// throws, which the outer catch reports.
						int sek = Convert.ToInt32(ctl.value);
						timerStarted = true;
						if (!string.IsNullOrEmpty(text)) lbl.Text = text.Replace("#SEKUNDEN#", sek.ToString());
						// Capturing usagecount here lets the tick detect a rebuild: a changed
						// counter, timerStarted being false, or another page in App.layoutPage all
						// stop the timer without running the action.
						int thisusagecount = usagecount;
						Application.Current.Dispatcher.StartTimer(TimeSpan.FromSeconds(1), () => {
							if (timerStarted == false) return false;
							if (App.layoutPage != this) return false;
							if (thisusagecount != usagecount) return false;
							// Trace for value "3": the label shows 3, the ticks show 2 and then 1,
							// and on the third tick sek reaches 0, so the action runs once and the
							// timer stops. A value of 0 fires after one second.
							if (--sek <= 0) {
								ButtonClick(ctl, null);
								return false;
							}
							if (!string.IsNullOrEmpty(text)) lbl.Text = text.Replace("#SEKUNDEN#", sek.ToString());
							return true;
						});
					}
					// Header Image: waiting indicator on top
					else if (ctl.type == "headerimage") {
						// Places the shared indicator at this entry's position, only when the
						// pre-scan chose position 1.
						if (waitPos == 1) AddLayout(waiting);
					}
				
			
					// Carousel (Slider)
					else if (ctl.type.StartsWith("carousel")) {
						if (!string.IsNullOrEmpty(ctl.caption)) AddLayout(Controls.GetLabel(ctl.caption, true));
						// The type suffix gives the default height handed to GetConfigHeight with
						// the key "height". "carousel" gives 250 and "carousel320" gives 320.
						int carouselHeight = ctl.GetConfigHeight(ctl.type.Length == 8 ? 250 : Convert.ToInt32(ctl.type.Substring(8)), "height");
						string action = ctl.action;
						var indicator = new IndicatorView();
						indicator.IndicatorColor = Colors.LightGray;
						indicator.SelectedIndicatorColor = Colors.DarkGray;
						indicator.HorizontalOptions = LayoutOptions.Center;
						indicator.TranslationY = 0;
						indicator.Margin = new Thickness(0,0,0,10);
						CarouselView carousel= new CarouselView();
						carousel.Loop = false;
						// The config "peakarea" sets an equal inset on all sides (0 by default),
						// and items are 6 units apart.
						carousel.PeekAreaInsets = new Thickness(ctl.GetConfigInt("peakarea", 0));
						carousel.ItemsLayout.ItemSpacing = 6;
						carousel.Margin = new Thickness(0,0,0,0);
						carousel.HeightRequest = carouselHeight;
						carousel.IndicatorView = indicator;
						// The template reports a tapped item's id. The command looks the item up
						// in the current ItemsSource, clears the config on a clone of ctl, and
						// uses the item's own action if it has one, otherwise the carousel's
						// action.
						carousel.ItemTemplate = new CarouselTemplateSelector(new Command((par) => {
							if (par == null) return;
							if (carousel.ItemsSource == null) return;
							string id = par.ToString();
							foreach (ListItem listitem in carousel.ItemsSource as List<ListItem>) {
								if (listitem.id == id) {
									var control =(ControlItem) ctl.Clone();
									control.config = null;
									if (listitem != null && !string.IsNullOrEmpty(listitem.action))
										control.action = listitem.action;
									else 
										control.action = action;
									ExecuteAction(control, listitem);
								}
							}
						}), carouselHeight);
						// A result starting with "INFO:" shows its remaining text as the empty
						// view and shrinks the carousel to 40. Any other result is parsed as a
						// list for the "Bildergalerie" context.
						Common.CallWebservice(Replace(ctl.webservice), (result) => {
							if (result.StartsWith("INFO:")) {
								carousel.HeightRequest = 40;
								carousel.EmptyView = Controls.GetLabel(result.Substring(5), false);
								return;
							}
							List<ListItem> list = ListViewBuildList(result, null, null, "Bildergalerie");
							// Clearing ItemsSource before assigning the new list makes the view
							// reload. A non-empty list starts at its first item, with the
							// indicator at 0.
							carousel.ItemsSource = null;
							carousel.ItemsSource = list;
							if (list.Count > 0) {
								carousel.CurrentItem = list[0];
								indicator.Position = 0;
							}
						}, null, true, false);
						AddLayout(carousel);
						AddLayout(indicator);
				
						// The value is the auto-advance interval in seconds, looping back to the
						// first item. The timer stops once the page is rebuilt or closed.
						if (!string.IsNullOrEmpty(ctl.value))	{
							int pos = 0;
							int seconds = Convert.ToInt32(ctl.value);
							int thisusagecount = usagecount;
							// With 3 items and value "4", the positions every 4 seconds are 1, 2,
							// 0, 1 and so on. The timer keeps running with no list yet, and it
							// stops once the page has no parent or the usage counter changes.
							Application.Current.Dispatcher.StartTimer(TimeSpan.FromSeconds(seconds), () => {
								if (thisusagecount != usagecount || Page.Parent == null) return false;
								List<ListItem> list = carousel.ItemsSource as List<ListItem>;
								if (list == null) return true;
								if (++pos >= list.Count) pos = 0;
								carousel.Position = pos;
								return true;
							});
						}

					}
					// ImageGallery
					else if (ctl.type == "imagegallerygrid" || ctl.type == "imagegallerystack") {
						var cview = new CollectionView();
						cview.SelectionMode = SelectionMode.Single;
						cview.VerticalOptions = LayoutOptions.Fill;
						// The grid variant lays items out in two columns, the stack variant in
						// one, both 3 units apart vertically.
						if (ctl.type == "imagegallerygrid") { 
							cview.ItemsLayout = new GridItemsLayout(ItemsLayoutOrientation.Vertical) { VerticalItemSpacing = 3, HorizontalItemSpacing = 3, Span = 2 };
						} 
						else {
							cview.ItemsLayout = new GridItemsLayout(ItemsLayoutOrientation.Vertical) { VerticalItemSpacing = 3 };
						}
						// The selection opens the control's action with the tapped item, through
						// GotoPage unless Common.IsPush() is true. The selection is then cleared
						// so the same picture can be tapped again.
						cview.SelectionChanged += (sender, e) => {
							if (sender == null) return;
							if ((sender as CollectionView).SelectedItem == null) return;
							if (e.CurrentSelection == null) return;
							var item = e.CurrentSelection.FirstOrDefault() as ListItem;
							if (Common.IsPush() == false) GotoPage(ctl.action, item);
							else OpenPage(ctl.action, item);
							(sender as CollectionView).SelectedItem = null;
						};
						cview.ItemTemplate = GalleryTemplates.GalleryTemplate();
						// Items arrive asynchronously from the webservice and are built for the
						// "Bildergalerie" context.
						Common.CallWebservice(Replace(ctl.webservice), (result) => {
							cview.ItemsSource = ListViewBuildList(result, null, null, "Bildergalerie");
						}, null, true, false);
						AddLayout(AddScroll(cview), true);
					}
					// ImageZoom
					else if (ctl.type == "imagezoom") {
						
						Grid grid = new Grid();
						grid.RowDefinitions.Add(new RowDefinition() { Height = GridLength.Star });
						grid.RowDefinitions.Add(new RowDefinition() { Height = GridLength.Auto });

						Image img = new Image();
						img.Source = Replace(ctl.value);
						img.Aspect = Aspect.AspectFit;
						img.Margin = new Thickness(0);
						img.HorizontalOptions = LayoutOptions.Center;
						if (!string.IsNullOrEmpty(ctl.name)) {
							// When a name is given, the image is also saved under
							// Common.ConfigPath with that name, only if the file is not there yet.
							// The view itself still loads from the value.
							string filename = Path.Combine(Common.ConfigPath, ctl.name);
							if (!File.Exists(filename)) Common.Download(ctl.value, filename);
						}

						var elem = new PinchZoom();
						elem.Content = img;
						grid.Add(elem, 0, 0);

						Label lbl = new Label();
						lbl.Padding = 10;
						lbl.Text = Replace(ctl.caption);
						lbl.TextColor = Colors.Black;
						grid.Add(lbl, 0, 1);

						// Without a current layout, the zoom grid replaces the whole page content
						// instead of being added.
						if (currentLayout == null) (Page as ContentPage).Content = grid;
						else AddLayout(grid, true);
					}
					// Image
					else if (ctl.type == "image") {
						Image img = new Image();
						img.Source = Replace(ctl.value);
						img.Margin = new Thickness(0);
						img.VerticalOptions = LayoutOptions.Start;
						// Zooms to "faktor" (default "1,3") over "sekunden" seconds before the
						// image is added, and the build waits for that zoom. The factor is read
						// with a decimal comma, as its default is written.
						if (ctl.HasConfig("sekunden")) await img.ScaleTo(Convert.ToDouble(ctl.GetConfig("faktor", "1,3"), System.Globalization.CultureInfo.GetCultureInfo("de-DE")), (uint)ctl.GetConfigInt("sekunden") * 1000);
						AddLayout(img);
					}
					// Background Image
					else if (ctl.type == "backgroundimage") {
						// A selected item with the caption "backgroundimage" and a non-empty html
						// overrides the control's own value as the page background.
						if (Auswahl != null && Auswahl.caption == "backgroundimage" && string.IsNullOrEmpty(Auswahl.html) == false) this.Page.BackgroundImageSource = Auswahl.html;
						else if (!string.IsNullOrEmpty(ctl.value)) this.Page.BackgroundImageSource = ctl.value;
					}
					else if (ctl.type == "backgroundimages") {
						// The slide interval defaults to 2 seconds. The images come either as a
						// JSON string list from the webservice or from the comma-separated value.
						int sekunden = ctl.GetConfigInt("sekunden", 2);
						if (!string.IsNullOrEmpty(ctl.webservice)) {
							Common.CallWebservice(Replace(ctl.webservice), (result) => {
								List<string> list = ReadJson.Strings(result);
								ShowSlider(list.ToArray(), sekunden);
							}, null, false, false);
						}
						else {
							string[] images = ctl.value.Split(',');
							ShowSlider(images, sekunden);
						}
					}
			
					// Label
					else if (ctl.type.StartsWith("label")) {
						// Every "label..." type becomes a label, and only "labelcenter" is
						// centered. A non-zero "size" config overrides the font size.
						Label lbl = Controls.GetLabel(Replace(ctl.caption), false, ctl.type == "labelcenter", ctl);
						int size = ctl.GetConfigInt("size", 0);
						if (size != 0) lbl.FontSize = size;
						AddLayout(lbl);
					}
					// Html
					else if (ctl.type == "html") {
						WebView web = Controls.GetWebView(ctl);
						string html = Replace(ctl.caption );
						// There are three sources in order of priority: the webservice result run
						// through FormatHtml, then a caption that is an http or https URL loaded
						// directly, then the caption itself as formatted HTML.
						if (!string.IsNullOrEmpty(ctl.webservice)) {
							Common.CallWebservice(Replace(ctl.webservice), (result) => {
								web.Source = new HtmlWebViewSource {
									Html = FormatHtml(result)
								};
							}, null, true);
						}
						else if (html.StartsWith("https://") || html.StartsWith("http://")) {
							web.Source = html;
						}
						else {
							web.Source = new HtmlWebViewSource {
								Html = FormatHtml(html)
							};
						}
						AddLayout(AddScroll(web), true, false);
					}
					// Networkstatus
					else if (ctl.type.StartsWith("networkstatus")) {
						// Unlike the page-level NetworkLabel, this label uses the control's config
						// for padding and margin (10 by default) and is updated through
						// SetNetworkstatus.
						Label lbl = Controls.GetLabel("", false, false, ctl);
						lbl.Padding = ctl.GetConfigThickness("padding", "10");
						lbl.Margin = ctl.GetConfigThickness("margin", "10");
						SetNetworkstatus(Connectivity.NetworkAccess, ctl, lbl);
						Connectivity.ConnectivityChanged += (sender, args) => SetNetworkstatus(args.NetworkAccess, ctl, lbl);
						AddLayout(lbl);
					}
					// Map
					else if (ctl.type.StartsWith("map")) {
		
						double m = ctl.type.Length == 3 ? 60 : Convert.ToInt32(ctl.type.Substring(3));
						// The type suffix sets the zoom span in degrees as m / 80. "map" gives 60
						// / 80 = 0.75, and "map120" gives 1.5.
						double deltaLatLng = (m / 80);
		
						// "current" needs a known device position; without one, only a notice is
						// shown.
						if (ctl.value == "current" && Common.HasGeoPos == false) {
							AddLayout(Controls.GetLabel("Standort nicht aktiviert", false));
						}
						else if (!String.IsNullOrEmpty(ctl.value)) {
							
							// A given position shows one pin labelled with the caption, using the
							// pink pin image, and the map is centered there.
							Location location = GetLocation(Replace(ctl.value == "current" ? Common.geopos : ctl.value));
							MapSpan mapspan = new MapSpan(location, deltaLatLng, deltaLatLng);
							var map = new Map(mapspan);
							
							var pin = new CustomPin { Location = location, Label = Replace(ctl.caption), ImageSource = Microsoft.Maui.Controls.ImageSource.FromFile("pinpink.png") };
							map.Pins.Add(pin);
							AddLayout(map, true);
						}
						else if (!string.IsNullOrEmpty(ctl.webservice)) {
							
							Map map;
							MapSpan mapspan;
							List<Pin> pins = new List<Pin>();
							if (!string.IsNullOrEmpty(ctl.value)) {
								Location location = GetLocation(Replace(ctl.value == "current" ? Common.geopos : ctl.value));
								mapspan = new MapSpan(location, deltaLatLng, deltaLatLng);
								map = new Map(mapspan);
							}
							else if (Common.HasGeoPos) {
								Location location = GetLocation(Common.geopos);
								mapspan = new MapSpan(location, deltaLatLng, deltaLatLng);
								map = new Map(mapspan);
								pins.Add(new CustomPin { Location = location, Label = "Mein Standort", ImageSource = Microsoft.Maui.Controls.ImageSource.FromFile("pinpink.png") });
							}
							else {
								mapspan = new MapSpan(new Location(51, 11), deltaLatLng, deltaLatLng);
								map = new Map(mapspan);
							}

							// Pins are produced from ItemsSource through bindings to Location,
							// Label, Address and ImageSource, so the list assigned below has to
							// hold objects with those properties.
							map.ItemTemplate = new DataTemplate(() => {
								var pin = new CustomPin();
								pin.SetBinding(CustomPin.LocationProperty, "Location");
								pin.SetBinding(CustomPin.LabelProperty, "Label");
								pin.SetBinding(CustomPin.AddressProperty, "Address");
								pin.SetBinding(CustomPin.ImageSourceProperty, "ImageSource");
								return pin;
							});

							// This call is awaited, so the rest of the page is built only after
							// the pins have loaded or failed. Each item's extra1 is its location,
							// and the color "rot" picks the red pin.
							await Common.CallWebservice(Replace(ctl.webservice), null, (result) => {
								ShowWaiting(false);
								List<ListItem> list = ReadJson.ListItems(result);
								if (list != null) {
									Microsoft.Maui.Controls.ImageSource rot = Microsoft.Maui.Controls.ImageSource.FromFile("pinrot.png");
									Microsoft.Maui.Controls.ImageSource blau = Microsoft.Maui.Controls.ImageSource.FromFile("pin.png");
                                    foreach (ListItem item in list) {
										try {
											// An item whose location cannot be built is dropped
											// alone, so one bad entry does not stop the others.
											var pin = new CustomPin { Location = GetLocation(item.extra1), Label = item.caption, Address = item.details, ImageSource = item.color == "rot" ? rot : blau };
											pins.Add(pin);
										}
										catch (Exception) {
											// ignore
										}
									}
								}
							}, (result) => {
								this.Page.DisplayAlert("Fehler", result, "OK");
								ShowWaiting(false);
							}, true);

							// Resetting to null before assigning makes the map pick up the pins
							// collected by the callback.
							map.ItemsSource = null;
							map.ItemsSource = pins;
							AddLayout(map, true);
							// The timer fires once, 5 seconds after the map is added, and moves
							// the map back to the starting span.
							Application.Current.Dispatcher.StartTimer(TimeSpan.FromSeconds(5), () => {
								map.MoveToRegion(mapspan);
								return false;
							});
						}
					}
			
					// Hidden Field
					else if (ctl.type.StartsWith("hidden")) {
						var entry = new Entry();
						// A value that names a form field posts that field's content; any other
						// value is posted after placeholder replacement.
						entry.Text = (fields != null && ctl.value != null && fields.ContainsKey(ctl.value)) ? fields[ctl.value] : Replace(ctl.value);
						// A control "menge" inside a nested item with id "7" is posted as
						// "7_menge", and at the top level simply as "menge".
						string name = (postprefix == null ? "" : postprefix) + ctl.name;
						postFields.Add(name, entry);
					}
			
					// Input Field
					else if (ctl.type.StartsWith("field")) {
			
						// The same prefix rule applies to every input below, except the scanner
						// field, which registers under the bare control name.
						string feldname = (postprefix == null ? "" : postprefix) + ctl.name;

						// Bewertung (control with integer value)
						if (ctl.type.StartsWith("fieldrating")) {
							if (!string.IsNullOrEmpty(ctl.caption)) AddLayout(Controls.GetLabel(ctl.caption, true));

							// The digits after "fieldrating" give the star count: "fieldrating5"
							// gives five stars. A bare "fieldrating" leaves an empty string, which
							// Convert.ToInt32 cannot parse, so the outer catch is reached.
							int sternmax = Convert.ToInt32(ctl.type.Substring(11));
							string sternval;
							// The hidden Entry receives the value as the bar changes and is what
							// gets posted. An empty start value means zero stars.
							if (ctl.value != null && fields != null && fields.ContainsKey(ctl.value)) sternval = fields[ctl.value];
							else sternval = Replace(ctl.value);
							var entry = new Entry();
							entry.Text = sternval;
							postFields.Add(feldname, entry);
							RatingBar ratingbar = new RatingBar(sternmax, entry, string.IsNullOrEmpty(sternval) ? 0 : Convert.ToInt32(sternval));
							if (ctl.HasConfig("margin")) ratingbar.Margin = ctl.GetConfigThickness("margin", "0");
							AddLayout(ratingbar);
						}
			
						// Combo Box
						else if (ctl.type == "fieldcombo") {
							if (!string.IsNullOrEmpty(ctl.caption)) AddLayout(Controls.GetLabel(ctl.caption, true));
							var entry = new Picker();
							entry.TextColor = GetItemColor(ctl, AppColors.Text, 0);
							entry.BackgroundColor = GetItemColor(ctl, AppColors.EntryBack, 1);
							entry.FontSize = Common.GetFontSize(typeof(Picker));
							if (ctl.HasConfig("margin")) entry.Margin = ctl.GetConfigThickness("margin", "0");
							Common.SetFont(entry);
							if (!string.IsNullOrEmpty(ctl.caption)) {
								AutomationProperties.SetIsInAccessibleTree(entry, true);
								AutomationProperties.SetHelpText(entry, RemoveDoppelpunkt(ctl.caption));
							}
							Common.CallWebservice(Replace(ctl.webservice),  (result) => {
								// An "INFO:" result empties the layout current at callback time,
								// when it is a Grid or HorizontalStackLayout, and shows the
								// remaining text in its place.
								if (result.StartsWith("INFO:")) {
									if (currentLayout is Grid) (currentLayout as Grid).Children.Clear();
									if (currentLayout is HorizontalStackLayout) (currentLayout as HorizontalStackLayout).Children.Clear();
									AddLayout(Controls.GetLabel(result.Substring(5), false));
									return;
								}
								List<ListItem> list = result == "" ? new List<ListItem>() : ReadJson.ListItems(result);
								entry.ItemsSource = list;
								string value;
								if (ctl.value != null && fields != null && fields.ContainsKey(ctl.value)) value = fields[ctl.value];
								else value = Replace(ctl.value);
								// The preselection matches on item id. The change handler is
								// attached only afterwards, so setting the start value does not
								// run the action; later choices copy the id into Auswahl before
								// calling ExecuteAction.
								entry.SelectedItem = list.Find(k => k.id == value);
								if (string.IsNullOrEmpty(ctl.action) == false) {
									entry.PropertyChanged += ((sender, e) => {
										if (e.PropertyName == "SelectedItem" && entry.SelectedItem != null) {
											Auswahl.id = ((entry.SelectedItem) as ListItem).id;
											ExecuteAction(ctl, Auswahl);
										}
									});
								}
							},null, true, false);
							postFields.Add(feldname, entry);
							AddLayout(entry);
						}
			
						// Drop Down List
						else if (ctl.type == "fielddropdown") {
							if (!string.IsNullOrEmpty(ctl.caption)) AddLayout(Controls.GetLabel(ctl.caption, true));
							var entry = new Picker();

							Common.SetFont(entry);
							if (!string.IsNullOrEmpty(ctl.caption)) {
								AutomationProperties.SetIsInAccessibleTree(entry, true);
								AutomationProperties.SetHelpText(entry, RemoveDoppelpunkt(ctl.caption));
							}
							List<ListItem> list = new List<ListItem>();
							// The confirm text lists the choices, split at the first "=".
							// "a=Alpha,b" gives {id a, caption Alpha} and {id b, caption b}.
							foreach (string item in Replace(ctl.confirm).Split(',')) {
								if (item.Contains("=")) list.Add(new ListItem { id = item.Substring(0, item.IndexOf("=")), caption = item.Substring(item.IndexOf("=") + 1) });
								else list.Add(new ListItem { id = item, caption = item });
							}
							entry.ItemsSource = list;
							string wert;
							if (ctl.value != null && fields != null && fields.ContainsKey(ctl.value)) wert = fields[ctl.value];
							else wert = Replace(ctl.value);
							entry.SelectedItem = list.Find(k => k.id == wert);

							entry.TextColor = GetItemColor(ctl, AppColors.Text, 0);
							entry.BackgroundColor = GetItemColor(ctl, AppColors.EntryBack, 1);
							entry.TitleColor = AppColors.Text;
							entry.FontSize = Common.GetFontSize(typeof(Picker));
							if (ctl.HasConfig("margin")) entry.Margin = ctl.GetConfigThickness("margin", "0");
							postFields.Add(feldname, entry);
							AddLayout(entry);
						}
			
						// Radiobuttons
						else if (ctl.type == "fieldradio") {
							if (!string.IsNullOrEmpty(ctl.caption)) AddLayout(Controls.GetLabel(ctl.caption, true));
							// Each option becomes its own RadioButton grouped by the control name.
							// The one whose text equals the value starts checked.
							string[] btns = ctl.confirm.Split(',');
							string val;
							if (ctl.value != null && fields != null && fields.ContainsKey(ctl.value)) val = fields[ctl.value];
							else val = Replace(ctl.value);
							int count = 0;
							foreach (string button in btns) {
								count++;
								var entry = new RadioButton();
								entry.Content = button;
								entry.GroupName = ctl.name;
								entry.IsEnabled = true;
								entry.IsChecked = button == val;
								entry.TextColor = GetItemColor(ctl, AppColors.Text, 0);
								entry.BackgroundColor = GetItemColor(ctl, Color.FromArgb(Common.iOS ? "e8e8e8" : "f8f8f8"), 1);
								entry.FontSize = Common.GetFontSize(typeof(RadioButton));
								if (!Common.iOS) entry.FontSize = 14;
								Common.SetFont(entry);
								// Options are posted under numbered names starting at 1. With
								// options "ja,nein" and the name "x", the keys are "x_1" and
								// "x_2".
								postFields.Add(feldname + "_" + count.ToString(), entry);
								if (ctl.HasConfig("margin")) entry.Margin = ctl.GetConfigThickness("margin", "0");
								AddLayout(entry);
							}
						}
			
						// Date Picker
						else if (ctl.type == "fielddate") {
							if (!string.IsNullOrEmpty(ctl.caption)) AddLayout(Controls.GetLabel(ctl.caption, true));
							var entry = new DatePicker();
							Common.SetFont(entry);
							string wert = (fields != null && ctl.value != null && fields.ContainsKey(ctl.value)) ? fields[ctl.value] : "";
							// The value must name a stored field. The date is parsed with
							// Convert.ToDateTime in the current culture, and with no stored date
							// the picker starts at today.
							entry.Date = (wert == "" || ctl.value == null) ? DateTime.Now : Convert.ToDateTime(wert);
							entry.Format = "dd.MM.yyyy";
							entry.TextColor = GetItemColor(ctl, AppColors.Text, 0);
							entry.BackgroundColor = GetItemColor(ctl, AppColors.EntryBack, 1);
							entry.FontSize = Common.GetFontSize(typeof(DatePicker));
							if (string.IsNullOrEmpty(ctl.action) == false) {
								entry.DateSelected += ((sender, e) => ExecuteAction(ctl, Auswahl));
							}
							if (ctl.HasConfig("margin")) entry.Margin = ctl.GetConfigThickness("margin", "0");
							postFields.Add(feldname, entry);
							AddLayout(entry);
						}
			
						// Text Feld
						else if (ctl.type.StartsWith("fieldtext")) {
							if (!string.IsNullOrEmpty(ctl.caption)) AddLayout(Controls.GetLabel(ctl.caption, true));
							var input = new Editor();
							input.Keyboard = Keyboard.Plain;
							input.MinimumHeightRequest = 100;
							input.AutoSize = EditorAutoSizeOption.TextChanges;
							input.Placeholder = RemoveDoppelpunkt(ctl.caption);
							Common.SetFont(input);
							if (!string.IsNullOrEmpty(ctl.caption)) {
								AutomationProperties.SetIsInAccessibleTree(input, true);
								AutomationProperties.SetHelpText(input, RemoveDoppelpunkt(ctl.caption));
							}
							input.Text = (fields != null && ctl.value != null && fields.ContainsKey(ctl.value)) ? fields[ctl.value] : Replace(ctl.value);
							input.TextColor = AppColors.EntryText;
							input.BackgroundColor = GetItemColor(ctl, AppColors.EntryBack, 0);
							input.PlaceholderColor = GetItemColor(ctl, AppColors.PlaceholdersText, 1);
							input.FontSize = Common.GetFontSize(typeof(Editor));
							// Only on iOS is a fixed height set: 200 for "fieldtext", or the
							// suffix number, so "fieldtext300" gives 300.
							if (Common.iOS) input.HeightRequest = ctl.type == "fieldtext" ? 200 : Convert.ToInt32(ctl.type.Substring("fieldtext".Length));
							if (ctl.HasConfig("margin")) input.Margin = ctl.GetConfigThickness("margin", "0");
							postFields.Add(feldname, input);
							AddLayout(input);
						}
			
						// Search
						else if (ctl.type == "fieldsearch") {
							var g = new Grid();
							g.ColumnDefinitions.Add(new ColumnDefinition() { Width = GridLength.Star });
							g.ColumnDefinitions.Add(new ColumnDefinition() { Width = GridLength.Auto });
							var entry = new SearchBar();
							// Without a caption the placeholder is "Suchbegriff". The placeholder
							// also serves as the accessibility help text.
							entry.Placeholder = ctl.caption == null ? "Suchbegriff" : RemoveDoppelpunkt(ctl.caption);
							entry.TextColor = GetItemColor(ctl, AppColors.EntryText, 0);
							entry.BackgroundColor = GetItemColor(ctl, AppColors.EntryBack, 1);
                            Common.SetFont(entry);
							entry.PlaceholderColor = AppColors.PlaceholdersText;
							AutomationProperties.SetIsInAccessibleTree(entry, true);
							AutomationProperties.SetHelpText(entry, entry.Placeholder);
							entry.Margin = ctl.GetConfigThickness("margin", "0");
							entry.FontSize = Common.GetFontSize(typeof(SearchBar));
							postFields.Add(feldname, entry);
							// Every text change runs the control through ButtonClick, so the
							// search follows each keystroke. fieldSearchLabel is a page field that
							// starts hidden next to the bar.
							entry.TextChanged += (sender, e) => ButtonClick(ctl);
							g.Add(entry, 0, 0);
							fieldSearchLabel = Controls.GetLabel(null, false);
							fieldSearchLabel.Margin = new Thickness(5, 0, 0, 0);
							fieldSearchLabel.IsVisible = false;
							g.Add(fieldSearchLabel, 1, 0);
							AddLayout(g);
						}
			
						// Barcode Scanner Field
						else if (ctl.type == "fieldscan" || ctl.type == "fieldscanfront") {
							if (!string.IsNullOrEmpty(ctl.caption)) AddLayout(Controls.GetLabel(ctl.caption, true));
							// The scanner is shown only after camera permission is granted.
							// Otherwise the user sees a notice and no field is registered.
							if (await RequestPermissionCamera()) {
								try {
									var scanview = new ZXing.Net.Maui.Controls.CameraBarcodeReaderView();
									scanview.Options = new ZXing.Net.Maui.BarcodeReaderOptions() { AutoRotate = true, Formats = ZXing.Net.Maui.BarcodeFormats.All };
									scanview.CameraLocation = ctl.type == "fieldscan" ? ZXing.Net.Maui.CameraLocation.Rear : ZXing.Net.Maui.CameraLocation.Front;
									AddLayout(scanview, true);

									var fld = new Entry();
									fld.IsVisible = false;
									// This hidden Entry holds the scanned text and is posted under
									// ctl.name with no prefix.
									postFields.Add(ctl.name, fld);
									AddLayout(fld);

									// The detection handler is moved onto the UI thread. The first
									// flag lets only the first detection be handled, and then the
									// scanner is swapped for the filled field.
									bool first = true;
									scanview.BarcodesDetected += (sender, e) => {
										Application.Current.Dispatcher.Dispatch(() => {
											try {
												if (!first) return;
												first = false;
												string result = "";
												// When several codes arrive at once, the last one in
												// the results is kept.
												foreach (var barcode in e.Results) {
													result = barcode.Value;
												}
												fld.Text = result;
												scanview.IsVisible = false;
												fld.IsVisible = true;
												if (!string.IsNullOrEmpty(ctl.webservice)) ButtonClick(ctl);
											}
											catch (Exception ex) {
												this.Page.DisplayAlert("Scan-Fehler", ex.Message, "OK");
											}
										});
									};
								}
								catch (Exception ex) {
									Common.AlertFehler("5", ex);
								}
							}
							else {
								await Page.DisplayAlert("Hinweis", "Kamera-Nutzung ist der App nicht erlaubt", "OK");
							}
						}
			
						// Checkbox
						else if (ctl.type == "fieldcheckbox") {
							// The box starts checked whenever the value is not the empty string,
							// which includes a null value.
							AddLayout(Controls.GetCheckbox(this, ctl.caption, feldname, ctl.value != ""));
						}
						// Ansonsten: einzeiliges Eingabefeld (und in allen anderen Fällen)
						else {
							if (!string.IsNullOrEmpty(ctl.caption)) AddLayout(Controls.GetLabel(ctl.caption, true));
							var entry = new Entry();
							entry.TextColor = GetItemColor(ctl, AppColors.Text, 0);
							entry.BackgroundColor = GetItemColor(ctl, AppColors.EntryBack, 1);
							entry.PlaceholderColor = AppColors.PlaceholdersText;
							entry.Placeholder = RemoveDoppelpunkt(ctl.caption);
							entry.FontSize = Common.GetFontSize(typeof(Entry));
							entry.Margin = ctl.GetConfigThickness("margin", "6");
							Common.SetFont(entry);
							if (!string.IsNullOrEmpty(ctl.caption)) {
								AutomationProperties.SetIsInAccessibleTree(entry, true);
								AutomationProperties.SetHelpText(entry, RemoveDoppelpunkt(ctl.caption));
							}
							// With no value, the field starts empty. A value naming a stored field
							// shows that field's content; any other value is shown after
							// placeholder replacement.
							if (ctl.value != null) entry.Text = (fields != null && fields.ContainsKey(ctl.value)) ? fields[ctl.value] : Replace(ctl.value);
							// The type suffix picks the variant: "fieldpassword" hides the input,
							// "fielddisabled" blocks editing, and the other listed suffixes choose
							// the keyboard.
							entry.IsPassword = ctl.type == ("fieldpassword");
							entry.IsEnabled = ctl.type != ("fielddisabled");
							if (ctl.type == ("fieldemail")) entry.Keyboard = Keyboard.Email;
							if (ctl.type == ("fieldzahl")) entry.Keyboard = Keyboard.Numeric;
							if (ctl.type == ("fieldtelefon")) entry.Keyboard = Keyboard.Telephone;
							if (ctl.type == ("fieldurl")) entry.Keyboard = Keyboard.Url;
							if (ctl.type == ("fieldchat")) entry.Keyboard = Keyboard.Chat;
							if (ctl.type == ("fieldplain")) entry.Keyboard = Keyboard.Plain;
							if (ctl.HasConfig("margin")) entry.Margin = ctl.GetConfigThickness("margin", "0");
							postFields.Add(feldname, entry);
							AddLayout(entry);
						}

					}
			
					// List View
					else if (ctl.type.StartsWith("listview")) {
						if (!string.IsNullOrEmpty(ctl.caption)) AddLayout(Controls.GetLabel(ctl.caption, true));
						var listview = new ListView();
						if (listviews == null) listviews = new List<ListView>();
						listviews.Add(listview);
						// ControlListViewOrChat is set to the latest list, and each list is added
						// to listviews, so several lists on one page share that single field.
						ControlListViewOrChat = ctl;
						listview.HasUnevenRows = true;
						listview.BackgroundColor = AppColors.Back;
						listview.Margin = pageitem.GetConfigThickness("marginlistview", "0,20,0,0");
						ListItem selected = null;
						string action = ctl.action;
						bool isTableWithButton = false;
						// A tap moves the highlight: the previously selected item gets its
						// background color back. The action is taken from the item if it has one,
						// otherwise from the control, and it runs on a clone so ctl keeps its own
						// action.
						listview.ItemTapped += ((sender, e) => {
							if (selected != null) selected.selectedcolor = selected.backgroundcolor;
							selected = e.Item as ListItem;
							selected.selectedcolor = AppColors.ListViewSelected;
							if (!string.IsNullOrEmpty(ctl.action) || selected != null) {
								var control = (ControlItem)ctl.Clone();
								if (selected != null && !string.IsNullOrEmpty(selected.action) && !isTableWithButton) control.action = selected.action;
								else control.action = action;
								ExecuteAction(control, selected, true);
							}
						});
						// The type suffix gives the spacing handed to the default template
						// selector. "listview" gives 60 and "listview80" gives 80.
						int listview_abstand = ctl.type.Length == 8 ? 60 : Convert.ToInt32(ctl.type.Substring(8));
						if (ctl.GetConfig("template", "") == "box") {
							listview.ItemTemplate = ListViewTemplates.ListViewBoxTemplate(ctl);
						}
						else if (ctl.GetConfig("template", "") == "image")  {
							listview.ItemTemplate = ListViewTemplates.ListViewImageTemplate(ctl);
						}
						else if (ctl.GetConfig("template", "") == "table")  {
							// In table mode, a row's button reports its id. The matching item
							// becomes Auswahl and opens its link as an "#html:" action.
							listview.ItemTemplate = ListViewTemplates.ListViewTableTemplate(ctl.value, new Command((par) => {
								if (par == null) return;
								if (listview.ItemsSource == null) return;
								string id = par.ToString();
								foreach (ListItem listitem in listview.ItemsSource as List<ListItem>) {
									if (listitem.id == id) {
										Auswahl = listitem;
										ButtonClick(new ControlItem() { action = "#html:" + listitem.link });
									}
								}
							}));
						}
						else {
							listview.ItemTemplate = new ListViewTemplateSelector( ctl, listview_abstand, this);
							if (ctl.GetConfig("separator", "") == "") listview.SeparatorColor = AppColors.ListViewSeparatorColor;
							else listview.SeparatorColor = AppColors.Back;
						}

						// A positive "refresh" config reassigns the same items once after that
						// many seconds, so the rows are drawn again without a new request.
						int refresh = ctl.GetConfigInt("refresh", 0);
						if (refresh > 0) {
							Application.Current.Dispatcher.StartTimer(TimeSpan.FromSeconds(refresh), () => {
								IList<ListItem> list = listview.ItemsSource as IList<ListItem> ;
								listview.ItemsSource = null;
								listview.ItemsSource = list;
								return false;
							});
						}
						
						listview.IsPullToRefreshEnabled = true;
						listview.RefreshControlColor = AppColors.Waiting;
						// Pull-to-refresh reloads through ListViewWebservice with false, while the
						// first load below passes true. IsRefreshing is cleared as soon as that
						// call returns.
						listview.RefreshCommand = new Command(() => {
							listview.IsRefreshing = true;
							ListViewWebservice(listview, ctl.GetConfig("template", ""), false);
							listview.IsRefreshing = false;
						});
						listviewLabel = Controls.GetLabel(null, false);
						listviewLabel.IsVisible = false;
						AddLayout(listviewLabel);
						AddLayout(listview, true);
						ListViewWebservice(listview, ctl.GetConfig("template", ""), true);
			
					}
			
					// Grid Listview
					else if (ctl.type.StartsWith("listgrid")) {
						var gridView = new VerticalStackLayout();
                        ListGridWebservice(ctl, gridView);
						AddLayout(gridView);
					}
			
					// Controls or View
					else if (ctl.type.StartsWith("controls")) {
						// The request is synchronous, so the UI thread waits between the two
						// waiting-indicator calls. Each returned item carries its own controls
						// list for a nested build.
						if (!string.IsNullOrEmpty(ctl.webservice)) {
							string url = Replace(ctl.webservice);
							ShowWaiting(true);
							string result = Common.CallWebserviceSync(url);
							ShowWaiting(false);
							List<ListItem> list = ListViewBuildList(result);
							if (ctl.type.StartsWith("controlshorizon")) {
								// The nested builds add into a temporary horizontal stack by
								// swapping currentLayout. The old layout is restored afterwards,
								// and the stack is then added to it as one view.
								var oldlayout = currentLayout;
								var hsl = new HorizontalStackLayout();
								currentLayout = hsl;
								if (ctl.HasConfig("spacing")) hsl.Spacing = ctl.GetConfigInt("spacing", 10);
								if (ctl.GetConfig("fill", "") != "") hsl.VerticalOptions = LayoutOptions.Fill;
								else hsl.VerticalOptions = LayoutOptions.Start;
								hsl.Margin = ctl.GetConfigThickness("margin", "10");
								foreach (ListItem item in list) {
									// Nested calls are not awaited. Each one runs synchronously
									// until its first await, so only what it adds before then goes
									// into the swapped layout. An item without an id gets the
									// prefix "".
									if (item.controls != null && item.controls.Count > 0) BuildControls(item.controls, null, string.IsNullOrEmpty(item.id) ? "" : item.id + "_");
								}
								// Putting the back button in this row sets backButton, which keeps
								// the page-level back buttons from being added again at the end.
								if (!backButton && IsBackBtn() && callStack.Count > 0) {
									AddLayout(GetButtonX("", "sf_return.png", null, new ControlItem(), (sender, e) => GotoPageBack(), "0,0,5,2"));
									backButton = true;
								}
								currentLayout = oldlayout;
								AddLayout(hsl);
							}
							else if (ctl.GetConfig("scroll","") != "") {
								// gridViews is swapped together with currentLayout, so nested
								// controls collect into a fresh grid. GenerateGrid(false) runs
								// while the swap is still in place, and only then are both fields
								// restored.
								var oldlayout = currentLayout;
								var oldgrid = gridViews;
								currentLayout = new Grid();
								gridViews = new Dictionary<View, bool>();
								foreach (ListItem item in list) {
									if (item.controls != null && item.controls.Count > 0) BuildControls(item.controls, null, string.IsNullOrEmpty(item.id) ? "" : item.id + "_");
								}
								// If no nested control was collected, both fields are restored and
								// nothing is added.
								if (gridViews.Count > 0) {
									GenerateGrid(false);
									var curgrid = currentLayout;
									currentLayout = oldlayout;
									gridViews = oldgrid;
									AddLayout(AddScroll(curgrid), true);
								}
								else {
									currentLayout = oldlayout;
									gridViews = oldgrid;
								}
							}
							else {
								// Without the horizontal or scroll options, nested controls add
								// straight into the current layout.
								foreach (ListItem item in list) {
									if (item.controls != null && item.controls.Count > 0) BuildControls(item.controls, null, string.IsNullOrEmpty(item.id) ? "" : item.id + "_");
								}
							}
						}
					}
			
					// Chat
					else if (ctl.type.StartsWith("chat")) {
                        // A suffix sets how many chat entries load at first, e.g. "chat20" shows
                        // the last 20 entries; a bare "chat" shows all. The "older" button exists
                        // only with a chunk size.
                        chatChunkSize = ctl.type.Length > 4 ? Convert.ToInt32(ctl.type.Substring(4)) : 0;
						// chatInsert is reset, and the "ältere laden" button exists only with a
						// chunk size. It stays hidden until the loaded data shows there are older
						// entries.
						chatInsert = 0;
						if (chatChunkSize > 0) {
							chatBtn = GetButtonX("ältere laden", "sf_back.png", null, new ControlItem(), (sender, e) => ChatWeitereLaden(), "0,0,5,2");
							chatBtn.IsVisible = false;
							AddLayout(chatBtn);
						}
						ControlListViewOrChat = ctl;
						chat = new CollectionView();
						chat.BackgroundColor = AppColors.Back;
						// A tapped chat row reports its id. The matching chat item is handed to
						// ChatAction with the resolved webservice, or with "-" when there is none.
						chat.ItemTemplate = new ChatTemplateSelector(new Command((par) => {
							if (par == null) return;
							string id = par.ToString();
							if (id != "") {
								foreach (var item in chatItems) {
									if (item.id == id) {
										ChatAction(item, !string.IsNullOrEmpty(ctl.webservice) ? Replace(ctl.webservice) : "-");
										return;
									}
								}
							}
						}));
						if (ctl.GetConfig("fill", "") != "") chat.VerticalOptions = LayoutOptions.Fill;
						AddLayout(chat,true);
						if (!string.IsNullOrEmpty(ctl.webservice) ) {
							string url = Replace(ctl.webservice);
							ShowWaiting(true);
							Common.CallWebservice(url, (result) => {
								try {
									ShowWaiting(false);
									// A reply such as "ERROR:Zugang gesperrt|ACTION:#login" shows
									// "Zugang gesperrt" and then runs "#login". The offset of 8 is
									// the length of "|ACTION:".
									if (result.StartsWith("ERROR:")) {
										string error = result.Substring(6);
										string action = "";
										if (error.Contains("|ACTION:")) {
											action = error.Substring(error.IndexOf("|ACTION:") + 8);
											error = error.Substring(0, error.IndexOf("|ACTION:"));
										}
										Page.DisplayAlert("Fehler", error, "OK");
										if (action != "") {
											ControlItem c = new ControlItem();
											c.action = action;
											ExecuteAction(c, null);
										}
										return;
									}
									chatDaten = ListViewBuildList(result);
									// The load starts at the last chunk: 50 entries with "chat20"
									// give chatPos 30, so rows 30 to 49 are shown. Without a chunk
									// size, or with 20 or fewer entries, it starts at 0.
									chatPos = chatChunkSize > 0 && chatDaten.Count > chatChunkSize ? chatDaten.Count - chatChunkSize : 0;
									string datum = "";
									int scroll = -1;
									bool ungelesen = false;
									// The first entry whose link contains "u" counts as unread and
									// becomes the scroll target.
									for (int i = 0; i < chatDaten.Count; i++) {
										if (chatDaten[i].link.Contains("u")) {
											ungelesen = true;
											scroll = i;
											break;
										}
									}
									// An id named by the value replaces the unread entry as the
									// target. When either is found, loading starts at that entry
									// and scrolls to row 0.
									string scrolltobyid = Replace(ctl.value);
									if (!string.IsNullOrEmpty(scrolltobyid)) {
										for (int i = 0; i < chatDaten.Count; i++) {
											if (chatDaten[i].id == scrolltobyid) {
												scroll = i;
												break;
											}
										}
									}
									chatBtn?.IsEnabled = false;
									// With 50 entries and the unread one at index 42, chatPos
									// becomes 42. Rows 42 to 49 are shown, and the button reads
									// "ältere laden (42)".
									if (scroll >= 0) {
										chatPos = scroll;
										scroll = 0;
									}
									chatItems = new List<ChatItem>();
									// datum is passed by reference through every row, so
									// ChatAddRow can compare each entry with the previous one.
									for (int i = chatPos; i < chatDaten.Count; i++)
										ChatAddRow(chatDaten[i], ref datum);
									chatBtn?.IsVisible = chatPos > 0;
									chatBtnLabel?.Text = "ältere laden (" + chatPos.ToString() + ")";
									chat.ItemsSource = chatItems;
										
									chatBtn?.IsEnabled = true;
										// With no target, the view scrolls to the end. Unread
										// entries also make the main page refresh its badges.
										if (scroll == -1) ScrollToListViewEnd();
										else ScrollToListViewPos(scroll);
										if (ungelesen) main.RefreshBadges(false, true);

								}
								catch (Exception ex) {
									ShowWaiting(false);
									// Failures are reported to the server as an "exeption:"
									// request, with the message and stack trace escaped for use in
									// the URL.
									Common.CallWebservice("exeption:" + Uri.EscapeDataString(ex.Message + "\r\n" + ex.StackTrace));
								}
							}, (result) => { ShowWaiting(false); Common.CallWebservice("exeption:" + Uri.EscapeDataString(result)); }, true, true);
						}

					}
			
					// Checkbox Liste
					else if (ctl.type == "checkboxes") {

						var gridT = new Grid();
						gridT.ColumnDefinitions.Add(new ColumnDefinition() { Width = GridLength.Auto });
						gridT.ColumnDefinitions.Add(new ColumnDefinition() { Width = GridLength.Star });
						int row = 0;
						// Rows are built when the result arrives. An empty result gives no rows,
						// and each item's Switch starts on when its details are non-empty.
						Common.CallWebservice(Replace(ctl.webservice), (result) => {
							List<ListItem> list = result == "" ? new List<ListItem>() : ReadJson.ListItems(result);
							foreach (ListItem item in list) {
								gridT.RowDefinitions.Add(new RowDefinition() { Height = GridLength.Auto });
								var sw = new Switch();
								sw.HeightRequest = 40;
								sw.Margin = new Thickness(0, 0, 10, 0);
								sw.IsToggled = item.details != "";
								gridT.Add(sw, 0, row);
								var l = Controls.GetLabel(item.caption, true);
								l.Margin = new Thickness(0, 0, 0, 0);
								l.VerticalOptions = LayoutOptions.Center;
								gridT.Add(l, 1, row++);
								// Switches are posted under the item id alone, without postprefix.
								postFields.Add(item.id, sw);
							}
						}, (result) => {
							this.Page.DisplayAlert("Fehler", result, "OK");
						});
						AddLayout(AddScroll(gridT),true);
					}
					// Checkbox 2 Option Liste
					else if (ctl.type == "checkboxes2") {

						var gridT = new Grid();
						gridT.ColumnDefinitions.Add(new ColumnDefinition() { Width = GridLength.Star });
						gridT.ColumnDefinitions.Add(new ColumnDefinition() { Width = GridLength.Auto });
						gridT.ColumnDefinitions.Add(new ColumnDefinition() { Width = GridLength.Auto });
						int col = 0;
						int row = 0;
						if (!string.IsNullOrEmpty(ctl.caption)) {
							gridT.RowDefinitions.Add(new RowDefinition() { Height = GridLength.Auto });
							// The caption splits at "|" into header labels across the columns, and
							// the items then start at row 1.
							foreach (string item in ctl.caption.Split('|')) gridT.Add(Controls.GetLabel(item, false), col++, row);
							row++;
						}
						Common.CallWebservice(Replace(ctl.webservice), (result) => {
							List<ListItem> list = result == "" ? new List<ListItem>() : ReadJson.ListItems(result);
							foreach (ListItem item in list) {
								gridT.RowDefinitions.Add(new RowDefinition() { Height = GridLength.Auto });
								col = 0;
								gridT.Add(Controls.GetLabel(item.caption, false), col++, row);
								foreach (var option in item.extra) {
									var sw = new Switch();
									sw.IsToggled = option.Value != "";
									// Each entry in an item's extra becomes a Switch posted under
									// the entry key followed by the item id: key "a" and id "5"
									// give "a5".
									postFields.Add(option.Key + item.id, sw);
									gridT.Add(sw, col++, row);
								}
								row++;
							}
						}, (result) => {
							this.Page.DisplayAlert("Fehler", result, "OK");
						});
						AddLayout(AddScroll(gridT),true);
					}
			
					// QR Code
					else if (ctl.type == "qrcode") {

						// A value naming a stored field encodes that field's content; otherwise
						// the replaced value itself is encoded.
						string qrtext = fields != null && ctl.value != null && fields.ContainsKey(ctl.value) ? fields[ctl.value] : Replace(ctl.value);
						ZXing.Net.Maui.Controls.BarcodeGeneratorView view = GenerateQR(qrtext);
						AddLayout(view, true);

					}
			
					// Activity Indicator
					else if (ctl.type == "wait")	{
						// The shared indicator is added here only for position 2, and not again if
						// gridViews already holds it.
						if (waitPos == 2 && !gridViews.ContainsKey(waiting)) AddLayout(waiting);
					}
				

					// Leere Zeile
					else if (ctl.type == "empty")	{
						// An empty label serves as a spacer row, added with the flags true, false.
						AddLayout(Controls.GetLabel(null, false), true, false);
					}
					// Kommentar
					else if (ctl.type == "rem") {
					}
					// Just to avoid messages during implementation
					else {
						// Any type not matched above shows its name in a visible label, so a
						// misspelled type appears on the page.
						Label lbl = Controls.GetLabel("Unbekannter Typ: " + ctl.type, false);
						AddLayout(lbl);
					}
					// Badges are refreshed after each control that has "refreshbadges". With
					// "refreshbadgesifbadge", they are refreshed only when the selected item's
					// badge is neither empty nor "0".
					if (ctl.HasConfig("refreshbadges")) main.RefreshBadges(true, true);
					if (ctl.HasConfig("refreshbadgesifbadge") && Auswahl != null && Auswahl.badge != "" && Auswahl.badge != "0") main.RefreshBadges(true, true);
				} // foreach
			
				// Nested builds stop here; only the top-level call adds the navigation buttons and
				// calls GenerateGrid.
				if (postprefix == null) {
					// The back-to-top button needs a call stack deeper than one, and the back
					// button needs at least one entry. A stack of 2 shows both, and a stack of 1
					// shows only back.
					if (!backButton && IsBackBtn() && callStack.Count > 1) {
						if (buttonsFlexLine == null) AddButtonFlexLine();
						var backView = GetButtonX("", "sf_oben.png", null, new ControlItem(), (sender, e) => GotoPageTop(), "0,0,0,0");
						buttonsFlexLine.Children.Add(backView);
					}
					if (!backButton && IsBackBtn() && callStack.Count > 0) {
						if (buttonsFlexLine == null) AddButtonFlexLine();
						var backView = GetButtonX("", "sf_return.png", null, new ControlItem(), (sender, e) => GotoPageBack(), "0,0,0,0");
						buttonsFlexLine.Children.Add(backView);
					}
			
					// When Common.IsChiro is set, the entry registered under "gebdat" gets focus
					// one second later, after the page has been laid out.
					if (Common.IsChiro ) {
						Application.Current.Dispatcher.StartTimer(TimeSpan.FromSeconds(1), () => {
							foreach (var item in postFields) {
								if (item.Key == "gebdat") (item.Value as Entry).Focus();
							}
							return false;
						});
					}
			
					// Runs after every control has been added, as the last step of the top-level
					// build.
					GenerateGrid(true);
	
				}
			
			}
			catch (Exception ex) {
				// Errors thrown before the first await or later inside this method body land here
				// and are reported through Common.AlertFehler. Exceptions raised inside callbacks
				// and timers are not caught here.
				Common.AlertFehler("6", ex);
			}
		}

	}

}
