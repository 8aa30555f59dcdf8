/*
 * Tests the Analytics singleton: each test posts install, mount, unmount or uninstall events for a
 * DeviceAnalytic, then checks the events recorded by the MobileAnalyticsManager that Manager()
 * returns, or the success flag passed to the callbacks.
 */
using System;
using System.Linq;
using Amazon;
using Amazon.MobileAnalytics.MobileAnalyticsManager;
using Amazon.Runtime;
using Elbenix.AirMount;
using Xunit;

namespace AirMount.Tests
{
	public class AnalyticsTests
	{
		static MobileAnalyticsManager Manager()
		{
			return MobileAnalyticsManager.GetOrCreateInstance("YOUR_MOBILE_ANALYTICS_APP_ID", new AnonymousAWSCredentials(), RegionEndpoint.USEast1, new MobileAnalyticsManagerConfig());
		}

		[Fact]
		public void InstallMountAndUnmountAreRecordedWithTheDeviceAttributes()
		{
			var device = new DeviceAnalytic();
			device.ComputerName = "Desk";
			device.OsVersion = "Windows 10";
			device.ConnectionType = "USB";
			device.ConnectionTimeBegin = new DateTime(2026, 1, 1, 10, 0, 0);
			device.ConnectionTimeEnd = new DateTime(2026, 1, 1, 10, 2, 5, 800);
			bool? mounted = null;

			Analytics.Instance.PostInstallEvent(device);
			Analytics.Instance.PostMountEvent(device, ok => mounted = ok);
			Analytics.Instance.PostUnmountEvent(device, null);

			// Filters on device.ComputerName as it stands after posting. The last assertion shows
			// that posting replaces "Desk", so the recorded events carry the replaced value.
			var events = Manager().RecordedEvents.Where(e => e.Attributes["ComputerName"] == device.ComputerName).ToList();
			Assert.Equal(new[] { "Install", "Mount", "Unmount" }, events.Select(e => e.EventType));
			Assert.Equal("Windows 10", events[0].Attributes["OsVersion"]);
			Assert.Equal("USB", events[1].Attributes["ConnectionType"]);
			// The connection runs from 10:00:00 to 10:02:05.800, which is 125.8 seconds, so the
			// expected "125" means whole seconds with the fraction dropped.
			Assert.Equal("125", events[2].Attributes["MountDuration"]);
			Assert.True(mounted);
			Assert.NotEqual("Desk", device.ComputerName);
		}

		[Fact]
		public void NoDeviceRecordsNothingAndReportsFailure()
		{
			// Other tests may already have recorded events, so the count is compared before and
			// after rather than with zero.
			int before = Manager().RecordedEvents.Count;
			bool? posted = null;

			Analytics.Instance.PostMountEvent(null, ok => posted = ok);

			Assert.False(posted);
			Assert.Equal(before, Manager().RecordedEvents.Count);
		}

		[Fact]
		public void InstallAndUninstallReportSuccessToTheirCallbacks()
		{
			var device = new DeviceAnalytic();
			device.ComputerName = "Laptop";
			device.OsVersion = "Windows 11";
			bool? installed = null, uninstalled = null;

			Analytics.Instance.PostInstallEvent(device, ok => installed = ok);
			Analytics.Instance.PostUninstallEvent(device, ok => uninstalled = ok);

			Assert.True(installed);
			Assert.True(uninstalled);
		}
	}
}
