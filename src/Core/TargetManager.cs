namespace Elbenix.AirMount.Core
{
	using Elbenix.Kit;
	using System;
	using System.Collections.Generic;
	using System.Linq;

	/// <summary>
	/// Target manager.
	/// </summary>
	public class TargetManager
	{
		/// <summary>
		/// Occurs when target manager updated.
		/// </summary>
		public event EventHandler<TargetManagerUpdatedEventArgs> TargetManagerUpdated;

		/// <summary>
		/// Holds all target devices
		/// </summary>
		/// <value>The target devices.</value>
		Dictionary<string, DeviceInfo> targetDevices = new Dictionary<string, DeviceInfo>();

		/// <summary>
		/// The lock for targetDevices
		/// </summary>
		readonly object syncLock = new object();

		/// <summary>
		/// Returns a list of own devices. This list is a read-only copy of the target devices.
		/// </summary>
		/// <value>The own devices.</value>
		public List<DeviceInfo> OwnDevices
		{
			// Always a new empty list; nothing is drawn from targetDevices.
			get { return new List<DeviceInfo>(); }
		}

		/// <summary>
		/// Returns a (single) cloud devices. This is a read-only copy of a target device.
		/// </summary>
		/// <value>The cloud device.</value>
		public List<DeviceInfo> CloudDevice
		{
			get { return new List<DeviceInfo>(); }
		}

		/// <summary>
		/// Returns a list of nearby devices. This is a read-only copy of the target devices.
		/// </summary>
		/// <value>The nearby devices.</value>
		public List<DeviceInfo> NearbyDevices
		{
			get
			{
				var list = new List<DeviceInfo>();
				Dictionary<string, DeviceInfo> nearbyDevices = null;

				lock (syncLock)
				{
					if (targetDevices.Count > 0)
					{
						// Copied under the lock, so callers may iterate the list while other
						// threads change the dictionary.
						nearbyDevices = (from d in targetDevices where d.Value.Nearby == true select d).ToDictionary(d => d.Key, d => d.Value);
						list = nearbyDevices.Values.ToList();
					}
				}

				return list;
			}
		}

		/// <summary>
		/// Initializes an instance of the <see cref="Elbenix.AirMount.Core.TargetManager"/> class.
		/// </summary>
		public TargetManager()
		{
		}

		/// <summary>
		/// Adds a target device.
		/// </summary>
		/// <param name="device">Device.</param>
		/// <param name="advertisedName">The advertised device name.</param>
		public void AddTargetDevice(DeviceInfo device, string advertisedName)
		{
			if (string.IsNullOrEmpty(advertisedName) || device == null)
				return;

			lock (syncLock)
			{
				// Keyed by the given advertisedName, not device.AdvertisedName, so the
				// remove-by-device overload works only when they match.
				targetDevices.Set(advertisedName, device);
			}

			// The event is raised outside the lock, so handlers may call back into this manager
			// without deadlocking.
			OnTargetManagerUpdated(new TargetManagerUpdatedEventArgs(TargetManagerUpdatedEventArgs.ActionType.AddAction, device));
		}

		/// <summary>
		/// Removes a target device
		/// </summary>
		/// <param name="advertisedName">The advertised device name.</param>
		public void RemoveTargetDevice(string advertisedName)
		{
			if (string.IsNullOrEmpty(advertisedName))
				return;

			DeviceInfo device = null;

			lock (syncLock)
			{
				// The device is looked up before removal so the event can carry it; nothing is
				// raised when the name was not present.
				targetDevices.TryGetValue(advertisedName, out device);
				targetDevices.Remove(advertisedName);
			}

			if(device != null)
			{
				OnTargetManagerUpdated(new TargetManagerUpdatedEventArgs(TargetManagerUpdatedEventArgs.ActionType.RemoveAction, device));
			}
		}

		/// <summary>
		/// Removes the target device.
		/// </summary>
		/// <param name="device">Device.</param>
		public void RemoveTargetDevice(DeviceInfo device)
		{
			// A null device throws here, and a device with an empty advertised name is ignored.
			this.RemoveTargetDevice(device.AdvertisedName);
		}

		/// <summary>
		/// Removes all target devices
		/// </summary>
		public void RemoveAllTargetDevices()
		{
			lock (syncLock)
			{
				targetDevices.Clear();
			}

			// Raised even when the dictionary was already empty; Device is null for this action.
			OnTargetManagerUpdated(new TargetManagerUpdatedEventArgs(TargetManagerUpdatedEventArgs.ActionType.RemoveAllAction, null));
		}

		/// <summary>
		/// Updates the target device.
		/// </summary>
		/// <param name="device">New device to be updated with.</param>
		/// <param name="advertisedName">The target device to be updated, referenced by its advertised name.</param>
		public void UpdateTargetDevice(DeviceInfo device, string advertisedName)
		{
			if (string.IsNullOrEmpty(advertisedName) || device == null)
				return;

			lock (syncLock)
			{
				// Same upsert as add, so updating an unknown name inserts it and still reports
				// UpdateAction.
				targetDevices.Set(advertisedName, device);
			}

			OnTargetManagerUpdated(new TargetManagerUpdatedEventArgs(TargetManagerUpdatedEventArgs.ActionType.UpdateAction, device));
		}


		/// <summary>
		/// Finds the device (found via nearby or cloud) with the given AdvertisedName
		/// </summary>
		/// <returns>The target device for advertised name.</returns>
		/// <param name="advertisedName">The target advertised name.</param>
		public DeviceInfo TargetDeviceForAdvertisedName(string advertisedName)
		{
			if (string.IsNullOrEmpty(advertisedName))
				return null;
			
			DeviceInfo device = null;

			lock (syncLock)
			{
				targetDevices.TryGetValue(advertisedName, out device);
			}

			return device;
		}

		/// <summary>
		/// Raises the target manager updated event.
		/// </summary>
		/// <param name="e">E.</param>
		protected virtual void OnTargetManagerUpdated(TargetManagerUpdatedEventArgs e)
		{
			// Handlers run on the caller's thread, synchronously.
			TargetManagerUpdated?.Invoke(this, e);
		}
	}
}
