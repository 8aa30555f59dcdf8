/*
 * Caches a remote file in a local file. It reads and writes byte ranges at offsets, and keeps two
 * metadata stores: one for the ranges present locally and one for the ranges already sent. A read
 * that misses asks a caller-supplied handler to fetch the range and records that fetch as in
 * flight. The read then blocks on a per-offset expectation until SaveData writes bytes covering
 * that offset or the timeout passes. SaveAndUploadData saves locally, then sends the unsent tail
 * of the largest stored block through an upload handler and blocks until DidUploadDataAtOffset
 * reports the result. The object itself is the lock for file I/O, the present-range metadata and
 * the read expectations; the upload metadata, in-flight table and upload expectations each lock on
 * themselves.
 */
using Elbenix.Kit;
using NLog;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;

namespace Elbenix.AirMount.Core
{
	public class ConcreteFileAdapter
	{
        /// <summary>
        /// One logger shared by every instance; messages name the instance through ToString.
        /// </summary>
        private static Logger logger = LogManager.GetLogger("FileHandler." + typeof(ConcreteFileAdapter).Name);

        public string FilePath { get; private set; }
        public string MetadataFilePath { get { return metadata.FilePath; } }
        public long CurrentLength { get { return metadata.CurrentLength; } }
        public long FilledLength { get { return metadata.FilledLength; } }
        /// <summary>
        /// Upper bound on fetch offsets: when above zero, RequestToFetchDataWithOffset drops any
        /// request starting at or past it. TruncateToFilesize sets it to the new size.
        /// </summary>
        public long MaxLength { get; set; }

        /// <summary>
        /// Minimum remainder, 5242880 bytes, that SaveAndUploadData will send; a smaller unsent
        /// tail waits for a later save or for CloseWithHandler, which has no minimum.
        /// </summary>
        private const long UPLOAD_DATA_SIZE = (5 * 1024 * 1024);
        /// <summary>
        /// Length of every local read and every fetch request made by the private LoadDataAtOffset,
        /// 2097152 bytes, whatever length the caller asked for.
        /// </summary>
        private const long FETCH_DATA_SIZE = (2 * 1024 * 1024);

        /// <summary>
        /// Ranges written to the local file; its largest block drives uploads and its lookup by
        /// start offset serves reads.
        /// </summary>
        private FileAdapterMetadata metadata;
        /// <summary>
        /// Ranges already sent through the upload handler or saved through the public SaveData; the
        /// upload paths compare it with metadata to find the unsent tail.
        /// </summary>
        private FileAdapterMetadata uploadMetadata;
        /// <summary>
        /// Waiters for read data, keyed by the decimal string of the awaited offset; created on
        /// demand by ExpectationForOffset and removed once a save covers their offset.
        /// </summary>
        private Dictionary<string, Expectation> expectations;
        /// <summary>
        /// Start offset string mapped to requested length for each fetch in flight. An entry is
        /// removed when data is saved at exactly that offset, or when a read of an offset it
        /// covers times out.
        /// </summary>
        private Dictionary<string, long> currentFetchingOffsets;
        /// <summary>
        /// Waiters for upload replies, keyed by the decimal string of the upload offset;
        /// DidUploadDataAtOffset signals and removes the entry.
        /// </summary>
        private Dictionary<string, Expectation> uploadCompleteExpectations;

        public ConcreteFileAdapter(string filePath)
		{
            FilePath = filePath;
            metadata = new FileAdapterMetadata(FilePath, false);
            uploadMetadata = new FileAdapterMetadata(FilePath, true);
            expectations = new Dictionary<string, Expectation>();
            uploadCompleteExpectations = new Dictionary<string, Expectation>();
            currentFetchingOffsets = new Dictionary<string, long>();
        }

        /// <summary>
        /// Wakes every remaining waiter so that no read or upload stays blocked on an instance
        /// being collected.
        /// </summary>
        ~ConcreteFileAdapter()
        {
            logger.Debug("Dealloc {0}", this);
            DiscardAllExpectations();
        }

        public override string ToString()
        {
            return $"[{FilePath.LastPathComponent() ?? ""}]";
        }

        /// <summary>
        /// Ensures the parent directory exists before a write or truncate creates the file. Returns
        /// false for an empty path or for a path with no directory part, such as a bare file name,
        /// because Path.GetDirectoryName then gives an empty result.
        /// </summary>
        private bool CreateDirectoryForFilePath(string filePath)
        {
            if (string.IsNullOrEmpty(filePath))
            {
                // this shouldn't happen
                logger.Error("{0} FAILED to create directory ({1}) due to filepath is empty", this, filePath);
                return false;
            }

            string directoryPath = Path.GetDirectoryName(filePath);

            if (string.IsNullOrEmpty(directoryPath))
            {
                // this shouldn't happen
                logger.Error("{0} FAILED to create directory ({1}) due to directory path is empty", this, filePath);
                return false;
            }

            return Utils.CreateDirectory(directoryPath);
        }

        /// <summary>
        /// Entry point for fetched data: writes it like any save, then also records the range in
        /// the upload metadata so the upload paths treat it as already sent. Null or empty data
        /// records nothing.
        /// </summary>
        public void SaveData(byte[] data, long offset, long length)
        {
            SaveData(data, offset);
            if (data == null || data.Length == 0) return;

            // The length argument, not data.Length, is what gets recorded here.
            lock (uploadMetadata)
            {
                uploadMetadata.AddFileBlockMetadata(new FileBlockMetadata(offset, length));
                uploadMetadata.Synchronized();
            }
        }

        /// <summary>
        /// Writes the bytes at the offset, records the block, wakes waiters, and clears the
        /// in-flight fetch entry for this offset. Returns false when the bytes were not written.
        /// </summary>
        private bool SaveData(byte[] data, long offset)
        {
            // Having nothing to write counts as success, and no metadata is touched.
            if (data == null || data.Length == 0) return true;
            if (string.IsNullOrEmpty(FilePath)) return false;

            long length = (long)data.Length;

            // File.OpenWrite below creates a missing file, so only its directory has to be made
            // here.
            if (!File.Exists(FilePath))
            {
                if (CreateDirectoryForFilePath(FilePath))
                {
                    logger.Debug("{0} will be created with data at offset: {1}, length: {2} at path: {3}", this, offset, length, FilePath);
                }
                else
                {
                    logger.Error("{0} FAILED to save data at offset: {1} due to directory cannot be created", this, offset);
                    return false;
                }
            }

            try
            {
                lock (this)
                {
                    // OpenWrite keeps existing content, and seeking past the current end extends
                    // the file, so blocks can arrive in any order.
                    using (var fileStream = File.OpenWrite(FilePath))
                    {
                        using (BinaryWriter writer = new BinaryWriter(fileStream))
                        {
                            // Write raw data
                            writer.BaseStream.Seek(offset, SeekOrigin.Begin);
                            writer.Write(data);
                            logger.Debug("{0} saved data at offset: {1}, length: {2}", this, offset, length);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // A failed write records no block and wakes no waiter, so nothing reads the
                // missing bytes as present.
                logger.Error("{0} FAILED to save data at offset: {1}, length: {2} due to {3}", this, offset, length, e.ToString());
                return false;
            }

            // raise event for fetched data
            lock (this)
            {   // Create a metadata per chunk of bytes.
                // Save the block metadata to the metadata.
                
					metadata.AddFileBlockMetadata(new FileBlockMetadata(offset, length));
					// The new block is recorded before waiters wake, so a woken reader's block
					// lookup can see it. The call below wakes waiters whose offset lies in
					// [offset, offset + length - 1].
					metadata.Synchronized();
                FulfillAllWithinOffset(offset, length);

                // Only an in-flight entry starting exactly at this offset is cleared; a save that
                // lands inside a larger pending range leaves that request counted as in flight.
                lock (currentFetchingOffsets)
                {
                    currentFetchingOffsets.Remove(offset.ToString());
                }
            }
            return true;
        }

        /// <summary>
        /// Save write data to file at the specific offset and upload it to partner
        /// </summary>
        /// <param name="data"></param>
        /// <param name="offset"></param>
        /// <param name="timeout"></param>
        /// <param name="handler">Called when data need to be uploaded, including data, offset and timeout</param>
        public bool SaveAndUploadData(byte[] data, long offset, TimeSpan timeout, Action<byte[], long, TimeSpan> handler)
        {
            bool success = true;

            // saving first
            if (!SaveData(data, offset)) return false;

            // Only the largest stored block is considered for upload by this method.
            long largestBlockLength = metadata.LargestBlockLength;
            var blockMetadata = metadata.BlockMetadataWithLength(largestBlockLength);
            if (blockMetadata == null)
            {
                logger.Error("{0} unable to get block with length ({1})", this, largestBlockLength);
                return false;
            }

            long uploadOffset = blockMetadata.StartOffset;
            FileBlockMetadata uploadBlockMetadata = null;

            lock (uploadMetadata)
            {
                uploadBlockMetadata = uploadMetadata.BlockMetadataWithStartOffset(uploadOffset);
            }

            // A sent block with the same start and full length means nothing is left to send.
            if (uploadBlockMetadata != null && uploadBlockMetadata.Length == blockMetadata.Length)
            {
                // already uploaded, return immediately
                logger.Debug("{0} SKIPPED uploading file at offset ({1}), length ({2}) as it's already uploaded", this, uploadOffset, largestBlockLength);
                return true;
            }

            // For example, a 12 MiB block at 0 with 5 MiB already sent gives uploadSize 7 MiB at
            // offset 5 MiB, which passes the minimum; with 10 MiB sent, the 2 MiB tail is left for
            // a later call.
            long uploadSize = blockMetadata.Length;
            // A partial upload exists at this block's start, so only the remainder is sent, from
            // the end of the uploaded part.
            if (uploadBlockMetadata != null)
            {
                uploadSize = blockMetadata.Length - uploadBlockMetadata.Length;
                uploadOffset += uploadBlockMetadata.Length;
            }

            // Size of upload data too short, skip
            if (uploadSize >= UPLOAD_DATA_SIZE)
            {
                success = UploadDataAtOffset(uploadOffset, uploadSize, timeout, handler);
            }
            // When the tail is below the minimum, success stays true, so the caller still sees a
            // successful save.
            return success;
        }

        /// <summary>
        /// Reads the range back from the local file and hands it to the upload handler. The range
        /// is recorded in the upload metadata only when the reply reports success.
        /// </summary>
        private bool UploadDataAtOffset(long offset, long length, TimeSpan timeout, Action<byte[], long, TimeSpan> handler)
        {
            bool success = true;
            byte[] data = null;

            if (!File.Exists(FilePath))
            {
                logger.Error("{0} FAILED to upload data at offset ({1}) due to file does not exists", this, offset);
                return false;
            }

            // Load data at offset from file
            try
            {
                lock (this)
                {
                    using (var fileStream = File.OpenRead(FilePath))
                    {
                        using (BinaryReader reader = new BinaryReader(fileStream))
                        {
                            reader.BaseStream.Seek(offset, SeekOrigin.Begin);
                            // ReadBytes takes an int, so the length is cast. It returns fewer
                            // bytes when the file ends early, and an empty array ends as a failure
                            // below.
                            data = reader.ReadBytes((int)length);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                logger.Error("{0} FAILED to upload data at offset ({1}) due to {2}", this, offset, e.ToString());
                return false;
            }

            if (data != null && data.Length > 0)
            {
                success = UploadData(data, offset, timeout, handler);
                if (success)
                {
                    lock (uploadMetadata)
                    {
                        // The requested length is recorded, not the count actually read.
                        uploadMetadata.AddFileBlockMetadata(new FileBlockMetadata(offset, length));
                        uploadMetadata.Synchronized();
                    }
                }
            }
            else
            {
                logger.Debug("{0} FAILED to upload data at offset ({1}), length ({2}) due to error reading file", this, offset, length);
                success = false;
            }
            return success;
        }

        private bool UploadData(byte[] data, long offset, TimeSpan timeout, Action<byte[], long, TimeSpan> handler)
        {
            // The handler runs on the thread pool so this thread can start waiting at once. The
            // reply arrives later through DidUploadDataAtOffset; the expectation is taken first so
            // a reply that comes before the wait starts is not lost.
            Expectation expectation = UploadExpectationAtOffset(offset);
            Task.Run(() => handler?.Invoke(data, offset, timeout));
            // On timeout the entry stays in the upload table until a reply arrives through
            // DidUploadDataAtOffset.
            bool success = UploadWaitAtOffset(expectation, timeout);
            if (!success)
            {
                logger.Error("{0} upload timeout for data at offset ({1}), length ({2})", this, offset, (long)data.Length);
            }
            return success;
        }

        /// <summary>
        /// Reply path for uploads: a success fulfills the waiter and a failure gives it up, then
        /// the entry is dropped. If the wait already ended, UploadFulfill creates a fresh entry
        /// only for it to be removed here.
        /// </summary>
        public void DidUploadDataAtOffset(long offset, bool success)
        {
            UploadFulfill(success, offset);
            RemoveUploadExpectationAtOffset(offset);
        }

        /// <summary>
        /// Load data at the specific offset, with length indicates desired length
        /// If data not found, MAKE fetching request
        /// </summary>
        /// <param name="offset"></param>
        /// <param name="length"></param>
        /// <param name="handler"></param>
        /// <returns></returns>
        public byte[] LoadDataAtOffset(long offset, long length, TimeSpan timeout, out string error, bool allowFetch, Action<long, long, TimeSpan, bool> handler, bool highPriority = false)
        {
            byte[] data = LoadDataAtOffset(offset, length, timeout, allowFetch, handler, highPriority);
            // error is reset after the first attempt, so a hit returns data with error null.
            error = null;
            if (data != null && data.Length > 0) return data;

            // Without fetching, nothing would ever fill the gap, so there is nothing to wait for.
            if (!allowFetch) return null;

            // The wait ends early when SaveData stores a block whose range includes this offset.
            // The retry then reads again and, if it still finds nothing, waits again with the full
            // timeout.
            if (WaitForOffset(offset, timeout))
            {
                return LoadDataAtOffset(offset, length, timeout, out error, allowFetch, handler, highPriority);
            }
            else
            {
                logger.Error("{0} wait timed out for data on offset: {1}, length: {2}", this, offset, length);
                // The fetch meant to bring this offset failed or got lost: it stops counting as in
                // flight, so the next read asks again.
                lock (currentFetchingOffsets)
                {
                    // Iterating over a copy lets entries be removed from the live table inside the
                    // loop. Example: entry "1048576" with length 2097152 covers offsets 1048576 to
                    // 3145727, so a timeout at 2000000 removes it.
                    foreach (var entry in new Dictionary<string, long>(currentFetchingOffsets))
                    {
                        var startOffset = Convert.ToInt64(entry.Key);
                        if (startOffset <= offset && offset < startOffset + entry.Value)
                            currentFetchingOffsets.Remove(entry.Key);
                    }
                }
                error = "Timed out error";
                return null;
            }
        }

        private byte[] LoadDataAtOffset(long offset, long length, TimeSpan timeout, bool allowFetch, Action<long, long, TimeSpan, bool> handler, bool highPriority = false)
        {
            // The condition below replaces any length other than FETCH_DATA_SIZE, so readLength
            // always ends up 2097152 bytes: smaller reads get read-ahead and larger ones are
            // capped.
            long readLength = length;

            // Loading too small chunks of data => READ AHEAD
            if (length < FETCH_DATA_SIZE || length > FETCH_DATA_SIZE)
            {
                readLength = FETCH_DATA_SIZE;
            }

            // With no local file yet, nothing can be read; a fetch is requested for the full read
            // length.
            if (!File.Exists(FilePath))
            {
                logger.Debug("{0} load first data at offset: {1} requested length: {2}", this, offset, readLength);
                if (allowFetch)
                {
                    RequestToFetchDataWithOffset(offset, readLength, timeout, handler, highPriority);
                }
                return null;
            }

            logger.Debug("{0} load data at offset: {1} requested length: {2}", this, offset, readLength);
            FileBlockMetadata block = null;

            lock (this)
            {
                // Look up the block metadata for a block at offset.
                block = metadata.BlockMetadataWithStartOffset(offset);
            }

            if (block != null)
            {
                // Found the block containing offset
				byte[] bytes = null;
                try
                {
					lock(this)
					{
						// Reads at most the stored block length, starting at the block's own start
						// offset. Example: a 512 KiB block gives bytesToRead 524288, and the fetch
						// below then asks for 2097152 bytes starting at offset + 524288.
						long bytesToRead = Math.Min(block.Length, readLength);
						
						using(var fileStream = File.OpenRead(FilePath))
						{
							using( BinaryReader reader = new BinaryReader(fileStream))
							{
								reader.BaseStream.Seek(block.StartOffset, SeekOrigin.Begin);
								
								
								bytes = reader.ReadBytes((int)bytesToRead);
								// An empty read yields null and sets bytesToRead to 0, so the
								// fetch below starts at offset itself.
								if(bytes.Length == 0) {
									bytes = null;
									bytesToRead = 0;
								}
                            
								logger.Debug("{0} did load data at offset: {1}, read length: {2}", this, block.StartOffset, bytesToRead);
							}
						}
						
					  
						// Request server fetch next chunk of data if not enough
						if (bytesToRead < readLength)
						{
							// return data and request to fetch remaining
							long currentOffset = offset + bytesToRead;
							// The follow-up fetch asks for a full readLength again, not just the
							// shortfall.
							long currentLength = readLength;

							if (allowFetch)
							{
								RequestToFetchDataWithOffset(currentOffset, currentLength, timeout, handler, highPriority);
							}
						}
					}
                }
                catch (Exception e)
                {
                    // After an error the method returns whatever bytes holds at that point, which
                    // is null if the read did not finish.
                    logger.Error("{0} FAILED to load data at offset: {1} due to {2}", this, offset, e.ToString());
                }

                return bytes;
            }

            // Block not found, request now
            logger.Debug("{0} block with offset: {1} not found", this, offset);

            if (allowFetch)
            {
                RequestToFetchDataWithOffset(offset, readLength, timeout, handler, highPriority);
            }
            return null;
        }

        /// <summary>
        /// Records a fetch as in flight and calls the handler, unless it would duplicate one
        /// already pending. The checks and the handler call both happen under the in-flight lock,
        /// so the handler runs while that lock is held.
        /// </summary>
        private void RequestToFetchDataWithOffset(long offset, long length, TimeSpan timeout, Action<long, long, TimeSpan, bool> handler, bool highPriority = false)
        {
            // If max length is set and offset is beyond that, skip
            lock (this)
            {
                // A MaxLength of 0 or less disables this cutoff.
                if (MaxLength > 0 && offset >= MaxLength)
                {
                    logger.Debug("{0} skip fetching for offset ({1}) as its beyond max length ({2})", this, offset, MaxLength);
                    return;
                }
            }

            lock (currentFetchingOffsets)
            {
                string key = offset.ToString();

                // If the data with same offset is currently being fetched, skip
                // For read ahead, tolerating current fetches
                if (!highPriority && currentFetchingOffsets.ContainsKey(key))
                {
                    logger.Debug("{0} data with offset ({1}) is currently being fetched", this, offset);
                    return;
                }

                var shouldSkip = false;

                if (!highPriority)
                {
                    // If the data requested falls within the range of one of currently being fetching data (starting offset, starting offset + length)
                    // For read ahead, tolerating current fetches
                    foreach (var entry in currentFetchingOffsets)
                    {
                        var startOffset = Convert.ToInt64(entry.Key);
                        var currentLength = entry.Value;

                        // Example: with "0" and length 2097152 pending, offset 1048576 is skipped
                        // but offset 2097152 is not, since the range end is exclusive; an equal
                        // start was already caught by the key check above.
                        if (offset > startOffset)
                        {
                            if (offset < (startOffset + currentLength))
                            {
                                shouldSkip = true;
                                logger.Warn("{0} data at offset ({1}) falls within the range of offset currently being fetching", this, offset);
                                break;
                            }
                        }
                    }
                }

                if (shouldSkip)
                {
                    return;
                }

                // Request to fetch here
                logger.Debug("{0} start requesting to fetch for offset ({1}) with requested length ({2})", this, offset, length);
                currentFetchingOffsets.Set(key, length);
                handler?.Invoke(offset, length, timeout, highPriority);
            }
        }

        /// <summary>
        /// Called when it's about to be closed; the last upload waits up to the timeout, as a
        /// save's upload does
        /// </summary>
        public void CloseWithHandler(TimeSpan timeout, Action<byte[], long, TimeSpan> handler)
        {
            // Picks the same target as SaveAndUploadData, the unsent tail of the largest block,
            // but with no minimum size, so even a short tail is sent before closing.
            var largestBlockLength = metadata.LargestBlockLength;
            var blockMetadata = metadata.BlockMetadataWithLength(largestBlockLength);
            if (blockMetadata == null) return;

            long offset = blockMetadata.StartOffset;
            long length = blockMetadata.Length;
            FileBlockMetadata uploadBlockMetadata = null;

            lock (uploadMetadata)
            {
                uploadBlockMetadata = uploadMetadata.BlockMetadataWithStartOffset(offset);
            }

            if (uploadBlockMetadata != null)
            {
                // means uploaded
                if (uploadBlockMetadata.Length == blockMetadata.Length)
                {
                    logger.Debug("{0} SKIPPED uploading data at offset ({1}), length ({2}) as its already uploaded", this, offset, largestBlockLength);
                    return;
                }

                offset += uploadBlockMetadata.Length;
                length = blockMetadata.Length - uploadBlockMetadata.Length;
            }

            if (!UploadDataAtOffset(offset, length, timeout, handler))
            {
                logger.Error("{0} unable to upload file at offset ({1}), length ({2}) on closing", this, offset, length);
            }
        }

        public bool UpdateFilePath(string filePath)
        {
            // The file is moved first; the metadata stores follow only if the move succeeded.
            lock (this)
            {
                bool success = false;

                try
                {
                    File.Move(FilePath, filePath);
                }
                catch (Exception ex)
                {
                    logger.Error("{0} FAILED to move file from ({1}) to ({2}) due to {3}", this, FilePath, filePath, ex.ToString());
                    return false;
                }

                // FilePath changes as soon as the move succeeds, even if a metadata update below
                // fails and the method returns false.
                FilePath = filePath;

                success = metadata.UpdateFilePath(filePath);
                if (success)
                {
                    success = uploadMetadata.UpdateFilePath(filePath);
                }

                return success;
            }
        }

        public bool CopyToFilePath(string filePath)
        {
            lock (this)
            {
                bool success = false;

                try
                {
                    // The true argument makes an existing file at the destination get replaced.
                    File.Copy(FilePath, filePath, true);
                }
                catch (Exception ex)
                {
                    logger.Error("{0} FAILED to copy file from ({1}) to ({2}) due to ({3})", this, FilePath, filePath, ex.ToString());
                    return false;
                }

                success = metadata.CopyToFilePath(filePath);
                if (success)
                {
                    success = uploadMetadata.CopyToFilePath(filePath);
                }

                return success;
            }
        }

        public bool DeleteFile()
        {
            lock (this)
            {
                bool success = false;

                // A missing data file is not an error; the metadata stores are still deleted.
                if (File.Exists(FilePath))
                {
                    try
                    {
                        File.Delete(FilePath);
                    }
                    catch (Exception ex)
                    {
                        logger.Error("{0} FAILED to remove file at {1} due to {2}", this, FilePath, ex.ToString());
                        return false;
                    }
                }

                success = metadata.DeleteFile();
                if (success)
                {
                    success = uploadMetadata.DeleteFile();
                }

                return success;
            }
        }

        /// <summary>
        /// Sets the local file to filesize bytes, creating it if needed, and caps later fetches at
        /// that size through MaxLength.
        /// </summary>
        public bool TruncateToFilesize(long filesize)
        {
            lock (this)
            {
                bool success = false;

                // Check file existence
                if (!File.Exists(FilePath))
                {
                    if (CreateDirectoryForFilePath(FilePath))
                    {
                        // success set here marks a newly created file, whose metadata has nothing
                        // to truncate.
                        success = true;
                        logger.Debug("{0} created at path ({1}) with size ({2})", this, FilePath, filesize);
                    }
                    else
                    {
                        logger.Error("{0} FAILED to truncate file at path ({1}) to size ({2}) due to directory cannot be created", this, FilePath, filesize);
                        return false;
                    }
                }

                // Truncate
                try
                {
                    using (var fileStream = File.OpenWrite(FilePath))
                    {
                        // SetLength both shrinks and extends, and OpenWrite above creates the file
                        // when it is missing.
                        fileStream.SetLength(filesize);
                    }
                }
                catch (Exception ex)
                {
                    logger.Error("{0} FAILED to truncate filesize to {1} due to {2}", this, filesize, ex.ToString());
                    return false;
                }

                MaxLength = filesize;

                // Newly created file needs no metadata truncation
                if (success) return true;

                success = metadata.TruncateToFilesize(filesize);
                if (success)
                {
                    // Upload records are discarded entirely after a resize, so later upload paths
                    // find no sent block and send the largest block from its start.
                    return uploadMetadata.DeleteFile();
                }
                return success;
            }
        }

        #region Expectation for each offset

        private bool IsExpectationAvailableForOffset(long offset)
        {
            lock (this)
            {
                string key = offset.ToString();
                Expectation expectation;
                return expectations.TryGetValue(key, out expectation);
            }
        }

        /// <summary>
        /// Get-or-create under the object lock, so concurrent readers of one offset share a single
        /// waiter and are woken together.
        /// </summary>
        private Expectation ExpectationForOffset(long offset)
        {
            string key = offset.ToString();
            lock (this)
            {
                Expectation expectation = null;
                if (!expectations.TryGetValue(key, out expectation))
                {
                    expectation = new Expectation($"{this} - expectation at offset ({key})");
                    expectations.Add(key, expectation);
                }
                return expectation;
            }
        }

        private void RemoveExpectationForOffset(long offset)
        {
            string key = offset.ToString();
            lock (this)
            {
                expectations.Remove(key);
            }
        }

        private bool WaitForOffset(long offset, TimeSpan timeSpan)
        {
            Expectation expectation = ExpectationForOffset(offset);
            if (expectation == null) return false;

            var success = false;

            expectation.WaitUntil(timeSpan, (string error) =>
            {
                if (string.IsNullOrEmpty(error))
                {
                    success = true;
                }
                else
                {
                    logger.Error("{0} expectation timeout ({1})", this, error);
                    // After a timeout the expectation is reset and kept in the table, so a later
                    // wait on this offset reuses it.
                    expectation.Reset();
                }
            });

            return success;
        }

        private void EnumerateExpectationsWithinOffset(long offset, long length, Action<string, Expectation> block)
        {
            long startOffset = offset;
            // The end is inclusive: offset 4096 with length 1024 selects keys 4096 through 5119.
            long endOffset = offset + length - 1;

            lock (this)
            {
                // Iterates a copy so that the callback may remove entries from expectations.
                Dictionary<string, Expectation> blockExpectations = new Dictionary<string, Expectation>(expectations);

                foreach (var entry in blockExpectations)
                {
                    var currentOffset = Convert.ToInt64(entry.Key);

                    if (startOffset <= currentOffset && currentOffset <= endOffset)
                    {
                        block?.Invoke(entry.Key, entry.Value);
                    }
                }
            }
        }

        private void FulfillAllWithinOffset(long offset, long length)
        {
            // The lock on this is reentrant, so the same thread taking it again inside the
            // enumeration does not block.
            lock (this)
            {
                EnumerateExpectationsWithinOffset(offset, length, (string key, Expectation expectation) =>
                {
                    logger.Debug("{0} fulfillAll for offset: {1}", this, offset);
                    expectation.FulfillAll();
                    // Each woken waiter is dropped, and a later read at that offset creates a
                    // fresh one.
                    expectations.Remove(key);
                });
            }
        }

        /// <summary>
        /// Get-or-create keyed by offset, so UploadData and the later UploadFulfill use the same
        /// expectation.
        /// </summary>
        private Expectation UploadExpectationAtOffset(long offset)
        {
            string key = offset.ToString();
            lock (uploadCompleteExpectations)
            {
                Expectation expectation = null;
                if (!uploadCompleteExpectations.TryGetValue(key, out expectation))
                {
                    expectation = new Expectation($"{this} - upload complete expectation at offset ({offset})");
                    uploadCompleteExpectations.Add(key, expectation);
                }
                return expectation;
            }
        }

        private void RemoveUploadExpectationAtOffset(long offset)
        {
            string key = offset.ToString();
            lock (uploadCompleteExpectations)
            {
                uploadCompleteExpectations.Remove(key);
            }
        }

        private bool UploadWaitAtOffset(Expectation expectation, TimeSpan timeSpan)
        {
            if (expectation == null) return false;

            // Starts true and turns false only when the wait reports an error, such as a timeout.
            bool success = true; // as a start

            expectation.WaitUntil(timeSpan, (string error) =>
            {
                if (!string.IsNullOrEmpty(error)) success = false;
            });

            return success;
        }

        private void UploadFulfill(bool fulfill, long offset)
        {
            Expectation expectation = UploadExpectationAtOffset(offset);
            if (expectation == null) return;

            if (fulfill)
                expectation.FulfillAll();
            else
                expectation.Giveup();
        }

        /// <summary>
        /// Called from the finalizer. Every waiter is fulfilled rather than given up, so a blocked
        /// read wakes as if data had arrived and reads again.
        /// </summary>
        private void DiscardAllExpectations()
        {
            lock (this)
            {
                foreach (var entry in expectations)
                {
                    var expectation = entry.Value;
                    expectation.FulfillAll();
                }
                expectations.Clear();
            }

            lock (uploadCompleteExpectations)
            {
                foreach (var entry in uploadCompleteExpectations)
                {
                    var expectation = entry.Value;
                    expectation.FulfillAll();
                }
                uploadCompleteExpectations.Clear();
            }
        }
        #endregion
	}
}
