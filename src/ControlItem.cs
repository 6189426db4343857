using System.Globalization;

namespace TelroRel
{
    /// <summary>
    /// Ein vom Portal definiertes Control einer Seite. Die config-Liste hat dieselbe Form wie
    /// Layout.config ([{ "key", "val" }]).
    /// </summary>
    public class ControlItem
    {
        public string type { get; set; }
        // Name ist auch der Schlüssel des POST-Feldes
        public string name { get; set; }
        public string caption { get; set; }
        public string value { get; set; }
        public string action { get; set; }
        public string webservice { get; set; }
        // Bestätigungstext, bei fielddropdown/fieldradio die Optionsliste
        public string confirm { get; set; }
        public string icon { get; set; }
        public string badge { get; set; }
        // Sichtbarkeitsregeln
        public string status { get; set; }
        // Kommaliste von Farben
        public string color { get; set; }
        // maximale Bildgröße in Pixel, leer = unverändert
        public string resize { get; set; }
        public List<KeyValItem> config { get; set; }

        public bool HasConfig(string key)
        {
            return config != null && config.Exists(c => c.key == key);
        }

        // Ein fehlender oder leerer Wert ergibt den Default
        public string GetConfig(string key, string def = "")
        {
            string val = config?.Find(c => c.key == key)?.val;
            return string.IsNullOrEmpty(val) ? def : val;
        }

        public int GetConfigInt(string key, int def = 0)
        {
            string val = GetConfig(key, null);
            return val == null ? def : Convert.ToInt32(val);
        }

        public int GetConfigHeight(int def, string key = "height")
        {
            return GetConfigInt(key, def);
        }

        public Thickness GetConfigThickness(string key, string def = "")
        {
            return ParseThickness(GetConfig(key, def));
        }

        public Thickness GetConfigMargin(string def)
        {
            return GetConfigThickness("margin", def);
        }

        public Color GetConfigColor(string key, Color def)
        {
            string val = GetConfig(key, null);
            return val == null ? def : Color.FromArgb(val);
        }

        // Flache Kopie: Listen wie config werden geteilt, nur Zuweisungen trennen
        public object Clone()
        {
            return MemberwiseClone();
        }

        /// <summary>
        /// "10" = alle Seiten, "10,5" = links/rechts und oben/unten, "0,20,0,0" = links, oben,
        /// rechts, unten. Leer ergibt 0; eine Zahl, die keine ist, wirft.
        /// </summary>
        public static Thickness ParseThickness(string value)
        {
            double[] z = (value ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries)
                .Select(s => double.Parse(s.Trim(), CultureInfo.InvariantCulture)).ToArray();
            if (z.Length == 0) return new Thickness(0);
            if (z.Length == 1) return new Thickness(z[0]);
            if (z.Length == 2) return new Thickness(z[0], z[1]);
            return new Thickness(z[0], z[1], z[2], z[3]);
        }
    }
}
