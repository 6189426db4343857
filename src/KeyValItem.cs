namespace TelroRel
{
    /// <summary>
    /// Ein Schlüssel/Wert-Paar aus dem JSON des Portals ({ "key": "...", "val": "..." }), z.B. in
    /// Layout.colors und den config-Listen von Layout, Seiten und Controls.
    /// </summary>
    public class KeyValItem
    {
        public string key { get; set; }
        public string val { get; set; }
    }
}
