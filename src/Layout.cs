namespace TelroRel
{
    /// <summary>
    /// Die Antwort von "menu": alle Seiten, das Hauptmenü, die Farben und die App-Konfiguration.
    /// </summary>
    public class Layout
    {
        public List<PageItem> pages { get; set; }
        public List<MenuItem> menu { get; set; }
        public List<KeyValItem> colors { get; set; }
        public List<KeyValItem> config { get; set; }

        // Wert aus config, null wenn der Schlüssel fehlt
        public string GetConfig(string key)
        {
            return config?.Find(c => c.key == key)?.val;
        }
    }
}
