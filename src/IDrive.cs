/*
 * Declares the COM-visible drive interface, identified by the Drive.InterfaceId constant. Through
 * it, outside callers list and change items by namespace path, read file data, pass drag-and-drop
 * and open paths, and report drop progress. Metadata and path lists cross the COM boundary as byte
 * arrays.
 */
using System.Runtime.InteropServices;

namespace Elbenix.AirMount {

    [ComVisible(true)]
	[Guid(Drive.InterfaceId)]
    public interface IDrive {
        void Ping();

        int ContentsOfDirectoryAtPath(string namespacePath,
            out byte[] fileMetadata);

        int AttributesOfItemAtPath(string namespacePath,
            out byte[] fileMetadata);

        string GetMountPath(string namespacePath);

        string GetThumbnail(string namespacePath);

        int CreateItem(string namespacePath, byte[] fileMetadata);

        int DeleteItem(string namespacePath);

        int RenameItem(string namespacePath, string newNamespacePath);

        int MoveItem(string fromNamespacePath, string toNamespacePath);

        void SetDragDropPaths(byte[] namespacePaths);

        void SetOpenPaths(byte[] namespacePaths);

        void DropStart(string deviceName, string dropID);

        void DropUpdate(string deviceName, string dropID, uint itemsCount, int progress);

        void DropEnd(string deviceName, string dropID, string error);

        /// <summary>
        /// [In] [Out] makes the marshaller copy the buffer back to the caller after the call, so
        /// the data read lands in the caller's array; bytesRead gives how much of it was filled.
        /// </summary>
        int ReadFile(
            string namespacePath,
            [In] [Out] byte[] buffer,
            out int bytesRead,
            long offset);
    }
}
