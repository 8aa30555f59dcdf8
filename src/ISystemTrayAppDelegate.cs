/*
 * Declares what a SystemTrayApp asks of its owner. This includes the connected and nearby device
 * lists, device actions (property request, mount, open and eject), and notices of found and
 * removed devices. It also includes app commands for licensing, buying, activation, preferences,
 * updates, help, about, feedback and quitting.
 */
using System.Collections.Generic;
using Elbenix.AirMount.Core;

namespace Elbenix.AirMount {

	public interface ISystemTrayAppDelegate {
		/// <summary>
		/// The two list queries and SystemTrayAppShouldShowProductLicense are the only members that
		/// return a value; all the others are one-way calls.
		/// </summary>
		List<DeviceInfo> ConnectedDevicesForSystemTrayApp(
			SystemTrayApp app);

		List<DeviceInfo> NearbyDevicesForSystemTrayApp(
			SystemTrayApp app);

		void SystemTrayAppRequestDeviceProperty(
			SystemTrayApp app, DeviceInfo device);

		void SystemTrayAppDidFindDevice(
			SystemTrayApp app, DeviceInfo device);

		void SystemTrayAppDidRemoveDevice(
			SystemTrayApp app, DeviceInfo device);

		void SystemTrayAppRequestToMountDevice(
			SystemTrayApp app, DeviceInfo device);

		void SystemTrayAppRequestToOpenDevice(
			SystemTrayApp app, DeviceInfo device);

		void SystemTrayAppRequestToEjectDevice(
			SystemTrayApp app, DeviceInfo device);

		bool SystemTrayAppShouldShowProductLicense(SystemTrayApp app);

		void SystemTrayAppRequestToBuy(SystemTrayApp app);

		void SystemTrayAppRequestToActivate(SystemTrayApp app);

        void SystemTrayAppOpensPreferences(SystemTrayApp app);

		void SystemTrayAppChecksForUpdates(SystemTrayApp app);

        void SystemTrayAppOpensHelp(SystemTrayApp app);

        void SystemTrayAppOpensAbout(SystemTrayApp app);

        void SystemTrayAppOpensFeedback(SystemTrayApp app);

		void SystemTrayAppQuits(SystemTrayApp app);
	}
}
