/*
 * Declares the dispatch-only event interface, identified by Drive.EventsId. COM clients receive it
 * for item updates, creation, deletion, renaming, moves, icons, unmounting, server stop and
 * cancelled drops.
 */
using System.Runtime.InteropServices;

namespace Elbenix.AirMount {

    [ComVisible(true)]
	[Guid(Drive.EventsId)]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface IDriveEvents {
        /// <summary>
        /// Late-bound clients call these members by DispId, so the numbers 1 to 9 must not change
        /// or be reused.
        /// </summary>
        [DispId(1)]
        void ItemUpdated(string namespacePath);

        [DispId(2)]
        void ServerStopped();

        [DispId(3)]
        void IconReady(string namespacePath, string iconPath);

		[DispId(4)]
		void ItemCreated(string namespacePath, byte[] fileMetadata, string error);

		[DispId(5)]
		void ItemDeleted(string namespacePath, string error);

		[DispId(6)]
		void ItemRenamed(string namespacePath, string newNamespacePath, string error);

		[DispId(7)]
        void ItemMoved(string fromNamespacePath, string toNamespacePath, string error);

        [DispId(8)]
        void DeviceUnmounted(string namespacePath);

        [DispId(9)]
        void DropCancelled(string dropID);
    }
}
