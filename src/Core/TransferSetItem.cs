/*
 * Holds one transferred file's name, data, size, Sum bytes, index, total and local path, and
 * reports changes to its item delegate. Setting Progress, or setting Complete to true, calls the
 * delegate that TransferSet.AddItem wires up. For incoming items the finalizer deletes the local
 * file.
 */
using System;
using System.IO;
using NLog;

namespace Elbenix.AirMount.Core
{
	public class TransferSetItem
	{
		public string Identifier { get; set; }
		public string FileName { get; set; }
		public byte[] FileData { get; set; } = null;
		public UInt32 FileSize { get; set; } = 0;
		public byte[] Sum { get; set; } = null;

		public UInt32 Index { get; set; } = 0;
		public UInt32 Total { get; set; }

		readonly object syncLock = new object();
		string filePath = null;
		public string FilePath
		{
			get
			{
				lock (syncLock)
				{
					return filePath;
				}
			}
			set
			{
				lock (syncLock)
				{
					filePath = value;
				}
			}
		}
		public Uri FileUri
		{
			get
			{
				lock (syncLock)
				{
					if (string.IsNullOrEmpty(filePath)) return null;
					// Builds a new Uri from the stored path on each read; a null or empty path
					// gives null.
					return new Uri(filePath);
				}
			}
			set
			{
				lock (syncLock)
				{
					// Only the Uri's LocalPath is kept, so FilePath and FileUri share one backing
					// value.
					filePath = value.LocalPath;
				}
			}
		}

		float progress = 0.0f;
		public float Progress
		{
			get
			{
				lock (syncLock)
				{
					return progress;
				}
			}
			set
			{
				lock (syncLock)
				{
					// Every assignment notifies the delegate, even when the value is unchanged,
					// and the call happens while this item's lock is held.
					progress = value;
					if (ItemDelegate != null)
						ItemDelegate.TransferSetItemDidUpdateProgress(this, progress);
				}
			}
		}

		bool complete = false;
		public bool Complete
		{
			get { return complete; }
			set
			{
				// Only true notifies the delegate, and it does so on each such assignment; false
				// is stored without a call.
				complete = value;
				// item delegate
				if (complete && ItemDelegate != null)
					ItemDelegate.TransferSetItemDidComplete(this);
			}
		}

		public string TransferSessionId { get; set; } = null;
		public string TransferSetIdentifier { get; set; } = null;

		// Detailed information
		public bool Outgoing { get; set; } = false;  // set to true for outgoing transfer, do not touch folder contents when deleting

		public bool Pushed { get; set; } = false;

		public ITransferSetItemDelegate ItemDelegate { get; set; } = null;
		#region Methods

		public TransferSetItem()
		{
		}

		/// <summary>
		/// Runs at garbage collection; a missing file or empty path returns early, and a failed
		/// delete is ignored.
		/// </summary>
		~TransferSetItem()
		{
			// Delete only if incoming
			if (Outgoing) return;    // outgoing does not own the files
			if (string.IsNullOrEmpty(filePath)) return;
			if (!File.Exists(filePath)) return;
			try
			{
				File.Delete(filePath);
			}
			catch (Exception)
			{
				// could not delete the file on close - that is OK
			}
		}
		#endregion
	}
}
