/*
 * Abstract base for a mounted virtual volume: it implements DokanNet's IDokanOperations and leaves
 * the core file operations abstract for each subclass. A second set of abstract methods works on
 * resource paths without DokanFileInfo and mostly returns int results. Callbacks that report
 * metadata, thumbnails, content data and logical-file changes are virtual with empty bodies, so a
 * subclass overrides only those it handles. Dokan operations with no volume-specific logic get
 * defaults. Mount and unmount succeed, and free space is reported as zero. Locking, security and
 * stream queries answer NotImplemented.
 */
using System;
using System.Collections.Generic;
using System.Security.AccessControl;
using System.IO;
using DokanNet;
using Elbenix.Kit;

namespace Elbenix.AirMount {

    /// <summary>
    /// Dokan & FUSE operations
    /// </summary>
    public abstract class VirtualFilesystem : IDokanOperations {

        #region Launch

        /// <summary>
        /// Universally unique identifier for a volume, e.g. an iOS device or any other kind of external device.
        /// </summary>
        /// <value>UUID</value>
        public string UUID { get; } 

        /// <summary>
        /// Name of the client
        /// </summary>
        public string Name { get; }

        #endregion

        /// <summary>
        /// Initializes a new instance of the <see cref="Elbenix.AirMount.VirtualFilesystem"/> class
        /// </summary>
        /// <param name="uuid">Uuid.</param>
        /// <param name="name">Name.</param>
        public VirtualFilesystem(string uuid, string name){
            // Both properties are get-only, so they are set here and nowhere else.
            UUID = uuid;
            Name = name;
        }

        #region FileSystem Operations
		
        // METHODS THAT MAPS DOKAN (WINDOWS)
        public abstract NtStatus CreateFile(string fileName, DokanNet.FileAccess access, FileShare share, FileMode mode, FileOptions options, FileAttributes attributes, DokanFileInfo info);
        /// <summary>
        /// Dokan callback taking a file name and DokanFileInfo. It is separate from the
        /// parameterless virtual Cleanup further down, which does nothing by default.
        /// </summary>
        public abstract void Cleanup(string fileName, DokanFileInfo info);
        public abstract void CloseFile(string fileName, DokanFileInfo info);
        /// <summary>
        /// Overload used for Dokan reads. The extended ReadFile below takes a resource path with no
        /// DokanFileInfo and returns an int instead of an NtStatus.
        /// </summary>
        public abstract NtStatus ReadFile(string fileName, byte[] buffer, out int bytesRead, long offset, DokanFileInfo info);
        public abstract NtStatus WriteFile(string fileName, byte[] buffer, out int bytesWritten, long offset, DokanFileInfo info);
        public abstract NtStatus FlushFileBuffers(string fileName, DokanFileInfo info);
        public abstract NtStatus GetFileInformation(string fileName, out FileInformation fileInfo, DokanFileInfo info);
        /// <summary>
        /// Listing hook that a subclass must fill with the entries matching searchPattern. The
        /// default FindFiles only returns an empty list with NotImplemented.
        /// </summary>
        public abstract NtStatus FindFilesWithPattern(string fileName, string searchPattern, out IList<FileInformation> files, DokanFileInfo info);
        public abstract NtStatus SetFileAttributes(string fileName, FileAttributes attributes, DokanFileInfo info);
        public abstract NtStatus SetFileTime(string fileName, DateTime? creationTime, DateTime? lastAccessTime, DateTime? lastWriteTime, DokanFileInfo info);
        public abstract NtStatus DeleteFile(string fileName, DokanFileInfo info);
        public abstract NtStatus DeleteDirectory(string fileName, DokanFileInfo info);
        public abstract NtStatus MoveFile(string oldName, string newName, bool replace, DokanFileInfo info);
        public abstract NtStatus SetEndOfFile(string fileName, long length, DokanFileInfo info);
        public abstract NtStatus SetAllocationSize(string fileName, long length, DokanFileInfo info);

        // EXTENDED METHODS
        public abstract int ContentsOfDirectoryAtPath(string resourcePath, out byte[] fileMetadata);
        /// <summary>
        /// Like ContentsOfDirectoryAtPath, this returns an int and hands its result back as raw
        /// bytes in fileMetadata.
        /// </summary>
        public abstract int AttributesOfItemAtPath(string resourcePath, out byte[] fileMetadata); 
        public abstract string GetThumbnail(string resourcePath);
        public abstract int CreateItem(string resourcePath, FileMetadata fileMetadata);
        public abstract int DeleteItem(string resourcePath);
		public abstract int RenameItem(string resourcePath, string newResourcePath);
		public abstract int MoveItem(string fromResourcePath, string toResourcePath);
        public abstract void SetDragDropPaths(List<string> resourcePaths);
        public abstract void SetOpenPaths(List<string> resourcePaths);
        public abstract int ReadFile(string resourcePath, byte[] buffer, out int bytesRead, long offset);
        /// <summary>
        /// Parameterless cleanup hook with an empty body. Calling it on a subclass that does not
        /// override it has no effect.
        /// </summary>
        public virtual void Cleanup(){  }

        #endregion
        
        #region Comms <--> FileSystem

        /// <summary>
        /// Each callback in this region has an empty body here, so a subclass that does not
        /// override one ignores that event.
        /// </summary>
        public virtual void ReceiveMetadata(FileMetadata metadata, Uri fileURL) {}

        public virtual void ReceiveAllMetadataForLogicalDirectory(FuseLogicalFile logicalFile) {}

        public virtual void ReceiveThumbnailWithURL(Uri thumbnailURL, FuseLogicalFile logicalFile) {}

        public virtual void FailedToReceiveThumbnailForLogicalFile(FuseLogicalFile logicalFile, bool shallRetry) {}

        public virtual void ReceiveContentData(byte[] data, FuseLogicalFile logicalFile, long offset) {}

        public virtual void FailToReceiveContentDataForLogicalFile(FuseLogicalFile logicalFile, long offset) {}

        /// <summary>
        /// The only callback in this region with a result. It returns false unless a subclass
        /// overrides it.
        /// </summary>
        public virtual bool CreateOrUpdateLogicalFileWithMetadata(FileMetadata metadata, Uri fileURL) {
            return false;
        }

        public virtual void CreateLogicalFileWithMetadata(FileMetadata metadata, Uri fileURL) {}

        public virtual void CreateLogicalFileWithNode(FuseNode node, string resourcePath) {}

        public virtual void DeleteLogicalFile(FuseLogicalFile logicalFile, FileMetadata metadata, bool shallNotify) {}

        public virtual void UpdateLogicalFile(FuseLogicalFile logicalFile, FileMetadata metadata) {}

        public virtual void DidCreateLogicalFileWithMetadata(FuseLogicalFile logicalFile, FileMetadata metadata) {}

        public virtual void DidCreateLogicalFileWithDataAtOffset(FuseLogicalFile logicalFile, long offset) {}

        public virtual void DidFailToCreateLogicalFileWithDataAtOffset(FuseLogicalFile logicalFile, long offset, string error) {}

        /// <summary>
        /// Overload without the error string. Overriding one overload does not cover calls made to
        /// the other.
        /// </summary>
        public virtual void DidFailToCreateLogicalFileWithDataAtOffset(FuseLogicalFile logicalFile, long offset) {}

        public virtual void DidFailToCreateLogicalFile(FuseLogicalFile logicalFile) {}

        public virtual void DidDeleteLogicalFileWithMetadata(FuseLogicalFile logicalFile, FileMetadata metadata) {

        }

        public virtual void DidFailToDeleteLogicalFileWithMetadata(FuseLogicalFile logicalFile, FileMetadata metadata) {}

        public virtual void DidCreateLogicalDirectoryWithMetadata(FuseLogicalFile logicalFile, FileMetadata metadata) {}

        public virtual void DidUpdateLogicalFileWithMetadata(FuseLogicalFile logicalFile, FileMetadata metadata) {}

        public virtual void DidFailToUpdateLogicalFileWithMetadata(FuseLogicalFile logicalFile, FileMetadata metadata) {}

        /// <summary>
        /// This default body never calls completionHandler, so a caller gets no completion unless a
        /// subclass overrides the method.
        /// </summary>
        public virtual void ExchangeDataAtFileURL(Uri fileURL, FuseLogicalFile withLogicalFile,
            Action<bool, Uri> completionHandler) {}

        #endregion

        #region Default

		/// <summary>
		/// Mounted and Unmounted answer Success for every mount and unmount and do nothing else.
		/// </summary>
		public virtual NtStatus Mounted(DokanFileInfo info) { return NtStatus.Success; }

        public virtual NtStatus Unmounted(DokanFileInfo info) { return NtStatus.Success; }

        /// <summary>
        /// Sets files to an empty list rather than null before returning NotImplemented, so the out
        /// value is still a usable list.
        /// </summary>
        public virtual NtStatus FindFiles(string fileName, out IList<FileInformation> files, DokanFileInfo info) {
            files = new List<FileInformation>();
            return NtStatus.NotImplemented;
        }

        /// <summary>
        /// All three sizes are reported as zero, with Success.
        /// </summary>
        public virtual NtStatus GetDiskFreeSpace(out long freeBytesAvailable, out long totalNumberOfBytes,
            out long totalNumberOfFreeBytes, DokanFileInfo info) {
            freeBytesAvailable = 0L;
            totalNumberOfBytes = 0L;
            totalNumberOfFreeBytes = 0L;
            return NtStatus.Success;
        }

        public virtual NtStatus GetVolumeInformation(out string volumeLabel, out FileSystemFeatures features,
            out string fileSystemName, DokanFileInfo info) {

			// Same label and file-system name for every subclass unless overridden. The features
			// declare case-preserved names, case-sensitive search and Unicode names.
			volumeLabel = "Virtual Volume";
			fileSystemName = "Virtual FS";
            features = FileSystemFeatures.CasePreservedNames | FileSystemFeatures.CaseSensitiveSearch | FileSystemFeatures.UnicodeOnDisk;

            return NtStatus.Success;
        }

        /// <summary>
        /// Byte-range locking is not supported: LockFile and UnlockFile both answer NotImplemented
        /// for any offset and length.
        /// </summary>
        public virtual NtStatus LockFile(string fileName, long offset, long length, DokanFileInfo info) {
            return NtStatus.NotImplemented;
        }

		public virtual NtStatus UnlockFile(string fileName, long offset, long length, DokanFileInfo info) {
			return NtStatus.NotImplemented;
        }

        public virtual NtStatus GetFileSecurity(string fileName, out FileSystemSecurity security, AccessControlSections sections, DokanFileInfo info) {
            // No security descriptor is returned; the null goes out alongside NotImplemented.
            security = null;
            return NtStatus.NotImplemented;
        }

        public virtual NtStatus SetFileSecurity(string fileName, FileSystemSecurity security, AccessControlSections sections, DokanFileInfo info) {
            return NtStatus.NotImplemented;
        }

		public virtual NtStatus FindStreams(string fileName, out IList<FileInformation> streams, DokanFileInfo info) {
            // streams is null here, not an empty list as in FindFiles, together with
            // NotImplemented.
            streams = null;
            return NtStatus.NotImplemented;
        }

        #endregion
    }
}
