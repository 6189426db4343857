using System.ComponentModel;
using Newtonsoft.Json;

namespace TelroRel
{
    /// <summary>
    /// Eine Zeile aus dem JSON des Portals: Listen-, Tabellen- und Chat-Eintrag oder die Auswahl
    /// einer Seite. Die Farben (…color als Color) berechnet der Client in ListViewBuildList.
    /// </summary>
    public class ListItem : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        public string id { get; set; }
        // Im Chat: die ersten 10 Zeichen sind das Datum
        public string caption { get; set; }
        // "#SECTION#", "#SECTIONMSC#" = Abschnittszeile, "#-" = gelöscht
        public string details { get; set; }
        public string action { get; set; }
        public string html { get; set; }
        // Im Chat: l = eingehend, u = ungelesen, i = Infozeile
        public string link { get; set; }
        public string status { get; set; }
        public string badge { get; set; }
        // Telefonnummern, mit ~ getrennt
        public string dial { get; set; }
        public string modules { get; set; }
        // Dateinamen, mit \n getrennt
        public string attachments { get; set; }
        // mit '/' ein Bild (nicht eingefärbt), sonst ein Symbol
        public string icon { get; set; }
        // Kommaliste von Farben
        public string color { get; set; }
        public string extra1 { get; set; }
        public string extra2 { get; set; }
        public string extra3 { get; set; }
        public string extra4 { get; set; }
        public string extra5 { get; set; }
        public string extra6 { get; set; }
        public string extra7 { get; set; }
        public string extra8 { get; set; }
        public string extra9 { get; set; }
        public string extra10 { get; set; }
        public string extra11 { get; set; }
        public string extra12 { get; set; }
        public Dictionary<string, string> extra { get; set; }
        public List<ControlItem> controls { get; set; }

        // Wischaktionen: Text, URL-Vorlage und Farbe
        public string swipecaption1 { get; set; }
        public string swipecaption2 { get; set; }
        public string swipecaption3 { get; set; }
        public string swipecommand1 { get; set; }
        public string swipecommand2 { get; set; }
        public string swipecommand3 { get; set; }
        public string swipecolor1 { get; set; }
        public string swipecolor2 { get; set; }
        public string swipecolor3 { get; set; }

        // Ohne Angabe im JSON ist eine Wischaktion sichtbar, wenn sie einen Text hat
        private bool? visible1, visible2, visible3;
        public bool swipevisible1 { get => visible1 ?? !string.IsNullOrEmpty(swipecaption1); set => visible1 = value; }
        public bool swipevisible2 { get => visible2 ?? !string.IsNullOrEmpty(swipecaption2); set => visible2 = value; }
        public bool swipevisible3 { get => visible3 ?? !string.IsNullOrEmpty(swipecaption3); set => visible3 = value; }

        // Tabellen-Button, sichtbar wenn das JSON nichts anderes sagt
        public bool isvisible { get; set; } = true;

        // Vom Client berechnet
        public Color captioncolor { get; set; }
        public Color detailscolor { get; set; }
        public Color backgroundcolor { get; set; }
        public Color tintcolor { get; set; }
        public Color swipecolor1c { get; set; }
        public Color swipecolor2c { get; set; }
        public Color swipecolor3c { get; set; }

        // Beim Antippen ohne neue ItemsSource gesetzt, daher mit Benachrichtigung
        private Color selected;
        public Color selectedcolor
        {
            get => selected;
            set
            {
                selected = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(selectedcolor)));
            }
        }

        // Bild zu icon: URL, Datei oder "iconfont:<glyph>"
        [JsonIgnore]
        public ImageSource iconsrc => string.IsNullOrEmpty(icon) ? null : Common.GetImageSource(icon, tintcolor ?? AppColors.Text);

        public object Clone()
        {
            return MemberwiseClone();
        }

        // Picker ohne ItemDisplayBinding zeigen den Text des Eintrags
        public override string ToString()
        {
            return caption;
        }
    }
}
