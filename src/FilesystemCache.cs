/*
 * Keeps one serialized object per volume in a file named by the volume UUID under the storage
 * manager's caches path, and hands out shared, reference-counted handles to it. Callers get a
 * FilesystemCache from the process-wide FilesystemCacheManager through OpenCache, read or replace
 * its contents with Load and Save, and give it back with CloseCache. Each open must be matched by
 * a close before the manager drops its entry. Load and Save lock on the cache instance, while the
 * manager's dictionary is guarded by locking the manager itself.
 */
using System;
using System.IO;
using System.Windows;
using System.Linq;
using System.Net.NetworkInformation;
using System.Collections.Generic;

using NLog;
using Elbenix.Kit;
using Elbenix.PeerNetwork;
using Elbenix.AirMount.Core;

namespace Elbenix.AirMount
{
    /// <summary>
    /// Each FilesystemCache corresponds to a unique "volume" which contains the cache directory that stores cached data belonged to the corresponding "volume"
    /// </summary>
    public class FilesystemCache
    {
        private static Logger logger = LogManager.GetLogger("FilesystemCache");
        private string cacheDirPath;
        /// <summary>
        /// Full path of the cache data, built from the caches storage path and VolumeUUID; Load and
        /// Save open it as a single file, not a folder.
        /// </summary>
        private string cacheRootPath;

        public string VolumeUUID { get; }
        public string VolumeLabel { get; }
        /// <summary>
        /// Count of OpenCache calls not yet matched by CloseCache; the manager changes it while
        /// holding its own lock.
        /// </summary>
        public int RefCount { get; set; }

        public FilesystemCache(string volumeUUID, string volumeLabel)
        {
            VolumeUUID  = volumeUUID;
            VolumeLabel = volumeLabel;
            cacheDirPath = StorageManager.Instance.CachesStoragePath;
            // Path.Combine throws on a null UUID, but OpenCache never gets here with a null or
            // empty one because MakeKey rejects it first.
            cacheRootPath = Path.Combine(cacheDirPath, VolumeUUID);
        }

        ~FilesystemCache()
        {
            logger.Debug("Dealloc filesystem cache ({0})", VolumeLabel);
        }

        /// <summary>
        /// Equality and hashing use only VolumeUUID, so two caches with the same UUID but different
        /// labels compare equal.
        /// </summary>
        public override bool Equals(object obj)
        {
            FilesystemCache cache = obj as FilesystemCache;
            if (cache == null)
                return false;
            return this.VolumeUUID.Equals(cache.VolumeUUID);
        }

        public override int GetHashCode()
        {
            return VolumeUUID.GetHashCode();
        }

        public object Load()
        {
            lock (this)
            {
                // A missing file is the normal first-use case and yields null without logging; a
                // failed read also yields null but is logged.
                if( string.IsNullOrEmpty(cacheRootPath) ||
                    !File.Exists(cacheRootPath) )
                    return null;

                object obj = null;
                try
                {
                    using( FileStream fs = File.OpenRead( cacheRootPath ) )
                    {
                        System.Runtime.Serialization.IFormatter formatter = new System.Runtime.Serialization.Formatters.Binary.BinaryFormatter();
                        obj = formatter.Deserialize( fs );
                    }
                }
                catch (Exception exception)
                {
                    logger.Error("FAILED to load nodes for volume ({0}) due to {1}", VolumeLabel, exception.ToString() );
                }
                return obj;
            }
        }

        /// <summary>
        /// Returns false for a null object or any write failure. The file is rewritten from empty.
        /// </summary>
        public bool Save(object obj)
        {
            if (obj == null)
                return false;
            
            lock (this)
            {
                bool success = false;
                try
                {
                    using( FileStream fs = File.Create( cacheRootPath ) )
                    {
                        System.Runtime.Serialization.IFormatter formatter = new System.Runtime.Serialization.Formatters.Binary.BinaryFormatter();
                        formatter.Serialize( fs, obj );
                        success = true;
                    }
                }
                catch (Exception exception)
                {
                    logger.Error("FAILED to save nodes for volume ({0}) due to {1}", VolumeLabel, exception.ToString() );
                }
                return success;
            }
        }

    }

    /// <summary>
    /// Manage the creation and the destruction of all FilesystemCache objects
    /// </summary>
    public sealed class FilesystemCacheManager
    {
        private static FilesystemCacheManager sharedInstance = null;
        private static readonly object instanceLock = new object();

        /// <summary>
        /// Keyed by what MakeKey returns, which is only the UUID, so the label must be non-empty
        /// but does not distinguish entries.
        /// </summary>
        private Dictionary<string, FilesystemCache> caches;

        private FilesystemCacheManager()
        {
            caches = new Dictionary<string, FilesystemCache>();
        }

        public static FilesystemCacheManager SharedManager
        {
            get
            {
                lock (instanceLock)
                {
                    if (sharedInstance == null)
                    {
                        sharedInstance = new FilesystemCacheManager();
                    }
                    return sharedInstance;
                }
            }
        }

        public FilesystemCache OpenCache(string volumeUUID, string volumeLabel)
        {
            string key = MakeKey(volumeUUID, volumeLabel);
            if (string.IsNullOrEmpty(key))
                return null;
            
            lock (this)
            {
                FilesystemCache cache = null;
                // The first open of a UUID creates the cache and later opens reuse it, keeping the
                // first label. Example: opening UUID A twice leaves one entry with RefCount 2.
                if (!caches.TryGetValue(key, out cache))
                {
                    cache = new FilesystemCache(volumeUUID, volumeLabel);
                    caches.Add(key, cache);
                }
                cache.RefCount++;
                return cache;
            }
        }

        public void CloseCache(string volumeUUID, string volumeLabel)
        {
            string key = MakeKey(volumeUUID, volumeLabel);
            if (string.IsNullOrEmpty(key))
                return;
            
            lock (this)
            {
                FilesystemCache cache = null;
                if (!caches.TryGetValue(key, out cache))
                    return;  // error: no such cached object
                
                cache.RefCount--;
                // Example: RefCount 2, then two closes give 1 and then 0, and the entry is
                // dropped; a later OpenCache for that UUID builds a fresh instance.
                if (!(cache.RefCount > 0))
                {
                    //remove cache
                    caches.Remove(key);
                }
            }
        }

        public void CloseCache(FilesystemCache cache)
        {
            if (cache == null)
                return;
            CloseCache(cache.VolumeUUID, cache.VolumeLabel);
        }

        /// <summary>
        /// Drops every reference of each cache, so none survives this call. The nested CloseCache
        /// re-enters the same lock, which Monitor permits on one thread.
        /// </summary>
        public void CloseAllCaches()
        {
            lock (this)
            {
                // ToList takes a snapshot because CloseCache removes entries, and changing a
                // Dictionary while enumerating it throws. Setting RefCount to 0 makes the
                // decrement reach -1, so the entry is removed whatever its count was.
                foreach (FilesystemCache cache in caches.Values.ToList())
                {
                    cache.RefCount = 0;
                    CloseCache(cache);
                }
            }
        }
        
        private String MakeKey(string uuid, string label)
        {
            // A null key makes OpenCache return null and CloseCache do nothing.
            if (string.IsNullOrEmpty(uuid) ||
                string.IsNullOrEmpty(label))
                return null;
            return uuid;
        }
    }
}
