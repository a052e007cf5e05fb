/*
 * Keeps one analytics component for the scene, built like the account singleton. Awake builds an
 * AnalyticsServerManager from the inspector fields, and ads are added and removed through
 * RegisterAdObject and UnregisterAdObject. Every frame, Update stamps the current account and
 * device ids on the manager and has it measure exposure over the time the frame took.
 */
using UnityEngine;
using BelbeTia.AnalyticsServer;

namespace CalteTro
{
    /// <summary>
    /// Scene-wide singleton that measures the exposure of the registered ad objects every frame and
    /// posts it to the analytics server.
    /// </summary>
    public class AnalyticsManagerUnity : MonoBehaviour
    {
        private static bool applicationIsQuitting = false;

        public string serverURL = "";
        public string urlPath = "";
        public string userName = "";
        public string password = "";
        public string appId = "";

        private AnalyticsServerManager analyticsServerManager = null;

        private static AnalyticsManagerUnity _instance;
        public static AnalyticsManagerUnity Instance
        {
            get
            {
                if (applicationIsQuitting)
                {
                    Debug.LogWarning("[Singleton] Instance 'AnalyticsManagerUnity' already destroyed on application quit."
                            + " Won't create again - returning null.");
                    return null;
                }

                if (_instance == null)
                {
                    string goName = "(singleton) " + typeof(AnalyticsManagerUnity);

                    GameObject go = GameObject.Find(goName);
                    if (go == null)
                    {
                        go = new GameObject();
                        go.name = goName;
                    }
                    DontDestroyOnLoad(go);

                    _instance = (AnalyticsManagerUnity)FindObjectOfType(typeof(AnalyticsManagerUnity));
                    if (_instance == null)
                    {
                        _instance = go.AddComponent<AnalyticsManagerUnity>();
                    }
                }

                return _instance;
            }
        }

        protected AnalyticsManagerUnity()
        {
        }

        void Awake()
        {
            Debug.Log("AnalyticsManagerUnity awake " + serverURL);
            GameObject go = GameObject.Find("(singleton) " + typeof(AnalyticsManagerUnity));
            // Another object already has the singleton name, so this one is removed before it
            // builds a second server manager.
            if ((go != null) && (go != this.gameObject))
            {
                Destroy(this.gameObject);
                return;
            }

            if (analyticsServerManager == null)
            {
                analyticsServerManager = new AnalyticsServerManager(serverURL, urlPath, userName, password, appId);
            }
        }

        void Update()
        {
            // The ids are copied every frame, so a new account id reaches the next measurement.
            // Reading Instance here also creates an unconfigured account object if none exists.
            analyticsServerManager.AccountId = AccountManagerUnity.Instance.AccountId;
            analyticsServerManager.DeviceId = AccountManagerUnity.Instance.DeviceId;
            // Time.deltaTime is the seconds since the last frame, so exposure is counted in
            // elapsed time rather than in frames.
            analyticsServerManager.MeasureAdsExposure(Time.deltaTime);
        }

        public virtual void OnApplicationQuit()
        {
            // Unlike the account manager, this saves nothing; the flag only makes later Instance
            // calls return null.
            applicationIsQuitting = true;
            _instance = null;
        }

        public void RegisterAdObject(IMeasuredAd adObject)
        {
            analyticsServerManager.RegisterMeasuredAd(adObject);
        }

        public void UnregisterAdObject(IMeasuredAd adObject)
        {
            analyticsServerManager.UnRegisterMeasuredAd(adObject);
        }
    }
}
