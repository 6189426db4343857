namespace TelroRel
{
    /// <summary>
    /// Eine Seite in einer TabbedPage. index muss dem Index in Children entsprechen.
    /// </summary>
    public class TabbedData
    {
        public int index { get; set; }
        public string name { get; set; }
        public long accountid { get; set; }
        public LayoutPage layout { get; set; }
    }
}
