/*
 * Loads config.txt into a key/value map when constructed, one key=value per line, and Save writes
 * the map back in the same form.
 */
namespace TelroRel;
public class Ini {

    public Dictionary<string, string> data = new Dictionary<string, string>();

    /// <summary>
    /// Only the first line for a key is kept. Text after the first "=" is the value, so
    /// "FontSize=g" gives key "FontSize" and value "g". A line without "=" becomes a key with an
    /// empty value.
    /// </summary>
    public Ini() {
        string content = Common.Read("config.txt");
        while (content.Length > 0) {
            string line = Common.ParseLine(ref content).Trim();
            string key = Common.Parse(ref line, "=").Trim();
            if (!data.ContainsKey(key)) {
                data.Add(key, line);
            }
        }

    }

    /// <summary>
    /// A stored empty value also yields the default.
    /// </summary>
    public string Get(string key, string defaultvalue = "") {
        if (!data.ContainsKey(key)) {
            return defaultvalue;
        }
        if (string.IsNullOrEmpty(data[key])) {
            return defaultvalue;
        }
        return data[key];
    }

    public void Set(string key, string value) {
        if (!data.ContainsKey(key)) {
            data.Add(key, value);
        } else {
            data[key] = value;
        }
    }

    /// <summary>
    /// Uses ": " for display, unlike the "=" format that Save writes.
    /// </summary>
    public string Text() {
        string txt = "";
        foreach (KeyValuePair<string, string> p in data) {
            txt += p.Key + ": " + p.Value + "\n";
        }
        return txt;
    }

    public void Save() {
        string txt = "";
        foreach (KeyValuePair<string, string> p in data) {
            txt += p.Key + "=" + p.Value + "\n";
        }
        Common.Write("config.txt", txt);
    }
}
