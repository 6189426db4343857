namespace TelroRel
{
    /// <summary>
    /// Ein Eintrag für Zurück/Oben bei der Navigation innerhalb einer Seite: Seitenname und die
    /// Auswahl von damals.
    /// </summary>
    public class CallStack
    {
        public string name { get; set; }
        public ListItem auswahl { get; set; }
    }
}
