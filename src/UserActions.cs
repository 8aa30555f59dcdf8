/*
 * Keeps an in-memory list of directory paths. Each add, remove and lookup runs under one lock
 * object, so callers on several threads see a consistent list. Lookups and removals compare paths
 * ordinally, ignoring case.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NLog;

namespace Elbenix.AirMount {
    /// <summary>
    /// Store directory paths of actions performed by user
    /// </summary>
    public class UserActions  {

        private List<string> directoryPaths;
        
        public UserActions(){
            directoryPaths = new List<string>();
        }

        public void AddDirectoryPath(string path){
            
            // Null or empty paths are ignored. Duplicates are kept, so adding "C:\A" twice stores
            // two entries.
            if (string.IsNullOrEmpty(path)) return;

            lock(directoryPathsLock) {
                directoryPaths.Add(path);
            }
        }

        public void RemoveDirectoryPath(string path){

            if (string.IsNullOrEmpty(path)) return;

            lock(directoryPathsLock) {
                // Only the first case-insensitive match is removed. After adding "C:\A" twice, one
                // RemoveDirectoryPath("c:\a") still leaves HasDirectoryPath true.
                int index = directoryPaths.FindIndex(s => s.Equals(path, StringComparison.OrdinalIgnoreCase));
                if (index == -1) return;
                try {
                    directoryPaths.RemoveAt(index);
                } catch {
                }
            }
        }

        public bool HasDirectoryPath(string path){

            if (string.IsNullOrEmpty(path)) return false;

            lock(directoryPathsLock){
                return directoryPaths.Contains(path, StringComparer.OrdinalIgnoreCase);
            }
        }

        Logger logger = LogManager.GetLogger("UserActions");
        object directoryPathsLock = new object();
    }
}
