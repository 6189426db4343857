/*
 * Default color palette held as public static fields, grouped by screen area: text, title, bar,
 * menu, buttons, entries, badges, list views, chat and waiting indicators. None are readonly, so
 * any code can reassign them at run time.
 */
namespace TelroRel;

public class AppColorsStd
{
    public static Color Text = Color.FromHex("202020");
    public static Color Back = Colors.White;

    public static Color TitleBack = Color.FromHex("B00000");
    public static Color TitleText = Colors.White;

    public static Color BarBack = Color.FromHex("B00000");
    public static Color BarText = Colors.White;
    public static Color BarTextSelected = Colors.Gold;

    public static Color MenuBack = Colors.White;
    public static Color MenuText = Color.FromHex("404040");
    public static Color MenuTextSelected = Color.FromHex("FFA500");

    public static Color ButtonBack = Colors.LightGray;
    public static Color ButtonText = Color.FromHex("B00000");

    public static Color EntryText = Color.FromHex("202020");
    /// <summary>
    /// Decided once, when the static fields are first initialized, so Common.iOS must already be
    /// correct by then: light gray on iOS, white elsewhere.
    /// </summary>
    public static Color EntryBack = Common.iOS ? Colors.LightGray : Colors.White;

    public static Color LabelText = Color.FromHex("404040");

    public static Color BadgeColor = Color.FromHex("B00000");
    public static Color BadgeTextColor = Colors.White;
    /// <summary>
    /// Eight hex digits put an alpha channel before the color, so this tab badge is a partly
    /// transparent version of the ListViewSelected color.
    /// </summary>
    public static Color BadgeTabColor = Color.FromHex("#A0FFA500");

    public static Color ListViewSelected = Color.FromHex("FFA500");
    public static Color ListViewSeparatorColor = Colors.Black;

    public static Color ChatDate = Color.FromHex("B00000");
    public static Color ChatNewMark = Colors.Green;
    public static Color ChatMe = Color.FromHex("E1FFC7");
    public static Color ChatOther = Color.FromHex("F4F4F4");
    public static Color ChatText = Color.FromHex("404040");
    public static Color ChatLink = Color.FromHex("B00000");

    public static Color Waiting = Color.FromHex("B00000");
    public static Color PlaceholdersText = Colors.LightGray;

}
