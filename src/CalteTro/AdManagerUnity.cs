/*
 * Keeps the registered ad GameObjects and refreshes them every adRefreshInterval seconds through
 * an AdServerManager. Each refresh requests a new assignment for every object and reloads its
 * media when its inventory id is among the updated ones or when the object has not loaded yet.
 * Instance finds or creates a persistent GameObject named "(singleton) CalteTro.AdManagerUnity",
 * and Awake destroys any other copy. The server manager is built in Awake from the inspector
 * fields. Quitting saves the session and makes Instance return null from then on.
 */
using UnityEngine;
using System.Collections.Generic;
using BelbeTia.AdServer;
using CoreWebServicesUnity;



namespace CalteTro
{
    public class AdManagerUnity : MonoBehaviour
    {
        /// <summary>
        /// Static, so the flag survives the reset of _instance; once set, Instance never creates a
        /// manager again.
        /// </summary>
        private static bool applicationIsQuitting = false;
		
		/// <summary>
		/// Created in Awake; RegisterAdObject and RefreshAds rely on Awake having run.
		/// </summary>
		private List<GameObject> adObjects = null;
		
		public string serverURL = "";
		public string urlPath = "";
		public string userName = "";
		public string password = "";
		public string appId = "";

        private AdServerManager adServerManager = null;

        private static AdManagerUnity _instance;
        public static AdManagerUnity Instance
        {
            get
            {
                if (applicationIsQuitting)
                {
                    Debug.LogWarning("[Singleton] Instance 'AdManagerUnity' already destroyed on application quit."
                     		+ " Won't create again - returning null.");
                    return null;
                }

                if (_instance == null)
                {
                    string goName = "(singleton) " + typeof(AdManagerUnity);

                    GameObject go = GameObject.Find(goName);
                    if (go == null)
                    {
                        go = new GameObject();
                        go.name = goName;
                    }
                    DontDestroyOnLoad(go);

                    // A component already in the scene on any object wins; one is added to the
                    // named GameObject only if none exists.
                    _instance = (AdManagerUnity)FindObjectOfType(typeof(AdManagerUnity));
                    if (_instance == null)
                    {
                        _instance = go.AddComponent<AdManagerUnity>();
                    }
                }

                return _instance;
            }
        }

		/// <summary>
		/// Tags starts as an empty list, so GetAssignment receives a list even when no tags were
		/// set.
		/// </summary>
		protected AdManagerUnity()
		{
            Tags = new List<string>();
		}

        void Awake()
        {
            Debug.Log("AdManagerUnity awake " + serverURL);
            GameObject go = GameObject.Find("(singleton) " + typeof(AdManagerUnity));
            // A component on any object other than the named singleton GameObject removes its own
            // GameObject and skips setup.
            if ((go != null) && (go != this.gameObject))
            {
                Destroy(this.gameObject);
                return;
            }

            adObjects = new List<GameObject>();
            timeSinceLastAdRefresh = 0.0f;

            // instantiate server manager
            if (adServerManager == null)
            {
                adServerManager = new AdServerManager(
                    serverURL,
                    urlPath,
                    userName,
                    password,
                    UnityUtilities.StoragePath,
                    appId);
            }

        }

        void Start()
        {
            // Refreshes once at start instead of waiting a full interval.
            Instance.RefreshAds();
        }

        public virtual void OnApplicationQuit()
        {
            // The session is saved before the quitting flag makes Instance unavailable.
            SaveSession();
            applicationIsQuitting = true;
            _instance = null;
        }

        private float timeSinceLastAdRefresh;

        public const float adRefreshInterval = 4;

        void Update()
        {
            timeSinceLastAdRefresh += Time.deltaTime;

            // The unit is seconds. At 0.016 s per frame the sum passes 4 after 251 frames and
            // resets to 0, dropping the leftover.
            if (timeSinceLastAdRefresh > adRefreshInterval)
            {
                timeSinceLastAdRefresh = 0;
                RefreshAds();
            }
        }

        public void RefreshAds()
        {
            // set the latest user id
            adServerManager.UserId = AccountManagerUnity.Instance.DeviceId;

            Debug.Log("AdManagerUnity RefreshAds");

            // check responses from server
            List<string> updated = adServerManager.processResponses();

            foreach (GameObject go in adObjects) {

                // get the new assignment
                IAdObject ad = go.GetComponent<IAdObject>();
                // An assignment is requested for every object on every refresh, whether or not it
                // reloads.
                adServerManager.GetAssignment(ad.InventoryId, Tags);
                Debug.Log("AdManagerUnity RefreshAds get assignment" + ad.InventoryId);

                // update assets
                if (updated.Contains(ad.InventoryId) || ! ad.Initialized) {
                    ad.ReloadAd(adServerManager.GetMediaForInventory(ad.InventoryId));

                    // send up the ad object assignment
                    ad.AssignmentId = adServerManager.GetAssignmentForInventory(ad.InventoryId);
                }
            }
        }

		public void RegisterAdObject(GameObject gameObject)
		{
			adObjects.Add(gameObject);

            // Assumes the GameObject carries an AdBillboard, and loads its media at once rather
            // than waiting for the next refresh.
            AdBillboard adbb = gameObject.GetComponent<AdBillboard>();
            adbb.ReloadAd(adServerManager.GetMediaForInventory(adbb.InventoryId));
			// send up the ad object assignment
            adbb.AssignmentId = adServerManager.GetAssignmentForInventory(adbb.InventoryId);
		}

		public void UnregisterAdObject(GameObject gameObject)
		{
			adObjects.Remove(gameObject);
		}

		public void Clear()
		{
			adServerManager.Clear();
		}

        public void SaveSession()
        {
            adServerManager.SaveSession ();
        }

        public List<string> Tags { get; set; }
    }

}
