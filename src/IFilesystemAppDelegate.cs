/*
 * Declares the callbacks a FilesystemApp makes to its owner, with each item addressed by a logical
 * Url. They cover mount and unmount results, requests for metadata, thumbnails and content,
 * create, delete and update requests, the volume icon path, and changes to read permission. The
 * metadata request passes a userInfo dictionary whose keys this interface does not define.
 */
using System.Collections.Generic;
using Elbenix.Kit;

namespace Elbenix.AirMount {

	public interface IFilesystemAppDelegate {
		void FilesystemAppDidMount(
			FilesystemApp filesystemApp, string error);

		void FilesystemAppDidUnmount(
			FilesystemApp filesystemApp, string error);

		void FilesystemAppRequestsMetadata(
			FilesystemApp filesystemApp, Url logicalUrl,
			Dictionary<string, object> userInfo);

		void FilesystemAppRequestsThumbnail(
			FilesystemApp filesystemApp, Url logicalUrl);

		void FilesystemAppRequestsContent(
			FilesystemApp filesystemApp, Url logicalUrl);

		/// <summary>
		/// FilesystemAppRequestToCreateFile is overloaded: one form takes the file's data as a byte
		/// array and one takes no data.
		/// </summary>
		void FilesystemAppRequestToCreateFile(
			FilesystemApp filesystemApp, Url logicalUrl);

		void FilesystemAppRequestToCreateFile(
			FilesystemApp filesystemApp,
			byte[] data, Url logicalUrl);

		void FilesystemAppRequestToCreateDirectory(
			FilesystemApp filesystemApp, Url logicalUrl);

		void FilesystemAppRequestToDeleteFile(
			FilesystemApp filesystemApp, Url logicalUrl);

		void FilesystemAppRequestToDeleteDirectory(
			FilesystemApp filesystemApp, Url logicalUrl);

		void FilesystemAppRequestToUpdateFile(
			FilesystemApp filesystemApp,
			FileMetadata metadata, Url logicalUrl);

		string VolumeIconPathForFilesystemApp(
			FilesystemApp filesystemApp);

		void FilesystemAppWillAllowRead(
			FilesystemApp filesystemApp,
			Url logicalUrl);

		void FilesystemAppWillDisallowRead(
			FilesystemApp filesystemApp,
			Url logicalUrl);
	}
}
