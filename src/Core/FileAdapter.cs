/*
 * Wraps a ConcreteFileAdapter and turns its handler delegates into calls on Callback, passing
 * itself and Context so the receiver can tell adapters apart. Every other member forwards directly
 * to Adapter.
 */
using System;
using NLog;

namespace Elbenix.AirMount.Core
{
	public class FileAdapter
	{
        private static Logger logger = LogManager.GetLogger("FileHandler." + nameof(FileAdapter));

        /// <summary>
        /// When null, fetch and upload requests are silently dropped. A load still records the
        /// fetch as in flight and waits out its timeout, and an upload waits out its timeout and
        /// fails.
        /// </summary>
        public IFileAdapter Callback { get; set; }
        /// <summary>
        /// Passed back unchanged with every callback.
        /// </summary>
        public object Context { get; set; }
        public ConcreteFileAdapter Adapter { get; set; }
        public int RefCount { get; set; }

        public string FilePath { get { return Adapter.FilePath; } }
        public string MetadataFilePath { get { return Adapter.MetadataFilePath; } }
        public long CurrentLength { get { return Adapter.CurrentLength; } }
        public long FilledLength { get { return Adapter.FilledLength; } }

        public long MaxLength
        {
            get
            {
                return Adapter.MaxLength;
            }

            set
            {
                Adapter.MaxLength = value;
            }
        }

        public FileAdapter(string filePath)
        {
            Adapter = new ConcreteFileAdapter(filePath);
        }

        // MARK: Save
        public void SaveData(byte[] data, long offset, long length)
        {
            Adapter.SaveData(data, offset, length);
        }

        // MARK: Load
        public byte[] LoadDataAtOffset(long offset, long length, TimeSpan timeout, out string error, bool allowFetch, bool highPriority = false)
        {
            // The fetch callback may run several times for one load, once per missing range and
            // per retry, each time with the adapter's 2 MiB read length.
            return Adapter.LoadDataAtOffset(offset, length, timeout, out error, allowFetch, (long handleOffset, long handleLength, TimeSpan handleTimeout, bool handleHighPriority) =>
            {
                if (Callback != null)
                {
                    Callback.FileAdapterRequestToFetchWithOffset(this, handleOffset, handleLength, handleTimeout, Context, handleHighPriority);
                }
            }, highPriority);
        }

        // MARK: Upload
        public bool SaveAndUploadData(byte[] data, long offset, TimeSpan timeout)
        {
            return Adapter.SaveAndUploadData(data, offset, timeout, (byte[] dataToUpload, long offsetToUpload, TimeSpan timeoutToUpload) =>
            {
                if (Callback != null)
                {
                    Callback.FileAdapterRequestToUploadData(this, dataToUpload, offsetToUpload, timeoutToUpload, Context);
                }
            });
        }

        /// <summary>
        /// Must be called with the same offset the upload callback received, because the waiting
        /// upload is keyed by it.
        /// </summary>
        public void DidUploadAtOffset(long offset, bool success)
        {
            Adapter.DidUploadDataAtOffset(offset, success);
        }

        // MARK: Close
        public void Close(TimeSpan timeout)
        {
            // Unlike SaveAndUploadData, the close path sends the unsent tail whatever its size and
            // blocks for up to timeout.
            Adapter.CloseWithHandler(timeout, (byte[] dataToUpload, long offsetToUpload, TimeSpan timeoutToUpload) =>
            {
                // call callback to upload again
                if (Callback != null)
                {
                    Callback.FileAdapterRequestToUploadData(this, dataToUpload, offsetToUpload, timeoutToUpload, Context);
                }
            });
        }

        // MARK: Open
        public bool UpdateFilePath(string filePath)
        {
            return Adapter.UpdateFilePath(filePath);
        }

        // MARK: Copy
        public bool CopyToFilePath(string filePath)
        {
            return Adapter.CopyToFilePath(filePath);
        }

        // MARK: Delete
        public bool DeleteFile()
        {
            return Adapter.DeleteFile();
        }

        // MARK: Truncate
        public bool TruncateToFilesize(long filesize)
        {
            return Adapter.TruncateToFilesize(filesize);
        }
    }
}
