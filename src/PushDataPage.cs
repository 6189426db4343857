namespace TelroRel
{
    /// <summary>
    /// Eine Seite aus einem Push: command ist der Seitenname (bei Folgeseiten eine Aktion),
    /// Schlüssel mit dem Namen eines ListItem-Feldes (id, caption, extra1 …) füllen auswahl.
    /// </summary>
    public class PushDataPage
    {
        public string command { get; set; }
        public ListItem auswahl { get; set; }
        public long accountid { get; set; }

        public PushDataPage(Dictionary<string, string> data)
        {
            command = data.GetValueOrDefault("command");
            accountid = long.TryParse(data.GetValueOrDefault("accountid"), out long acc) ? acc : 0;
            // auswahl bleibt null, wenn kein Feld dabei ist
            foreach (var p in typeof(ListItem).GetProperties())
            {
                if (p.PropertyType == typeof(string) && data.TryGetValue(p.Name, out string val))
                {
                    auswahl ??= new ListItem();
                    p.SetValue(auswahl, val);
                }
            }
        }
    }
}
