/*
 * Connects a FuseFilesystem volume to an application delegate in both directions. Requests that
 * the filesystem raises through IFuseFilesystem become logical URLs built with LogicalUrlCoder.
 * Each is wrapped in an action and started as a task on a scheduler chosen by the kind of request:
 * one prioritized read scheduler, a scheduler per file for content writes, one per directory for
 * thumbnails, and shared ones for directory writes, deletes and updates. Replies come back through
 * the public Receive and Did methods, which decode the URL into a FuseLogicalFile and hand the
 * result to the filesystem. Device content reads and content writes block their task on a
 * DispatchGroup until the matching reply leaves it or a timeout passes. Cleanup, run by Unmount
 * and the finalizer, cancels queued tasks and empties the groups.
 */
using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Threading.Tasks;
using Elbenix.Kit;
using System.Timers;
using System.Windows.Threading;
using Elbenix.AirMount.Core;

using NLog;

namespace Elbenix.AirMount
{
	/// <summary>
	/// The constructor makes this object the filesystem's delegate, so the filesystem calls back
	/// into the explicit IFuseFilesystem members at the end of the class.
	/// </summary>
	public class FilesystemApp : IFuseFilesystem
	{
		/// <summary>
		/// Sent in every thumbnail request URL, together with the aspect-fit mode, so the device is
		/// asked for an image that fits within 256 by 256.
		/// </summary>
		static readonly CGSize IMAGE_THUMBNAIL_SIZE = new CGSize (256f, 256f);

		const int READ_REQUEST_TIMEOUT_MS = 5000;
		/// <summary>
		/// 30000 ms is thirty seconds. It is the wait for the reply to a create request that
		/// carries no data; writes that carry data use the timeout the filesystem passes in.
		/// </summary>
		const int WRITE_REQUEST_TIMEOUT_MS = 30000;

		static Logger logger = LogManager.GetLogger (typeof(FilesystemApp).Name);

		FuseFilesystem filesystem;
		/// <summary>
		/// Receives every outgoing request. Each action checks it for null before use, because the
		/// finalizer clears it.
		/// </summary>
		IFilesystemAppDelegate appDelegate;

		/// <summary>
		/// Shortened label and UUID, read only by ToString to tag log lines.
		/// </summary>
		string shortVolumeLabel;
		string shortVolumeUuid;

		/// <summary>
		/// ReadRequestSessionId tells these apart: metadata and thumbnail reads share a reusable
		/// session, while a content read gets a new ID each time.
		/// </summary>
		enum ReadType {
			ReadMetadata,
			ReadThumbnail,
			ReadContent
		}

		enum WriteType {
			WriteContent,
			WriteDirectory
		}

		/// <summary>
		/// Session of the latest metadata or thumbnail read that was sent. Its path decides whether
		/// a later read of those kinds is sent. ReadRequestSessionId replaces it and never sets it
		/// back to null.
		/// </summary>
		RequestSession readRequestSession;

		/// <summary>
		/// One scheduler split into three sub-queues, each activated with its Priority value.
		/// Metadata reads use the very-high queue, and content reads use the high or normal one.
		/// </summary>
		QueuedTaskScheduler readRequestQueue;
		TaskScheduler veryHighPriorityReadRequestQueue;
		TaskScheduler highPriorityReadRequestQueue;
		TaskScheduler normalPriorityReadRequestQueue;

		/// <summary>
		/// Tracks the device content read that is waiting for its data. ContentReadAction enters it
		/// and blocks on it, ReceiveData or the timeout leaves it, and Cleanup empties it with
		/// LeaveAll.
		/// </summary>
		DispatchGroup readRequestGroup;
		// The session ID of the device content read that entered readRequestGroup last.
		string readRequestGroupSessionId;

		/// <summary>
		/// Token for every task on the three read queues. Passing a cancelled token to
		/// Task.Factory.StartNew means tasks that have not yet started are cancelled instead of
		/// run.
		/// </summary>
		TaskCancellationSource readRequestCancelSource;

		/// <summary>
		/// Per-file state for content writes, keyed by resource path without regard to case: a
		/// scheduler, a group the running write waits on, and a cancel source for its tasks. The
		/// getters below create entries on demand, and entries are dropped when a create completes,
		/// fails or times out.
		/// </summary>
		Dictionary<string, QueuedTaskScheduler> contentWriteRequestQueues;
		Dictionary<string, DispatchGroup> contentWriteRequestGroups;
		Dictionary<string, TaskCancellationSource> contentWriteRequestCancelSources;

		/// <summary>
		/// The same three maps for thumbnail reads, keyed by directory path rather than file path,
		/// so the thumbnails of a whole directory can be cancelled together.
		/// </summary>
		Dictionary<string, QueuedTaskScheduler> thumbnailRequestQueues;
		Dictionary<string, DispatchGroup> thumbnailRequestGroups;
		Dictionary<string, TaskCancellationSource> thumbnailRequestCancelSources;

		/// <summary>
		/// Directory creates share one scheduler and one cancel source.
		/// </summary>
		QueuedTaskScheduler directoryWriteRequestQueue;
		TaskCancellationSource directoryWriteRequestCancelSource;

		/// <summary>
		/// Created on the first delete and then kept, so every file and directory delete carries
		/// the same session ID.
		/// </summary>
		RequestSession deleteRequestSession;

		QueuedTaskScheduler deleteRequestQueue;
		TaskCancellationSource deleteRequestCancelSource;

		/// <summary>
		/// Metadata-only updates and data exchanges share this scheduler. Updates whose contents
		/// changed go on the file's content-write scheduler instead.
		/// </summary>
		QueuedTaskScheduler updateRequestQueue;
		TaskCancellationSource updateRequestCancelSource;

		/// <summary>
		/// Priority the filesystem gives a content read; it selects the high or the normal read
		/// queue.
		/// </summary>
		public enum RequestContentPriority
		{
			HighPriority,
			NormalPriority
		}

		/// <summary>
		/// Values passed to ActivateNewQueue when the read sub-queues are created.
		/// </summary>
		enum Priority {
			VeryHighPriority,
			HighPriority,
			NormalPriority,
			LowPriority
		}

		public string VolumeLabel {
			get { return filesystem.VolumeLabel; }
		}

		public string VolumeUuid {
			get { return filesystem.VolumeUUID; }
		}

		public string VolumePath {
			get { return filesystem.VolumePath; }
		}

		public bool UnmountRequested { get; set; }

		/// <summary>
		/// Registers as the filesystem's delegate first, then builds all shared schedulers, groups
		/// and cancel sources. Only the per-file and per-directory entries are created later, on
		/// demand.
		/// </summary>
		public FilesystemApp (FuseFilesystem filesystem, IFilesystemAppDelegate appDelegate)
		{
			this.filesystem = filesystem;
			this.filesystem.FuseFilesystemDelegate = this;

			this.appDelegate = appDelegate;

			// The log prefix keeps at most the first 8 characters of the label and the UUID.
			shortVolumeLabel = filesystem.VolumeLabel.Substring (0, Math.Min (8, filesystem.VolumeLabel.Length));
			// Math.Min keeps Substring in range for values shorter than 8, so a 5-character UUID
			// is kept whole.
			shortVolumeUuid = filesystem.VolumeUUID.Substring (0, Math.Min (8, filesystem.VolumeUUID.Length));

			// The three read priorities are sub-queues of this one scheduler, which is created
			// with a concurrency argument of 1, rather than each having a scheduler of its own.
			readRequestQueue = new QueuedTaskScheduler (TaskScheduler.Default, 1);
			veryHighPriorityReadRequestQueue = readRequestQueue.ActivateNewQueue ((int)Priority.VeryHighPriority);
			highPriorityReadRequestQueue = readRequestQueue.ActivateNewQueue ((int)Priority.HighPriority);
			normalPriorityReadRequestQueue = readRequestQueue.ActivateNewQueue ((int)Priority.NormalPriority);

			readRequestGroup = new DispatchGroup ();

			readRequestCancelSource = new TaskCancellationSource ();

			// The keys ignore case, so one file written with different letter case maps to a
			// single entry.
			contentWriteRequestQueues = new Dictionary<string, QueuedTaskScheduler> (StringComparer.OrdinalIgnoreCase);
			contentWriteRequestGroups = new Dictionary<string, DispatchGroup> (StringComparer.OrdinalIgnoreCase);
			contentWriteRequestCancelSources = new Dictionary<string, TaskCancellationSource> (StringComparer.OrdinalIgnoreCase);

			thumbnailRequestQueues = new Dictionary<string, QueuedTaskScheduler> (StringComparer.OrdinalIgnoreCase);
			thumbnailRequestGroups = new Dictionary<string, DispatchGroup> (StringComparer.OrdinalIgnoreCase);
			thumbnailRequestCancelSources = new Dictionary<string, TaskCancellationSource> (StringComparer.OrdinalIgnoreCase);

			// Directory creates never wait on a group, and this scheduler gets 16 where the others
			// get 1.
			directoryWriteRequestQueue = new QueuedTaskScheduler (TaskScheduler.Default, 16);
			directoryWriteRequestCancelSource = new TaskCancellationSource ();

			deleteRequestQueue = new QueuedTaskScheduler (TaskScheduler.Default, 1);
			deleteRequestCancelSource = new TaskCancellationSource ();

			updateRequestQueue = new QueuedTaskScheduler (TaskScheduler.Default, 1);
			updateRequestCancelSource = new TaskCancellationSource ();
		}

		/// <summary>
		/// Runs Cleanup so that queued tasks are cancelled and the groups emptied. It then detaches
		/// from the filesystem and drops the delegate, which the actions check before calling.
		/// </summary>
		~FilesystemApp ()
		{
			Cleanup ();

			filesystem.FuseFilesystemDelegate = null;
			appDelegate = null;
		}

		public void Mount () 
		{
			filesystem.Mount ();
		}

		/// <summary>
		/// Sets the flag and unmounts before Cleanup. Requests still queued are then cancelled, and
		/// the groups a read or write may be blocked on are emptied.
		/// </summary>
		public void Unmount ()
		{
			UnmountRequested = true;
			filesystem.UnMount ();

			Cleanup ();
		}

		/// <summary>
		/// The logicalUrl argument is not read here. The logical file comes from the metadata's
		/// identifier and Windows path, and StorageManager supplies the URI passed to the
		/// filesystem.
		/// </summary>
		public void ReceiveMetadata (FileMetadata metadata, Url logicalUrl)
		{
			var logicalFile = new FuseLogicalFile (metadata.Identifier, metadata.WindowsResourcePath);
			var logicalUri = StorageManager.Instance.FileUriForLogicalFile (logicalFile, VolumeUuid, true);

			filesystem.ReceiveMetadata (metadata, logicalUri);
		}

		public void ReceiveAllMetadata (Url logicalUrl)
		{
			filesystem.ReceiveAllMetadataForLogicalDirectory (LogicalFileFromUrl (logicalUrl));
		}

		public void ReceiveThumbnail (Uri thumbnailUri, Url logicalUrl)
		{
			var logicalFile = LogicalFileFromUrl (logicalUrl);
			filesystem.ReceiveThumbnailWithURL (thumbnailUri, logicalFile);
		}

		/// <summary>
		/// Leaves the group of the file's directory before reporting the failure; shallRetry is
		/// passed through unchanged.
		/// </summary>
		public void UnreceiveThumbnail(Url logicalUrl, bool shallRetry)
		{
			var logicalFile = LogicalFileFromUrl(logicalUrl);
			var directoryPath = logicalFile.ResourcePath.GetWindowsDirectoryPath();
			var dispatchGroup = ThumbnailRequestGroup(directoryPath);
			if (dispatchGroup != null)
			{
				dispatchGroup.Leave();
			}

			filesystem.FailedToReceiveThumbnailForLogicalFile(logicalFile, shallRetry);
		}

		public void ReceiveData (byte[] data, Url logicalUrl)
		{
			// This balances the Enter done in ContentReadAction. Only the reply of the device read
			// that entered the group leaves it; cloud reads never entered it.
			if (new LogicalUrlCoder (logicalUrl).SessionId == readRequestGroupSessionId)
				readRequestGroup.Leave ();

			// The offset decoded from the reply tells the filesystem where the bytes belong. For
			// example, the reply to a read at offset 8192 carries Offset 8192.
			var logicalUrlCoder = new LogicalUrlCoder (logicalUrl);
			var offset = logicalUrlCoder.Offset;

			filesystem.ReceiveContentData (data, LogicalFileFromUrl (logicalUrl), offset);
		}

		/// <summary>
		/// Leaves the file's write group so the waiting ContentWriteAction returns. Unlike the
		/// overload that takes metadata, it keeps the path's group and scheduler, so later writes
		/// to the file reuse them.
		/// </summary>
		public void DidCreateFile (Url logicalUrl)
		{
			var logicalFile = LogicalFileFromUrl(logicalUrl);
			var writeGroup = ContentWriteRequestGroup(logicalFile.ResourcePath);
			if (writeGroup != null)
			{
				writeGroup.Leave();
			}

			var logicalUrlCoder = new LogicalUrlCoder(logicalUrl);
			var offset = logicalUrlCoder.Offset;

			filesystem.DidCreateLogicalFile(logicalFile, offset);
		}

		/// <summary>
		/// Completion of a create. After leaving the group it drops the path's group, scheduler and
		/// cancel source, cancelling that source, so the next create of this path starts with new
		/// entries.
		/// </summary>
		public void DidCreateFile (FileMetadata metadata, Url logicalUrl) 
		{
			var logicalFile = LogicalFileFromUrl(logicalUrl);
			var writeGroup = ContentWriteRequestGroup(logicalFile.ResourcePath);
			if (writeGroup != null)
			{
				writeGroup.Leave();
			}

			RemoveContentWriteRequestGroup(logicalFile.ResourcePath);
			RemoveContentWriteRequestQueue(logicalFile.ResourcePath);

			filesystem.DidCreateLogicalFile(logicalFile, metadata);
		}

		public void DidDeleteFile (FileMetadata metadata, Url logicalUrl)
		{
			filesystem.DidDeleteLogicalFile(LogicalFileFromUrl(logicalUrl), metadata);
		}

		/// <summary>
		/// Performs the same teardown as a completed create, then reports the failure with the
		/// offset decoded from the URL and the error text.
		/// </summary>
		public void DidNotCreateFile (Url logicalUrl, string error)
		{
			var logicalFile = LogicalFileFromUrl (logicalUrl);
			var writeGroup = ContentWriteRequestGroup(logicalFile.ResourcePath);
			if (writeGroup != null) {
				writeGroup.Leave ();
			}

			RemoveContentWriteRequestGroup(logicalFile.ResourcePath);
			RemoveContentWriteRequestQueue(logicalFile.ResourcePath);

			var logicalUrlCoder = new LogicalUrlCoder (logicalUrl);
			var offset = logicalUrlCoder.Offset;

			filesystem.DidFailToCreateLogicalFile (logicalFile, offset, error);
		}

		/// <summary>
		/// Failure report with no offset or error text, the counterpart of the data-less
		/// ContentWriteAction.
		/// </summary>
		public void DidNotCreateFile(Url logicalUrl)
		{
			var logicalFile = LogicalFileFromUrl(logicalUrl);
			var writeGroup = ContentWriteRequestGroup(logicalFile.ResourcePath);
			if (writeGroup != null)
			{
				writeGroup.Leave();
			}

			RemoveContentWriteRequestGroup(logicalFile.ResourcePath);
			RemoveContentWriteRequestQueue(logicalFile.ResourcePath);

			filesystem.DidFailToCreateLogicalFile(logicalFile);
		}

		public void DidNotDeleteFile (FileMetadata metadata, Url logicalUrl)
		{
			filesystem.DidFailToDeleteLogicalFile (LogicalFileFromUrl (logicalUrl), metadata);
		}
	
		public void DidCreateDirectory (FileMetadata metadata, Url logicalUrl)
		{
			filesystem.DidCreateLogicalDirectory (LogicalFileFromUrl (logicalUrl), metadata);
		}

		public void DidUpdateFile (FileMetadata metadata, Url logicalUrl)
		{
			filesystem.DidUpdateLogicalFile (LogicalFileFromUrl (logicalUrl), metadata);
		}

		public void DidNotUpdateFile (FileMetadata metadata, Url logicalUrl)
		{
			filesystem.DidFailToUpdateLogicalFile (LogicalFileFromUrl (logicalUrl), metadata);
		}
			
		/// <summary>
		/// Passes the request straight to the filesystem; nothing is queued.
		/// </summary>
		public void CreateFile(FileMetadata metadata, Uri fileUri) {
			filesystem.CreateLogicalFileWithMetadata (metadata, fileUri);
		}

		public void DeleteFile (FileMetadata metadata, Url logicalUrl)
		{
			filesystem.DeleteLogicalFile (LogicalFileFromUrl (logicalUrl), metadata);
		}

		public void UpdateFile (FileMetadata metadata, Url logicalUrl)
		{
			filesystem.UpdateLogicalFile (LogicalFileFromUrl (logicalUrl), metadata);
		}

		public void ShowInExplorer ()
		{
			filesystem.ShowInExplorer ();
		}

		public void ReceiveDeviceProperty (DeviceProperty property)
		{
			filesystem.ReceiveDeviceProperty (property);
		}

		/// <summary>
		/// For example, the label Camera01X and a UUID starting 1234abcd give
		/// Camera01&lt;1234abcd&gt;.
		/// </summary>
		public override string ToString ()
		{
			return string.Format ("{0}<{1}>", shortVolumeLabel, shortVolumeUuid);
		}
			
		/// <summary>
		/// Cancels first and then empties, so queued tasks do not start and any group a running
		/// action waits on is emptied. Each map is locked on its own, one after another. The
		/// thumbnail and write maps are cleared so later requests create new entries, while the
		/// single read, directory, delete and update sources stay in place.
		/// </summary>
		void Cleanup ()
		{
			readRequestCancelSource.Cancel ();
			readRequestGroup.LeaveAll ();

			lock (thumbnailRequestCancelSources)
			{
				foreach (var cancelSource in thumbnailRequestCancelSources.Values)
				{
					cancelSource.Cancel();
				}
				thumbnailRequestCancelSources.Clear();
			}

			lock (thumbnailRequestGroups)
			{
				foreach (var group in thumbnailRequestGroups.Values)
				{
					group.LeaveAll();
				}
				thumbnailRequestGroups.Clear();
			}

			lock (thumbnailRequestQueues)
			{
				thumbnailRequestQueues.Clear();
			}

			lock (contentWriteRequestCancelSources)
			{
				foreach (var cancelSource in contentWriteRequestCancelSources.Values)
				{
					cancelSource.Cancel();
				}
				contentWriteRequestCancelSources.Clear();
			}

			lock (contentWriteRequestGroups)
			{
				foreach (var group in contentWriteRequestGroups.Values)
				{
					group.LeaveAll();
				}
				contentWriteRequestGroups.Clear();
			}

			lock (contentWriteRequestQueues)
			{
				contentWriteRequestQueues.Clear();
			}

			directoryWriteRequestCancelSource.Cancel();

			deleteRequestCancelSource.Cancel ();

			updateRequestCancelSource.Cancel ();
		}

		/// <summary>
		/// Reverse of the URL builders below: they send the path in Unix form, and this converts it
		/// back to Windows form.
		/// </summary>
		FuseLogicalFile LogicalFileFromUrl (Url logicalUrl)
		{
			var coder = new LogicalUrlCoder (logicalUrl);
			var logicalFile = new FuseLogicalFile (coder.Identifier, coder.ResourcePath.ToWindowsPath ());
			logger.Debug ("{0}", logicalFile.ToString ());
			return logicalFile;
		}
			
		/// <summary>
		/// Example: \DCIM\100\a.jpg gives \DCIM\100. Null or empty input, a root path (for which
		/// Path.GetDirectoryName returns null) and any exception all give an empty string.
		/// </summary>
		string DirectoryPathFromResourcePath (string resourcePath)
		{
			var directoryPath = string.Empty;

			if (!string.IsNullOrEmpty(resourcePath))
			{
				try
				{
					directoryPath = Path.GetDirectoryName(resourcePath) ?? string.Empty;
				}
				catch (Exception e)
				{
					logger.Warn("{0}: Problem getting directory path from resource path {1} due to {2}", ToString(), resourcePath, e.Message);
				}
			}

			return directoryPath;
        }

		/// <summary>
		/// Returns an empty string when no request should be sent, and the URL builders then return
		/// null. Metadata and thumbnail reads reuse the current session. A new one is started when
		/// none exists, when the caller marks the request mandatory, or when the path matches
		/// neither the session's path nor its directory. Content reads always get
		/// a new ID.
		/// </summary>
		string ReadRequestSessionId (FuseLogicalFile logicalFile, ReadType type, bool mandatory)
		{
			// Example: the session is on \DCIM\100\a.jpg. A read of \DCIM\100\a.jpg or of
			// \DCIM\100 that is not mandatory gets no ID and is not sent, while a read of
			// \DCIM\200 starts a new session. Both comparisons are case-sensitive.
			if (type == ReadType.ReadMetadata || type == ReadType.ReadThumbnail)
			{
				if (readRequestSession == null)
				{
					readRequestSession = new RequestSession (Guid.NewGuid ().ToString (), logicalFile.ResourcePath, VolumeLabel);
					return readRequestSession.SessionId;
				}

				// A mandatory read replaces the session even when the path is unchanged, so a
				// repeated read of the same directory is still sent.
				if (mandatory)
				{
					readRequestSession = new RequestSession (Guid.NewGuid ().ToString (), logicalFile.ResourcePath, VolumeLabel);
					return readRequestSession.SessionId;
				}
				else if (!readRequestSession.ResourcePath.Equals(logicalFile.ResourcePath) && !DirectoryPathFromResourcePath(readRequestSession.ResourcePath).Equals(logicalFile.ResourcePath))
				{
					// The new session takes the requested path. With the session on \DCIM\100, a
					// thumbnail read of \DCIM\100\b.jpg moves it to that file, and a later
					// ordinary metadata read of \DCIM\100 is then held back.
					readRequestSession = new RequestSession (Guid.NewGuid ().ToString (), logicalFile.ResourcePath, VolumeLabel);
					return readRequestSession.SessionId;
				}

				logger.Debug ("{0}: No read request session ID is generated due to either existing or expired request at {1}", ToString (), logicalFile.ResourcePath);
			}
			else if (type == ReadType.ReadContent)
			{
				// A new GUID for each content read; ContentReadRequestUrl appends the offset to
				// it.
				return Guid.NewGuid ().ToString ();
			}

			return string.Empty;
		}

		/// <summary>
		/// Either declared write type gets a new GUID, so the write URL builders do not return null
		/// for them.
		/// </summary>
		string WriteRequestSessionId (FuseLogicalFile logicalFile, WriteType type)
		{
			switch (type)
			{
				case WriteType.WriteContent:
				case WriteType.WriteDirectory:
					return Guid.NewGuid().ToString();
				default:
					break;
			}
			return string.Empty;
		}

		/// <summary>
		/// Only the first call reads logicalFile; every later delete reuses that session's ID.
		/// </summary>
		string DeleteRequestSessionId (FuseLogicalFile logicalFile)
		{
			if (deleteRequestSession == null)
				deleteRequestSession = new RequestSession (Guid.NewGuid ().ToString (), logicalFile.ResourcePath, VolumeLabel);

			return deleteRequestSession.SessionId;
		}

		/// <summary>
		/// Always a new GUID, so UpdateRequestUrl never returns null.
		/// </summary>
		string UpdateRequestSessionId (FuseLogicalFile logicalFile)
		{
			return Guid.NewGuid ().ToString ();
		}

		/// <summary>
		/// Returns null when ReadRequestSessionId withholds an ID, and MetadataReadAction then
		/// sends nothing.
		/// </summary>
		Url MetadataReadRequestUrl (FuseLogicalFile logicalFile, bool mandatory)
		{
			var sessionId = ReadRequestSessionId (logicalFile, ReadType.ReadMetadata, mandatory);
			if (!string.IsNullOrEmpty (sessionId)) {
				var coder = new LogicalUrlCoder ();
				coder.Identifier = logicalFile.Identifier;
				coder.ResourcePath = logicalFile.ResourcePath.ToUnixPath ();
				coder.SessionId = sessionId;
				coder.Hostname = VolumeLabel;
				return coder.Url;
			}
			return null;
		}

		/// <summary>
		/// Goes through the same session check as metadata reads, so it can replace the session
		/// that a metadata read set. It also asks for the thumbnail size and mode and carries the
		/// file size.
		/// </summary>
		Url ThumbnailReadRequestUrl (FuseLogicalFile logicalFile)
		{
			var sessionId = ReadRequestSessionId (logicalFile, ReadType.ReadThumbnail, false);
			if (!string.IsNullOrEmpty (sessionId))
			{
				var coder = new LogicalUrlCoder ();
				coder.Identifier = logicalFile.Identifier;
				coder.ResourcePath = logicalFile.ResourcePath.ToUnixPath ();
				coder.SessionId = sessionId;
				coder.Hostname = VolumeLabel;
				coder.ImageSize = IMAGE_THUMBNAIL_SIZE;
				coder.ImageMode = LogicalUrlCoder.ImageModeType.ImageModeAspectFit;
				coder.ThumbnailRequest = true;
				coder.FileSize = logicalFile.Filesize;
				return coder.Url;
			}
			return null;
		}

		/// <summary>
		/// The session ID becomes the GUID followed by the offset, for example &lt;guid&gt;-8192
		/// for a read at offset 8192. Replies for different ranges of one file therefore carry
		/// different IDs, which ReceiveData compares with the waiting read.
		/// </summary>
		Url ContentReadRequestUrl (FuseLogicalFile logicalFile, long offset, long length)
		{
			var sessionId = ReadRequestSessionId (logicalFile, ReadType.ReadContent, false);
			if (!string.IsNullOrEmpty (sessionId)) {
				var coder = new LogicalUrlCoder ();
				coder.Identifier = logicalFile.Identifier;
				coder.ResourcePath = logicalFile.ResourcePath.ToUnixPath ();
				coder.SessionId = string.Format("{0}-{1}", sessionId, offset);
				coder.Hostname = VolumeLabel;
				coder.Offset = offset;
				coder.Length = length;
				coder.FileSize = logicalFile.Filesize;
				return coder.Url;
			}
			return null;
		}

		/// <summary>
		/// Carries the offset, the chunk length and the file size; the data-less create passes 0
		/// for both offset and length.
		/// </summary>
		Url ContentWriteRequestUrl (FuseLogicalFile logicalFile, long offset, long length)
		{
			var sessionId = WriteRequestSessionId (logicalFile, WriteType.WriteContent);
			if (!string.IsNullOrEmpty (sessionId)) {
				var coder = new LogicalUrlCoder ();
				coder.Identifier = logicalFile.Identifier;
				coder.ResourcePath = logicalFile.ResourcePath.ToUnixPath ();
				coder.Offset = offset;
				coder.Length = length;
				coder.FileSize = logicalFile.Filesize;
				coder.SessionId = sessionId;
				coder.Hostname = VolumeLabel;
				return coder.Url;
			}
			return null;
		}

		Url DirectoryWriteRequestUrl (FuseLogicalFile logicalFile)
		{
			var sessionId = WriteRequestSessionId (logicalFile, WriteType.WriteDirectory);
			if (!string.IsNullOrEmpty (sessionId)) {
				var coder = new LogicalUrlCoder ();
				coder.Identifier = logicalFile.Identifier;
				coder.ResourcePath = logicalFile.ResourcePath.ToUnixPath ();
				coder.SessionId = sessionId;
				coder.Hostname = VolumeLabel;
				return coder.Url;
			}
			return null;
		}

		Url DeleteRequestUrl (FuseLogicalFile logicalFile)
		{
			var sessionId = DeleteRequestSessionId (logicalFile);
			if (!string.IsNullOrEmpty (sessionId)) {
				var coder = new LogicalUrlCoder ();
				coder.Identifier = logicalFile.Identifier;
				coder.ResourcePath = logicalFile.ResourcePath.ToUnixPath ();
				coder.SessionId = sessionId;
				coder.Hostname = VolumeLabel;
				return coder.Url;
			}
			return null;
		}

		/// <summary>
		/// exchangeData sets the URL's exchange flag. The path and size come from the source file,
		/// and the target is described in the metadata that UpdateAction builds.
		/// </summary>
		Url UpdateRequestUrl (FuseLogicalFile logicalFile, bool exchangeData)
		{
			var sessionId = UpdateRequestSessionId (logicalFile);
			if (!string.IsNullOrEmpty (sessionId)) {
				var coder = new LogicalUrlCoder ();
				coder.Identifier = logicalFile.Identifier;
				coder.ResourcePath = logicalFile.ResourcePath.ToUnixPath ();
				coder.FileSize = logicalFile.Filesize;
				coder.SessionId = sessionId;
				coder.Hostname = VolumeLabel;
				coder.ExchangeRequest = exchangeData;
				return coder.Url;
			}
			return null;
		}

		/// <summary>
		/// The URL and its session check are made when the task runs. When a request is sent,
		/// thumbnail work for every other directory is cancelled first; the trailing slash is
		/// trimmed so the path can match a directory key.
		/// </summary>
		Action MetadataReadAction (FuseLogicalFile logicalFile, bool mandatory, Dictionary<string, object> userInfo)
		{
			return delegate {
				var url = MetadataReadRequestUrl (logicalFile, mandatory);
				if (url != null) {
					var path = logicalFile.ResourcePath.PathByTrimmingTrailingSlash();
					CancelAllThumbnailRequestsExceptDirectory(path);

					if (appDelegate != null) appDelegate.FilesystemAppRequestsMetadata (this, url, userInfo);
				}
			};
		}

		/// <summary>
		/// Nothing is sent when the session check withholds an ID or the directory path is empty.
		/// Cloud and device files send the same request; the cloud case is only logged as well.
		/// </summary>
		Action ThumbnailReadAction (FuseLogicalFile logicalFile, string dirPath)
		{
			return delegate {
				var url = ThumbnailReadRequestUrl (logicalFile);
				if (url != null && !string.IsNullOrEmpty(dirPath)) {
					if (logicalFile.Cloud) {
						logger.Debug ("{0} will request thumbnail for cloud image ({1})", ToString (), logicalFile.ResourcePath);
						if (appDelegate != null) appDelegate.FilesystemAppRequestsThumbnail (this, url);
					} else {
						if (appDelegate != null) appDelegate.FilesystemAppRequestsThumbnail (this, url);
					}
				}
			};
		}

		/// <summary>
		/// Runs on the thread pool so the metadata request is not delayed. Keys are copied under
		/// the lock, so directories added meanwhile do not disturb the loop. For each other
		/// directory the cancel source is cancelled, so its queued thumbnail tasks do not start,
		/// and its group is emptied; the scheduler entry stays.
		/// </summary>
		void CancelAllThumbnailRequestsExceptDirectory(string path)
		{
			if (string.IsNullOrEmpty(path))
				return;

			Task.Run(() =>
			{
				var directories = new List<string>();
				lock(thumbnailRequestQueues)
				{
					directories = thumbnailRequestQueues.Keys.ToList();
				}
			
				foreach (var directory in directories)
				{
					// Ignores case, matching the comparer of the dictionaries.
					if (!directory.Equals(path, StringComparison.OrdinalIgnoreCase))
					{
						logger.Debug("will cancel all thumbnail request for directory ({0})", directory);
						// The cancelled source is removed, so thumbnails asked later for the
						// directory get a new one and run.
						RemoveThumbnailRequestCancelSource(directory);
			
						var group = ThumbnailRequestGroup(directory);
			
						if (group != null)
							group.LeaveAll();
					}
				}
			});
		}

		/// <summary>
		/// Unlike the other actions, this builds the URL with its new ID when the action is
		/// created, on the caller's thread, and not when the task runs. Cloud files are requested
		/// without waiting; device files block the task for up to timeout.
		/// </summary>
		Action ContentReadAction (FuseLogicalFile logicalFile, long offset, long length, TimeSpan timeout)
		{
			var url = ContentReadRequestUrl (logicalFile, offset, length);
		
			return delegate {
				if (url != null) {
					if (logicalFile.Cloud) {
						logger.Debug ("{0} will request content for cloud image ({1})", ToString (), logicalFile.ResourcePath);
						if (appDelegate != null) appDelegate.FilesystemAppRequestsContent (this, url);
					} else {
						if (appDelegate != null) {
							// The ID is stored and the group entered before the delegate is
							// called. A reply that arrives at once therefore finds the matching ID
							// and leaves a group that was already entered.
							readRequestGroupSessionId = new LogicalUrlCoder (url).SessionId;
							readRequestGroup.Enter ();
							appDelegate.FilesystemAppRequestsContent (this, url);
							var timedout = !readRequestGroup.Wait (timeout);
							// On timeout the read leaves the group itself and the drive is told
							// that this offset failed. A late ReceiveData for the same offset is
							// still passed on.
							if (timedout) {
								readRequestGroup.Leave ();
								logger.Warn ("{0} FAILED to receive content ({1}) offset ({2}) length ({3})", ToString (), logicalFile.ResourcePath, offset, length);
								filesystem.FailToReceiveContentDataForLogicalFile (logicalFile, offset);
                            }
                        }
					}
				}
			};
		}

		/// <summary>
		/// Runs on the file's write scheduler. The group getter creates a group when none exists,
		/// so the missing-group branch is taken only for an empty path. On timeout the write at
		/// this offset is reported failed, and the path's entries are dropped, which also cancels
		/// chunks still queued with its source.
		/// </summary>
		Action ContentWriteAction (FuseLogicalFile logicalFile, byte[] data, long offset, TimeSpan timeout) 
		{
			return delegate {
				var url = ContentWriteRequestUrl (logicalFile, offset, data.Length);
				if (url != null) {
					var writeGroup = ContentWriteRequestGroup (logicalFile.ResourcePath);
					if (writeGroup == null) {
						logger.Warn ("{0} will NOT write content ({1}) offset ({2}) length ({3}) due to missing group", ToString (), logicalFile.ResourcePath, offset, data.Length);
					}
					else {
						if (appDelegate != null) {
							writeGroup.Enter ();
							appDelegate.FilesystemAppRequestToCreateFile (this, data, url);
							logger.Debug ("{0} will wait ({1}) seconds for sending content ({2}) offset ({3}) length ({4})", ToString (), timeout.TotalSeconds, logicalFile.ResourcePath, offset, data.Length);
							var timedout = !writeGroup.Wait (timeout);
							if (timedout) {
								logger.Warn ("{0} FAILED to write content ({1}) offset ({2}) length ({3})", ToString (), logicalFile.ResourcePath, offset, data.Length);
								filesystem.DidFailToCreateLogicalFile (logicalFile, offset);
								RemoveContentWriteRequestGroup (logicalFile.ResourcePath);
								RemoveContentWriteRequestQueue (logicalFile.ResourcePath);
							}
						}
					}
				}
			};
		}

		/// <summary>
		/// Create without data: offset and length are 0 in the URL, and the wait uses the fixed
		/// thirty-second timeout. On timeout only the group is dropped; the scheduler and cancel
		/// source stay for the path.
		/// </summary>
		Action ContentWriteAction (FuseLogicalFile logicalFile)
		{
			return delegate {
				var url = ContentWriteRequestUrl (logicalFile, 0, 0);
				if (url != null) {
					var writeGroup = ContentWriteRequestGroup(logicalFile.ResourcePath);
					if (writeGroup == null) {
						logger.Warn("{0} will NOT write content ({1}) due to missing group", ToString(), logicalFile.ResourcePath);
					}
					else {
						if (appDelegate != null) {
							writeGroup.Enter();
							appDelegate.FilesystemAppRequestToCreateFile(this, url);

							var timedout = !writeGroup.Wait (WRITE_REQUEST_TIMEOUT_MS);
							if (timedout) {
								logger.Warn("{0} FAILED to write content ({1})", ToString(), logicalFile.ResourcePath);
								filesystem.DidFailToCreateLogicalFile(logicalFile);
								// The next write to the path starts with a fresh group.
								RemoveContentWriteRequestGroup(logicalFile.ResourcePath);
							}
						}
					}
				}
			};
		}

		/// <summary>
		/// Needs no group, because no reply is awaited here.
		/// </summary>
		Action DirectoryWriteAction (FuseLogicalFile logicalFile) 
		{
			return delegate {
				var url = DirectoryWriteRequestUrl (logicalFile);
				if (url != null) {
					if (appDelegate != null) appDelegate.FilesystemAppRequestToCreateDirectory (this, url);
				}
			};
		}

		Action ContentDeleteAction (FuseLogicalFile logicalFile)
		{
			return delegate {
				var url = DeleteRequestUrl (logicalFile);
				if (url != null) {
					if (appDelegate != null) appDelegate.FilesystemAppRequestToDeleteFile (this, url);
				}
			};
		}

		/// <summary>
		/// Built with the same DeleteRequestUrl as file deletes, so it uses the shared delete
		/// session ID; only the delegate call differs.
		/// </summary>
		Action DirectoryDeleteAction (FuseLogicalFile logicalFile)
		{
			return delegate {
				var url = DeleteRequestUrl (logicalFile);
				if (url != null) {
					if (appDelegate != null) appDelegate.FilesystemAppRequestToDeleteDirectory (this, url);
				}
			};
		}

		/// <summary>
		/// The URL names the source file, and the metadata sent with it names the target by
		/// identifier, Unix path and size.
		/// </summary>
		Action UpdateAction (FuseLogicalFile from, FuseLogicalFile to, bool exchangeData)
		{
			return delegate {
				var url = UpdateRequestUrl (from, exchangeData);
				if (url != null) {
					if (appDelegate != null) {
						var metadata = new FileMetadata ();
						metadata.Identifier = to.Identifier;
						metadata.ResourcePath = to.ResourcePath.ToUnixPath ();
						metadata.FileSize = to.Filesize;
						appDelegate.FilesystemAppRequestToUpdateFile (this, metadata, url);
					}
				}
			};
		}

		/// <summary>
		/// Removes only the map entry; an action already holding the group keeps its reference.
		/// </summary>
		void RemoveContentWriteRequestGroup(string key)
		{
			if (string.IsNullOrEmpty(key))
				return;
				
			lock (contentWriteRequestGroups)
			{
				contentWriteRequestGroups.Remove(key);
			}
		}

		/// <summary>
		/// Get-or-create under the map's lock, so two threads asking for the same path receive the
		/// same group. It returns null only for a null or empty key.
		/// </summary>
		DispatchGroup ContentWriteRequestGroup(string key)
		{
			if (string.IsNullOrEmpty(key))
				return null;
				
			lock (contentWriteRequestGroups)
			{
				DispatchGroup group = null;
				contentWriteRequestGroups.TryGetValue(key, out group);
				if (group == null)
				{
					group = new DispatchGroup();
					contentWriteRequestGroups.Set(key, group);
				}

				return group;
			}
		}

		/// <summary>
		/// Takes the queue lock and then, inside RemoveContentWriteRequestCancelSource, the
		/// cancel-source lock. Tasks queued with the removed source and not yet started are
		/// cancelled.
		/// </summary>
		void RemoveContentWriteRequestQueue(string key)
		{
			if (string.IsNullOrEmpty(key))
				return;

			lock (contentWriteRequestQueues)
			{
				RemoveContentWriteRequestCancelSource(key);
				contentWriteRequestQueues.Remove(key);
			}
		}

		/// <summary>
		/// Each path gets its own scheduler, created with a concurrency argument of 1 on first use.
		/// </summary>
		QueuedTaskScheduler ContentWriteRequestQueue(string key)
		{
			if (string.IsNullOrEmpty(key))
				return null;
				
			lock (contentWriteRequestQueues)
			{
				QueuedTaskScheduler scheduler = null;
				contentWriteRequestQueues.TryGetValue(key, out scheduler);
				if (scheduler == null)
				{
					scheduler = new QueuedTaskScheduler(TaskScheduler.Default, 1);
					contentWriteRequestQueues.Set(key, scheduler);
				}

				return scheduler;
			}
		}

		/// <summary>
		/// Cancels the source before removing it, and the next request for the path creates a new,
		/// uncancelled source.
		/// </summary>
		void RemoveContentWriteRequestCancelSource(string key)
		{
			if (string.IsNullOrEmpty(key))
				return;

			lock (contentWriteRequestCancelSources)
			{
				TaskCancellationSource cancelSource = null;
				if (contentWriteRequestCancelSources.TryGetValue(key, out cancelSource))
					cancelSource.Cancel();

				contentWriteRequestCancelSources.Remove(key);
			}
		}

		/// <summary>
		/// Get-or-create, like the group getter. Callers read Token from the result without a null
		/// check, so they must pass a non-empty path.
		/// </summary>
		TaskCancellationSource ContentWriteRequestCancelSource(string key)
		{
			if (string.IsNullOrEmpty(key))
				return null;
			
			lock (contentWriteRequestCancelSources)
			{
				TaskCancellationSource cancelSource = null;
				contentWriteRequestCancelSources.TryGetValue(key, out cancelSource);
				if (cancelSource == null)
				{
					cancelSource = new TaskCancellationSource();
					contentWriteRequestCancelSources.Set(key, cancelSource);
				}
			
				return cancelSource;
			}
		}

		void RemoveThumbnailRequestGroup(string key)
		{
			if (string.IsNullOrEmpty(key))
				return;
			
			lock (thumbnailRequestGroups)
			{
				thumbnailRequestGroups.Remove(key);
			}
		}

		/// <summary>
		/// Asking for a directory that has no group creates one; UnreceiveThumbnail and
		/// CancelAllThumbnailRequestsExceptDirectory both go through here.
		/// </summary>
		DispatchGroup ThumbnailRequestGroup(string key)
		{
			if (string.IsNullOrEmpty(key))
				return null;
				
			lock (thumbnailRequestGroups)
			{
				DispatchGroup group = null;
				thumbnailRequestGroups.TryGetValue(key, out group);
				if (group == null)
				{
					group = new DispatchGroup();
					thumbnailRequestGroups.Set(key, group);
				}
				
				return group;
			}
		}

		/// <summary>
		/// Same lock order as RemoveContentWriteRequestQueue: the queue map first, then the
		/// cancel-source map.
		/// </summary>
		void RemoveThumbnailRequestQueue(string key)
		{
			if (string.IsNullOrEmpty(key))
				return;
			
			lock (thumbnailRequestQueues)
			{
				RemoveThumbnailRequestCancelSource(key);
				thumbnailRequestQueues.Remove(key);
			}
		}

		/// <summary>
		/// One scheduler per directory, created with a concurrency argument of 1 on the first
		/// thumbnail request for it.
		/// </summary>
		QueuedTaskScheduler ThumbnailRequestQueue(string key)
		{
			if (string.IsNullOrEmpty(key))
				return null;
				
			lock (thumbnailRequestQueues)
			{
				QueuedTaskScheduler scheduler = null;
				thumbnailRequestQueues.TryGetValue(key, out scheduler);
				if (scheduler == null)
				{
					scheduler = new QueuedTaskScheduler(TaskScheduler.Default, 1);
					thumbnailRequestQueues.Set(key, scheduler);
				}
				
				return scheduler;
			}
		}

		void RemoveThumbnailRequestCancelSource(string key)
		{
			if (string.IsNullOrEmpty(key))
				return;
			
			lock (thumbnailRequestCancelSources)
			{
				TaskCancellationSource cancelSource = null;
				if (thumbnailRequestCancelSources.TryGetValue(key, out cancelSource))
					cancelSource.Cancel();
				
				thumbnailRequestCancelSources.Remove(key);
			}
		}

		/// <summary>
		/// Get-or-create; the caller reads Token directly, relying on the non-empty directory check
		/// made before.
		/// </summary>
		TaskCancellationSource ThumbnailRequestCancelSource(string key)
		{
			if (string.IsNullOrEmpty(key))
				return null;
			
			lock (thumbnailRequestCancelSources)
			{
				TaskCancellationSource cancelSource = null;
				thumbnailRequestCancelSources.TryGetValue(key, out cancelSource);
				if (cancelSource == null)
				{
					cancelSource = new TaskCancellationSource();
					thumbnailRequestCancelSources.Set(key, cancelSource);
				}
				
				return cancelSource;
			}
		}

		#region IFuseFilesystem implementation

		/// <summary>
		/// Passes the mount result and its error text to the delegate, when one is attached.
		/// </summary>
		void IFuseFilesystem.FuseFilesystemDidMount (FuseFilesystem filesystem, string error)
		{
			if (appDelegate != null)
				appDelegate.FilesystemAppDidMount (this, error);
		}

		void IFuseFilesystem.FuseFilesystemDidUnmount (FuseFilesystem filesystem, string error)
		{
			if (appDelegate != null)
				appDelegate.FilesystemAppDidUnmount (this, error);
		}

		/// <summary>
		/// Converts the storage URI to a local path. A null URI, or one whose LocalPath throws (a
		/// relative URI does), gives an empty string.
		/// </summary>
		string IFuseFilesystem.FuseFilesystemFilePathForLogicalFile (FuseFilesystem filesystem, FuseLogicalFile logicalFile)
		{
			var fileUri = StorageManager.Instance.FileUriForLogicalFile (logicalFile, VolumeUuid, false);
			var filePath = string.Empty;
			try
			{
				if (fileUri != null)
					filePath = fileUri.LocalPath;
			}
			catch (Exception e)
			{
				logger.Warn("{0} FAILED to get file path for ({1}) due to {2}", ToString(), logicalFile.ToString(), e.Message);
			}
			return filePath;
		}

		/// <summary>
		/// Queued on the very-high read queue with the read token; appDelegate is checked here and
		/// again when the action runs.
		/// </summary>
		void IFuseFilesystem.FuseFilesystemRequestMetadataForLogicalDirectory (FuseFilesystem filesystem, FuseLogicalFile logicalFile, bool mandatory, Dictionary<string, object> userInfo)
		{
			if (appDelegate != null) {

				Task.Factory.StartNew(MetadataReadAction(logicalFile, mandatory, userInfo),
				                      readRequestCancelSource.Token,
				                      TaskCreationOptions.None, 
				                      veryHighPriorityReadRequestQueue);
			}
		}

		/// <summary>
		/// The body is empty; thumbnails are queued only through the single-file request below.
		/// </summary>
		void IFuseFilesystem.FuseFilesystemRequestThumbnailForLogicalFiles (FuseFilesystem filesystem, List<FuseLogicalFile> logicalFiles)
		{
		}

		/// <summary>
		/// Each thumbnail task uses its directory's scheduler and cancel source, so a later
		/// metadata read of another directory can cancel it. An empty directory path is logged and
		/// dropped, which also keeps the getters from returning null.
		/// </summary>
		void IFuseFilesystem.FuseFilesystemRequestThumbnailForLogicalFile (FuseFilesystem filesystem, FuseLogicalFile logicalFile)
		{
			if (appDelegate != null)
			{
				var directoryPath = logicalFile.ResourcePath.GetWindowsDirectoryPath();
				if (string.IsNullOrEmpty (directoryPath))
				{
					logger.Error ("Failed to request thumbnail for logical file ({0}) due to directory path is empty", logicalFile.ResourcePath);
				}
				else
				{
					var scheduler = ThumbnailRequestQueue(directoryPath);
					var cancelSource = ThumbnailRequestCancelSource(directoryPath);
					Task.Factory.StartNew(ThumbnailReadAction(logicalFile, directoryPath),
					                                              cancelSource.Token,
					                                              TaskCreationOptions.None,
					                                              scheduler);
				}
			}
		}

		/// <summary>
		/// RequestContentPriority.HighPriority picks the high read queue, and any other value the
		/// normal one; both use the read token.
		/// </summary>
		void IFuseFilesystem.FuseFilesystemRequestContentForLogicalFile (FuseFilesystem filesystem, FuseLogicalFile logicalFile, long offset, long length, TimeSpan timeout, RequestContentPriority priority)
		{
			if (appDelegate != null)
			{
				Task.Factory.StartNew (ContentReadAction (logicalFile, offset, length, timeout),
				                       readRequestCancelSource.Token, 
				                       TaskCreationOptions.None, 
				                       priority == RequestContentPriority.HighPriority ? highPriorityReadRequestQueue : normalPriorityReadRequestQueue);
			}
		}

		/// <summary>
		/// Chunks for one path are queued on that path's scheduler with its cancel source, so a
		/// timeout or a failed create can cancel the chunks still waiting.
		/// </summary>
		void IFuseFilesystem.FuseFilesystemRequestToCreateLogicalFile (FuseFilesystem filesystem, FuseLogicalFile logicalFile, byte[] withData, long atOffset, TimeSpan timeout)
		{
			if (appDelegate != null) {
				var writeScheduler = ContentWriteRequestQueue (logicalFile.ResourcePath);
				var cancelSource = ContentWriteRequestCancelSource (logicalFile.ResourcePath);
				Task.Factory.StartNew (ContentWriteAction (logicalFile, withData, atOffset, timeout),
									   cancelSource.Token, 
									   TaskCreationOptions.None, 
									   writeScheduler);
			}
		}

		void IFuseFilesystem.FuseFilesystemRequestToCreateLogicalFile (FuseFilesystem filesystem, FuseLogicalFile logicalFile)
		{
			if (appDelegate != null)
			{
				var writeScheduler = ContentWriteRequestQueue(logicalFile.ResourcePath);
				var cancelSource = ContentWriteRequestCancelSource(logicalFile.ResourcePath);
				Task.Factory.StartNew(ContentWriteAction(logicalFile),
				                      cancelSource.Token,
				                      TaskCreationOptions.None,
				                      writeScheduler);

			}
		}

		void IFuseFilesystem.FuseFilesystemRequestToDeleteLogicalFile (FuseFilesystem filesystem, FuseLogicalFile logicalFile)
		{
			if (appDelegate != null) {
				Task.Factory.StartNew (ContentDeleteAction (logicalFile),
				                       deleteRequestCancelSource.Token,
				                       TaskCreationOptions.None,
				                       deleteRequestQueue);
			}
		}

		void IFuseFilesystem.FuseFilesystemRequestToCreateLogicalDirectory (FuseFilesystem filesystem, FuseLogicalFile logicalFile)
		{
			if (appDelegate != null) {
				Task.Factory.StartNew (DirectoryWriteAction (logicalFile),
				                       directoryWriteRequestCancelSource.Token,
				                       TaskCreationOptions.None,
				                       directoryWriteRequestQueue);
			}
		}

		void IFuseFilesystem.FuseFilesystemRequestToDeleteLogicalDirectory (FuseFilesystem filesystem, FuseLogicalFile logicalFile)
		{
			if (appDelegate != null) {
				Task.Factory.StartNew (DirectoryDeleteAction (logicalFile),
				                       deleteRequestCancelSource.Token,
				                       TaskCreationOptions.None,
				                       deleteRequestQueue);
			}
		}

		/// <summary>
		/// Both branches send a plain update with the exchange flag off. When contents changed, the
		/// update is queued on the source path's write scheduler after that file's earlier writes,
		/// with its cancel source; otherwise it goes on the shared update queue.
		/// </summary>
		void IFuseFilesystem.FuseFilesystemRequestToUpdateLogicalFile (FuseFilesystem filesystem, FuseLogicalFile logical, FuseLogicalFile toLogicalFile, bool contentsModified)
		{
			if (appDelegate != null) {
				if (!contentsModified) {
					Task.Factory.StartNew (UpdateAction (logical, toLogicalFile, false),
					                       updateRequestCancelSource.Token,
					                       TaskCreationOptions.None,
					                       updateRequestQueue);
				} else {
					var writeScheduler = ContentWriteRequestQueue (logical.ResourcePath);
					var cancelSource = ContentWriteRequestCancelSource (logical.ResourcePath);
					Task.Factory.StartNew (UpdateAction (logical, toLogicalFile, false),
					                       cancelSource.Token,
					                       TaskCreationOptions.None,
					                       writeScheduler);
				}
			}
		}

		/// <summary>
		/// Queued without checking appDelegate here; the action checks it when it runs. This is the
		/// only caller that sets the exchange flag.
		/// </summary>
		void IFuseFilesystem.FuseFilesystemRequestToExchangeDataBetweenLogicalFile (FuseLogicalFile logicalFile1, FuseLogicalFile logicalFile2)
		{
			Task.Factory.StartNew (UpdateAction (logicalFile1, logicalFile2, true),
			                       updateRequestCancelSource.Token,
			                       TaskCreationOptions.None,
			                       updateRequestQueue);
		}

		/// <summary>
		/// Returns an empty string when no delegate is attached.
		/// </summary>
		string IFuseFilesystem.FuseFilesystemVolumeIconPath (FuseFilesystem filesystem)
		{
			if (appDelegate != null)
				return appDelegate.VolumeIconPathForFilesystemApp (this);
			return string.Empty;
		}
		/// <summary>
		/// Both delete-confirmation notices have empty bodies and take no action.
		/// </summary>
		void IFuseFilesystem.FuseFilesystemBeginToWaitForDeleteConfirmationForLogicalFile (FuseFilesystem filesystem, FuseLogicalFile logicalFile)
		{
		}
		void IFuseFilesystem.FuseFilesystemEndToWaitForDeleteConfirmationForLogicalFile (FuseFilesystem filesystem, FuseLogicalFile logicalFile, bool cancel)
		{
		}

		/// <summary>
		/// The URL is built without a session ID, unlike the disallow notice below, which carries a
		/// new GUID.
		/// </summary>
		void IFuseFilesystem.FuseFilesystemWillAllowReadOnLogicalFile (FuseFilesystem filesystem, FuseLogicalFile logicalFile)
		{
			var coder = new LogicalUrlCoder ();
			coder.Identifier = logicalFile.Identifier;
			coder.ResourcePath = logicalFile.ResourcePath.ToUnixPath ();
			coder.Hostname = VolumeLabel;
			if (appDelegate != null)
				appDelegate.FilesystemAppWillAllowRead (this, coder.Url);
		}

		void IFuseFilesystem.FuseFilesystemWillNotAllowReadOnLogicalFile (FuseFilesystem filesystem, FuseLogicalFile logicalFile)
		{
			var coder = new LogicalUrlCoder ();
			coder.Identifier = logicalFile.Identifier;
			coder.ResourcePath = logicalFile.ResourcePath.ToUnixPath ();
			coder.Hostname = VolumeLabel;
			coder.SessionId = Guid.NewGuid ().ToString ();
			if (appDelegate != null)
				appDelegate.FilesystemAppWillDisallowRead (this, coder.Url);
		}


		#endregion
	}
}
