/*
 * Fetches ad assignments and media files from a web service and keeps a disk cache of the media.
 * GetAssignment and GetMedia only queue requests on the shared WebServiceDispatcher, and the
 * replies are handled when processResponses is called. An assignment reply records the assignment
 * for its inventory item, then either asks for each media file or reuses the copy already on disk.
 * A media reply writes the file into the cache folder and updates the two inventory maps and the
 * MediaCache metadata. GetAssignmentForInventory and GetMediaForInventory read the results from
 * those maps.
 */
using System;
using System.IO;
using System.Collections.Generic;
using SimpleJSON;
using CoreWebServices;
using WebServicesCommon;

namespace BelbeTia.AdServer
{
    public class AdServerManager
    {
        public string UserId { get; set; }

        public class AssignmentData
        {
            public string inventoryId { get; set; }

        }

        public class MediaData
        {
            public string inventoryId { get; set; }
            public MediaInfo MediaInfo { get; set; }

            internal string assignmentId;
        }

        private string persistentDataPath;
        /// <summary>
        /// Always ends with a slash, so a media id is added straight after it to form the file
        /// path.
        /// </summary>
        private string cachePath;
        private string appId;

        /// <summary>
        /// Inventory id to the media id last stored for it; a null value is treated the same as a
        /// missing key.
        /// </summary>
        Dictionary<string, string> inventoryToMediaMap = null;
        Dictionary<string, string> inventoryToAssignmentMap = null;
        MediaCache mediaCache = null;

        private string urlPath = "";

        public AdServerManager (string serverURL, string urlPath, string userName, string password, string persistentDataPath, string appId)
        {
            // Requests and replies are keyed by this instance, and paths such as "/assignments"
            // are resolved against serverURL + urlPath.
            WebServiceDispatcher.Instance.Register (this, serverURL + urlPath, userName, password);
            this.persistentDataPath = persistentDataPath;
            this.urlPath = urlPath;
            this.appId = appId;

            cachePath = persistentDataPath + "/adCache/";
            if(!Directory.Exists(cachePath))
            {
                Directory.CreateDirectory(cachePath);
            }
            inventoryToMediaMap = new Dictionary<string, string>();
            inventoryToAssignmentMap = new Dictionary<string, string>();
            if(mediaCache == null)
            {
                // Holds metadata (including lastUpdated) for the files in cachePath, and is used
                // to decide whether a file must be downloaded again.
                mediaCache = new MediaCache (cachePath);
            }
        }

        public void GetAssignment(string inventoryId, List<string> tags)
        {
            JSONClass payload = new JSONClass();
            payload["app_id"] = appId;
            payload["inventoryId"] = inventoryId;
            payload["tags"] = new JSONArray();

            if(tags != null)
            {
                foreach(string tag in tags)
                {
                    // In SimpleJSON, writing to index -1 appends to the array, so the tags keep
                    // their list order.
                    payload["tags"][-1] =  tag;
                }
            }
            payload["userId"] = UserId;

            AssignmentData assignData = new AssignmentData();
            assignData.inventoryId = inventoryId;
            // assignData comes back as response.State, which is how processResponses knows which
            // inventory item the reply is for.
            WebServiceDispatcher.Instance.Post(this, "/assignments", null, payload.ToJSON(1), RequestPriority.High, assignData);
        }

        public void GetMedia(MediaInfo mediaInfo, string inventoryId, string assignmentId)
        {
            MediaData data = new MediaData();
            data.MediaInfo = mediaInfo;
            data.inventoryId = inventoryId;
            data.assignmentId = assignmentId;
            WebServiceDispatcher.Instance.Get(this, "/media/" + mediaInfo.mediaId,
                new Dictionary<string, string>{{"alt", "data"}}, RequestPriority.High, data, true);
        }

        /// <summary>
        /// Only forgets the mappings; cached files and MediaCache entries stay, so later
        /// assignments can reuse them without downloading.
        /// </summary>
        public void Clear()
        {
            inventoryToAssignmentMap.Clear();
            inventoryToMediaMap.Clear();
        }

        public string GetAssignmentForInventory(string inventoryId)
        {
            if(!inventoryToAssignmentMap.ContainsKey(inventoryId) || inventoryToAssignmentMap[inventoryId] == null)
                return null;
            else
                return inventoryToAssignmentMap[inventoryId];
        }

        /// <summary>
        /// Drains every queued reply for this instance and returns the inventory ids whose media
        /// changed; an id can appear more than once when an assignment lists several media entries.
        /// </summary>
        public List<string> processResponses ()
        {
            List<string> updatedList = new List<string>();
            IList<IResponse> responses = WebServiceDispatcher.Instance.GetResponses (this);
            foreach (WebServicesCommon.IResponse response in responses)
            {
                if(response.UrlPath == "/assignments")
                {
                    if(response.StringResult == null)
                    {
                        Console.WriteLine("AdServerManager no assignment available - null response");
                        continue;
                    }
                    Console.WriteLine("AdServerManager assignment response" + response.StringResult);
                    JSONNode jsonObj = JSON.Parse (response.StringResult);
                    if (jsonObj == null)
                    {
                        Console.WriteLine("AdServerManager no assignment available - json parse error");
                        continue;
                    }
                    string assignmentId = jsonObj["assignmentId"];
                    AssignmentData assignmentData = response.State as AssignmentData;

                    // Recorded before any media arrives, so GetAssignmentForInventory returns the
                    // new id while downloads are still pending.
                    inventoryToAssignmentMap[assignmentData.inventoryId] = assignmentId;
                    var mids = jsonObj["mediaIds"].AsArray;
                    // Each entry is serialized back to JSON text, and MediaInfo is built from that
                    // text.
                    foreach (JSONClass media in mids)
                    {
                        MediaInfo mediaInfo = new MediaInfo(media.ToString());
                        if(ShouldDownloadMedia(mediaInfo))
                        {
                            GetMedia(mediaInfo, assignmentData.inventoryId, assignmentId);
                        }
                        else
                        {
                            // Assign the assignment Id and media id to the inventory item even if the media isn't new to us
                            if(!inventoryToMediaMap.ContainsKey(assignmentData.inventoryId) || inventoryToMediaMap[assignmentData.inventoryId] != media["mediaId"].Value)
                            {
                                inventoryToAssignmentMap[assignmentData.inventoryId] = assignmentId;
                                inventoryToMediaMap[assignmentData.inventoryId] = media["mediaId"];
                                updatedList.Add(assignmentData.inventoryId);
                            }
                        }
                    }
                }
                else if(response.UrlPath.StartsWith("/media/"))
                {
                    // A missing or empty body leaves the maps and cache unchanged, so the
                    // inventory keeps whatever media it had.
                    if (response.StreamResult != null && response.StreamResult.Length > 0)
                    {
                        MediaData mediaData = response.State as MediaData;
                        if (mediaData != null)
                        {
                            using (response.StreamResult)
                            using (FileStream fileOutput = File.Create(cachePath + mediaData.MediaInfo.mediaId))
                            {
                                int offset = 0;
                                byte[] buffer = new byte[4096];
                                // Copies the body in chunks of up to 4096 bytes; offset holds the
                                // byte count of the last Read, and the loop stops when Read
                                // returns 0.
                                while ((offset = response.StreamResult.Read(buffer, 0, buffer.Length)) != 0)
                                {
                                    fileOutput.Write(buffer, 0, offset);
                                }
                            }
                            // The maps are set only after the file is fully written, so the
                            // mapping points to a complete file.
                            inventoryToMediaMap[mediaData.inventoryId] = mediaData.MediaInfo.mediaId;
                            inventoryToAssignmentMap[mediaData.inventoryId] = mediaData.assignmentId;

                            // Stores the new metadata so that ShouldDownloadMedia can compare
                            // lastUpdated on the next assignment.
                            mediaCache[mediaData.MediaInfo.mediaId] = mediaData.MediaInfo;

                            mediaCache.Flush();
                            updatedList.Add(mediaData.inventoryId);
                        }
                    }
                }
            }
            return updatedList;
        }

        public void SaveSession()
        {
            mediaCache.SaveSession();
        }

        /// <summary>
        /// Downloads when the file is missing, when there is no cache entry, or when the cached
        /// entry is older, for example cached lastUpdated 5 and incoming 7; with 7 and 7 the file
        /// is reused.
        /// </summary>
        private bool ShouldDownloadMedia(MediaInfo mediaInfo)
        {
            bool shouldDownload = !MediaFileExists(mediaInfo.mediaId) ||
                    !mediaCache.ContainsKey(mediaInfo.mediaId) || mediaCache[mediaInfo.mediaId] == null ||
                    (mediaCache.ContainsKey(mediaInfo.mediaId) && mediaCache[mediaInfo.mediaId] != null && mediaCache[mediaInfo.mediaId].lastUpdated < mediaInfo.lastUpdated);
            return shouldDownload;
        }

        public byte[] GetMediaForInventory(string inventoryId)
        {
            // Returns null both for an unknown inventory id and for one mapped to null.
            if(!inventoryToMediaMap.ContainsKey(inventoryId) || inventoryToMediaMap[inventoryId] == null)
                return null;

            if(MediaFileExists(inventoryToMediaMap[inventoryId]))
            {
                return File.ReadAllBytes(cachePath + inventoryToMediaMap[inventoryId]);
            }
            // cached file is no longer available
            inventoryToMediaMap.Remove(inventoryId);
            return null;
        }

        bool MediaFileExists(string mediaId)
        {
            return File.Exists(cachePath + mediaId);
        }

        public delegate string AsyncMethodCallerAssignment(string RESTURL, string content);
        public delegate Stream AsyncMethodCallerMedia(string RESTURL);

    }
}
