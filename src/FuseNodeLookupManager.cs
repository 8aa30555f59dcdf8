/*
 * Keeps one process-wide map of path-to-node dictionaries, one dictionary per device UUID, which
 * FuseNode fetches on first use and caches. Each per-device dictionary compares keys ignoring
 * case, in line with the case-insensitive name lookups in FuseNode. The lock on this instance
 * guards only the outer map; edits to a returned dictionary rely on FuseNode's own static lock.
 */
using System;
using System.Collections.Generic;
using System.Linq;


namespace Elbenix.AirMount
{
    public sealed class FuseNodeLookupManager
    {
        private static FuseNodeLookupManager sharedInstance = null;
        private static readonly object instanceLock = new object();

        private Dictionary<string, Dictionary<string, FuseNode>> lookupTables;

        private FuseNodeLookupManager()
        {
            lookupTables = new Dictionary<string, Dictionary<string, FuseNode>>();
        }

        /// <summary>
        /// Created on first read under instanceLock, so concurrent first reads share one instance.
        /// </summary>
        public static FuseNodeLookupManager SharedManager
        {
            get
            {
                lock(instanceLock)
                {
                    if (sharedInstance == null)
                    {
                        sharedInstance = new FuseNodeLookupManager();
                    }

                    return sharedInstance;
                }
            }
        }

        /// <summary>
        /// Null for a null or empty UUID; otherwise returns the stored table, or creates and stores
        /// an empty one.
        /// </summary>
        public Dictionary<string, FuseNode> NodeLookupTableForDeviceUUID(string deviceUUID)
        {
            if (string.IsNullOrEmpty(deviceUUID)) return null;

            lock (this)
            {
                Dictionary<string, FuseNode> lookupTable = null;
                if (!lookupTables.TryGetValue(deviceUUID, out lookupTable))
                {
                    lookupTable = new Dictionary<string, FuseNode>(StringComparer.OrdinalIgnoreCase);
                    lookupTables.Add(deviceUUID, lookupTable);
                }

                return lookupTable;
            }
        }

        /// <summary>
        /// The table is emptied before being dropped, so nodes that cached it see no entries. A
        /// later request for the same UUID gets a new dictionary, which those nodes do not see.
        /// </summary>
        public void ClearNodeLookupTableForDeviceUUID(string deviceUUID)
        {
            if (string.IsNullOrEmpty(deviceUUID)) return;

            lock (this)
            {
                Dictionary<string, FuseNode> lookupTable = null;

                if (lookupTables.TryGetValue(deviceUUID, out lookupTable))
                {
                    lookupTable.Clear();
                    lookupTables.Remove(deviceUUID);
                }
            }
        }

        /// <summary>
        /// Every cached dictionary is emptied in place before the map itself is cleared.
        /// </summary>
        public void ClearAllTables()
        {
            lock (this)
            {
                foreach (var lookupTable in lookupTables.Values.ToList())
                {
                    lookupTable.Clear();
                }

                lookupTables.Clear();
            }
        }
    }
}
