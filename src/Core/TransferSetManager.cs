/*
 * Keeps the active transfer sets by identifier and answers progress and count queries over them,
 * overall or per device. The dictionary is guarded by setsLock. Every query copies the values
 * under the lock and computes outside it. Add, remove and clear raise TransferSetManagerUpdated
 * after the lock is released. Completing a set removes it and then runs its completion action.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NLog;
using Elbenix.Kit;

namespace Elbenix.AirMount.Core
{
	public class TransferSetManager
	{

		static Logger logger = LogManager.GetLogger(nameof(TransferSetManager));
		readonly object setsLock = new object();

		/// <summary>
		/// Selects which sets a query includes: Outgoing and Incoming by the set's flag, Combined
		/// all of them.
		/// </summary>
		enum TransferType
		{
			Outgoing,
			Incoming,
			Combined
		};

		#region Constructors

		public TransferSetManager()
		{
		}

		#endregion

		#region Events

		/// <summary>
		/// Raised synchronously on the caller's thread after each add, remove or clear, with empty
		/// event args.
		/// </summary>
		public event EventHandler TransferSetManagerUpdated;

		#endregion

		#region Properties

		private Dictionary<string, TransferSet> sets = new Dictionary<string, TransferSet>();

		#endregion

		#region Transfer sets

		public void AddTransferSet(TransferSet set)
		{
			if (set == null || string.IsNullOrEmpty(set.Identifier)) return;

			lock (setsLock)
			{
				sets.Set(set.Identifier, set);
			}
			// The event fires after the lock is released, so handlers run without holding it.
			OnTransferSetManagerUpdated(EventArgs.Empty);
		}

		public void RemoveTransferSet(TransferSet set)
		{
			if (set == null) return;
			RemoveTransferSet(set.Identifier);
		}

		public void RemoveTransferSet(string identifier)
		{
			if (string.IsNullOrEmpty(identifier)) return;

			lock (setsLock)
			{
				sets.Remove(identifier);
			}
			// Raised even when no set had that identifier.
			OnTransferSetManagerUpdated(EventArgs.Empty);
		}

		public void RemoveAllTransferSets()
		{
			lock (setsLock)
			{
				sets.Clear();
			}
			OnTransferSetManagerUpdated(EventArgs.Empty);
		}

		public TransferSet TransferSetWithIdentifier(string identifier)
		{
			if (string.IsNullOrEmpty(identifier)) return null;

			TransferSet set = null;
			lock (setsLock)
			{
				sets.TryGetValue(identifier, out set);
			}

			return set;
		}

		/// <summary>
		/// Completes the set only when shallExecuteAction is true and the identifier is known;
		/// otherwise the set stays registered and no action runs.
		/// </summary>
		public void CompleteTransferSet(string transferSetId, bool success, string error, bool shallExecuteAction)
		{
			var set = TransferSetWithIdentifier(transferSetId);
			CompleteTransferSet(set, success, error, shallExecuteAction);
		}

		public void EnumerateSetsUsingAction(TransferSetEnumeratingAction action)
		{
			bool stop = false;
			List<TransferSet> localSets = null;
			lock (setsLock)
			{
				localSets = sets.Values.ToList();
			}

			// Works on a snapshot, so the action may add or remove sets; setting stop to true ends
			// the loop.
			foreach (var set in localSets)
			{
				if (action != null)
					action(set, out stop);
				if (stop) break;
			}
		}
		#endregion

		#region Public Progress API

		public float IncomingProgress()
		{
			return Progress(TransferType.Incoming);
		}

		public float OutgoingProgress()
		{
			return Progress(TransferType.Outgoing);
		}

		public float CombinedProgress()
		{
			return Progress(TransferType.Combined);
		}

		public uint CountIncoming()
		{
			return Count(TransferType.Incoming);
		}

		public uint CountOutgoing()
		{
			return Count(TransferType.Outgoing);
		}

		public uint CountCombined()
		{
			return Count(TransferType.Combined);
		}

		/// <summary>
		/// Sums each incoming set's expected item count rather than the items present. Example:
		/// incoming sets expecting 4 and 3 items give 7, even if only 2 items have arrived.
		/// </summary>
		public uint CountExpectedIncoming()
		{
			List<TransferSet> localSets = null;
			lock (setsLock)
			{
				if (sets.Count == 0) return 0;
				localSets = sets.Values.ToList();
			}

			var expected = 0U;
			foreach (var set in localSets)
			{
				if (set.Incoming)
					expected += set.ExpectedItemCount;
			}
			return expected;
		}
		#endregion

		#region Public Device API

		public float IncomingProgressForDevice(DeviceInfo device)
		{
			return DeviceProgress(device, TransferType.Incoming);
		}

		public float OutgoingProgressForDevice(DeviceInfo device)
		{
			return DeviceProgress(device, TransferType.Outgoing);
		}

		public float CombinedProgressForDevice(DeviceInfo device)
		{
			return DeviceProgress(device, TransferType.Combined);
		}

		public uint CountIncomingForDevice(DeviceInfo device)
		{
			return DeviceCount(device, TransferType.Incoming);
		}

		public uint CountOutgoingForDevice(DeviceInfo device)
		{
			return DeviceCount(device, TransferType.Outgoing);
		}

		public uint CountCombinedForDevice(DeviceInfo device)
		{
			return DeviceCount(device, TransferType.Combined);
		}

		#endregion

		#region Event handling

		protected virtual void OnTransferSetManagerUpdated(EventArgs e)
		{
			var handler = TransferSetManagerUpdated;
			handler?.Invoke(this, e);
		}

		#endregion

		#region Actions

		private void CompleteTransferSet(TransferSet set, bool success, string error, bool shallExecuteAction)
		{
			if (shallExecuteAction && set != null)
				CompleteTransferSet(set.Identifier, success, error, set.CompletionAction);
		}

		private void CompleteTransferSet(string identifier, bool success, string error, TransferSetCompletionAction action)
		{
			if (string.IsNullOrEmpty(identifier)) return;

			// Removal comes first and raises the update event, so the action runs with the set
			// already gone from the manager; success and error pass through unchanged.
			RemoveTransferSet(identifier);

			if (action != null)
				action(success, error);
		}

		#endregion

		#region Implementation

		private float Progress(TransferType type)
		{
			List<TransferSet> localSets = null;
			lock (setsLock)
			{
				if (sets.Count == 0) return 0.0f;
				localSets = sets.Values.ToList();
			}

			float progress = 0.0f;
			var count = 0U;
			TransferSet nextSet = null;
			foreach (var set in localSets)
			{
				// This type switch is repeated in DeviceProgress, Count and DeviceCount, so a
				// change to the selection must be made in all four.
				switch (type)
				{
					case TransferType.Outgoing:
						nextSet = set.Outgoing ? set : null;
						break;
					case TransferType.Incoming:
						nextSet = set.Incoming ? set : null;
						break;
					case TransferType.Combined:
						nextSet = set;
						break;
					default:
						nextSet = null;
						break;
				}

				if (nextSet != null)
				{
					progress += nextSet.Progress;
					++count;
				}
			}

			// Averages set progress with equal weight per set, whatever the set's size. Example:
			// incoming sets at 0.5 and 1.0 give 0.75, and no matching set gives 0.
			return count > 0 ? (progress / count) : 0.0f;
		}

		private float DeviceProgress(DeviceInfo device, TransferType type)
		{
			List<TransferSet> localSets = null;
			lock (setsLock)
			{
				if (sets.Count == 0) return 0.0f;
				localSets = sets.Values.ToList();
			}

			float progress = 0.0f;
			var count = 0U;
			TransferSet nextSet = null;
			foreach (var set in localSets)
			{
				switch (type)
				{
					case TransferType.Outgoing:
						nextSet = set.Outgoing ? set : null;
						break;
					case TransferType.Incoming:
						nextSet = set.Incoming ? set : null;
						break;
					case TransferType.Combined:
						nextSet = set;
						break;
					default:
						nextSet = null;
						break;
				}

				// A set counts for the device only when the device's Equals accepts the set's
				// Target.
				if (nextSet != null && device.Equals(nextSet.Target))
				{
					progress += nextSet.Progress;
					++count;
				}
			}

			return count > 0 ? (progress / count) : 0.0f;
		}

		private uint Count(TransferType type)
		{
			List<TransferSet> localSets = null;
			lock (setsLock)
			{
				if (sets.Count == 0) return 0;
				localSets = sets.Values.ToList();
			}

			var count = 0U;
			TransferSet nextSet  = null;
			foreach (var set in localSets)
			{
				switch (type)
				{
					case TransferType.Outgoing:
						nextSet = set.Outgoing ? set : null;
						break;
					case TransferType.Incoming:
						nextSet = set.Incoming ? set : null;
						break;
					case TransferType.Combined:
						nextSet = set;
						break;
					default:
						nextSet = null;
						break;
				}

				if (nextSet != null)
				{
					// Adds item counts, not set counts: two outgoing sets with 3 and 2 items give
					// 5.
					count += nextSet.Count;
				}
			}

			return count;
		}


		private uint DeviceCount(DeviceInfo device, TransferType type)
		{
			List<TransferSet> localSets = null;
			lock (setsLock)
			{
				if (sets.Count == 0) return 0;
				localSets = sets.Values.ToList();
			}

			var count = 0U;
			TransferSet nextSet = null;
			foreach (var set in localSets)
			{
				switch (type)
				{
					case TransferType.Outgoing:
						nextSet = set.Outgoing ? set : null;
						break;
					case TransferType.Incoming:
						nextSet = set.Incoming ? set : null;
						break;
					case TransferType.Combined:
						nextSet = set;
						break;
					default:
						nextSet = null;
						break;
				}

				// The match uses the same device Equals test as DeviceProgress, so both methods
				// agree on which sets belong to a device.
				if (nextSet != null && device.Equals(nextSet.Target))
				{
					count += nextSet.Count;
				}
			}

			return count;
		}
		#endregion
	}
}
