/*
 * Downloads bundle and config assets from a web service into a per-asset cache folder, checks each
 * one by size and MD5, then extracts it as a zip archive and reports each stage through
 * FileUpdated. Download queues a low-priority GET through WebServiceDispatcher and passes a
 * FileInfo along as the request state. Responses are only collected when Update is called: it
 * writes each stream to the cache file and runs ProcessDownload, which checks the file and then
 * unpacks it. The same FileInfo object is changed and passed to every notification, so listeners
 * read its current State and progress fields.
 */
using System;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using CoreWebServices;
using WebServicesCommon;

namespace GalmeVan.Server
{
    public class FileServerManager
    {
        /// <summary>
        /// Copies the asset descriptor's fields and adds download-tracking fields, whose internal
        /// setters limit changes to this assembly.
        /// </summary>
        public class FileInfo : ResourceServerManager.AssetInfo
        {
            public FileInfo(ResourceServerManager.AssetInfo info)
            {
                AppId = info.AppId;
                AppName = info.AppName;
                AssetId = info.AssetId;
                AssetName = info.AssetName;
                Version = info.Version;
                FileName = info.FileName;
                Hash = info.Hash;
                Size = info.Size;
                Type = info.Type;
                Description = info.Description;
            }

            public String Name { get; set; }

            public FileState State { get; internal set; }

            /// <summary>
            /// Counted against ProgressMax: while downloading it is a percent out of 100, and while
            /// unpacking it counts entries out of the archive's entry count.
            /// </summary>
            public int Progress { get; internal set; }

            public String FilePath { get; internal set; }

            public Int64 RcvSize { get; internal set; }

            public String Error { get; internal set; }

            public Int64 ProgressMax { get; internal set; }

            public String SelectedItem { get; internal set; }

            public String UnpackPath { get; internal set; }
        }

        public enum FileState
        {
            Lookup,
            Download,
            Unpack,
            Completed,
            Corrupted
        }

        public event FileUpdateDelegate FileUpdated;

        public delegate void FileUpdateDelegate(FileInfo info);

        /// <summary>
        /// Root folder of the cache; each asset gets its own subfolder named by its AssetId.
        /// </summary>
        public string CachePath { get; internal set; }

        public FileServerManager(string serverUrl, string urlPath, string userName, string password, string cachePath)
        {
            // Later Get calls use paths relative to this combined base URL, and GetResponses(this)
            // returns the responses queued for this instance.
            WebServiceDispatcher.Instance.Register(this, serverUrl + urlPath, userName, password);
            CachePath = cachePath;

            if (!Directory.Exists(CachePath))
                Directory.CreateDirectory(CachePath);
        }

        /// <summary>
        /// Returns false and sends no request for other file types; for Bundle or Config it returns
        /// true once the request is queued, not when the download ends. For example, asset "a1",
        /// version 3, file "x.zip" requests "/a1/3/x.zip", is stored at CachePath/a1/x.zip and is
        /// unpacked into CachePath/a1/x.
        /// </summary>
        public bool Download(ResourceServerManager.AssetInfo assetInfo)
        {
            FileInfo info = new FileInfo(assetInfo);
            ResourceServerManager.FileType fileType = assetInfo.Type;
            if (fileType == ResourceServerManager.FileType.Bundle ||
                fileType == ResourceServerManager.FileType.Config)
            {
                if (!Directory.Exists(GetCacheDir(info)))
                    Directory.CreateDirectory(GetCacheDir(info));

                info.FilePath = GetCacheFile(info);
                info.UnpackPath = GetUnpackDir(info);
                info.ProgressMax = 100;
                info.Progress = 0;


                // The FileInfo is the request state, so the response hands it back to Update to
                // tell where the file goes.
                WebServiceDispatcher.Instance.Get(this, "/" + info.AssetId + "/" + info.Version + "/" + info.FileName, null, RequestPriority.Low, info, true);
                NotifyWithState(info, FileState.Download);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Copies from the input's current position in 8 KB chunks until Read returns 0.
        /// </summary>
        public static void CopyStream(Stream input, Stream output)
        {
            byte[] buffer = new byte[8192];
            int len;
            while ((len = input.Read(buffer, 0, buffer.Length)) > 0)
            {
                output.Write(buffer, 0, len);
            }
        }


        public void Update()
        {
            foreach (var response in WebServiceDispatcher.Instance.GetResponses(this))
            {
                // A response with a null or empty stream is skipped without any notification, so
                // its FileInfo stays in the Download state.
                if (response.StreamResult != null && response.StreamResult.Length > 0) {
                    FileInfo state = response.State as FileInfo;

                    // Any earlier copy in the cache is replaced by the new download.
                    if (File.Exists(state.FilePath))
                        File.Delete(state.FilePath);

                    using (Stream output = File.Create(state.FilePath)) {
                        CopyStream(response.StreamResult, output);
                    }

                    ProcessDownload(state);
                }
            }
        }

        /// <summary>
        /// Takes the byte count and percentage from the progress event arguments and rebroadcasts
        /// them with the Download state.
        /// </summary>
        private void OnDownloadProgressChanged(object sender, DownloadProgressChangedEventArgs e)
        {
            FileInfo info = e.UserState as FileInfo;
            info.RcvSize = e.BytesReceived;
            info.Progress = e.ProgressPercentage;

            NotifyWithState(info, FileState.Download);
        }

        /// <summary>
        /// The file is valid only if it exists, its length equals Size and its MD5 hex string
        /// equals Hash. The length is checked first, so a file of the wrong size is never hashed.
        /// </summary>
        private bool CheckFile(FileInfo info)
        {
            if (File.Exists(info.FilePath))
            {
                using (FileStream file = new FileStream(info.FilePath, FileMode.Open))
                {
                    using (MD5 md5 = MD5.Create())
                    {
                        if (info.Size != file.Length)
                            return false;
                        // BitConverter gives "AB-CD-…"; removing the dashes and upper-casing gives
                        // 32 hex characters, which are compared case-sensitively with Hash.
                        if (!String.Equals(info.Hash, BitConverter.ToString(md5.ComputeHash(file)).Replace("-", "").ToUpper()))
                            return false;
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// State is set before the event is raised so handlers see the new stage; with no handlers
        /// only the state changes.
        /// </summary>
        private void NotifyWithState(FileInfo info, FileState state)
        {
            info.State = state;
            
            if(FileUpdated != null)
                FileUpdated(info);
        }

        private void OnDownloadFileCompleted(object sender, System.ComponentModel.AsyncCompletedEventArgs e)
        {
            ProcessDownload(e.UserState as FileInfo);
        }

        /// <summary>
        /// Reports the finished download at 100 percent before checking it; a failed check or a
        /// failed unpack both end in Corrupted.
        /// </summary>
        private void ProcessDownload(FileInfo info)
        {
            info.Progress = 100;
            NotifyWithState(info, FileState.Download);
            if (CheckFile(info))
            {
                if (Unpack(info))
                    NotifyWithState(info, FileState.Completed);
                else
                    NotifyWithState(info, FileState.Corrupted);
            }
            else
                NotifyWithState(info, FileState.Corrupted);
        }


        public void DeleteFile(FileInfo info)
        {
            DeleteFile(info.AssetId);
        }

        /// <summary>
        /// Removes the whole asset folder, both the archive and its unpacked contents; any
        /// exception is caught, so the caller gets no sign of failure.
        /// </summary>
        public void DeleteFile(String assetId)
        {
            try {
                var cacheDir = GetCacheDir(assetId);
                if (Directory.Exists(cacheDir))
                    Directory.Delete(cacheDir, true);
            }
            catch{
            }
        }
        
        public string GetCacheFile(FileInfo info)
        {
            return CachePath + Path.DirectorySeparatorChar + info.AssetId + Path.DirectorySeparatorChar + info.FileName;
        }

        /// <summary>
        /// The unpack folder sits next to the archive and is named after the file without its
        /// extension, e.g. "x.zip" unpacks into "x".
        /// </summary>
        public string GetUnpackDir(FileInfo info)
        {
            return GetCacheDir(info) + Path.DirectorySeparatorChar + Path.GetFileNameWithoutExtension(info.FileName);
        }

        public string GetCacheDir(FileInfo info)
        {
            return GetCacheDir(info.AssetId);
        }

        public string GetCacheDir(string assetId)
        {
            return CachePath + Path.DirectorySeparatorChar + assetId;
        }

        /// <summary>
        /// Progress goes up once per entry, directories and skipped entries included, so it reaches
        /// ProgressMax only at the end.
        /// </summary>
        protected bool Unpack(FileInfo info)
        {
            using (ICSharpCode.SharpZipLib.Zip.ZipFile zipFile = new ICSharpCode.SharpZipLib.Zip.ZipFile(info.FilePath))
            {
                info.ProgressMax = zipFile.Count;
                info.Progress = 0;
                NotifyWithState(info, FileState.Unpack);
                string unpackDir = GetUnpackDir(info);
                foreach (ICSharpCode.SharpZipLib.Zip.ZipEntry zipEntry in zipFile)
                {
                    info.Progress++;
                    if (zipEntry.IsDirectory != true)
                    {
                        // An entry name that ends in a separator gives an empty file name and is
                        // skipped.
                        string fileName = Path.GetFileName(zipEntry.Name);
                        if (!String.IsNullOrEmpty(fileName))
                        {
                            string fileToExtractPath = unpackDir + Path.DirectorySeparatorChar + zipEntry.Name;
                            // An entry whose path resolves outside unpackDir, such as one starting
                            // with "../", is skipped, so every write stays inside the asset's
                            // unpack folder.
                            if (!IsInsideDirectory(unpackDir, fileToExtractPath))
                                continue;
                            string directoryName = Path.GetDirectoryName(fileToExtractPath);
                            info.SelectedItem = fileName;
                            NotifyWithState(info, FileState.Unpack);
                            // Creates the entry's subfolders before File.Create, which fails when
                            // the parent folder is missing.
                            if (directoryName.Length > 0)
                                Directory.CreateDirectory(directoryName);
                            
                            using (Stream zipStream = zipFile.GetInputStream(zipEntry))
                            using (Stream fileStreamToWrite = File.Create(fileToExtractPath))
                            {
                                int bufferSize = 2048;
                                byte[] buffer = new byte[bufferSize];

                                // Copies in 2048-byte chunks; bufferSize is reused to hold the
                                // count each Read returns, and 0 ends the loop.
                                while (true)
                                {
                                    bufferSize = zipStream.Read(buffer, 0, buffer.Length);
                                    if (bufferSize > 0)
                                        fileStreamToWrite.Write(buffer, 0, bufferSize);
                                    else
                                        break;
                                }
                            }
                        }
                    }
                }
                info.Progress = (int)info.ProgressMax;
                NotifyWithState(info, FileState.Unpack);
                return true;
            }
           
        }

        /// <summary>
        /// Adding a trailing separator to the root stops a sibling folder such as ".../x2" from
        /// passing as inside ".../x". The comparison is ordinal, so it is case-sensitive.
        /// </summary>
        private static bool IsInsideDirectory(string baseDir, string path)
        {
            string root = Path.GetFullPath(baseDir);
            if (!root.EndsWith(Path.DirectorySeparatorChar.ToString()))
                root += Path.DirectorySeparatorChar;
            return Path.GetFullPath(path).StartsWith(root, StringComparison.Ordinal);
        }
    }
}
