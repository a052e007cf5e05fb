/*
 * Gives scripts one scene-wide RegistryManager. The Instance getter finds or creates the named
 * object, and Awake loads registry.json from StoragePath into a new manager. The accessors pass
 * straight through, and quitting saves everything to disk.
 */
using System.Collections.Generic;
using CoreWebServices;
using UnityEngine;

namespace CoreWebServicesUnity
{
    /// <summary>
    /// Singleton over a RegistryManager at StoragePath, saved at quit.
    /// </summary>
    public class RegistryManagerUnity : MonoBehaviour
    {
        private static RegistryManagerUnity _instance;
        public static RegistryManagerUnity Instance
        {
            get
            {
                // Unlike the account and analytics managers, this getter has no quit flag, so it
                // finds or creates the object at any time.
                if (_instance == null)
                {
                    string goName = "(singleton) " + typeof(RegistryManagerUnity);

                    GameObject go = GameObject.Find(goName);
                    if (go == null)
                    {
                        go = new GameObject();
                        go.name = goName;
                    }
                    DontDestroyOnLoad(go);

                    _instance = (RegistryManagerUnity)FindObjectOfType(typeof(RegistryManagerUnity));
                    if (_instance == null)
                    {
                        _instance = go.AddComponent<RegistryManagerUnity>();
                    }
                }

                return _instance;
            }
        }

        private RegistryManager registryManager = null;

        protected RegistryManagerUnity()
        {
        }

        void Awake()
        {
            // Any saved registry.json is read here, so values from the last session are available
            // once the object has woken.
            registryManager = new RegistryManager(null, null, null, UnityUtilities.StoragePath);
        }

        public void OnApplicationQuit()
        {
            // Only this save writes to disk, so values set in a run that ends without
            // OnApplicationQuit are not kept.
            registryManager.SaveSession();
        }

        public string GetLocalProperty(string section, string key)
        {
            return registryManager.GetLocalProperty(section, key);
        }

        public void SetLocalProperty(string section, string key, string value)
        {
            registryManager.SetLocalProperty(section, key, value);
        }

        public List<string> GetLocalPropertyKeys(string section)
        {
            return registryManager.GetLocalPropertyKeys(section);
        }

        public void DeleteLocalSection(string section)
        {
            registryManager.DeleteLocalSection(section);
        }

        /// <summary>
        /// An asset's config.json: an object of sections of key/value strings.
        /// </summary>
        public void LoadJSON(string json)
        {
            // Keys from the JSON overwrite current values in their sections and are written to
            // disk at the next save.
            registryManager.LoadJSON(json);
        }
    }
}
