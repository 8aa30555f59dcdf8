/*
 * Groups the items of one transfer under an identifier and reports the group's state to a set
 * delegate. Items live in a lock-guarded dictionary keyed by item identifier. AddItem makes the
 * set each item's delegate, so item progress and completion calls come back here. They are
 * aggregated over a snapshot of the items and forwarded to SetDelegate. For incoming sets the
 * finalizer tries to remove ContainerPath.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Elbenix.Kit;
using NLog;
using System.IO;

namespace Elbenix.AirMount.Core
{
	public class TransferSet : ITransferSetItemDelegate
	{
		static Logger logger = LogManager.GetLogger(nameof(TransferSet));
		readonly object itemsLock = new object();

		#region Properties

		// Identification and Payload
		public string Identifier { get; }
		public object Target { get; set; }
		public TransferSetCompletionAction CompletionAction { get; set; } = null;

		// Detailed information
		private bool outgoing = false;		// set to true for outgoing transfer, do not touch folder contents when deleting
		public bool Outgoing
		{
			get { return outgoing; }
			set { outgoing = value; }
		}
		/// <summary>
		/// Every set is either incoming or outgoing; there is no third state.
		/// </summary>
		public bool Incoming => !outgoing;

		private float progress = 0.0f;
		public float Progress => progress;
		public Dictionary<string, object> UserInfo { get; set; } = null;

		// Calculate ...
		public UInt64 TotalSize
		{
			get
			{
				lock (itemsLock)
				{
					// Summed in 64 bits, so sizes adding past 4294967295 bytes do not wrap around.
					var totalSize = ((UInt64)0);
					foreach (var item in items.Values)
					{
						totalSize += item.FileSize;
					}
					return totalSize;
				}
			}
		}
		public string ContainerPath { get; set; }

		// Calculated from the items ...
		public UInt32 Count
		{
			get
			{
				lock (itemsLock)
				{
					return (UInt32)items.Count;
				}
			}
		}

		// Error handling
		public UInt32 ExpectedItemCount
		{
			get
			{
				lock (itemsLock)
				{
					if (items.Count <= 0) return 0;
					// The expected count is read from the Total of whichever item enumerates
					// first, so it relies on all items of a set carrying the same Total; an empty
					// set yields 0.
					return items.First().Value.Total;
				}
			}
		}
		public string Error { get; set; } = null;
		public bool Pushed { get; set; } = false;
		public bool MixedUTI { get; set; }
		#endregion

		#region Members

		Dictionary<string, TransferSetItem> items = new Dictionary<string, TransferSetItem>();

		public ITransferSetDelegate SetDelegate { get; set; } = null;

		public TransferSet(string identifier, object target)
		{
			Identifier = identifier;
			Target = target;
		}

		/// <summary>
		/// Runs at garbage collection, not at removal. Directory.Delete without the recursive flag
		/// removes only an empty folder, and the failure on a non-empty one is swallowed; a null or
		/// missing ContainerPath returns early.
		/// </summary>
		~TransferSet()
		{
			// Delete only if incoming
			if (outgoing) return;    // outgoing does not own the files
			if (!Directory.Exists(ContainerPath)) return;
			try
			{
				Directory.Delete(ContainerPath);
			}
			catch (Exception)
			{
				// could not delete the folder on close - that is OK
			}
		}

		public void AddItem(TransferSetItem item)
		{
			if (item == null || string.IsNullOrEmpty(item.Identifier)) return;

			// Linking the item back to this set routes its Progress and Complete setters to the
			// delegate methods below; the set's Pushed flag is copied only at add time.
			item.ItemDelegate = this;
			item.TransferSetIdentifier = Identifier;
			item.Pushed = Pushed;
			lock (itemsLock)
			{
				items.Set(item.Identifier, item);
			}
		}

		public void RemoveItem(string identifier)
		{
			if (string.IsNullOrEmpty(identifier)) return;

			lock (itemsLock)
			{
				items.Remove(identifier);
			}
		}

		public void RemoveItem(TransferSetItem item)
		{
			if (item == null || string.IsNullOrEmpty(item.Identifier)) return;

			lock (itemsLock)
			{
				items.Remove(item.Identifier);
			}
		}

		public void RemoveAllItems()
		{
			lock (itemsLock)
			{
				items.Clear();
			}
		}

		public TransferSetItem ItemForIdentifier(string identifier)
		{
			if (string.IsNullOrEmpty(identifier)) return null;

			TransferSetItem item = null;
			lock (itemsLock)
			{
				items.TryGetValue(identifier, out item);
			}

			return item;
		}

		public void EnumerateItemsUsingAction(TransferSetItemEnumeratingAction action)
		{
			bool stop = false;
			List<TransferSetItem> localItems = null;
			lock (itemsLock)
			{
				// The action runs over a copy of the values, so it may add or remove items without
				// breaking the loop; setting stop to true ends it early.
				localItems = items.Values.ToList();
			}

			foreach (var item in localItems)
			{
				if (action != null)
					action(item, out stop);
				if (stop) break;
			}
		}

		#endregion

		#region TransferSetItemDelegate methods

		void ITransferSetItemDelegate.TransferSetItemDidComplete(TransferSetItem item)
		{
			List<TransferSetItem> localItems = null;
			lock (itemsLock)
			{
				localItems = items.Values.ToList();
			}

			// Every item being complete is not enough: with 3 items present and an expected count
			// of 5, complete is reset to false and the delegate is told the set is still open.
			bool complete = true;
			foreach (var oneItem in localItems)
			{
				if (!oneItem.Complete)
				{
					complete = false;
					break;
				}
			}

			// Log
			if (complete)
			{
				if (Count < ExpectedItemCount)
				{
					logger.Warn("All transfer set items are completed ({0}), but the number of items does not match", Identifier);
					complete = false;
				}
				else
					logger.Debug("All transfer set items are completed ({0})", Identifier);
			}

			if (SetDelegate != null)
				SetDelegate.TransferSetDidUpdateItem(this, item, complete);
		}

		void ITransferSetItemDelegate.TransferSetItemDidUpdateProgress(TransferSetItem item, float progress)
		{
			List<TransferSetItem> localItems = null;
			lock (itemsLock)
			{
				localItems = items.Values.ToList();
			}

			float newProgress = 0.0f;
			foreach (var oneItem in localItems)
			{
				newProgress += oneItem.Progress;
			}
			// Progress is the sum of item progress divided by the expected count, not the present
			// count, so items that have not arrived count as zero. Example: with Total 4 and items
			// at 1.0, 1.0 and 0.5, progress is 2.5 / 4 = 0.625.
			this.progress = newProgress / ExpectedItemCount;

			if (SetDelegate != null)
				SetDelegate.TransferSetDidUpdateProgress(this, this.progress);
		}
		#endregion
	}
}
