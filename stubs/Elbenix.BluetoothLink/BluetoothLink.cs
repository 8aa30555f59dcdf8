// Stand-in for the maker's Bluetooth LE device library (Elbenix.BluetoothLink): only the members
// AirMount calls. No Bluetooth LE radio is reached: the manager never reports PoweredOn.
using System;

namespace Elbenix.BluetoothLink
{
	public interface IBLECoreDelegate
	{
		void BLECoreDidStartBackgroundKeepAlive(BLECore core, BLEInfo info);
		void BLECoreDidStopBackgroundKeppAlive(BLECore core, BLEInfo info);
	}

	/// <summary>
	/// Names the device and the characteristic a keep-alive works on.
	/// </summary>
	public class BLEInfo
	{
		public string Name { get; set; }
		public string ServiceId { get; set; }
		public string CharacteristicId { get; set; }
	}

	/// <summary>
	/// Background keep-alive with a device. Without a radio there is no link to hold, so each request
	/// completes at once with no error.
	/// </summary>
	public class BLECore
	{
		public delegate void BackgroundKeepAliveCompleteAction(string error, BLEInfo bleInfo);

		public BLECore(IBLECoreDelegate coreDelegate)
		{
		}

		public void StartBackgroundKeepAlive(BLEInfo info, BackgroundKeepAliveCompleteAction completionAction)
		{
			completionAction?.Invoke(null, info);
		}

		public void StopBackgroundKeepAlive(BLEInfo info, BackgroundKeepAliveCompleteAction completionAction)
		{
			completionAction?.Invoke(null, info);
		}

		/// <summary>Nothing is held, so nothing is released.</summary>
		public void Terminate()
		{
		}
	}

	/// <summary>
	/// The Bluetooth LE adapter: reported unsupported, never changes state.
	/// </summary>
	public class BLEManager
	{
		public enum BLEState
		{
			Unknown,
			Resetting,
			Unsupported,
			Unauthorized,
			PoweredOff,
			PoweredOn,
		}

		public static BLEManager Instance { get; } = new BLEManager();

		public BLEState State
		{
			get { return BLEState.Unsupported; }
		}

		/// <summary>Never raised: the state does not change.</summary>
		public event EventHandler<BLEManagerStateChangedEventArgs> BLEManagerStateChanged
		{
			add { }
			remove { }
		}

		public void Start()
		{
		}

		public void Stop()
		{
		}
	}

	public class BLEManagerStateChangedEventArgs : EventArgs
	{
		public BLEManager.BLEState State { get; private set; }

		internal BLEManagerStateChangedEventArgs(BLEManager.BLEState state)
		{
			State = state;
		}
	}

	/// <summary>
	/// Scans for devices over Bluetooth LE; without a radio there is nothing to scan.
	/// </summary>
	public class BLEBrowser
	{
		public static BLEBrowser Instance { get; } = new BLEBrowser();

		public void Start()
		{
		}

		public void Stop()
		{
		}
	}
}
