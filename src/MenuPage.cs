namespace TelroRel;

public class MenuPage : ContentPage
{
    public List<MenuItem> menu;
    ListView listView;
    private MenuItem selected;

    public MenuPage()
    {
        try
        {
            Title = "Menü";
            BackgroundColor = AppColors.MenuBack;
            if (Common.iOS)
                IconImageSource = "hamburger.png";

            listView = new ListView
            {
                SeparatorVisibility = SeparatorVisibility.None,
                Margin = new Thickness(0),
                HasUnevenRows = true,
            };

            listView.ItemTemplate = new MenuTemplateSelector();

            listView.ItemSelected += (sender, e) =>
            {
                // Clearing SelectedItem below fires this again with null; the highlight stays.
                if (e.SelectedItem == null)
                    return;
                if (selected != null)
                    selected.selectedcolor = AppColors.MenuBack;
                selected = e.SelectedItem as MenuItem;
                if (selected != null)
                {
                    if (selected.action != "-" && selected.action != "#")
                    {
                        selected.selectedcolor = AppColors.MenuTextSelected;
                        App.mainLayout.ExecuteCommand(selected.caption, selected.action);
                    }
                    else
                        selected.selectedcolor = AppColors.MenuBack;
                    listView.SelectedItem = null;
                }
            };

            Content = listView;
        }
        catch (Exception e)
        {
            Common.AlertFehler("1", e);
        }
    }

    public bool LoadMenu(string json)
    {
        try
        {
            App.layout = ReadJson.Layout(json);
            AppColors.Reset();
            if (App.layout.colors != null)
            {
                foreach (KeyValItem keyval in App.layout.colors)
                    AppColors.Add(keyval.key.ToLower(), Color.FromArgb(keyval.val));
            }
            Preferences.Set("ColorBarBack", AppColors.TitleBack.ToHex());
            if (App.layout.config != null)
            {
                foreach (KeyValItem keyval in App.layout.config)
                   Common.SetProperty(keyval.key, keyval.val);
            }
            Common.Write("auth.txt", Common.GetProperty("auth"));

            App.app.InitPage(Common.GetProperty("flyout") == "");

            menu = new List<MenuItem>();
            foreach (MenuItem item in App.layout.menu)
                if (MenuSichtbar(item.sichtbar))
                {
                    item.selectedcolor = AppColors.MenuBack;
                    menu.Add(item);
                }

#if IOS
			RefreshMenuBadges(App.mainLayout);
#endif
            RefreshMenu();
            listView.SelectedItem = null;
            listView.BackgroundColor = AppColors.MenuBack;
            selected = null;
            return true;
        }
        catch (Exception e)
        {
            Common.AlertFehler("2", e);
            return false;
        }
    }

    public static bool MenuSichtbar(string sichtbar)
    {
        if (string.IsNullOrEmpty(sichtbar))
            return true;
        if (App.token == "")
            return sichtbar == "extern";
        return sichtbar == "intern";
    }

    public void RefreshMenuBadges(MainLayout mainpage)
    {
        foreach (MenuItem item in menu)
        {
            string badge = mainpage.GetBadge(item.action);
            if (badge != null)
                item.badge = badge;
        }
        RefreshMenu();
    }

    public void SetStartBadge(string badge)
    {
        foreach (MenuItem item in menu)
        {
            if (item.action == "start")
                item.badge = badge;
        }
        RefreshMenu();
    }

    private void RefreshMenu()
    {
        listView.ItemsSource = null;
        listView.ItemsSource = menu;
    }

}
