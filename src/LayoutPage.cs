/*
 * Builds and rebuilds the content of a MAUI page from a PageItem description. The constructor
 * stores the page context and fills the toolbar. Page_Appearing decides whether InitPage runs.
 * InitPage either shows a spinner and calls the page's webservice, optionally after fetching a
 * geoposition, or goes straight to InitLayout. The webservice result fills Auswahl and then also
 * goes to InitLayout. InitLayout picks a container from the prefix of item.type, and
 * BuildHeaderImage and BuildControls then add views to the shared currentLayout, while gridViews,
 * postFields and the media caches are reset on each build.
 */
using CommunityToolkit.Maui.Behaviors;
using CommunityToolkit.Maui.Views;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Layouts;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Color = Microsoft.Maui.Graphics.Color;
using static TelroRel.Common;

#pragma warning disable 0414

namespace TelroRel
{
    public partial class LayoutPage
    {
        /// <summary>
        /// The page whose Content, Title and toolbar items this class replaces on every build.
        /// </summary>
        public Page Page;
        /// <summary>
        /// Cleared, not replaced, by InitPage and by a pull-to-refresh rebuild, so other holders of
        /// this list see it emptied.
        /// </summary>
        List<Microsoft.Maui.Controls.ListView> listviews;
        private ControlItem ControlListViewOrChat;
        private Microsoft.Maui.Controls.Label listviewLabel;
        /// <summary>
        /// Replaced with an empty dictionary at the start of every InitLayout and every refreshview
        /// rebuild.
        /// </summary>
        public Dictionary<string, object> postFields;
        MainLayout main;
        LayoutPage parent;
        public PageItem pageitem;
        /// <summary>
        /// Selected item passed in by the constructor. InitWebservice creates it when it is null
        /// and overwrites only the keys present in the response. A webservice of "-" sets it to
        /// null.
        /// </summary>
        ListItem Auswahl;
        /// <summary>
        /// Cleared together with videos and gridViews at the start of every InitLayout.
        /// </summary>
        Dictionary<string, Image> fotoimages = new Dictionary<string, Image>();
        Dictionary<string, MediaElement> videos = new Dictionary<string, MediaElement>();
        public long AccountID;
        /// <summary>
        /// DateTime ticks of the last InitPage. The value 0 means the page was never built, which
        /// forces a build on the first Appearing.
        /// </summary>
        long lasttick = 0;
        private CarouselView multiauswahlCarousel;
        private IndicatorView multiauswahlIndicator;
        private List<MultiAuswahl> multiauswahlItems;
        private Microsoft.Maui.Controls.Label lblFile;
        Microsoft.Maui.Controls.ActivityIndicator waiting;
        Microsoft.Maui.Controls.AbsoluteLayout absolute;
        CollectionView chat;
        View chatBtn;
        Label chatBtnLabel;
        List<ListItem> chatDaten;
        List<ChatItem> chatItems;
        int chatPos;
        int chatChunkSize;
        int chatInsert;
        bool timerStarted = false;
        Dictionary<Button, string> buttonsubs = new Dictionary<Button, string>();
        public List<CallStack> callStack = new List<CallStack>();
        string name = "";
        TableView tableView;
        TableSection tableSection;
        FlexLayout buttonsFlexLine = null;
        /// <summary>
        /// Raised by one on every InitPage.
        /// </summary>
        int usagecount = 0;
        bool isInButton = false;
        Label fieldSearchLabel;
        // Current Layout or Grid for <view>
        Microsoft.Maui.Controls.Layout currentLayout;
        /// <summary>
        /// Its count right after BuildHeaderImage tells InitLayout whether the header went into a
        /// separate grid above a scroll view.
        /// </summary>
        Dictionary<View, bool> gridViews = new Dictionary<View, bool>();
        Dictionary<string, Badge> buttonsmenu = new Dictionary<string, Badge>();

        /// <summary>
        /// With activateAppearing false, no Appearing handler is attached, so the page is built
        /// only when the caller calls InitPage through RefreshPage.
        /// </summary>
        public LayoutPage(Page page, PageItem item, MainLayout mainPage, LayoutPage parentPage, ListItem auswahl = null, long accountid = 0L,
            bool activateAppearing = true)
        {
            Page = page;
            pageitem = item;
            name = pageitem.name;
            Auswahl = auswahl;
            main = mainPage;
            parent = parentPage;
            AccountID = accountid;
            // Keeps lasttick at 0 so that the first Page_Appearing always builds the layout.
            lasttick = 0;
            page.BackgroundColor = AppColors.Back;
            // The status bar colour is set through the toolkit behavior only on iOS.
            if (iOS)
            {
                page.Behaviors.Add(
                    new StatusBarBehavior
                    {
                        StatusBarColor = AppColors.BarBack
                    }
                );
            }
            // Clears existing items first, so the toolbar ends up holding only item.menu entries
            // as primary items and item.context entries in the secondary overflow.
            Page.ToolbarItems.Clear();
            AddToolbarItems(item.menu, ToolbarItemOrder.Primary);
            AddToolbarItems(item.context, ToolbarItemOrder.Secondary);
            if (activateAppearing)
            {
                page.Appearing += Page_Appearing;
            }
        }

        /// <summary>
        /// Runs on every appearance and registers this instance and its account as the app's
        /// current page before any rebuild happens.
        /// </summary>
        public void Page_Appearing(object sender, EventArgs e)
        {
            App.layoutPage = this;
            App.lastaccountid = AccountID;
            // Uses name, the page name stored by the constructor, while the rebuild check below
            // uses pageitem.name, which RefreshPage can change.
            if (name.Contains("refresh"))
            {
                main.RefreshBadges(true, true);
            }
            // Rebuilds on the first appearance, or on "refresh" pages when more than 20,000,000
            // ticks (2 seconds) have passed since the last build. For example, a return after 1.5
            // s refreshes the badges but keeps the current content.
            if (lasttick == 0 || (pageitem.name.Contains("refresh") && (DateTime.Now.Ticks - lasttick) > 20000000))
            {
                InitPage();
            }
        }


        /// <summary>
        /// Does nothing when the named page is already shown. Otherwise it loads that page
        /// definition from Common and rebuilds the whole content.
        /// </summary>
        public void RefreshPage(Page p, string name)
        {
            if (pageitem != null && pageitem.name == name)
            {
                return;
            }
            pageitem = Common.GetPage(name);
            InitPage();
        }

        /// <summary>
        /// Stamps lasttick first, so the two-second throttle in Page_Appearing counts from the
        /// start of the build rather than from the end of an asynchronous webservice call.
        /// </summary>
        void InitPage()
        {
            lasttick = DateTime.Now.Ticks;
            waiting = null;
            if (listviews != null)
            {
                listviews.Clear();
            }
            timerStarted = false;
            usagecount = usagecount + 1;
            buttonsFlexLine = null;
            // A page config entry "cancelpush" has its placeholders resolved by Replace, and the
            // resulting notifications are cancelled before the page is built.
            string cancelpush = pageitem.GetConfig("cancelpush", "");
            if (!string.IsNullOrEmpty(cancelpush))
            {
                TelroRelCmd cmd = new();
                cmd.CancelNotifications(Replace(cancelpush));
            }
            try
            {
                // A webservice of "-" means no call is made and the previous selection is dropped,
                // so the layout is built without Auswahl data.
                if (pageitem.webservice == "-")
                {
                    Auswahl = null;
                    InitLayout(pageitem);
                }
                else if (!string.IsNullOrEmpty(pageitem.webservice))
                {
                    // The spinner becomes the page content while the call runs. InitLayout later
                    // replaces it when it sets Content.
                    var stackLayout1 = new VerticalStackLayout();
                    stackLayout1.Margin = new Thickness(10);
                    waiting = new ActivityIndicator();
                    ShowWaiting(true);
                    waiting.Color = AppColors.Waiting;
                    stackLayout1.Add(waiting);
                    (Page as ContentPage).Content = stackLayout1;
                    // When a geoposition is needed and none is known yet, the webservice is
                    // started only in the callback, after Common.geopos has been stored.
                    if (!HasGeoPos && pageitem.webservice.Contains("geopos"))
                    {
                        Common.GetGeoPos((result) => { Common.geopos = result; InitWebservice(); });
                    }
                    else
                    {
                        InitWebservice();
                    }
                }
                else if (pageitem.name == "config")
                {
                    // The config page is filled from the main configuration data instead of from a
                    // webservice.
                    InitLayout(pageitem, main.configuration.data);
                }
                else
                {
                    InitLayout(pageitem);
                }
            }
            catch (Exception ex)
            {
                Common.AlertFehler("3", ex);
            }

        }

        void InitWebservice()
        {
            // The URL goes through Replace before the call. The success callback gets the raw
            // response, and the error callback gets a message text.
            Common.CallWebservice(Replace(pageitem.webservice), (result) =>
            {
                Dictionary<string, string> fields;
                // A response that is not valid JSON shows an alert with the exception message as
                // title and the raw response as text. Building then continues with empty fields,
                // so the page is still shown.
                try
                {
                    fields = ReadJson.Dictionary(result);
                }
                catch (Exception ex)
                {
                    fields = new Dictionary<string, string>();
                    Page.DisplayAlert(ex.Message, result, "OK");
                }
                // Only keys present in the response are copied. If a reused Auswahl has an old
                // caption and the response has no "caption", the old caption stays.
                if (Auswahl == null)
                {
                    Auswahl = new ListItem();
                }
                if (fields.ContainsKey("id"))
                {
                    Auswahl.id = fields["id"];
                }
                if (fields.ContainsKey("caption"))
                {
                    Auswahl.caption = fields["caption"];
                    // The caption from the response also becomes the page title.
                    Page.Title = fields["caption"];
                }
                if (fields.ContainsKey("details"))
                {
                    Auswahl.details = fields["details"];
                }
                if (fields.ContainsKey("action"))
                {
                    Auswahl.action = fields["action"];
                }
                if (fields.ContainsKey("icon"))
                {
                    Auswahl.icon = fields["icon"];
                }
                if (fields.ContainsKey("html"))
                {
                    Auswahl.html = fields["html"];
                }
                if (fields.ContainsKey("extra1"))
                {
                    Auswahl.extra1 = fields["extra1"];
                }
                if (fields.ContainsKey("extra2"))
                {
                    Auswahl.extra2 = fields["extra2"];
                }
                if (fields.ContainsKey("extra3"))
                {
                    Auswahl.extra3 = fields["extra3"];
                }
                if (fields.ContainsKey("extra4"))
                {
                    Auswahl.extra4 = fields["extra4"];
                }
                if (fields.ContainsKey("extra5"))
                {
                    Auswahl.extra5 = fields["extra5"];
                }
                if (fields.ContainsKey("extra6"))
                {
                    Auswahl.extra6 = fields["extra6"];
                }
                if (fields.ContainsKey("extra7"))
                {
                    Auswahl.extra7 = fields["extra7"];
                }
                if (fields.ContainsKey("extra8"))
                {
                    Auswahl.extra8 = fields["extra8"];
                }
                if (fields.ContainsKey("extra9"))
                {
                    Auswahl.extra9 = fields["extra9"];
                }
                if (fields.ContainsKey("extra10"))
                {
                    Auswahl.extra10 = fields["extra10"];
                }
                if (fields.ContainsKey("extra11"))
                {
                    Auswahl.extra11 = fields["extra11"];
                }
                if (fields.ContainsKey("extra12"))
                {
                    Auswahl.extra12 = fields["extra12"];
                }
                if (fields.ContainsKey("status"))
                {
                    Auswahl.status = fields["status"];
                }
                if (fields.ContainsKey("badge"))
                {
                    Auswahl.badge = fields["badge"];
                }
                // The full dictionary is passed on, so keys beyond those copied onto Auswahl stay
                // available to the controls.
                InitLayout(pageitem, fields);

            }, (result) =>
            {
                Page.DisplayAlert("Fehler", result, "OK");
                // This local pageitem hides the field, so after the error page is shown the field
                // still describes the page that failed.
                PageItem pageitem = Common.GetPage("error");
                InitLayout(pageitem);
            }, true, false);

        }

        /// <summary>
        /// Chooses the container by testing item.type in a fixed order: exact "page", then the
        /// prefixes "scrollview", "absolute", "refreshview" and "refreshreload". Any other value,
        /// including null, gets a plain Grid.
        /// </summary>
        void InitLayout(PageItem item, Dictionary<string, string> fields = null)
        {
            fotoimages.Clear();
            videos.Clear();
            gridViews.Clear();
            try
            {
                bool contentview = false;
                // Each build starts with no posted values.
                postFields = new Dictionary<string, object>();
                if (item.type == "page")
                {
                    // For "page" no container is prepared here and Content is not set by this
                    // method.
                    currentLayout = null;
                    BuildControls(item.controls, fields);
                }
                else if (item.type != null && item.type.StartsWith("scrollview"))
                {
                    var ScrollView = new ScrollView();
                    ScrollView.Margin = item.GetConfigThickness("marginview", "0");
                    currentLayout = new Grid();
                    BuildHeaderImage(item);
                    // If BuildHeaderImage queued no grid views, the header and controls share one
                    // grid inside the scroll view.
                    int gridcount = gridViews.Count;
                    if (gridcount == 0)
                    {
                        BuildControls(item.controls, fields);
                        ScrollView.Content = currentLayout;
                        (Page as ContentPage).Content = ScrollView;
                    } else
                    {
                        // Otherwise the header grid is finished, the controls go into a new grid,
                        // and the scroll view is placed at column 0, row gridcount of the header
                        // grid. For example, a gridcount of 2 puts the scroll view in row 2, so
                        // the header stays fixed while the body scrolls.
                        GenerateGrid();
                        var headerGrid = currentLayout;
                        currentLayout = new Grid();
                        // A new dictionary, so the body layout starts counting grid views from
                        // zero.
                        gridViews = new Dictionary<View, bool>();
                        BuildControls(item.controls, fields);
                        ScrollView.Content = currentLayout;
                        (headerGrid as Grid).Add(ScrollView, 0, gridcount);
                        (Page as ContentPage).Content = headerGrid;
                    }
                }
                else if (item.type != null && item.type.StartsWith("absolute"))
                {
                    // Absolute pages get no header image and their own container. A type that also
                    // contains "noheader" hides the navigation bar.
                    absolute = new Microsoft.Maui.Controls.AbsoluteLayout();
                    absolute.Margin = item.GetConfigThickness("margin");
                    BuildControlsAbsolute(item.controls, fields);
                    (Page as ContentPage).Content = absolute;
                    if (item.type.Contains("noheader"))
                    {
                        NavigationPage.SetHasNavigationBar(Page, false);
                    }
                }
                else if ((item.type != null && item.type.StartsWith("refreshview")) || contentview)
                {
                    currentLayout = new Grid();
                    BuildHeaderImage(item);
                    BuildControls(item.controls, fields);
                    var refreshview = new RefreshView();
                    refreshview.Margin = item.GetConfigThickness("marginrefresh");
                    refreshview.RefreshColor = AppColors.Waiting;
                    // Pulling rebuilds every control into a fresh Grid from the same captured
                    // fields, without a new webservice call. postFields, gridViews and listviews
                    // are reset first so that entries from the old content do not stay.
                    refreshview.Command = new Command(() =>
                    {
                        postFields = new Dictionary<string, object>();
                        refreshview.IsRefreshing = true;
                        currentLayout = new Grid();
                        gridViews.Clear();
                        listviews?.Clear();
                        BuildHeaderImage(item);
                        BuildControls(item.controls, fields);
                        refreshview.Content = currentLayout;
                        refreshview.IsRefreshing = false;
                    });
                    refreshview.Content = currentLayout;
                    (Page as ContentPage).Content = refreshview;
                }
                else if (item.type != null && item.type.StartsWith("refreshreload"))
                {
                    var refreshview = new RefreshView();
                    refreshview.Margin = item.GetConfigThickness("marginrefresh");
                    refreshview.RefreshColor = AppColors.Waiting;
                    // Pulling here does not rebuild this page. It resets the call stack and lets
                    // main reload the whole layout. IsRefreshing is cleared as soon as these calls
                    // return.
                    refreshview.Command = new Command(() =>
                    {
                        refreshview.IsRefreshing = true;
                        ResetCallstack();
                        main.LoadLayout(null, true);
                        refreshview.IsRefreshing = false;
                    });
                    // A non-empty "scroll" config gives the same header and scroll-view split as
                    // the scrollview type, wrapped in the refresh view.
                    if (item.GetConfig("scroll", "") != "")
                    {
                        var ScrollView = new ScrollView();
                        ScrollView.Margin = item.GetConfigThickness("marginview", "0");
                        currentLayout = new Grid();
                        BuildHeaderImage(item);
                        int gridcount = gridViews.Count;
                        if (gridcount == 0)
                        {
                            BuildControls(item.controls, fields);
                            ScrollView.Content = currentLayout;
                            refreshview.Content = ScrollView;
                        }
                        else
                        {
                            GenerateGrid();
                            var headerGrid = currentLayout;
                            currentLayout = new Grid();
                            gridViews = new Dictionary<View, bool>();
                            BuildControls(item.controls, fields);
                            ScrollView.Content = currentLayout;
                            (headerGrid as Grid).Add(ScrollView, 0, gridcount);
                            refreshview.Content = headerGrid;
                        }
                    } else
                    {
                        currentLayout = new Grid();
                        BuildHeaderImage(item);
                        BuildControls(item.controls, fields);
                        refreshview.Content = currentLayout;
                    }
                    (Page as ContentPage).Content = refreshview;
                }
                else
                {
                    // Default: the header and controls go straight into one Grid that becomes the
                    // page content.
                    currentLayout = new Grid();
                    BuildHeaderImage(item);
                    BuildControls(item.controls, fields);
                    (Page as ContentPage).Content = currentLayout;
                }
            }
            catch (Exception ex)
            {
                Common.AlertFehler("4", ex);
            }
        }

        /// <summary>
        /// Takes header images from the global "headerimage" property. Only when that property is
        /// empty does it use the page's headerimage controls. For example, an empty property and
        /// two headerimage controls add two images in control order.
        /// </summary>
        void BuildHeaderImage(PageItem item)
        {
            string headerimage = Common.GetProperty("headerimage");
            string headersection = Common.GetProperty("headersection");
            bool hasheaderimage = (headerimage != "");
            bool hasheadersection = (headersection != "");
            if (!hasheaderimage)
            {
                foreach (ControlItem control in item.controls)
                {
                    if (control.type == "headerimage")
                    {
                        hasheaderimage = true;
                    }
                }
            }
            // Returns early with no header images and no header section, so currentLayout is left
            // untouched.
            if (!hasheaderimage && !hasheadersection)
            {
                return;
            }
            List<string> images = new List<string>();
            if (headerimage != "")
            {
                images.Add(headerimage);
            } else
            {
                foreach (ControlItem control in item.controls)
                {
                    if (control.type == "headerimage")
                    {
                        images.Add(control.value);
                    }
                }
            }
            foreach (string imagesource in images)
            {
                Image headerimg = new Image()
                {
                    Source = Replace(imagesource)
                };
                // Each image is added with zero margin through AddLayout.
                headerimg.Margin = new Thickness(0, 0, 0, 0);
                AddLayout(headerimg, false, false);
            }
            // The section with the page caption is added after the images, and only when the
            // "headersection" property is set and the page has a caption.
            if (hasheadersection && !string.IsNullOrEmpty(item.caption))
            {
                AddLayout(Controls.GetSection(new ControlItem() { caption = Replace(item.caption) }, true), false, false);
            }
        }



    }
}
