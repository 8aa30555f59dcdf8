/*
 * Declares what a VirtualFilesystem asks of its owner. This includes a node store addressed by
 * path (look up, add and remove), modification-date updates, and refreshes of items, directories
 * and icons. It also includes the metadata, thumbnail, content, create, update, exchange and
 * delete requests keyed by FuseLogicalFile that IFuseFilesystem also declares, plus mapping a
 * resource path to a namespace path. Every method takes the calling VirtualFilesystem first, and
 * content priority here is a bool rather than FilesystemApp.RequestContentPriority.
 */
using System.Collections.Generic;
using System;

namespace Elbenix.AirMount {
    public interface IVirtualFilesystem {
        /// <summary>
        /// Returns the FuseNode stored at path; what comes back for an unknown path is left to the
        /// implementer.
        /// </summary>
        FuseNode FilesystemNodeWithPath(VirtualFilesystem filesystem, string path);

        /// <summary>
        /// The bool result is the implementer's report on the add; what counts as a failure, such
        /// as a path already in use, is not fixed here.
        /// </summary>
        bool FilesystemAddNode(VirtualFilesystem filesystem, FuseNode node, string path);

        void FilesystemRemoveNodeWithPath(VirtualFilesystem filesystem, string path);

        /// <summary>
        /// The caller chooses through asynchronously whether the date change may complete after
        /// this call returns.
        /// </summary>
        void FilesystemIncrementModificationDate(
            VirtualFilesystem filesystem, DateTime modificationDate, string path,
            bool asynchronously);

        /// <summary>
        /// Refresh is requested separately for a single item and for a directory, each by path.
        /// </summary>
        void FilesystemRefreshItemWithPath(
            VirtualFilesystem filesystem, string path);

        void FilesystemRefreshDirectoryWithPath(
            VirtualFilesystem filesystem, string path);

        void FilesystemCancelAllOperationsOnRefreshQueue(
            VirtualFilesystem filesystem);

        void FilesystemRefreshIconWithPath(
            VirtualFilesystem filesystem, string path, string iconPath);

        void FilesystemRequestMetadataForLogicalDirectory(
            VirtualFilesystem filesystem, FuseLogicalFile logicalFile,
            bool mandatory,
            Dictionary<string, object> userInfo);

        void FilesystemRequestThumbnailForLogicalFiles(
            VirtualFilesystem filesystem,
            List<FuseLogicalFile> logicalFiles);

        void FilesystemRequestThumbnailForLogicalFile(
            VirtualFilesystem filesystem,
            FuseLogicalFile logicalFile);

        void FilesystemRequestContentForLogicalFile(
            VirtualFilesystem filesystem, FuseLogicalFile logicalFile,
            long offset, long length, TimeSpan timeout, bool highPriority);

        string FilesystemFilePathForLogicalFile(
            VirtualFilesystem filesystem, FuseLogicalFile logicalFile);

        /// <summary>
        /// Maps a resource path, the kind IDriveOperations methods take, to a namespace path, the
        /// kind IDrive methods take.
        /// </summary>
        string FilesystemNamespacePathForResourcePath(
            VirtualFilesystem filesystem, string resourcePath);

        /// <summary>
        /// Read permission on a logical file is switched through this pair of callbacks.
        /// </summary>
        void FilesystemWillAllowReadOnLogicalFile(VirtualFilesystem filesystem,
            FuseLogicalFile logicalFile);

        void FilesystemWillNotAllowReadOnLogicalFile(
            VirtualFilesystem filesystem,
            FuseLogicalFile logicalFile);

        /// <summary>
        /// Two overloads create a logical file: one with data placed at offset within a timeout,
        /// and one without data.
        /// </summary>
        void FilesystemRequestToCreateLogicalFile(
            VirtualFilesystem filesystem, FuseLogicalFile logicalFile,
            byte[] data, long offset, TimeSpan timeout);

        void FilesystemRequestToCreateLogicalFile(
            VirtualFilesystem filesystem, FuseLogicalFile logicalFile);

        void FilesystemRequestToCreateLogicalDirectory(
            VirtualFilesystem filesystem, FuseLogicalFile logicalFile);

        void FilesystemRequestToUpdateLogicalFile(
            VirtualFilesystem filesystem, FuseLogicalFile logicalFile,
            FuseLogicalFile toLogicalFile, bool contentsModified);

        /// <summary>
        /// Unlike its IFuseFilesystem counterpart, this exchange request also receives the calling
        /// filesystem.
        /// </summary>
        void FilesystemRequestToExchangeDataBetweenLogicalFiles(
            VirtualFilesystem filesystem, FuseLogicalFile logicalFile1,
            FuseLogicalFile logicalFile2);

        void FilesystemRequestToDeleteLogicalFile(
            VirtualFilesystem filesystem, FuseLogicalFile logicalFile);

        void FilesystemRequestToDeleteLogicalDirectory(
            VirtualFilesystem filesystem, FuseLogicalFile logicalFile);
    }
}
