/*
 * Holds per-key color overrides in one shared static dictionary and exposes a fixed set of named
 * colors that read from it. Each property looks up its own lowercase key and, when no override is
 * present, returns the AppColorsStd member of the same name, so an empty dictionary yields the
 * standard scheme throughout. Overrides are filled through Add, and Reset drops them all at once.
 * The properties are evaluated on every read, so a control sees an override only if it reads the
 * color after Add has run; colors already assigned to a control stay as they were.
 */
using System.Collections.Generic;

namespace TelroRel
{
    public class AppColors
    {
        /// <summary>
        /// Keys are matched with the dictionary's default case-sensitive comparer, so an override
        /// stored as "Text" is never seen by the Text property, which asks for "text". The field is
        /// public, so it can also be replaced or edited directly, bypassing Add.
        /// </summary>
        public static Dictionary<string, Microsoft.Maui.Graphics.Color> individuell = new Dictionary<string, Microsoft.Maui.Graphics.Color>();

        /// <summary>
        /// Assigns a fresh empty dictionary instead of clearing the current one, so any code still
        /// holding the old instance keeps its entries.
        /// </summary>
        public static void Reset() { 
            individuell = new Dictionary<string, Microsoft.Maui.Graphics.Color>();
        }

        /// <summary>
        /// The first color added for a key wins: a later Add with the same key is ignored rather
        /// than overwriting or throwing. To change an override, call Reset and add again. Example:
        /// Add("back", red) followed by Add("back", blue) leaves Back returning red.
        /// </summary>
        public static void Add(string key, Microsoft.Maui.Graphics.Color color)
        {
            if ( !individuell.ContainsKey(key) )
                individuell.Add(key, color);
        }

        /// <summary>
        /// Every property follows the same pattern: ContainsKey, then the indexer, else the
        /// AppColorsStd member of the same name. A new color needs its own lowercase key used
        /// consistently here and by whoever calls Add.
        /// </summary>
        public static Microsoft.Maui.Graphics.Color Text { get => individuell.ContainsKey("text") ? individuell["text"] : AppColorsStd.Text; }
        public static Microsoft.Maui.Graphics.Color Back { get => individuell.ContainsKey("back") ? individuell["back"] : AppColorsStd.Back; }
        public static Microsoft.Maui.Graphics.Color TitleBack { get => individuell.ContainsKey("titleback") ? individuell["titleback"]: AppColorsStd.TitleBack; }
        public static Microsoft.Maui.Graphics.Color TitleText { get => individuell.ContainsKey("titletext") ? individuell["titletext"] : AppColorsStd.TitleText; }
        public static Microsoft.Maui.Graphics.Color BarBack { get => individuell.ContainsKey("barback") ? individuell["barback"] : AppColorsStd.BarBack; }
        public static Microsoft.Maui.Graphics.Color BarText { get => individuell.ContainsKey("bartext") ? individuell["bartext"] : AppColorsStd.BarText; }
        public static Microsoft.Maui.Graphics.Color BarTextSelected { get => individuell.ContainsKey("bartextselected") ? individuell["bartextselected"] : AppColorsStd.BarTextSelected; }
        public static Microsoft.Maui.Graphics.Color MenuBack { get => individuell.ContainsKey("menuback") ? individuell["menuback"] : AppColorsStd.MenuBack; }
        public static Microsoft.Maui.Graphics.Color MenuText { get => individuell.ContainsKey("menutext") ? individuell["menutext"] : AppColorsStd.MenuText; }
        public static Microsoft.Maui.Graphics.Color MenuTextSelected { get => individuell.ContainsKey("menutextselected") ? individuell["menutextselected"] : AppColorsStd.MenuTextSelected; }
        public static Microsoft.Maui.Graphics.Color ButtonBack { get => individuell.ContainsKey("buttonback") ? individuell["buttonback"] : AppColorsStd.ButtonBack; }
        public static Microsoft.Maui.Graphics.Color ButtonText { get => individuell.ContainsKey("buttontext") ? individuell["buttontext"] : AppColorsStd.ButtonText; }
        public static Microsoft.Maui.Graphics.Color EntryText { get => individuell.ContainsKey("entrytext") ? individuell["entrytext"] : AppColorsStd.EntryText; }
        public static Microsoft.Maui.Graphics.Color EntryBack { get => individuell.ContainsKey("entryback") ? individuell["entryback"] : AppColorsStd.EntryBack; }
        public static Microsoft.Maui.Graphics.Color LabelText { get => individuell.ContainsKey("labeltext") ? individuell["labeltext"] : AppColorsStd.LabelText; }

        /// <summary>
        /// BadgeTextColor is read once, when a Badge is constructed.
        /// </summary>
        public static Microsoft.Maui.Graphics.Color BadgeColor { get => individuell.ContainsKey("badgecolor") ? individuell["badgecolor"] : AppColorsStd.BadgeColor; }
        public static Microsoft.Maui.Graphics.Color BadgeTextColor { get => individuell.ContainsKey("badgetextcolor") ? individuell["badgetextcolor"] : AppColorsStd.BadgeTextColor; }
        public static Microsoft.Maui.Graphics.Color BadgeTabColor { get => individuell.ContainsKey("badgetabcolor") ? individuell["badgetabcolor"] : AppColorsStd.BadgeTabColor; }

        public static Microsoft.Maui.Graphics.Color ListViewSelected { get => individuell.ContainsKey("listviewselected") ? individuell["listviewselected"] : AppColorsStd.ListViewSelected; }
        public static Microsoft.Maui.Graphics.Color ListViewSeparatorColor { get => individuell.ContainsKey("listviewseparatorcolor") ? individuell["listviewseparatorcolor"] : AppColorsStd.ListViewSeparatorColor; }

        public static Microsoft.Maui.Graphics.Color ChatDate { get => individuell.ContainsKey("chatdate") ? individuell["chatdate"] : AppColorsStd.ChatDate; }
        public static Microsoft.Maui.Graphics.Color ChatNewMark { get => individuell.ContainsKey("chatnewmark") ? individuell["chatnewmark"] : AppColorsStd.ChatNewMark; }
        public static Microsoft.Maui.Graphics.Color ChatMe { get => individuell.ContainsKey("chatme") ? individuell["chatme"] : AppColorsStd.ChatMe; }
        public static Microsoft.Maui.Graphics.Color ChatOther { get => individuell.ContainsKey("chatother") ? individuell["chatother"] : AppColorsStd.ChatOther; }
        public static Microsoft.Maui.Graphics.Color ChatText { get => individuell.ContainsKey("chattext") ? individuell["chattext"] : AppColorsStd.ChatText; }
        public static Microsoft.Maui.Graphics.Color ChatLink { get => individuell.ContainsKey("chatlink") ? individuell["chatlink"] : AppColorsStd.ChatLink; }
        public static Microsoft.Maui.Graphics.Color Waiting { get => individuell.ContainsKey("waiting") ? individuell["waiting"] : AppColorsStd.Waiting; }

        /// <summary>
        /// The key keeps the plural spelling "placeholderstext"; callers of Add must use exactly
        /// this string.
        /// </summary>
        public static Microsoft.Maui.Graphics.Color PlaceholdersText { get => individuell.ContainsKey("placeholderstext") ? individuell["placeholderstext"] : AppColorsStd.PlaceholdersText; }
    }

}
