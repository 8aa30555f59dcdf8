/*
 * Declares the drive operations by resource path. Metadata is a Kit.FileMetadata and path lists
 * are List<string>, rather than the byte arrays IDrive takes. This interface has no counterpart to
 * IDrive's Ping or drop-progress members.
 */
using System.Collections.Generic;

namespace Elbenix.AirMount {

    public interface IDriveOperations {

        int ContentsOfDirectoryAtPath(string resourcePath,
            out byte[] fileMetadata);

        int AttributesOfItemAtPath(string resourcePath,
            out byte[] fileMetadata);

        string GetMountPath(string resourcePath);

        string GetThumbnail(string resourcePath);

        /// <summary>
        /// CreateItem takes parsed metadata here, whereas IDrive.CreateItem takes it as a byte
        /// array.
        /// </summary>
        int CreateItem(string resourcePath, Kit.FileMetadata metadata);

        int DeleteItem(string resourcePath);

        int RenameItem(string resourcePath, string newResourcePath);

        int MoveItem(string fromResourcePath, string toResourcePath);

        void SetDragDropPaths(List<string> resourcePaths);

        void SetOpenPaths(List<string> resourcePaths);

        int ReadFile(
            string resourcePath,
            byte[] buffer,
            out int bytesRead,
            long offset);
    }
}
