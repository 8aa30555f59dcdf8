using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using DokanNet;
using Elbenix.AirMount.Core;
using Elbenix.Kit;
using Newtonsoft.Json;
using NLog;

namespace Elbenix.AirMount
{
	/// <summary>
	/// The device's photo library as a filesystem. The node tree holds what the device has
	/// reported, file content is cached per file by a FileAdapter, and everything else is asked of
	/// the device through the IVirtualFilesystem back-channel. A listing, create, delete or rename
	/// sends its request and waits for the Did... / DidFail... callback that answers it; a read
	/// waits in its FileAdapter until ReceiveContentData saves the bytes asked for.
	/// </summary>
	public class PhotoFilesystem : VirtualFilesystem, IFileAdapter
	{
		static Logger logger = LogManager.GetLogger("FuseFilesystem.PhotoFS");

		const string ROOT = @"\";
		const string COMPACT_METADATA_LIST_KEY = "compactMetadataList";
		static readonly TimeSpan LISTING_TIMEOUT = TimeSpan.FromSeconds(15);
		static readonly TimeSpan REPLY_TIMEOUT = TimeSpan.FromSeconds(30);
		static readonly TimeSpan READ_TIMEOUT = TimeSpan.FromSeconds(15);
		static readonly TimeSpan WRITE_TIMEOUT = TimeSpan.FromSeconds(30);

		enum Reply
		{
			Listing,
			Create,
			Delete,
			Update
		}

		/// <summary>
		/// A request waiting for the device's answer; callers asking the same thing share it.
		/// </summary>
		class PendingReply
		{
			public readonly DispatchGroup Group = new DispatchGroup();
			public bool Success;
		}

		/// <summary>
		/// State of one open file, kept in DokanFileInfo.Context.
		/// </summary>
		class FileHandle
		{
			public FuseLogicalFile File;
			public string CachePath;
			public FileAdapter Adapter;
			public bool ReadAllowed;
			public bool Modified;
		}

		readonly string volumePath;
		readonly IVirtualFilesystem fsDelegate;
		readonly IconManager iconManager;
		readonly UserActions userActions = new UserActions();

		readonly object replyLock = new object();
		readonly Dictionary<string, PendingReply> pendingReplies = new Dictionary<string, PendingReply>(StringComparer.OrdinalIgnoreCase);
		/// <summary>
		/// Directories whose listing has come from the device since the mount.
		/// </summary>
		readonly HashSet<string> listedDirectories = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

		public PhotoFilesystem(string uuid, string name, string volumePath, IVirtualFilesystem fsDelegate, IconManager iconManager) : base(uuid, name)
		{
			this.volumePath = volumePath;
			this.fsDelegate = fsDelegate;
			this.iconManager = iconManager;
		}

		public override string ToString()
		{
			return string.Format("PhotoFS {0} ({1})", Name, volumePath);
		}

		/// <summary>
		/// Releases every caller still waiting for the device and forgets which directories were
		/// listed.
		/// </summary>
		public override void Cleanup()
		{
			List<PendingReply> pending;
			lock (replyLock)
			{
				pending = pendingReplies.Values.ToList();
				pendingReplies.Clear();
				listedDirectories.Clear();
			}

			foreach (var reply in pending)
			{
				reply.Group.LeaveAll();
			}
		}

		#region Dokan operations

		public override NtStatus CreateFile(string fileName, DokanNet.FileAccess access, FileShare share, FileMode mode, FileOptions options, FileAttributes attributes, DokanFileInfo info)
		{
			var node = NodeAtPath(fileName, true);
			if (node == null)
			{
				if (mode == FileMode.Open || mode == FileMode.Truncate)
					return NodeAtPath(ParentPath(fileName), false) == null ? DokanResult.PathNotFound : DokanResult.FileNotFound;

				return CreateNode(fileName, info.IsDirectory);
			}

			if (mode == FileMode.CreateNew)
				return DokanResult.FileExists;

			if (node.IsDirectory)
			{
				info.IsDirectory = true;
				return DokanResult.Success;
			}

			if (info.IsDirectory)
				return DokanResult.NotADirectory;

			bool truncate = mode == FileMode.Create || mode == FileMode.Truncate;
			bool write = (access & (DokanNet.FileAccess.WriteData | DokanNet.FileAccess.AppendData | DokanNet.FileAccess.GenericWrite)) != 0;
			if ((write || truncate) && !node.AllowToEdit())
				return DokanResult.AccessDenied;

			if (truncate)
			{
				var status = Resize(node, 0, info);
				if (status != DokanResult.Success)
					return status;
			}

			// As the driver expects, opening an existing file with a create mode answers
			// AlreadyExists, which it reports to the caller as a successful open.
			return mode == FileMode.OpenOrCreate || mode == FileMode.Create ? DokanResult.AlreadyExists : DokanResult.Success;
		}

		/// <summary>
		/// Uploads what the handle wrote; with DeleteOnClose set the item is deleted on the device
		/// instead.
		/// </summary>
		public override void Cleanup(string fileName, DokanFileInfo info)
		{
			var handle = TakeHandle(info);
			if (handle != null)
				CloseHandle(handle, !info.DeleteOnClose);

			if (info.DeleteOnClose)
				DeleteNode(fileName);
		}

		public override void CloseFile(string fileName, DokanFileInfo info)
		{
			var handle = TakeHandle(info);
			if (handle != null)
				CloseHandle(handle, true);
		}

		public override NtStatus ReadFile(string fileName, byte[] buffer, out int bytesRead, long offset, DokanFileInfo info)
		{
			bytesRead = 0;
			var node = NodeAtPath(fileName, false);
			if (node == null)
				return DokanResult.FileNotFound;
			if (node.IsDirectory)
				return DokanResult.AccessDenied;

			return ReadNode(node, HandleFor(info, node), buffer, out bytesRead, offset) ? DokanResult.Success : DokanResult.Error;
		}

		/// <summary>
		/// Writes go to the cached copy; its FileAdapter uploads them in large chunks and the rest
		/// when the handle is closed.
		/// </summary>
		public override NtStatus WriteFile(string fileName, byte[] buffer, out int bytesWritten, long offset, DokanFileInfo info)
		{
			bytesWritten = 0;
			var node = NodeAtPath(fileName, false);
			if (node == null)
				return DokanResult.FileNotFound;
			if (node.IsDirectory)
				return DokanResult.AccessDenied;

			// The size is set first, as uploads made during the write send it along.
			var handle = HandleFor(info, node);
			node.Filesize = Math.Max(node.Filesize, offset + buffer.Length);
			node.LastWriteTime = DateTime.Now;
			handle.Modified = true;
			if (handle.Adapter == null || !handle.Adapter.SaveAndUploadData(buffer, offset, WRITE_TIMEOUT))
			{
				logger.Error("{0} - FAILED to write ({1}) at offset ({2}) length ({3})", this, fileName, offset, buffer.Length);
				return DokanResult.Error;
			}

			bytesWritten = buffer.Length;
			return DokanResult.Success;
		}

		/// <summary>
		/// Every write is already saved to the cached copy, so there is nothing to flush.
		/// </summary>
		public override NtStatus FlushFileBuffers(string fileName, DokanFileInfo info)
		{
			return DokanResult.Success;
		}

		public override NtStatus GetFileInformation(string fileName, out FileInformation fileInfo, DokanFileInfo info)
		{
			var node = NodeAtPath(fileName, true);
			if (node == null)
			{
				fileInfo = new FileInformation();
				return DokanResult.FileNotFound;
			}

			fileInfo = InformationForNode(node);
			return DokanResult.Success;
		}

		public override NtStatus FindFilesWithPattern(string fileName, string searchPattern, out IList<FileInformation> files, DokanFileInfo info)
		{
			files = new List<FileInformation>();
			var directory = NodeAtPath(fileName, true);
			if (directory == null || !directory.IsDirectory)
				return DokanResult.PathNotFound;

			EnsureListed(directory);

			var pattern = new Regex("^" + Regex.Escape(string.IsNullOrEmpty(searchPattern) ? "*" : searchPattern).Replace(@"\*", ".*").Replace(@"\?", ".") + "$", RegexOptions.IgnoreCase);
			files = directory.SubnodesList().Where(node => pattern.IsMatch(node.Name)).Select(InformationForNode).ToList();
			return DokanResult.Success;
		}

		/// <summary>
		/// The device keeps no attributes set from this side; the call succeeds so copies do not
		/// fail on it.
		/// </summary>
		public override NtStatus SetFileAttributes(string fileName, FileAttributes attributes, DokanFileInfo info)
		{
			return DokanResult.Success;
		}

		/// <summary>
		/// The device keeps its own times; the call succeeds so copies do not fail on it.
		/// </summary>
		public override NtStatus SetFileTime(string fileName, DateTime? creationTime, DateTime? lastAccessTime, DateTime? lastWriteTime, DokanFileInfo info)
		{
			return DokanResult.Success;
		}

		/// <summary>
		/// Only checks; the delete itself is made in Cleanup.
		/// </summary>
		public override NtStatus DeleteFile(string fileName, DokanFileInfo info)
		{
			var node = NodeAtPath(fileName, false);
			if (node == null)
				return DokanResult.FileNotFound;

			return node.IsDirectory || !node.AllowToDelete() ? DokanResult.AccessDenied : DokanResult.Success;
		}

		/// <summary>
		/// Only checks; the delete itself is made in Cleanup.
		/// </summary>
		public override NtStatus DeleteDirectory(string fileName, DokanFileInfo info)
		{
			var node = NodeAtPath(fileName, false);
			if (node == null)
				return DokanResult.PathNotFound;
			if (!node.IsDirectory || node.Parent == null || !node.AllowToDelete())
				return DokanResult.AccessDenied;

			EnsureListed(node);
			return node.SubnodesList().Count > 0 ? DokanResult.DirectoryNotEmpty : DokanResult.Success;
		}

		public override NtStatus MoveFile(string oldName, string newName, bool replace, DokanFileInfo info)
		{
			return Rename(oldName, newName, replace);
		}

		public override NtStatus SetEndOfFile(string fileName, long length, DokanFileInfo info)
		{
			var node = NodeAtPath(fileName, false);
			if (node == null || node.IsDirectory)
				return DokanResult.FileNotFound;

			return Resize(node, length, info);
		}

		/// <summary>
		/// Space is not reserved ahead; the file grows as it is written.
		/// </summary>
		public override NtStatus SetAllocationSize(string fileName, long length, DokanFileInfo info)
		{
			return DokanResult.Success;
		}

		#endregion

		#region Drive operations

		public override int ContentsOfDirectoryAtPath(string resourcePath, out byte[] fileMetadata)
		{
			fileMetadata = null;
			var directory = NodeAtPath(resourcePath, true);
			if (directory == null || !directory.IsDirectory)
				return -(int)Errno.NO_SUCH_FILE_OR_DIRECTORY;

			EnsureListed(directory);

			var contents = directory.SubnodesList().Select(node => node.FileMetadata.JsonString).ToArray();
			fileMetadata = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(contents));
			return 0;
		}

		public override int AttributesOfItemAtPath(string resourcePath, out byte[] fileMetadata)
		{
			var node = NodeAtPath(resourcePath, true);
			fileMetadata = node?.FileMetadata.JsonData;
			return node == null ? -(int)Errno.NO_SUCH_FILE_OR_DIRECTORY : 0;
		}

		/// <summary>
		/// Returns the icon path once the thumbnail has come; the first call asks the device for
		/// it, and IconReady reports it when it arrives.
		/// </summary>
		public override string GetThumbnail(string resourcePath)
		{
			var node = NodeAtPath(resourcePath, false);
			if (node == null || !node.IsImageOrVideo())
				return null;

			var iconPath = iconManager.IconForIdentifier(node.IconIdentifier);
			if (iconPath == null && !node.IsFetchingThumbnail && !node.GiveupFetchingThumbnail)
			{
				node.IsFetchingThumbnail = true;
				fsDelegate.FilesystemRequestThumbnailForLogicalFile(this, node.LogicalFile());
			}
			return iconPath;
		}

		public override int CreateItem(string resourcePath, FileMetadata fileMetadata)
		{
			bool directory = resourcePath.EndsWith(@"\") || resourcePath.EndsWith("/") || (fileMetadata?.WindowsResourcePath?.EndsWith(@"\") ?? false);
			var status = CreateNode(resourcePath, directory);

			var node = status == DokanResult.Success ? NodeAtPath(resourcePath, false) : null;
			Drive.Instance.NotifyItemCreated(NamespacePath(resourcePath), node?.FileMetadata.JsonData, FailureText(status));
			return ErrnoForStatus(status);
		}

		public override int DeleteItem(string resourcePath)
		{
			var node = NodeAtPath(resourcePath, true);
			var status = node == null ? DokanResult.FileNotFound : node.AllowToDelete() ? DeleteNode(resourcePath) : DokanResult.AccessDenied;

			Drive.Instance.NotifyItemDeleted(NamespacePath(resourcePath), FailureText(status));
			return ErrnoForStatus(status);
		}

		public override int RenameItem(string resourcePath, string newResourcePath)
		{
			var status = Rename(resourcePath, newResourcePath, false);

			Drive.Instance.NotifyItemRenamed(NamespacePath(resourcePath), NamespacePath(newResourcePath), FailureText(status));
			return ErrnoForStatus(status);
		}

		public override int MoveItem(string fromResourcePath, string toResourcePath)
		{
			// A move onto a folder puts the item inside it.
			var node = NodeAtPath(fromResourcePath, true);
			var destination = NodeAtPath(toResourcePath, true);
			if (node != null && destination != null && destination.IsDirectory && !ReferenceEquals(node, destination))
				toResourcePath = Key(toResourcePath).TrimEnd('\\') + @"\" + node.Name;

			var status = Rename(fromResourcePath, toResourcePath, false);

			Drive.Instance.NotifyItemMoved(NamespacePath(fromResourcePath), NamespacePath(toResourcePath), FailureText(status));
			return ErrnoForStatus(status);
		}

		/// <summary>
		/// Items dragged out or opened by the user: their folders get the next reads at high
		/// priority, one read session per item.
		/// </summary>
		public override void SetDragDropPaths(List<string> resourcePaths)
		{
			foreach (var path in resourcePaths)
			{
				userActions.AddDirectoryPath(ParentPath(path));
			}
		}

		public override void SetOpenPaths(List<string> resourcePaths)
		{
			foreach (var path in resourcePaths)
			{
				userActions.AddDirectoryPath(ParentPath(path));
			}
		}

		public override int ReadFile(string resourcePath, byte[] buffer, out int bytesRead, long offset)
		{
			bytesRead = 0;
			var node = NodeAtPath(resourcePath, true);
			if (node == null || node.IsDirectory)
				return -(int)Errno.NO_SUCH_FILE_OR_DIRECTORY;

			var handle = OpenHandle(node);
			try
			{
				return ReadNode(node, handle, buffer, out bytesRead, offset) ? 0 : -(int)Errno.ACCESS_DENIED;
			}
			finally
			{
				CloseHandle(handle, false);
			}
		}

		#endregion

		#region Answers from the device

		/// <summary>
		/// One item of a listing. A file whose size or date changed on the device loses its cached
		/// content (fileURL, when the cache exists) and its icon.
		/// </summary>
		public override void ReceiveMetadata(FileMetadata metadata, Uri fileURL)
		{
			bool changed;
			var node = ApplyMetadata(metadata, out changed);
			if (changed)
				DropCache(node, fileURL?.LocalPath);
		}

		public override void ReceiveAllMetadataForLogicalDirectory(FuseLogicalFile logicalFile)
		{
			lock (replyLock)
			{
				listedDirectories.Add(Key(logicalFile.ResourcePath));
			}
			CompleteReply(Reply.Listing, logicalFile.ResourcePath, true);
			fsDelegate.FilesystemRefreshDirectoryWithPath(this, Key(logicalFile.ResourcePath));
		}

		/// <summary>
		/// Makes the icon from the downloaded thumbnail, which is then deleted. The icon manager
		/// used is this filesystem's, as nodes loaded from the cache have none.
		/// </summary>
		public override void ReceiveThumbnailWithURL(Uri thumbnailURL, FuseLogicalFile logicalFile)
		{
			if (thumbnailURL == null)
				return;

			var node = NodeAtPath(logicalFile.ResourcePath, false);
			var iconPath = node == null ? null : iconManager.CreateIconFromFilePath(thumbnailURL.LocalPath, node.IconIdentifier);
			try
			{
				File.Delete(thumbnailURL.LocalPath);
			}
			catch (Exception e)
			{
				logger.Warn("{0} - FAILED to delete thumbnail ({1}) due to {2}", this, thumbnailURL.LocalPath, e.Message);
			}

			if (node == null)
				return;

			node.IsFetchingThumbnail = false;
			if (string.IsNullOrEmpty(iconPath))
			{
				node.GiveupFetchingThumbnail = true;
				return;
			}

			node.ThumbnailURL = thumbnailURL;
			fsDelegate.FilesystemRefreshIconWithPath(this, node.AbsolutePath(), iconPath);
		}

		public override void FailedToReceiveThumbnailForLogicalFile(FuseLogicalFile logicalFile, bool shallRetry)
		{
			var node = NodeAtPath(logicalFile.ResourcePath, false);
			if (node == null)
				return;

			node.IsFetchingThumbnail = false;
			node.GiveupFetchingThumbnail = !shallRetry;
		}

		/// <summary>
		/// Saving the bytes wakes the reads waiting for them. Null data is a failed fetch: the read
		/// waiting for it fails when its wait runs out.
		/// </summary>
		public override void ReceiveContentData(byte[] data, FuseLogicalFile logicalFile, long offset)
		{
			if (data == null)
			{
				logger.Warn("{0} - FAILED to receive content of ({1}) at offset ({2})", this, logicalFile.ResourcePath, offset);
				return;
			}

			WithAdapter(logicalFile, adapter => adapter.SaveData(data, offset, data.Length));
		}

		public override void DidCreateLogicalFileWithDataAtOffset(FuseLogicalFile logicalFile, long offset)
		{
			WithAdapter(logicalFile, adapter => adapter.DidUploadAtOffset(offset, true));
		}

		public override void DidFailToCreateLogicalFileWithDataAtOffset(FuseLogicalFile logicalFile, long offset, string error)
		{
			logger.Warn("{0} - FAILED to upload ({1}) at offset ({2}) due to {3}", this, logicalFile.ResourcePath, offset, error);
			WithAdapter(logicalFile, adapter => adapter.DidUploadAtOffset(offset, false));
		}

		public override void DidFailToCreateLogicalFileWithDataAtOffset(FuseLogicalFile logicalFile, long offset)
		{
			logger.Warn("{0} - FAILED to upload ({1}) at offset ({2})", this, logicalFile.ResourcePath, offset);
			WithAdapter(logicalFile, adapter => adapter.DidUploadAtOffset(offset, false));
		}

		public override void DidCreateLogicalFileWithMetadata(FuseLogicalFile logicalFile, FileMetadata metadata)
		{
			DidCreate(logicalFile, metadata);
		}

		public override void DidCreateLogicalDirectoryWithMetadata(FuseLogicalFile logicalFile, FileMetadata metadata)
		{
			DidCreate(logicalFile, metadata);
		}

		public override void DidFailToCreateLogicalFile(FuseLogicalFile logicalFile)
		{
			logger.Warn("{0} - FAILED to create ({1})", this, logicalFile.ResourcePath);
			CompleteReply(Reply.Create, logicalFile.ResourcePath, false);
		}

		public override void DidDeleteLogicalFileWithMetadata(FuseLogicalFile logicalFile, FileMetadata metadata)
		{
			RemoveNode(logicalFile.ResourcePath, true);
			fsDelegate.FilesystemRefreshDirectoryWithPath(this, ParentPath(logicalFile.ResourcePath));
			CompleteReply(Reply.Delete, logicalFile.ResourcePath, true);
		}

		public override void DidFailToDeleteLogicalFileWithMetadata(FuseLogicalFile logicalFile, FileMetadata metadata)
		{
			logger.Warn("{0} - FAILED to delete ({1})", this, logicalFile.ResourcePath);
			CompleteReply(Reply.Delete, logicalFile.ResourcePath, false);
		}

		public override void DidUpdateLogicalFileWithMetadata(FuseLogicalFile logicalFile, FileMetadata metadata)
		{
			ApplyUpdate(logicalFile, metadata, false);
			CompleteReply(Reply.Update, logicalFile.ResourcePath, true);
		}

		public override void DidFailToUpdateLogicalFileWithMetadata(FuseLogicalFile logicalFile, FileMetadata metadata)
		{
			logger.Warn("{0} - FAILED to update ({1})", this, logicalFile.ResourcePath);
			CompleteReply(Reply.Update, logicalFile.ResourcePath, false);
		}

		/// <summary>
		/// The device reports an item created there.
		/// </summary>
		public override void CreateLogicalFileWithMetadata(FileMetadata metadata, Uri fileURL)
		{
			ApplyUpdate(null, metadata, true);
		}

		/// <summary>
		/// The device reports an item deleted there.
		/// </summary>
		public override void DeleteLogicalFile(FuseLogicalFile logicalFile, FileMetadata metadata, bool shallNotify)
		{
			string path = metadata?.WindowsResourcePath ?? logicalFile?.ResourcePath;
			if (string.IsNullOrEmpty(path))
				return;

			RemoveNode(path, true);
			fsDelegate.FilesystemRefreshDirectoryWithPath(this, ParentPath(path));
			if (shallNotify)
				Drive.Instance.NotifyItemDeleted(NamespacePath(path), null);
		}

		/// <summary>
		/// The device reports an item changed, renamed or moved there.
		/// </summary>
		public override void UpdateLogicalFile(FuseLogicalFile logicalFile, FileMetadata metadata)
		{
			ApplyUpdate(logicalFile, metadata, true);
		}

		#endregion

		#region IFileAdapter

		void IFileAdapter.FileAdapterRequestToFetchWithOffset(FileAdapter adapter, long offset, long length, TimeSpan timeout, object context, bool highPriority)
		{
			var file = context as FuseLogicalFile;
			if (file != null)
				fsDelegate.FilesystemRequestContentForLogicalFile(this, file, offset, length, timeout, highPriority);
		}

		void IFileAdapter.FileAdapterRequestToUploadData(FileAdapter adapter, byte[] data, long offset, TimeSpan timeout, object context)
		{
			var file = context as FuseLogicalFile;
			if (file == null)
				return;

			// The size sent along is the file's size now, which writes may have grown.
			var node = NodeAtPath(file.ResourcePath, false);
			if (node != null)
				file.Filesize = node.Filesize;

			fsDelegate.FilesystemRequestToCreateLogicalFile(this, file, data, offset, timeout);
		}

		#endregion

		#region Requests and their answers

		static string ReplyKey(Reply kind, string path)
		{
			return kind + "|" + Key(path);
		}

		PendingReply BeginReply(Reply kind, string path, out bool isNew)
		{
			lock (replyLock)
			{
				PendingReply pending;
				isNew = !pendingReplies.TryGetValue(ReplyKey(kind, path), out pending);
				if (isNew)
				{
					pending = new PendingReply();
					pending.Group.Enter();
					pendingReplies.Add(ReplyKey(kind, path), pending);
				}
				return pending;
			}
		}

		/// <summary>
		/// True when the device answered success in time.
		/// </summary>
		bool WaitForReply(Reply kind, string path, PendingReply pending)
		{
			if (!pending.Group.Wait(kind == Reply.Listing ? LISTING_TIMEOUT : REPLY_TIMEOUT))
			{
				logger.Warn("{0} - no answer from the device to {1} of ({2})", this, kind, path);
				lock (replyLock)
				{
					PendingReply current;
					if (pendingReplies.TryGetValue(ReplyKey(kind, path), out current) && current == pending)
						pendingReplies.Remove(ReplyKey(kind, path));
				}
				pending.Group.LeaveAll();
			}
			return pending.Success;
		}

		void CompleteReply(Reply kind, string path, bool success)
		{
			PendingReply pending;
			lock (replyLock)
			{
				if (!pendingReplies.TryGetValue(ReplyKey(kind, path), out pending))
					return;
				pendingReplies.Remove(ReplyKey(kind, path));
				pending.Success = success;
			}
			pending.Group.LeaveAll();
		}

		/// <summary>
		/// Asks the device for a directory's contents the first time it is needed since the mount,
		/// sending what the tree already holds, and waits for the listing.
		/// </summary>
		void EnsureListed(FuseNode directory)
		{
			string path = directory.AbsolutePath();
			lock (replyLock)
			{
				if (listedDirectories.Contains(Key(path)))
					return;
			}

			bool isNew;
			var pending = BeginReply(Reply.Listing, path, out isNew);
			if (isNew)
			{
				var userInfo = new Dictionary<string, object> { { COMPACT_METADATA_LIST_KEY, directory.CompactMetadataList() } };
				fsDelegate.FilesystemRequestMetadataForLogicalDirectory(this, directory.LogicalFile(), true, userInfo);
			}
			WaitForReply(Reply.Listing, path, pending);
		}

		NtStatus CreateNode(string path, bool directory)
		{
			var parent = NodeAtPath(ParentPath(path), true);
			if (parent == null || !parent.IsDirectory)
				return DokanResult.PathNotFound;
			if (!(directory ? parent.AllowToAddDirectory() : parent.AllowToAddFile()))
				return DokanResult.AccessDenied;

			var file = new FuseLogicalFile(null, Key(path) + (directory ? @"\" : string.Empty));
			bool isNew;
			var pending = BeginReply(Reply.Create, file.ResourcePath, out isNew);
			if (isNew)
			{
				if (directory)
					fsDelegate.FilesystemRequestToCreateLogicalDirectory(this, file);
				else
					fsDelegate.FilesystemRequestToCreateLogicalFile(this, file);
			}

			var node = WaitForReply(Reply.Create, file.ResourcePath, pending) ? NodeAtPath(path, false) : null;
			if (node == null)
				return DokanResult.AccessDenied;

			// A new file starts empty, whatever an earlier file with its identifier left cached.
			if (!directory)
				FileAdapterManager.SharedManager.DeleteAdapterForPath(CachePath(node.LogicalFile()), UUID);
			return DokanResult.Success;
		}

		NtStatus DeleteNode(string path)
		{
			var node = NodeAtPath(path, false);
			if (node == null)
				return DokanResult.FileNotFound;
			if (node.Parent == null)
				return DokanResult.AccessDenied;

			var file = node.LogicalFile();
			bool isNew;
			var pending = BeginReply(Reply.Delete, file.ResourcePath, out isNew);
			if (isNew)
			{
				if (node.IsDirectory)
					fsDelegate.FilesystemRequestToDeleteLogicalDirectory(this, file);
				else
					fsDelegate.FilesystemRequestToDeleteLogicalFile(this, file);
			}
			return WaitForReply(Reply.Delete, file.ResourcePath, pending) ? DokanResult.Success : DokanResult.AccessDenied;
		}

		/// <summary>
		/// Renames or moves an item. Replacing an existing file exchanges the data of the two
		/// (an atomic save).
		/// </summary>
		NtStatus Rename(string oldPath, string newPath, bool replace)
		{
			var node = NodeAtPath(oldPath, true);
			if (node == null)
				return DokanResult.FileNotFound;
			if (node.Parent == null)
				return DokanResult.AccessDenied;

			var newParent = NodeAtPath(ParentPath(newPath), true);
			if (newParent == null || !newParent.IsDirectory)
				return DokanResult.PathNotFound;

			var from = node.LogicalFile();
			var target = NodeAtPath(newPath, false);
			if (target != null && !ReferenceEquals(target, node))
			{
				if (!replace || node.IsDirectory || target.IsDirectory)
					return DokanResult.FileExists;
				if (!target.AllowToEdit())
					return DokanResult.AccessDenied;
				return Exchange(from, target.LogicalFile());
			}

			bool sameDirectory = string.Equals(ParentPath(oldPath), ParentPath(newPath), StringComparison.OrdinalIgnoreCase);
			bool allowed = sameDirectory ? node.AllowToRename() : node.AllowToMoveFile() && (node.IsDirectory ? newParent.AllowToAddDirectory() : newParent.AllowToAddFile());
			if (!allowed)
				return DokanResult.AccessDenied;

			var to = new FuseLogicalFile(node.Identifier, Key(newPath) + (node.IsDirectory ? @"\" : string.Empty));
			to.Filesize = node.Filesize;

			bool isNew;
			var pending = BeginReply(Reply.Update, from.ResourcePath, out isNew);
			if (isNew)
				fsDelegate.FilesystemRequestToUpdateLogicalFile(this, from, to, false);
			return WaitForReply(Reply.Update, from.ResourcePath, pending) ? DokanResult.Success : DokanResult.AccessDenied;
		}

		NtStatus Exchange(FuseLogicalFile from, FuseLogicalFile to)
		{
			bool isNew;
			var pending = BeginReply(Reply.Update, from.ResourcePath, out isNew);
			if (isNew)
				fsDelegate.FilesystemRequestToExchangeDataBetweenLogicalFiles(this, from, to);
			if (!WaitForReply(Reply.Update, from.ResourcePath, pending))
				return DokanResult.AccessDenied;

			// The target now holds the new data, so its cache takes the source's; the source,
			// left with the old data on the device, is deleted there.
			FileAdapterManager.SharedManager.UpdateAdapterForPath(CachePath(from), CachePath(to), UUID);
			var target = NodeAtPath(to.ResourcePath, false);
			if (target != null)
			{
				target.Filesize = from.Filesize;
				DropCache(target, null);
			}
			RemoveNode(from.ResourcePath, false);
			fsDelegate.FilesystemRequestToDeleteLogicalFile(this, from);
			fsDelegate.FilesystemRefreshDirectoryWithPath(this, ParentPath(from.ResourcePath));
			return DokanResult.Success;
		}

		#endregion

		#region Node tree

		/// <summary>
		/// The node at a path. With fetch, a node not yet known is looked for in its parent's
		/// listing, asked of the device if this mount has not listed it yet.
		/// </summary>
		FuseNode NodeAtPath(string path, bool fetch)
		{
			var node = fsDelegate.FilesystemNodeWithPath(this, Key(path));
			if (node != null || !fetch || Key(path) == ROOT)
				return node;

			var parent = NodeAtPath(ParentPath(path), true);
			if (parent == null || !parent.IsDirectory)
				return null;

			EnsureListed(parent);
			return fsDelegate.FilesystemNodeWithPath(this, Key(path));
		}

		/// <summary>
		/// Adds or updates the node the metadata describes (a trailing '\' is a directory) and
		/// removes it for a delete status. changed is true for a known file whose size or date
		/// differ.
		/// </summary>
		FuseNode ApplyMetadata(FileMetadata metadata, out bool changed)
		{
			changed = false;
			string path = metadata?.WindowsResourcePath;
			if (string.IsNullOrEmpty(path) || string.IsNullOrEmpty(metadata.Identifier))
			{
				logger.Warn("{0} - SKIPPED metadata without path or identifier", this);
				return null;
			}

			if (metadata.Status == FileMetadata.StatusType.DeleteStatus)
			{
				RemoveNode(path, true);
				return null;
			}

			var node = NodeAtPath(path, false);
			if (node == null)
			{
				node = new FuseNode(path, iconManager);
				node.DeviceUUID = UUID;
				FillNode(node, metadata);
				if (!fsDelegate.FilesystemAddNode(this, node, path))
				{
					logger.Warn("{0} - FAILED to add node ({1})", this, path);
					return null;
				}
				return node;
			}

			changed = !node.IsDirectory && (node.Filesize != metadata.FileSize || node.LastWriteTime != metadata.ModificationDate);
			FillNode(node, metadata);
			return node;
		}

		static void FillNode(FuseNode node, FileMetadata metadata)
		{
			node.Identifier = metadata.Identifier;
			node.Hostname = metadata.Hostname;
			node.LogicalPermissions = metadata.Permission;
			node.Filesize = metadata.FileSize;
			node.CreationTime = metadata.CreationDate;
			node.LastWriteTime = metadata.ModificationDate;
			node.LastAccessTime = metadata.ModificationDate;
		}

		/// <summary>
		/// Applies metadata for the item that was at the logical file's path, moving the node when
		/// the path changed (the cached content follows a new identifier). Changes made on the
		/// device drop the cached content.
		/// </summary>
		void ApplyUpdate(FuseLogicalFile logicalFile, FileMetadata metadata, bool changedOnDevice)
		{
			string oldPath = logicalFile?.ResourcePath;
			FuseNode moved = null;
			if (!string.IsNullOrEmpty(oldPath) && metadata?.WindowsResourcePath != null && !Key(oldPath).Equals(Key(metadata.WindowsResourcePath)))
			{
				moved = NodeAtPath(oldPath, false);
				RemoveNode(oldPath, false);
				fsDelegate.FilesystemRefreshDirectoryWithPath(this, ParentPath(oldPath));
			}

			bool changed;
			var node = ApplyMetadata(metadata, out changed);
			if (node == null)
				return;

			if (moved != null && !moved.IsDirectory && moved.Identifier != node.Identifier)
				FileAdapterManager.SharedManager.UpdateAdapterForPath(CachePath(moved.LogicalFile()), CachePath(node.LogicalFile()), UUID);
			if (changed && changedOnDevice)
				DropCache(node, CachePath(node.LogicalFile()));
			fsDelegate.FilesystemRefreshDirectoryWithPath(this, ParentPath(node.AbsolutePath()));
		}

		void RemoveNode(string path, bool dropCache)
		{
			var node = NodeAtPath(path, false);
			if (node == null || node.Parent == null)
				return;

			if (dropCache && !node.IsDirectory)
				DropCache(node, CachePath(node.LogicalFile()));

			string key = Key(node.AbsolutePath());
			lock (replyLock)
			{
				listedDirectories.RemoveWhere(d => d.Equals(key, StringComparison.OrdinalIgnoreCase) || d.StartsWith(key + @"\", StringComparison.OrdinalIgnoreCase));
			}
			fsDelegate.FilesystemRemoveNodeWithPath(this, node.AbsolutePath());
		}

		/// <summary>
		/// Deletes the cached content at cachePath, if given, and the node's icon.
		/// </summary>
		void DropCache(FuseNode node, string cachePath)
		{
			if (!string.IsNullOrEmpty(cachePath))
				FileAdapterManager.SharedManager.DeleteAdapterForPath(cachePath, UUID);

			try
			{
				iconManager.RemoveIconForIdentifier(node.IconIdentifier);
			}
			catch (Exception e)
			{
				logger.Warn("{0} - FAILED to remove icon of ({1}) due to {2}", this, node.Name, e.Message);
			}
			node.GiveupFetchingThumbnail = false;
		}

		void DidCreate(FuseLogicalFile logicalFile, FileMetadata metadata)
		{
			bool changed;
			var node = ApplyMetadata(metadata, out changed);
			if (node != null)
			{
				// A directory made from here starts empty: there is nothing to list.
				if (node.IsDirectory)
				{
					lock (replyLock)
					{
						listedDirectories.Add(Key(node.AbsolutePath()));
					}
				}
				fsDelegate.FilesystemRefreshDirectoryWithPath(this, ParentPath(node.AbsolutePath()));
			}
			CompleteReply(Reply.Create, logicalFile.ResourcePath, node != null);
		}

		static FileInformation InformationForNode(FuseNode node)
		{
			return new FileInformation
			{
				FileName = node.Name,
				Attributes = node.Attributes,
				CreationTime = node.CreationTime,
				LastAccessTime = node.LastAccessTime,
				LastWriteTime = node.LastWriteTime,
				Length = node.IsDirectory ? 0 : node.Filesize
			};
		}

		#endregion

		#region File content

		FileHandle OpenHandle(FuseNode node)
		{
			var handle = new FileHandle();
			handle.File = node.LogicalFile();
			handle.CachePath = CachePath(handle.File);
			handle.Adapter = FileAdapterManager.SharedManager.OpenAdapterForPath(handle.CachePath, UUID);
			if (handle.Adapter != null)
			{
				handle.Adapter.Callback = this;
				handle.Adapter.Context = handle.File;
			}
			return handle;
		}

		FileHandle HandleFor(DokanFileInfo info, FuseNode node)
		{
			lock (info)
			{
				var handle = info.Context as FileHandle;
				if (handle == null)
				{
					handle = OpenHandle(node);
					info.Context = handle;
				}
				return handle;
			}
		}

		static FileHandle TakeHandle(DokanFileInfo info)
		{
			lock (info)
			{
				var handle = info.Context as FileHandle;
				info.Context = null;
				return handle;
			}
		}

		/// <summary>
		/// With upload, data written through the handle is sent before the device is told the
		/// file's new size and date.
		/// </summary>
		void CloseHandle(FileHandle handle, bool upload)
		{
			if (handle.Adapter != null)
			{
				if (handle.Modified && upload)
				{
					handle.Adapter.Close(WRITE_TIMEOUT);
					var node = NodeAtPath(handle.File.ResourcePath, false);
					var file = node != null ? node.LogicalFile() : handle.File;
					fsDelegate.FilesystemRequestToUpdateLogicalFile(this, file, file, true);
				}
				FileAdapterManager.SharedManager.CloseAdapterForPath(handle.CachePath, UUID);
			}

			if (handle.ReadAllowed)
			{
				fsDelegate.FilesystemWillNotAllowReadOnLogicalFile(this, handle.File);
				userActions.RemoveDirectoryPath(ParentPath(handle.File.ResourcePath));
			}
		}

		/// <summary>
		/// Reads from the cached copy; bytes not there yet are asked of the device and waited for.
		/// </summary>
		bool ReadNode(FuseNode node, FileHandle handle, byte[] buffer, out int bytesRead, long offset)
		{
			bytesRead = 0;
			long size = node.Filesize;
			if (offset >= size)
				return true;
			if (handle.Adapter == null)
				return false;

			lock (handle)
			{
				if (!handle.ReadAllowed)
				{
					handle.ReadAllowed = true;
					fsDelegate.FilesystemWillAllowReadOnLogicalFile(this, handle.File);
				}
			}

			handle.Adapter.MaxLength = size;
			bool highPriority = userActions.HasDirectoryPath(ParentPath(node.AbsolutePath()));
			int count = (int)Math.Min(buffer.Length, size - offset);
			while (bytesRead < count)
			{
				string error;
				var data = handle.Adapter.LoadDataAtOffset(offset + bytesRead, count - bytesRead, READ_TIMEOUT, out error, true, highPriority);
				if (data == null || data.Length == 0)
				{
					logger.Warn("{0} - FAILED to read ({1}) at offset ({2}) due to {3}", this, node.AbsolutePath(), offset + bytesRead, error ?? "missing data");
					break;
				}

				int length = Math.Min(data.Length, count - bytesRead);
				Array.Copy(data, 0, buffer, bytesRead, length);
				bytesRead += length;
			}
			return bytesRead > 0;
		}

		/// <summary>
		/// Runs the action on the file's adapter: the one an open handle holds, or one made for the
		/// call.
		/// </summary>
		void WithAdapter(FuseLogicalFile logicalFile, Action<FileAdapter> action)
		{
			string cachePath = CachePath(logicalFile);
			var adapter = FileAdapterManager.SharedManager.OpenAdapterForPath(cachePath, UUID);
			if (adapter == null)
			{
				logger.Warn("{0} - no cache for ({1})", this, logicalFile.ResourcePath);
				return;
			}

			try
			{
				action(adapter);
			}
			finally
			{
				FileAdapterManager.SharedManager.CloseAdapterForPath(cachePath, UUID);
			}
		}

		NtStatus Resize(FuseNode node, long length, DokanFileInfo info)
		{
			var handle = HandleFor(info, node);
			if (handle.Adapter == null)
				return DokanResult.Error;

			// The adapters refuse a size of zero, which empties the cached copy instead.
			bool resized = length == 0
				? FileAdapterManager.SharedManager.DeleteAdapterForPath(handle.CachePath, UUID)
				: FileAdapterManager.SharedManager.TruncateAdapterForPath(handle.CachePath, length, UUID);
			if (!resized)
				return DokanResult.Error;

			node.Filesize = length;
			node.LastWriteTime = DateTime.Now;
			handle.Modified = true;
			return DokanResult.Success;
		}

		string CachePath(FuseLogicalFile logicalFile)
		{
			return fsDelegate.FilesystemFilePathForLogicalFile(this, logicalFile);
		}

		#endregion

		#region Paths

		/// <summary>
		/// A path with '\' separators and no trailing one; the root is "\".
		/// </summary>
		static string Key(string path)
		{
			var key = (path ?? string.Empty).Replace('/', '\\').TrimEnd('\\');
			return key.Length == 0 ? ROOT : key;
		}

		static string ParentPath(string path)
		{
			var key = Key(path);
			int index = key.LastIndexOf('\\');
			return index <= 0 ? ROOT : key.Substring(0, index);
		}

		string NamespacePath(string path)
		{
			return fsDelegate.FilesystemNamespacePathForResourcePath(this, Key(path));
		}

		static string FailureText(NtStatus status)
		{
			return status == DokanResult.Success ? null : status.ToString();
		}

		static int ErrnoForStatus(NtStatus status)
		{
			if (status == DokanResult.Success)
				return 0;
			if (status == DokanResult.FileNotFound || status == DokanResult.PathNotFound)
				return -(int)Errno.NO_SUCH_FILE_OR_DIRECTORY;
			return -(int)Errno.ACCESS_DENIED;
		}

		#endregion
	}
}
