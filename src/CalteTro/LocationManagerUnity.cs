/*
 * Sends device location to a location server. SubmitLocation asks a chosen provider for a fresh
 * fix and stamps each requested tag pair with the current time. Once a second, Update processes
 * server responses and, while a fix is pending, polls that provider until it updates or 60 seconds
 * pass. On an update, Update stores the location string with the account manager and parses it
 * into a map. It then merges in tag pairs younger than TimeoutMsec, fills defaults, and pushes the
 * map only if every mandatory key is present. SubmitIPAddress separately stores the external IP
 * address as account property data.
 */
using UnityEngine;
using System.Collections.Generic;
using BelbeTia.LocationServer;
using CoreWebServicesUnity;
using System;
using System.Collections;

using CoreWebServices;

namespace CalteTro
{
    public class LocationManagerUnity : MonoBehaviour
    {
        #pragma warning disable 1591
        public string ServerURL = "";
        public string URLPath = "";
        public string UserName = "";
        public string Password = "";
        public string AppId = "";
        /// <summary>
        /// Milliseconds. With 10000, a tag pair submitted 12 s before the location arrives is
        /// dropped.
        /// </summary>
        public int TimeoutMsec = 10 * 1000; // 10 seconds
        #pragma warning restore 1591

        /// <summary>
        /// Keys are the tag pairs themselves, so resubmitting the same pair only refreshes its
        /// time. Two values for one tag key are kept apart here, but only the one enumerated last
        /// survives in the merged map.
        /// </summary>
        private Dictionary <KeyValuePair<string, string>, DateTime> _requestMap = new Dictionary<KeyValuePair<string, string>, DateTime>();
        /// <summary>
        /// Static lock guarding _requestMap between SubmitLocation and Update.
        /// </summary>
        private static readonly object RequestLock = new object();

        private const float RefreshInterval = 1f; // interval between processing responses and refreshes from requests

        protected LocationServerManager _locationServerManager = null;

        protected float _timeSinceLastRefresh;
        /// <summary>
        /// Reset by each SubmitLocation, so it measures the wait for the current fix.
        /// </summary>
        protected float _timeSinceLastLocationRefresh;
        /// <summary>
        /// Only one wait exists at a time; a later SubmitLocation restarts the timeout and replaces
        /// _providerName.
        /// </summary>
        protected bool _waitingForUpdatedLocation;
        // The provider that the request waiting for a location named.
        protected string _providerName = "";

        protected LocationManagerUnity()
        {
        }

        void Awake()
        {
            Debug.Log("LocationManagerUnity awake " + ServerURL);
            GameObject go = GameObject.Find("(singleton) " + typeof(LocationManagerUnity));
            // A component on any other object removes its own GameObject before the server manager
            // is built, leaving _locationServerManager null.
            if ((go != null) && (go != this.gameObject))
            {
                Destroy(this.gameObject);
                return;
            }

            // instantiate server manager
            _locationServerManager = new LocationServerManager(
                ServerURL,
                URLPath,
                UserName,
                Password,
                UnityUtilities.StoragePath);

            _timeSinceLastRefresh = 0.0f;
            // Processes pending responses once before the first interval passes.
            RefreshLocationManager();
        }

        void Start()
        {
            Events.instance.AddListener<GameEvent>(OnGameEvent);
        }

        const float LocationRefreshTimeout = 60f; // stop waiting for location data after 60 seconds

        void Update()
        {
            _timeSinceLastRefresh += Time.deltaTime;
            _timeSinceLastLocationRefresh += Time.deltaTime;

            // Unit is seconds; at 0.016 s per frame the work runs about every 63 frames.
            if( _timeSinceLastRefresh > RefreshInterval ) {
                _timeSinceLastRefresh = 0.0f;

                RefreshLocationManager();

                if(_waitingForUpdatedLocation) {

                    // timeout if too long
                    if (_timeSinceLastLocationRefresh > LocationRefreshTimeout) {
                        Debug.Log("LocationManagerUnity:timeout");
                        _waitingForUpdatedLocation = false;
                        return;
                    }

                    // The provider is looked up again each second by the name stored in
                    // SubmitLocation.
                    ILocationServiceProvider locationServiceProvider = ProviderManager.Instance.Select<ILocationServiceProvider>(_providerName);
                    if (locationServiceProvider != null) {
                        if (locationServiceProvider.IsLocationUpdated) {

                            // update account manager
                            string locationData = GetLastLocation(_providerName);
                            Debug.Log("LocationManagerUnity:locationData=" + locationData);
                            AccountManagerUnity.Instance.SetPropertyData(locationData);

                            // update any requests
                            Dictionary<string, string> dataMap = CoreWebServices.Utilities.MapToDictionary(locationData);

                            lock (RequestLock) {
                                DateTime now = DateTime.Now;
                                foreach (KeyValuePair<KeyValuePair<string, string>,DateTime> pair in _requestMap) {
                                    KeyValuePair<string, string> keyValuePair = pair.Key;
                                    DateTime dateTime = pair.Value;
                                    // Only pairs younger than TimeoutMsec at this moment are
                                    // merged.
                                    if (now - dateTime < TimeSpan.FromMilliseconds(TimeoutMsec)) {
                                        // A tag value overwrites a parsed location field with the
                                        // same key.
                                        dataMap[keyValuePair.Key] = keyValuePair.Value;
                                    }
                                }
                                // Cleared whether or not the pairs were merged, so stale pairs are
                                // discarded here.
                                _requestMap.Clear();
                            }

                            SendLocationData(dataMap);
                            // The wait ends even if SendLocationData rejected the data, so that
                            // fix is not sent.
                            _waitingForUpdatedLocation = false;
                        }

                    }
                }
            }

        }

        protected static bool _applicationIsQuitting = false;

        public virtual void OnApplicationQuit()
        {
            // OnDestroy also removes the listener, so on quit the removal can run twice.
            _instance = null;
            _applicationIsQuitting = true;
            Events.instance.RemoveListener<GameEvent>(OnGameEvent);
        }

        public void OnDestroy()
        {
            Events.instance.RemoveListener<GameEvent>(OnGameEvent);
        }

        protected static LocationManagerUnity _instance;
        public static LocationManagerUnity Instance
        {
            get
            {
                if (_applicationIsQuitting)
                {
                    Debug.LogWarning("[Singleton] Instance 'LocationManagerUnity' already destroyed on application quit."
                        + " Won't create again - returning null.");
                    return null;
                }

                if (_instance == null)
                {
                    string goName = "(singleton) " + typeof(LocationManagerUnity);

                    GameObject go = GameObject.Find(goName);
                    if (go == null)
                    {
                        go = new GameObject();
                        go.name = goName;
                    }
                    DontDestroyOnLoad(go);

                    _instance = (LocationManagerUnity)FindObjectOfType(typeof(LocationManagerUnity));
                    if (_instance == null)
                    {
                        _instance = go.AddComponent<LocationManagerUnity>();
                    }
                }

                return _instance;
            }
        }

        /// <summary>
        /// Perform any delayed calls for the server manager
        /// </summary>
        public void RefreshLocationManager()
        {
            // Null on a duplicate component that Awake destroyed early.
            if (_locationServerManager == null)
                return;

            _locationServerManager.ProcessResponses();
        }

        protected void OnGameEvent(GameEvent e)
        {
        }

        //
        // protected methods
        //

        protected bool SendLocationData(Dictionary<string,string> data)
        {
            // append user name
            if (!data.ContainsKey("account_id"))
            {
                data["account_id"] = AccountManagerUnity.Instance.AccountId;
            }

            if (!data.ContainsKey("app_id"))
            {
                data["app_id"] = AppId;
            }
            if (!data.ContainsKey("radius"))
            {
                data["radius"] = "10";
            }

            foreach (string key in data.Keys) {
                Debug.Log("PushLocationData: key=" + key + " value=" + data [key]);
            }
            // Nothing is sent if any key in LocationMandatoryKeys is missing.
            if (ValidateData(data, LocationServerManager.LocationMandatoryKeys))
            {
                _locationServerManager.PushLocationData(data);
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// An empty key list passes. An exception is logged and counts as failure.
        /// </summary>
        protected static bool ValidateData(Dictionary<string,string> data, string[] keys)
        {
            try
            {
                foreach (string key in keys)
                {
                    Debug.Log("ValidateData: key=" + key);
                    if (!data.ContainsKey(key))
                    {
                        Debug.Log("ValidateData Failed!");
                        return false;
                    }
                }
                return true;
            }
            catch (System.Exception ex)
            {
                Debug.LogError(ex.Message + "\n" + ex.StackTrace);
                return false;
            }
        }

        public void SubmitLocation(string topic, string key, string value, string providerName = "")
        {
            Debug.Log("UpdatedLocation");
            SubmitLocation(topic, new Dictionary<string, string>() { { key, value } }, providerName);
        }

        public void SubmitLocation(string topic, Dictionary<string,string> tags, string providerName = "")
        {
            Debug.Log("UpdatedLocation");
            ILocationServiceProvider locationServiceProvider = ProviderManager.Instance.Select<ILocationServiceProvider>(providerName);
            if (locationServiceProvider != null)
            {
                // check for disabled tracking
                bool isTracking;
                // Only a stored value that parses as false, in any case as with "False", stops the
                // request. A missing or unparsable value lets tracking go ahead.
                if (Boolean.TryParse(RegistryManagerUnity.Instance.GetLocalProperty("LocationTracking", topic), out isTracking) && !isTracking)
                {
                    return;
                }

                _timeSinceLastLocationRefresh = 0.0f;
                locationServiceProvider.UpdatedLocation();
                lock (RequestLock)
                {
                    foreach (var pair in tags)
                    {
                        // Each pair is stamped with the current time, replacing any earlier stamp
                        // for the same pair.
                        _requestMap[pair] = DateTime.Now;
                    }
                }
                _providerName = providerName;
                _waitingForUpdatedLocation = true;
            }
            
        }

        public string GetLastCoordinates(string providerName = "")
        {
            ILocationServiceProvider locationServiceProvider = ProviderManager.Instance.Select<ILocationServiceProvider>(providerName);
            if (locationServiceProvider != null)
            {
                return locationServiceProvider.LastCoordinates;
            }
            return "";
        }

        public string GetLastLocation(string providerName = "")
        {
            ILocationServiceProvider locationServiceProvider = ProviderManager.Instance.Select<ILocationServiceProvider>(providerName);
            if (locationServiceProvider != null)
            {
                return locationServiceProvider.LastLocation;
            }
            return "";
        }

        public string GetLocationFromLatLon(double latitude, double longitude, string providerName = "")
        {
            ILocationServiceProvider locationServiceProvider = ProviderManager.Instance.Select<ILocationServiceProvider>(providerName);
            if (locationServiceProvider != null)
            {
                return locationServiceProvider.GetLocationFromLatLon(latitude, longitude);
            }
            return "";
        }

        public void SubmitIPAddress()
        {
            StartCoroutine(SendIPAddress());
        }

        IEnumerator SendIPAddress()
        {
            //Sends a request to find out the IP address of the computer we are running on
            WWW myExtIPWWW = new WWW("http://checkip.dyndns.org");
            yield return myExtIPWWW; // waits until the request is complete.

            // this code only works if the phone is connected to the internet, not for local wifi
            string responseText = myExtIPWWW.text;
            // Takes the trimmed text between the first ':' and the next '<', so "a: b<c" yields
            // "b".
            int iStart = responseText.IndexOf(":");
            int iEnd = responseText.IndexOf("<", iStart + 1);
            // IndexOf returns -1 when a character is missing, and nothing is stored unless both
            // characters exist in order.
            if (iStart >= 0 && iEnd >= 0 && iStart < responseText.Length && iEnd < responseText.Length && iStart < iEnd)
            {
                string ipAddress = responseText.Substring(iStart + 1, iEnd - iStart - 1).Trim();

                if (!string.IsNullOrEmpty(ipAddress))
                {
                    AccountManagerUnity.Instance.SetPropertyData("ip_address=" + ipAddress);
                }
            }
        }
    }

}
