using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Elbenix.AirMount;
using Elbenix.AirMount.Core;
using Elbenix.Kit;

namespace AirMount.Tests
{
	/// <summary>
	/// Plays CoreWindows and the phone behind one volume, joined as CoreWindows joins them
	/// (new FuseFilesystem, new FilesystemApp with this as delegate). Every request is recorded with
	/// its decoded logical URL and answered from an in-memory table of the phone's items, on another
	/// thread, through the FilesystemApp members CoreWindows calls for the device's responses.
	/// </summary>
	sealed class PhoneFilesystemDouble : IFilesystemAppDelegate, IDisposable
	{
		public static readonly TimeSpan Wait = TimeSpan.FromSeconds(5);
		const FilesystemPermission Everything = FilesystemPermission.ReadAccess | FilesystemPermission.DirectoryAdd |
			FilesystemPermission.FileAdd | FilesystemPermission.Delete | FilesystemPermission.Rename |
			FilesystemPermission.FileEdit | FilesystemPermission.FileMove;
		static readonly TimeSpan RoundTrip = TimeSpan.FromMilliseconds(20);
		static readonly DateTime Date = new DateTime(2021, 6, 1, 12, 0, 0, DateTimeKind.Local);

		public enum Call { Mounted, Unmounted, Metadata, Content, Create, Upload, CreateDirectory, Delete, DeleteDirectory, Update, Thumbnail }

		public sealed class Request
		{
			public Call Call;
			public LogicalUrlCoder Url;
			public byte[] Data;
			public FileMetadata Metadata;
			public string Error;
		}

		sealed class Item
		{
			public string Identifier;
			public bool IsDirectory;
			public long Size;
			public byte[] Content;
		}

		readonly Dictionary<string, Item> items = new Dictionary<string, Item>();
		readonly List<Request> requests = new List<Request>();
		int lastIdentifier;

		public string Uuid { get; } = Guid.NewGuid().ToString();
		public string Label { get; }
		public FuseFilesystem Filesystem { get; }
		public FilesystemApp App { get; }

		/// <summary>
		/// When set, creates, uploads, deletes and updates are answered with the device's failure.
		/// </summary>
		public bool Refuse { get; set; }

		/// <summary>
		/// A phone with the given name, or with a name of its own.
		/// </summary>
		public PhoneFilesystemDouble(string label = null)
		{
			Label = label ?? "Phone-" + Guid.NewGuid().ToString("N").Substring(0, 8);
			Filesystem = new FuseFilesystem(Uuid, Label);
			App = new FilesystemApp(Filesystem, this);
		}

		public void Dispose()
		{
			if (Sent(Call.Mounted, 0).Count > Sent(Call.Unmounted, 0).Count)
				App.Unmount();
			File.Delete(Path.Combine(StorageManager.Instance.CachesStoragePath, Uuid));
			DeleteFolder(Path.Combine(StorageManager.Instance.PrivateStoragePath, "files", Uuid));
			DeleteFolder(Filesystem.VolumePath);
		}

		static void DeleteFolder(string path)
		{
			try
			{
				if (Directory.Exists(path))
					Directory.Delete(path, true);
			}
			catch (IOException)
			{
				// a late answer may still be writing the cache
			}
		}

		/// <summary>
		/// Puts an item on the phone: a path ending in '/' is a folder; a file listed with a size but
		/// no content is one whose content never comes.
		/// </summary>
		public string Add(string path, byte[] content = null, long size = 0)
		{
			var item = new Item
			{
				Identifier = NewIdentifier(),
				IsDirectory = path.EndsWith("/"),
				Content = content,
				Size = content?.Length ?? size
			};
			lock (items)
			{
				items[Key(path)] = item;
			}
			return item.Identifier;
		}

		/// <summary>
		/// The requests of one kind, once at least the given number came (or the wait ran out).
		/// </summary>
		public List<Request> Sent(Call call, int atLeast = 1)
		{
			var deadline = DateTime.UtcNow + Wait;
			lock (requests)
			{
				while (true)
				{
					var found = requests.Where(r => r.Call == call).ToList();
					var left = deadline - DateTime.UtcNow;
					if (found.Count >= atLeast || left <= TimeSpan.Zero)
						return found;
					Monitor.Wait(requests, left);
				}
			}
		}

		public string IdentifierOf(string path)
		{
			lock (items)
			{
				Item item;
				return items.TryGetValue(Key(path), out item) ? item.Identifier : null;
			}
		}

		public byte[] ContentOf(string path)
		{
			lock (items)
			{
				return items[Key(path)].Content;
			}
		}

		string NewIdentifier()
		{
			return "item-" + Interlocked.Increment(ref lastIdentifier);
		}

		static string Key(string path)
		{
			var key = path.TrimEnd('/');
			return key.Length == 0 ? "/" : key;
		}

		static string ParentKey(string key)
		{
			int index = key.LastIndexOf('/');
			return index <= 0 ? "/" : key.Substring(0, index);
		}

		static FileMetadata MetadataOf(string key, Item item)
		{
			return new FileMetadata
			{
				Identifier = item.Identifier,
				ResourcePath = item.IsDirectory ? key + "/" : key,
				FileSize = item.Size,
				Permission = Everything,
				CreationDate = Date,
				ModificationDate = Date
			};
		}

		LogicalUrlCoder Record(Call call, Url url, byte[] data = null, FileMetadata metadata = null, string error = null)
		{
			var coder = url == null ? null : new LogicalUrlCoder(url);
			lock (requests)
			{
				requests.Add(new Request { Call = call, Url = coder, Data = data, Metadata = metadata, Error = error });
				Monitor.PulseAll(requests);
			}
			return coder;
		}

		/// <summary>
		/// Answers as a response from the network comes: after a round trip, on another thread.
		/// </summary>
		static void Answer(Action answer)
		{
			Task.Run(async () =>
			{
				await Task.Delay(RoundTrip);
				answer();
			});
		}

		/// <summary>
		/// The create response: the new item's metadata, or the device's error.
		/// </summary>
		void AnswerCreate(Url url, LogicalUrlCoder coder)
		{
			if (Refuse)
			{
				Answer(() => App.DidNotCreateFile(url));
				return;
			}

			FileMetadata metadata;
			lock (items)
			{
				var key = Key(coder.ResourcePath);
				var item = new Item { Identifier = NewIdentifier(), IsDirectory = coder.IsDirectory, Content = new byte[0] };
				items[key] = item;
				metadata = MetadataOf(key, item);
			}
			Answer(() =>
			{
				if (coder.IsDirectory)
					App.DidCreateDirectory(metadata, url);
				else
					App.DidCreateFile(metadata, url);
			});
		}

		void AnswerDelete(Url url, LogicalUrlCoder coder)
		{
			FileMetadata metadata;
			lock (items)
			{
				var key = Key(coder.ResourcePath);
				metadata = MetadataOf(key, items[key]);
				if (!Refuse)
				{
					foreach (var removed in items.Keys.Where(k => k == key || k.StartsWith(key + "/")).ToList())
						items.Remove(removed);
				}
			}
			if (Refuse)
				Answer(() => App.DidNotDeleteFile(metadata, url));
			else
				Answer(() => App.DidDeleteFile(metadata, url));
		}

		#region IFilesystemAppDelegate

		public void FilesystemAppDidMount(FilesystemApp filesystemApp, string error)
		{
			Record(Call.Mounted, null, error: error);
		}

		public void FilesystemAppDidUnmount(FilesystemApp filesystemApp, string error)
		{
			Record(Call.Unmounted, null, error: error);
		}

		/// <summary>
		/// The read response: one metadata per item in the folder, then the empty response that ends
		/// the listing.
		/// </summary>
		public void FilesystemAppRequestsMetadata(FilesystemApp filesystemApp, Url logicalUrl, Dictionary<string, object> userInfo)
		{
			var coder = Record(Call.Metadata, logicalUrl);
			List<FileMetadata> listing;
			lock (items)
			{
				var folder = Key(coder.ResourcePath);
				listing = items.Where(entry => entry.Key != "/" && ParentKey(entry.Key) == folder).Select(entry => MetadataOf(entry.Key, entry.Value)).ToList();
			}
			Answer(() =>
			{
				foreach (var metadata in listing)
					App.ReceiveMetadata(metadata, logicalUrl);
				App.ReceiveAllMetadata(logicalUrl);
			});
		}

		/// <summary>
		/// Thumbnails are recorded, not served.
		/// </summary>
		public void FilesystemAppRequestsThumbnail(FilesystemApp filesystemApp, Url logicalUrl)
		{
			Record(Call.Thumbnail, logicalUrl);
		}

		/// <summary>
		/// The phone sends the bytes asked for, up to the end of the file; a file without content
		/// is never sent.
		/// </summary>
		public void FilesystemAppRequestsContent(FilesystemApp filesystemApp, Url logicalUrl)
		{
			var coder = Record(Call.Content, logicalUrl);
			byte[] data = null;
			lock (items)
			{
				Item item;
				if (items.TryGetValue(Key(coder.ResourcePath), out item) && item.Content != null && coder.Offset < item.Content.Length)
					data = item.Content.Skip((int)coder.Offset).Take((int)coder.Length).ToArray();
			}
			if (data != null)
				Answer(() => App.ReceiveData(data, logicalUrl));
		}

		public void FilesystemAppRequestToCreateFile(FilesystemApp filesystemApp, Url logicalUrl)
		{
			AnswerCreate(logicalUrl, Record(Call.Create, logicalUrl));
		}

		/// <summary>
		/// The data sent for a file: the phone writes it at the offset; the transfer's result comes
		/// back as CoreWindows.SendFileDataToDevice reports it.
		/// </summary>
		public void FilesystemAppRequestToCreateFile(FilesystemApp filesystemApp, byte[] data, Url logicalUrl)
		{
			var coder = Record(Call.Upload, logicalUrl, data);
			if (Refuse)
			{
				Answer(() => App.DidNotCreateFile(logicalUrl, "refused"));
				return;
			}

			lock (items)
			{
				var item = items[Key(coder.ResourcePath)];
				var content = item.Content ?? new byte[0];
				if (content.Length < coder.Offset + data.Length)
					Array.Resize(ref content, (int)coder.Offset + data.Length);
				Array.Copy(data, 0, content, coder.Offset, data.Length);
				item.Content = content;
				item.Size = content.Length;
			}
			Answer(() => App.DidCreateFile(logicalUrl));
		}

		public void FilesystemAppRequestToCreateDirectory(FilesystemApp filesystemApp, Url logicalUrl)
		{
			AnswerCreate(logicalUrl, Record(Call.CreateDirectory, logicalUrl));
		}

		public void FilesystemAppRequestToDeleteFile(FilesystemApp filesystemApp, Url logicalUrl)
		{
			AnswerDelete(logicalUrl, Record(Call.Delete, logicalUrl));
		}

		public void FilesystemAppRequestToDeleteDirectory(FilesystemApp filesystemApp, Url logicalUrl)
		{
			AnswerDelete(logicalUrl, Record(Call.DeleteDirectory, logicalUrl));
		}

		/// <summary>
		/// Moves the item (and what a folder holds) to the metadata's path and size, cutting a file's
		/// content to that size; the answer carries the item's metadata after the update, or before
		/// it when refused.
		/// </summary>
		public void FilesystemAppRequestToUpdateFile(FilesystemApp filesystemApp, FileMetadata metadata, Url logicalUrl)
		{
			FileMetadata answer;
			lock (items)
			{
				// recorded under the lock, so whoever sees the request sees the update applied
				var coder = Record(Call.Update, logicalUrl, metadata: metadata);
				var from = Key(coder.ResourcePath);
				var to = Key(metadata.ResourcePath);
				var item = items[from];
				if (!Refuse)
				{
					foreach (var moved in items.Keys.Where(k => k == from || k.StartsWith(from + "/")).ToList())
					{
						var entry = items[moved];
						items.Remove(moved);
						items[to + moved.Substring(from.Length)] = entry;
					}
					if (!item.IsDirectory)
					{
						item.Size = metadata.FileSize;
						if (item.Content != null)
							Array.Resize(ref item.Content, (int)item.Size);
					}
				}
				answer = MetadataOf(Refuse ? from : to, item);
			}
			if (Refuse)
				Answer(() => App.DidNotUpdateFile(answer, logicalUrl));
			else
				Answer(() => App.DidUpdateFile(answer, logicalUrl));
		}

		public string VolumeIconPathForFilesystemApp(FilesystemApp filesystemApp)
		{
			return null;
		}

		/// <summary>
		/// The photo-access limit is CoreWindows' own matter; the phone takes no part in it.
		/// </summary>
		public void FilesystemAppWillAllowRead(FilesystemApp filesystemApp, Url logicalUrl)
		{
		}

		public void FilesystemAppWillDisallowRead(FilesystemApp filesystemApp, Url logicalUrl)
		{
		}

		#endregion
	}
}
