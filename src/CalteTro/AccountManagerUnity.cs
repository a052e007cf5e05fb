/*
 * Keeps one account component for the scene. The Instance getter finds or creates it, and Awake
 * removes any second copy and builds an AccountServerManager from the inspector fields. Update has
 * that manager process its responses every frame. OnApplicationQuit saves the manager's session
 * and stops the getter from recreating the object. Device ids, account ids and user property
 * writes all go through that one manager.
 */
using System;
using UnityEngine;
using BelbeTia.AccountServer;
using CoreWebServicesUnity;

namespace CalteTro
{
    /// <summary>
    /// Scene-wide singleton over the account server manager: device and account ids, and user
    /// properties kept in the cloud.
    /// </summary>
    public class AccountManagerUnity : MonoBehaviour
    {
        /// <summary>
        /// Static so it outlives the destroyed instance; nothing shown clears it, so after quit
        /// Instance keeps returning null.
        /// </summary>
        private static bool applicationIsQuitting = false;

        public string serverURL = "";
        public string urlPath = "";
        public string userName = "";
        public string password = "";
        public string appId = "";

        private AccountServerManager accountServerManager = null;

        private static AccountManagerUnity _instance;
        public static AccountManagerUnity Instance
        {
            get
            {
                if (applicationIsQuitting)
                {
                    Debug.LogWarning("[Singleton] Instance 'AccountManagerUnity' already destroyed on application quit."
                            + " Won't create again - returning null.");
                    return null;
                }

                // Looks up the object by name first, then any component of this type in the scene,
                // and adds a component only when neither exists. A component added here wakes at
                // once, while its fields still hold their empty defaults.
                if (_instance == null)
                {
                    string goName = "(singleton) " + typeof(AccountManagerUnity);

                    GameObject go = GameObject.Find(goName);
                    if (go == null)
                    {
                        go = new GameObject();
                        go.name = goName;
                    }
                    DontDestroyOnLoad(go);

                    _instance = (AccountManagerUnity)FindObjectOfType(typeof(AccountManagerUnity));
                    if (_instance == null)
                    {
                        _instance = go.AddComponent<AccountManagerUnity>();
                    }
                }

                return _instance;
            }
        }

        protected AccountManagerUnity()
        {
        }

        void Awake()
        {
            Debug.Log("AccountManagerUnity awake " + serverURL);
            GameObject go = GameObject.Find("(singleton) " + typeof(AccountManagerUnity));
            // Another object already owns the singleton name, so this whole object is removed
            // before it builds a second server manager.
            if ((go != null) && (go != this.gameObject))
            {
                Destroy(this.gameObject);
                return;
            }

            // A stored device id wins over this new one, so it stays the same across launches.
            if (accountServerManager == null)
            {
                accountServerManager = new AccountServerManager(
                    serverURL,
                    urlPath,
                    userName,
                    password,
                    UnityUtilities.StoragePath,
                    Guid.NewGuid().ToString(),
                    appId);
            }
        }

        void Update()
        {
            accountServerManager.ProcessResponses();
        }

        public virtual void OnApplicationQuit()
        {
            accountServerManager.SaveSession();
            // From here on Instance returns null instead of creating a fresh object while the
            // scene is torn down.
            applicationIsQuitting = true;
            _instance = null;
        }

        public string DeviceId
        {
            get { return accountServerManager.DeviceId; }
        }

        public string AccountId
        {
            get { return accountServerManager.AccountId; }
        }

        /// <summary>
        /// "k=v;k=v" as the account's user properties, kept locally and sent to the server.
        /// </summary>
        public void SetPropertyData(string keyValues)
        {
            accountServerManager.SetCloudData(AccountServerManager.UserPropertyType.user_properties, keyValues);
        }
    }
}
