/*
 * Records which byte ranges of a data file are present, as a sorted set of inclusive [start, end]
 * blocks. The set is persisted as JSON in a side file next to the data file, with a separate
 * "-upload" name for upload records. An added block is merged with blocks that overlap or touch
 * it, so that such ranges become one, and the length properties are computed from the set. The set
 * is loaded at construction and reloaded lazily after being cleared. It is written back on
 * Dispose, from the finalizer, on request through Synchronized on a background task, and straight
 * away when the path changes or the file is truncated. metadataSetLock guards the set and its
 * file, and FileBlockMetadata holds a single range ordered by start offset.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

using NLog;

using Newtonsoft.Json;
using System.IO;
using Elbenix.Kit;

namespace Elbenix.AirMount.Core
{
    /**
     * @brief 文件适配器元数据
    **/    

    public class FileAdapterMetadata
    {
        /// <summary>
        /// Derives the side-file path from the data path and direction, then reads any existing
        /// records. If no file exists, the set stays null until MetadataSet creates it empty.
        /// </summary>
        public FileAdapterMetadata(string filePath, bool upload)
        {            
            FilePath = MetadataFilePathFromFilePath(filePath, upload);
            this.upload = upload;
            LoadMetadata();            
        }

        /// <summary>
        /// Saves the records when the object is collected without Dispose having been called;
        /// Dispose suppresses this.
        /// </summary>
        ~FileAdapterMetadata()
        {
            logger.Debug("{0} - dealloc", this);
            SaveMetadata();
            Dispose(false);
        }

        /// <summary>
        /// Only the disposing path saves here; the finalizer does its own save before calling this
        /// with false.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
                SaveMetadata();
        }

        public override string ToString()
        {
            return string.Format("[{0}]", FilePath.LastPathComponent() ?? "");
        }        

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Drops the data file's extension, appends "-upload" for upload records, then adds
        /// ".meta". For example, "C:\d\movie.mp4" gives "C:\d\movie.meta", or
        /// "C:\d\movie-upload.meta" when upload is true. Null or empty input returns null.
        /// </summary>
        public static string MetadataFilePathFromFilePath(string filePath, bool upload)
        {
            if (string.IsNullOrEmpty(filePath))
                return null;

            string metaFilePath = Path.ChangeExtension(filePath, null);
            if (upload)
                metaFilePath += "-upload";

            metaFilePath = Path.ChangeExtension(metaFilePath, "meta");

            return metaFilePath;
        }                

        /// <summary>
        /// When the field is null, reloads from disk and falls back to a new empty set, so readers
        /// of this property never see null. The field is null after DeleteFile, or when the file
        /// was missing or unreadable.
        /// </summary>
        private SortedSet<FileBlockMetadata> MetadataSet
        {
            get 
            {
                if (metadataSet == null)
                {
                    LoadMetadata();
                    if (metadataSet == null)
                    {
                        metadataSet = new SortedSet<FileBlockMetadata>();
                    }
                }
                return metadataSet; 
            }
            set 
            {
                metadataSet = value;
            }            
        }

        public string FilePath
        {
            get;
            private set;
        }

        /// <summary>
        /// One past the highest end offset, which is the length up to the last known byte with gaps
        /// included. For example, blocks [0,9] and [20,29] give 30.
        /// </summary>
        public long CurrentLength
        { 
            get
            {
                long length;

                // Max throws on an empty sequence, so the empty case is answered first.
                if (MetadataSet.Count == 0)
                    length = 0;
                else
                {
                    lock (metadataSetLock)
                    { 
                        long maxEndOffset = MetadataSet.Max(block => block.EndOffset);
                        length = maxEndOffset + 1;
                    }
                }

                return length;
            }
        }

        /// <summary>
        /// The sum of block lengths, meaning the bytes actually recorded. For [0,9] and [20,29] it
        /// is 20, which differs from CurrentLength by the size of the gaps.
        /// </summary>
        public long FilledLength
        {
            get
            {
                long length;

                if (MetadataSet.Count == 0)
                    length = 0;
                else
                {
                    lock (metadataSetLock)
                    {
                        length = MetadataSet.Sum(block => block.Length);
                    }
                }

                return length;
            }
        }

        /// <summary>
        /// The length of the longest single block: 10 in the example above, and zero when the set
        /// is empty.
        /// </summary>
        public long LargestBlockLength
        {
            get
            {
                long length;

                if (MetadataSet.Count == 0)
                    length = 0;
                else
                {
                    lock (metadataSetLock)
                    {
                        length = MetadataSet.Max(block => block.Length);
                    }
                }

                return length;
            }
        }        

        /// <summary>
        /// Schedules one background save. Further calls while that save is pending return at once,
        /// because requestToSync stays set until SaveMetadata clears it. The save runs on the
        /// thread pool and takes the same lock, so it waits until this call has released it.
        /// </summary>
        public void Synchronized()
        {
            lock (metadataSetLock)
            {
                logger.Debug("{0} will sync metadata", this);
                if (requestToSync)
                {
                    logger.Debug("{0} already request to sync metadata", this);
                    return;
                }
                requestToSync = true;                
                Task.Run(() =>
                {
                    SaveMetadata();
                    logger.Debug("{0} did sync metadata", this);
                });
            }
        }

        /// <summary>
        /// Merges a new range into the set. A block containing its start, or ending just before it,
        /// becomes the left anchor; a block containing its end, or starting just after it, extends
        /// the anchor on the right; and blocks lying strictly inside are removed. For example, with
        /// [0,9] and [20,29] stored, adding [10,19] extends [0,9] to [0,19], then to [0,29], and
        /// removes [20,29].
        /// </summary>
        public void AddFileBlockMetadata(FileBlockMetadata chunkMetadata)
        {
            // Under the same lock as the save, so a background save never serializes the set
            // while it changes.
            lock (metadataSetLock)
            {
                FileBlockMetadata leftChunk         = LeftChunkForChunk(chunkMetadata);
                FileBlockMetadata rightChunk        = RightChunkForChunk(chunkMetadata);
                SortedSet<FileBlockMetadata> middleChunks  = MiddleChunksForChunk(chunkMetadata);

                FileBlockMetadata newChunk = chunkMetadata;

                // A single existing block holding both ends already covers the new range, so
                // nothing changes; for example, adding [3,5] to [0,9].
                if (leftChunk != null && rightChunk != null && leftChunk == rightChunk)
                    return;

                if (leftChunk == null)
                    leftChunk = AdjLeftChunkForChunk(newChunk);

                if (rightChunk == null)
                    rightChunk = AdjRightChunkForChunk(newChunk);
            
                // The left block is edited in place rather than replaced. Its StartOffset, the
                // sort key, is unchanged, so its position in the SortedSet stays valid.
                if (leftChunk != null)
                {
                    newChunk = leftChunk;
                    newChunk.EndOffset = chunkMetadata.EndOffset;
                }

                if (rightChunk != null)
                {               
                    // The merged block takes the right block's end, which is at or past the new
                    // range's end.
                    newChunk.EndOffset = rightChunk.EndOffset;
                    MetadataSet.Remove(rightChunk);
                }
            
                if (middleChunks.Count > 0)
                {
                    foreach (var middleChunk in middleChunks)
                    {
                        MetadataSet.Remove(middleChunk);
                    }
                }
            
                // When a left block was found, this is the same object already in the set, and Add
                // leaves the set unchanged. Otherwise the caller's own object is stored, with its
                // EndOffset possibly moved right by the step above.
                MetadataSet.Add(newChunk);     
            }
        }

        /// <summary>
        /// Finds a block that contains offset and returns a copy that starts at offset and keeps
        /// the same end; for example, offset 4 in [0,9] gives [4,9]. Returns null when no block
        /// covers offset. The stored block is not changed.
        /// </summary>
        public FileBlockMetadata BlockMetadataWithStartOffset(long offset)
        {
            List<FileBlockMetadata> blocks = MetadataSet.Where(block => block.StartOffset <= offset && block.EndOffset >= offset).ToList();
            var firstBlock = blocks.FirstOrDefault();
            if (firstBlock == null)
                return null;

            var newBlock   = firstBlock.Copy();
            newBlock.StartOffset = offset;
            return newBlock;                
        }

        /// <summary>
        /// Returns the first stored block, in start order, whose length equals length exactly, or
        /// null if there is none. The result is the stored object itself, not a copy.
        /// </summary>
        public FileBlockMetadata BlockMetadataWithLength(long length)
        {
            List<FileBlockMetadata> blocks = MetadataSet.Where(block => block.Length == length).ToList();
            return blocks.FirstOrDefault();
        }

        /// <summary>
        /// Writes the records, moves the side file so it sits next to the new data path, then
        /// reloads from the new location. On failure the old path is kept.
        /// </summary>
        public bool UpdateFilePath(string filePath)
        {
            lock (metadataSetLock)
            {
                string metaPath = FileAdapterMetadata.MetadataFilePathFromFilePath(filePath, upload);
                // Saving first makes the file on disk match the in-memory set before it is moved.
                SaveMetadata();

                try
                {
                    File.Move(FilePath, metaPath);
                }
                catch (Exception ex)
                {
                    logger.Error("{0} FAILED to move metadata file from ({1}) to ({2}) due to {3}", this, FilePath, metaPath, ex.ToString());
                    return false;
                }

                logger.Debug("MOVED meta file from ({0}) to ({1})", FilePath, metaPath);

                FilePath = metaPath;
                // Reloads from the moved file so the set reflects what was just written there.
                LoadMetadata();

                return true;
            }
        }

        /// <summary>
        /// Copies the side file to the name derived from filePath, overwriting any file there. This
        /// object keeps its own path and records. Nothing is saved before copying, so the copy
        /// holds what was last written to disk.
        /// </summary>
        public bool CopyToFilePath(string filePath)
        {
            lock (metadataSetLock)
            {
                string metaPath = FileAdapterMetadata.MetadataFilePathFromFilePath(filePath, upload);

                try
                {                   
                    File.Copy(FilePath, metaPath, true);
                }
                catch (Exception ex)
                {
                    logger.Error("{0} FAILED to copy metadata file from ({1}) to ({2}) due to ({3})", this, FilePath, metaPath, ex.ToString());
                    return false;
                }

                return true;
            }
        }

        /// <summary>
        /// Deletes the side file if it is present and clears the in-memory set; the next access
        /// through MetadataSet then starts empty. If the delete throws, the set is kept and false
        /// is returned.
        /// </summary>
        public bool DeleteFile()
        {
            lock (metadataSetLock)
            {
                if (File.Exists(FilePath))
                {
                    try
                    {
                        File.Delete(FilePath);
                    }
                    catch (Exception ex)
                    {
                        logger.Error("{0} FAILED to remove metadata file at {1} due to {2}", this, FilePath, ex.ToString());
                        return false;
                    }
                }

                // Set to null rather than cleared. Until the set is next used, SaveMetadata skips
                // writing and so does not recreate the file.
                MetadataSet = null;

                return true;
            }
        }

        /// <summary>
        /// Replaces all records with one block [0, filesize-1] and saves at once, so the whole file
        /// is treated as present. Zero is rejected.
        /// </summary>
        public bool TruncateToFilesize(long filesize)
        {
            // Checked before taking the lock, because a length of zero would make the block
            // [0,-1].
            if (filesize == 0)
            {
                logger.Error("{0} FAILED to truncate metadata file at path: {1} due to filesize is 0", this, FilePath);
                return false;
            }

            lock (metadataSetLock)
            {
                MetadataSet.Clear();
                MetadataSet.Add(new FileBlockMetadata(0, filesize));
                SaveMetadata();
            }

            return true;
        }

        /// <summary>
        /// Replaces the set with the contents of the side file when that file exists. On a read or
        /// parse error, the previous set is kept and the error is only logged.
        /// </summary>
        private void LoadMetadata()
        {
            if (string.IsNullOrEmpty(FilePath) || !File.Exists(FilePath))
                return;

            lock (metadataSetLock)
            {
                try
                {
                    string serialized = File.ReadAllText(FilePath, Encoding.UTF8);
                    metadataSet = JsonConvert.DeserializeObject<SortedSet<FileBlockMetadata>>(serialized);
                }
                catch (Exception ex)
                {
                    logger.Error("{0} FAILED to load metadata from file due to {1}", this, ex.ToString());
                }
            }
        }

        /// <summary>
        /// Writes the set as JSON, overwriting the side file. It clears requestToSync on every path
        /// out, including a failed write, so a later Synchronized call can schedule another save.
        /// </summary>
        private void SaveMetadata()
        {
            if (string.IsNullOrEmpty(FilePath))
            {
                logger.Error("{0} FAILED to write metadata to file due to missing file path", this);
                requestToSync = false;
                return;
            }

            lock (metadataSetLock)
            {
                // Reads the field, not MetadataSet, so saving never triggers a reload or creates
                // an empty set.
                if (metadataSet == null)
                {
                    requestToSync = false;
                    return;
                }

                try
                {
                    string serialized = JsonConvert.SerializeObject(metadataSet);
                    File.WriteAllText(FilePath, serialized, Encoding.UTF8);
                }
                catch (Exception ex)
                {
                    logger.Error("{0} FAILED to write metadata to file due to {1}", this, ex.ToString());
                }
                finally
                {
                    requestToSync = false;
                }
            }
        }

        /// <summary>
        /// Finds a block ending one byte before the chunk starts, the touching left neighbour; a
        /// chunk starting at offset 0 has none. Among several, the one starting earliest wins.
        /// </summary>
        private FileBlockMetadata AdjLeftChunkForChunk(FileBlockMetadata chunk)
        {
            if (chunk == null || chunk.StartOffset == 0)
                return null;

            var adjLeftChunks = MetadataSet.Where(block => block.EndOffset == chunk.StartOffset - 1).ToList();
            if (adjLeftChunks.Count == 0)
                return null;

            long leftMostStartOffset = adjLeftChunks.Min(block => block.StartOffset);
            var leftChunkWithLeftMostStartOffset = adjLeftChunks.Where(block => block.StartOffset == leftMostStartOffset).ToList();
            return leftChunkWithLeftMostStartOffset.FirstOrDefault();
        }                

        /// <summary>
        /// Finds a block covering the chunk's start offset. Among several, the one with the
        /// smallest start is chosen, so the merge reaches furthest left.
        /// </summary>
        private FileBlockMetadata LeftChunkForChunk(FileBlockMetadata chunk)
        {
            if (chunk == null)
                return null;

            var containsStartOffsetChunks = MetadataSet.Where(block => block.EndOffset >= chunk.StartOffset && block.StartOffset <= chunk.StartOffset).ToList();
            if (containsStartOffsetChunks.Count == 0)
                return null;

            long leftMostStartOffset = containsStartOffsetChunks.Min(block => block.StartOffset);
            var leftChunkWithLeftMostStartOffset = containsStartOffsetChunks.Where(block => block.StartOffset == leftMostStartOffset).ToList();
            return leftChunkWithLeftMostStartOffset.FirstOrDefault();
        }
        
        /// <summary>
        /// Finds a block starting right after the chunk ends; among several, the one ending latest
        /// wins. long.MaxValue is checked first because EndOffset + 1 would overflow.
        /// </summary>
        private FileBlockMetadata AdjRightChunkForChunk(FileBlockMetadata chunk)
        {
            if (chunk.EndOffset == long.MaxValue)
                return null;

            var adjRightChunks = MetadataSet.Where(block => block.StartOffset == chunk.EndOffset + 1).ToList();
            if (adjRightChunks.Count == 0)
                return null;

            long rightMostEndOffset = adjRightChunks.Max(block => block.EndOffset);
            var rightChunksWithRightMostEndOffset = adjRightChunks.Where(block => block.EndOffset == rightMostEndOffset).ToList();
            return rightChunksWithRightMostEndOffset.FirstOrDefault();
        }

        /// <summary>
        /// Finds a block covering the chunk's end offset, taking the one that reaches furthest
        /// right.
        /// </summary>
        private FileBlockMetadata RightChunkForChunk(FileBlockMetadata chunk)
        {            
            var containsEndOffsetChunks = MetadataSet.Where(block => block.EndOffset >= chunk.EndOffset && block.StartOffset <= chunk.EndOffset).ToList();
            if (containsEndOffsetChunks.Count == 0)
                return null;

            long rightMostEndOffset = containsEndOffsetChunks.Max(block => block.EndOffset);
            var rightChunksWithRightMostEndOffset = containsEndOffsetChunks.Where(block => block.EndOffset == rightMostEndOffset).ToList();
            return rightChunksWithRightMostEndOffset.FirstOrDefault();
        }

        /// <summary>
        /// Returns blocks lying strictly inside the chunk, with neither end on the chunk's ends.
        /// Blocks that share an end with the chunk are found by the left and right lookups instead.
        /// </summary>
        private SortedSet<FileBlockMetadata> MiddleChunksForChunk(FileBlockMetadata chunk)
        {
            var middleChunks = MetadataSet.Where(block => block.StartOffset > chunk.StartOffset && block.EndOffset < chunk.EndOffset).ToList();            
            return new SortedSet<FileBlockMetadata>(middleChunks);
        }        

        /// <summary>
        /// Logs every block in start order as a run of [start,end] pairs.
        /// </summary>
        private void Dump()
        {
            string dump = "";
            foreach (var metadata in MetadataSet)
            {
                dump += metadata.ToString();
            }

            logger.Debug("{0} {1}", this, dump);
        }

        static private Logger logger = LogManager.GetLogger("FileHandler.FileAdapterMetadata");

        /// <summary>
        /// Null means no records are loaded yet; MetadataSet creates the set on demand.
        /// </summary>
        private SortedSet<FileBlockMetadata> metadataSet = null;                
        private readonly object metadataSetLock = new object();
        /// <summary>
        /// Selects the "-upload" side-file name, both at construction and when moving or copying.
        /// </summary>
        bool upload;
        /// <summary>
        /// Set while a background save is scheduled; cleared by SaveMetadata.
        /// </summary>
        bool requestToSync;        
    }

    /// <summary>
    /// An inclusive byte range, whose Length is EndOffset - StartOffset + 1, so [0,9] has length
    /// 10. Blocks are ordered by StartOffset only, so a SortedSet holds at most one block per start
    /// offset.
    /// </summary>
    public class FileBlockMetadata : IComparable
    {
        /// <summary>
        /// StartOffset is set before Length, which then fixes EndOffset; for example, (100, 50)
        /// gives [100,149].
        /// </summary>
        public FileBlockMetadata(long offset, long length)
        {
            StartOffset = offset;
            Length = length;
        }

        public long StartOffset
        {
            get;
            set;
        }

        public long EndOffset
        {
            get;
            set;
        }

        public long Length
        {
            get
            {
                lock (this)
                {
                    return EndOffset - StartOffset + 1;
                }
            }
            set
            {
                lock (this)
                {
                    // Moves the end and keeps the start.
                    EndOffset = StartOffset + value - 1;
                }
            }
        }

        /// <summary>
        /// Makes a separate block with the same range, so the caller can change it without touching
        /// the stored one.
        /// </summary>
        public FileBlockMetadata Copy()
        {
            return new FileBlockMetadata(StartOffset, Length);
        }

        public override string ToString()
        {
            return string.Format("[{0},{1}]", StartOffset, EndOffset);
        }

        /// <summary>
        /// Equal when both ends match, whereas CompareTo looks only at the start.
        /// </summary>
        public override bool Equals(object obj)
        {
            FileBlockMetadata metadata = obj as FileBlockMetadata;
            if (metadata == null)
                return false;

            return StartOffset == metadata.StartOffset && EndOffset == metadata.EndOffset;
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }

        /// <summary>
        /// Orders by start offset. A null argument sorts first, and an argument that is not a block
        /// throws ArgumentException.
        /// </summary>
        public int CompareTo(object obj)
        {
            if (obj == null)
                return 1;

            FileBlockMetadata block = obj as FileBlockMetadata;
            if (block != null)
                return StartOffset.CompareTo(block.StartOffset);

            throw new ArgumentException("Object is not a FileBlockMetadata");
        }
    }
}
