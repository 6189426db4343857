using System.ComponentModel;

namespace TelroRel
{
    /// <summary>
    /// Ein Eintrag des Hauptmenüs aus Layout.menu. action "-" oder "#" ist eine Trennzeile.
    /// </summary>
    public class MenuItem : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        public string caption { get; set; }
        public string action { get; set; }
        public string icon { get; set; }
        public string badge { get; set; }
        // "" = immer, "extern" = nur abgemeldet, "intern" = nur angemeldet
        public string sichtbar { get; set; }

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
    }
}
