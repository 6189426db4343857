using System.Windows.Input;

namespace TelroRel
{
    /// <summary>
    /// Eine Zeile der Chat-Ansicht. Typ: l = links, r = rechts, i = Bild, v = Video, b = Button,
    /// # = Weiterleiten, sonst zentrierter Hinweis (Datum, Info).
    /// </summary>
    public class ChatItem
    {
        public string Typ { get; set; }
        // Nachrichten-Id, bei Anhängen "<id>-<n>"
        public string id { get; set; }
        // Die Nachricht; null bei Datums- und Infozeilen
        public ListItem Item { get; set; }
        public FormattedString Text { get; set; }
        // Tagestext einer Datumszeile
        public string Vor { get; set; }
        public Color Color { get; set; }
        public Uri FullUrl { get; set; }
        // lokaler Pfad der Datei
        public string Filename { get; set; }
        public FFImageLoading.Maui.CachedImage Image { get; set; }
        public ImageSource ImageSource { get; set; }
        public CommunityToolkit.Maui.Views.MediaSource VideoSrc { get; set; }
        public string ButtonText { get; set; }
        public ICommand Command { get; set; }
    }
}
