/*
 * Keeps a map from device id strings to device objects, guarded by a lock on the map itself. A
 * persisted list is read with BinaryFormatter from a file named after the list in the caches
 * directory when it is built. That file is rewritten after each change. An unpersisted list stays
 * in memory, and subclasses choose the name and whether to persist.
 */
using NLog;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Elbenix.Kit;
using System.Runtime.Serialization.Formatters.Binary;
using System.Security.Cryptography;

namespace Elbenix.AirMount.Core
{
    public abstract class Whitelist
    {
        static private Logger logger = LogManager.GetLogger(typeof(Whitelist).Name);

        /// <summary>
        /// Read once when the class is first used; every list's file lives in this directory.
        /// </summary>
        static private string storagePath = StorageManager.Instance.CachesStoragePath;

        private readonly string filePath;
        private Dictionary<string, object> whitelist;
        private string name = null;
        private bool persisted = false;

        public uint Count
        {
            get
            {
                lock (whitelist)
                {
                    return (uint)whitelist.Count;
                }
            }
        }

        /// <summary>
        /// The persisted form: the map comes from the file when it loads, and starts empty
        /// otherwise.
        /// </summary>
        public Whitelist(string name)
        {
            this.name = name;
            this.persisted = true;
            this.filePath = Path.Combine(storagePath, name);

            if (!Load())
                whitelist = new Dictionary<string, object>();         
        }

        public Whitelist(string name, bool persisted)
        {
            this.name = name;
            this.persisted = persisted;
            this.filePath = Path.Combine(storagePath, name);            

            if (!Load())
                whitelist = new Dictionary<string, object>();            
        }

        /// <summary>
        /// Stores the device under the id with Set, then saves. Null or empty ids and null devices
        /// are ignored.
        /// </summary>
        public void RegisterDevice(string uuidString, object device)
        {
            if (string.IsNullOrEmpty(uuidString) || device == null)
                return;

            lock (whitelist)
            {
                whitelist.Set(uuidString, device);
                Save();
            }
        }

        public void UnregisterDevice(string uuidString)
        {
            if (string.IsNullOrEmpty(uuidString))
                return;

            lock (whitelist)
            {
                // Saves only when an entry was actually removed, so an unknown id causes no write.
                if (whitelist.Remove(uuidString))
                {
                    Save();
                }
            }
        }

        public bool DeviceRegistered(string uuidString)
        {
            if (string.IsNullOrEmpty(uuidString))
                return false;

            lock (whitelist)
            {
                return whitelist.ContainsKey(uuidString);
            }
        }

        /// <summary>
        /// Returns an array copied under the lock, which callers can enumerate while the map
        /// changes.
        /// </summary>
        public string[] RegisteredDeviceUuidStrings()
        {
            lock (whitelist)
            {
                return whitelist.Keys.ToArray();
            }
        }

        public object DeviceWithUuidString(string uuidString)
        {
            if (string.IsNullOrEmpty(uuidString))
                return null;

            lock (whitelist)
            {
                object data = null;
                // An unknown id leaves data null.
                whitelist.TryGetValue(uuidString, out data);

                return data;
            }
        }
        
        /// <summary>
        /// Returns false without touching the file for an unpersisted list or a missing file.
        /// Otherwise deserializes the map; on an error it logs a warning and falls through to the
        /// null check below.
        /// </summary>
        private bool Load()
        {
            if (!persisted)
                return false;

            if (!File.Exists(filePath))
            {
                logger.Warn("Problem loading whitelist for ({0}) as the file is missing", name);
                return false;
            }

            using (Stream stream = File.Open(filePath, FileMode.Open))
            {
                try
                {
                    var formatter = new BinaryFormatter();
                    whitelist = (Dictionary<string, object>)formatter.Deserialize(stream);
                }
                catch (Exception ex)
                {
                    logger.Warn("Problem loading whitelist for ({0}) due to {1}", name, ex.Message);
                }
                finally
                {
                    stream.Close();
                }
            }

            // The field is still null here unless deserialization succeeded, because Load runs
            // from the constructors before anything else sets it.
            bool success = (whitelist != null);
            if (whitelist == null)
                whitelist = new Dictionary<string, object>();
            return success;
        }

        /// <summary>
        /// Writes the whole map to the list's file. It is called with the map lock held from
        /// RegisterDevice and UnregisterDevice, so two writes do not interleave. Failures are
        /// logged and not reported to the caller.
        /// </summary>
        private void Save()
        {
            // An empty list is written too, so the last device removed does not come back from
            // the file.
            if ((!persisted) || whitelist == null)
                return;

            using (Stream stream = File.Open(filePath, FileMode.OpenOrCreate))
            {
                try
                {
                    var formatter = new BinaryFormatter();
                    formatter.Serialize(stream, whitelist);
                }
                catch (Exception ex)
                {
                    logger.Warn("Problem saving whitelist for ({0}) due to {1}", name, ex.Message);
                }
                finally
                {
                    stream.Close();
                }
            }
        }    
    }
}
