namespace TelroRel
{
    /// <summary>
    /// Eine vom Portal definierte Seite mit ihren Controls, Toolbar-Einträgen (menu, context) und
    /// der Seiten-Konfiguration.
    /// </summary>
    public class PageItem
    {
        public string name { get; set; }
        public string type { get; set; }
        public string caption { get; set; }
        // "-" = Seite ohne Webservice-Aufruf
        public string webservice { get; set; }
        // "iconfont:<glyph>" = Symbol aus MaterialIcons
        public string icon { get; set; }
        public List<ControlItem> controls { get; set; }
        public List<ControlItem> menu { get; set; }
        public List<ControlItem> context { get; set; }
        public List<KeyValItem> config { get; set; }

        // Ein fehlender oder leerer Wert ergibt den Default
        public string GetConfig(string key, string def)
        {
            string val = config?.Find(c => c.key == key)?.val;
            return string.IsNullOrEmpty(val) ? def : val;
        }

        public int GetConfigInt(string key, int def)
        {
            string val = GetConfig(key, null);
            return val == null ? def : Convert.ToInt32(val);
        }

        public Thickness GetConfigThickness(string key, string def = "")
        {
            return ControlItem.ParseThickness(GetConfig(key, def));
        }
    }
}
