using System;
using System.Linq;
using Elbenix.Kit;

namespace Elbenix.AirMount.Core
{
    /// <summary>
    /// Generic file system access path class with platform specific properties
    /// </summary>
    public static class Storage
    {
        #region Constants

        private const string APPDATA_TEMP_NAME = "Temp";

        private static NLog.Logger logger = NLog.LogManager.GetLogger(typeof(Storage).Name);

        #endregion

        #region Public Properties

        public static string PathForInternalStorage(Storage.StorageType type)
        {
            // For example, <LocalApplicationData>\Temp\<AppName>; Roaming uses ApplicationData
            // instead. The result is an empty string if the folder can't be made.
            return Storage.DirectoryPath(System.IO.Path.Combine(AppDataDirectoryPath(type), APPDATA_TEMP_NAME, ApplicationInfo.AppName));
        }

        public static string PathForExternalStorage()
        {
            // Personal resolves to the user's Documents folder.
            return Storage.DirectoryPath(System.IO.Path.Combine(DocumentsDirectoryPath(), ApplicationInfo.AppName));
        }

        #endregion

        #region Enum

        /// <summary>
        /// Only Local selects the local app-data folder. Any other value, including an undefined
        /// cast, selects roaming.
        /// </summary>
        public enum StorageType { Roaming = 0, Local };

        #endregion

        #region Private Utility Methods

        private static string AppDataDirectoryPath(Storage.StorageType type)
        {
            var storageType = (type == Storage.StorageType.Local) ? Environment.SpecialFolder.LocalApplicationData : Environment.SpecialFolder.ApplicationData;
            return Environment.GetFolderPath(storageType);
        }

        private static string DocumentsDirectoryPath()
        {
            return Environment.GetFolderPath(Environment.SpecialFolder.Personal);
        }

        private static string DirectoryPath(string path)
        {
            // Returns the path, or an empty string (never null) if a file in the way can't be
            // removed or the folder can't be created.
            if (System.IO.Directory.Exists(path))
            {
                return path;
            }
            else if (!Storage.RemoveFileWithDirectoryPath(path))
            {
                return String.Empty;
            }
            else if (Storage.CreateDirectoryAtPath(path))
            {
                return path;
            }
            else
            {
                return String.Empty;
            }
        }

        /// <summary>
        /// A plain file with the folder's name would block directory creation, so it is deleted
        /// first and its content is lost.
        /// </summary>
        private static bool RemoveFileWithDirectoryPath(string path)
        {
            if (System.IO.File.Exists(path))
            {
                try
                {
                    System.IO.File.Delete(path);
                }
                catch (Exception e)
                {
                    logger.Warn("Problem deleting file that has the same directory name ({0}) due to {1}", path, e.Message);
                    return false;
                }
            }

            // Having no file at the path counts as success.
            return true;
        }

        private static bool CreateDirectoryAtPath(string path)
        {
            if (String.IsNullOrEmpty(path))
            {
                return false;
            }

            try
            {
                System.IO.Directory.CreateDirectory(path);
                return true;
            }
            catch (Exception e)
            {
                logger.Warn("Problem creating directory at path ({0}) due to {1}", path, e.Message);
            }

            return false;
        }

        #endregion
    }

    /// <summary>
    /// Storage manager for managing file system for reading/writing files
    /// </summary>
    public class StorageManager
    {
        #region Constants

        /// <summary>
        /// Directory path for storing first launch flag file
        /// </summary>
        private const string FIRST_LAUNCH_DIRECTORY_NAME = "firstlaunch";

        /// <summary>
        /// Directory path for storing file contents
        /// </summary>
        private const string FILE_DIRECTORY_NAME = "files";

        /// <summary>
        /// Directory path for storing logging contents
        /// </summary>
        private const string LOG_DIRECTORY_NAME = "logs";

        /// <summary>
        /// Directory path for storing temporary file contents
        /// </summary>
        private const string TMP_DIRECTORY_NAME = "tmp";

        /// <summary>
        /// Directory path for caching file content
        /// </summary>
        private const string CACHE_DIRECTORY_NAME = "caches";

        /// <summary>
        /// Directory path for updates file content
        /// </summary>
        private const string UPDATE_DIRECTORY_NAME = "updates";

        /// <summary>
        /// Directory path for headless rendering thumbnails
        /// </summary>
        private const string THUMBNAIL_DIRECTORY_NAME = "thumbnails";

        /// <summary>
        /// Directory path for storing actual data file contents
        /// </summary>
        private const string PICTURE_DIRECTORY_NAME = "data";

        /// <summary>
        /// Directory path for mounting to
        /// </summary>
        private const string MOUNT_DIRECTORY_NAME = "mnt";

        /// <summary>
        /// Directory path for app icons on remote peer
        /// </summary>
        private const string ICON_DIRECTORY_NAME = "icons";

        /// <summary>
        /// The storage manager singleton for managing all files handled by app
        /// </summary>
        private static StorageManager instance = null;
        /// <summary>
        /// The lock is taken on every Instance get, and the instance is created only once.
        /// </summary>
        private static readonly object syncLock = new object();

        private static NLog.Logger logger = NLog.LogManager.GetLogger(typeof(StorageManager).Name);

        #endregion

        #region Enums

        /// <summary>
        /// Save data completion action for handling file saving
        /// </summary>
        /// <param name="success">True if data is saved successfully, false otherwise</param>
        /// <param name="fileUri">The final file URI</param>
        /// <param name="error">Error encountered, null if no error</param>
        public delegate void SaveCompletionAction(bool success, Uri fileUri, string error);

        #endregion

        #region Public Properties

        public static StorageManager Instance
        {
            get
            {
                lock (syncLock)
                {
                    if (instance == null)
                    {
                        instance = new StorageManager();
                    }
                    return instance;
                }
            }
        }

        /// <summary>
        /// Directory path for storing first launch flag file
        /// </summary>
        public string FirstLaunchDirectoryPath
        {
            get
            {
                if (String.IsNullOrEmpty(firstLaunchDirectoryPath))
                {
                    // The path is cached after the first non-empty build and is not checked for
                    // existence. CreateFirstLaunchDirectory makes the folder.
                    firstLaunchDirectoryPath = System.IO.Path.Combine(this.PrivateStoragePath, FIRST_LAUNCH_DIRECTORY_NAME);
                }
                return firstLaunchDirectoryPath;
            }
        }

        /// <summary>
        /// Create the first launch flag directory
        /// </summary>
        /// <returns>True if directory can be created or existed, false otherwise</returns>
        public bool CreateFirstLaunchDirectory()
        {
            if (String.IsNullOrEmpty(FirstLaunchDirectoryPath))
            {
                return false;
            }
            else if (System.IO.Directory.Exists(FirstLaunchDirectoryPath))
            {
                return true;
            }
            else if (this.CreateDirectory(FirstLaunchDirectoryPath))
            {
                return true;
            }
            return false;
        }

        private string firstLaunchDirectoryPath;

        public string PrivateStoragePath
        {
            get
            {
                // Null means not resolved yet. A failure leaves it null, so the next access tries
                // again. Once set it is never rechecked, unlike the subfolders below.
                if (privateStoragePath == null)
                {
                    string privateStorageDirectoryPath = Storage.PathForInternalStorage(Storage.StorageType.Local);
                    if (this.CreateDirectory(privateStorageDirectoryPath))
                    {
                        privateStoragePath = privateStorageDirectoryPath;
                    }
                }
                return privateStoragePath;
            }
        }

        public string PublicStoragePath
        {
            get
            {
                if (publicStoragePath == null)
                {
                    // Same pattern as PrivateStoragePath: retried while null, never rechecked once
                    // set.
                    string publicStorageDirectoryPath = Storage.PathForExternalStorage();
                    if (this.CreateDirectory(publicStorageDirectoryPath))
                    {
                        publicStoragePath = publicStorageDirectoryPath;
                    }
                }
                return publicStoragePath;
            }
        }

        public string FilesStoragePath
        {
            get
            {
                // Existence is rechecked on every access, so a folder deleted at runtime is
                // recreated. If recreation fails, the old, now missing path is returned.
                if (filesStoragePath == null || !System.IO.Directory.Exists(filesStoragePath))
                {
                    string tempFilesStoragePath = System.IO.Path.Combine(this.PrivateStoragePath, FILE_DIRECTORY_NAME);
                    if (this.CreateDirectory(tempFilesStoragePath))
                    {
                        filesStoragePath = tempFilesStoragePath;
                    }
                }
                return filesStoragePath;
            }
        }

        public string CachesStoragePath
        {
            get
            {
                if (cachesStoragePath == null || !System.IO.Directory.Exists(cachesStoragePath))
                {
                    string caches = System.IO.Path.Combine(this.PrivateStoragePath, CACHE_DIRECTORY_NAME);
                    if (this.CreateDirectory(caches))
                    {
                        cachesStoragePath = caches;
                    }
                }
                return cachesStoragePath;
            }
        }

        public string LogsStoragePath
        {
            get
            {
                if (logsStoragePath == null || !System.IO.Directory.Exists(logsStoragePath))
                {
                    string logs = System.IO.Path.Combine(this.PrivateStoragePath, LOG_DIRECTORY_NAME);
                    if (this.CreateDirectory(logs))
                    {
                        logsStoragePath = logs;
                    }
                }
                return logsStoragePath;
            }
        }

        public string MountStoragePath
        {
            get
            {
                if (mountStoragePath == null || !System.IO.Directory.Exists(mountStoragePath))
                {
                    string mount = System.IO.Path.Combine(this.PrivateStoragePath, MOUNT_DIRECTORY_NAME);
                    if (this.CreateDirectory(mount))
                    {
                        mountStoragePath = mount;
                    }
                }
                return mountStoragePath;
            }
        }

        public string AppInstallPath
        {
            get
            {
                if (String.IsNullOrEmpty(appInstallPath))
                {
                    try
                    {
                        // GetExecutingAssembly is the assembly holding this code. The result is
                        // therefore this library's folder, which is not always the executable's
                        // folder.
                        string executableLocation = System.Reflection.Assembly.GetExecutingAssembly().Location;
                        string installDirectory = System.IO.Path.GetDirectoryName(executableLocation);
                        if (!System.IO.Directory.Exists(installDirectory))
                        {
                            logger.Error("FAILED to get app install directory due to directory does not exists at ({0})", installDirectory);
                            // Failures return null and are not cached, so each access retries and
                            // logs again.
                            return null;
                        }

                        appInstallPath = installDirectory;
                    }
                    catch(Exception e)
                    {
                        logger.Error("FAILED to get app install directory due to {0}", e.Message);
                        return null;
                    }
                }
                return appInstallPath;
            }
        }

        private string privateStoragePath;
        private string publicStoragePath;
        private string filesStoragePath;
        private string cachesStoragePath;
        private string logsStoragePath;
        private string mountStoragePath;
        private string appInstallPath;

        #endregion

        #region Constructors
        
        /// <summary>
        /// Constructor, prevents public instantiation
        /// </summary>
        private StorageManager()
        {

        }

        #endregion

        #region Public Methods

        public string FileNameFromLogicalFile(FuseLogicalFile logicalFile)
        {
            if (logicalFile == null || String.IsNullOrEmpty(logicalFile.Identifier))
            {
                return String.Empty;
            }

            // Only '/' is replaced, e.g. identifier "a/b" gives "a_b.data".
            return String.Format("{0}.data", logicalFile.Identifier.Replace("/", "_"));
        }

        public string FileNameFromLogicalUrl(Url logicalUrl)
        {
            if (logicalUrl == null)
            {
                return String.Empty;
            }

            LogicalUrlCoder logicalUrlCoder = new LogicalUrlCoder(logicalUrl);
            if (String.IsNullOrEmpty(logicalUrlCoder.ResourcePath))
            {
                return String.Empty;
            }

            try
            {
                string fileExtension = System.IO.Path.GetExtension(logicalUrlCoder.ResourcePath);
                // For example, identifier "a/b" with resource path "x/photo.jpg" gives "a_b.jpg".
                // A resource path with no extension gives just "a_b".
                return String.Format("{0}{1}", logicalUrlCoder.Identifier.Replace("/", "_"), fileExtension);
            }
            catch (Exception e)
            {
                logger.Warn("Problem constructing filename from {0} due to {1}", logicalUrl.ToString(), e.Message);
            }

            return String.Empty;
        }

        /// <summary>
        /// Method to return a directory for headless rendering thumbnails of a device on the 
        /// file system of this device
        /// </summary>
        /// <param name="deviceName">The name of a peer device</param>
        /// <returns>A directory path for the given device</returns>
        public string ThumbnailDirectoryPath(string deviceName)
        {
            // deviceName comes from the peer. It may contain "..", separators, or a rooted path,
            // and a rooted path makes Combine drop the earlier parts. The result is therefore
            // resolved and must lie under files before anything is created.
            string deviceThumbnailDirectoryPath = System.IO.Path.Combine(this.PrivateStoragePath, StorageManager.FILE_DIRECTORY_NAME, deviceName, THUMBNAIL_DIRECTORY_NAME);
            if (!IsPathInsideDirectory(deviceThumbnailDirectoryPath, System.IO.Path.Combine(this.PrivateStoragePath, StorageManager.FILE_DIRECTORY_NAME)))
            {
                logger.Warn("Problem getting thumbnail directory for device ({0}) as it resolves outside of the files directory", deviceName);
                return String.Empty;
            }
            if (this.CreateDirectory(deviceThumbnailDirectoryPath))
            {
                return deviceThumbnailDirectoryPath;
            }
            return String.Empty;
        }

        /// <summary>
        /// Method to return a directory for picture content of a device on the file system of this device
        /// </summary>
        /// <param name="deviceName">The name of a peer device</param>
        /// <returns>A directory path for the given device</returns>
        public string PicturesDirectoryPath(string deviceName)
        {
            // Same containment rule as the thumbnail folder, checked before the directory is
            // created.
            string deviceFilesDirectoryPath = System.IO.Path.Combine(this.PrivateStoragePath, StorageManager.FILE_DIRECTORY_NAME, deviceName, PICTURE_DIRECTORY_NAME);
            if (!IsPathInsideDirectory(deviceFilesDirectoryPath, System.IO.Path.Combine(this.PrivateStoragePath, StorageManager.FILE_DIRECTORY_NAME)))
            {
                logger.Warn("Problem getting pictures directory for device ({0}) as it resolves outside of the files directory", deviceName);
                return String.Empty;
            }
            if (this.CreateDirectory(deviceFilesDirectoryPath))
            {
                return deviceFilesDirectoryPath;
            }
            return String.Empty;
        }

        /// <summary>
        /// Method to return a directory for icon content on file system of this device
        /// </summary>
        /// <param name="deviceName">The name of a peer device</param>
        /// <returns>A directory path for the given device</returns>
        public string IconsDirectoryPath(string deviceName)
        {
            // Same containment rule as the thumbnail folder, checked before the directory is
            // created.
            string deviceIconsDirectoryPath = System.IO.Path.Combine(this.PrivateStoragePath, StorageManager.FILE_DIRECTORY_NAME, deviceName, ICON_DIRECTORY_NAME);
            if (!IsPathInsideDirectory(deviceIconsDirectoryPath, System.IO.Path.Combine(this.PrivateStoragePath, StorageManager.FILE_DIRECTORY_NAME)))
            {
                logger.Warn("Problem getting icons directory for device ({0}) as it resolves outside of the files directory", deviceName);
                return String.Empty;
            }
            if (this.CreateDirectory(deviceIconsDirectoryPath))
            {
                return deviceIconsDirectoryPath;
            }
            return String.Empty;
        }

        /// <summary>
        /// Method to return a file URI with a logical file
        /// </summary>
        /// <param name="logicalFile">The logical file item that represents a file to be fetched resource Url</param>
        /// <param name="deviceName">The string that represents unique device name</param>
        /// <param name="checkExistence">Bool flag to indicate whether the file URI checks existence</param>
        /// <returns>A URI for the file saved in device file system</returns>
        public Uri FileUriForLogicalFile(FuseLogicalFile logicalFile, string deviceName, bool checkExistence)
        {
            string picturesDirectoryPath = PicturesDirectoryPath(deviceName);
            if (String.IsNullOrEmpty(picturesDirectoryPath))
            {
                logger.Warn("Problem getting file uri for ({0}):{1} due to invalid directory path", logicalFile.ToString(), deviceName);
                return null;
            }

            string fileName = FileNameFromLogicalFile(logicalFile);
            if (String.IsNullOrEmpty(fileName))
            {
                logger.Warn("Problem getting file uri for ({0}):{1} due to invalid file name", logicalFile.ToString(), deviceName);
                return null;
            }

            string filePath = System.IO.Path.Combine(picturesDirectoryPath, fileName);
            // Only '/' is replaced in the identifier, so '\' and ".." still reach this point. This
            // check keeps the file inside the pictures folder.
            if (!IsPathInsideDirectory(filePath, picturesDirectoryPath))
            {
                logger.Warn("Problem getting file uri for ({0}):{1} due to file path outside of directory", logicalFile.ToString(), deviceName);
                return null;
            }
            Uri fileUri = null;

            try
            {
                // With checkExistence, a null result for a missing file is the normal outcome, not
                // an error.
                if (checkExistence)
                {
                    // Return uri only if file exists
                    if (System.IO.File.Exists(filePath))
                    {
                        fileUri = new Uri(filePath);
                    }
                }
                else
                {
                    fileUri = new Uri(filePath);
                }
            }
            catch (Exception e)
            {
                logger.Warn("Problem getting file uri for ({0}):{1} due to {2}", logicalFile.ToString(), deviceName, e.Message);
            }
            return fileUri;
        }

        /// <summary>
        /// Method to save thumbnail file to the file system
        /// </summary>
        /// <param name="deviceName">The name of the device that the data is fetched</param>
        /// <param name="data">The data of the file to be saved to file system</param>
        /// <param name="logicalUrl">The logical Url for the fetched resource</param>
        /// <param name="completionAction">The completion action to be invoked once the data is saved</param>
        public void SaveThumbnailDataFromDevice(string deviceName, byte[] data, Url logicalUrl, SaveCompletionAction completionAction)
        {
            string deviceThumbnailDirectoryPath = ThumbnailDirectoryPath(deviceName);
            string fileName = FileNameFromLogicalUrl(logicalUrl);
            string filePath = System.IO.Path.Combine(deviceThumbnailDirectoryPath, fileName);

            bool success = true;
            string error = null;
            Uri fileUri = null;

            try
            {
                // An empty folder means the thumbnail folder could not be had; the bare file name
                // would then resolve in the working directory.
                if (String.IsNullOrEmpty(deviceThumbnailDirectoryPath) || !IsPathInsideDirectory(filePath, deviceThumbnailDirectoryPath))
                {
                    success = false;
                    error = String.Format("File path ({0}) is outside of directory ({1})", filePath, deviceThumbnailDirectoryPath);
                    logger.Warn("Problem saving data to file ({0}) as it is outside of directory ({1})", filePath, deviceThumbnailDirectoryPath);
                }
                // Check if file already has its content, if so use it
                else if (System.IO.File.Exists(filePath))
                {
                    // An existing file is reused as it is and data is not written, so the first
                    // saved copy wins.
                    fileUri = new Uri(filePath);
                }
                else
                {
                    System.IO.File.WriteAllBytes(filePath, data);
                    fileUri = new Uri(filePath);
                }
            }
            catch (Exception e)
            {
                success = false;
                error = e.Message;
                logger.Warn("Problem saving data to file ({0}) due to {1}", filePath, e.Message);
            }

            // The callback runs synchronously, exactly once when given. It runs on success and on
            // every failure handled here.
            if (completionAction != null)
            {
                completionAction(success, fileUri, error);
            }
        }

        #endregion

        #region Controller Methods

        /// <summary>
        /// Method to create a directory if it does not already exist
        /// </summary>
        /// <param name="path">Path to the directory</param>
        /// <returns>True if successful, false otherwise</returns>
        private bool CreateDirectory(string path)
        {
            // Directory.CreateDirectory also creates any missing parent folders.
            if (String.IsNullOrEmpty(path))
            {
                return false;
            }
            try
            {
                // CreateDirectory does nothing if the directory already exists
                System.IO.Directory.CreateDirectory(path);
                return true;
            }
            catch (Exception e)
            {
                logger.Warn("Problem creating directory at path ({0}) due to {1}", path, e.Message);
            }
            return false;
        }

        /// <summary>
        /// Method to check whether a path resolves to a location inside a directory
        /// </summary>
        /// <param name="path">The path to check</param>
        /// <param name="directory">The containing directory, the current directory if empty</param>
        /// <returns>True if the path lies inside the directory, false otherwise</returns>
        private static bool IsPathInsideDirectory(string path, string directory)
        {
            try
            {
                string fullPath = System.IO.Path.GetFullPath(path);
                // For example, "D:\x\files" becomes "D:\x\files\", so "D:\x\files2\a" fails and
                // the directory itself fails too. Only entries below it pass. An empty directory
                // means the current working directory.
                string fullDirectory = System.IO.Path.GetFullPath(String.IsNullOrEmpty(directory) ? "." : directory)
                    .TrimEnd(System.IO.Path.DirectorySeparatorChar, System.IO.Path.AltDirectorySeparatorChar) + System.IO.Path.DirectorySeparatorChar;
                // The comparison ignores case, as Windows paths do.
                return fullPath.StartsWith(fullDirectory, StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception e)
            {
                logger.Warn("Problem resolving path ({0}) due to {1}", path, e.Message);
            }
            // Any resolution error, such as invalid characters or an over-long path, counts as
            // outside.
            return false;
        }

        #endregion
    }
}
