/*
 * Models a mounted filesystem as a tree of nodes. Each node holds a lazily created list of
 * children and a Parent link, and AbsolutePath is rebuilt from that link on demand. Alongside the
 * tree, every node with the same DeviceUUID shares one case-insensitive dictionary from
 * FuseNodeLookupManager that maps an absolute path, with its trailing slash trimmed, to its node.
 * AddSubnode, RemoveSubnode, renames in UpdateWithProperties and deserialization keep that
 * dictionary in step with the tree. Tree edits lock the affected node's operationLock, while
 * dictionary edits lock one static lock shared by every node.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.IO;
using Elbenix.Kit;

namespace Elbenix.AirMount
{
    [Serializable]
    public class FuseNode : ISerializable
    {
        //IconManager
        private IconManager iconManager;

        // NLog
        private static NLog.Logger logger = NLog.LogManager.GetLogger("FuseFilesystem.FuseNode");

        // Mutex
        readonly object operationLock = new object();

        // prevent path processing loopback
        private const int PROGRESSIVE_CONTENTS_MIN_COUNT = 1000;
        /// <summary>
        /// Stored and pushed down the tree only by PreventLoopback; no method in this class
        /// branches on it.
        /// </summary>
        private bool preventLoopback = false;

        /// <summary>
        /// Entries are lower case with a leading dot because IsImageOrVideo compares them with the
        /// lower-cased result of Path.GetExtension.
        /// </summary>
        private static readonly string[] VALID_IMAGE_EXTENSIONS = new string[]
        {
            ".jpg",
            ".jpeg",
            ".png",
            ".tiff",
            ".bmp",
            ".gif",
            ".icns"
        };

        private static readonly string[] VALID_VIDEO_EXTENSIONS = new string[]
        {
            ".mov",
            ".avi",
            ".mpeg",
            ".mp4",
            ".3gp"
        };

        private List<FuseNode> subnodes = null;
        /// <summary>
        /// Never returns null: the list is created on first read, so callers may add or count
        /// without checking.
        /// </summary>
        private List<FuseNode> Subnodes
        {
            get
            {
                if (subnodes == null)
                {
                    subnodes = new List<FuseNode>();
                }

                return subnodes;
            }

            set
            {
                subnodes = value;
            }
        }

        private Dictionary<string, FuseNode> nodesLookupTable = null;
        /// <summary>
        /// Fetched from the shared manager by DeviceUUID on first read and then cached, so a later
        /// change of DeviceUUID does not switch tables. When DeviceUUID is null or empty the
        /// manager returns null, nothing is cached and the next read asks again.
        /// </summary>
        private Dictionary<string, FuseNode> NodesLookupTable
        {
            get
            {
                if (nodesLookupTable == null)
                {
                    nodesLookupTable = FuseNodeLookupManager.SharedManager.NodeLookupTableForDeviceUUID(DeviceUUID);
                }

                return nodesLookupTable;
            }

            set
            {
                nodesLookupTable = value;
            }
        }

        // One lock for every node, as a device's lookup table is shared by all of its nodes.
        static readonly object nodesLookupTableLock = new object();

        /// <summary>
        /// Name of the file or directory represented by the node.
        /// </summary>
        public String Name { get; private set; }

        /// <summary>
        /// Parent node of this node.
        /// </summary>
        public FuseNode Parent { get; set; }

        /// <summary>
        /// Indicates whether node represents a directory or a file.
        /// </summary>
        public bool IsDirectory { get; }

        /// <summary>
        /// Indicates whether the node is temporary or not. Temporary node is for unavailable from file system (e.g. file created from finder is created temporarily on mounted file system.
        /// </summary>
        public bool IsTemporary { get; set; }

        /// <summary>
        /// Setting the value recurses through a copied list of the current children, so the whole
        /// existing subtree gets the same value; nodes added afterwards keep their own default of
        /// false.
        /// </summary>
        public bool PreventLoopback
        {
            get
            {
                return preventLoopback;
            }
            set
            {
                preventLoopback = value;

                foreach(FuseNode node in SubnodesList())
                {
                    node.PreventLoopback = value;
                }
            }
        }

        /// <summary>
        /// UUID of the device that this node belongs to.
        /// </summary>
        public string DeviceUUID { get; set; }

        /// <summary>
        /// Path where this node is physically mounted on device that this node belongs to.
        /// </summary>
        public string MountPath { get; set; }

        /// <summary>
        /// Hostname of the device that this node belongs to.
        /// </summary>
        public string Hostname { get; set; }

        /// <summary>
        /// The directories or files permissions. Using if fine-grained permissions management set.
        /// </summary>
        public FilesystemPermission LogicalPermissions { get; set; }

        /// <summary>
        /// File or directory attributes.
        /// </summary>
        public FileAttributes Attributes { get; set; }

        /// <summary>
        /// Creation time of the file or directory represented by the node.
        /// </summary>
        public DateTime CreationTime { get; set; }

        /// <summary>
        /// The last write time of the file or directory represented by the node.
        /// </summary>
        public DateTime LastWriteTime { get; set; }

        /// <summary>
        /// File or directory's last access time.
        /// </summary>
        public DateTime LastAccessTime { get; set; }

        /// <summary>
        /// Original modification time of the file or directory represented by the node.
        /// </summary>
        public DateTime OriginalModificationTime { get; set; }
        /// <summary>
        /// Unique identifier in the file system.
        /// </summary>
        public String Identifier { get; set; }

        /// <summary>
        /// Derived from the UTF-8 bytes of Identifier through SHA1Data and HexDigest, and null when
        /// Identifier is null. IconManager uses it as the icon file name, so a new Identifier
        /// points the node at a different icon file.
        /// </summary>
        public string IconIdentifier
        {
            get
            {
                if (Identifier == null) return null;

                var identifierData = System.Text.Encoding.UTF8.GetBytes(Identifier);
                var identifierSHA = identifierData.SHA1Data();
                var identifierString = identifierSHA.HexDigest();

                return identifierString;
            }
        }

        /// <summary>
        /// Thumbnail url for a file node.
        /// </summary>
        public Uri ThumbnailURL { get; set; }

        /// <summary>
        /// A file node's data size.
        /// </summary>
        public Int64 Filesize { get; set; }
        /// <summary>
        /// Indicates whether a thumbnail is being fetched for the file node.
        /// </summary>
        public bool IsFetchingThumbnail { get; set; }

        /// <summary>
        /// Indicates whether the file node's data is being fetched from the cloud.
        /// </summary>
        public bool IsFetchingFromCloud { get; set; }

        public bool GiveupFetchingThumbnail { get; set; }

        public bool FileAvailable { get; set; }

        public bool NeedsProgressiveContents { get; set; }

        /// <summary>
        /// Builds a new FileMetadata on every read, a copy of the current values rather than a live
        /// view; its path is AbsolutePath passed through ToUnixPath.
        /// </summary>
        public FileMetadata FileMetadata
        {
            get
            {
                var metadata = new FileMetadata();

                metadata.Identifier = Identifier;
                metadata.ResourcePath = AbsolutePath().ToUnixPath();
                metadata.Hostname = Hostname;
                metadata.CreationDate = CreationTime;
                metadata.ModificationDate = LastWriteTime;
                metadata.FileSize = Filesize;
                metadata.Permission = LogicalPermissions;

                return metadata;
            }
        }

        /// <summary>
        /// A trailing backslash marks a directory, and this choice is final because IsDirectory has
        /// no setter. The three times each read DateTime.Now separately and may differ slightly.
        /// Parent, DeviceUUID and Identifier are left for the caller to set.
        /// </summary>
        public FuseNode(string resourcePath, IconManager iconManager)
        {
            this.iconManager = iconManager;

            Name = resourcePath.LastPathComponent();
            IsDirectory = resourcePath.EndsWith("\\");
            Attributes = IsDirectory ? System.IO.FileAttributes.Directory : System.IO.FileAttributes.Normal;
            CreationTime = DateTime.Now;
            LastWriteTime = DateTime.Now;
            LastAccessTime = DateTime.Now;
            Filesize = 0;
        }

        /// <summary>
        /// Reads back exactly the keys written by GetObjectData; a renamed key on either side
        /// breaks deserialization.
        /// </summary>
        public FuseNode(SerializationInfo info, StreamingContext context)
        {
            Parent = (FuseNode)info.GetValue("parent", typeof(FuseNode));
            DeviceUUID = info.GetString("deviceUUID");
            Name = info.GetString("name");
            Hostname = info.GetString("hostname");
            LogicalPermissions = (FilesystemPermission)info.GetUInt32("logicalPermissions");
            Attributes = (FileAttributes)info.GetValue("attributes", typeof(FileAttributes));
            MountPath = info.GetString("mountPath");
            CreationTime = info.GetDateTime("creationTime");
            LastWriteTime = info.GetDateTime("lastWriteTime");
            LastAccessTime = info.GetDateTime("lastAccessTime");
            OriginalModificationTime = info.GetDateTime("originalModificationTime");
            IsDirectory = info.GetBoolean("isDirectory");
            Subnodes = (List<FuseNode>)info.GetValue("subNodes", typeof(List<FuseNode>));
            Identifier = info.GetString("identifier");
            Filesize = info.GetInt64("filesize");

            // More than 1000 children turns progressive contents on; exactly 1000 leaves it off.
            if (Subnodes.Count > PROGRESSIVE_CONTENTS_MIN_COUNT)
            {
                NeedsProgressiveContents = true;
            }
            else
            {
                NeedsProgressiveContents = false;
            }

            // The node registers itself in its device's lookup table while being deserialized, so
            // the DeviceUUID, Parent and Name read above decide the key.
            string nodeAbsolutePath = AbsolutePath();

            if (!string.IsNullOrEmpty(nodeAbsolutePath))
            {
                NodesLookupTable.Set(nodeAbsolutePath.PathByTrimmingTrailingSlash(), this);
            }
        }

        /// <summary>
        /// Parent and Subnodes are written as references, so serializing any one node brings in its
        /// ancestors and, through them, the whole connected tree.
        /// </summary>
        void ISerializable.GetObjectData(SerializationInfo info, StreamingContext context)
        {
            info.AddValue("parent", Parent);
            info.AddValue("deviceUUID", DeviceUUID);
            info.AddValue("name", Name);
            info.AddValue("hostname", Hostname);
            info.AddValue("logicalPermissions", LogicalPermissions);
            info.AddValue("attributes", Attributes);
            info.AddValue("mountPath", MountPath);
            info.AddValue("creationTime", CreationTime);
            info.AddValue("lastWriteTime", LastWriteTime);
            info.AddValue("lastAccessTime", LastAccessTime);
            info.AddValue("originalModificationTime", OriginalModificationTime);
            info.AddValue("isDirectory", IsDirectory);
            info.AddValue("subNodes", Subnodes);
            info.AddValue("identifier", Identifier);
            info.AddValue("filesize", Filesize);
        }

        public override String ToString()
        {
            return Name;
        }

        /// <summary>
        /// Nodes are equal when their names match ignoring case, whatever their parent or device.
        /// List.Remove in RemoveSubnode relies on this, so it removes the first child whose name
        /// matches.
        /// </summary>
        public override bool Equals(object obj)
        {
	        var node = obj as FuseNode;

	        if (node == null) return false;

	        return Name.Equals(node.Name, StringComparison.OrdinalIgnoreCase);
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }

        /// <summary>
        /// Adds subnode at resourcePath, taken relative to this node, consuming one path component
        /// per recursion level. Only the last component may be missing; a missing intermediate
        /// directory logs an error and returns false. An empty path, or one whose first component
        /// is empty, returns true without adding anything. Locks are taken parent first, then
        /// child, as the recursion descends.
        /// </summary>
        public bool AddSubnode(FuseNode subnode, string resourcePath)
        {
            lock (operationLock)
            {
                // we assume full path key is prepended with "\"
                string keyPath = resourcePath.PathByTrimmingLeadingSlash();

                if (string.IsNullOrEmpty(keyPath)) return true;

                string[] pathComponents = keyPath.PathComponents();
                string currentComponent = pathComponents.FirstOrDefault();

                if (string.IsNullOrEmpty(currentComponent)) return true;

                // find next subnode
                FuseNode nextSubnode = SubnodeWithName(currentComponent);
                // Example: for \A\b.txt the leading slash is trimmed and A is found, so the call
                // recurses into A with b.txt; there the child is absent and one component remains,
                // so subnode is added under A.
                if (nextSubnode == null)
                {
                    if (pathComponents.Length == 1)
                    {
                        AddSubnode(subnode);
                        nextSubnode = subnode;
                    }
                    else if (pathComponents.Length > 1)
                    {
                        logger.Error("Fuse node FAILED to add subnode at {0} due to missing intermediate node {1}", resourcePath, currentComponent);
                        return false;
                    }
                }

                // Reached both for an existing child and for the one just added, so a child that
                // already carries the last component's name is descended into rather than replaced
                // by subnode.
                string subPath = keyPath.PathByTrimmingFirstComponent();

                return nextSubnode.AddSubnode(subnode, subPath);
            }
        }

        /// <summary>
        /// Resolves a path relative to this node one component at a time, matching names ignoring
        /// case. An empty path returns this node, and any missing component returns null.
        /// </summary>
        public FuseNode SubnodeWithPath(string resourcePath)
        {
            lock (operationLock)
            {
                if (string.IsNullOrEmpty(resourcePath)) return this;

                string[] pathComponents = resourcePath.PathComponents();
                string currentComponent = pathComponents.FirstOrDefault();
                if (string.IsNullOrEmpty(currentComponent)) return this;

                // find subnode with current path component
                FuseNode nextSubnode = SubnodeWithName(currentComponent);
                // continue finding matching subnode recursively
                if (nextSubnode != null) return nextSubnode.SubnodeWithPath(resourcePath.PathByTrimmingFirstComponent());

                // fail the recursive call with not found_error - until here, there was a subnode with current path component
                return null;
            }
        }

        /// <summary>
        /// Removes the node at resourcePath together with its subtree and lookup entries. The exact
        /// path \ empties this node's children but keeps this node, and that check runs only after
        /// the lookup succeeds. An empty path resolves to this node itself, which is then detached
        /// from its own parent.
        /// </summary>
        public void RemoveSubnodeWithPath(string resourcePath)
        {
            lock (operationLock)
            {
                FuseNode nodeToRemove = SubnodeWithPath(resourcePath);
                if (nodeToRemove == null) return;

                if (resourcePath.Equals("\\"))
                {
                    RemoveAllSubnodes();
                    return;
                }

                FuseNode parentSubnode = nodeToRemove.Parent;
                if (parentSubnode != null)
                {
                    parentSubnode.RemoveSubnode(nodeToRemove);
                }
            }
        }

        /// <summary>
        /// Rebuilt on every call by walking Parent links up to the root, which yields \;
        /// directories get a trailing separator. Lookup keys use this result with the trailing
        /// slash trimmed, so renaming an ancestor changes the path of every node below it.
        /// </summary>
        public string AbsolutePath()
        {
            if (Parent == null) return @"\";

            string absoluteStr = Name.PathByPrependingPathComponent(Parent.AbsolutePath());

            if (IsDirectory)
            {
                absoluteStr = absoluteStr.PathByAppendingTrailingSlash();
            }

            return absoluteStr;
        }


        /// <summary>
        /// Null only when AbsolutePath is empty; the copy takes its Cloud flag from IsCloud.
        /// </summary>
        public FuseLogicalFile LogicalFile()
        {
            var resourcePath = AbsolutePath();
            if (string.IsNullOrEmpty(resourcePath)) return null;

            var logicalFile = new FuseLogicalFile(Identifier, resourcePath);

            logicalFile.Cloud = IsCloud();
            logicalFile.Filesize = Filesize;

            return logicalFile;
        }

        /// <summary>
        /// Not locked; a negative argument shrinks the size.
        /// </summary>
        public void IncrementFilesize(Int64 filesize)
        {
            this.Filesize = this.Filesize + filesize;
        }

        /// <summary>
        /// Returns null for a file. For a directory it yields one string per non-temporary child,
        /// in insertion order. string.Copy throws on a null Identifier, so each such child needs
        /// one.
        /// </summary>
        public List<string> CompactMetadataList()
        {
            if (IsDirectory == false) return null;

            var compactMetadataList = new List<string>();

			List<FuseNode> subnodes = AllSubnodesExcludingTemporary(true);
			logger.Debug("Subnodes to be included in compact metadata list: {0}", subnodes.Count);

			foreach (var node in subnodes)
            {
                var compactMetadata = new CompactMetadata(string.Copy(node.Identifier), node.LastWriteTime);

                if (compactMetadata != null) compactMetadataList.Add(compactMetadata.MetadataString());
			}

            return compactMetadataList;
        }

        /// <summary>
        /// An argument left at its default leaves that property unchanged: null for the URL,
        /// strings and times, Int64.MinValue for the size, and FilesystemPermissionNone for
        /// permissions. The thumbnail step runs before the identifier step, so the icon is filed
        /// under the IconIdentifier of the old Identifier.
        /// </summary>
        public void UpdateWithProperties(Uri thumbnailURL = null, string identifier = null, string name = null, Int64 filesize = Int64.MinValue, FilesystemPermission logicalPermissions = FilesystemPermission.FilesystemPermissionNone, DateTime? creationTime = null, DateTime? modificationTime = null, DateTime? originalModificationTime = null)
        {
            lock (operationLock)
            {
                string nodeAbsolutePath = AbsolutePath();

                // icon
                if (IsDirectory == false && thumbnailURL != null)
                {
                    // Files only: an icon already stored for this node is reused, otherwise one is
                    // built from the downloaded thumbnail; if both give nothing, thumbnail
                    // fetching is given up for the node.
                    string iconPath = this.iconManager.IconForIdentifier(IconIdentifier);

                    if (string.IsNullOrEmpty(iconPath))
                    {
                        iconPath = this.iconManager.CreateIconFromFilePath(thumbnailURL.LocalPath, IconIdentifier);
                        logger.Debug("did create icon for node ({0}) at path ({1})", nodeAbsolutePath, thumbnailURL.LocalPath);
                    }

                    if (string.IsNullOrEmpty(iconPath))
                    {
                        logger.Error("FAILED to get icon path for node ({0})", nodeAbsolutePath);
                        GiveupFetchingThumbnail = true;
                    }

                    IsFetchingThumbnail = false;

                    // delete downloaded file
                    try
                    {
                        // The downloaded thumbnail is deleted whether or not an icon was made;
                        // ThumbnailURL below still records its URL.
                        File.Delete(thumbnailURL.LocalPath);
                    }
                    catch (Exception e)
                    {
                        logger.Error("Failed to delete icon for node ({0}) due to {1}", nodeAbsolutePath, e.Message);
                    }

                    ThumbnailURL = thumbnailURL;
                }

                if (!string.IsNullOrEmpty(identifier))
                {
                    if (!identifier.Equals(this.Identifier))
                    {
                        this.Identifier = identifier;
                    }

                    // A non-empty identifier marks the node as present in the file system, even
                    // when it equals the current one.
                    IsTemporary = false;
                }

                // Names that differ only by case count as the same, so a case-only rename is
                // ignored.
                if (!string.IsNullOrEmpty(name) && !name.Equals(this.Name, StringComparison.OrdinalIgnoreCase))
                {
                    // change key for subnodelookup for parent
                    var oldNodePath = this.AbsolutePath();

                    // The old path is captured before Name changes because AbsolutePath reads
                    // Name.
                    Name = name;

                    // The node's own key and its descendants' keys are rewritten under the static
                    // lock shared with AddSubnode and RemoveSubnode.
                    lock (nodesLookupTableLock)
                    {
                        this.NodesLookupTable.Remove(oldNodePath.PathByTrimmingTrailingSlash());
                        this.NodesLookupTable.Set(this.AbsolutePath().PathByTrimmingTrailingSlash(), this);

                        // A folder's descendants are keyed under its old path as well.
                        foreach (var key in this.NodesLookupTable.Keys.Where(k => IsDirectory && k.StartsWith(oldNodePath, StringComparison.OrdinalIgnoreCase)).ToList())
                        {
                            // Keys are stored without a trailing slash, while a directory's
                            // oldNodePath keeps one, so only descendants match and never the
                            // directory's own key; for a file the filter is always false. Example:
                            // renaming Old to New re-keys \Old\a.jpg as \New\a.jpg, because the
                            // child's AbsolutePath now reads the new name. The key list is copied
                            // first because the loop edits the dictionary.
                            var node = this.NodesLookupTable[key];
                            this.NodesLookupTable.Remove(key);
                            this.NodesLookupTable.Set(node.AbsolutePath().PathByTrimmingTrailingSlash(), node);
                        }
                    }
                }

                // Creation and original modification times only move forward: a value equal to or
                // earlier than the current one is ignored. The modification time below replaces
                // both the write and the access times unconditionally.
                if (ShouldUpdateCreationTime(creationTime))
                {
                    CreationTime = creationTime.Value;
                }

                if (modificationTime != null)
                {
                    LastWriteTime = modificationTime.Value;
                    LastAccessTime = modificationTime.Value;
                }

                if (ShouldUpdateOriginalModificationTime(originalModificationTime))
                {
                    OriginalModificationTime = originalModificationTime.Value;
                }

                // Zero is accepted, and it makes IsCloud report the node as cloud.
                if (filesize != Int64.MinValue && filesize != this.Filesize)
                {
                    this.Filesize = filesize;
                }

                // Only values ordered above FilesystemPermissionNone replace the current flags.
                if (logicalPermissions > FilesystemPermission.FilesystemPermissionNone && logicalPermissions != this.LogicalPermissions)
                {
                    LogicalPermissions = logicalPermissions;
                }
            }
        }

        /// <summary>
        /// True only when the new time is strictly later than the stored one; null never updates.
        /// ShouldUpdateCreationTime below applies the same rule.
        /// </summary>
        private bool ShouldUpdateOriginalModificationTime(DateTime? newModificationTime)
        {
            if (newModificationTime == null) return false;
            return OriginalModificationTime.CompareTo(newModificationTime) < 0;
        }

        private bool ShouldUpdateCreationTime(DateTime? newCreationTime)
        {
            if (newCreationTime == null) return false;
            return CreationTime.CompareTo(newCreationTime) < 0;
        }


        /// <summary>
        /// Searches direct children only and compares identifiers ignoring case; a null identifier
        /// matches the first child whose Identifier is also null.
        /// </summary>
        public FuseNode SubnodeWithIdentifier(string identifier)
        {
            lock (operationLock)
            {
                return Subnodes.FirstOrDefault((subnode) => string.Equals(subnode.Identifier, identifier, StringComparison.OrdinalIgnoreCase));
            }
        }

        /// <summary>
        /// Copies the list under the lock so callers can iterate or filter it while other threads
        /// add or remove children; the nodes themselves are shared, not copied.
        /// </summary>
        public List<FuseNode> SubnodesList()
        {
			lock (operationLock)
			{
				return Subnodes.ToList();
			}
		}

        /// <summary>
        /// Sorts a copied list with the default string comparer, which is culture-sensitive.
        /// </summary>
        public List<FuseNode> AllSubnodesOrderedByNameExcludingTemporary(bool excludeTemporary)
        {
            List<FuseNode> subnodes = AllSubnodesExcludingTemporary(excludeTemporary);

            return subnodes.OrderBy((node) => node.Name).ToList();
        }

        /// <summary>
        /// Works on a copy, so dropping temporary nodes here leaves the tree untouched; passing
        /// false returns every child.
        /// </summary>
        public List<FuseNode> AllSubnodesExcludingTemporary(bool excludeTemporary)
        {
            var subnodes = SubnodesList();

            if (excludeTemporary)
            {
                subnodes.RemoveAll((node) => node.IsTemporary);
            }

            return subnodes;
        }

        /// <summary>
        /// Checks direct children only; temporary nodes deeper in the tree are not seen.
        /// </summary>
        public bool HasTemporarySubnodes()
        {
            var subnodes = SubnodesList();

            if (subnodes.Count == 0) return false;

            var temporarySubnodes = subnodes.Where((node) => node.IsTemporary);
            var result = temporarySubnodes.Count() > 0;

            if(result) logger.Debug("Temporary subnodes of directory ({0}) : {1}", Name, temporarySubnodes);

            return result;
        }

        /// <summary>
        /// These icon helpers go through IconIdentifier; when Identifier is null, IconManager
        /// returns null or does nothing.
        /// </summary>
        public void RemoveThumbnailIcon()
        {
            iconManager.RemoveIconForIdentifier(IconIdentifier);  
        }

        /// <summary>
        /// True only while the icon file exists on disk.
        /// </summary>
        public bool IsThumbnailAvailable()
        {
            return (iconManager.IconForIdentifier(IconIdentifier) != null);
        }

        public string GetThumbnailIconPath()
        {
            return iconManager.IconForIdentifier(IconIdentifier);  
        }

        /// <summary>
        /// A temporary node, or any node with a size of zero or less, counts as cloud, so an empty
        /// file that does exist also reports true.
        /// </summary>
        public bool IsCloud()
        {
            if (IsTemporary) return true;

            return Filesize <= 0;
        }

        /// <summary>
        /// Example: IMG.JPG gives .JPG, lower-cased to .jpg, which is listed, so the result is
        /// true. A name without an extension, or any directory, gives false. An exception from
        /// GetExtension is swallowed and treated as no extension.
        /// </summary>
        public bool IsImageOrVideo()
        {
            if (IsDirectory) return false;
            if (string.IsNullOrEmpty(Name)) return false;

            var extension = string.Empty;

			try
			{
				extension = Path.GetExtension(Name);
			}
			catch { }

            if (string.IsNullOrEmpty(extension)) return false;

            extension = extension.ToLower();

            if ((VALID_IMAGE_EXTENSIONS.Contains(extension) || VALID_VIDEO_EXTENSIONS.Contains(extension)))
            {
                return true;
            }

            return false;
        }


        /// <summary>
        /// Each permission check locks the node object itself, not operationLock. HasFlag is true
        /// only when every bit of the requested flag is set in LogicalPermissions.
        /// </summary>
        public bool AllowToAddDirectory()
        {
            lock (this)
            {
                return LogicalPermissions.HasFlag(FilesystemPermission.DirectoryAdd);
            }
        }

        public bool AllowToAddFile()
        {
            lock (this)
            {
                return LogicalPermissions.HasFlag(FilesystemPermission.FileAdd);
            }
        }

        public bool AllowToDelete()
        {
            lock (this)
            {
                return LogicalPermissions.HasFlag(FilesystemPermission.Delete);
            }
        }

        public bool AllowToRename()
        {
            lock (this)
            {
                return LogicalPermissions.HasFlag(FilesystemPermission.Rename);
            }
        }

        public bool AllowToEdit()
        {
            lock (this)
            {
                return LogicalPermissions.HasFlag(FilesystemPermission.FileEdit);
            }
        }

        public bool AllowToMoveFile()
        {
            lock (this)
            {
                return LogicalPermissions.HasFlag(FilesystemPermission.FileMove);
            }
        }

        /// <summary>
        /// Matches names ignoring case and returns the first hit among direct children; every
        /// child's Name must be non-null.
        /// </summary>
        private FuseNode SubnodeWithName(string name)
        {
            lock (operationLock)
            {
                return Subnodes.FirstOrDefault((subnode) => subnode.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
            }
        }

        /// <summary>
        /// Parent is set before the path is computed, so the key includes this node's path. The key
        /// goes into the table chosen by this node's DeviceUUID, not the added node's. Only the
        /// added node is registered; children it already has get no keys here. No duplicate check
        /// is made here; the public AddSubnode looks the name up first.
        /// </summary>
        private void AddSubnode(FuseNode node)
        {
            if (node == null) return;

            lock (operationLock)
            {
                node.Parent = this;
                Subnodes.Add(node);
            }

            string nodeAbsolutePath = node.AbsolutePath();

            if (!string.IsNullOrEmpty(nodeAbsolutePath)) {
                lock (nodesLookupTableLock)
                {
                    NodesLookupTable.Set(nodeAbsolutePath.PathByTrimmingTrailingSlash(), node);
                }
            }
        }

        /// <summary>
        /// Order matters: descendants are removed first, and the node's own key is removed while
        /// Parent is still set. After detaching, AbsolutePath would return \ and miss the stored
        /// key. Only then is the node detached.
        /// </summary>
        private void RemoveSubnode(FuseNode node)
        {
            if (node == null) return;

			node.RemoveAllSubnodes();

            string nodeAbsolutePath = node.AbsolutePath();

            if (!string.IsNullOrEmpty(nodeAbsolutePath)) {
                lock (nodesLookupTableLock)
                {
                    NodesLookupTable.Remove(nodeAbsolutePath.PathByTrimmingTrailingSlash());
                }
            }

            lock (operationLock)
            {
                Subnodes.Remove(node);
                node.Parent = null;
            }
        }

        /// <summary>
        /// Iterates a copy because RemoveSubnode edits Subnodes during the loop, then resets
        /// NeedsProgressiveContents since the directory is now empty.
        /// </summary>
        private void RemoveAllSubnodes()
        {
            foreach (var subnode in Subnodes.ToList())
            {
                RemoveSubnode(subnode);
                subnode.RemoveAllSubnodes();
            }

            NeedsProgressiveContents = false;
        }
    }
}
