using System;

namespace Elbenix.AirMount.Core {

    /// <summary>
    /// Callback sink an adapter uses to ask its owner for data; the context object is passed
    /// through unchanged.
    /// </summary>
    public interface IFileAdapter {
        void FileAdapterRequestToFetchWithOffset(
            FileAdapter adapter,
            long offset, long length,
            TimeSpan timeout,
            object context,
            bool highPriority);

        /// <summary>
        /// The offset is the write offset within the file.
        /// </summary>
        void FileAdapterRequestToUploadData(
            FileAdapter adapter,
            byte[] data, long offset,
            TimeSpan timeout,
            object context);
    }
}
