using System;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;

namespace TelroRel
{
    /// <summary>
    /// Cells for the rows of the flyout menu and of the iOS popup menu. An action "-" is a thin
    /// separator line, "#" shows the caption as a section heading; every other row shows icon,
    /// caption and badge on the background held in selectedcolor.
    /// </summary>
    public class MenuTemplateSelector : DataTemplateSelector
    {
        DataTemplate menu, line, section;

        public MenuTemplateSelector()
        {
            menu = MenuDataTemplate();
            line = LineDataTemplate();
            section = SectionDataTemplate();
        }

        protected override DataTemplate OnSelectTemplate(object item, BindableObject container)
        {
            // Items of any other type get no template.
            MenuItem mi = item as MenuItem;
            if (mi == null)
                return null;
            if (mi.action == "-")
                return line;
            if (mi.action == "#")
                return section;
            return menu;
        }

        DataTemplate MenuDataTemplate()
        {
            return new DataTemplate(() =>
            {
                Grid grid = new Grid { Padding = new Thickness(10, 0, 10, 0) };
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = 40 });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = 40 });

                // The icon may be a file, a URL or an "iconfont:" glyph, which takes the menu
                // text colour.
                Image icon = new Image { WidthRequest = 25, HeightRequest = 25, Aspect = Aspect.AspectFit, VerticalOptions = LayoutOptions.Center };
                icon.SetBinding(Image.SourceProperty, new Binding("icon", converter: new MenuValueConverter(), converterParameter: "icon"));

                Label caption = new Label { TextColor = AppColors.MenuText, VerticalTextAlignment = TextAlignment.Center, Margin = new Thickness(5, 12, 0, 12) };
                caption.SetBinding(Label.TextProperty, "caption");
                Common.SetFont(caption);

                // A badge "0" is treated like no badge, so the Badge hides itself.
                Badge badge = new Badge(20, 10, AppColors.BadgeColor);
                badge.SetBinding(Badge.TextProperty, new Binding("badge", converter: new MenuValueConverter(), converterParameter: "badge"));

                grid.Add(icon, 0, 0);
                grid.Add(caption, 1, 0);
                grid.Add(badge, 2, 0);
                // The tapped row is highlighted through selectedcolor, which MenuPage sets.
                grid.SetBinding(VisualElement.BackgroundColorProperty, "selectedcolor");
                return new ViewCell { View = grid };
            });
        }

        DataTemplate LineDataTemplate()
        {
            return new DataTemplate(() =>
            {
                BoxView box = new BoxView { HeightRequest = 1, Color = AppColors.MenuText, Margin = new Thickness(10, 6, 10, 6) };
                return new ViewCell { View = box };
            });
        }

        DataTemplate SectionDataTemplate()
        {
            return new DataTemplate(() =>
            {
                Label label = new Label { TextColor = AppColors.MenuText, FontSize = 12, Margin = new Thickness(10, 14, 10, 4) };
                if (Config.Font == "")
                    label.FontAttributes = FontAttributes.Bold;
                label.SetBinding(Label.TextProperty, "caption");
                Common.SetFont(label);
                return new ViewCell { View = label };
            });
        }

        /// <summary>
        /// "icon": the image source of the icon text; "badge": the badge text, empty for "0".
        /// </summary>
        class MenuValueConverter : IValueConverter
        {
            public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
            {
                string text = value as string;
                if ((string)parameter == "badge")
                    return text == "0" ? "" : text;
                return string.IsNullOrEmpty(text) ? null : Common.GetImageSource(text, AppColors.MenuText);
            }

            public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
            {
                throw new NotSupportedException();
            }
        }
    }
}
