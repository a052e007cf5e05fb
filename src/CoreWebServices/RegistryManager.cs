/*
 * Holds string values in named sections behind one lock. The values are loaded from registry.json
 * when the object is constructed and written back whole by SaveSession. LoadJSON, the setters and
 * DeleteLocalSection change only memory, so nothing reaches the file until SaveSession runs.
 * Readers get copies, never the inner dictionaries.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using SimpleJSON;

namespace CoreWebServices {
    /// <summary>
    /// Local sections of key/value strings, kept in registry.json under persistentDataPath: read
    /// when constructed, written by SaveSession. A missing key reads as "".
    /// </summary>
    public class RegistryManager {
        private Dictionary<string, Dictionary<string, string>> _sections = new Dictionary<string, Dictionary<string, string>>();
        private string _file;

        public RegistryManager(string serverURL, string userName, string password, string persistentDataPath) {
            Directory.CreateDirectory(persistentDataPath);
            _file = Path.Combine(persistentDataPath, "registry.json");
            if (File.Exists(_file))
                LoadJSON(File.ReadAllText(_file));
        }

        /// <summary>
        /// Merges an object of sections of key/value strings into the registry.
        /// </summary>
        public void LoadJSON(string json) {
            // Reads only an object root; a root of any other kind, or a section whose value is not
            // an object, is skipped. Keys merge into existing sections, so
            // {"audio":{"volume":"0.5"}} replaces audio.volume and keeps the other audio keys.
            JSONClass sections = JSON.Parse(json) as JSONClass;
            if (sections == null)
                return;
            foreach (KeyValuePair<string, JSONNode> section in sections) {
                JSONClass values = section.Value as JSONClass;
                if (values != null)
                    SetLocalProperties(section.Key, values.ToDictionary(kv => kv.Key, kv => kv.Value.Value));
            }
        }

        public string GetLocalProperty(string section, string key) {
            lock (_sections) {
                Dictionary<string, string> values;
                string value;
                // A missing section, a missing key and a stored null all read as "", since
                // SetLocalProperty stores null as "".
                return _sections.TryGetValue(section, out values) && values.TryGetValue(key, out value) ? value : "";
            }
        }

        public void SetLocalProperty(string section, string key, string value) {
            lock (_sections) {
                if (!_sections.ContainsKey(section))
                    _sections[section] = new Dictionary<string, string>();
                _sections[section][key] = value ?? "";
            }
        }

        public List<string> GetLocalPropertyKeys(string section) {
            return GetLocalProperties(section, null).Keys.ToList();
        }

        /// <summary>
        /// A copy of the section, limited to the given keys unless they are null.
        /// </summary>
        public Dictionary<string, string> GetLocalProperties(string section, ICollection<string> keys) {
            lock (_sections) {
                Dictionary<string, string> values;
                if (!_sections.TryGetValue(section, out values))
                    return new Dictionary<string, string>();
                // Null keys take the whole section, while an empty collection takes nothing. The
                // result is a new dictionary, so callers can change it without touching the
                // registry.
                return values.Where(kv => keys == null || keys.Contains(kv.Key)).ToDictionary(kv => kv.Key, kv => kv.Value);
            }
        }

        public void SetLocalProperties(string section, IDictionary<string, string> values) {
            // Each key takes the lock on its own, so another thread can read the section when only
            // some of these values are set.
            foreach (KeyValuePair<string, string> kv in values)
                SetLocalProperty(section, kv.Key, kv.Value);
        }

        public void DeleteLocalSection(string section) {
            lock (_sections) {
                _sections.Remove(section);
            }
        }

        public void SaveSession() {
            JSONClass root = new JSONClass();
            lock (_sections) {
                foreach (KeyValuePair<string, Dictionary<string, string>> section in _sections)
                    foreach (KeyValuePair<string, string> kv in section.Value)
                        root[section.Key][kv.Key] = kv.Value;
            }
            // Written outside the lock, replacing the whole file, so keys removed from memory also
            // vanish from disk.
            File.WriteAllText(_file, root.ToString());
        }
    }
}
