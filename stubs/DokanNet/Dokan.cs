// Stand-in for the Dokan user-mode filesystem driver (DokanNet 1.1.0 shape): only the members AirMount uses.
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.AccessControl;
using System.Threading;

namespace DokanNet
{
	/// <summary>
	/// NTSTATUS codes, with their Windows values.
	/// </summary>
	public enum NtStatus : long
	{
		Success = 0,
		Unsuccessful = 0xC0000001,
		NotImplemented = 0xC0000002,
		AccessDenied = 0xC0000022,
		ObjectNameNotFound = 0xC0000034,
		ObjectNameCollision = 0xC0000035,
		ObjectPathNotFound = 0xC000003A,
		DirectoryNotEmpty = 0xC0000101,
		NotADirectory = 0xC0000103
	}

	/// <summary>
	/// The results an operation returns, by meaning.
	/// </summary>
	public static class DokanResult
	{
		public const NtStatus Success = NtStatus.Success;
		public const NtStatus Error = NtStatus.Unsuccessful;
		public const NtStatus NotImplemented = NtStatus.NotImplemented;
		public const NtStatus AccessDenied = NtStatus.AccessDenied;
		public const NtStatus FileNotFound = NtStatus.ObjectNameNotFound;
		public const NtStatus PathNotFound = NtStatus.ObjectPathNotFound;
		public const NtStatus FileExists = NtStatus.ObjectNameCollision;
		public const NtStatus AlreadyExists = NtStatus.ObjectNameCollision;
		public const NtStatus DirectoryNotEmpty = NtStatus.DirectoryNotEmpty;
		public const NtStatus NotADirectory = NtStatus.NotADirectory;
	}

	[Flags]
	public enum FileSystemFeatures : uint
	{
		CaseSensitiveSearch = 1,
		CasePreservedNames = 2,
		UnicodeOnDisk = 4
	}

	/// <summary>
	/// Mount options; None mounts with the driver's defaults.
	/// </summary>
	[Flags]
	public enum DokanOptions : long
	{
		None = 0
	}

	/// <summary>
	/// The access rights a caller asks for when opening a file.
	/// </summary>
	[Flags]
	public enum FileAccess : long
	{
		WriteData = 2,
		AppendData = 4,
		GenericWrite = 1L << 30
	}

	/// <summary>
	/// Per-open state the driver hands to every operation on the same handle.
	/// </summary>
	public sealed class DokanFileInfo
	{
		public bool IsDirectory { get; set; }

		/// <summary>
		/// Free for the filesystem to keep its own handle state between calls.
		/// </summary>
		public object Context { get; set; }

		/// <summary>
		/// Set when the file is to be deleted once its last handle is cleaned up.
		/// </summary>
		public bool DeleteOnClose { get; set; }
	}

	public struct FileInformation
	{
		public string FileName { get; set; }
		public FileAttributes Attributes { get; set; }
		public DateTime? CreationTime { get; set; }
		public DateTime? LastAccessTime { get; set; }
		public DateTime? LastWriteTime { get; set; }
		public long Length { get; set; }
	}

	public class DokanException : Exception
	{
		public DokanException(string message) : base(message)
		{
		}
	}

	/// <summary>
	/// The operations the driver calls on a mounted filesystem.
	/// </summary>
	public interface IDokanOperations
	{
		NtStatus CreateFile(string fileName, FileAccess access, FileShare share, FileMode mode, FileOptions options, FileAttributes attributes, DokanFileInfo info);
		void Cleanup(string fileName, DokanFileInfo info);
		void CloseFile(string fileName, DokanFileInfo info);
		NtStatus ReadFile(string fileName, byte[] buffer, out int bytesRead, long offset, DokanFileInfo info);
		NtStatus WriteFile(string fileName, byte[] buffer, out int bytesWritten, long offset, DokanFileInfo info);
		NtStatus FlushFileBuffers(string fileName, DokanFileInfo info);
		NtStatus GetFileInformation(string fileName, out FileInformation fileInfo, DokanFileInfo info);
		NtStatus FindFiles(string fileName, out IList<FileInformation> files, DokanFileInfo info);
		NtStatus FindFilesWithPattern(string fileName, string searchPattern, out IList<FileInformation> files, DokanFileInfo info);
		NtStatus SetFileAttributes(string fileName, FileAttributes attributes, DokanFileInfo info);
		NtStatus SetFileTime(string fileName, DateTime? creationTime, DateTime? lastAccessTime, DateTime? lastWriteTime, DokanFileInfo info);
		NtStatus DeleteFile(string fileName, DokanFileInfo info);
		NtStatus DeleteDirectory(string fileName, DokanFileInfo info);
		NtStatus MoveFile(string oldName, string newName, bool replace, DokanFileInfo info);
		NtStatus SetEndOfFile(string fileName, long length, DokanFileInfo info);
		NtStatus SetAllocationSize(string fileName, long length, DokanFileInfo info);
		NtStatus LockFile(string fileName, long offset, long length, DokanFileInfo info);
		NtStatus UnlockFile(string fileName, long offset, long length, DokanFileInfo info);
		NtStatus GetDiskFreeSpace(out long freeBytesAvailable, out long totalNumberOfBytes, out long totalNumberOfFreeBytes, DokanFileInfo info);
		NtStatus GetVolumeInformation(out string volumeLabel, out FileSystemFeatures features, out string fileSystemName, DokanFileInfo info);
		NtStatus GetFileSecurity(string fileName, out FileSystemSecurity security, AccessControlSections sections, DokanFileInfo info);
		NtStatus SetFileSecurity(string fileName, FileSystemSecurity security, AccessControlSections sections, DokanFileInfo info);
		NtStatus Mounted(DokanFileInfo info);
		NtStatus Unmounted(DokanFileInfo info);
		NtStatus FindStreams(string fileName, out IList<FileInformation> streams, DokanFileInfo info);
	}

	/// <summary>
	/// Mounts and unmounts filesystems. No driver is involved: a mount lasts from Mount until
	/// RemoveMountPoint for the same mount point, and the operations are called only with
	/// Mounted and Unmounted.
	/// </summary>
	public static class Dokan
	{
		static readonly Dictionary<string, ManualResetEventSlim> mounts = new Dictionary<string, ManualResetEventSlim>(StringComparer.OrdinalIgnoreCase);

		/// <summary>
		/// Calls Mounted, blocks until RemoveMountPoint(mountPoint), then calls Unmounted. Throws
		/// DokanException for an empty mount point or one that is already mounted.
		/// </summary>
		public static void Mount(this IDokanOperations operations, string mountPoint, DokanOptions mountOptions, int threadCount)
		{
			string key = Key(mountPoint);
			if (string.IsNullOrEmpty(key))
				throw new DokanException("Mount point is empty");

			var released = new ManualResetEventSlim(false);
			lock (mounts)
			{
				if (mounts.ContainsKey(key))
					throw new DokanException(string.Format("Mount point {0} is already mounted", mountPoint));
				mounts.Add(key, released);
			}

			try
			{
				operations.Mounted(new DokanFileInfo());
				released.Wait();
			}
			finally
			{
				lock (mounts)
				{
					ManualResetEventSlim current;
					if (mounts.TryGetValue(key, out current) && current == released)
						mounts.Remove(key);
				}
			}
			operations.Unmounted(new DokanFileInfo());
		}

		/// <summary>
		/// True when a Mount at this mount point was released.
		/// </summary>
		public static bool RemoveMountPoint(string mountPoint)
		{
			string key = Key(mountPoint);
			ManualResetEventSlim released;
			lock (mounts)
			{
				if (string.IsNullOrEmpty(key) || !mounts.TryGetValue(key, out released))
					return false;
				mounts.Remove(key);
			}
			released.Set();
			return true;
		}

		static string Key(string mountPoint)
		{
			return mountPoint == null ? null : mountPoint.TrimEnd('\\', '/');
		}
	}
}
