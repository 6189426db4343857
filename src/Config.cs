/*
 * Global settings in mutable static fields; MauiApp stays null until the built app is stored
 * there.
 */
namespace TelroRel;

public class Config
{
    public static bool SwitchDarkMode = true;
    public static string Url = "https://portal.example/member-association/";
    public static string Font = "";
    public static MauiApp MauiApp;
}
