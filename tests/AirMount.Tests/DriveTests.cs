using System;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Elbenix.AirMount;
using Elbenix.Kit;
using Newtonsoft.Json;
using Xunit;

namespace AirMount.Tests
{
	/// <summary>
	/// The COM server's Drive: its root lists the devices added to it, and a device's paths are
	/// answered by that device's FuseFilesystem, here backed by the phone double.
	/// </summary>
	[Collection("Mounted drive")]
	public sealed class DriveTests : IDisposable
	{
		readonly PhoneFilesystemDouble phone = new PhoneFilesystemDouble();

		public DriveTests()
		{
			// Drive.Instance is one per process. The "Mounted drive" collection keeps these tests
			// from running alongside FilesystemTests, and Dispose takes the device out again.
			Drive.Instance.AddDevice(phone.Label, phone.Filesystem);
		}

		public void Dispose()
		{
			// Removed before the double is disposed, so no later Drive query reaches the disposed
			// filesystem.
			Drive.Instance.RemoveDevice(phone.Label);
			phone.Dispose();
		}

		/// <summary>
		/// Func cannot carry an out parameter, so the Drive query methods are matched by this
		/// delegate.
		/// </summary>
		delegate int Query(string namespacePath, out byte[] fileMetadata);

		/// <summary>
		/// Runs a Drive query, within the double's wait, and reads its JSON answer.
		/// </summary>
		static int Ask(Query query, string namespacePath, out string json)
		{
			byte[] data = null;
			// Run on the pool so a query that waits for the phone forever fails the test instead
			// of blocking it.
			var task = Task.Run(() => query(namespacePath, out data));
			Assert.True(task.Wait(PhoneFilesystemDouble.Wait), "the call did not return in time");
			// A failed query hands back no data, which becomes a null string.
			json = data == null ? null : Encoding.UTF8.GetString(data);
			return task.Result;
		}

		static FileMetadata[] Listing(string json)
		{
			// The answer is a JSON array of strings, each one serialized FileMetadata.
			return JsonConvert.DeserializeObject<string[]>(json).Select(item => new FileMetadata(item)).ToArray();
		}

		[Fact]
		public void RootListsTheAddedDevicesAndDescribesThem()
		{
			string contents, root, device;

			// Queries take Windows paths; answers carry resource paths with '/' separators and a
			// trailing '/' on folders.
			Assert.Equal(0, Ask(Drive.Instance.ContentsOfDirectoryAtPath, @"\", out contents));
			Assert.Equal(0, Ask(Drive.Instance.AttributesOfItemAtPath, @"\", out root));
			Assert.Equal(0, Ask(Drive.Instance.AttributesOfItemAtPath, @"\" + phone.Label, out device));

			var listed = Assert.Single(Listing(contents), m => m.ResourcePath == "/" + phone.Label + "/");
			Assert.Equal(phone.Uuid, listed.Identifier);
			Assert.Equal("/", new FileMetadata(root).ResourcePath);
			Assert.Equal(phone.Uuid, new FileMetadata(device).Identifier);
			Assert.Equal("/" + phone.Label + "/", new FileMetadata(device).ResourcePath);
		}

		[Fact]
		public void DevicePathsAreAnsweredFromThePhone()
		{
			phone.Add("/DCIM/");
			phone.Add("/Camera/");
			var identifier = phone.Add("/DCIM/a.jpg", new byte[3]);
			string top, dcim, file;

			Assert.Equal(0, Ask(Drive.Instance.ContentsOfDirectoryAtPath, @"\" + phone.Label, out top));
			Assert.Equal(0, Ask(Drive.Instance.ContentsOfDirectoryAtPath, @"\" + phone.Label + @"\DCIM", out dcim));
			Assert.Equal(0, Ask(Drive.Instance.AttributesOfItemAtPath, @"\" + phone.Label + @"\DCIM\a.jpg", out file));

			// The listing order is not fixed, so the paths are sorted ordinally before comparing.
			Assert.Equal(new[] { "/Camera/", "/DCIM/" }, Listing(top).Select(m => m.ResourcePath).OrderBy(p => p, StringComparer.Ordinal));
			var listed = Assert.Single(Listing(dcim));
			// The size is compared as the long 3L, because a boxed int 3 does not equal a boxed
			// long.
			Assert.Equal(new object[] { "/DCIM/a.jpg", identifier, 3L }, new object[] { listed.ResourcePath, listed.Identifier, listed.FileSize });
			Assert.Equal(identifier, new FileMetadata(file).Identifier);
			// Two metadata requests were sent: one for the device root and one for /DCIM/.
			Assert.Equal(new[] { "/", "/DCIM/" }, phone.Sent(PhoneFilesystemDouble.Call.Metadata, 2).Select(r => r.Url.ResourcePath));
		}

		[Fact]
		public void UnknownDevicePathsGiveAnErrorCode()
		{
			string contents, attributes, item;
			var unknown = @"\" + phone.Label + "-gone";

			Assert.Equal(DriveOperationsResult.PathNotFound, Ask(Drive.Instance.ContentsOfDirectoryAtPath, unknown, out contents));
			Assert.Equal(DriveOperationsResult.PathNotFound, Ask(Drive.Instance.AttributesOfItemAtPath, unknown, out attributes));
			// A path below an unknown device is not found either, and nothing is sent to the
			// phone.
			Assert.Equal(DriveOperationsResult.PathNotFound, Ask(Drive.Instance.AttributesOfItemAtPath, unknown + @"\DCIM", out item));
			Assert.Null(contents);
			Assert.Empty(phone.Sent(PhoneFilesystemDouble.Call.Metadata, 0));
		}

		[Fact]
		public void AnItemIsNotMovedToAnotherDevice()
		{
			phone.Add("/DCIM/");
			phone.Add("/Camera/");
			phone.Add("/DCIM/a.jpg", new byte[3]);
			using (var other = new PhoneFilesystemDouble())
			{
				other.Add("/Camera/");
				Drive.Instance.AddDevice(other.Label, other.Filesystem);
				try
				{
					var move = Task.Run(() => Drive.Instance.MoveItem(@"\" + phone.Label + @"\DCIM\a.jpg", @"\" + other.Label + @"\Camera\a.jpg"));
					Assert.True(move.Wait(PhoneFilesystemDouble.Wait), "the call did not return in time");

					// A move across devices is refused as not implemented, before any update
					// reaches either phone.
					Assert.Equal(DriveOperationsResult.NotImplemented, move.Result);
					Assert.Empty(phone.Sent(PhoneFilesystemDouble.Call.Update, 0));
					Assert.Empty(other.Sent(PhoneFilesystemDouble.Call.Update, 0));
				}
				finally
				{
					// Removed in finally, so a failed assertion does not leave the second device
					// in the shared Drive.
					Drive.Instance.RemoveDevice(other.Label);
				}
			}
		}
	}
}
