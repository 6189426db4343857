namespace TelroRel
{
    /// <summary>
    /// Die Seiten, die ein Push oder ein Intent öffnen soll: die erste wird geöffnet, jede weitere
    /// als Aktion auf der vorigen ausgeführt.
    /// </summary>
    public class PushData
    {
        public List<PushDataPage> pages { get; set; } = new List<PushDataPage>();

        public PushData()
        {
        }

        // Daten eines Push oder Extras eines Intents ergeben eine Seite
        public PushData(Dictionary<string, string> data)
        {
            pages.Add(new PushDataPage(data));
        }
    }
}
