using System.Collections.Generic;

namespace CoreWebServices {
    public static class Utilities {
        /// <summary>
        /// Reads "k1=v1;k2=v2"; as AccountServerManager writes it, parts without exactly one '='
        /// are skipped.
        /// </summary>
        public static Dictionary<string, string> MapToDictionary(string keyValues) {
            Dictionary<string, string> result = new Dictionary<string, string>();
            foreach (string part in keyValues.Split(';')) {
                string[] kv = part.Split('=');
                if (kv.Length == 2)
                    result[kv[0]] = kv[1];
            }
            return result;
        }
    }
}
