using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using System.Linq;
using Newtonsoft.Json;
using Elbenix.Kit;

namespace Elbenix.AirMount {

    /// <summary>
    /// COM server that joins registered device filesystems into one namespace. The first path
    /// component names a device, and the rest is the resource path within that device's
    /// FuseFilesystem. Results are DriveOperationsResult codes, and metadata travels as JSON bytes.
    /// </summary>
    [System.Runtime.InteropServices.ComVisible(true)]
    [Guid(ClassId)]
    [ClassInterface(ClassInterfaceType.None)]
    [ComSourceInterfaces(typeof(IDriveEvents))]
    public class Drive : IDrive 
    {
        /// <summary>
        /// This is a single backslash, and only an exact match is the namespace root, so "/" is
        /// not. It is also the resource path that ResourcePathFromNamespacePath returns for a
        /// device's own root, and device-root checks compare against it.
        /// </summary>
        private const string NAMESPACE_ROOT_PATH = "\\";
        /// <summary>
        /// Used by the Guid attribute above. Changing it changes the class identity under which the
        /// server is registered.
        /// </summary>
        internal const string ClassId = "7D235701-5926-4194-BC4B-ECE6FF7DAC8A";
        internal const string InterfaceId = "0C1F4D09-A2A1-4F3B-824C-4F8B69A15E8A";
        internal const string EventsId = "B0F32604-36CB-4E56-A756-1A80F24BEAB3";

        // Storage Table
        private Dictionary<string, FuseFilesystem> deviceTable = new Dictionary<string, FuseFilesystem>();
        /// <summary>
        /// The two tables are guarded by separate locks and are never held together. AddDevice and
        /// RemoveDevice update them one after the other, so a reader between the two steps can find
        /// a filesystem without its metadata entry, or the reverse.
        /// </summary>
        private object deviceTableLock = new object();
        /// <summary>
        /// Metadata is kept as JSON text. MetadataForDeviceName parses a new object on each call,
        /// and JSONDataFromDeviceNames emits these strings as they are.
        /// </summary>
        private Dictionary<string, string> deviceNameMetadataTable = new Dictionary<string, string>();
        private object deviceNameMetadataTableLock = new object();
        private FileMetadata rootFileMetadata;

        private static Drive instance = null;
        private static readonly object instanceLock = new object();

        private static NLog.Logger logger = NLog.LogManager.GetLogger("COMServer.Drive");

        public Drive()
        {
            logger.Debug("Created");
        }

        ~Drive()
        {
            logger.Debug("Deallocated");
        }

        public static Drive Instance
        {
            get
            {
                // The lock makes this property create at most one Drive. The public constructor
                // can still create others.
                lock (instanceLock) {
                    if (instance == null)
                        instance = new Drive();
                    return instance;
                }
            }
        }

        /// <summary>
        /// Built on first access without a lock, so its creation and modification dates record that
        /// moment, not server start.
        /// </summary>
        private FileMetadata RootFileMetadata
        {
            get {
                // Concurrent first calls can each build an instance; the last assignment is the
                // one kept.
                if (rootFileMetadata == null) {
                    rootFileMetadata                = new FileMetadata();
                    rootFileMetadata.Identifier     = Guid.Empty.ToString();
                    rootFileMetadata.ResourcePath   = "/";
                    rootFileMetadata.CreationDate   = System.DateTime.Now;
                    rootFileMetadata.ModificationDate   = rootFileMetadata.CreationDate;
                    rootFileMetadata.Permission         = FilesystemPermission.ReadAccess;

                }
                return rootFileMetadata;
            }
        }

        /// <summary>
        /// Callback - Callback function for component registration
        /// </summary>
        [ComRegisterFunction()]
        [EditorBrowsable(EditorBrowsableState.Never)]
        public static void Register(Type t)
        {
            // Failures are only logged, so the registering tool sees this call complete normally.
            try {
                COMHelper.RegasmRegisterLocalServer(t);
            } catch (Exception ex) {
                logger.Error("Failed to register for COM operation due to {0}", ex.Message);
            }
        }

        /// <summary>
        /// Callback - Callback function for component unregistration
        /// </summary>
        [ComUnregisterFunction()]
        [EditorBrowsable(EditorBrowsableState.Never)]
        public static void Unregister(Type t)
        {
            // As in Register, failures are only logged and not rethrown.
            try {
                COMHelper.RegasmUnregisterLocalServer(t);
            } catch (Exception ex) {
                logger.Error("Failed to unregister from COM operation due to {0}", ex.Message);
            }
        }

        /// <summary>
        /// Does nothing; a call that returns shows the server answered.
        /// </summary>
        public void Ping()
        {

        }

        /// <summary>
        /// Lists devices at the namespace root, otherwise forwards to the device's filesystem.
        /// fileMetadata is null on every early return.
        /// </summary>
        public int ContentsOfDirectoryAtPath(string namespacePath, out byte[] fileMetadata)
        {
            logger.Debug("will get contents of directory at {0}", namespacePath);

            fileMetadata = null;
            if (string.IsNullOrEmpty(namespacePath)) {
                return DriveOperationsResult.InvalidParameter;
            }

            int result = DriveOperationsResult.PathNotFound;

            // Only the exact single-backslash root lists devices; every other path is split into a
            // device name and a resource path.
            if (namespacePath.Equals(NAMESPACE_ROOT_PATH)) {
                // this paths leads to list of devices
                fileMetadata = JSONDataFromDeviceNames();
                // Success is returned even when no device is registered; fileMetadata is then
                // null.
                result = DriveOperationsResult.Success;
            }
            else {

                // 1) find the device name
                string deviceName = DeviceNameFromNamespacePath(namespacePath);

                // 2) find the filesystem for this device name
                FuseFilesystem fileSystem = FilesystemForDeviceWithName(deviceName);
                if (fileSystem == null) {
                    logger.Debug("Failed to get contents of directory at {0} due to filesystem does not exists", namespacePath);
                    return DriveOperationsResult.PathNotFound;
                }

                // 3) find the resource path from the namespace path & invoke the item operation
                string filesystemResourcePath = ResourcePathFromNamespacePath(namespacePath);
                result = fileSystem.ContentsOfDirectoryAtPath(filesystemResourcePath, out fileMetadata);
            }

            logger.Debug("Did get contents of directory at {0}", namespacePath);

            return result;
        }

        public int AttributesOfItemAtPath(string namespacePath, out byte[] fileMetadata)
        {
            logger.Debug("will get ATTRIBUTES of item at {0}", namespacePath);

            fileMetadata = null;
            // An empty path gives PathNotFound here, whereas ContentsOfDirectoryAtPath returns
            // InvalidParameter.
            if (string.IsNullOrEmpty(namespacePath))
                return DriveOperationsResult.PathNotFound;

            int result = DriveOperationsResult.PathNotFound;

            if (namespacePath.Equals(NAMESPACE_ROOT_PATH)) {
                fileMetadata = RootFileMetadata.JsonData;
                result = DriveOperationsResult.Success;
            }
            else {

                string filesystemResourcePath = ResourcePathFromNamespacePath(namespacePath);


                string deviceName = DeviceNameFromNamespacePath(namespacePath);

                // A device's own root is answered from the metadata built in AddDevice, without
                // asking its filesystem. PathNotFound results if that entry is absent.
                if (filesystemResourcePath.Equals(NAMESPACE_ROOT_PATH)) {
                    FileMetadata metadata = MetadataForDeviceName(deviceName);
                    if (metadata != null) {
                        fileMetadata = metadata.JsonData;
                        result = DriveOperationsResult.Success;
                    }
                }
                else {
                    // 2) find the filesystem for this device name
                    FuseFilesystem fileSystem = FilesystemForDeviceWithName(deviceName);
                    if (fileSystem == null) {
                        logger.Debug("Failed to get attributes of item at {0} due to filesystem does not exists", namespacePath);
                        return DriveOperationsResult.PathNotFound;
                    }

                    result = fileSystem.AttributesOfItemAtPath(filesystemResourcePath, out fileMetadata);
                }
            }

            logger.Debug("Did get ATTRIBUTES of item at {0}", namespacePath);

            return result;
        }

        /// <summary>
        /// Returns null on any failure. A path naming only a device passes NAMESPACE_ROOT_PATH to
        /// the filesystem.
        /// </summary>
        public string GetMountPath(string namespacePath)
        {
            // 1) find the resource path from the namespace path
            if (string.IsNullOrEmpty(namespacePath)) {
                logger.Error("FAILED to MOUNT PATH for item at {0} due to path is nil", namespacePath);
                return null;
            }
            string filesystemResourcePath = ResourcePathFromNamespacePath(namespacePath);
            if (string.IsNullOrEmpty(filesystemResourcePath)) {
                logger.Error("FAILED to MOUNT PATH for item at {0} due to resource path is nil", namespacePath);
                return null;
            }

            // 2) find the device name
            string deviceName = DeviceNameFromNamespacePath(namespacePath);

            // 3) find the filesystem for this device name
            FuseFilesystem fileSystem = FilesystemForDeviceWithName(deviceName);
            if (fileSystem == null) {
                logger.Error("FAILED to get MOUNT PATH for namespace path ({0}) due to filesystem does not exists", namespacePath);
                return null;
            }

            // 3) Invoke to mount path operation
            return fileSystem.GetMountPath(filesystemResourcePath);
        }

        /// <summary>
        /// Same lookup rules as GetMountPath; returns null on any failure.
        /// </summary>
        public string GetThumbnail(string namespacePath)
        {
            logger.Debug("will get THUMBNAIL PATH for item at {0}", namespacePath);

            // 1) find the resource path from the namespace path
            if (string.IsNullOrEmpty(namespacePath)) {
                logger.Error("FAILED to THUMBNAIL PATH for item at {0} due to path is nil", namespacePath);
                return null;
            }

            string filesystemResourcePath = ResourcePathFromNamespacePath(namespacePath);
            if (string.IsNullOrEmpty(filesystemResourcePath)) {
                logger.Error("FAILED to THUMBNAIL PATH for item at {0} due to resource path is nil", namespacePath);
                return null;
            }

            // 2) find the device name
            string deviceName = DeviceNameFromNamespacePath(namespacePath);

            // 3) find the filesystem for this device name
            FuseFilesystem filesystem = FilesystemForDeviceWithName(deviceName);
            if (filesystem == null) {
                logger.Error("FAILED to get THUMBNAIL PATH for item at ({0}) due to filesystem does not exists", namespacePath);
                return null;
            }

            // 4) Invoke get thumbnail path operation
            string result = filesystem.GetThumbnail(filesystemResourcePath);
            logger.Debug("did get THUMBNAIL for item ({0}) at {1}", namespacePath, result);
            return result;
        }

        /// <summary>
        /// The raw bytes are wrapped in a FileMetadata before being passed on. When both arguments
        /// are missing, the log names the metadata.
        /// </summary>
        public int CreateItem(string namespacePath, byte[] fileMetadata)
        {
            logger.Debug("will CREATE item at {0}", namespacePath);

            if (string.IsNullOrEmpty(namespacePath) || fileMetadata == null) {
                logger.Error("FAILED to CREATE item at {0} due to {1} is null", namespacePath, (fileMetadata == null ? "metadata" : "path"));
                return DriveOperationsResult.InvalidParameter;
            }

            // 1) find the resource path from the namespace path
            string filesystemResourcePath = ResourcePathFromNamespacePath(namespacePath);
            if (string.IsNullOrEmpty(filesystemResourcePath)) {
                logger.Error("FAILED to CREATE item at {0} due to resource path is null", namespacePath);
                return DriveOperationsResult.PathNotFound;
            }

            // This check runs before the device lookup. A path naming only a device is refused
            // with AccessDenied even when no such device is registered, rather than getting
            // PathNotFound.
            if (filesystemResourcePath.Equals(NAMESPACE_ROOT_PATH)) {
                logger.Error("FAILED to CREATE item at {0} due to access denied for resource path ({1})", namespacePath, filesystemResourcePath);
                return DriveOperationsResult.AccessDenied;
            }

            // 2) find the device name
            string deviceName = DeviceNameFromNamespacePath(namespacePath);

            // 3) find the filesystem for this device name
            FuseFilesystem fileSystem = FilesystemForDeviceWithName(deviceName);
            if (fileSystem == null) {
                logger.Error("FAILED to CREATE item at ({0}) due to filesystem does not exists", namespacePath);
                return DriveOperationsResult.PathNotFound;
            }

            // 4) get results from the operation and pass on
            var result = fileSystem.CreateItem(filesystemResourcePath, new FileMetadata(fileMetadata));

            logger.Debug("did CREATE item at {0}", namespacePath);
            return result;
        }

        public int DeleteItem(string namespacePath)
        {
            logger.Debug("will DELETE item at {0}", namespacePath);
            // 1) find the resource path from the namespace path
            if (string.IsNullOrEmpty(namespacePath)) {
                logger.Error("FAILED to DELETE item at {0} due to path is null", namespacePath);
                return DriveOperationsResult.InvalidParameter;
            }

            string filesystemResourcePath = ResourcePathFromNamespacePath(namespacePath);
            if (string.IsNullOrEmpty(filesystemResourcePath)) {
                logger.Error("FAILED to DELETE item at {0} due to resource path is null", namespacePath);
                return DriveOperationsResult.PathNotFound;
            }

            if (filesystemResourcePath.Equals(NAMESPACE_ROOT_PATH)) {
                logger.Error("FAILED to DELETE item at {0} due to access denied for resource path ({1})", namespacePath, filesystemResourcePath);
                return DriveOperationsResult.AccessDenied;
            }

            // 2) find the device name
            string deviceName = DeviceNameFromNamespacePath(namespacePath);

            // 3) find the filesystem for this device name
            FuseFilesystem fileSystem = FilesystemForDeviceWithName(deviceName);
            if (fileSystem == null) {
                logger.Error("FAILED to DELETE item at ({0}) due to filesystem does not exists for device ({1})", namespacePath, deviceName);
                return DriveOperationsResult.PathNotFound;
            }

            // 4) get results from the operation and pass on
            var result = fileSystem.DeleteItem(filesystemResourcePath);

            logger.Debug("did DELETE item at {0}", namespacePath);
            return result;
        }

        /// <summary>
        /// Unlike CreateItem and DeleteItem, there is no device-root check here. A path naming only
        /// a device reaches the filesystem with NAMESPACE_ROOT_PATH as its resource path.
        /// </summary>
        public int RenameItem(string namespacePath, string newNamespacePath)
        {
            logger.Debug("will RENAME item from {0} to {1}", namespacePath, newNamespacePath);
            if (string.IsNullOrEmpty(namespacePath) || string.IsNullOrEmpty(newNamespacePath)) {
                logger.Error("FAILED to RENAME item from {0} to {1} due to path is null", namespacePath, newNamespacePath);
                return DriveOperationsResult.InvalidParameter;
            }

            string filesystemResourcePath = ResourcePathFromNamespacePath(namespacePath);
            string newFilesystemResourcePath = ResourcePathFromNamespacePath(newNamespacePath);               
            if (string.IsNullOrEmpty(filesystemResourcePath) || string.IsNullOrEmpty(newFilesystemResourcePath)) {
                logger.Error("FAILED to RENAME item from {0} to {1} due to resource path is null", namespacePath, newNamespacePath);
                return DriveOperationsResult.PathNotFound;
            }

            // 2) find the device name
            string deviceName = DeviceNameFromNamespacePath(namespacePath);
            // This is an ordinal, case-sensitive comparison. A rename across devices is reported
            // as NotImplemented, and nothing reaches either filesystem.
            if (!string.Equals(deviceName, DeviceNameFromNamespacePath(newNamespacePath))) {
                logger.Error("FAILED to RENAME item from {0} to {1} due to items cannot move between devices", namespacePath, newNamespacePath);
                return DriveOperationsResult.NotImplemented;
            }

            // 3) find the filesystem for this device name
            FuseFilesystem fileSystem = FilesystemForDeviceWithName(deviceName);
            if (fileSystem == null) {
                logger.Error("FAILED to RENAME item from {0} to {1} due to filesystem does not exists for device ({2})", namespacePath, newNamespacePath, deviceName);
                return DriveOperationsResult.PathNotFound;
            }

            // 4) get results from the operation and pass on
            var result = fileSystem.RenameItem(filesystemResourcePath, newFilesystemResourcePath);

            logger.Debug("did RENAME item from {0} to {1}", namespacePath, newNamespacePath);
            return result;
        }

        public int MoveItem(string fromNamespacePath, string toNamespacePath)
        {
            logger.Debug("will MOVE item from {0} to {1}", fromNamespacePath, toNamespacePath);
            if (string.IsNullOrEmpty(fromNamespacePath) || string.IsNullOrEmpty(toNamespacePath)) {
                logger.Error("FAILED to MOVE item from {0} to {1} due to path is null", fromNamespacePath, toNamespacePath);
                return DriveOperationsResult.InvalidParameter;
            }

            string filesystemFromResourcePath = ResourcePathFromNamespacePath(fromNamespacePath);
            string filesystemToResourcePath = ResourcePathFromNamespacePath(toNamespacePath);
            if (string.IsNullOrEmpty(filesystemFromResourcePath) || string.IsNullOrEmpty(filesystemToResourcePath)) {
                logger.Error("FAILED to MOVE item from {0} to {1} due to resource path is null", fromNamespacePath, toNamespacePath);
                return DriveOperationsResult.PathNotFound;
            }

            // 2) find the device name
            string deviceName = DeviceNameFromNamespacePath(fromNamespacePath);
            // The same device rule as RenameItem applies: both paths must name the same device,
            // compared case-sensitively.
            if (!string.Equals(deviceName, DeviceNameFromNamespacePath(toNamespacePath))) {
                logger.Error("FAILED to MOVE item from {0} to {1} due to items cannot move between devices", fromNamespacePath, toNamespacePath);
                return DriveOperationsResult.NotImplemented;
            }

            // 3) find the filesystem for this device name
            FuseFilesystem fileSystem = FilesystemForDeviceWithName(deviceName);
            if (fileSystem == null) {
                logger.Error("FAILED to MOVE item from {0} to {1} due to filesystem does not exists for device ({2})", fromNamespacePath, toNamespacePath, deviceName);
                return DriveOperationsResult.PathNotFound;
            }

            // 4) get results from the operation and pass on
            var result = fileSystem.MoveItem(filesystemFromResourcePath, filesystemToResourcePath);

            logger.Debug("did MOVE item from {0} to {1}", fromNamespacePath, toNamespacePath);
            return result;
        }

        // paths is an array of string which could contain one or more than one item with matching prefix (namespace path)
        public void SetDragDropPaths(byte[] namespacePaths)
        {
            // Input is UTF-8 bytes of a JSON array of namespace path strings.
            if (namespacePaths == null || namespacePaths.Count() == 0) {
                logger.Error("FAILED to SETDRAGDROPPATHS due to path is null");
                return; // invalid
            }

            string[] paths = PathStringsFromJSONData(namespacePaths);
            if (paths == null || paths.Count() == 0) {
                logger.Error("FAILED to SETDRAGDROPPATHS due to namespace path string is null");
                return; // invalid
            }

            logger.Debug("will SETDRAGDROPPATHS ({0})", paths.ToList().PrettyPrint());

            // The paths from OSX will be in following format:
            //
            // 1) FinderCUT primary path    : /<DEVICE NAME>/<RESOURCE PATH>
            // 2) MSOffice Promised path    : /.FILEPROMISE/288-<RESOURCE PATH>/<RESOURCE FILENAME>
            // 3) MSOffice Tmp path         : /.FILEPROMISE/tmp-<RESOURCE FILENAME>/OLK<HASH>.tmp
            //

            // The first step is to get pure resource path by removing all leading path components.
            // This path return can be used to get correct filesystem object
            List<string> resourcePaths = new List<string>();
            // Only null or empty strings are skipped, because any other path yields at least
            // NAMESPACE_ROOT_PATH. The device is still taken from the first entry, even if that
            // entry was skipped.
            foreach (var path in paths) {
                string resourcePath = ResourcePathFromNamespacePath(path);
                if (string.IsNullOrEmpty(resourcePath)) {
                    logger.Error("FAILED to SETDRAGDROPPATH ({0})) due to resource path is null", path);
                    continue;
                }

                resourcePaths.Add(resourcePath);
            }

            if (resourcePaths.Count == 0) {
                logger.Error("FAILED to SETDRAGDROPPATH ({0})) due to resource path list is empty", paths.ToList().PrettyPrint());
                return;
            }

            // 1) find the device name
            string deviceName = DeviceNameFromNamespacePath(paths.FirstOrDefault());

            // 2) find the filesystem for this device name
            FuseFilesystem fileSystem = FilesystemForDeviceWithName(deviceName);
            // The filesystem found here belongs to the first path's device. Every resource path
            // collected above is handed to it, whichever device the other paths named.
            if (fileSystem == null) {
                logger.Error("FAILED to SETDRAGDROPPATH ({0})) due to filesystem does not exists for device ({1})", namespacePaths.ToList().PrettyPrint(), deviceName);
                return;
            }

            // 3) get results from the operation and pass on
            fileSystem.SetDragDropPaths(resourcePaths);

            logger.Debug("did SETDRAGDROPPATHS ({0})", paths.ToList().PrettyPrint());
        }

        public void SetOpenPaths(byte[] namespacePaths)
        {
            if (namespacePaths == null || namespacePaths.Count() == 0) {
                logger.Error("FAILED to SETOPENPATHS due to path is null");
                return; // invalid
            }

            string[] paths = PathStringsFromJSONData(namespacePaths);
            if (paths == null || paths.Count() == 0) {
                logger.Error("FAILED to SETOPENPATHS due to namespace path string is null");
                return; // invalid
            }

            logger.Debug("will SETOPENPATHS ({0})", paths.ToList().PrettyPrint());

            // The paths from OSX will be in following format:
            //
            // 1) FinderCUT primary path    : /<DEVICE NAME>/<RESOURCE PATH>
            // 2) MSOffice Promised path    : /.FILEPROMISE/288-<RESOURCE PATH>/<RESOURCE FILENAME>
            // 3) MSOffice Tmp path         : /.FILEPROMISE/tmp-<RESOURCE FILENAME>/OLK<HASH>.tmp
            //

            // The first step is to get pure resource path by removing all leading path components.
            // This path return can be used to get correct filesystem object
            List<string> resourcePaths = new List<string>();
            // Same rules as in SetDragDropPaths: only null or empty strings are skipped, and the
            // first entry alone picks the device.
            foreach (var path in paths) {
                string resourcePath = ResourcePathFromNamespacePath(path);
                if (string.IsNullOrEmpty(resourcePath)) {
                    logger.Error("FAILED to SETOPENPATH ({0})) due to resource path is null", path);
                    continue;
                }

                resourcePaths.Add(resourcePath);
            }

			if (resourcePaths.Count == 0)
			{
				logger.Error("FAILED to SETOPENPATHS ({0})) due to resource path list is empty", paths.ToList().PrettyPrint());
				return;
			}

            // 1) find the device name
            string deviceName = DeviceNameFromNamespacePath(paths.FirstOrDefault());

            // 2) find the filesystem for this device name
            FuseFilesystem fileSystem = FilesystemForDeviceWithName(deviceName);
            if (fileSystem == null) {
                logger.Error("FAILED to SETOPENPATHS ({0})) due to filesystem does not exists for device ({1})", namespacePaths.ToList().PrettyPrint(), deviceName);
                return;
            }

            // 3) get results from the operation and pass on
            fileSystem.SetOpenPaths(resourcePaths);

            logger.Debug("did SETOPENPATHS ({0})", paths.ToList().PrettyPrint());
        }

        /// <summary>
        /// Progress entries are keyed by dropID and deviceName. DropUpdate and DropEnd must pass
        /// the same pair that was given here.
        /// </summary>
        public void DropStart(string deviceName, string dropID)
        {
            if (string.IsNullOrEmpty(deviceName) || string.IsNullOrEmpty(dropID)) {
                logger.Error("FAILED to DROPSTART due to devicename/dropID is null");
                return ;
            }

            logger.Debug("will DROPSTART with identifier ({0}) for device ({1})", dropID, deviceName);
            ProgressManager.Instance.AddProgress(dropID, deviceName);
        }

        public void DropUpdate(string deviceName, string dropID, uint totalItems, int progress)
        {
            // A totalItems of zero is ignored along with missing names; progress is forwarded
            // without a range check.
            if ((string.IsNullOrEmpty(deviceName) || string.IsNullOrEmpty(dropID)) || (totalItems == 0)) {
                logger.Error("FAILED to DROPUPDATE due to devicename/dropID/items is null");
                return;
            }

            ProgressManager.Instance.UpdateProgress(dropID, deviceName, totalItems, progress);
        }

        public void DropEnd(string deviceName, string dropID, string error)
        {
            if (string.IsNullOrEmpty(deviceName) || string.IsNullOrEmpty(dropID)) {
                logger.Error("FAILED to DROPEND due to devicename/dropID is null");
                return;
            }

            logger.Debug("will DROPEND with identifier ({0}) for device ({1})", dropID, deviceName);
            ProgressManager.Instance.CloseProgress(dropID, deviceName);
        }
     
        /// <summary>
        /// filePath is opened directly on the local file system. It is not a namespace path and
        /// never goes through the device table. Each call opens and closes the file, and the return
        /// value is -1 on failure rather than a DriveOperationsResult code.
        /// </summary>
        public int ReadFile(string filePath, byte[] buffer, out int bytesRead, long offset)
        {
            logger.Debug("will read offset {0} with buffer length {1} from file at {2}", offset, buffer.Length, filePath);
            bytesRead = 0;
            // buffer.Length sets how many bytes are requested.
            byte[] data = LoadDataAtOffset(filePath, offset, buffer.Length);
            if (data == null) {
                logger.Error("Failed to load data at offset: {0}, length: {1} at file: {2}", offset, buffer.Length, filePath);
                return -1;
            }

            if (data.Length > buffer.Length) {
                Array.Resize(ref data, buffer.Length);
            }

            // Only the first bytesRead bytes of buffer are overwritten; the remainder keeps
            // whatever it held before.
            data.CopyTo(buffer, 0);
            bytesRead = data.Length;
            return DriveOperationsResult.Success;
        }

        private byte[] LoadDataAtOffset(string filePath, long offset, long length)
        {
            byte[] data = null;

            try {
                using (FileStream stream = File.OpenRead(filePath))
                using (BinaryReader reader = new BinaryReader(stream)) {
                    // A negative offset makes Seek throw. The exception is caught below, so
                    // ReadFile returns -1.
                    reader.BaseStream.Seek(offset, SeekOrigin.Begin);
                    data = reader.ReadBytes((int)length);
                    // ReadBytes returns an empty array at or past the end of the file. Turning
                    // that into null makes ReadFile return -1 rather than Success with zero bytes.
                    // Example: with a 1000-byte file and a 4096-byte buffer, offset 900 gives 100
                    // bytes and offset 1000 gives -1.
                    if (data.Length == 0) {
                        data = null;
                    }
                    logger.Debug("did load data at offset: {0}, read length: {1}", offset, data == null ? 0 : data.Length);
                }
            }
            catch (Exception ex) {
                logger.Error("Failed to load data at offset: {0}, length: {1} due to {2}", offset, length, ex.Message);
                return null;
            }

            return data;
        }

        #region IDrive events

        [ComVisible(false)]
        public delegate void ItemUpdatedEventHandler(string namespacePath);
        [ComVisible(false)]
        public delegate void ServerStoppedEventHandler();
        [ComVisible(false)]
        public delegate void IconReadyEventHandler(string namespacePath, string iconPath);
        [ComVisible(false)]
        public delegate void ItemCreatedEventHandler(string namespacePath, byte[] metadata, string error);
        [ComVisible(false)]
        public delegate void ItemDeletedEventHandler(string namespacePath, string error);
        [ComVisible(false)]
        public delegate void ItemRenamedEventHandler(string namespacePath, string newNamespacePath, string error);
        [ComVisible(false)]
        public delegate void ItemMovedEventHandler(string fromNamespacePath, string toNamespacePath, string error);
        [ComVisible(false)]
        public delegate void DeviceUnmountedEventHandler(string namespacePath);
        [ComVisible(false)]
        public delegate void DropCancelledEventHandler(string dropID);

        /// <summary>
        /// ComSourceInterfaces binds these events to the methods of IDriveEvents by name. Renaming
        /// an event or changing its delegate signature stops delivery to COM sinks.
        /// </summary>
        public event ItemUpdatedEventHandler ItemUpdated;
        public event ServerStoppedEventHandler ServerStopped;
        public event IconReadyEventHandler IconReady;
        public event ItemCreatedEventHandler ItemCreated;
        public event ItemDeletedEventHandler ItemDeleted;
        public event ItemRenamedEventHandler ItemRenamed;
        public event ItemMovedEventHandler ItemMoved;
        public event DeviceUnmountedEventHandler DeviceUnmounted;
        public event DropCancelledEventHandler DropCancelled;

        #endregion

        #region Notify Events

        /// <summary>
        /// ItemUpdated, ServerStopped and IconReady call subscribers on the caller's thread and
        /// return after all have run. The notifiers below queue the work with Task.Run and return
        /// at once, with no ordering between calls.
        /// </summary>
        [ComVisible(false)]
        public void NotifyItemUpdated(string namespacePath)
        {
            if (ItemUpdated != null) {
                var events = ItemUpdated.GetInvocationList();
                logger.Debug("will notify ItemUpdated at {0} to subscribers ({1})", namespacePath, events.Count());

                // GetInvocationList takes a snapshot, so a subscriber added or removed during the
                // loop does not change this round.
                foreach (Delegate del in events.ToList()) {
                    try {
                        del.DynamicInvoke(namespacePath);
                    }
                    catch (Exception ex) {
                        // DynamicInvoke wraps a subscriber's exception in
                        // TargetInvocationException, so the message logged here is the wrapper's
                        // message. Each subscriber has its own try, so one that throws does not
                        // stop the rest.
                        logger.Error("Failed to notify ItemUpdated at {0} due to {1}", namespacePath, ex.Message);
                    }
                }
            }
        }

        [ComVisible(false)]
        public void NotifyServerStopped()
        {
            if (ServerStopped != null) {
                var events = ServerStopped.GetInvocationList();
                logger.Debug("will notify ServerStopped to subscribers ({0})", events.Count());

                foreach (Delegate del in events.ToList()) {
                    try {
                        // A null argument array is accepted for a parameterless delegate.
                        del.DynamicInvoke(null);
                    }
                    catch (Exception ex) {
                        logger.Error("Failed to notify ServerStopped due to {0}", ex.Message);
                    }
                }
            }
        }

        [ComVisible(false)]
        public void NotifyIconReady(string namespacePath, string iconPath)
        {
            if (IconReady != null) {
                var events = IconReady.GetInvocationList();
                logger.Debug("will notify IconReady for item ({0}) at ({1}) to subscribers ({2})", namespacePath, iconPath, events.Count());

                foreach (Delegate del in events.ToList()) {
                    try {
                        del.DynamicInvoke(namespacePath, iconPath);
                    }
                    catch (Exception ex) {
                        logger.Error("Failed to notify IconReady for item ({0}) due to {1}", namespacePath, ex.Message);
                    }
                }
            }
        }

        [ComVisible(false)]
        public void NotifyItemCreated(string namespacePath, byte[] fileMetadata, string error)
        {
            // The lambda captures the fileMetadata array itself. Changes the caller makes to it
            // afterwards can be seen by subscribers.
            Task.Run(() => {
                if (ItemCreated != null) {
                    var events = ItemCreated.GetInvocationList();
                    logger.Debug("will notify ItemCreated for item ({0}), error ({1}) to subscribers ({2})", 
                        namespacePath, error, events.Count());

                    foreach (Delegate del in events.ToList()) {
                        try {
                            del.DynamicInvoke(namespacePath, fileMetadata, error);
                        }
                        catch (Exception ex) {
                            logger.Error("Failed to notify ItemCreated for item ({0}) due to {1}", namespacePath, ex.Message);
                        }
                    }
                }
            });
        }

        [ComVisible(false)]
        public void NotifyItemDeleted(string namespacePath, string error)
        {
            Task.Run(() => {
                if (ItemDeleted != null) {
                    var events = ItemDeleted.GetInvocationList();
                    logger.Debug("will notify ItemDeleted for item ({0}) to subscribers ({1})", namespacePath, events.Count());

                    foreach (Delegate del in events.ToList()) {
                        try {
                            del.DynamicInvoke(namespacePath, error);
                        }
                        catch (Exception ex) {
                            logger.Error("Failed to notify ItemCreated for item ({0}) due to {1}", namespacePath, ex.Message);
                        }
                    }
                }
            });
        }

        [ComVisible(false)]
        public void NotifyItemRenamed(string namespacePath, string newNamespacePath, string error)
        {
            Task.Run(() => {
                if (ItemRenamed != null) {
                    var events = ItemRenamed.GetInvocationList();
                    logger.Debug("will notify ItemRenamed for item from ({0}) to ({1}) to subscribers ({2})", namespacePath, newNamespacePath, events.Count());

                    foreach (Delegate del in events.ToList()) {
                        try {
                            del.DynamicInvoke(namespacePath, newNamespacePath, error);
                        }
                        catch (Exception ex) {
                            logger.Error("Failed to notify ItemRenamed for item from ({0}) to ({1}) due to {2}", namespacePath, newNamespacePath, ex.Message);
                        }
                    }
                }
            });
        }

        [ComVisible(false)]
        public void NotifyItemMoved(string fromNamespacePath, string toNamespacePath, string error)
        {
            Task.Run(() => {
                if (ItemMoved != null) {
                    var events = ItemMoved.GetInvocationList();
                    logger.Debug("will notify ItemMoved for item from ({0}) to ({1}) to subscribers ({2})", fromNamespacePath, toNamespacePath, events.Count());

                    foreach (Delegate del in events.ToList()) {
                        try {
                            del.DynamicInvoke(fromNamespacePath, toNamespacePath, error);
                        }
                        catch (Exception ex) {
                            logger.Error("Failed to notify ItemMoved for item from ({0}) to ({1}) due to {2}", fromNamespacePath, toNamespacePath, ex.Message);
                        }
                    }
                }
            });
        }

        [ComVisible(false)]
        public void NotifyDeviceUnmounted(string namespacePath)
        {
            Task.Run(() => {
                if (DeviceUnmounted != null) {
                    var events = DeviceUnmounted.GetInvocationList();
                    logger.Debug("will notify DeviceUnmounted at path ({0}) to subscribers ({1})", namespacePath, events.Count());

                    foreach (Delegate del in events.ToList()) {
                        try {
                            del.DynamicInvoke(namespacePath);
                        }
                        catch (Exception ex) {
                            logger.Error("Failed to notify DeviceUnmounted at path ({0}) due to {1}", namespacePath, ex.Message);
                        }
                    }
                }
            });
        }

        [ComVisible(false)]
        public void NotifyDropCancelled(string dropID)
        {
            Task.Run(() => {
                if (DropCancelled != null) {
                    var events = DropCancelled.GetInvocationList();
                    logger.Debug("will notify DropCancelled with identifier ({0}) to subscribers ({1})", dropID, events.Count());

                    foreach (Delegate del in events.ToList()) {
                        try {
                            del.DynamicInvoke(dropID);
                        }
                        catch (Exception ex) {
                            logger.Error("Failed to notify DropCancelled with identifier ({0}) due to {1}", dropID, ex.Message);
                        }
                    }
                }
            });
        }

        #endregion

        #region COM visible device handling methods

        [ComVisible(false)]
        public void AddDevice(string deviceName, FuseFilesystem filesystem)
        {
            // An empty name or a null filesystem is ignored without any log entry or notification.
            if (string.IsNullOrEmpty(deviceName) || filesystem == null)
                return;

            lock (deviceTableLock) {
                deviceTable.Set(deviceName, filesystem);
            }

            var metadata = new FileMetadata();
            metadata.Identifier     = filesystem.VolumeUUID;
            // For device "dev" this gives "/dev/", which is the slash form rather than the
            // backslash form used by namespace paths. Devices and the root are all exposed
            // read-only.
            metadata.ResourcePath   = "/" + deviceName + "/";
            metadata.CreationDate   = DateTime.Now;
            metadata.ModificationDate   = metadata.CreationDate;
            metadata.Permission         = FilesystemPermission.ReadAccess;

            // Also update 
            lock (deviceNameMetadataTableLock) {
                deviceNameMetadataTable.Set(deviceName, metadata.JsonString);
            }
            logger.Debug("Added device with name {0}", deviceName);

            // NotifyItemUpdated calls subscribers synchronously, so it runs on a worker and the
            // caller of AddDevice is not held up by them.
            Task.Run(() => {
                NotifyItemUpdated(NAMESPACE_ROOT_PATH);
            });
        }

        [ComVisible(false)]
        public void RemoveDevice(string deviceName)
        {
            if (string.IsNullOrEmpty(deviceName))
                return;

            lock (deviceTableLock) {
                deviceTable.Remove(deviceName);
            }
            lock (deviceNameMetadataTableLock) {
                deviceNameMetadataTable.Remove(deviceName);
            }

            logger.Debug("Removed device with name {0}", deviceName);

            // NotifyDeviceUnmounted queues its subscribers on a further task, while
            // NotifyItemUpdated calls its subscribers on this one. Subscribers can therefore see
            // the root update before the unmount.
            Task.Run(() => {
                // The unmount path is the backslash root followed by the name, so device "dev" is
                // reported as "\dev". Both notifications are sent even if the name was not in the
                // tables.
                NotifyDeviceUnmounted(NAMESPACE_ROOT_PATH + deviceName);
                NotifyItemUpdated(NAMESPACE_ROOT_PATH);
            });
        }

        [ComVisible(false)]
        public FuseFilesystem FilesystemForDeviceWithName(string deviceName)
        {
            if (string.IsNullOrEmpty(deviceName))
                return null;

            lock (deviceTableLock) {
                FuseFilesystem filesystem = null;
                // The dictionary uses the default string comparer, so device names match
                // case-sensitively.
                if (!deviceTable.TryGetValue(deviceName, out filesystem))
                    return null;

                return filesystem;
            }
        }

        private FuseFilesystem FilesystemForPath(string path)
        {
            if (string.IsNullOrEmpty(path))
                return null;

            // calculate device name from path
            string deviceName = path.FirstPathComponent();
            return FilesystemForDeviceWithName(deviceName);
        }

        private FileMetadata MetadataForDeviceName(string deviceName)
        {
            if (string.IsNullOrEmpty(deviceName))
                return null;

            string metadataJsonString = null;
            lock (deviceNameMetadataTableLock) {
                if (!deviceNameMetadataTable.TryGetValue(deviceName, out metadataJsonString))
                    return null;
            }

            // A new object is returned on each call, so changes to it do not reach the stored
            // JSON.
            return new FileMetadata(metadataJsonString);
        }

        #endregion

        #region Private methods

        private string ResourcePathFromNamespacePath(string namespacePath)
        {
            if (string.IsNullOrEmpty(namespacePath))
                return null;

            string resourcePath = namespacePath.PathByTrimmingFirstComponent();

            if (resourcePath.Equals(string.Empty))
                resourcePath = NAMESPACE_ROOT_PATH;

            return resourcePath;
        }

        private string DeviceNameFromNamespacePath(string namespacePath)
        {
            if (string.IsNullOrEmpty(namespacePath))
                return null;

            return namespacePath.FirstPathComponent();
        }

        private byte[] JSONDataFromDeviceNames()
        {
            List<string> deviceMetadataList = null;

            lock (deviceNameMetadataTableLock) {
                deviceMetadataList = deviceNameMetadataTable.Values.ToList();
            }
            // Null rather than an empty array when no device is registered.
            if (deviceMetadataList == null || deviceMetadataList.Count == 0)
                return null;

            byte[] jsonData = null;

            try {
                // Each stored value is already a JSON string, so this produces a JSON array of
                // strings whose items are themselves JSON text, not an array of objects. With one
                // device the result has the form ["{...}"], and a reader has to parse twice.
                String jsonString = JsonConvert.SerializeObject(deviceMetadataList.ToArray());
                if (string.IsNullOrEmpty(jsonString)) {
                    logger.Error("Failed to serialize device names as JSON string");
                    return null;
                }

                jsonData = Encoding.UTF8.GetBytes(jsonString);
            }
            catch (Exception ex) {
                logger.Error("Failed to serialize device names as JSON string due to {0}", ex.Message);
                return null;
            }

            return jsonData;
        }

        private string[] PathStringsFromJSONData(byte[] jsonData)
        {
            if (jsonData == null || jsonData.Length == 0) {
                return null;
            }

            try {
                string jsonString = Encoding.UTF8.GetString(jsonData);
                if (string.IsNullOrEmpty(jsonString)) {
                    logger.Error("Failed to decode JSON data as UTF8 string");
                    return null;
                }

                // The JSON literal null deserializes to null, which callers treat like invalid
                // input; malformed JSON is logged and also yields null.
                return JsonConvert.DeserializeObject<string[]>(jsonString);
            }
            catch (Exception ex) {
                logger.Error("{0} Failed to de-serialize JSON data to string array due to {1}", this, ex.Message);
            }

            return null;
        }

        #endregion

    }
}
