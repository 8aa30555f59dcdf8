/*
 * Keeps one shared FileAdapter per device and path in a dictionary keyed by "deviceUUID|path".
 * Each entry carries a count of how many callers hold it open. Callers pair OpenAdapterForPath
 * with CloseAdapterForPath, and the close that brings the count to zero drops the entry. The
 * delete, move, copy and truncate operations each open an adapter, act on it and close it again.
 * When no adapter is held for a path, deletion works directly on the data file and its two
 * metadata side files. Every change to the dictionary happens under a lock on the manager, which
 * is reached through the lazily created SharedManager instance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NLog;
using System.Runtime.Serialization.Formatters.Binary;
using System.IO;
using Newtonsoft.Json;
using Elbenix.Kit;
using System.Collections.Concurrent;
using Elbenix.AirMount.Properties;

namespace Elbenix.AirMount.Core
{
    /**
     *  @brief 文件适配器管理
    **/
    
    public sealed class FileAdapterManager
    {
        /// <summary>
        /// Private, so the only instance is the one SharedManager hands out.
        /// </summary>
        private FileAdapterManager()
        {
        }

        /// <summary>
        /// Created on first access under instanceLock, so concurrent first calls still get a single
        /// instance.
        /// </summary>
        public static FileAdapterManager SharedManager
        {
            get
            {
                lock (instanceLock)
                {
                    if (sharedInstance == null)
                    {
                        sharedInstance = new FileAdapterManager();
                    }
                    return sharedInstance;
                }
            }
        }

        /// <summary>
        /// Returns the adapter filed under the device and path, creating it on first use, and
        /// raises its RefCount by one. Returns null when either argument is null or empty, because
        /// no key can be made. Each successful call must be matched by a CloseAdapterForPath call
        /// with the same arguments.
        /// </summary>
        public FileAdapter OpenAdapterForPath(string path, string deviceUUID)
        {
            string adapterKey = MakeKeyFromPath(path, deviceUUID);
            if (string.IsNullOrEmpty(adapterKey))
                return null;

            FileAdapter adapter = null;

            // Lookup, creation and the count change happen under one lock. Two callers opening the
            // same path at once therefore share one adapter, and both opens are counted.
            lock (this)
            {                
                if (!fileAdapters.TryGetValue(adapterKey, out adapter))
                {
                    adapter = new FileAdapter(path);
                    logger.Debug("did create file adapter({0}) for key({1}", GetHashCode(), adapterKey);
                    fileAdapters.Add(adapterKey, adapter);
                }
                adapter.RefCount++;
            }

            logger.Debug("did open file adapter({0}) for key({1}", GetHashCode(), adapterKey);

            return adapter;
        }

        /// <summary>
        /// Lowers the count of the adapter for the key and removes the entry when the count reaches
        /// zero. A key that cannot be built, or is not present, is ignored. Removal only unlinks
        /// the adapter from the manager; callers still holding a reference keep it.
        /// </summary>
        public void CloseAdapterForPath(string path, string deviceUUID)
        {
            string adapterKey = MakeKeyFromPath(path, deviceUUID);
            if (string.IsNullOrEmpty(adapterKey))
                return;

            lock (this)
            {
                FileAdapter adapter = null;

                if (fileAdapters.TryGetValue(adapterKey, out adapter))
                {
                    adapter.RefCount--;
                    // Only an exact zero removes the entry. For example, two opens and then two
                    // closes take the count 2, 1, 0, and the second close removes it.
                    if (adapter.RefCount == 0)
                    {
                        logger.Debug("will remove file adapter({0}) with key({1})", GetHashCode(), adapterKey);
                        fileAdapters.Remove(adapterKey);
                    }
                }
            }
        }

        /// <summary>
        /// Removes every entry whose key begins with the given text, whatever its count. Later
        /// opens for that device then create new adapters.
        /// </summary>
        public void CloseAdaptersWithDeviceUUID(string deviceUUID)
        {
            lock (this)
            {
                // The keys are copied into a list first, because a Dictionary cannot be changed
                // while its Keys collection is being enumerated.
                List<string> deviceKeys = fileAdapters.Keys.Where(item => item.StartsWith(deviceUUID)).ToList();

                foreach (string item in deviceKeys)
                {
                    fileAdapters.Remove(item);
                }
            }
        }

        /// <summary>
        /// Forgets all adapters regardless of their counts. A later open starts again from a count
        /// of one.
        /// </summary>
        public void CloseAllAdapters()
        {
            lock (this)
            {
                fileAdapters.Clear();
            }
        }

        /// <summary>
        /// If an adapter is held for the key, deletes through it. Otherwise removes the data file,
        /// then the plain metadata file, then the upload metadata file derived from the path,
        /// stopping at the first delete that fails. Returns true when nothing was there to delete.
        /// </summary>
        public bool DeleteAdapterForPath(string path, string deviceUUID)
        {
            string adapterKey = MakeKeyFromPath(path, deviceUUID);
            if (string.IsNullOrEmpty(adapterKey))
            {
                logger.Error("FAILED to delete adapter at path due to no key");
                return false;
            }

            lock (this)
            {
                bool success = false;
                FileAdapter adapter = null;

                if (fileAdapters.TryGetValue(adapterKey, out adapter))
                {
                    logger.Debug("will DELETE file adapter({0}) for key({1})", GetHashCode(), adapterKey);
                    // The entry stays in the dictionary; it is removed only by the matching
                    // CloseAdapterForPath calls.
                    success = adapter.DeleteFile();
                }
                else
                {
                    string error = null;

                    if (File.Exists(path))
                    {
                        if (!DeleteFileAtPath(path, out error))
                        {
                            logger.Error("FAILED to remove file at path ({0}) due to ({1})", path, error ?? "Unknown error");
                            return false;
                        }
                    }

                    // false gives the plain side-file name and true, below, gives the upload name.
                    // For example, data.bin maps to data.meta and data-upload.meta.
                    string metaPath = FileAdapterMetadata.MetadataFilePathFromFilePath(path, false);
                    if (File.Exists(metaPath))
                    {
                        if (!DeleteFileAtPath(metaPath, out error))
                        {
                            logger.Error("FAILED to remove file metadata at path ({0}) due to ({1})", path, error ?? "Unknown error");
                            return false;
                        }
                    }

                    metaPath = FileAdapterMetadata.MetadataFilePathFromFilePath(path, true);
                    if (File.Exists(metaPath))
                    {
                        if (!DeleteFileAtPath(metaPath, out error))
                        {
                            logger.Error("FAILED to remove file upload metadata at path ({0}) due to ({1})", path, error ?? "Unknown error");
                            return false;
                        }
                    }

                    success = true;
                }

                return success;
            }
        }

        /// <summary>
        /// Wraps File.Delete so that an exception becomes a false result with its text in error,
        /// letting callers log it and return.
        /// </summary>
        private bool DeleteFileAtPath(string path, out string error)
        {
            error = null;

            try
            {
                File.Delete(path);
            }
            catch (Exception ex)
            {
                error = ex.ToString();
                return false;
            }

            return true;
        }

        /// <summary>
        /// Moves the adapter for originalPath to newPath under the manager lock. Open and Close
        /// take the same lock again, which Monitor allows because its locks are reentrant on the
        /// owning thread. A missing source file, or equal paths, count as success with nothing
        /// done.
        /// </summary>
        public bool UpdateAdapterForPath(string originalPath, string newPath, string deviceUUID)
        {
            lock (this)
            {
                if (string.IsNullOrEmpty(originalPath) || string.IsNullOrEmpty(newPath))
                {
                    logger.Error("Failed to move file from ({0}) to ({1}) as the paths cannot be empty", originalPath ?? "empty", newPath ?? "empty");
                    return false;
                }

                // There is nothing on disk to move, so the call reports success without touching
                // the dictionary.
                if (!File.Exists(originalPath))
                    return true;

                if (!originalPath.Equals(newPath))
                {
                    string originalKey = MakeKeyFromPath(originalPath, deviceUUID);
                    if (string.IsNullOrEmpty(originalKey))
                    {
                        logger.Error("FAILED to move file at path ({0}) due to no key", originalPath);
                        return false;
                    }

                    FileAdapter adapter = null;

                    // A file already at the destination is cleared through its own adapter first.
                    // That adapter is closed on both outcomes so its count is not left raised.
                    if (File.Exists(newPath))
                    {
                        adapter = OpenAdapterForPath(newPath, deviceUUID);
                        if (adapter == null)
                        {
                            logger.Error("FAILED to move file at path ({0}) as open adapter failed for new path ({1})", originalPath, newPath);
                            return false;
                        }

                        if (!adapter.DeleteFile())
                        {
                            logger.Error("FAILED to move file to path ({0}) as the existing file at path cannot be removed", newPath);
                            CloseAdapterForPath(newPath, deviceUUID);
                            return false;
                        }

                        CloseAdapterForPath(newPath, deviceUUID);
                    }

                    // The adapter is opened and closed around the move, so its count goes back to
                    // where it was. If no other user had it open, closing it removes the old key
                    // before the new key is added; otherwise the old key is removed below, so a
                    // later open of the original path gets an adapter of its own.
                    adapter = OpenAdapterForPath(originalPath, deviceUUID);
                    // Only the bool result of the adapter's own UpdateFilePath decides whether the
                    // dictionary is rekeyed.
                    bool success = adapter.UpdateFilePath(newPath);

                    CloseAdapterForPath(originalPath, deviceUUID);

                    if (success)
                    {
                        // Drops the old key and any stale entry for the new key, then files the
                        // moved adapter under it. Dictionary.Add would throw if the key were
                        // already there.
                        string newKey = MakeKeyFromPath(newPath, deviceUUID);
                        fileAdapters.Remove(originalKey);
                        fileAdapters.Remove(newKey);
                        fileAdapters.Add(newKey, adapter);

                        logger.Debug("UPDATED file adapter key from ({0}) to ({1})", originalKey, newKey);
                    }

                    return success;
                }

                return true;
            }
        }

        /// <summary>
        /// Follows the same steps as UpdateAdapterForPath but copies instead of moving. The source
        /// adapter keeps its key, and no entry is added for newPath; the copy gets an adapter on
        /// its first open.
        /// </summary>
        public bool CopyAdapterForPath(string originalPath, string newPath, string deviceUUID)
        {
            lock (this)
            {
                if (string.IsNullOrEmpty(originalPath) || string.IsNullOrEmpty(newPath))
                {
                    logger.Error("FAILED to copy file from ({0}) to ({1}) as paths cannot be empty", originalPath ?? "empty", newPath ?? "empty");
                    return false;
                }

                if (!File.Exists(originalPath))
                    return true;

                if (!originalPath.Equals(newPath))
                {
                    string originalKey = MakeKeyFromPath(originalPath, deviceUUID);
                    if (string.IsNullOrEmpty(originalKey))
                    {
                        logger.Error("FAILED to copy file at path due to no key");
                        return false;
                    }

                    FileAdapter adapter = null;

                    if (File.Exists(newPath))
                    {
                        // OpenAdapterForPath returns null only for an empty path or device id.
                        // Both newPath and deviceUUID are already known to be non-empty at this
                        // point.
                        adapter = OpenAdapterForPath(newPath, deviceUUID);

                        if (!adapter.DeleteFile())
                        {
                            logger.Error("FAILED to copy file to path ({0}) as the existing file at path cannot be removed", newPath);
                            CloseAdapterForPath(newPath, deviceUUID);
                            return false;
                        }

                        CloseAdapterForPath(newPath, deviceUUID);
                    }

                    adapter = OpenAdapterForPath(originalPath, deviceUUID);
                    bool success = adapter.CopyToFilePath(newPath);

                    CloseAdapterForPath(originalPath, deviceUUID);

                    return success;
                }

                return true;
            }
        }

        /// <summary>
        /// Rejects empty arguments and a zero size before locking. Then opens the adapter, asks it
        /// to truncate, closes it, and returns the adapter's result.
        /// </summary>
        public bool TruncateAdapterForPath(string path, long filesize, string deviceUUID)
        {
            if (string.IsNullOrEmpty(path) || string.IsNullOrEmpty(deviceUUID))
            {
                logger.Error("FAILED to truncate file at path ({0}), uuid ({1}) as path/uuid cannot be empty", path ?? "empty", deviceUUID ?? "empty");
                return false;
            }

            if (filesize == 0)
            {
                logger.Error("FAILED to truncate file at path ({0}), as filesize cannot be zero", path);
                return false;
            }
            

            bool success = false;

            lock (this)
            {
                FileAdapter adapter = OpenAdapterForPath(path, deviceUUID);

                // Monitor locks are reentrant, so re-entering the lock already held here does not
                // block.
                lock(this)
                { 
                    success = adapter.TruncateToFilesize(filesize);
                }

                CloseAdapterForPath(path, deviceUUID);
            }

            return success;
        }

        /// <summary>
        /// Builds the dictionary key as the device id, a bar, then the path; for example ("dev1",
        /// "C:\a.txt") gives "dev1|C:\a.txt". Returns null when either part is null or empty.
        /// </summary>
        private string MakeKeyFromPath(string path, string deviceUUID)
        {
            if (string.IsNullOrEmpty(path) || string.IsNullOrEmpty(deviceUUID))
                return null;

            return string.Format("{0}|{1}", deviceUUID, path);
        }

        /// <summary>
        /// Returns the text before the first bar, which is the device part of a key made by
        /// MakeKeyFromPath.
        /// </summary>
        private string DeviceUUIDFromKey(string key)
        {
            if (string.IsNullOrEmpty(key))
                return null;

            string[] components = key.Split('|');

            return components.FirstOrDefault();
        }

        /// <summary>
        /// Returns the text after the last bar; for "dev1|C:\a.txt" that is "C:\a.txt".
        /// </summary>
        private string PathFromKey(string key)
        {
            if (string.IsNullOrEmpty(key))
                return null;

            string[] components = key.Split('|');

            return components.LastOrDefault();
        }

        static private Logger logger = LogManager.GetLogger("FileAdapterManager");
        static private FileAdapterManager sharedInstance = null;
        static private readonly object instanceLock = new object();

        /// <summary>
        /// Maps each device-and-path key to its shared adapter. Every read and change of it happens
        /// inside lock(this).
        /// </summary>
        private Dictionary<string, FileAdapter> fileAdapters = new Dictionary<string, FileAdapter>();
    }
}
