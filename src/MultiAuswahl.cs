namespace TelroRel
{
    /// <summary>
    /// Ein gewähltes Bild, Video oder Dokument der Mehrfachauswahl. filename "" = entfernt.
    /// </summary>
    public class MultiAuswahl
    {
        public string filename { get; set; }
        public byte[] bytes { get; set; }
        public bool isImage { get; set; }
        public bool isVideo { get; set; }
        public string extension { get; set; }
        // Schlüssel im POST, z.B. "foto1"
        public string name { get; set; }
        public ImageSource image { get; set; }
        public CommunityToolkit.Maui.Views.MediaSource video { get; set; }
    }
}
