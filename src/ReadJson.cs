/*
 * Turns JSON text into app objects with Newtonsoft.Json, using one static method per target type.
 * Each method catches any deserialization error and passes the input, the exception message and
 * the stack trace to Common.CallWebservice. It then returns an empty instance, so callers get a
 * value instead of the exception.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace TelroRel
{
    public class ReadJson
    {
        public static List<ListItem> ListItems(string result)
        {
            try
            {
                // Null or empty input returns an empty list at once. The JSON literal null would
                // still deserialize to null.
                if (string.IsNullOrEmpty(result))
                    return new List<ListItem>() { };
                return JsonConvert.DeserializeObject<List<ListItem>>(result);
            }
            catch( Exception ex )
            {
                Common.CallWebservice(result + "\r\nexeption:" + ex.Message + "\r\n" + ex.StackTrace);
                return new List<ListItem>() { };
            }
        }

        public static ListItem ListItem(string result)
        {
            try
            {
                // Unlike the collection readers, this method does not check for empty input. Null
                // input therefore reaches the catch and, after the report, yields a new ListItem.
                return JsonConvert.DeserializeObject<ListItem>(result);
            }
            catch (Exception ex)
            {
                Common.CallWebservice(result + "\r\nexeption:" + ex.Message + "\r\n" + ex.StackTrace);
                return new ListItem();
            }
        }

        public static Dictionary<string, string> Dictionary(string result)
        {
            try
            {
                if (string.IsNullOrEmpty(result))
                    return new Dictionary<string, string>() { };
                return JsonConvert.DeserializeObject<Dictionary<string, string>>(result);
            }
            catch (Exception ex)
            {
                Common.CallWebservice(result + "\r\nexeption:" + ex.Message + "\r\n" + ex.StackTrace);
                return new Dictionary<string, string>();
            }
        }

        public static List<string> Strings(string result)
        {
            try
            {
                if (string.IsNullOrEmpty(result))
                    return new List<string>() { };
                return JsonConvert.DeserializeObject<List<string>>(result);
            }
            catch (Exception ex)
            {
                Common.CallWebservice(result + "\r\nexeption:" + ex.Message + "\r\n" + ex.StackTrace);
                return new List<string>();
            }
        }

        public static Layout Layout(string result)
        {
            try
            {
                // As with ListItem, there is no empty-input check, and a failure returns a
                // default-constructed Layout.
                return JsonConvert.DeserializeObject<Layout>(result);
            }
            catch (Exception ex)
            {
                Common.CallWebservice(result + "\r\nexeption:" + ex.Message + "\r\n" + ex.StackTrace);
                return new Layout();
            }
        }
    }
}
