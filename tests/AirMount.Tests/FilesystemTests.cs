/*
 * Tests drive the mounted drive's IDokanOperations directly, the way Dokan calls it, against
 * PhoneFilesystemDouble, which serves files from memory and records each request it receives by
 * call kind. Helpers wrap every call that may wait for the phone in Within, so a hang fails the
 * test instead of stalling it, and Open then Close follow Dokan's order of CreateFile, Cleanup,
 * CloseFile. Each test adds files to the double, performs an operation, then checks the requests
 * sent (paths with a trailing slash for folders, identifiers, offsets, lengths, metadata) and the
 * double's resulting content. The collection keeps these tests from running at once.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using DokanNet;
using Elbenix.Kit;
using Xunit;
using static AirMount.Tests.PhoneFilesystemDouble;
using DokanAccess = DokanNet.FileAccess;

namespace AirMount.Tests
{
	/// <summary>
	/// The mounted drive as Dokan drives it: IDokanOperations calls on the FuseFilesystem, served
	/// by PhotoFilesystem through FilesystemApp and the phone double.
	/// </summary>
	[Collection("Mounted drive")]
	public sealed class FilesystemTests : IDisposable
	{
		readonly PhoneFilesystemDouble phone = new PhoneFilesystemDouble();
		/// <summary>
		/// The filesystem under test, seen only through its Dokan interface.
		/// </summary>
		IDokanOperations Dokan => phone.Filesystem;

		public void Dispose()
		{
			phone.Dispose();
		}

		/// <summary>
		/// Runs a call that waits for the phone, failing the test when it does not return in time.
		/// </summary>
		static T Within<T>(Func<T> call, TimeSpan? wait = null)
		{
			// On a worker task, so a call blocked on the phone cannot block the test thread; after
			// a failed wait the task simply keeps running.
			var task = Task.Run(call);
			Assert.True(task.Wait(wait ?? PhoneFilesystemDouble.Wait), "the call did not return in time");
			// Task.Result rethrows a failure of the call wrapped in AggregateException.
			return task.Result;
		}

		static void Within(Action call)
		{
			// Adapts an action to the function form so it shares the same deadline.
			Within(() => { call(); return true; });
		}

		NtStatus Open(string path, FileMode mode, DokanFileInfo info, DokanAccess access = 0)
		{
			// Access defaults to no flags, which is how the tests open files for reading only.
			return Within(() => Dokan.CreateFile(path, access, FileShare.ReadWrite, mode, FileOptions.None, FileAttributes.Normal, info));
		}

		List<FileInformation> List(string path, IDokanOperations volume = null)
		{
			IList<FileInformation> files = null;
			// Pattern "*" lists every entry; the listing is read from the out parameter once the
			// call returns.
			Assert.Equal(DokanResult.Success, Within(() => (volume ?? Dokan).FindFilesWithPattern(path, "*", out files, new DokanFileInfo())));
			return files.ToList();
		}

		NtStatus Information(string path, out FileInformation information)
		{
			// An out parameter cannot be assigned inside a lambda, so the result goes through a
			// local.
			FileInformation found = default(FileInformation);
			var status = Within(() => Dokan.GetFileInformation(path, out found, new DokanFileInfo()));
			information = found;
			return status;
		}

		void Close(string path, DokanFileInfo info)
		{
			// Cleanup may wait for the phone, for example to finish an upload or a delete, so it
			// runs under Within; CloseFile follows directly.
			Within(() => Dokan.Cleanup(path, info));
			Dokan.CloseFile(path, info);
		}

		static string[] Paths(IEnumerable<Request> requests)
		{
			return requests.Select(r => r.Url.ResourcePath).ToArray();
		}

		[Fact]
		public void MountAndUnmountReachTheDelegate()
		{
			phone.App.Mount();
			var mounted = phone.Sent(Call.Mounted);

			phone.App.Unmount();
			var unmounted = phone.Sent(Call.Unmounted);

			Assert.Null(Assert.Single(mounted).Error);
			Assert.Null(Assert.Single(unmounted).Error);
		}

		[Fact]
		public void ListingAFolderAsksThePhoneOnceAndListsWhatItReturned()
		{
			var dcim = phone.Add("/DCIM/");
			phone.Add("/DCIM/a.jpg", new byte[10]);
			phone.Add("/DCIM/Trip/");
			phone.Add("/Camera/");

			var first = List(@"\DCIM");
			var second = List(@"\DCIM");

			// Two listings but a single Metadata request for the folder: the second listing is
			// served without asking again.
			var request = Assert.Single(phone.Sent(Call.Metadata), r => r.Url.ResourcePath == "/DCIM/");
			Assert.Equal(dcim, request.Url.Identifier);
			// The request names the folder's identifier and has the phone's label as host.
			Assert.Equal(phone.Label, request.Url.Hostname);
			foreach (var files in new[] { first, second })
			{
				var file = Assert.Single(files, f => f.FileName == "a.jpg");
				var folder = Assert.Single(files, f => f.FileName == "Trip");
				// Only the direct entries are listed: the file and the subfolder, not the other
				// top-level folder.
				Assert.Equal(2, files.Count);
				Assert.Equal(10, file.Length);
				Assert.False(file.Attributes.HasFlag(FileAttributes.Directory));
				Assert.True(folder.Attributes.HasFlag(FileAttributes.Directory));
			}
		}

		[Fact]
		public void ReadingAFileRequestsTheOffsetAndReturnsThePhonesBytes()
		{
			phone.Add("/DCIM/");
			var identifier = phone.Add("/DCIM/a.jpg", Encoding.ASCII.GetBytes("0123456789"));
			var info = new DokanFileInfo();
			var buffer = new byte[6];
			int bytesRead = 0;

			Assert.Equal(DokanResult.Success, Open(@"\DCIM\a.jpg", FileMode.Open, info));
			// Reads 6 bytes from offset 4 of "0123456789", which should give "456789".
			var status = Within(() => Dokan.ReadFile(@"\DCIM\a.jpg", buffer, out bytesRead, 4, info));
			Close(@"\DCIM\a.jpg", info);

			Assert.Equal(DokanResult.Success, status);
			Assert.Equal("456789", Encoding.ASCII.GetString(buffer, 0, bytesRead));
			var request = Assert.Single(phone.Sent(Call.Content)).Url;
			Assert.Equal("/DCIM/a.jpg", request.ResourcePath);
			Assert.Equal(identifier, request.Identifier);
			Assert.Equal(4, request.Offset);
			// the file adapter reads ahead in chunks of up to 2 MiB, never less than was asked
			Assert.InRange(request.Length, buffer.Length, 2 * 1024 * 1024);
		}

		[Fact]
		public void CreatingAndWritingAFileSendsItsDataAndFinishesOnTheAnswers()
		{
			phone.Add("/DCIM/");
			var info = new DokanFileInfo();
			var data = Encoding.ASCII.GetBytes("hello");
			int written = 0;

			// Opening with CreateNew and write access creates a new file.
			Assert.Equal(DokanResult.Success, Open(@"\DCIM\new.txt", FileMode.CreateNew, info, DokanAccess.WriteData));
			Assert.Equal(DokanResult.Success, Within(() => Dokan.WriteFile(@"\DCIM\new.txt", data, out written, 0, info)));
			Close(@"\DCIM\new.txt", info);

			var create = Assert.Single(phone.Sent(Call.Create)).Url;
			Assert.Equal("/DCIM/new.txt", create.ResourcePath);
			// The create request has no identifier yet; the phone assigns one in its answer.
			Assert.Null(create.Identifier);
			var upload = Assert.Single(phone.Sent(Call.Upload));
			Assert.Equal("/DCIM/new.txt", upload.Url.ResourcePath);
			// The upload already uses the identifier the phone assigned, so the create answer had
			// to arrive before it.
			Assert.Equal(phone.IdentifierOf("/DCIM/new.txt"), upload.Url.Identifier);
			Assert.Equal(0, upload.Url.Offset);
			Assert.Equal(5, upload.Url.Length);
			Assert.Equal(data, upload.Data);
			var update = Assert.Single(phone.Sent(Call.Update));
			Assert.Equal("/DCIM/new.txt", update.Metadata.ResourcePath);
			// After the upload the file's metadata is updated with the new size, 5 bytes.
			Assert.Equal(5, update.Metadata.FileSize);
			FileInformation information;
			Assert.Equal(DokanResult.Success, Information(@"\DCIM\new.txt", out information));
			Assert.Equal(5, information.Length);
		}

		[Fact]
		public void TwoVolumesMountedOneAfterTheOtherListOnlyTheirOwnFiles()
		{
			phone.Add("/DCIM/");
			phone.App.Mount();
			// Lists the first volume's root before unmounting it.
			var first = List(@"\");
			phone.App.Unmount();

			using (var other = new PhoneFilesystemDouble())
			{
				other.Add("/Camera/");
				other.App.Mount();
				var second = List(@"\", other.Filesystem);

				Assert.Equal(new[] { "DCIM" }, first.Select(f => f.FileName));
				Assert.Equal(new[] { "Camera" }, second.Select(f => f.FileName));
				// The second volume's only Metadata request is for its root, named by its own
				// Uuid.
				Assert.Equal(other.Uuid, Assert.Single(other.Sent(Call.Metadata)).Url.Identifier);
			}
		}

		[Fact]
		public void AOneByteFileIsReadAndAOneByteFileWritten()
		{
			phone.Add("/DCIM/");
			phone.Add("/DCIM/one.txt", new byte[] { 42 });
			var readInfo = new DokanFileInfo();
			var writeInfo = new DokanFileInfo();
			var buffer = new byte[4];
			int bytesRead = 0, written = 0;

			Assert.Equal(DokanResult.Success, Open(@"\DCIM\one.txt", FileMode.Open, readInfo));
			var read = Within(() => Dokan.ReadFile(@"\DCIM\one.txt", buffer, out bytesRead, 0, readInfo));
			Close(@"\DCIM\one.txt", readInfo);
			Assert.Equal(DokanResult.Success, Open(@"\DCIM\new.txt", FileMode.CreateNew, writeInfo, DokanAccess.WriteData));
			Assert.Equal(DokanResult.Success, Within(() => Dokan.WriteFile(@"\DCIM\new.txt", new byte[] { 7 }, out written, 0, writeInfo)));
			Close(@"\DCIM\new.txt", writeInfo);

			Assert.Equal(DokanResult.Success, read);
			// Only the bytes reported read are compared, since the buffer is larger than the file.
			Assert.Equal(new byte[] { 42 }, buffer.Take(bytesRead));
			var upload = Assert.Single(phone.Sent(Call.Upload));
			Assert.Equal(new byte[] { 7 }, upload.Data);
			Assert.Equal(new byte[] { 7 }, phone.ContentOf("/DCIM/new.txt"));
		}

		[Fact]
		public void MoreThanFiveMebibytesAppendedAfterTheStartArriveWhole()
		{
			// 777 original bytes, then 6 MiB (6,291,456 bytes) whose values change every 7
			// positions, so misplaced chunks show up in the comparison.
			var original = Enumerable.Range(0, 777).Select(i => (byte)i).ToArray();
			var appended = Enumerable.Range(0, 6 * 1024 * 1024).Select(i => (byte)(i / 7)).ToArray();
			phone.Add("/DCIM/");
			phone.Add("/DCIM/a.bin", original);
			var info = new DokanFileInfo();
			const int chunk = 1024 * 1024;

			Assert.Equal(DokanResult.Success, Open(@"\DCIM\a.bin", FileMode.Open, info, DokanAccess.WriteData));
			for (int offset = 0; offset < appended.Length; offset += chunk)
			{
				int written = 0;
				var data = appended.Skip(offset).Take(chunk).ToArray();
				// Writes start at 777 and advance by 1 MiB: 777, 777 + 1 MiB, and so on up to 777
				// + 5 MiB, six writes in all.
				Assert.Equal(DokanResult.Success, Within(() => Dokan.WriteFile(@"\DCIM\a.bin", data, out written, original.Length + offset, info)));
			}
			Close(@"\DCIM\a.bin", info);

			// The phone's copy must be the original followed by every appended byte, in order.
			Assert.True(original.Concat(appended).SequenceEqual(phone.ContentOf("/DCIM/a.bin")), "the phone's copy differs");
		}

		[Fact]
		public void AFileShrunkAndClosedHasTheShorterBytesOnThePhone()
		{
			var content = Enumerable.Range(0, 500).Select(i => (byte)i).ToArray();
			phone.Add("/DCIM/");
			phone.Add("/DCIM/a.txt", content);
			var info = new DokanFileInfo();
			int bytesRead = 0;

			Assert.Equal(DokanResult.Success, Open(@"\DCIM\a.txt", FileMode.Open, info, DokanAccess.WriteData));
			Assert.Equal(DokanResult.Success, Within(() => Dokan.ReadFile(@"\DCIM\a.txt", new byte[500], out bytesRead, 0, info)));
			// Shrinks the 500-byte file to 200 bytes.
			Assert.Equal(DokanResult.Success, Within(() => Dokan.SetEndOfFile(@"\DCIM\a.txt", 200, info)));
			Close(@"\DCIM\a.txt", info);

			// Closing sends one metadata update with the new size, and the phone keeps only the
			// first 200 bytes.
			Assert.Equal(200, Assert.Single(phone.Sent(Call.Update)).Metadata.FileSize);
			Assert.Equal(content.Take(200), phone.ContentOf("/DCIM/a.txt"));
		}

		[Fact]
		public void CreatingAFolderSendsItsPathAndFinishesOnTheAnswer()
		{
			phone.Add("/DCIM/");

			// A directory create goes through CreateFile with IsDirectory set.
			var status = Open(@"\DCIM\New folder", FileMode.CreateNew, new DokanFileInfo { IsDirectory = true });

			Assert.Equal(DokanResult.Success, status);
			var request = Assert.Single(phone.Sent(Call.CreateDirectory)).Url;
			Assert.Equal("/DCIM/New folder/", request.ResourcePath);
			// The folder is created with its own request kind; no file create request is sent.
			Assert.Empty(phone.Sent(Call.Create, 0));
			var folder = Assert.Single(List(@"\DCIM"));
			Assert.Equal("New folder", folder.FileName);
			Assert.True(folder.Attributes.HasFlag(FileAttributes.Directory));
		}

		[Fact]
		public void DeletingAFileAndAFolderSendsTheirPathsAndRemovesThemOnTheAnswer()
		{
			phone.Add("/DCIM/");
			var file = phone.Add("/DCIM/a.jpg", new byte[3]);
			var folder = phone.Add("/DCIM/Old/");
			phone.Add("/DCIM/b.jpg", new byte[3]);
			var fileInfo = new DokanFileInfo();
			var folderInfo = new DokanFileInfo();

			Assert.Equal(DokanResult.Success, Open(@"\DCIM\a.jpg", FileMode.Open, fileInfo));
			// DeleteFile only checks that the delete may go ahead; Dokan then sets DeleteOnClose,
			// and the delete is sent from Cleanup.
			Assert.Equal(DokanResult.Success, Within(() => Dokan.DeleteFile(@"\DCIM\a.jpg", fileInfo)));
			fileInfo.DeleteOnClose = true;
			Close(@"\DCIM\a.jpg", fileInfo);
			Assert.Equal(DokanResult.Success, Open(@"\DCIM\Old", FileMode.Open, folderInfo));
			Assert.Equal(DokanResult.Success, Within(() => Dokan.DeleteDirectory(@"\DCIM\Old", folderInfo)));
			folderInfo.DeleteOnClose = true;
			Close(@"\DCIM\Old", folderInfo);

			var deleteFile = Assert.Single(phone.Sent(Call.Delete)).Url;
			// The delete names both the path and the identifier the phone gave the file; the
			// folder's path ends with a slash.
			Assert.Equal(new[] { "/DCIM/a.jpg", file }, new[] { deleteFile.ResourcePath, deleteFile.Identifier });
			var deleteFolder = Assert.Single(phone.Sent(Call.DeleteDirectory)).Url;
			Assert.Equal(new[] { "/DCIM/Old/", folder }, new[] { deleteFolder.ResourcePath, deleteFolder.Identifier });
			// Only the untouched file remains once both answers have come back.
			Assert.Equal(new[] { "b.jpg" }, List(@"\DCIM").Select(f => f.FileName));
		}

		[Fact]
		public void RenamingAndMovingSendTheNewPathAndFinishOnTheAnswer()
		{
			phone.Add("/DCIM/");
			phone.Add("/Camera/");
			var identifier = phone.Add("/DCIM/a.jpg", new byte[7]);
			FileInformation information;

			// A rename in place, then a move to another folder.
			Assert.Equal(DokanResult.Success, Within(() => Dokan.MoveFile(@"\DCIM\a.jpg", @"\DCIM\b.jpg", false, new DokanFileInfo())));
			Assert.Equal(DokanResult.Success, Within(() => Dokan.MoveFile(@"\DCIM\b.jpg", @"\Camera\b.jpg", false, new DokanFileInfo())));

			var updates = phone.Sent(Call.Update);
			// Each update's URL names the path before the change, and its metadata names the path
			// after it.
			Assert.Equal(new[] { "/DCIM/a.jpg", "/DCIM/b.jpg" }, Paths(updates));
			Assert.Equal(new[] { "/DCIM/b.jpg", "/Camera/b.jpg" }, updates.Select(u => u.Metadata.ResourcePath));
			// Identifier and size stay the same across both changes.
			Assert.All(updates, u => Assert.Equal(identifier, u.Url.Identifier));
			Assert.All(updates, u => Assert.Equal(7, u.Metadata.FileSize));
			Assert.Empty(List(@"\DCIM"));
			Assert.Equal(DokanResult.Success, Information(@"\Camera\b.jpg", out information));
			Assert.Equal(7, information.Length);
		}

		[Fact]
		public void RefusedCreateDeleteAndRenameGiveErrorsAndChangeNothing()
		{
			phone.Add("/DCIM/");
			phone.Add("/DCIM/a.jpg", new byte[3]);
			var info = new DokanFileInfo();
			FileInformation information;
			// From here on the double refuses every change.
			phone.Refuse = true;

			var create = Open(@"\DCIM\new.txt", FileMode.CreateNew, new DokanFileInfo());
			var folder = Open(@"\DCIM\New folder", FileMode.CreateNew, new DokanFileInfo { IsDirectory = true });
			var rename = Within(() => Dokan.MoveFile(@"\DCIM\a.jpg", @"\DCIM\b.jpg", false, new DokanFileInfo()));
			// Dokan reports a delete from Cleanup, which returns nothing; the COM side reports it
			Assert.Equal(DokanResult.Success, Open(@"\DCIM\a.jpg", FileMode.Open, info));
			info.DeleteOnClose = true;
			Close(@"\DCIM\a.jpg", info);
			// DeleteItem reports the refusal as a negative errno value, which Cleanup cannot.
			var delete = Within(() => phone.Filesystem.DeleteItem(@"\DCIM\a.jpg"));

			Assert.Equal(DokanResult.AccessDenied, create);
			Assert.Equal(DokanResult.AccessDenied, folder);
			Assert.Equal(DokanResult.AccessDenied, rename);
			Assert.Equal(-(int)Errno.ACCESS_DENIED, delete);
			// Two delete requests: one sent from Cleanup, one from DeleteItem.
			Assert.Equal(2, phone.Sent(Call.Delete, 2).Count);
			Assert.Equal(new[] { "a.jpg" }, List(@"\DCIM").Select(f => f.FileName));
			Assert.Equal(DokanResult.Success, Information(@"\DCIM\a.jpg", out information));
		}

		[Fact]
		public void ReadingAFileThePhoneNeverSendsFailsWithinTheReadTimeoutAndLaterReadsAskAgain()
		{
			phone.Add("/DCIM/");
			// Listed with a size of 10 but no content, so the phone never answers the content
			// request.
			phone.Add("/DCIM/lost.jpg", size: 10);
			phone.Add("/DCIM/next.jpg", Encoding.ASCII.GetBytes("abcd"));
			var info = new DokanFileInfo();
			int bytesRead = 0;

			Assert.Equal(DokanResult.Success, Open(@"\DCIM\lost.jpg", FileMode.Open, info));
			// PhotoFilesystem waits 15 s for content
			var status = Within(() => Dokan.ReadFile(@"\DCIM\lost.jpg", new byte[4], out bytesRead, 0, info), TimeSpan.FromSeconds(25));

			Assert.NotEqual(DokanResult.Success, status);
			Assert.Equal(0, bytesRead);
			// Only one content request was sent during the failed read.
			Assert.Single(phone.Sent(Call.Content));

			// once the phone has the content, the next read asks again, and reads after it are
			// answered at once
			phone.Add("/DCIM/lost.jpg", Encoding.ASCII.GetBytes("0123456789"));
			var buffer = new byte[4];
			Assert.Equal(DokanResult.Success, Within(() => Dokan.ReadFile(@"\DCIM\lost.jpg", buffer, out bytesRead, 0, info)));
			Close(@"\DCIM\lost.jpg", info);
			Assert.Equal("0123", Encoding.ASCII.GetString(buffer, 0, bytesRead));
			var next = new DokanFileInfo();
			Assert.Equal(DokanResult.Success, Open(@"\DCIM\next.jpg", FileMode.Open, next));
			Assert.Equal(DokanResult.Success, Within(() => Dokan.ReadFile(@"\DCIM\next.jpg", buffer, out bytesRead, 0, next)));
			Close(@"\DCIM\next.jpg", next);
			Assert.Equal("abcd", Encoding.ASCII.GetString(buffer, 0, bytesRead));
		}

		[Fact]
		public void OpeningAMissingPathGivesNotFound()
		{
			phone.Add("/DCIM/");

			// A missing file in an existing folder gives FileNotFound; a path through a missing
			// folder gives PathNotFound.
			Assert.Equal(DokanResult.FileNotFound, Open(@"\DCIM\missing.jpg", FileMode.Open, new DokanFileInfo()));
			Assert.Equal(DokanResult.PathNotFound, Open(@"\Nowhere\missing.jpg", FileMode.Open, new DokanFileInfo()));
		}

		[Fact]
		public void AVolumeThatFailedToMountIsNotReportedMountedAndUnmountsNoOther()
		{
			// A second double with the same label.
			using (var other = new PhoneFilesystemDouble(phone.Label))
			{
				phone.App.Mount();
				Assert.Null(Assert.Single(phone.Sent(Call.Mounted)).Error);

				// a phone of the same name has the same mount folder, which is taken
				other.App.Mount();
				other.Sent(Call.Mounted);
				other.App.Mount();
				var attempts = other.Sent(Call.Mounted, 2);
				// Unmounting the volume that never mounted must leave the first volume mounted, so
				// its own unmount below still succeeds.
				other.App.Unmount();
				phone.App.Unmount();

				// Both mount attempts are reported, each with an error.
				Assert.Equal(2, attempts.Count);
				Assert.All(attempts, attempt => Assert.NotNull(attempt.Error));
				Assert.Null(Assert.Single(phone.Sent(Call.Unmounted)).Error);
			}
		}

		[Fact]
		public void ThumbnailsOfAFolderAreAskedAgainAfterAnotherFolderWasOpened()
		{
			phone.Add("/DCIM/");
			phone.Add("/DCIM/a.jpg", new byte[3]);
			phone.Add("/DCIM/b.jpg", new byte[3]);
			phone.Add("/Camera/");

			List(@"\DCIM");
			// No thumbnail is cached yet, so the call returns null and asks the phone for it.
			Assert.Null(phone.Filesystem.GetThumbnail(@"\DCIM\a.jpg"));
			// Waits for that first thumbnail request before another folder is opened.
			phone.Sent(Call.Thumbnail);
			List(@"\Camera");
			// After another folder was listed, a thumbnail in the first folder is asked for again.
			Assert.Null(phone.Filesystem.GetThumbnail(@"\DCIM\b.jpg"));

			Assert.Equal(new[] { "/DCIM/a.jpg", "/DCIM/b.jpg" }, Paths(phone.Sent(Call.Thumbnail, 2)));
		}

		[Fact]
		public void AWriteTheCacheCannotKeepFailsAndSendsNothing()
		{
			var content = Encoding.ASCII.GetBytes("0123456789");
			phone.Add("/DCIM/");
			var identifier = phone.Add("/DCIM/a.txt", content);
			// The local cache copy of this file lives under FilesStoragePath, the phone's Uuid,
			// then data and the identifier with ".data".
			var cache = Path.Combine(Elbenix.AirMount.Core.StorageManager.Instance.FilesStoragePath, phone.Uuid, "data", identifier + ".data");
			var info = new DokanFileInfo();
			int written = 0;
			NtStatus write;

			Directory.CreateDirectory(Path.GetDirectoryName(cache));
			// Creates an empty cache file so the stream below can hold it open.
			File.WriteAllBytes(cache, new byte[0]);
			Assert.Equal(DokanResult.Success, Open(@"\DCIM\a.txt", FileMode.Open, info, DokanAccess.WriteData));
			// another program holds the cached copy open for reading only
			using (new FileStream(cache, FileMode.Open, System.IO.FileAccess.Read, FileShare.Read))
				write = Within(() => Dokan.WriteFile(@"\DCIM\a.txt", Encoding.ASCII.GetBytes("hello"), out written, 0, info));
			Close(@"\DCIM\a.txt", info);

			Assert.NotEqual(DokanResult.Success, write);
			// The failed write sends no upload, and the phone's copy keeps its original bytes.
			Assert.Empty(phone.Sent(Call.Upload, 0));
			Assert.Equal(content, phone.ContentOf("/DCIM/a.txt"));
		}
	}
}
