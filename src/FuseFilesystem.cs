/*
 * Presents one device's files as a Windows volume mounted through Dokan, and also as a
 * directory-and-item service for the Drive shell component. Each request is passed to the
 * VirtualFilesystem that FilesystemForPath picks for the path. Remote results (metadata,
 * thumbnails, content, and create, update or delete outcomes) come in through the public Receive
 * and Did methods and go to that same filesystem. That filesystem calls back through the
 * IVirtualFilesystem members to read and edit the shared FuseNode tree and to ask
 * FuseFilesystemDelegate for remote work. The tree hangs from RootNode, which is loaded lazily
 * from a per-volume cache and saved back after directory updates and after a clean unmount.
 */
using DokanNet;
using Newtonsoft.Json;
using NLog;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.AccessControl;
using System.Text;
using System.Threading.Tasks;
using Elbenix.AirMount.Core;
using Elbenix.Kit;

namespace Elbenix.AirMount
{
    /// <summary>
    /// One instance serves one device volume, and it is handed to Dokan as the operations object.
    /// The explicit interface members are the entry points for Dokan, the virtual filesystem and
    /// the Drive shell, and they share the node tree and the flags below.
    /// </summary>
    public class FuseFilesystem : IDokanOperations, IVirtualFilesystem, IDriveOperations, IRefresher
    {
        static private Logger logger = LogManager.GetLogger("FuseFilesystem.FuseFS");
        /// <summary>
        /// The resource path of the volume root, in the backslash form Dokan passes. It is also the
        /// leading separator that NamespacePathFromResourcePath puts in front of the volume label.
        /// </summary>
        private const string FUSE_FILESYSTEM_ROOT = @"\";
        /// <summary>
        /// Name of a root entry that is left out of root listings. ContentsOfDirectoryNode matches
        /// it case-sensitively, while ContentsOfDirectoryNodeAsFileMetadata matches it ignoring
        /// case.
        /// </summary>
        private const string DRIVE_DIRECTORY_NAME = "Drive";
        /// <summary>
        /// Filesystem name and feature flags reported to Windows by GetVolumeInformation.
        /// </summary>
        private const string FILESYSTEM_NAME = "AMFS";
        private const FileSystemFeatures FILESYSTEM_FEATURES = FileSystemFeatures.CaseSensitiveSearch | FileSystemFeatures.CasePreservedNames | FileSystemFeatures.UnicodeOnDisk;

        private enum FuseOperation
        {
            NotAllowed,
            FileRename,
            DirectoryRename,
            Move
        }

        /// <summary>
        /// The device UUID keys the filesystem cache, the icon manager, the shared node lookup
        /// table and the file adapters closed in the finalizer.
        /// </summary>
        public string VolumeUUID { get; }
        public string VolumeLabel { get; }
        /// <summary>
        /// The local folder the volume is mounted on, built from the mount storage path and the
        /// label. It is an empty string when the folder could not be created.
        /// </summary>
        public string VolumePath { get; }
        /// <summary>
        /// Mount and UnMount read and set this under lock(this). The mount task clears it when
        /// Dokan.Mount returns.
        /// </summary>
        private bool mounted;
        /// <summary>
        /// Set to true once the full metadata of the root directory has arrived, and never set back
        /// in this class. Until then, root listings go to the virtual filesystem instead of being
        /// built from the local tree.
        /// </summary>
        private bool contentsOfRootDirectoryReceived;
        /// <summary>
        /// One Refresher per directory resource path, with keys compared ignoring case. Every
        /// access locks the dictionary itself, not this.
        /// </summary>
        private Dictionary<string, Refresher> refresherTable;
        private IconManager iconManager;
        private FuseNode rootNode = null;
        /// <summary>
        /// Per-device path-to-node table shared through FuseNodeLookupManager. NodeWithPath tries
        /// it, with the trailing separator trimmed, before it walks the tree from RootNode.
        /// </summary>
        private Dictionary<string, FuseNode> nodes = null;
        /// <summary>
        /// Directory paths that the listing methods answer from the local node tree instead of
        /// asking the filesystem. FindFilesWithPattern matches them ignoring case, while
        /// ContentsOfDirectoryAtPath matches them exactly.
        /// </summary>
        private List<string> operationAtPaths = null;
        private PhotoFilesystem photofs = null;
        /// <summary>
        /// Both storage figures start at 2147483648 bytes (2^31, 2 GiB) until ReceiveDeviceProperty
        /// replaces them with the device's values. GetDiskFreeSpace reports whatever is current.
        /// </summary>
        private long totalStorageInBytes = 2147483648L;
        private long freeStorageInBytes = 2147483648L;

        /// <summary>
        /// Receives mount and unmount results and every remote request. All calls go through ?., so
        /// while it is null those notifications and requests are dropped.
        /// </summary>
        public IFuseFilesystem FuseFilesystemDelegate { get; set; }

        /// <summary>
        /// Builds the root on first access, under lock(this), so concurrent callers get the same
        /// instance. It first tries the volume's cache. If Load returns nothing or something that
        /// is not a FuseNode, it makes an empty root whose identifier and device UUID are the
        /// volume UUID and which has no logical permissions.
        /// </summary>
        private FuseNode RootNode
        {
            get
            {
                lock (this)
                {
                    if (rootNode == null)
                    {
                        var cache = FilesystemCacheManager.SharedManager.OpenCache(VolumeUUID, VolumeLabel);
                        rootNode = cache.Load() as FuseNode;
                        if (rootNode == null)
                        {
                            rootNode = new FuseNode(FUSE_FILESYSTEM_ROOT, iconManager);
                            rootNode.Identifier = VolumeUUID;
                            rootNode.DeviceUUID = VolumeUUID;
                            rootNode.LogicalPermissions = FilesystemPermission.None;
                        }
                    }
                    return rootNode;
                }
            }
        }

        /// <summary>
        /// The order matters: VolumeLabel must be set before GetMountFolderPath, which uses it to
        /// name the mount folder, and VolumePath and iconManager must exist before PhotoFilesystem
        /// is built, because both are passed into it.
        /// </summary>
        public FuseFilesystem(string uuid, string name)
        {
            this.VolumeUUID = uuid;
            this.VolumeLabel = name;
            this.VolumePath = GetMountFolderPath();
            this.mounted = false;
            this.contentsOfRootDirectoryReceived = false;
            this.iconManager = new IconManager(uuid);

            // The node table comes from a shared manager, so lookups go through the same
            // per-device table that the manager gives out for this UUID.
            nodes = FuseNodeLookupManager.SharedManager.NodeLookupTableForDeviceUUID(uuid);
            operationAtPaths = new List<string>();
            // Keys are compared with OrdinalIgnoreCase, so refreshers for paths that differ only
            // in case share one entry.
            refresherTable = new Dictionary<string, Refresher>(StringComparer.OrdinalIgnoreCase);
            photofs = new PhotoFilesystem(VolumeUUID, VolumeLabel, VolumePath, this, iconManager);
        }

        ~FuseFilesystem()
        {
            if (photofs != null) photofs.Cleanup();

            FuseNodeLookupManager.SharedManager.ClearNodeLookupTableForDeviceUUID(VolumeUUID);
            FileAdapterManager.SharedManager.CloseAdaptersWithDeviceUUID(VolumeUUID);

            operationAtPaths.Clear();
            if (rootNode != null) rootNode.RemoveSubnodeWithPath(FUSE_FILESYSTEM_ROOT);
            if (nodes != null) nodes.Clear();

            FuseFilesystemDelegate = null;

            logger.Debug("{0} - Dealloc for mount point ({1})", this, VolumePath);
        }

        /// <summary>
        /// Runs the photo filesystem cleanup on the thread pool, so UnMount does not wait for it
        /// while holding lock(this). The cleanup may still be running when the mount point is
        /// removed.
        /// </summary>
        private void Cleanup()
        {
            Task.Run(() =>
            {
                if (photofs != null) photofs.Cleanup();
            });
        }

        /// <summary>
        /// Every log line in this class starts with this string. The hash code tells apart two
        /// instances that have the same volume label.
        /// </summary>
        public override string ToString()
        {
            return string.Format("{0} ({1})", VolumeLabel, GetHashCode());
        }

        /// <summary>
        /// Opens the AirMount folder under the user's home directory with the shell "open" verb,
        /// unless File Explorer already shows that exact path. Process.Start failures are logged
        /// and not rethrown.
        /// </summary>
        public void ShowInExplorer()
        {
            string expPath = System.IO.Path.Combine(Environment.ExpandEnvironmentVariables("%HOMEDRIVE%%HOMEPATH%"), "AirMount");
            if (string.IsNullOrEmpty(expPath))
                return;

            if (IsDirectoryPathInView(expPath))
                return;

            try
            {
                System.Diagnostics.ProcessStartInfo info = new System.Diagnostics.ProcessStartInfo();
                info.FileName = expPath;
                info.Verb = "open";
                System.Diagnostics.Process.Start(info);
            }
            catch (Exception ex)
            {
                logger.Error("{0} FAILED to show explorer at {1} due to {2}", this, expPath, ex.Message);
            }
        }

        /// <summary>
        /// Returns false for an empty path or when no Explorer window paths are known. Otherwise it
        /// checks whether the path is in the monitor's list.
        /// </summary>
        private bool IsDirectoryPathInView(string path)
        {
            if (string.IsNullOrEmpty(path))
                return false;

            var list = FileExplorerMonitor.SharedInstance.OpenPaths;
            if (list == null || list.Count == 0)
                return false;

            return list.Contains(path);
        }

        /// <summary>
        /// Dokan.Mount blocks for the whole life of the mount, so it runs on a LongRunning task
        /// with its own thread instead of tying up a pool thread. This method returns as soon as
        /// the task is started.
        /// </summary>
        public void Mount()
        {
            lock (this)
            {
                // A repeat call while the volume is mounted reports success at once with a null
                // error, so the caller still gets its callback.
                if (mounted)
                {
                    logger.Debug("{0} at {1} is ALREADY mounted", this, VolumePath);
                    FuseFilesystemDelegate?.FuseFilesystemDidMount(this, null);
                    return;
                }

                // The flag is set under the lock before the mount starts, so a second Mount does
                // not start another one; the task clears it when Dokan.Mount returns or throws.
                mounted = true;

                var options = DokanOptions.None;
                Task.Factory.StartNew(() =>
                {
                    string error = null;
                    try
                    {
                        logger.Debug("{0} will be mounted at {1}", this, VolumePath);
                        // This call returns only when the volume is unmounted, for example after
                        // Dokan.RemoveMountPoint in UnMount, or when mounting fails with an
                        // exception.
                        Dokan.Mount(this, VolumePath, options, 5);
                        logger.Debug("{0} completed mount at {1}", this, VolumePath);
                    }
                    catch (DokanException dEx)
                    {
                        logger.Error("{0} FAILED to mount at {1} due to {2}", this, VolumePath, dEx.Message);
                        error = dEx.Message;
                    }
                    catch (Exception ex)
                    {
                        logger.Error("{0} FAILED to mount at {1} due to {2}", this, VolumePath, ex.Message);
                        error = ex.Message;
                    }

                    // The volume is no longer mounted, whether it failed to mount or was unmounted.
                    mounted = false;

                    // Success is signalled from the Mounted callback, not here. This path reports
                    // only failures.
                    if (!string.IsNullOrEmpty(error))
                    {
                        FuseFilesystemDelegate?.FuseFilesystemDidMount(this, error);
                    }
                }, TaskCreationOptions.LongRunning);
            }
        }

        /// <summary>
        /// Removes the Dokan mount point under lock(this) and reports the result to the delegate,
        /// passing a null error for success. Calling it while not mounted also reports success with
        /// a null error. Removing the mount point makes the blocking Dokan.Mount call in the mount
        /// task return.
        /// </summary>
        public void UnMount()
        {
            lock (this)
            {
                if (!mounted)
                {
                    logger.Debug("{0} at {1} is ALREADY unmounted", this, VolumePath);
                    FuseFilesystemDelegate?.FuseFilesystemDidUnmount(this, null);
                    return;
                }

                string error = null;

                try
                {
                    logger.Debug("{0} will unmount volume at {1}", this, VolumePath);

                    // Starts the photo filesystem cleanup without waiting for it before the mount
                    // point is removed.
                    Cleanup();

                    // A false return from RemoveMountPoint is turned into an error string. The
                    // flag below is still cleared in that case.
                    if (!Dokan.RemoveMountPoint(VolumePath))
                    {
                        error = "Unable to remove mount point";
                        logger.Debug("{0} FAILED to unmount volume at {1}", this, VolumePath);
                    }

                    mounted = false;
                }
                catch (DokanException dEx)
                {
                    logger.Error("{0} FAILED to unmount volume at {1} due to {2}", this, VolumePath, dEx.Message);
                    error = dEx.Message;
                }
                catch (Exception ex)
                {
                    logger.Error("{0} FAILED to unmount volume at {1} due to {2}", this, VolumePath, ex.Message);
                    error = ex.Message;
                }

                if (string.IsNullOrEmpty(error))
                {
                    logger.Info("{0} did unmount volume at {1}", this, VolumePath);

                    // The tree is cached only after a clean unmount.
                    CacheNode(RootNode);
                }

                FuseFilesystemDelegate?.FuseFilesystemDidUnmount(this, error);
            }
        }

        /// <summary>
        /// Routes by the metadata's ResourcePath. The create, delete and update requests further
        /// down route by WindowsResourcePath instead.
        /// </summary>
        public void ReceiveMetadata(FileMetadata metadata, Uri fileURL)
        {
            VirtualFilesystem fs = FilesystemForPath(metadata.ResourcePath);
            fs.ReceiveMetadata(metadata, fileURL);
        }

        /// <summary>
        /// The root flag is set before routing, so from this point on root listings are answered
        /// from the local tree. After the filesystem has merged the entries, a directory update
        /// saves the entire tree, not just this node.
        /// </summary>
        public void ReceiveAllMetadataForLogicalDirectory(FuseLogicalFile logicalFile)
        {
            if (logicalFile.ResourcePath.Equals(FUSE_FILESYSTEM_ROOT) && !contentsOfRootDirectoryReceived)
            {
                contentsOfRootDirectoryReceived = true;
            }

            VirtualFilesystem fs = FilesystemForPath(logicalFile.ResourcePath);
            fs.ReceiveAllMetadataForLogicalDirectory(logicalFile);

            // A directory update caches the whole tree from the root, not just this node.
            FuseNode node = NodeWithPath(logicalFile.ResourcePath);
            if (node != null && node.IsDirectory)
            {
                // Passes the rootNode field, not the RootNode property, so this call does not
                // trigger the lazy load.
                CacheNode(rootNode);
            }
        }

        private void RequestThumbnailsForNode(FuseNode node)
        {
            if (FuseFilesystemDelegate != null)
            {
                List<FuseLogicalFile> images = new List<FuseLogicalFile>();

                var subnodes = node.AllSubnodesOrderedByNameExcludingTemporary(true);
                foreach (FuseNode n in subnodes)
                {
                    if (!n.IsDirectory && n.IsImageOrVideo() && !n.IsThumbnailAvailable() && !n.IsFetchingThumbnail && !n.GiveupFetchingThumbnail)
                    {
                        n.IsFetchingThumbnail = true;

                        images.Add(n.LogicalFile());
                    }
                }

                FuseFilesystemDelegate?.FuseFilesystemRequestThumbnailForLogicalFiles(this, images);
            }
        }

        /// <summary>
        /// The thumbnail, content and create callbacks below are pass-throughs. Each one picks the
        /// filesystem from the logical file's ResourcePath and forwards the call with its arguments
        /// unchanged.
        /// </summary>
        public void ReceiveThumbnailWithURL(Uri thumbnailURL, FuseLogicalFile logicalFile)
        {
            VirtualFilesystem fs = FilesystemForPath(logicalFile.ResourcePath);
            fs.ReceiveThumbnailWithURL(thumbnailURL, logicalFile);
        }

        public void FailedToReceiveThumbnailForLogicalFile(FuseLogicalFile logicalFile, bool shallRetry)
        {
            VirtualFilesystem fs = FilesystemForPath(logicalFile.ResourcePath);
            fs.FailedToReceiveThumbnailForLogicalFile(logicalFile, shallRetry);
        }

        public void ReceiveContentData(byte[] contentData, FuseLogicalFile forLogicalFile, long atOffset)
        {
            VirtualFilesystem fs = FilesystemForPath(forLogicalFile.ResourcePath);
            fs.ReceiveContentData(contentData, forLogicalFile, atOffset);
        }

        /// <summary>
        /// A failed read is forwarded as ReceiveContentData with null data at the same offset. A
        /// null buffer is how a failure reaches the filesystem here.
        /// </summary>
        public void FailToReceiveContentDataForLogicalFile(FuseLogicalFile logicalFile, long atOffset)
        {
            VirtualFilesystem fs = FilesystemForPath(logicalFile.ResourcePath);
            fs.ReceiveContentData(null, logicalFile, atOffset);
        }

        public void DidCreateLogicalFile(FuseLogicalFile logicalFile, long withDataAtOffset)
        {
            VirtualFilesystem fs = FilesystemForPath(logicalFile.ResourcePath);
            fs.DidCreateLogicalFileWithDataAtOffset(logicalFile, withDataAtOffset);
        }

        /// <summary>
        /// The two DidFailToCreateLogicalFile overloads that take an offset differ only in whether
        /// an error message is passed on.
        /// </summary>
        public void DidFailToCreateLogicalFile(FuseLogicalFile logicalFile, long withDataAtOffset, string error)
        {
            VirtualFilesystem fs = FilesystemForPath(logicalFile.ResourcePath);
            fs.DidFailToCreateLogicalFileWithDataAtOffset(logicalFile, withDataAtOffset, error);
        }

        public void DidFailToCreateLogicalFile(FuseLogicalFile logicalFile, long withDataAtOffset)
        {
            VirtualFilesystem fs = FilesystemForPath(logicalFile.ResourcePath);
            fs.DidFailToCreateLogicalFileWithDataAtOffset(logicalFile, withDataAtOffset);
        }

        /// <summary>
        /// This overload does its work on the thread pool, so the caller returns at once. Its
        /// completion is not ordered with respect to other callbacks for the same file.
        /// </summary>
        public void DidCreateLogicalFile(FuseLogicalFile logicalFile, FileMetadata withMetadata)
        {
            Task.Run(() =>
            {
                VirtualFilesystem fs = FilesystemForPath(logicalFile.ResourcePath);
                fs.DidCreateLogicalFileWithMetadata(logicalFile, withMetadata);
            });
        }

        public void DidFailToCreateLogicalFile(FuseLogicalFile logicalFile)
        {
            VirtualFilesystem fs = FilesystemForPath(logicalFile.ResourcePath);
            fs.DidFailToCreateLogicalFile(logicalFile);
        }

        public void DidCreateLogicalDirectory(FuseLogicalFile logicalFile, FileMetadata withMetadata)
        {
            VirtualFilesystem fs = FilesystemForPath(logicalFile.ResourcePath);
            fs.DidCreateLogicalDirectoryWithMetadata(logicalFile, withMetadata);
        }

        public void DidDeleteLogicalFile(FuseLogicalFile logicalFile, FileMetadata metadata)
        {
            VirtualFilesystem fs = FilesystemForPath(logicalFile.ResourcePath);
            fs.DidDeleteLogicalFileWithMetadata(logicalFile, metadata);
        }

        public void DidFailToDeleteLogicalFile(FuseLogicalFile logicalFile, FileMetadata metadata)
        {
            VirtualFilesystem fs = FilesystemForPath(logicalFile.ResourcePath);
            fs.DidFailToDeleteLogicalFileWithMetadata(logicalFile, metadata);
        }

        /// <summary>
        /// Routes by the item's current ResourcePath, while the metadata carries the item's new
        /// WindowsResourcePath.
        /// </summary>
        public void DidUpdateLogicalFile(FuseLogicalFile logicalFile, FileMetadata metadata)
        {
            // Ignore items moved between the photo and drive filesystems
            if ((IsPhotoFilesystemPath(logicalFile.ResourcePath) && IsDriveFilesystemPath(metadata.WindowsResourcePath)) ||
                (IsDriveFilesystemPath(logicalFile.ResourcePath) && IsPhotoFilesystemPath(metadata.WindowsResourcePath)))
            {
                return;
            }

            VirtualFilesystem fs = FilesystemForPath(logicalFile.ResourcePath);
            fs.DidUpdateLogicalFileWithMetadata(logicalFile, metadata);
        }

        public void DidFailToUpdateLogicalFile(FuseLogicalFile logicalFile, FileMetadata metadata)
        {
            // Ignore items moved between the photo and drive filesystems
            if ((IsPhotoFilesystemPath(logicalFile.ResourcePath) && IsDriveFilesystemPath(metadata.WindowsResourcePath)) ||
                (IsDriveFilesystemPath(logicalFile.ResourcePath) && IsPhotoFilesystemPath(metadata.WindowsResourcePath)))
            {
                return;
            }

            VirtualFilesystem fs = FilesystemForPath(logicalFile.ResourcePath);
            fs.DidFailToUpdateLogicalFileWithMetadata(logicalFile, metadata);
        }

        public void UpdateIncomingProgress(float progress, FuseLogicalFile logicalFile)
        {
        }

        public void UpdateOutgoingProgress(float progress, FuseLogicalFile logicalFile)
        {
        }

        public bool ThumbnailAvailableForLogicalFile(FuseLogicalFile logicalFile)
        {
            FuseNode node = NodeWithPath(logicalFile.ResourcePath);
            // False when no node exists at the path.
            return node != null && node.IsThumbnailAvailable();
        }

        /// <summary>
        /// Holds lock(this) while forwarding, which serializes it with NodeWithPath and the lazy
        /// RootNode load.
        /// </summary>
        public void CreateLogicalFileWithMetadata(FileMetadata metadata, Uri fileURL)
        {
            lock (this)
            {
                VirtualFilesystem fs = FilesystemForPath(metadata.WindowsResourcePath);
                fs.CreateLogicalFileWithMetadata(metadata, fileURL);
            }
        }

        /// <summary>
        /// Delete and update requests route by the metadata's WindowsResourcePath.
        /// </summary>
        public void DeleteLogicalFile(FuseLogicalFile logicalFile, FileMetadata withMetadata)
        {
            VirtualFilesystem fs = FilesystemForPath(withMetadata.WindowsResourcePath);
            fs.DeleteLogicalFile(logicalFile, withMetadata, false);
        }

        public void UpdateLogicalFile(FuseLogicalFile logicalFile, FileMetadata withMetadata)
        {
            VirtualFilesystem fs = FilesystemForPath(withMetadata.WindowsResourcePath);
            fs.UpdateLogicalFile(logicalFile, withMetadata);
        }

        /// <summary>
        /// Replaces both storage figures together, and GetDiskFreeSpace reports them from then on.
        /// </summary>
        public void ReceiveDeviceProperty(DeviceProperty deviceProperty)
        {
            totalStorageInBytes = deviceProperty.TotalStorageInBytes;
            freeStorageInBytes = deviceProperty.FreeStorageInBytes;
        }

        /// <summary>
        /// Picks the filesystem for a path. A null path yields null. Because IsTempFilesystemPath
        /// and IsDriveFilesystemPath both return false, every non-null path, including an empty
        /// one, resolves to photofs.
        /// </summary>
        private VirtualFilesystem FilesystemForPath(string path)
        {
            if (path == null)
                return null;

            VirtualFilesystem fs = photofs;
            if (IsTempFilesystemPath(path))
            {
                fs = null;
            }
            else if (IsDriveFilesystemPath(path))
            {
                fs = null;
            }
            return fs;
        }

        /// <summary>
        /// Defined as the complement of the drive and temp tests, so with both of them returning
        /// false it is true for every path. MoveFile, RenameItem and MoveItem therefore take their
        /// photo branch.
        /// </summary>
        private bool IsPhotoFilesystemPath(string path)
        {
            return !IsDriveFilesystemPath(path) && !IsTempFilesystemPath(path);
        }

        private bool IsTempFilesystemPath(string path)
        {
            return false;
        }

        private bool IsDriveFilesystemPath(string path)
        {
            return false;
        }

        private String AbsolutePathFromResourcePath(String resourcePath)
        {
            if (VolumePath == null || resourcePath == null)
                return null;

            resourcePath = resourcePath.PathByTrimmingLeadingSlash();
            var path = Path.Combine(VolumePath, resourcePath);
            path = path.PathByTrimmingTrailingSlash();
            return path;
        }

        /// <summary>
        /// Builds the path under which the Drive shell knows this item by putting a separator and
        /// the volume label in front. For example, label "Phone" and resource "\DCIM\" give
        /// "\Phone\DCIM\" before the trailing separator is trimmed. It returns null if either the
        /// label or the path is null.
        /// </summary>
        private String NamespacePathFromResourcePath(String resourcePath)
        {
            if (VolumeLabel == null || resourcePath == null)
                return null;

            var path = FUSE_FILESYSTEM_ROOT + VolumeLabel + resourcePath;
            path = path.PathByTrimmingTrailingSlash();
            return path;
        }

        /// <summary>
        /// Exact, case-sensitive comparison with "\". An empty name is not treated as the root
        /// here; CreateFile maps that case on its own.
        /// </summary>
        private Boolean IsRootAtPath(String path)
        {
            if (string.IsNullOrEmpty(path))
                return false;

            return path.Equals(FUSE_FILESYSTEM_ROOT);
        }

        /// <summary>
        /// Returns null for a null or empty path and RootNode for "\". Otherwise it tries the
        /// shared table with the trailing separator trimmed, and if that misses it walks the tree
        /// from RootNode with the path as given. Everything runs under lock(this), the same lock
        /// that guards the lazy root load.
        /// </summary>
        private FuseNode NodeWithPath(String path)
        {
            if (string.IsNullOrEmpty(path))
                return null;

            lock (this)
            {
                if (IsRootAtPath(path)) return RootNode;

                FuseNode node = null;
                if (!nodes.TryGetValue(path.PathByTrimmingTrailingSlash(), out node))
                {
                    node = RootNode.SubnodeWithPath(path);
                }
                return node;
            }

        }

        /// <summary>
        /// Opens the volume's cache, saves the given subtree into it and closes it again on every
        /// call. The save is skipped if OpenCache returns null.
        /// </summary>
        private void CacheNode(FuseNode node)
        {
            var cache = FilesystemCacheManager.SharedManager.OpenCache(VolumeUUID, VolumeLabel);
            cache?.Save(node);
            FilesystemCacheManager.SharedManager.CloseCache(cache);
        }

        /// <summary>
        /// Turns the node's subnodes into Dokan FileInformation records (name, attributes, three
        /// timestamps and size). At the root, the entry named exactly "Drive" is left out. For
        /// example, a root holding "DCIM" and "Drive" lists only "DCIM".
        /// </summary>
        private IList<FileInformation> ContentsOfDirectoryNode(FuseNode node)
        {
            var dirContents = node.SubnodesList().Select(subnode => new FileInformation
            {
                FileName = subnode.Name,
                Attributes = subnode.Attributes,
                CreationTime = subnode.CreationTime,
                LastAccessTime = subnode.LastAccessTime,
                LastWriteTime = subnode.LastWriteTime,
                Length = subnode.Filesize
            }).ToList();

            if (node == RootNode)
            {
                return dirContents.Where(fileInfo => !fileInfo.FileName.Equals(DRIVE_DIRECTORY_NAME)).ToList();
            }
            else
                return dirContents;
        }

        /// <summary>
        /// Builds the Drive shell's view of a directory, with each subnode's ResourcePath in Unix
        /// form and its logical permissions. The Drive entry is dropped only when node is the root
        /// and skipDrive is true, matching it ignoring case. In every other case all subnodes are
        /// listed, and both branches fill the same fields.
        /// </summary>
        private IList<FileMetadata> ContentsOfDirectoryNodeAsFileMetadata(FuseNode node, Boolean skipDrive = false)
        {
            List<FileMetadata> dirContents = null;
            if (node == RootNode && skipDrive)
            {
                dirContents = node.SubnodesList().Where(n => !n.Name.Equals(DRIVE_DIRECTORY_NAME, StringComparison.OrdinalIgnoreCase))
                    .Select(s => new FileMetadata
                    {
                        Identifier = s.Identifier,
                        ResourcePath = s.AbsolutePath().ToUnixPath(),
                        Hostname = s.Hostname,
                        CreationDate = s.CreationTime,
                        ModificationDate = s.LastWriteTime,
                        FileSize = s.Filesize,
                        Permission = s.LogicalPermissions,
                    }).ToList();
            }
            else
            {
                dirContents = node.SubnodesList().Select(subnode => new FileMetadata
                {
                    Identifier = subnode.Identifier,
                    ResourcePath = subnode.AbsolutePath().ToUnixPath(),
                    Hostname = subnode.Hostname,
                    CreationDate = subnode.CreationTime,
                    ModificationDate = subnode.LastWriteTime,
                    FileSize = subnode.Filesize,
                    Permission = subnode.LogicalPermissions,
                }).ToList();
            }

            return dirContents;
        }

        /// <summary>
        /// Does nothing for a null refresher or an empty path. Otherwise it stores the refresher
        /// under the directory path while holding the table's lock.
        /// </summary>
        private void AddRefresher(Refresher refresher, string directoryPath)
        {
            if (refresher == null || string.IsNullOrEmpty(directoryPath))
                return;

            lock (refresherTable)
            {
                refresherTable.Set(directoryPath, refresher);
            }
        }

        /// <summary>
        /// Returns null for an empty path or an unknown one. The lookup ignores case because of the
        /// dictionary's comparer.
        /// </summary>
        private Refresher RefresherForDirectoryAtPath(String path)
        {
            if (string.IsNullOrEmpty(path))
                return null;

            Refresher refresher = null;

            lock (refresherTable)
            {
                refresherTable.TryGetValue(path, out refresher);
            }

            return refresher;
        }

        private void RefreshItemWithPath(String path)
        {
            return;
        }

        /// <summary>
        /// Creates a Refresher the first time a directory is refreshed and registers it with this
        /// object as its delegate, so later calls for the same path reuse it. The refresher is
        /// given the namespace path, not the resource path, and it reports back through
        /// IRefresher.RefresherNeedsRefresh.
        /// </summary>
        private void RefreshDirectoryWithPath(String path)
        {
            // Locate refresher or create refresher
            var refresher = RefresherForDirectoryAtPath(path);
            if (refresher == null)
            {
                refresher = new Refresher();
                refresher.RefresherDelegate = this;

                AddRefresher(refresher, path);
            }

            // Refresh
            string nsPath = NamespacePathFromResourcePath(path);
            refresher.RefreshDirectoryAtPath(nsPath);
        }

        /// <summary>
        /// Checks both arguments first, and the warning names the resource path if that one is
        /// empty, otherwise the icon path. It then converts the resource path to its namespace form
        /// and tells Drive that an icon is ready for that item.
        /// </summary>
        private void RefreshIconWithPath(String path, String iconPath)
        {
            if (string.IsNullOrEmpty(path) || string.IsNullOrEmpty(iconPath))
            {
                logger.Warn("Failed to refresh icon for item at {0} due to {1} path is nil", path, string.IsNullOrEmpty(path) ? "resource" : "icon");
                return;
            }

            string nsPath = NamespacePathFromResourcePath(path);
            if (string.IsNullOrEmpty(nsPath))
            {
                logger.Warn("Failed to refresh icon for item at {0} due to namespace path is nil", path);
                return;
            }

            logger.Debug("{0} - will refresh item ({1}) with icon ({2})", this, nsPath, iconPath);

            Drive.Instance.NotifyIconReady(nsPath, iconPath);
        }

        private string GetNextAvailableDrivePath()
        {
            // Get available drive letters
            IEnumerable<char> availableLetters = null;
            try
            {
                availableLetters = "CDEFGHIJKLMNOPQRSTUVWXYZ".Except(
                      DriveInfo.GetDrives().Select(d => d.Name.First())
                 );

                if (availableLetters == null)
                    return null;

                var length = availableLetters.Count();
                var random = new Random(DateTime.Now.Millisecond);
                var index = random.Next(length);

                return string.Format("{0}:\\", availableLetters.ElementAt(index).ToString());
            }
            catch (Exception ex)
            {
                logger.Error("{0} - FAILED to get next available drive letter due to {1}", this, ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Combines the mount storage path with the volume label and creates the folder if it is
        /// missing. It returns an empty string, which then becomes VolumePath, when the path is
        /// empty or the folder cannot be created.
        /// </summary>
        private string GetMountFolderPath()
        {
            var path = Path.Combine(StorageManager.Instance.MountStoragePath, VolumeLabel);
            if (string.IsNullOrEmpty(path))
            {
                logger.Error("Failed to construct mount directory at {0}", path);
                return string.Empty;
            }
            if (!Directory.Exists(path))
                if (!Utils.CreateDirectory(path))
                {
                    logger.Error("Failed to create mount directory at {0}", path);
                    return string.Empty;
                }
            return path;
        }

        private String AbsoluteNamespacePath()
        {
            var absNSPath = Path.Combine(Environment.ExpandEnvironmentVariables("%HOMEDRIVE%%HOMEPATH%"), "AirMount", VolumeLabel);
            if (string.IsNullOrEmpty(absNSPath))
                return null;

            return absNSPath;
        }

        #region IDokanOperations Members

        /// <summary>
        /// The filesystem is chosen before an empty name is replaced with "\". Since "" is not
        /// null, that lookup still returns photofs, and the filesystem then sees the root path.
        /// </summary>
        NtStatus IDokanOperations.CreateFile(string fileName, DokanNet.FileAccess access, FileShare share, FileMode mode, FileOptions options, FileAttributes attributes, DokanFileInfo info)
        {

            var fs = FilesystemForPath(fileName);
            if (fileName != null && fileName.Equals(""))
                fileName = FUSE_FILESYSTEM_ROOT;
            return fs.CreateFile(fileName, access, share, mode, options, attributes, info);
        }

        /// <summary>
        /// Cleanup, CloseFile, ReadFile, WriteFile, GetFileInformation and the setters below pass
        /// the Dokan call straight on to the filesystem for the path.
        /// </summary>
        void IDokanOperations.Cleanup(string fileName, DokanFileInfo info)
        {
            var fs = FilesystemForPath(fileName);
            fs.Cleanup(fileName, info);
        }

        void IDokanOperations.CloseFile(string fileName, DokanFileInfo info)
        {
            var fs = FilesystemForPath(fileName);
            fs.CloseFile(fileName, info);
        }

        NtStatus IDokanOperations.ReadFile(string fileName, byte[] buffer, out int bytesRead, long offset, DokanFileInfo info)
        {
            var fs = FilesystemForPath(fileName);
            return fs.ReadFile(fileName, buffer, out bytesRead, offset, info);
        }

        NtStatus IDokanOperations.WriteFile(string fileName, byte[] buffer, out int bytesWritten, long offset, DokanFileInfo info)
        {
            var fs = FilesystemForPath(fileName);
            return fs.WriteFile(fileName, buffer, out bytesWritten, offset, info);
        }

        NtStatus IDokanOperations.FlushFileBuffers(string fileName, DokanFileInfo info)
        {
            logger.Error("{0} - request to FlushFileBuffers for filename ({1}), info (isDir: {2})", this, fileName, info.IsDirectory);

            var fs = FilesystemForPath(fileName);
            return fs.FlushFileBuffers(fileName, info);
        }

        NtStatus IDokanOperations.GetFileInformation(string fileName, out FileInformation fileInfo, DokanFileInfo info)
        {
            var fs = FilesystemForPath(fileName);
            return fs.GetFileInformation(fileName, out fileInfo, info);
        }

        /// <summary>
        /// Returns an empty list and NotImplemented. Directory listings in this class are answered
        /// only by FindFilesWithPattern.
        /// </summary>
        NtStatus IDokanOperations.FindFiles(string fileName, out IList<FileInformation> files, DokanFileInfo info)
        {
            files = new List<FileInformation>() { };
            return DokanResult.NotImplemented;
        }

        /// <summary>
        /// Only the "*" pattern can be answered locally. The root is served from the tree once its
        /// metadata has been received, and a path in operationAtPaths (matched ignoring case) is
        /// served from its node, or gets FileNotFound with an empty list if that node is missing.
        /// Every other pattern or path goes to the filesystem. For example, "\" with "*" before the
        /// root metadata arrives is still forwarded.
        /// </summary>
        NtStatus IDokanOperations.FindFilesWithPattern(string fileName, string searchPattern, out IList<FileInformation> files, DokanFileInfo info)
        {
            if (searchPattern.Equals("*"))
            {
                if (IsRootAtPath(fileName) && contentsOfRootDirectoryReceived)
                { // Root directory
                    files = ContentsOfDirectoryNode(RootNode);
                    return DokanResult.Success;
                }
                else if (operationAtPaths.Contains(fileName, StringComparer.OrdinalIgnoreCase))
                { // Currently renaming / deleting
                    logger.Warn("{0} - SKIPPED requesting contents of directory at ({1}) due to ongoing operation", this, fileName);

                    var node = NodeWithPath(fileName);
                    if (node == null)
                    {
                        logger.Error("{0} - FAILED to get contents of directory at path ({1}) as the node is missing", this, fileName);
                        files = new List<FileInformation>();
                        return DokanResult.FileNotFound;
                    }

                    files = ContentsOfDirectoryNode(node);
                    return DokanResult.Success;
                }
            }

            var fs = FilesystemForPath(fileName);
            return fs.FindFilesWithPattern(fileName, searchPattern, out files, info);
        }

        NtStatus IDokanOperations.SetFileAttributes(string fileName, FileAttributes attributes, DokanFileInfo info)
        {
            logger.Debug("{0} - request to SetFileAttributes for filename ({1}), attributes ({2}), info (isDir: {3})", this, fileName, attributes, info.IsDirectory);

            var fs = FilesystemForPath(fileName);
            return fs.SetFileAttributes(fileName, attributes, info);
        }

        NtStatus IDokanOperations.SetFileTime(string fileName, DateTime? creationTime, DateTime? lastAccessTime, DateTime? lastWriteTime, DokanFileInfo info)
        {
            logger.Debug("{0} - request to SetFileTime for filename ({1}), creationTime ({2}), lastAccessTime ({3}), lastWriteTime ({4}), info (isDir: {5})", this, fileName, creationTime, lastAccessTime, lastWriteTime, info.IsDirectory);

            var fs = FilesystemForPath(fileName);
            return fs.SetFileTime(fileName, creationTime, lastAccessTime, lastWriteTime, info);
        }

        NtStatus IDokanOperations.DeleteFile(string fileName, DokanFileInfo info)
        {
            logger.Info("{0} - request to DeleteFile with filename ({1}), info (isDir: {2})", this, fileName, info.IsDirectory);

            var fs = FilesystemForPath(fileName);
            return fs.DeleteFile(fileName, info);
        }

        NtStatus IDokanOperations.DeleteDirectory(string fileName, DokanFileInfo info)
        {
            logger.Info("{0} - request to DeleteDirectory with filename ({1}), info (isDir: {2})", this, fileName, info.IsDirectory);

            var fs = FilesystemForPath(fileName);
            return fs.DeleteDirectory(fileName, info);
        }

        /// <summary>
        /// A move whose two paths are both photo paths goes to photofs. A move within Drive, or
        /// between the two kinds of path, is answered with NotImplemented.
        /// </summary>
        NtStatus IDokanOperations.MoveFile(string oldName, string newName, bool replace, DokanFileInfo info)
        {
            logger.Info("{0} - request to MoveFile with oldName ({1}), newName ({2}), replace ({3}), info (isDir: {4})", this, oldName, newName, replace, info.IsDirectory);

            if (IsPhotoFilesystemPath(oldName) &&
                IsPhotoFilesystemPath(newName))
            {
                return photofs.MoveFile(oldName, newName, replace, info);
            }
            else if (IsDriveFilesystemPath(oldName) &&
                IsDriveFilesystemPath(newName))
            {
                logger.Error("{0} - FAILED to MOVE from {1} to {2} due to move within Drive FS not implemented yet", this, oldName, newName);
                return DokanResult.NotImplemented;
            }

            logger.Error("{0} - FAILED to MOVE from {1} to {2} due to unknown move operation", this, oldName, newName);
            return DokanResult.NotImplemented;
        }

        NtStatus IDokanOperations.SetEndOfFile(string fileName, long length, DokanFileInfo info)
        {
            logger.Info("{0} - request to SetEndOfFile for filename ({1}), length ({2}), info (isDir: {3})", this, fileName, length, info.IsDirectory);

            var fs = FilesystemForPath(fileName);
            return fs.SetEndOfFile(fileName, length, info);
        }

        NtStatus IDokanOperations.SetAllocationSize(string fileName, long length, DokanFileInfo info)
        {
            logger.Error("{0} - request to SetAllocationSize for filename ({1}), length ({2}), info (isDir: {3})", this, fileName, length, info.IsDirectory);

            var fs = FilesystemForPath(fileName);
            return fs.SetAllocationSize(fileName, length, info);
        }

        /// <summary>
        /// The caller's free bytes and the volume's free bytes are both reported from the same
        /// figure.
        /// </summary>
        NtStatus IDokanOperations.GetDiskFreeSpace(out long freeBytesAvailable, out long totalNumberOfBytes, out long totalNumberOfFreeBytes, DokanFileInfo info)
        {
            freeBytesAvailable = freeStorageInBytes;
            totalNumberOfBytes = totalStorageInBytes;
            totalNumberOfFreeBytes = freeStorageInBytes;
            return DokanResult.Success;
        }

        NtStatus IDokanOperations.GetVolumeInformation(out string volumeLabel, out FileSystemFeatures features, out string fileSystemName, DokanFileInfo info)
        {
            volumeLabel = VolumeLabel;
            fileSystemName = FILESYSTEM_NAME;
            features = FILESYSTEM_FEATURES;
            return DokanResult.Success;
        }

        /// <summary>
        /// A successful mount is reported here, from Dokan's callback, and not from the mount task.
        /// </summary>
        NtStatus IDokanOperations.Mounted(DokanFileInfo info)
        {
            logger.Info("{0} - Mounted at {1} with file info (isDir: {2})", this, VolumePath, info.IsDirectory);
            FuseFilesystemDelegate?.FuseFilesystemDidMount(this, null);

            return DokanResult.Success;
        }

        /// <summary>
        /// Only logs. The delegate is told about the unmount by UnMount itself.
        /// </summary>
        NtStatus IDokanOperations.Unmounted(DokanFileInfo info)
        {
            logger.Info("{0} - Unmounted at {1} with file info (isDir: {2})", this, VolumePath, info.IsDirectory);

            return DokanResult.Success;
        }

        NtStatus IDokanOperations.LockFile(string fileName, long offset, long length, DokanFileInfo info)
        {
            return DokanResult.NotImplemented;
        }

        NtStatus IDokanOperations.UnlockFile(string fileName, long offset, long length, DokanFileInfo info)
        {
            return DokanResult.NotImplemented;
        }

        /// <summary>
        /// Security descriptors, locks and alternate streams are not supported, and these members
        /// answer NotImplemented with null or empty out values.
        /// </summary>
        NtStatus IDokanOperations.GetFileSecurity(string fileName, out FileSystemSecurity security, AccessControlSections sections, DokanFileInfo info)
        {
            security = null;
            return DokanResult.NotImplemented;
        }

        NtStatus IDokanOperations.SetFileSecurity(string fileName, FileSystemSecurity security, AccessControlSections sections, DokanFileInfo info)
        {
            return DokanResult.NotImplemented;
        }

        NtStatus IDokanOperations.FindStreams(string fileName, out IList<FileInformation> streams, DokanFileInfo info)
        {
            streams = null;
            return DokanResult.NotImplemented;
        }

        #endregion //IDokanOperations Members

        #region FuseFilesystem Members

        /// <summary>
        /// The filesystem argument is not used by these callbacks. Node lookup, addition and
        /// removal all act on the single tree under RootNode, so changes become visible to the
        /// listing methods in this class.
        /// </summary>
        FuseNode IVirtualFilesystem.FilesystemNodeWithPath(VirtualFilesystem filesystem, string path)
        {
            return NodeWithPath(path);
        }

        /// <summary>
        /// Inserts the node at the given path below the root and returns AddSubnode's result.
        /// </summary>
        bool IVirtualFilesystem.FilesystemAddNode(VirtualFilesystem filesystem, FuseNode node, string path)
        {
            return RootNode.AddSubnode(node, path);
        }

        void IVirtualFilesystem.FilesystemRemoveNodeWithPath(VirtualFilesystem filesystem, string path)
        {
            RootNode.RemoveSubnodeWithPath(path);
            return;
        }

        void IVirtualFilesystem.FilesystemIncrementModificationDate(VirtualFilesystem filesystem, DateTime modificationDate, string path, bool asynchronously)
        {
        }

        void IVirtualFilesystem.FilesystemRefreshItemWithPath(VirtualFilesystem filesystem, string path)
        {
            RefreshItemWithPath(path);
        }

        void IVirtualFilesystem.FilesystemRefreshDirectoryWithPath(VirtualFilesystem filesystem, string path)
        {
            RefreshDirectoryWithPath(path);
        }

        void IVirtualFilesystem.FilesystemRefreshIconWithPath(VirtualFilesystem filesystem, string path, string iconPath)
        {
            RefreshIconWithPath(path, iconPath);
        }

        void IVirtualFilesystem.FilesystemCancelAllOperationsOnRefreshQueue(VirtualFilesystem filesystem)
        {
            return;
        }

        /// <summary>
        /// The request callbacks below forward to FuseFilesystemDelegate with this volume as the
        /// source, and they are silently dropped while no delegate is set.
        /// </summary>
        void IVirtualFilesystem.FilesystemRequestMetadataForLogicalDirectory(VirtualFilesystem filesystem, FuseLogicalFile logicalFile, bool mandatory, Dictionary<string, object> userInfo)
        {
            FuseFilesystemDelegate?.FuseFilesystemRequestMetadataForLogicalDirectory(this, logicalFile, mandatory, userInfo);
        }

        void IVirtualFilesystem.FilesystemRequestThumbnailForLogicalFiles(VirtualFilesystem filesystem, List<FuseLogicalFile> logicalFiles)
        {
            FuseFilesystemDelegate?.FuseFilesystemRequestThumbnailForLogicalFiles(this, logicalFiles);
        }

        void IVirtualFilesystem.FilesystemRequestThumbnailForLogicalFile(VirtualFilesystem filesystem, FuseLogicalFile logicalFile)
        {
            FuseFilesystemDelegate?.FuseFilesystemRequestThumbnailForLogicalFile(this, logicalFile);
        }

        void IVirtualFilesystem.FilesystemRequestContentForLogicalFile(VirtualFilesystem filesystem, FuseLogicalFile logicalFile, long offset, long length, TimeSpan timeout, bool highPriority)
        {
            // Maps the highPriority flag onto the app's two content request priorities.
            FuseFilesystemDelegate?.FuseFilesystemRequestContentForLogicalFile(this, logicalFile, offset, length, timeout, highPriority ? FilesystemApp.RequestContentPriority.HighPriority : FilesystemApp.RequestContentPriority.NormalPriority);
        }

        string IVirtualFilesystem.FilesystemFilePathForLogicalFile(VirtualFilesystem filesystem, FuseLogicalFile logicalFile)
        {
            // Returns null when no delegate is set.
            return FuseFilesystemDelegate?.FuseFilesystemFilePathForLogicalFile(this, logicalFile);
        }

        void IVirtualFilesystem.FilesystemWillAllowReadOnLogicalFile(VirtualFilesystem filesystem, FuseLogicalFile logicalFile)
        {
            FuseFilesystemDelegate?.FuseFilesystemWillAllowReadOnLogicalFile(this, logicalFile);
        }

        void IVirtualFilesystem.FilesystemWillNotAllowReadOnLogicalFile(VirtualFilesystem filesystem, FuseLogicalFile logicalFile)
        {
            FuseFilesystemDelegate?.FuseFilesystemWillNotAllowReadOnLogicalFile(this, logicalFile);
        }

        void IVirtualFilesystem.FilesystemRequestToCreateLogicalFile(VirtualFilesystem filesystem, FuseLogicalFile logicalFile, byte[] data, long offset, TimeSpan timeout)
        {
            FuseFilesystemDelegate?.FuseFilesystemRequestToCreateLogicalFile(this, logicalFile, data, offset, timeout);
        }

        void IVirtualFilesystem.FilesystemRequestToCreateLogicalFile(VirtualFilesystem filesystem, FuseLogicalFile logicalFile)
        {
            FuseFilesystemDelegate?.FuseFilesystemRequestToCreateLogicalFile(this, logicalFile);
        }

        void IVirtualFilesystem.FilesystemRequestToCreateLogicalDirectory(VirtualFilesystem filesystem, FuseLogicalFile logicalFile)
        {
            FuseFilesystemDelegate?.FuseFilesystemRequestToCreateLogicalDirectory(this, logicalFile);
        }

        void IVirtualFilesystem.FilesystemRequestToUpdateLogicalFile(VirtualFilesystem filesystem, FuseLogicalFile logicalFile, FuseLogicalFile toLogicalFile, bool contentsModified)
        {
            FuseFilesystemDelegate?.FuseFilesystemRequestToUpdateLogicalFile(this, logicalFile, toLogicalFile, contentsModified);
        }

        void IVirtualFilesystem.FilesystemRequestToExchangeDataBetweenLogicalFiles(VirtualFilesystem filesystem, FuseLogicalFile logicalFile1, FuseLogicalFile logicalFile2)
        {
            // This delegate call is not given the volume as the source; only the two logical files
            // are passed.
            FuseFilesystemDelegate?.FuseFilesystemRequestToExchangeDataBetweenLogicalFile(logicalFile1, logicalFile2);
        }

        void IVirtualFilesystem.FilesystemRequestToDeleteLogicalFile(VirtualFilesystem filesystem, FuseLogicalFile logicalFile)
        {
            FuseFilesystemDelegate?.FuseFilesystemRequestToDeleteLogicalFile(this, logicalFile);
        }

        void IVirtualFilesystem.FilesystemRequestToDeleteLogicalDirectory(VirtualFilesystem filesystem, FuseLogicalFile logicalFile)
        {
            FuseFilesystemDelegate?.FuseFilesystemRequestToDeleteLogicalDirectory(this, logicalFile);
        }

        /// <summary>
        /// Lets the filesystem turn resource paths into the namespace paths the Drive shell uses.
        /// </summary>
        string IVirtualFilesystem.FilesystemNamespacePathForResourcePath(VirtualFilesystem filesystem, string resourcePath)
        {
            return NamespacePathFromResourcePath(resourcePath);
        }

        #endregion

        #region Drive.FilesystemApp Members

        /// <summary>
        /// The Drive shell's counterpart of FindFilesWithPattern. It fills fileMetadata with UTF-8
        /// JSON and returns 0, or a negative errno value. The root, once received, and any path in
        /// operationAtPaths (matched exactly here) are answered from the local tree, and every
        /// other path goes to the filesystem. The Drive entry is hidden only when the root is
        /// listed.
        /// </summary>
        public int ContentsOfDirectoryAtPath(String dirPath, out byte[] fileMetadata)
        {
            if (IsRootAtPath(dirPath) && contentsOfRootDirectoryReceived)
            { // Root directory
                var fileMetaArray = ContentsOfDirectoryNodeAsFileMetadata(RootNode, true)
                    .Select(fileMeta => fileMeta.JsonString).ToArray();

                fileMetadata = JsonDataFromArray(fileMetaArray);
                return 0;
            }
            else if (operationAtPaths.Contains(dirPath))
            { // Currently renaming / deleting
                logger.Warn("{0} - SKIPPED requesting contents of directory at ({1}) due to ongoing operation", this, dirPath);

                var node = NodeWithPath(dirPath);
                if (node == null)
                {
                    logger.Error("{0} - FAILED to get contents of directory at path ({1}) as the node is missing", this, dirPath);
                    fileMetadata = null;
                    // The error code is the negated errno value, so callers receive a negative
                    // number.
                    return -(int)Errno.NO_SUCH_FILE_OR_DIRECTORY;
                }

                var fileMetaArray = ContentsOfDirectoryNodeAsFileMetadata(node, true)
                    .Select(fileMeta => fileMeta.JsonString).ToArray();

                fileMetadata = JsonDataFromArray(fileMetaArray);
                return 0;
            }

            var fs = FilesystemForPath(dirPath);
            return fs.ContentsOfDirectoryAtPath(dirPath, out fileMetadata);
        }

        /// <summary>
        /// Forwards to the filesystem, which fills fileMetadata and returns the status.
        /// </summary>
        public int AttributesOfItemAtPath(String path, out byte[] fileMetadata)
        {
            var fs = FilesystemForPath(path);
            return fs.AttributesOfItemAtPath(path, out fileMetadata);
        }

        /// <summary>
        /// Returns the volume's mount folder for any non-empty path, whatever that path is.
        /// </summary>
        public string GetMountPath(String path)
        {
            if (string.IsNullOrEmpty(path))
                return null;

            return VolumePath;
        }

        /// <summary>
        /// The root never has a thumbnail. Every other path is forwarded.
        /// </summary>
        public string GetThumbnail(String path)
        {
            if (IsRootAtPath(path))
                return null;

            var fs = FilesystemForPath(path);
            return fs.GetThumbnail(path);
        }

        /// <summary>
        /// Creating an item at the root path itself is refused with a negated ACCESS_DENIED. Any
        /// other path is forwarded to the filesystem.
        /// </summary>
        public int CreateItem(String resourcePath, FileMetadata fileMetadata)
        {
            if (IsRootAtPath(resourcePath))
            {
                logger.Error("{0} - FAILED to CREATE item at {1} due to access denied", this, resourcePath);
                return -(int)Errno.ACCESS_DENIED;
            }

            var fs = FilesystemForPath(resourcePath);
            return fs.CreateItem(resourcePath, fileMetadata);
        }

        /// <summary>
        /// Deleting the root is refused in the same way as creating it.
        /// </summary>
        public int DeleteItem(string resourcePath)
        {
            if (IsRootAtPath(resourcePath))
            {
                logger.Error("{0} - FAILED to DELETE item at {1} due to access denied", this, resourcePath);
                return -(int)Errno.ACCESS_DENIED;
            }

            var fs = FilesystemForPath(resourcePath);
            return fs.DeleteItem(resourcePath);
        }

        /// <summary>
        /// Uses the same three-way split as MoveFile. A rename between two photo paths goes to
        /// photofs, and anything else returns a negated NOT_SUPPORTED.
        /// </summary>
        public int RenameItem(string resourcePath, string newResourcePath)
        {
            logger.Info("{0} - request to RENAME item from ({1}) to ({2})", this, resourcePath, newResourcePath);

            if (IsPhotoFilesystemPath(resourcePath) &&
                IsPhotoFilesystemPath(newResourcePath))
            {
                return photofs.RenameItem(resourcePath, newResourcePath);
            }
            else if (IsDriveFilesystemPath(resourcePath) &&
                IsDriveFilesystemPath(newResourcePath))
            {
                logger.Error("{0} - FAILED to RENAME from {1} to {2} due to move within Drive FS not implemented yet", this, resourcePath, newResourcePath);
                return -(int)Errno.NOT_SUPPORTED;
            }

            logger.Error("{0} - FAILED to RENAME from ({1}) to ({2}) due to unknown move operation", this, resourcePath, newResourcePath);
            return -(int)Errno.NOT_SUPPORTED;
        }

        /// <summary>
        /// Follows the same rules as RenameItem, but calls photofs.MoveItem.
        /// </summary>
        public int MoveItem(string fromResourcePath, string toResourcePath)
        {
            logger.Info("{0} - request to MOVE item from ({1}) to ({2})", this, fromResourcePath, toResourcePath);

            if (IsPhotoFilesystemPath(fromResourcePath) &&
                IsPhotoFilesystemPath(toResourcePath))
            {
                return photofs.MoveItem(fromResourcePath, toResourcePath);
            }
            else if (IsDriveFilesystemPath(fromResourcePath) &&
                IsDriveFilesystemPath(toResourcePath))
            {
                logger.Error("{0} - FAILED to MOVE from ({1}) to ({2}) due to move within Drive FS not implemented yet", this, fromResourcePath, toResourcePath);
                return -(int)Errno.NOT_SUPPORTED;
            }

            logger.Error("{0} - FAILED to MOVE from ({1}) to ({2}) due to unknown move operation", this, fromResourcePath, toResourcePath);
            return -(int)Errno.NOT_SUPPORTED;
        }

        /// <summary>
        /// The filesystem is chosen from the first path only, and the whole list goes to it. A null
        /// or empty list is logged and ignored.
        /// </summary>
        public void SetDragDropPaths(List<string> resourcePaths)
        {
            if (resourcePaths == null || resourcePaths.Count == 0)
            {
                logger.Error("{0} - FAILED to SETDRAGDROPPATHS due to resource path list is empty");
                return;
            }

            var fs = FilesystemForPath(resourcePaths.First());
            fs.SetDragDropPaths(resourcePaths);
        }

        /// <summary>
        /// Routed by the first path in the same way as SetDragDropPaths.
        /// </summary>
        public void SetOpenPaths(List<string> resourcePaths)
        {
            if (resourcePaths == null || resourcePaths.Count == 0)
            {
                logger.Error("{0} - FAILED to SETOPENPATHS due to resource path list is empty");
                return;
            }

            var fs = FilesystemForPath(resourcePaths.First());
            fs.SetOpenPaths(resourcePaths);
        }

        /// <summary>
        /// Serializes an array whose elements are already JSON strings. Each element is therefore
        /// embedded as an escaped string inside the outer array, for example
        /// ["{\"Identifier\":...}"], and not as a nested object. It returns null on failure, and
        /// the callers above still return 0 in that case.
        /// </summary>
        private byte[] JsonDataFromArray(string[] array)
        {
            byte[] dataBuffer = null;
            try
            {
                // This JsonData is UTF8 encoded
                string dirJsonString = JsonConvert.SerializeObject(array);
                if (string.IsNullOrEmpty(dirJsonString))
                {
                    logger.Error("Failed to serialize file metadata array as JSON string");
                    return null;
                }
                dataBuffer = Encoding.UTF8.GetBytes(dirJsonString);
            }
            catch (Exception ex)
            {
                logger.Error("Failed to serialize file metadata array as JSON string due to {0}", ex.Message);
                return null;
            }
            return dataBuffer;
        }

        #endregion

        #region IDriveOperations Members

        /// <summary>
        /// The Drive shell's read path. It differs from the Dokan ReadFile in that no DokanFileInfo
        /// is passed.
        /// </summary>
        int IDriveOperations.ReadFile(string filePath, byte[] buffer, out int bytesRead, long offset)
        {
            var fs = FilesystemForPath(filePath);
            return fs.ReadFile(filePath, buffer, out bytesRead, offset);
        }
        #endregion

        #region IRefresher Members

        /// <summary>
        /// Called by a Refresher set up in RefreshDirectoryWithPath. A non-empty path is passed to
        /// Drive unchanged, and an empty one is only logged.
        /// </summary>
        void IRefresher.RefresherNeedsRefresh(Refresher refresher, string path)
        {
            if (string.IsNullOrEmpty(path))
                logger.Error("{0} - Failed to refresh directory due to missing path", this);
            else
            {
                logger.Debug("{0} - will refresh directory at path ({1})", this, path);
                Drive.Instance.NotifyItemUpdated(path);
            }
        }
        #endregion
    }
}
