// Replaces the maker's Elbenix.Kit library: only the members AirMount calls.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace Elbenix.Kit
{
	/// <summary>
	/// Which kinds of network the machine is on, read from its network interfaces, with an event
	/// when its addresses or availability change.
	/// </summary>
	public class NetworkReachability
	{
		public enum ReachabilityType
		{
			None = 0,
			NotReachable = None,
			WiFi,
			Ethernet,
			Other
		}

		static readonly NetworkReachability instance = new NetworkReachability();

		readonly object sync = new object();
		bool started;

		NetworkReachability()
		{
		}

		public static NetworkReachability Instance
		{
			get { return instance; }
		}

		/// <summary>
		/// Raised on a thread-pool thread after a change, with the current kinds.
		/// </summary>
		public event EventHandler<NetworkReachabilityChangedEventArgs> NetworkReachabilityChanged;

		/// <summary>
		/// The kinds of network now reachable; [None] when there is none, never empty.
		/// </summary>
		public List<ReachabilityType> Reachabilities
		{
			get { return CurrentNetworks().Keys.ToList(); }
		}

		public void Start()
		{
			lock (sync)
			{
				if (started)
					return;
				NetworkChange.NetworkAddressChanged += NetworkChanged;
				NetworkChange.NetworkAvailabilityChanged += NetworkChanged;
				started = true;
			}
		}

		public void Stop()
		{
			lock (sync)
			{
				if (!started)
					return;
				NetworkChange.NetworkAddressChanged -= NetworkChanged;
				NetworkChange.NetworkAvailabilityChanged -= NetworkChanged;
				started = false;
			}
		}

		void NetworkChanged(object sender, EventArgs e)
		{
			NetworkReachabilityChanged?.Invoke(this, new NetworkReachabilityChangedEventArgs(CurrentNetworks()));
		}

		/// <summary>
		/// Each kind of network that is up and has a routable address, with the names of its
		/// interfaces; { None: "no network" } when there is none.
		/// </summary>
		static Dictionary<ReachabilityType, object> CurrentNetworks()
		{
			var networks = new Dictionary<ReachabilityType, object>();
			NetworkInterface[] interfaces;
			try
			{
				interfaces = NetworkInterface.GetAllNetworkInterfaces();
			}
			catch (NetworkInformationException)
			{
				interfaces = new NetworkInterface[0];
			}

			foreach (var ni in interfaces)
			{
				if (ni.OperationalStatus != OperationalStatus.Up ||
					ni.NetworkInterfaceType == NetworkInterfaceType.Loopback ||
					ni.NetworkInterfaceType == NetworkInterfaceType.Tunnel ||
					!HasRoutableAddress(ni))
					continue;

				var type = KindOf(ni.NetworkInterfaceType);
				object names;
				networks[type] = networks.TryGetValue(type, out names) ? names + ", " + ni.Name : ni.Name;
			}

			if (networks.Count == 0)
				networks[ReachabilityType.None] = "no network";
			return networks;
		}

		static bool HasRoutableAddress(NetworkInterface ni)
		{
			try
			{
				return ni.GetIPProperties().UnicastAddresses.Any(a =>
					!IPAddress.IsLoopback(a.Address) &&
					!(a.Address.AddressFamily == AddressFamily.InterNetworkV6 && a.Address.IsIPv6LinkLocal) &&
					!(a.Address.AddressFamily == AddressFamily.InterNetwork && a.Address.GetAddressBytes()[0] == 169 && a.Address.GetAddressBytes()[1] == 254));
			}
			catch (NetworkInformationException)
			{
				return false;
			}
		}

		static ReachabilityType KindOf(NetworkInterfaceType type)
		{
			switch (type)
			{
				case NetworkInterfaceType.Wireless80211:
					return ReachabilityType.WiFi;
				case NetworkInterfaceType.Ethernet:
				case NetworkInterfaceType.Ethernet3Megabit:
				case NetworkInterfaceType.FastEthernetT:
				case NetworkInterfaceType.FastEthernetFx:
				case NetworkInterfaceType.GigabitEthernet:
					return ReachabilityType.Ethernet;
				default:
					return ReachabilityType.Other;
			}
		}
	}

	/// <summary>
	/// The kinds of network reachable after a change, each with the names of its interfaces.
	/// </summary>
	public class NetworkReachabilityChangedEventArgs : EventArgs
	{
		internal NetworkReachabilityChangedEventArgs(Dictionary<NetworkReachability.ReachabilityType, object> networkInfos)
		{
			NetworkInfos = networkInfos;
		}

		public Dictionary<NetworkReachability.ReachabilityType, object> NetworkInfos { get; }
	}
}
