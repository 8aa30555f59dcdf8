/*
 * Declares the callbacks a Core makes to its owner. They cover start and stop, device connection
 * and connection switching, USB presence, transfer sets, pairing, mount readiness,
 * create/read/update/delete responses, notifications, device properties and feature toggles. Every
 * method takes the calling Core first, so one delegate can serve several cores. The Should methods
 * return the delegate's decision as a bool. Methods that take an acceptance or completion action
 * expect the answer through that delegate instead of a return value.
 */
using Elbenix.Kit;

namespace Elbenix.AirMount.Core {
    public interface ICoreDelegate {
        /// <summary>
        /// Start has a single callback, while stop has both CoreDidStop and CoreDidNotStop, so an
        /// implementer has to handle a stop that did not happen.
        /// </summary>
        void CoreDidStart(Core core);

        void CoreDidStop(Core core);

        void CoreDidNotStop(Core core);

        void CoreDidConnectToDevice(Core core, DeviceInfo device);

        void CoreDidDisconnectFromDevice(Core core, DeviceInfo device);

        void CoreDidEncounterErrorOnDevice(
            Core core, DeviceInfo device, string error);

        /// <summary>
        /// Both the current and the proposed Core.ConnectionType are passed, so the bool answer can
        /// depend on the direction of the switch.
        /// </summary>
        bool CoreShouldSwitchDeviceConnection(
            Core core, DeviceInfo device, 
            Core.ConnectionType from, Core.ConnectionType to);

        void CoreWillSwitchDeviceConnection(
            Core core, DeviceInfo device,
            Core.ConnectionType from, Core.ConnectionType to);

        /// <summary>
        /// USB presence is reported per Core rather than per device; none of these three callbacks
        /// receives a DeviceInfo.
        /// </summary>
        void CoreHasUsbDevicesConnected(Core core);

        void CoreHasNoUsbDevicesConnected(Core core);

        void CoreDidEncounterErrorOnUsbDevice(Core core);
        
        bool CoreShouldWriteIncomingFileDataForTransferSet(
            Core core, TransferSet set);

        /// <summary>
        /// The save result goes back through completionAction, which carries only an error string.
        /// </summary>
        void CoreSavesReceivedTransferSetItem(
            Core core, TransferSetItem item,
            SaveReceivedItemCompletionAction completionAction);

        /// <summary>
        /// The set is identified by its string id here, not by a TransferSet reference as in the
        /// other transfer callbacks.
        /// </summary>
        void CoreDidUpdateProgressForTransferSet(
            Core core, float progress, string transferSetId);

        /// <summary>
        /// The delegate answers by invoking acceptanceAction with true or false, which it may do
        /// after this method returns.
        /// </summary>
        void CoreDidReceiveIncomingTransferRequestFromDevice(
            Core core, DeviceInfo device, string transferSetId,
            bool mixedUTI,
            TransferRequestAcceptanceAction acceptanceAction);

        void CoreDidReceiveDisconnectRequestFromDevice(
            Core core, DeviceInfo device);

		void CoreDidEndTransferOnDevice(
			Core core, DeviceInfo device, bool complete);

        void CoreDidCompleteIncomingTransferSet(Core core, TransferSet set);

        bool CoreShouldAcceptPairingRequestFromDevice(
            Core core, DeviceInfo device);

        /// <summary>
        /// Unlike CoreShouldAcceptPairingRequestFromDevice, this callback supplies the device's
        /// appVersion and takes the reply through acceptanceAction, which can carry available
        /// features or a reject reason.
        /// </summary>
        void CoreDidReceivePairingRequestFromDevice(
            Core core, DeviceInfo device, string appVersion,
            PairingRequestAcceptanceAction acceptanceAction);

        void CoreDidReceivePairingAcceptedAckFromDevice(
            Core core, DeviceInfo device);

        void CoreDidReceiveUnpairingRequestFromDevice(
            Core core, DeviceInfo device);

        void CoreDidReceiveReadyToBeMountedFromDevice(
            Core core, DeviceInfo device);

        void CoreDidReceiveReadyToBeUnmountedFromDevice(
            Core core, DeviceInfo device);

        void CoreDidFailToProcessAcceptPairingResponse(
            Core core);

        /// <summary>
        /// The four CRUD response callbacks share one shape: a Url, a content string, the device
        /// and an Error object, rather than the plain string errors used by the other error
        /// callbacks in this interface.
        /// </summary>
        void CoreDidReceiveCreateResponseFromDevice(
            Core core, Url url, string content, DeviceInfo device, Error error);

        void CoreDidReceiveReadResponseFromDevice(
            Core core, Url url, string content, DeviceInfo device, Error error);

        void CoreDidReceiveUpdateResponseFromDevice(
            Core core, Url url, string content, DeviceInfo device, Error error);

        void CoreDidReceiveDeleteResponseFromDevice(
            Core core, Url url, string content, DeviceInfo device, Error error);

        void CoreDidReceiveNotificationFromDevice(
            Core core, Url url, string content, DeviceInfo device);

        void CoreDidReceiveRequestDevicePropertyFromDevice(
            Core core, DeviceInfo device);

        void CoreDidReceiveDevicePropertyFromDevice(
            Core core, DeviceInfo device, DeviceProperty property);

        void CoreDidReceiveFeatureEnableFromDevice(
            Core core, DeviceInfo device, string content);

        void CoreDidReceiveFeatureDisableFromDevice(
            Core core, DeviceInfo device, string content);
    }
}
