/*
 * Declares the callbacks a FuseFilesystem makes to its owner, mostly keyed by FuseLogicalFile.
 * They cover mount and unmount results, requests for directory metadata, thumbnails and content,
 * and requests to create, delete, update or exchange data. They also cover local file paths, the
 * volume icon, delete-confirmation waits and changes to read permission. Errors arrive as strings.
 * Only the two path methods return a value, which the filesystem gets back directly; every other
 * method returns nothing.
 */
using System.Collections.Generic;
using System;

namespace Elbenix.AirMount {
    public interface IFuseFilesystem {
        void FuseFilesystemDidMount(FuseFilesystem filesystem, string error);

        void FuseFilesystemDidUnmount(
            FuseFilesystem filesystem, string error);

        void FuseFilesystemRequestMetadataForLogicalDirectory(
            FuseFilesystem filesystem, FuseLogicalFile logicalFile,
            bool mandatory,
            Dictionary<string, object> userInfo);

        /// <summary>
        /// Thumbnails can be requested for a list of logical files or for a single one, through two
        /// distinct methods.
        /// </summary>
        void FuseFilesystemRequestThumbnailForLogicalFiles(
            FuseFilesystem filesystem,
            List<FuseLogicalFile> logicalFiles);

        void FuseFilesystemRequestThumbnailForLogicalFile(
            FuseFilesystem filesystem,
            FuseLogicalFile logicalFile);

        /// <summary>
        /// A content request carries a byte range (offset and length), a timeout and a
        /// FilesystemApp.RequestContentPriority, whereas IVirtualFilesystem expresses priority as a
        /// plain bool.
        /// </summary>
        void FuseFilesystemRequestContentForLogicalFile(
            FuseFilesystem filesystem, FuseLogicalFile logicalFile,
            long offset, long length, TimeSpan timeout,
            FilesystemApp.RequestContentPriority priority);

        /// <summary>
        /// Two overloads create a logical file: this one carries data to place at atOffset within a
        /// timeout, and the next carries no data.
        /// </summary>
        void FuseFilesystemRequestToCreateLogicalFile(
            FuseFilesystem filesystem, FuseLogicalFile logicalFile,
            byte[] withData, long atOffset, TimeSpan timeout);

        void FuseFilesystemRequestToCreateLogicalFile(
            FuseFilesystem filesystem, FuseLogicalFile logicalFile);

        void FuseFilesystemRequestToDeleteLogicalFile(
            FuseFilesystem filesystem, FuseLogicalFile logicalFile);

        void FuseFilesystemRequestToCreateLogicalDirectory(
            FuseFilesystem filesystem, FuseLogicalFile logicalFile);

        void FuseFilesystemRequestToDeleteLogicalDirectory(
            FuseFilesystem filesystem, FuseLogicalFile logicalFile);

        /// <summary>
        /// The old and new logical files arrive together, with contentsModified as a separate flag.
        /// </summary>
        void FuseFilesystemRequestToUpdateLogicalFile(
            FuseFilesystem filesystem, FuseLogicalFile logical,
            FuseLogicalFile toLogicalFile, bool contentsModified);

        /// <summary>
        /// This is the only method here that takes no FuseFilesystem argument; only the two logical
        /// files are passed.
        /// </summary>
        void FuseFilesystemRequestToExchangeDataBetweenLogicalFile(
            FuseLogicalFile logicalFile1, FuseLogicalFile logicalFile2);

        string FuseFilesystemFilePathForLogicalFile(
            FuseFilesystem filesystem, FuseLogicalFile logicalFile);

        string FuseFilesystemVolumeIconPath(FuseFilesystem filesystem);

        /// <summary>
        /// Begin and End bracket a wait for delete confirmation on one logical file, and End
        /// carries a cancel flag.
        /// </summary>
        void FuseFilesystemBeginToWaitForDeleteConfirmationForLogicalFile(
            FuseFilesystem filesystem, FuseLogicalFile logicalFile);

        void FuseFilesystemEndToWaitForDeleteConfirmationForLogicalFile(
            FuseFilesystem filesystem, FuseLogicalFile logicalFile,
            bool cancel);

        void FuseFilesystemWillAllowReadOnLogicalFile(
            FuseFilesystem filesystem, FuseLogicalFile logicalFile);

        void FuseFilesystemWillNotAllowReadOnLogicalFile(
            FuseFilesystem filesystem, FuseLogicalFile logicalFile);
    }
}
