/*
 * Looks up asset metadata on a resource server through the shared WebServiceDispatcher, in two
 * steps. Lookup queues a GET to /lookup with an AssetInfo as the request state and returns at
 * once. A later ProcessResponses call drains this manager's responses from the dispatcher, fills
 * those same AssetInfo objects from successful JSON replies and returns them. The dispatcher keys
 * requests and responses by this instance, so the constructor's registration must happen before
 * any lookup.
 */
using System;
using CoreWebServices;
using System.Collections.Generic;
using System.IO;
using SimpleJSON;

namespace GalmeVan.Server
{
	public class ResourceServerManager
	{
		protected static string DefaultRepoInfoUrl = "http://downloads.datapacks.example/datapacks/info/";
		protected static string DefaultRepoDataUrl = "http://downloads.datapacks.example/datapacks/data/";

		public string ServerPathUrl { get; internal set; }

		public ResourceServerManager(string serverUrl, string urlPath, string userName, string password, string persistentDataPath)
		{
			// The dispatcher is given the full base address, while ServerPathUrl keeps only the
			// path part.
			WebServiceDispatcher.Instance.Register(this, serverUrl + urlPath, userName, password);
			ServerPathUrl = urlPath;
		}

		public class ResourceServerResponse<T>
		{
			public IAsyncResult result { get; set; }
			public T requestDelegate { get; set; }
		}

		/// <summary>
		/// Holds the lookup inputs and, once a reply is processed, the server's metadata for one
		/// asset.
		/// </summary>
		public class AssetInfo : ResourceServerResponse<AsyncMethodCallerResource>
		{
			public string AppId {get; set; }
			public string AppName {get; internal set;}
			public string AssetId {get; internal set; }
			public string AssetName {get; internal set; }
			public string Version {get; set;}
			public string FileName {get; set;}
			public string Hash {get; set;}
			public long Size {get; set;}
			public FileType Type {get; set;}
			public string Description {get; set;}
		}

		public enum FileType
		{
			Unknown,
			Bundle,
			Config
		}

		public bool Lookup(string appId, string assetId)
		{
			AssetInfo info = new AssetInfo ();
			info.AssetId = assetId;
			info.AppId = appId;
			
			var parameters = new Dictionary<string, string>
			{
				{"app_id", appId },
				{"asset_id", assetId }
			};
			// The AssetInfo comes back from the dispatcher as response.State, which is how each
			// reply is matched to its lookup.
			WebServiceDispatcher.Instance.Get(this, "/lookup", parameters, RequestPriority.High, info);
		
			// True only means the request was queued; results arrive later through
			// ProcessResponses.
			return true;
		}
		
		public delegate string AsyncMethodCallerResource(string RESTURL, string content);
		public delegate Stream AsyncMethodCallerResourceAsStream(string RESTURL);

			
		public List<AssetInfo> ProcessResponses()
		{
			var responses = new List<AssetInfo>();
			foreach(var response in WebServiceDispatcher.Instance.GetResponses(this))
			{
				if (!String.IsNullOrEmpty(response.StringResult))
				{
					JSONNode node = JSON.Parse(response.StringResult);

					// Only replies whose status is 1 produce a result, so an empty, unparseable or
					// other-status reply means that lookup never appears in the returned list.
					if (node != null && node ["status"].AsInt == 1) {
						JSONClass data = (node ["data"] as JSONClass);
						AssetInfo info = response.State as AssetInfo;
						info.AppId = data["app_id"].Value;
						info.AppName = data["app_name"].Value;
						info.AssetId = data ["asset_id"].Value;
						info.AssetName = data ["asset_name"].Value;
						info.Version = data ["version"].Value;
						info.FileName = data ["file_name"].Value;
						info.Hash = data ["hash"].Value;
						info.Size = data ["size"].AsLong;
						info.Type = GetType (data ["type"].Value);
						info.Description = data ["description"].Value;
						responses.Add (info);
					}
				}
			}
			return responses;
		}


		/// <summary>
		/// Matches names without regard to case, so "bundle" gives Bundle and "CONFIG" gives
		/// Config, while empty text or any other name falls back to Unknown instead of throwing.
		/// </summary>
		public static ResourceServerManager.FileType GetType(String value)
		{
			try
			{
				if (!String.IsNullOrEmpty (value)) {
					return (ResourceServerManager.FileType)Enum.Parse (typeof(ResourceServerManager.FileType), value, true);
				}
			}
			catch (Exception) 
			{
			}
			return ResourceServerManager.FileType.Unknown;
		}
	}
}
