/*
 * Tracks dynamic assets by id, asks a resource server for their current version, downloads and
 * unpacks changed packages through a file server manager, and then serves textures and sprites
 * from the unpacked files. A "LoadResource" game event or a CheckForUpdates call starts tracking
 * an asset. On each frame, Update decides per asset whether to send a lookup, compares lookup
 * results with the version and cache path stored in the local registry, requests downloads for
 * misses, advances the file manager and raises queued events. File manager callbacks record the
 * new version and path in the registry, clear the in-memory object cache and queue change and
 * progress events. The component lives as one persistent GameObject reached through Instance.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.IO;
using GalmeVan.Server;
using CoreWebServicesUnity;
using UnityEngine;

/// Default resource manager implementation used for accessing application resources
namespace LorvoLor
{
	/// <summary>
	/// Kept as one instance on a GameObject named "(singleton) " followed by the type's full name;
	/// Awake removes copies that sit on any other object.
	/// </summary>
	public class ResourceManagerUnity : MonoBehaviour
	{
		/// <summary>
		/// Set lazily by Instance and reset to null in OnApplicationQuit.
		/// </summary>
		protected static ResourceManagerUnity _instance = null;

		/// <summary>
		/// Once true, Instance returns null instead of creating a new object during shutdown.
		/// </summary>
		protected static bool _applicationIsQuitting = false;
		
		/// <summary>
		/// When true, OnFileUpdated also turns each file state change into progress events such as
		/// DownloadProgress or AssetReady.
		/// </summary>
		public bool UseProgressBar = false;
		
		/// <summary>
		/// Lookup order: an existing named GameObject is reused or a new one is created and marked
		/// DontDestroyOnLoad. Any ResourceManagerUnity already in the scene then wins, and the
		/// component is added to the named object only if none exists.
		/// </summary>
		public static ResourceManagerUnity Instance
        {
			get 
			{
				// Either quitting flag blocks creation, so no new GameObject is made while the
				// application shuts down.
				if (applicationIsQuitting || _applicationIsQuitting) 
				{
					Debug.LogWarning("[Singleton] Instance '"+ "ResourceManagerUnity" +
						"' already destroyed on application quit." +
						" Won't create again - returning null.");
					return null;
				}
					
				if(_instance == null)
				{
					// Type.ToString gives the namespace-qualified name, so the object is named
					// "(singleton) LorvoLor.ResourceManagerUnity"; Awake builds the same name to
					// detect duplicates.
					string gameObjName = "(singleton) "+ (typeof(ResourceManagerUnity)).ToString();
					GameObject singleton = GameObject.Find(gameObjName);
					if(singleton == null)
						singleton = new GameObject();
					singleton.name = gameObjName;

					// singleton object should not be deleted in new scene, if any
					DontDestroyOnLoad(singleton); 
				
					// singleton allocated in previous scene
					_instance = (ResourceManagerUnity)FindObjectOfType(typeof(ResourceManagerUnity));
			
					// new singleton
					if(_instance == null)
				    {	
						 // The added component's Awake runs on the named object itself, so its
						 // duplicate check does not destroy it.
						 _instance = singleton.AddComponent<ResourceManagerUnity>();
					}
				}
			
				return _instance;
			}
		}

        /// <summary>
        /// Server Url and File paths
        /// </summary>
        public string resourceServerUrl = "";
		/// <summary>
		/// These endpoint settings are read only in Awake when the managers are built, so changing
		/// them afterwards does not affect the existing managers.
		/// </summary>
		public string resourceUrlPath = "";
		
        public string fileRepositoryUrl = "";
        public string fileUrlPath = "";

        /// <summary>
        /// The same credentials are passed to both the resource server manager and the file server
        /// manager.
        /// </summary>
        public string userName = "";
        public string password = "";
		
		public int ProgressTick = 1;

        /// <summary>
        /// Resource management and caching
        /// </summary>
        protected double			retryDelaySec	= 5.0;
        protected int				retryMaxCount	= 1;
        /// <summary>
        /// Maps asset id to a second dictionary keyed by folder, path separator and file name,
        /// holding objects loaded from that asset's unpacked files.
        /// </summary>
        protected Dictionary<string,Dictionary<string,UnityEngine.Object>> _cache = new Dictionary<string, Dictionary<string, UnityEngine.Object>>();
        protected static string		DefaultDownloadFileName = "resource";
        protected static string		DefaultDownloadFileExt = "zip";

        // resource asset state in memory
        protected class AssetState
        {
            /// <summary>
            /// Counts lookups sent; it drives the 10^n backoff in Update and is reset to zero when
            /// a download completes.
            /// </summary>
            public int numRetry = 0;
            /// <summary>
            /// True once the asset is known to be current, either from the registry in
            /// CheckCachedValue or from a completed download; a corrupted file sets it back to
            /// false.
            /// </summary>
            public bool updated = false;
            /// <summary>
            /// Reference time for both the request gate and the refresh interval in Update.
            /// </summary>
            public DateTime lastUpdate = DateTime.Now;
        }

        /// <summary>
        /// Seconds after which a current asset is looked up again, and after which a stalled asset
        /// is retried whatever its backoff count.
        /// </summary>
        public int RefreshTimeInSec = 600;
        /// <summary>
        /// Minimum seconds between lookups once at least one has been sent, leaving time for
        /// responses to arrive.
        /// </summary>
        public int RequestTimeInSec = 1;

        /// <summary>
        /// Update polls only the assets in this dictionary; CheckForUpdates adds or resets entries.
        /// </summary>
        protected Dictionary<string, AssetState> _dynamicAssets = new Dictionary<string, AssetState>();

        // registry data source
        protected static string RegistryPrefix = "resource_";
        // cache status check
        protected HashSet<String> _failedLoads = new HashSet<string>();

        protected ResourceManagerUnity()
		{
		}

        /// <summary>
        /// Both managers are created in Awake and set to null in OnDestroy; the response and file
        /// steps of Update skip a null manager.
        /// </summary>
        protected ResourceServerManager _resourceServerManager;
        protected FileServerManager _fileServerManager;

		/// <summary>
		/// The duplicate check compares against the named singleton object; a component on any
		/// other GameObject destroys its own object and returns before creating managers.
		/// </summary>
		void Awake()
		{
            Debug.Log("ResourceManagerUnity awake " + this.resourceServerUrl + " " + this.fileRepositoryUrl);
            // ensure single instance
            string gameObjName = "(singleton) " + (typeof(ResourceManagerUnity)).ToString();
            GameObject singleton = GameObject.Find(gameObjName);
            if (singleton != null && singleton != this.gameObject)
            {
                GameObject.Destroy(this.gameObject);
                Debug.LogWarning("destroying singleton copy of " + gameObjName);
                return;
            }
            
			// instantiate resource manager for web service endpoint
			if(_resourceServerManager == null)
			{
                // Lookup results from this manager are collected by ProcessResponses in Update.
                _resourceServerManager = new ResourceServerManager(this.resourceServerUrl, this.resourceUrlPath, this.userName, this.password, UnityUtilities.StoragePath);
			}
			
            if (_fileServerManager == null)
            {
                // Downloaded packages are kept under a resCache subfolder of the storage path.
                string dir = UnityUtilities.StoragePath + Path.DirectorySeparatorChar + "resCache";
                _fileServerManager = new FileServerManager(this.fileRepositoryUrl, this.fileUrlPath, this.userName, this.password, dir);
                // OnFileUpdated receives every file state change reported by this manager.
                _fileServerManager.FileUpdated += OnFileUpdated;
            }
		}

		/// <summary>
		/// Clearing _instance together with setting the flag makes later Instance calls return null
		/// rather than the destroyed component.
		/// </summary>
		public virtual void OnApplicationQuit() 
		{
			_instance = null;
			_applicationIsQuitting = true;

			Events.instance.RemoveListener<GameEvent>(OnGameEvent);
		}


        /// <summary>
        /// Returns true only when the registry holds the same version string as the lookup result,
        /// has a non-empty cache path, and the id is not in _failedLoads. For example, registry
        /// version "3" against lookup "4" gives false, and Update then requests a download. A hit
        /// marks the tracked asset as updated, which moves it to the refresh schedule; the id must
        /// already be in _dynamicAssets.
        /// </summary>
        bool CheckCachedValue(ResourceServerManager.AssetInfo info)
        {
            string regKey = GetRegistryKey(info.AssetId);

            string cached_version = RegistryManagerUnity.Instance.GetLocalProperty(regKey, "version");

            // not in cache if version is different
            if (String.IsNullOrEmpty(cached_version) || cached_version != info.Version)
            {
                return false;
            }

            // not in cache if no cached path is recorded
            string cached_path = RegistryManagerUnity.Instance.GetLocalProperty(regKey, "cache_path");
            if (String.IsNullOrEmpty(cached_path))
            {
                return false;
            }

            // check last update failed 
            if (_failedLoads.Contains(info.AssetId))
            {
                return false;
            }

            // sanity checks passed so find asset
            _dynamicAssets[info.AssetId].updated = true;

            return true;
        }

		/// <summary>
		/// Registers for game events so that "LoadResource" requests reach HandleLoadRequest;
		/// OnApplicationQuit and OnDestroy remove this listener.
		/// </summary>
		void Start()
		{
            Events.instance.AddListener<GameEvent>(OnGameEvent);
		}

		/// <summary>
		/// Works through four steps per frame, in order: schedule lookups, turn lookup results into
		/// download requests, advance the file manager, then raise queued events.
		/// </summary>
		void Update()
		{
            DateTime now = DateTime.Now;

            // resource updates - check each item
            foreach (KeyValuePair<string, AssetState> pair in _dynamicAssets.ToList())
            {
                string assetId = pair.Key;
                AssetState asset = pair.Value;

                // do nothing if within request interval: let results clear pipeline
                double elapsed = (now - asset.lastUpdate).TotalSeconds;
                // Example: with RequestTimeInSec 1, an asset whose last recorded update was 0.5 s
                // ago is skipped this frame. The gate applies only after the first lookup.
                if (asset.numRetry > 0 && elapsed < this.RequestTimeInSec)
                {
                    continue;
                }
                
                if (asset.updated)
                {
                    // refresh request if overdue
                    if (elapsed > this.RefreshTimeInSec)
                    {
                        asset.numRetry++;
                        asset.lastUpdate = now;

                        string regKey = GetRegistryKey(assetId);
                        RegistryManagerUnity.Instance.SetLocalProperty(regKey, "last_update_request", DateTime.Now.ToString());

                        Debug.Log("Lookup request (refresh): " + assetId);
                        this._resourceServerManager.Lookup(TorriTroManagerUnity.Instance.appId, assetId);
                    }
                }
                else
                {
                    // immediate retry on first lookup. after first retry, we delay exponentially
                    if ( (asset.numRetry == 0) || (elapsed > Math.Pow(10,asset.numRetry) ) )
                    {
                        // backoff retry request
                        asset.numRetry++;

                        string regKey = GetRegistryKey(assetId);
                        RegistryManagerUnity.Instance.SetLocalProperty(regKey, "last_update_request", DateTime.Now.ToString());

                        Debug.Log("Lookup request (retry): " + assetId);
                        this._resourceServerManager.Lookup(TorriTroManagerUnity.Instance.appId, assetId);
                    }
                    else if (elapsed > this.RefreshTimeInSec)
                    {
                        // refresh request on time out interval
                        asset.lastUpdate = now;
                        string regKey = GetRegistryKey(assetId);
                        RegistryManagerUnity.Instance.SetLocalProperty(regKey, "last_update_request", DateTime.Now.ToString());

                        Debug.Log("Lookup request (timeout): " + assetId);
                        this._resourceServerManager.Lookup(TorriTroManagerUnity.Instance.appId, assetId);
                    }
                }
                // AssetState is a class, so this stores the same object that was already changed
                // in place.
                _dynamicAssets[assetId] = asset;

            }

            // check for lookup response
            if (this._resourceServerManager != null)
            {
                // Each result is compared with the registry, and only misses lead to a download.
                List<ResourceServerManager.AssetInfo> results = this._resourceServerManager.ProcessResponses();
                foreach (ResourceServerManager.AssetInfo info in results)
                {
                    //! check cache to see if asset already downloaded
                    if (!CheckCachedValue(info))
                    {
                        Debug.Log("Download request: " + info.AssetName);
                        this._fileServerManager.Download(info);
                    }
                }
            }


            // process file requests / responses
            if (this._fileServerManager != null)
            {
                // Advances pending downloads and unpacking; state changes are reported through the
                // FileUpdated event handled by OnFileUpdated.
                this._fileServerManager.Update();
            }

            // notify events
            if (_notifyEvents.Count > 0)
            {
                lock(NotifyLock) {
                    foreach (GameEvent ev in _notifyEvents)
                    {
	                    Events.instance.Raise(ev);
                    }
                    _notifyEvents.Clear();
                }
            }

		}

        #region Game Event Handling

        /// <summary>
        /// Only "LoadResource" is handled, and its parameter is the asset id to start tracking;
        /// other event names are ignored.
        /// </summary>
        private void OnGameEvent(GameEvent e)
        {
            switch (e.EventName)
            {
                case "LoadResource":
                    string value = e.EventParameter;
                    this.HandleLoadRequest(value);
                    break;

                default:
                    break;
            }
        }
        #endregion Game Event Handling
        
        /// <summary>
        /// Delegates to CheckForUpdates, which replaces any existing state for that id.
        /// </summary>
        private void HandleLoadRequest(string eventParameter)
        {
            CheckForUpdates(eventParameter);
        }



        /// <summary>
        /// Drops both manager references and removes the game event listener registered in Start.
        /// </summary>
        public void OnDestroy()
        {
            if(_resourceServerManager != null)
            {
                _resourceServerManager = null;
            }

            if(_fileServerManager != null)
            {
                _fileServerManager = null;
            }

            Events.instance.RemoveListener<GameEvent>(OnGameEvent);

        }

        protected static bool applicationIsQuitting = false;
        /// <summary>
        /// Static, so one lock guards the event queue whichever instance queues or flushes.
        /// </summary>
        protected static object NotifyLock = new object();


        /// <summary>
        /// Progress 0 maps to the Started event, any value other than ProgressMax maps to Progress,
        /// and equal values map to Completed. For example, Download at 40 of 100 queues
        /// "DownloadProgress" with "id,name,40,100". With ProgressMax 0 and Progress 0, the Started
        /// name is used because that test comes first.
        /// </summary>
        private void UpdateProgressBar(FileServerManager.FileInfo fileInfo)
        {
            // state -> event
            string eventName = null;
            switch (fileInfo.State)
            {
                case FileServerManager.FileState.Download:

                    if (fileInfo.Progress == 0)
                    {
                        eventName = "DownloadStarted";
                    }
                    else if (fileInfo.Progress != fileInfo.ProgressMax)
                    {
                        eventName = "DownloadProgress";
                    }
                    else
                    {
                        eventName = "DownloadCompleted";
                    }

                    this.Notify(new GameEvent(eventName, fileInfo.AssetId + "," + fileInfo.Name + "," + fileInfo.Progress + "," + fileInfo.ProgressMax));
                    break;


                case FileServerManager.FileState.Unpack:

                    if (fileInfo.Progress == 0)
                    {
                        eventName = "UnpackStarted";
                    }
                    else if (fileInfo.Progress != fileInfo.ProgressMax)
                    {
                        eventName = "UnpackProgress";
                    }
                    else
                    {
                        eventName = "UnpackCompleted";
                    }

                    this.Notify(new GameEvent(eventName, fileInfo.AssetId + "," + fileInfo.Name + "," + fileInfo.Progress + "," + fileInfo.ProgressMax));
                    break;

                // Lookup, Corrupted and Completed states carry only the asset id as the event
                // parameter.
                case FileServerManager.FileState.Lookup:
                    this.Notify(new GameEvent("AssetLookup", fileInfo.AssetId));
                    break;

                case FileServerManager.FileState.Corrupted:
                    this.Notify(new GameEvent("AssetCorrupted", fileInfo.AssetId));
                    break;

                case FileServerManager.FileState.Completed:
                    this.Notify(new GameEvent("AssetReady", fileInfo.AssetId));
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// The key must match the folder, separator and name combination used by
        /// LoadDynamicResource. A true result only means some object is cached under that key, not
        /// that it has a given type.
        /// </summary>
        public bool IsDynamicResourceLoaded(string assetId, string folder, string name)
        {
            if (!this._cache.ContainsKey(assetId))
            {
                return false;
            }

            // have we loaded this one already
            Dictionary<string, UnityEngine.Object> cache = this._cache[assetId];
            if (cache.ContainsKey(folder + Path.DirectorySeparatorChar + name))
            {
                return true;
            }

            return false;
        }


        #region Dynamic Resource Lifecycle

        /// <summary>
        /// Lifecycle handling runs before the optional progress events, so for a completed file
        /// DynamicResourceUpdate and DynamicResourceChanged are queued ahead of AssetReady.
        /// </summary>
        private void OnFileUpdated(FileServerManager.FileInfo fileInfo)
        {
            switch (fileInfo.State)
            {
                case FileServerManager.FileState.Completed:
                    HandleCompletedAsset(fileInfo);
                    break;
                case FileServerManager.FileState.Corrupted:
                    HandleCorruptedAsset(fileInfo.AssetId);
                    break;
                default:
                    break;

            }

            // UI updates
            if (UseProgressBar)
            {
                this.UpdateProgressBar(fileInfo);
            }

        }


        /// <summary>
        /// For example, asset id "abc" gives the registry section "resource_abc".
        /// </summary>
        private static string GetRegistryKey(string assetId)
        {
            return RegistryPrefix + assetId;
        }

        /// <summary>
        /// A Config package may carry a config.json whose text is loaded into the registry; a read
        /// error is only logged, and the asset is still recorded as completed. The version and
        /// cache_path written here are what CheckCachedValue compares on later lookups and what
        /// LoadDynamicResource uses as its base folder.
        /// </summary>
        private void HandleCompletedAsset(FileServerManager.FileInfo fileInfo)
        {
            // asset type specific methods
            switch (fileInfo.Type)
            {
                case ResourceServerManager.FileType.Bundle:
                    break;

                case ResourceServerManager.FileType.Config:
                    try
                    {
                        // check for config.json file in package
                        string configPath = fileInfo.UnpackPath + Path.DirectorySeparatorChar + "config.json";
                        if (File.Exists(configPath))
                        {
                            string json = File.ReadAllText(configPath);
                            if(!String.IsNullOrEmpty(json))
                            {
                                RegistryManagerUnity.Instance.LoadJSON(json);
                            }
                        }
                    }
                    catch(Exception ex)
                    {
                        Debug.Log(ex);
                    }
                    break;
            }

            // cache updated info based on registry key
            string regKeyAll = GetRegistryKey(fileInfo.AssetId);
            
            // update last update for all asset types
            RegistryManagerUnity.Instance.SetLocalProperty(regKeyAll, "last_update", DateTime.Now.ToString());

            // last version
            RegistryManagerUnity.Instance.SetLocalProperty(regKeyAll, "version", fileInfo.Version);

            // asset type
            RegistryManagerUnity.Instance.SetLocalProperty(regKeyAll, "type", fileInfo.Type.ToString());

            // last path
            RegistryManagerUnity.Instance.SetLocalProperty(regKeyAll, "cache_path", fileInfo.UnpackPath);


            // check status
            if (this._failedLoads.Contains(fileInfo.AssetId))
            {
                // Removing the id lets CheckCachedValue report a hit again on later lookups.
                this._failedLoads.Remove(fileInfo.AssetId);
            }

            // clear in-mem cache for asset
            if (this._cache.ContainsKey(fileInfo.AssetId))
            {
                var cache = this._cache[fileInfo.AssetId];
                // Clearing makes LoadDynamicResource reload objects from the new unpacked files
                // instead of returning ones from the old version.
                lock (cache)
                {
                    // clear in-mem cache
                    this._cache[fileInfo.AssetId].Clear();
                }
            }


            // update state
            this._dynamicAssets[fileInfo.AssetId].lastUpdate = DateTime.Now;
            // Setting numRetry to 0 and a fresh lastUpdate puts the asset on the refresh schedule,
            // with the next lookup after RefreshTimeInSec. The asset must be tracked in
            // _dynamicAssets or the indexer throws.
            this._dynamicAssets[fileInfo.AssetId].updated = true;
            this._dynamicAssets[fileInfo.AssetId].numRetry = 0;

            // send notifications
            this.Notify(new GameEvent("DynamicResourceUpdate", "AppId=" + fileInfo.AppId + "\nAssetId=" + fileInfo.AssetId + "\nVersion=" + fileInfo.Version));
            // Both events are queued and raised by the next flush in Update; DynamicResourceUpdate
            // carries newline-separated AppId, AssetId and Version pairs.
            this.Notify(new GameEvent("DynamicResourceChanged", fileInfo.AssetId));
        }

        protected List<GameEvent> _notifyEvents = new List<GameEvent>();
        /// <summary>
        /// Only queues the event; Update raises it, so handlers run inside Update rather than
        /// inside the file manager's callback.
        /// </summary>
        private void Notify(GameEvent ev)
        {
            lock(NotifyLock)
            {
                this._notifyEvents.Add(ev);
            }
        }


        /// <summary>
        /// Null or empty ids are ignored. Replacing the state resets numRetry to 0 and updated to
        /// false, so the next Update sends a lookup at once even if the asset was already current.
        /// </summary>
        public void CheckForUpdates(string assetId)
        {
            if (!String.IsNullOrEmpty(assetId))
            {
                // new state
                this._dynamicAssets[assetId] = new AssetState();
            }
        }

        /// <summary>
        /// Marks the asset as not current, so Update returns to the backoff branch with its
        /// existing retry count. It also deletes the registry section, so the next lookup result
        /// misses CheckCachedValue and triggers a fresh download.
        /// </summary>
        private void HandleCorruptedAsset(string assetId)
        {

            // Delete all cached resources 
            this._dynamicAssets[assetId].updated = false;

            // clear in-memory cache
            if (!this._cache.ContainsKey(assetId))
            {
                // An empty entry is created so later loads have a dictionary to fill.
                this._cache[assetId] = new Dictionary<string, UnityEngine.Object>();
            }
            else
            {
                var cache = this._cache[assetId];
                lock (cache)
                {
                    this._cache[assetId].Clear();
                }

            }
            // clean up registry (and code) cache
            string regKey = GetRegistryKey(assetId);
            RegistryManagerUnity.Instance.DeleteLocalSection(regKey);

            // ensure cached file is removed
            this._fileServerManager.DeleteFile(assetId);
        }

        #endregion Dynamic Resource Lifecycle

        #region Dynamic Resource Load

        /// <summary>
        /// Loads a Texture2D or Sprite from the asset's unpacked folder and keeps it in the
        /// in-memory cache, so a second call gives the cached object. Null when the asset or the
        /// file isn't there.
        /// </summary>
        public T LoadDynamicResource<T>(string assetId, string folder, string name) where T : UnityEngine.Object
        {
            // A cached object counts only when it is of type T. For example, a Texture2D cached
            // under folder "ui" and name "logo.png" but requested as a Sprite is reloaded from
            // disk and replaces the cached texture.
            string key = folder + Path.DirectorySeparatorChar + name;
            if (IsDynamicResourceLoaded(assetId, folder, name) && this._cache[assetId][key] is T)
            {
                return this._cache[assetId][key] as T;
            }

            // The base folder is the cache_path stored by HandleCompletedAsset; without it nothing
            // is loaded.
            string cachePath = RegistryManagerUnity.Instance.GetLocalProperty(GetRegistryKey(assetId), "cache_path");
            if (String.IsNullOrEmpty(cachePath))
            {
                return null;
            }

            UnityEngine.Object loadedObj = LoadDynamicObject<T>(cachePath + Path.DirectorySeparatorChar + key);
            if (loadedObj == null)
            {
                return null;
            }

            if (!this._cache.ContainsKey(assetId))
            {
                this._cache[assetId] = new Dictionary<string, UnityEngine.Object>();
            }
            // Writes under the same per-asset lock that the completion and corruption handlers
            // take before clearing.
            lock (this._cache[assetId])
            {
                this._cache[assetId][key] = loadedObj;
            }
            return loadedObj as T;
        }

        private UnityEngine.Object LoadDynamicObject<T>(string localPath) where T : UnityEngine.Object
        {
            UnityEngine.Object loadedObj = null;
            // Dispatch is by simple type name, so only Texture2D and Sprite are supported; any
            // other T is logged and gives null.
            switch (typeof(T).Name)
            {
                case "Texture2D":
                    {
                        loadedObj = LoadDynamicTexture2D(localPath);
                    }
                    break;
                case "Sprite":
                    {
                        loadedObj = LoadDynamicSprite(localPath);
                    }
                    break;
                default:
                    {
                        Debug.Log("Invalid dynamic object type: " + typeof(T).Name);
                    }
                    break;
            }

            return loadedObj;
        }

        private static Sprite LoadDynamicSprite(string localPath)
        {
            Texture2D tex = LoadDynamicTexture2D(localPath);
            if (tex != null)
            {
                // The rect spans the whole texture, and the pivot (0,0) puts the sprite's origin
                // at its bottom-left corner.
                return Sprite.Create(tex,  new Rect(0.0f, 0.0f, tex.width, tex.height), new Vector2(0.0f, 0.0f));
            }

            return null;
        }

        private static Texture2D LoadDynamicTexture2D(string localPath)
        {
            // The 2x2 size is a placeholder; LoadImage replaces it with the image's own
            // dimensions.
            Texture2D tex = new Texture2D(2, 2);
            byte[] bytes = LoadLocalFile(localPath);
            if (bytes == null)
            {
                Debug.Log("Invalid image target for dynamic resource");
                // Each failure path destroys the texture so no unused texture object is left
                // behind.
                Destroy(tex);
                return null;
            }

            // Load an actual image from the downloaded bytes.

            if (!tex.LoadImage(bytes))
            {
                Debug.Log("Unable to load texture");
                Destroy(tex);
                return null;
            }

            // The texture is rejected only when both dimensions are zero.
            if (tex.width == 0 && tex.height == 0)
            {
                Debug.Log("Invalid texture size");
                Destroy(tex);
                return null;
            }

            return tex;
        }

        /// <summary>
        /// Returns null for a missing file, a read error or an empty file, and the bytes otherwise;
        /// LoadDynamicTexture2D treats null as failure.
        /// </summary>
        private static byte[] LoadLocalFile(string localPath)
        {

            if (!File.Exists(localPath))
            {
                Debug.Log("File not found at local path: " + localPath);
                return null;
            }
            else
            {
                Debug.Log("Loading file at local path: " + localPath);
            }

            byte[] bytes = null;
            try
            {
                bytes = File.ReadAllBytes(localPath);
            }
            catch (Exception ex)
            {
                Debug.Log("Error reading dynamic resource");
                Debug.Log(ex);
                return null;
            }

            if (bytes == null || bytes.Length == 0)
            {
                Debug.Log("Invalid (empty) dynamic resource");
                return null;
            }

            return bytes;
        }

        #endregion Dynamic Resource Load

	}
}
