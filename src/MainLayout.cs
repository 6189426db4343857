using System.Linq;
using Microsoft.Maui.Graphics;
namespace TelroRel
{
	/// <summary>Dies ist die Hauptseite der App, alle anderen Seiten werden danach erzeugt</summary>
	public class MainLayout 
	{
		/// <summary>Hauptmenü</summary>
		public MenuPage menu;
		/// <summary>Konfigurationsdatei für diese App (im lokalem Speicher)</summary>
		public Ini configuration=null;
		/// <summary>Tabellenliste für Tabbed-Pages (wird intern genutzt)</summary>
		public Dictionary<TabbedPage,List<TabbedData>> tablist;
        /// <summary>Badge-Anzeigen (von außen nicht verändern!)</summary>
        public Dictionary<string, string> badges;
        /// <summary>Die Sperrseite von NotAuth (gesetzt, bis die App nach dem Entsperren neu aufgebaut ist)</summary>
        public ContentPage notAuthPage;


        public MainLayout()
		{
			Start();
        }
        /// <summary>Einstiegspunkt dieser App, MainPage wird gesetzt</summary>
        /// <param name="push">Kopfdaten des Push-Requestes, falls diese App durch einen Push-Balloon gestartet wurde</param>
        public MainLayout(PushData push=null)
        {
            Start(push);
        }
        /// <summary>Einstiegspunkt dieser App, MainPage wird gesetzt</summary>
        /// <param name="push">Kopfdaten des Push-Requestes, falls diese App durch einen Push-Balloon gestartet wurde</param>
        public void Start(PushData push=null)
        {
            try
            {
                //read the stored token for this app
                App.token = Common.Read("token.txt");
                configuration = new Ini();

                //set statusbar and main colors
                Common.SetStdColors();

                //set an empty main page until the layout is loaded
                App.app.SetMainPage(new ContentPage());

                //create the menu-top calling GetPage-Definations to center part
                menu = new MenuPage();
                LoadLayout(push); //load TelroRel-Konfiguration
                UpdateGeoPos();
                // The position is read once at start and then every 120 seconds. Returning true
                // keeps the timer running.
                int sek = 120;
                Application.Current.Dispatcher.Dispatch(() =>
                {
                    Application.Current.Dispatcher.StartTimer(TimeSpan.FromSeconds(sek), () =>
                    {
                        UpdateGeoPos();
                        return true; //wieder aufrufen
                    });
                });
            }
            catch (Exception ex)
            {
                // Start errors are shown with the stack trace and also sent to the server.
                DisplayAlert("Fehler", ex.Message + "\r\n" + ex.StackTrace, "OK");
                Common.CallWebservice("exeption:" + Uri.EscapeDataString(ex.Message + "\r\n" + ex.StackTrace), (Common.WebserviceDelegate)null, null);
            }
        }
        /// <summary>Prüft, ob zwischenzeitlich eine aktuelle Version im App-Store bereitsteht: 
        /// Aufruf direkt nach dem Login (AppConfigError)</summary>
        /// <param name="latestVersionNumber">Aktuell verfügbare Versionsnummer</param>
        /// <param name="okMsg">Wenn übergeben wird, wird auch eine Meldung wenn keine neue App-Version verfügbar ist angezeigt</param>
        public async void CheckUpdate(string latestVersionNumber, bool okMsg = false)
        {
            string installedVersionNumber = "?";
            try
            {
                //check before if a new version is available (well know since login-call)
                installedVersionNumber = AppInfo.VersionString;
                if (String.IsNullOrEmpty(latestVersionNumber))
                {
                    if (okMsg) await DisplayAlert("Check Version", "Aktuell installiert: " + installedVersionNumber + ", kein Update vorhanden", "OK");
                    return;
                }
                // Versions are compared as version numbers, part by part, so "1.0.100" counts as
                // newer than "1.0.44" and an update is offered only when the store value is higher
                // than the installed one.
                if (new Version(latestVersionNumber) > new Version(installedVersionNumber))
                {
                    if (await DisplayAlert("Neue Version verfügbar", "Es ist die neue App-Version " + latestVersionNumber + " verfügbar. Installiert ist die Version " + installedVersionNumber + ". Möchten Sie die App jetzt aktualisieren?", "Ja", "Nein"))
                    {
                        //open the app-update-page
                        await Plugin.LatestVersion.CrossLatestVersion.Current.OpenAppInStore();
                    }
                }
                else
                {
                    if (okMsg) await DisplayAlert("Check Version", "Es ist die aktuellste Version installiert", "OK");
                }
            }
            catch (Exception ex) 
            {
                await DisplayAlert("Fehler", installedVersionNumber + "/" + latestVersionNumber + "/" + ex.Message + "\r\n" + ex.StackTrace, "OK"); 
            }
        }
        /// <summary>Zeigt einen Dialog-Fenster (Alert-Message) über der MainPage an</summary>
        /// <param name="caption">Überschrift</param>
        /// <param name="details">Details</param>
        /// <param name="buttonOK">Text im OK-Button</param>
        /// <param name="buttonCancel">Falls übergeben: Text im Cancel-Button (Anwendung muss Antwort auswerten)</param>
        /// <returns>if buttonCancel = null: true, if buttonCancel != null: antwort von dialog</returns>
        public async Task<bool> DisplayAlert(string caption, string details, string buttonOK = "OK", string buttonCancel=null)
        {
            bool ok = true;
            // Without a cancel button the dialog has one button and the result is always true.
            if (buttonCancel == null)
            {
                await App.app.GetMainPage().DisplayAlert(caption, details, buttonOK);
            }
            else
            {
                ok = await App.app.GetMainPage().DisplayAlert(caption, details, buttonOK, buttonCancel);
            }
            return ok;
        }
        /// <summary>Erstellt eine neue Seite bzw. ersetzt den Inhalt der aktuellen Seite wenn parentpage=null</summary>
        /// <param name="parentPage">Die aktuelle Seite in der sich der Benutzer befindet</param>
        /// <param name="pageParent">Um beim nächsten Back weitere Daten von der Vorgängerseite auszulesen wird dieMApping übergeben</param>
        /// <param name="newPage">Die neue Seite die aufgerufen werden soll</param>
        /// <param name="noheader">Header-Infozeile wird ausgeblendet</param>
        public async void OpenNewPage(Page parentPage, LayoutPage pageParent, Page newPage,bool noheader=false)
        {
            // When neither the page nor its parent is a NavigationPage, the new page replaces the
            // main page and nothing is added to pageStack.
            if (parentPage is NavigationPage)
            {
                // The layout page is put on pageStack before the push, so Back can read data from
                // the previous page.
                if (pageParent != null) App.pageStack.Add(pageParent);

                await parentPage.Navigation.PushAsync(newPage);
                // The navigation bar is hidden only after the page has been pushed onto the stack.
                if (noheader) NavigationPage.SetHasNavigationBar(newPage, false);
            }
            else if (parentPage != null && parentPage.Parent is NavigationPage)
            {
                if (pageParent != null) App.pageStack.Add(pageParent);

                await (parentPage.Parent as NavigationPage).Navigation.PushAsync(newPage);
                if (noheader) NavigationPage.SetHasNavigationBar(newPage, false);

            }
            else
            {
                //Replace the content of the main user interface
                App.app.SetMainPage(newPage);
            }
        }
        /// <summary>Erzeugt eine Tab-Pages mit voreingestellten Daten</summary>
        /// <param name="caption">Überschrift</param>
        /// <param name="bottom">True wenn die Tab-Leiste auf den unteren Spalt angezeigt werden soll</param>
        /// <returns>TabbedPage-Objekt für einfaches bearbeiten</returns>
        private TabbedPage CreateTabbedPage(string caption, bool bottom = false)
        {
            TabbedPage tabpage = new CustomTabbedPage(bottom);
            tabpage.Title = caption;
            tabpage.BackgroundColor = AppColors.Back;
            tabpage.BarBackgroundColor = AppColors.BarBack;          // used in android!!
            tabpage.SelectedTabColor = AppColors.BarTextSelected;  // used in android!!
            tabpage.UnselectedTabColor = AppColors.BarText;        // used in android!!
            Microsoft.Maui.Controls.PlatformConfiguration.AndroidSpecific.TabbedPage.SetIsSwipePagingEnabled(tabpage, false);                // disable page-scrolling
            tablist.Add(tabpage, new List<TabbedData>());
            int selected = -1;
            tabpage.CurrentPageChanged += (sender, e) =>
            {
                // selected starts at -1, so the first tab change only records the index. Every
                // later change first refreshes the tab being left, then looks up the newly shown
                // tab.
                if (selected != -1) RefreshTab(tabpage, selected);
                selected = tabpage.Children.IndexOf(tabpage.CurrentPage);
                // The index into tablist[tabpage] has to match the index in Children. CreatePage
                // appends one TabbedData per child in the same order in which it adds the child.
                if (tablist != null && tablist.ContainsKey(tabpage)) tablist[tabpage][selected].layout.Page_Appearing(null, null);
            };
            return tabpage;
        }
        /// <summary>Aufruf der entsprechenden Seite mit Hyperlink-Auswertung ect.</summary>
        /// <param name="caption">Seitentitel</param>
        /// <param name="action">Event-Mode (Layout-Definierter Name oder Action wie ein Hyperlink)</param>
        public void ExecuteCommand(string caption, string action)
        {
            if (action == "#exit")
            {
                Exit();
            }
            else if (action == "#logout")
            {
                Logout();
            }
            else if (action.StartsWith("https://") || action.StartsWith("http://"))
            {
                CreateWebpage(caption, action);
            }
            else
            {
                ListItem auswahl = null;
                if (action.Contains("-"))
                {
                    auswahl = new ListItem();
                    // The action is split at the first '-'. For example, "news-42" opens layout
                    // "news" with a selection whose id is "42".
                    int pos = action.IndexOf("-");
                    auswahl.id = action.Substring(pos + 1);
                    action = action.Substring(0, pos);
                }
                ///normal page to call
                PageItem pi = Common.GetPage(action);
                if (pi != null)
                {
                    OpenPage(pi, auswahl);
                }
                else
                {
                    DisplayAlert("Fehler", "Layout " + action + " nicht gefunden", "OK");
                }
            }
            // The menu is closed after every action, including unknown layouts.
            CloseMenu();
        }
        /// <summary>Erstellt eine neue Seite mit einem WebView</summary>
        /// <param name="caption">Seitentitel</param>
        /// <param name="url">URL des WebViews</param>
        public void CreateWebpage(string caption, string url)
        {
            ContentPage newPage = new ContentPage();
            newPage.Title = caption;
            VerticalStackLayout verticalStackLayout = new VerticalStackLayout();
            var webView = Controls.GetWebView();
            webView.Source = url;
            verticalStackLayout.Children.Add(webView);
            newPage.Content = verticalStackLayout;
            // A web page always replaces the main page inside a new navigation page. It is not
            // pushed onto the current stack.
            App.app.SetMainPage(Controls.CreateNavigationPage(newPage, null));
        }
        /// <summary>Zeigt eine Info-Seite an falls kein Zugriff (Token nicht vorhanden)</summary>
        public void NotAuth()
        {
            ContentPage newPage = new ContentPage();
            newPage.Content = Controls.GetLabel("Zugriff verweigert.");
            App.app.InitPage(false);
            // A new menu page (the old one still belongs to the side menu the lock page replaced), same items.
            menu = new MenuPage { menu = menu.menu };
            App.app.SetMainPage(notAuthPage = newPage);                
        }
        /// <summary>Anwendung soll sich vom Server abmelden und sic hbeenden</summary>
        public void Exit()
        {
            new TelroRelCmd().Exit();
        }
        /// <summary>Auf dem Server die Verbindung beenden</summary>
        public void Logout()
        {
            // The logout call goes out while the old token is still set. Only after that is the
            // token cleared, stored, and the layout reloaded without it.
            Common.CallWebservice("logout", (Common.WebserviceDelegate)null, null);
            App.token = ""; //disable the token
            Common.Write("token.txt", App.token);
            Common.CacheLoeschen("");
            Common.ClearBadge();
            LoadLayout();   //reload with disabled token
            ShowStart();    //start default "login"
        }
        /// <summary>Zeigt die Startseite im CenterView ausgehend von den LayoutPage-Konfigurationsdaten an (intern verwendet)</summary>
        public void ShowStart(PushData push=null)
        {
            string pageconfig = App.layout.GetConfig("start");
            if (push == null)
            {
                // Without a token the login page is always used. Otherwise the stored StartPageXX
                // is used, then the layout's "start" config, then "start".
                string hashpage = App.token == "" ? "login" : configuration.Get("StartPageXX", pageconfig != null ? pageconfig : "start");
                PageItem pi = Common.GetPage(hashpage);
                // If that page is missing, the fallback is "startextern" without a token and
                // "startintern" with one.
                if (pi == null) pi = App.token == "" ? Common.GetPage("startextern") : Common.GetPage("startintern");
                if (pi == null)
                {
                    DisplayAlert("Fehler", "Layout '" + hashpage + "' nicht gefunden", "OK");
                    return;
                }
                OpenPage(pi);
            }
            else
            { 
                //Reopen the last pages
                int count = 0;
                string lastpagename = "";
                foreach (PushDataPage pushdata in push.pages)
                {
                    if (count == 0)
                    {
                        //1. Open the root-page!
                        string hashpage = pushdata.command;
                        PageItem pi = Common.GetPage(hashpage);
                        if (pi == null)
                        {
                            DisplayAlert("Fehler", "Layout '" + hashpage + "' nicht gefunden", "OK");
                            break;
                        }
                        OpenPage(pi, pushdata.auswahl, pushdata.accountid); // Der Name aus dem Push darf nicht verwendet werden, sondern muss vom Layout-Page verwendet werden, damit hier der richtige Schritt angesprungen wird
                        // For tab pages the page is known by the caption of the pushed selection
                        // rather than by its layout name. This is the name the timers below wait
                        // for.
                        lastpagename = pi.type!=null && pi.type.StartsWith("tab") && pushdata.auswahl!=null && !string.IsNullOrEmpty(pushdata.auswahl.caption)?pushdata.auswahl.caption:hashpage;
                    }
                    else
                    {
                        //2. Load the information (and open the chat if the push-balloon exists) -> Chat should be refreshed
                        Application.Current.Dispatcher.StartTimer(TimeSpan.FromMilliseconds(300), () =>
                        {
                            // The timer fires every 300 ms and keeps returning true until the page
                            // named lastpagename is the current layoutPage. Because each pass sets
                            // lastpagename to its own command, the push pages run one after
                            // another even though all timers start together.
                            if (App.layoutPage == null || App.layoutPage.pageitem.name != lastpagename) return true;
                            ControlItem item = new ControlItem();
                            item.action = pushdata.command;
                            App.layoutPage.ExecuteAction(item, pushdata.auswahl, false);
                            lastpagename = pushdata.command;
                            return false;
                        });
                    }
                    count++;
                }
            }
            RefreshBadges();
        }
        /// <summary>Wird von ShowStart, Push- und Hyperlink-Handling benutzt</summary>
        /// <param name="pageitm">PageItem das benutzt werden soll (mit allen Feldern)</param>
        /// <param name="auswahl">Dazugehöriger Datensatz (Auswahl aus Listview, Chat ect)</param>
        /// <param name="selectedaccount">Für AutoTab immer die zuerst geöffnete AccountID (oder 0)</param>
        public void OpenPage(PageItem pageitm, ListItem auswahl=null, long selectedaccount =0)
        {
            if (!string.IsNullOrEmpty(pageitm.type) && pageitm.type.StartsWith("autotab"))
            {
                //Load information about all accounts, then create a background-page (tabbed-object) with all pages = all accounts
                Common.CallWebservice("getaccounts", (result) =>
                {
                    List<ListItem> list = ReadJson.ListItems(result);
                    Dictionary<long, ListItem> accounts = new Dictionary<long, ListItem>();
                    int count = list.Count;
                    foreach (var entry in list)
                    {
                        // Accounts with empty modules are always taken. Plain "autotab" (seven
                        // characters) takes every account whose modules lack "E". A longer type
                        // takes accounts whose modules contain the suffix after the first seven
                        // characters.
                        if (string.IsNullOrEmpty(entry.modules) ||
                                                    ((pageitm.type.Length == 7 && !entry.modules.Contains("E")) || // AutoTab
                                                    (pageitm.type.Length > 7 && entry.modules.Contains(pageitm.type.Substring(7))))) //Autotab-C,A..
                            accounts.Add(Convert.ToInt32(entry.id), entry);
                    }
                    if (accounts.Count == 0)
                    {
                        DisplayAlert("Hinweis", "Sie sind mit keinem TelroRel-System verbunden", "OK");
                        return;
                    }
                    Page newpage = CreatePage(pageitm, null, null, accounts, 0, count, selectedaccount != 0 ? selectedaccount : App.lastaccountid);
                    // count is the number of accounts before filtering. With more than one, the
                    // tabbed page is set directly; a single account gets a navigation page.
                    if (count>1)
                    {
                        App.app.SetMainPage(newpage);                        
                    }
                    else
                    {
                        App.app.SetMainPage(Controls.CreateNavigationPage(newpage, null, pageitm.type == "noheader"));
                    }
                }, null, true);
            }
            else
            {
                /// No Tabs are used, but first create sub page if navigation 
                Page newpage = CreatePage(pageitm, null, auswahl, null, selectedaccount);
                if (pageitm.type != null && pageitm.type.StartsWith("static"))
                {
                    App.app.SetMainPage(newpage);
                }
                else if (pageitm.type != null && pageitm.type.StartsWith("tab"))
                {
                    /// Tab page itself has header, so set it without navigation bar
                    App.app.SetMainPage(newpage);
                }
                else
                {
                    App.app.SetMainPage(Controls.CreateNavigationPage(newpage, null, pageitm.type == "noheader"));
                }
            }
        }

        /// <summary>Erstellt ein neues Element definiert durch LayoutPage-Beschreibung</summary>
        /// <param name="item">LayoutPage-Element welches aufgerufen werden soll</param>
        /// <param name="parentPage">Aufrufende Seite (wird für ZurückButton im Navigationsheader benötigt)</param>
        /// <param name="auswahl">Ausgewähltes ListItem-Element (Chatblog-Nachricht, Listview-Element)</param>
        /// <param name="accounts">Ist nur gesetzt wenn eine Tabbed-Hintergrundseite mit Multi-Account-Unterseiten zusammengestellt wird</param>
        /// <param name="accountid">Wenn gesetzt MUss eine konkrete Accountantwort augeführt werden</param>
        /// <param name="accountcount">Anzahl der Accounts (für Multiaccount unbedingt angeben! Sonst wird nicht auf Autotab-Level getestet)</param>
        /// <returns>Die Seite oder NULL im Fehlerfall</returns>
        public Page CreatePage(PageItem item, LayoutPage parentPage = null, ListItem auswahl = null, Dictionary<long, ListItem> accounts = null, long accountid = 0, int accountcount = 0, long selectedaccount=0,TabbedPage tabpage=null)
		{
			try
			{
			    // "tab" and "tabbottom" build one tab per visible control whose action names a
			    // known layout. Controls that are hidden or unknown are skipped.
			    if (item.type == "tab" || item.type == "tabbottom")
                {
                    //create a tabbed page and call all pages for all tabs
                    TabbedPage newpage = CreateTabbedPage(item.caption, item.type=="tabbottom");
                    Page selectedpage = null;
                    int tabindex = 0;
                    foreach (ControlItem action in item.controls)
                    {
                        if (IsActionVisible(action)!=null)
                        {
                            PageItem? newitem = Common.GetPage(action.action);
                            if (newitem != null)
                            {
                                Page itm = CreatePage(newitem, parentPage, auswahl, null,0, 0, 0, newpage);
                                if (newitem.type != null && newitem.type.Contains("noheader"))
                                {
                                    NavigationPage.SetHasNavigationBar(itm, false);
                                }
                                var tabitem = Controls.CreateNavigationPage(itm, parentPage);
                                // A tab is preselected when the selection's caption equals the
                                // layout name of that tab.
                                if (auswahl != null && auswahl.caption == newitem.name) selectedpage = tabitem;
                                tabitem.Title = action.caption;
                                if (!string.IsNullOrEmpty(newitem.icon))
                                {
                                    tabitem.IconImageSource = Common.GetImageSource(newitem.icon, AppColors.BarText);
                                }
                                int index = tabindex; newpage.Appearing += (s, e) => new TelroRelCmd().SetTabBadge(index, GetBadgeInt(action.action));
                                // tabindex only counts tabs that were actually added, so the badge
                                // index matches the tab's position.
                                tabindex++; //Tab == 1
                                newpage.Children.Add(tabitem);
                            }
                        }
                    }
                    if (selectedpage != null) newpage.CurrentPage = selectedpage;
                    return newpage;
                }
                else if (item.type != null && item.type.StartsWith("autotab") && accountcount != 1 && accountid == 0)
                {
                    //create a tabbed page and call all pages - one tab for every account
                    TabbedPage newpage = CreateTabbedPage(item.caption, true);
                    Page selectedpage = null;
                    int tabnum = 0;
                    if (accounts != null)
                    {
                        //create one tab for every account
                        foreach (KeyValuePair<long, ListItem> account in accounts)
                        {
                            PageItem listContent = Common.GetPage(item.name);
                            var tabitem = Controls.CreateNavigationPage(CreatePage(listContent, parentPage, auswahl, accounts, account.Key, 0, 0, newpage), parentPage);
                            if (account.Key == selectedaccount) selectedpage = tabitem;
                            tabitem.Title = account.Value.caption;
                            if (!string.IsNullOrEmpty(account.Value.icon))
                            {
                                tabitem.IconImageSource = Common.GetImageSource(account.Value.icon, AppColors.BarText);
                            }
                            else
                            {
                                tabitem.IconImageSource = "home25.png";
                            }
                            // This overrides the icon chosen above, so every account tab shows the
                            // same icon.
                            tabitem.IconImageSource = "home25.png"; ///alle Symbole gleich darstellen
                            int index = tabnum; newpage.Appearing += (s, e) => new TelroRelCmd().SetTabBadge(index, GetBadgeInt(item.name + account.Key));
                            tabnum++;
                            newpage.Children.Add(tabitem);
                        }                        
                    }
                    if (selectedpage != null) newpage.CurrentPage = selectedpage;
                    return newpage;
                }
                else
                {
                    ContentPage page = new ContentPage();
                    // When no account id is given, the loop leaves accountid at the last key the
                    // dictionary enumerates.
                    if (accountid == 0 && item.type!=null && item.type.StartsWith("autotab"))
                    {
                        //If no account is set, use the first one
                        foreach(var account in accounts)
                        {
                            accountid = account.Key;
                        }
                    }
                    if (item.caption != null) page.Title = Replace(item.caption, auswahl);
                    // The last argument is true only when the page is not a tab child.
                    LayoutPage newLayoutPage = new LayoutPage(page, item, this, parentPage, auswahl, accountid, tabpage == null);
                    // Tab children record their position at the time they are added. RefreshTab
                    // and the badge refresh rely on this index.
                    if (tabpage!=null) tablist[tabpage].Add(new TabbedData() { index = tablist[tabpage].Count, name = item.name, accountid = accountid, layout = newLayoutPage });
                    return page;
                }
            }
            catch (Exception ex)
            {
                Common.CallWebservice("exeption:" + Uri.EscapeDataString(ex.Message + "\r\n" + ex.StackTrace), (Common.WebserviceDelegate)null, null);
            }
			// Any exception is reported to the server, and the caller receives null.
			return null; //Error
		}
        /// <summary>Prüft anhand des Status-Feldes (Bsp.: Mitglied|Mitglied-Privat), ob und wenn ja welche Zusatz-Informationen bzw. Link übergeben wurde (DIAL:n)</summary>
        /// <param name="ctl">Buttonconfig mit Status-Infos</param>
        /// <param name="auswahl">Ausgewähltes ListItem-Element (Chatblog-Nachricht, Listview-Element)</param>
        /// <returns>NULL falls nicht anzeigen, sonst Text im Link-Feld aktuell nur unter Messages (Messages nutzen)</returns>
		public static string? IsActionVisible(ControlItem ctl, ListItem auswahl = null)
        {
            if (ctl.status != null && ctl.status.StartsWith("#") && Common.properties != null)
            {
                foreach (var prop in Common.properties)
                {
                    if (ctl.status == "#" + prop.Key + "#")
                    {
                        // A property that exists with a null value shows the control. A property
                        // with an empty value hides it.
                        if (prop.Value == null) return "";
                        return !string.IsNullOrEmpty(prop.Value) ? "" : null;
                    }
                }
            }
            if (ctl.status == "#familie#")
            {
                return null;
            }
            else if (ctl.status == "#network:online")
            {
                if(Connectivity.NetworkAccess!=NetworkAccess.Internet) return null;
                return "";
            }
            else if (ctl.status == "#network:offline")
            {
                if (Connectivity.NetworkAccess == NetworkAccess.Internet) return null;
                return "";
            }
            else if (ctl.status == "#ifgeo")
            {
                if (!Common.HasGeoPos) return null;
                return "";
            }
            else if (ctl.status == "#ifnotgeo")
            {
                if (Common.HasGeoPos) return null;
                return "";
            }
            else if (ctl.action != null && ctl.action.StartsWith("DIAL:"))
            {
                if (auswahl == null || string.IsNullOrEmpty(auswahl.dial)) return null;
                string[] dialtoken =  auswahl.dial.Split('~');
                // The number after "DIAL:" selects a '~'-separated part of auswahl.dial. For
                // example, with "a~b~c", DIAL:1 shows "b", while DIAL:3 or an empty part hides the
                // control.
                int dialindex = Convert.ToInt32(ctl.action.Substring(5));
                if (dialtoken.Length <= dialindex || string.IsNullOrEmpty(dialtoken[dialindex])) return null;
                return dialtoken[dialindex];
            }
            else if (ctl.status != null && ctl.status.StartsWith("token:"))
            {
                /// Prüfung für einzelne Tokens
                if (!App.token.StartsWith(ctl.status.Substring(6))) return null;
                return "";
            }
            /// Prüfung eigenes Token-Level gegen Listview-Token
            else if (!string.IsNullOrEmpty(ctl.status) && auswahl != null && auswahl.status!=null) { 
                string[] status2 = auswahl.status.Split('|');
                bool ok = false;
                // The control stays visible if any '|'-separated part of the selection's status
                // occurs inside the control's status. For example, "Mitglied|Gast" matches a
                // control status of "Mitglied-Privat".
                foreach (var item in status2) ok = ok || ctl.status.Contains(item);
                if (!ok) return null;
            }
            return "";
        }
        public void RefreshTab(TabbedPage page,int selected)
        {
            if (tablist.ContainsKey(page))
            {
                TabbedData data = tablist[page][selected];
                data.layout.ResetCallstack();
                data.layout.RefreshPage(page.Children[selected], data.name);
            }
        }
        /// <summary>Ersetzt alle Parameter in der Eingabezeichenfolge gegen die Parameterliste im Listitem (auch ersetze "#LASTID# durch den letzten Datensatz im Chat)</summary>
        /// <param name="txt">Der Text mit den Replace-Parametern</param>
        /// <param name="auswahl">Datensatz mit den Parametern</param>
        /// <returns></returns>
        public static string Replace(string txt,ListItem auswahl)
		{
			if (txt == null) return "";
            //Normale Felder
			txt = txt.Replace("#ID#", auswahl == null || string.IsNullOrEmpty(auswahl.id) ? "" : auswahl.id);
            txt = txt.Replace("#CAPTION#", auswahl == null || string.IsNullOrEmpty(auswahl.caption) ? "" : auswahl.caption);
            txt = txt.Replace("#DETAILS#", auswahl == null || string.IsNullOrEmpty(auswahl.details) ? "" : auswahl.details);
            txt = txt.Replace("#HTML#", auswahl == null || string.IsNullOrEmpty(auswahl.html) ? "" : auswahl.html);
            txt = txt.Replace("#LINK#", auswahl == null || string.IsNullOrEmpty(auswahl.link) ? "" : auswahl.link);
            txt = txt.Replace("#DEBUGSTATUS#", auswahl == null || string.IsNullOrEmpty(auswahl.status) ? "" : auswahl.status);
            txt = txt.Replace("#ICON#", auswahl == null || string.IsNullOrEmpty(auswahl.icon) ? "" : auswahl.icon);
            txt = txt.Replace("#BADGE#", auswahl == null || string.IsNullOrEmpty(auswahl.badge) ? "" : auswahl.badge);
            txt = txt.Replace("#EXTRA1#", auswahl == null || string.IsNullOrEmpty(auswahl.extra1) ? "" : auswahl.extra1);
            txt = txt.Replace("#EXTRA2#", auswahl == null || string.IsNullOrEmpty(auswahl.extra2) ? "" : auswahl.extra2);
            txt = txt.Replace("#EXTRA3#", auswahl == null || string.IsNullOrEmpty(auswahl.extra3) ? "" : auswahl.extra3);
            txt = txt.Replace("#EXTRA4#", auswahl == null || string.IsNullOrEmpty(auswahl.extra4) ? "" : auswahl.extra4);
            txt = txt.Replace("#EXTRA5#", auswahl == null || string.IsNullOrEmpty(auswahl.extra5) ? "" : auswahl.extra5);
            txt = txt.Replace("#EXTRA6#", auswahl == null || string.IsNullOrEmpty(auswahl.extra6) ? "" : auswahl.extra6);
            txt = txt.Replace("#EXTRA7#", auswahl == null || string.IsNullOrEmpty(auswahl.extra7) ? "" : auswahl.extra7);
            txt = txt.Replace("#EXTRA8#", auswahl == null || string.IsNullOrEmpty(auswahl.extra8) ? "" : auswahl.extra8);
            txt = txt.Replace("#EXTRA9#", auswahl == null || string.IsNullOrEmpty(auswahl.extra9) ? "" : auswahl.extra9);
            txt = txt.Replace("#EXTRA10#", auswahl == null || string.IsNullOrEmpty(auswahl.extra10) ? "" : auswahl.extra10);
            txt = txt.Replace("#EXTRA11#", auswahl == null || string.IsNullOrEmpty(auswahl.extra11) ? "" : auswahl.extra11);
            txt = txt.Replace("#EXTRA12#", auswahl == null || string.IsNullOrEmpty(auswahl.extra12) ? "" : auswahl.extra12);
            // #NOW# becomes the date as dd.MM.yyyy followed by the long time string.
            txt = txt.Replace("#NOW#", DateTime.Now.ToString("dd.MM.yyyy") + " " + DateTime.Now.ToLongTimeString());
            txt = txt.Replace("#TOKEN#", App.token);
            // The app version is only looked up when the text contains #STATUS#.
            if (txt.Contains("#STATUS#"))
            { 
                txt = txt.Replace("#STATUS#", new TelroRelCmd().GetAppVersion() + " (" + App.status + ")");
            }
            //Keyfelder in der Anzeige 2..
            if (auswahl != null && auswahl.extra!=null)
            {
                foreach (var entry in auswahl.extra)
                {
                    txt = txt.Replace("#KEY" + entry.Key + "#", entry.Value);
                }
            }
            //Properties auch noch setzen..
            while (txt.Contains("#KEY"))
            {
                string bef = Common.Parse(ref txt, "#KEY");
                Common.Parse(ref txt, "#"); //Trenner-Rauswerfen
                txt = bef + txt;
            }
            if (txt.Contains("#LASTID#"))
            {
                // The last id comes from "getblogchat" first and falls back to "getblogchat0" when
                // that gives nothing. Without a selection the placeholder becomes empty.
                var lastid = auswahl == null ? "" : Common.GetLastID("getblogchat&id=va" + auswahl.id);
                if (auswahl != null && string.IsNullOrEmpty(lastid)) lastid = Common.GetLastID("getblogchat0&id=va" + auswahl.id);
                txt = txt.Replace("#LASTID#", auswahl == null ? "" : lastid);
            }
            return txt;
		}
        /// <summary>Konfigurationsdatei einlesen und Seite neu aufbauen</summary>
        /// <param name="push">Daten des Push-Requests (falls diese Anwendung durch Push-Balloon gestartet wurde)</param>
        public void LoadLayout(PushData push=null,bool start=true)
        {
            // Tab bookkeeping is rebuilt with every layout load, so tabs from the previous layout
            // are no longer tracked.
            tablist = new Dictionary<TabbedPage, List<TabbedData>>();    //Reset all user-tabbed-pages
            //load the layout from the telrorel-System, offline the saved layout.txt is used
            string pushtoken = "";
            TelroRelCmd? obj = new TelroRelCmd();   //unterdrückt Compiler-Warning zur Laufzeit!
            if (obj != null)
                pushtoken = obj.InitToken();
            Common.CallWebservice("menu&pushtoken=" + pushtoken, result =>
            {
                /// Bei Fehler wird Fehlermeldung angezeigt
                if (result.StartsWith("ERROR:"))
                {
                    string errormsg = result.Substring(6);
                    string action = "";
                    // The server error format is "ERROR:message|ACTION:x". For example,
                    // "ERROR:Abgelaufen|ACTION:login" shows "Abgelaufen" and takes "login" as the
                    // action.
                    if (errormsg.Contains("|ACTION:"))
                    {
                        action = errormsg.Substring(errormsg.IndexOf("|ACTION:") + 8);
                        errormsg = errormsg.Substring(0, errormsg.IndexOf("|ACTION:"));
                    }
                    DisplayAlert("Fehler", errormsg, "OK");
                    // Any non-empty action clears the stored token and reloads the layout as a
                    // logged-out user.
                    if (action != "")
                    {
                        App.token = ""; //disable the token
                        Common.Write("token.txt", App.token);
                        LoadLayout();   //reload with disabled token
                    }
                    return;
                }
                // The layout is stored before it is parsed, so the offline path reads the last
                // server answer even if LoadMenu rejects it.
                Common.Write("layout.txt", result);   //speichern
                if (menu.LoadMenu(result))
                {
                    // With start=false only the menu and badges are refreshed, and the shown page
                    // stays as it is.
                    if (start)
                    {
                        new TelroRelCmd().SetStatusColor(AppColors.TitleBack);
                        ShowStart(push);
                    }
                    RefreshBadges();
                    // The update check runs only when the server sets a non-empty "checkversion"
                    // property, and it compares against "currentversion".
                    if (Common.GetProperty("checkversion") != "")
                    {
                        CheckUpdate(Common.GetProperty("currentversion"), false);
                    }
            }
            }, result =>
            {
                //Fehler, im Offlinemodus die Layout.txt laden
                string layout = Common.Read("layout.txt");
                // When a stored layout exists but fails to load, no page is set here.
                if (!string.IsNullOrEmpty(layout))
                {
                    if (menu.LoadMenu(layout))
                    {
                        if (start) ShowStart(push);
                        RefreshBadges();
                        return;
                    }
                }
                else
                {
                    //Konnte man gar keine Verbindung zum System herstellen..
                    ContentPage newPage = new ContentPage();
                    var dock = new VerticalStackLayout();
                    dock.Children.Add(new Microsoft.Maui.Controls.Image() { Source = "logo.png", Margin = new Thickness(30) });
                    dock.Children.Add(new Label() { Text = result, Margin = new Thickness(30) });
                    newPage.Content = dock;
                    App.app.SetMainPage(newPage);
                }
            }, false);
        }

        #region GeoPosition
        // Geoposition aktualisieren (für Distanzanzeige)
        private async void UpdateGeoPos()
        {
            try
            {
                //Prüfung Berechtigung
                var status = await CheckAndRequestLocationPermission();
                if (status != PermissionStatus.Granted) return ;
                Common.GetGeoPos((result) =>
                {
                    // Only a changed position is sent to the server, and only when a token exists;
                    // the shown page is also told about it.
                    if (Common.geopos == null || Common.geopos != result)
                    {
                        Common.geopos = result;
                        if (!string.IsNullOrEmpty(App.token))
                        {
                            Common.CallWebservice("geopos&pos=" + Common.geopos, (Common.WebserviceDelegate)null, null);
                        }
                        if (App.layoutPage != null) App.layoutPage.UpdateGeoPos();
                    }
                });
            }
            catch(Exception)
            {
                // Errors from permission or location requests are caught here and go no further.
            }
        }

        public async Task<PermissionStatus> CheckAndRequestLocationPermission()
        {
            PermissionStatus status = await Permissions.CheckStatusAsync<Permissions.LocationWhenInUse>();
            if (status == PermissionStatus.Granted)
            {
                return status;
            }
            // On iOS a denied permission is returned as it is, since the app cannot ask again.
            if (status == PermissionStatus.Denied && DeviceInfo.Platform == DevicePlatform.iOS)
            {
                // Prompt the user to turn on in settings
                // On iOS once a permission has been denied it may not be requested again from the application
                return status;
            }
            status = await Permissions.RequestAsync<Permissions.LocationWhenInUse>();
            return status;
        }
        #endregion


        /// <summary>Schließt ggf. ein geöffnetes Menü (auf Smartphones, wo das Menüpopup angezeigt wird)</summary>
        public void CloseMenu()
        {
            try
            {
                if(App.app.MainPage is FlyoutPage) (App.app.MainPage as FlyoutPage).IsPresented = false;
            }
            catch(Exception) { }
        }
        #region CustomerFeedback
        /// <summary>Gibt den Wert des Badge für Key zurück</summary>
        /// <param name="key">Key in die Badge-Liste</param>
        /// <returns>NULL falls Key nicht existiert, leer falls der Wert 0 war, sonst Wert in der Badge-Liste</returns>
        public string GetBadge(string key)
        {
            if (badges == null) return null;
            if (!badges.ContainsKey(key)) return null;
            // "0" is turned into an empty string so that no zero badge is shown; GetBadgeInt then
            // converts that empty value.
            if (badges[key] == "0") return ""; //0 als Anzeige ist unschön -wird ausgelassen
            return badges[key];
        }
        /// <summary>Gibt den Wert des Badge für Key als int zurück</summary>
        /// <param name="key">Key in die Badge-Liste</param>
        /// <returns>Wert des Badge als Zahl</returns>
        public int GetBadgeInt(string key)
        {
            return Common.ToInt(GetBadge(key));
        }

        /// <summary>Schickt eine Anfrage an den Server, ob Anwendungsdaten aktualisiert werden soll</summary>
        /// <param name="refreshListView">True wenn die ListItem-Datensätze ebenfalls direkt angestoßen werden soll</param>
        static bool executingrefresh = false; //Rekursiver Aufruf verhindern
        public void RefreshBadges(bool refreshListView = true, bool deltasync = true )
        {
            // The flag is only set inside the callback, and the dispatched UI work runs after the
            // finally block has reset it.
            if (executingrefresh) return;
            Common.CallWebservice("refreshbadges", result =>
            {
                executingrefresh = true;
                try
                { 
                    /// Angezeigte Werte in allen Badges eintragen aus Antwort
                    badges = ReadJson.Dictionary(result);
                    string bx = GetBadge("badge");
                    if (bx != null) Common.SetBadge(bx);


                    Application.Current.Dispatcher.Dispatch(() =>
                    {
                        if (tablist != null)
                        {
                            foreach (var tab in tablist)
                            {
                                foreach (TabbedData data in tab.Value)
                                {
                                    string name = data.name;
                                    // Every tab whose name contains "message" shows the "messages"
                                    // count, and the start badge in the menu follows that count.
                                    if (name.Contains("message"))
                                    {
                                        new TelroRelCmd().SetTabBadge(data.index, GetBadgeInt("messages"));
                                        menu.SetStartBadge(GetBadge("messages")); // Update des Menü-Popups
                                    }
                                    else if (badges.ContainsKey(name + data.accountid.ToString()))
                                    {
                                        new TelroRelCmd().SetTabBadge(data.index, GetBadgeInt(name + data.layout.AccountID.ToString()));
                                    }
                                    else if (badges.ContainsKey(name))
                                    {
                                        new TelroRelCmd().SetTabBadge(data.index, GetBadgeInt(name));
                                    }
                                }
                            }
                        }
                        if (refreshListView && App.layoutPage != null)
                        {
                            App.layoutPage.RefreshListViewOrChat(deltasync);
                        }
                        menu.RefreshMenuBadges(this);
                        if (App.layoutPage != null) App.layoutPage.RefreshButtonsMenu();
                    });
                }
                catch (Exception ex)
                {

                }
                finally { executingrefresh = false; }
            });
        }
        #endregion
    }
}
