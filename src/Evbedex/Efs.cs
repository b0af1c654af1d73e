using System;
using System.Text;
using System.IO;
using System.Collections;

namespace Evbedex
{
    /// <summary>
    /// A file system stored inside a single container file, able to recover from interrupted writes and compressions.
    /// </summary>
    public class Efs
    {
        private const bool SHOW_DEBUGGING_TEXT = true;
        private const bool SHOW_MORE_DEBUGGING_TEXT = false;

        /// <summary> Size in bytes of an EFS block. </summary>
        public const int STORAGE_BLOCK = 4096;
        
        /// <summary> Size in bytes of the resource fork at the start of each file. </summary>
        public const int RESOURCE_FORK_SIZE = 4096;

        /// <summary> Number of table entries in each table. </summary>
        public const int TABLE_SIZE = 8192;
        
        /// <summary> Size in bytes of a FileDescriptor. </summary>
        public const int FILE_DESCRIPTOR_SIZE = 25;
        
        /// <summary> Size of each table entry in bytes. </summary>
        public const int TABLE_ENTRY_SIZE = 8;
        private const int TABLE_HEADER_SIZE = 4;
        /// <summary>
        /// Must divide TABLE_SIZE (8192 = 8 * 1024), so that a free-number scan stays inside one
        /// table.
        /// </summary>
        private const int FREE_NUMBERS_TO_TRACK = 1024;

        /// <summary>4 bytes of EFS_MAGIC in the header.</summary>
        private const int EFS_MAGIC = 0x4546531A;

        /// <summary>Version number of the EFS specification this file system complies with.</summary>
        private const byte EFS_VERSION = 1;
        
        /// <summary>
        /// Must match the layout WriteHeader builds: 4+1+1+4+4+4+8+4+8+4 = 42 bytes.
        /// </summary>
        private const int EFS_HEADER_SIZE = 42;  // Length of the header in bytes

        ////// For internal use only... //////
        private string                  pathName;
        private ClearFileBlock          fs;
        private long tableLocation;
        private int tableLength;
        /// <summary>
        /// Numbers known to be free, handed out by GetNextFreeNumber. freeNumberHint is the next
        /// file number its scan reads.
        /// </summary>
        private ArrayList freeNumbers;
        private int freeNumberHint;
        private bool writing;
        private bool compressing;
        private bool movingFile;
        private bool movingTable;

        private long movingCopyOffset;  // So that if we crash, we can pick up where we left off
        private int movingSourceFile;  // When doing a COMPRESS, which file (actually its file number) is being moved
        private long movingNewLocation;  // And where is it being moved to (offset from beginning of the file)?
        private int movingTableNumber;  // When doing a COMPRESS, which table is being moved? (used when moving tables)

        private int writingFile;  // Which file is being written (actual number) or -1 if none is being written to.
        
                // So we can fix the file length in case we crash while we are writing...
        private EfsFileDescriptor writingFileDescriptor = null;
        private long writingFDLocation = -1;

        /// <summary>
        /// firstFile and lastFile are the head and tail of the chain linked through NextFile, and
        /// -1 when there are no files.
        /// </summary>
        private int firstFile;
        private int lastFile;
        private ArrayList openFiles;

        private bool opened;

        public static Random RandomNumbers;
        ////// End: For internal use only. //////

        /// <summary> Create a new EFS object. </summary>
        public Efs()
        {
            // RandomNumbers is static, so every new Efs replaces the generator shared by all
            // instances.
            RandomNumbers = new Random();

            writing = false;
            compressing = false;
            movingFile = false;
            movingTable = false;
            writingFile = -1;
            writingFileDescriptor = null;
            writingFDLocation = -1;
            lastFile = -1;
            firstFile = -1;
            movingSourceFile = -1;
            movingCopyOffset = -1;
            movingTableNumber = -1;
            movingNewLocation = -1;
            openFiles = new ArrayList();
            freeNumbers = new ArrayList(FREE_NUMBERS_TO_TRACK);
            freeNumberHint = 0;
            opened = false;
            // The table header starts right after the 42-byte header.
            tableLocation = EFS_HEADER_SIZE;
        }
        
        /// <summary> Get the number (name) of the last file in the file system. </summary>
        /// <value> Return the file number of the last file in the file system. </value>
        /// <remarks> If no file system is open, then return -1 </remarks>
        public int LastFile
        {
            get
            {
                return lastFile;
            }
        }
        
        /// <value> The writing file. </value>
        public int WritingFile
        {
            get
            {
                // -2 means nothing is being written. It is kept apart from the -1 that writingFile
                // holds when no file is set.
                if (writing)
                {
                    return writingFile;
                }
                return -2;
            }
        }
        
        /// <summary> Create a new, empty file system file.
        /// Overwrite if it already exists. </summary>
        /// <param name="PathName"> Path and file name to create. </param>
        public void Create(String PathName)
        {
            pathName = PathName;
            fs = new ClearFileBlock(pathName, FileMode.Create);

            // Writes the header, then a table count of zero. Tables and their entry area are
            // written by the first CreateFile.
            WriteHeader();
            tableLength = 0;
            WriteTableHeader();
            freeNumbers.Clear();
            freeNumberHint = 0;
            opened = true;
        }
        
        /// <summary> Create a new, empty file system file.
        /// It will open the same open file, and overwrite it if it already exists. </summary>
        public void Recreate()
        {
            if (opened)
            {
                Close(); // in case we already have a file opened...
            }
            // Failures to delete are ignored, since Create opens with FileMode.Create, which
            // truncates an existing file.
            try
            {
                File.Delete(pathName);
            }
            catch
            {
                // in case it does not exist.
            }
            Create(pathName);
        }

        /// <summary> Open the file system.
        /// If the file does not exist, it will create an empty one.
        /// If the file is too small to be a valid file system, it will empty it and create a new empty one. </summary>
        /// <param name="PathName"> Path and filename to the file system file. </param>
        public void Open(String PathName)
        {
            byte[] buff = new byte[STORAGE_BLOCK];

            pathName = PathName;
            fs = new ClearFileBlock(pathName, FileMode.OpenOrCreate);
            // A file shorter than the header, a wrong magic value or a different version makes
            // Open replace the container with an empty file system. Nothing of the old content is
            // kept.
            if ((fs.Length < EFS_HEADER_SIZE) || !ReadHeader())
            {
                fs.Close();  // close it, them recreate it.
                Create(pathName);
                return;
            }
            
            fs.Seek(tableLocation, SeekOrigin.Begin);
            fs.Read(buff, 0, TABLE_HEADER_SIZE);
            tableLength = EfsUtil.BATI(buff, 0);
            
            opened = true;
            // An interrupted write is rolled back first. A half-finished move is completed next,
            // and then the header is rewritten with compressing cleared.
            if (writing)
            {
                RecoverWrite();
            }
            if (compressing)
            {
                if (movingFile)
                {
                    RecoverMoveFile();
                }
                if (movingTable)
                {
                    RecoverMoveTable();
                }
                compressing = false;  // a compress stopped between moves leaves every file where it is
                WriteHeader();
            }
        }
        
        /// <summary> Delete a file from the file system.
        /// The actual data will not be deleted from the storage file for performance purposes. </summary>
        /// <param name="FileNumber"> Number of the file to delete. </param>
        public void DeleteFile(int FileNumber)
        {
            if (!opened)
            {
                throw new IOException("Can't delete a file since Efs is not open.");
            }

            long loc;
            EfsFileDescriptor f = Lookup(FileNumber, out loc);
            // Unknown numbers and invalid descriptors are ignored.
            if (f == null)
                return; // do nothing
            if (!f.Valid)
                return; // do nothing

            // Only the flag changes. The space stays allocated, and the descriptor stays in the
            // chain until Compress.
            f.Deleted = true;

            lock(fs)
            {
                fs.Seek(loc, SeekOrigin.Begin);
                fs.Write(f.GetBytes(), 0, FILE_DESCRIPTOR_SIZE);
                fs.Flush();
            }
        }
        
        /// <summary> Compress a file system.  Compression actually removes deleted files and gaps in between. </summary>
        /// <remarks> Note that this could take some time if there are gigabytes of data to shift around. </remarks>
        public void Compress()
        {
            if (!opened)
            {
                throw new IOException("Can't compress since Efs is not open.");
            }

            EfsFileDescriptor curFD, nextFD;
            long curFDLocation=0;
            long nextFDLocation=0;
            long compressBytesMoved=0;
            long gapSize=0;
            long gapStart=-1;
            int lastNotDeleted=-1;
            int i;
            int curTable;
            int nextTable;
            long[] tablePointers = new long[TABLE_SIZE];
            tablePointers.Initialize();
            
            // The compressing flag is stored before anything moves. Open uses it to run recovery,
            // and Write and OpenFile for writing refuse to run while it is set.
            compressing = true;
            WriteHeader();
            
            byte[] buff = new byte[STORAGE_BLOCK * 16]; // 64 K

            EfsTableEntry tEntry = null;

            lock(fs)
            {
                fs.Flush();
                fs.Seek(tableLocation + TABLE_HEADER_SIZE, SeekOrigin.Begin);
                fs.Read(buff, 0, STORAGE_BLOCK * 16);
            }

            // The entry area holds 16 blocks of 4096 bytes, which is 65536 / 8 = 8192 table
            // entries, one per possible table.
            for (int j = 0; j < tableLength; j++)
            {
                tEntry = new EfsTableEntry(buff, j * TABLE_ENTRY_SIZE);
                tablePointers[j] = tEntry.Pointer;
            }
            buff = null;
            
            // Walks the chain from firstFile through NextFile. compressBytesMoved is the total
            // free space met so far, and gapStart is the lowest free offset. Once anything is
            // freed, every surviving file and table after it slides down to gapStart.
            curFD = Lookup(firstFile, out curFDLocation);
            while (curFD != null)
            {
                nextFD = Lookup(curFD.NextFile, out nextFDLocation);
                if (nextFD != null)
                {
                    // A gap is the space between the end of this file's allocation and the start
                    // of the next file. Tables between them are not free space, so each table
                    // crossed takes off 204800 bytes. Example: current file 100 in table 0 and
                    // next file 16400 in table 2 leave tables 1 and 2 between them, so 409600
                    // bytes are subtracted.
                    gapSize = nextFD.Position - (curFD.Position + curFD.AllocatedSize);
                    if (curFD.NextIsTable)
                    {
                        // The bits above the low 13 give the table number, since TABLE_SIZE is
                        // 8192 = 2^13.
                        nextTable = nextFD.Number >> 13;
                        curTable = curFD.Number >> 13;
                        for (i = curTable + 1; i <= nextTable; i++)
                        {
                            gapSize -= FILE_DESCRIPTOR_SIZE * TABLE_SIZE; // size of a table
                        }
                    }
                    if (gapSize > 0)
                    {
                        compressBytesMoved += gapSize;
                        if (gapStart < 0)
                        {
                            gapStart = curFD.Position + curFD.AllocatedSize;
                        }
                    }
                }

                // Gap at the end?
                if ((curFD.Number == lastFile) && (fs.Length > (curFD.Position + curFD.AllocatedSize)))
                {
                    // Bytes after the last file's allocation, up to the container end, are freed
                    // by the final truncation, except for a table appended after that file.
                    compressBytesMoved += fs.Length - (curFD.Position + curFD.AllocatedSize);
                    if (curFD.NextIsTable)
                    {
                        compressBytesMoved -= FILE_DESCRIPTOR_SIZE * TABLE_SIZE; // the table after it is no gap
                    }
                }

                // A deleted file's whole allocation is freed. Its descriptor slot is refilled, and
                // its predecessor is linked past it.
                if (curFD.Deleted)
                {
                    compressBytesMoved += curFD.AllocatedSize;
                    if (curFD.Number == firstFile)  // this is the first file, so we're deleting the first file...
                    {
                        // firstFile is updated and written at once, so the stored chain head
                        // points to a live descriptor before this one is overwritten.
                        firstFile = curFD.NextFile;
                        WriteHeader();
                    }
                    if (gapStart < 0) // If we are starting a gap, it starts at the beginning of this file
                    {
                        if (curFD.AllocatedSize > 0)
                        {
                            gapStart = curFD.Position; // don't bother if this file doesn't use any space
                        }
                    }
                    if (lastNotDeleted >= 0)  // then there is a previous file that is not deleted...
                    {
                        long prevFDLocation = 0;
                        EfsFileDescriptor prevFD = Lookup(lastNotDeleted, out prevFDLocation);
                        // lastNotDeleted is the nearest surviving predecessor, so a run of deleted
                        // files is unlinked one at a time, each pass rewriting the same
                        // predecessor.
                        prevFD.NextFile = curFD.NextFile;
                        if (curFD.NextIsTable)  // So we poke a hole in the file system if we remove a table that has no files in it any more
                        {
                            // Taking on the flag keeps the table between the two files subtracted
                            // on later passes and in GetWastedSpace.
                            prevFD.NextIsTable = true;
                        }
                        lock(fs)
                        {
                            fs.Seek(prevFDLocation, SeekOrigin.Begin);
                            fs.Write(prevFD.GetBytes(), 0, FILE_DESCRIPTOR_SIZE);
                            fs.Seek(curFDLocation, SeekOrigin.Begin);
                            fs.Write(EfsFileDescriptor.GetRandBytes(), 0, FILE_DESCRIPTOR_SIZE); // write out the "empty" descriptor in case an existing used descriptor is just overwritten with null bytes
                            fs.Flush();
                        }
                    }
                    else
                    {
                        lock(fs)
                        {
                            fs.Seek(curFDLocation, SeekOrigin.Begin);
                            fs.Write(EfsFileDescriptor.GetRandBytes(), 0, FILE_DESCRIPTOR_SIZE); // write out the "empty" descriptor in case an existing used descriptor is just overwritten with null bytes
                            fs.Flush();
                        }
                    }
                    // Freed numbers are kept for GetNextFreeNumber, at most FREE_NUMBERS_TO_TRACK
                    // of them. The rest are found again by its table scan.
                    if (freeNumbers.Count < FREE_NUMBERS_TO_TRACK)
                    {
                        freeNumbers.Add(curFD.Number);
                    }
                }
                else  // the file is not deleted:
                {
                    lastNotDeleted = curFD.Number;
                    if (compressBytesMoved > 0)
                    {
                        // gapStart lies below the file only once a gap has opened before it. The
                        // file is moved down, and the gap start then advances past the file's new
                        // allocation.
                        if (gapStart < curFD.Position)
                        {
                            MoveFile(curFD, curFDLocation, gapStart);
                            gapStart += curFD.AllocatedSize;
                        }
                    }
                }
                
                // Tables sit between files in the data area, so once space has been freed they
                // slide down too, each taking the next 204800 bytes at gapStart.
                if (curFD.NextIsTable && (compressBytesMoved > 0))
                {
                    if (nextFD != null)
                    {
                        nextTable = nextFD.Number >> 13;
                        curTable = curFD.Number >> 13;
                        for (i = curTable + 1; i <= nextTable; i++)
                        {
                            MoveTable(i, gapStart);
                            gapStart += FILE_DESCRIPTOR_SIZE * TABLE_SIZE;  // size of a table
                        }
                        // Moving a table moves the next file's descriptor with it, so
                        // nextFDLocation is looked up again before it is used as the next
                        // curFDLocation.
                        Lookup(nextFD.Number, out nextFDLocation);
                    }
                    else  // it must be at the end
                    {
                        // With no next file, the only table after this file is the one numbered
                        // right after its own.
                        MoveTable((curFD.Number >> 13) + 1, gapStart);
                        gapStart += FILE_DESCRIPTOR_SIZE * TABLE_SIZE;  // size of a table
                    }
                }

                curFD = nextFD;
                curFDLocation = nextFDLocation;
            }
            
            // Everything above the last moved item is now free, so the container is shortened by
            // the total. Example: a 10 MB container with 1 MB freed ends at 9 MB.
            fs.SetLength(fs.Length - compressBytesMoved);
            fs.Flush();
            
            // Deleted files at the tail of the chain are gone, so the last survivor becomes
            // lastFile, or -1 if none survive.
            lastFile = lastNotDeleted;
            compressing = false;
            WriteHeader();
        }
        
        /// <summary> Closes a file system. </summary>
        public void Close()
        {
            opened = false;
            fs.Close();
        }
        
        /// <summary> Close a file that is open for either reading or writing. </summary>
        /// <param name="FileNumber"> Number of file to close. </param>
        /// <remarks> If you are still writing to the file, call CloseFile anyway now that you are done writing. </remarks>
        public void CloseFile(int FileNumber)
        {
            if (!opened)
            {
                throw new IOException("Can't close file since Efs is not open.");
            }
            
            // Closing the file being written pads its last partial block, saves the deferred
            // descriptor and clears the writing state in the header.
            if (writingFile == FileNumber) // if we are writing to this file now...
            {
                // Example: Length 5000 leaves 5000 % 4096 = 904 bytes in the last block, so 3192
                // random bytes fill it to 8192. A length of zero or a multiple of 4096 needs no
                // padding.
                if (writingFileDescriptor != null && (writingFileDescriptor.Length > 0) && (writingFileDescriptor.Length % STORAGE_BLOCK) > 0) // have to fill the allocation with random bytes
                {
                    byte[] randFill = new byte[STORAGE_BLOCK];
                    RandomNumbers.NextBytes(randFill);
                    lock(fs)
                    {
                        fs.Seek(writingFileDescriptor.Position + writingFileDescriptor.Length, SeekOrigin.Begin);
                        fs.Write(randFill, 0, STORAGE_BLOCK - (int)(writingFileDescriptor.Length % STORAGE_BLOCK));
                        fs.Flush();
                    }
                }
                if (writingFileDescriptor != null) // the descriptor of writes that did not flush it
                {
                    lock(fs)
                    {
                        fs.Seek(writingFDLocation, SeekOrigin.Begin);
                        fs.Write(writingFileDescriptor.GetBytes(), 0, FILE_DESCRIPTOR_SIZE);
                        fs.Flush();
                    }
                }
                
                writingFileDescriptor = null;
                writingFDLocation = -1;
                writing = false;
                writingFile = -1;
                WriteHeader();
            }
            // ArrayList.Remove drops only the first matching entry, and OpenFile adds one entry
            // per call.
            openFiles.Remove(FileNumber);
        }
        
        /// <summary>
        /// Adds file fileNumber at the end of the chain. Its data position is the container length
        /// at the time it is created, so data of files or tables created later follows it.
        /// </summary>
        public EfsFileDescriptor CreateFile(int fileNumber, out long fileDescriptorLocation)
        {
            if (!opened)
            {
                throw new IOException ("Can't create file since Efs is not open.");
            }

            long i;
            EfsFileDescriptor d;
            EfsTableEntry tableEntry;
            byte[] buff = new byte[STORAGE_BLOCK];
            long tableTopLoc=0;
            // Example: file 10000 is slot 10000 & 8191 = 1808 of table 10000 >> 13 = 1.
            int tableNum = (fileNumber >> 13);  // Table that we're writing to
            int fileNum = fileNumber & (TABLE_SIZE - 1);  // File number within the file table

            // The first file ever created writes the full table entry area: 8192 entries of 8
            // bytes, 65536 bytes right after the table header. Tables added later only fill in
            // their entry.
            if (tableLength == 0)  // then write a table entry to the header section for the first one
            {
                lock(fs)
                {
                    fs.Seek(tableLocation + TABLE_HEADER_SIZE, SeekOrigin.Begin);
                    for (i = 0; i < TABLE_SIZE; i++)  // write an empty table
                    {
                        fs.Write(EfsTableEntry.GetRandBytes(), 0, TABLE_ENTRY_SIZE);
                    }
                    fs.Flush();
                }
            }

            // A new table of 8192 slots of 25 bytes (204800 bytes) is appended at the end. The
            // count is written first, then the table, then its entry. Last, the previous last file
            // is marked NextIsTable, so Compress and GetWastedSpace do not count the table as free
            // space.
            if (tableNum > (tableLength - 1))
            {
                tableLength += 1;       // Increase the number of tables
                WriteTableHeader();

                long newTableLoc;
                lock(fs)
                {
                    // make a new table by writing the block to the end of the file
                    fs.Seek(0, SeekOrigin.End);
                    newTableLoc = fs.Position;
                    for (long x = 0; x < TABLE_SIZE; x++)  // write an empty table
                    {
                        fs.Write(EfsFileDescriptor.GetRandBytes(), 0, FILE_DESCRIPTOR_SIZE);
                    }
                    fs.Flush();
                }

                // Now make a table entry for it in the header block...
                tableTopLoc = tableLocation + TABLE_HEADER_SIZE + ((tableLength - 1) * TABLE_ENTRY_SIZE);
                tableEntry = new EfsTableEntry(newTableLoc);
                lock(fs)
                {
                    fs.Seek(tableTopLoc, SeekOrigin.Begin);
                    fs.Write(tableEntry.GetBytes(), 0, TABLE_ENTRY_SIZE);
                    fs.Flush();
                }

                // and mark the last file as having the next file in a new table...
                if (lastFile >= 0)
                {
                    long lastFilePosition = 0;
                    d = Lookup(lastFile, out lastFilePosition);
                    if (d != null)
                    {
                        d.NextIsTable = true;
                        lock(fs)
                        {
                            fs.Seek(lastFilePosition, SeekOrigin.Begin);
                            fs.Write(d.GetBytes(), 0, FILE_DESCRIPTOR_SIZE);
                            fs.Flush();
                        }
                    }
                }
            }

            tableTopLoc = tableLocation + TABLE_HEADER_SIZE;
            tableTopLoc += tableNum * TABLE_ENTRY_SIZE;
            
            // Now get the bytes from where the real FileTable starts...
            lock(fs)
            {
                fs.Flush();
                fs.Seek(tableTopLoc, SeekOrigin.Begin);
                fs.Read(buff, 0, TABLE_ENTRY_SIZE);
            }

            tableEntry = new EfsTableEntry(buff, 0);
            long fileTableLocation = tableEntry.Pointer;

            // An entry that fails validation means the table for this number is not in place, so
            // no file is created.
            if (!tableEntry.Valid)  // then something is wrong...
            {
                throw new IOException("While creating a file, EFS failed getting the top table entry. " + fileNumber);
            }

            // fs.Length is read after any new table has been appended, so the file's data follows
            // that table.
            d = new EfsFileDescriptor(fileNumber, fs.Length, 0, EfsFileDescriptor.EXISTS, -1);
            tableTopLoc = fileTableLocation + (FILE_DESCRIPTOR_SIZE * fileNum);
            fileDescriptorLocation = tableTopLoc;
            lock(fs)
            {
                fs.Seek(tableTopLoc, SeekOrigin.Begin);
                fs.Write(d.GetBytes(), 0, FILE_DESCRIPTOR_SIZE);
                fs.Flush();
            }
            
            if (lastFile >= 0)  // Make the previous one point to this one as the next one (linked list), but only if there are other files
            {
                long lastLocation = 0;
                EfsFileDescriptor lastFD = Lookup(lastFile, out lastLocation);
                if (lastFD != null)  // This should never happen actually...
                {
                    lastFD.NextFile = fileNumber;
                    lock(fs)
                    {
                        fs.Seek(lastLocation, SeekOrigin.Begin);
                        fs.Write(lastFD.GetBytes(), 0, FILE_DESCRIPTOR_SIZE);
                        fs.Flush();
                    }
                }
            }
            
            // Only a file created into an empty chain becomes the head.
            if (firstFile < 0)
            {
                firstFile = fileNumber;
            }
            lastFile = fileNumber;
            WriteHeader();
            
            return d;
        }
        
        /// <summary> Gets the next free file number by searching the file tables for deleted files. </summary>
        /// <returns> Returns the file number of the next deleted file (a file number that can be used for a new file). </returns>
        public int GetNextFreeNumber()
        {
            int resultNumber = -1;
            int i;
            byte[] buff = null;
            int tableNum = 0;
            int fileNum = 0;
            
            // Each pass reads FREE_NUMBERS_TO_TRACK descriptors (25 * 1024 = 25600 bytes) starting
            // at freeNumberHint and keeps the numbers of invalid slots. Since 8192 is 8 * 1024, a
            // pass never crosses into the next table.
            while (freeNumbers.Count <= 0)
            {
                if (buff == null)
                {
                    buff = new byte[FILE_DESCRIPTOR_SIZE * FREE_NUMBERS_TO_TRACK];
                }
                
                tableNum = freeNumberHint >> 13;
                fileNum = freeNumberHint & (TABLE_SIZE - 1);

                // Past the last table no slot exists, so the next 1024 numbers are handed out
                // without reading. Example: hint 0 on an empty system yields 1 to 1023 and leaves
                // the hint at 1024.
                if (tableNum >= tableLength)
                {
                    long rangeEnd;
                    if (freeNumberHint == 0)
                    {
                        rangeEnd = FREE_NUMBERS_TO_TRACK;
                        freeNumberHint++;
                    }
                    else
                    {
                        rangeEnd = freeNumberHint + FREE_NUMBERS_TO_TRACK;
                    }
                    for (i = freeNumberHint; i < rangeEnd; i++)
                    {
                        freeNumbers.Add(i);
                    }
                    freeNumberHint = (int)rangeEnd;
                    break; // This is not totally correct, but it can get more memory now...
                }

                lock(fs)
                {
                    fs.Flush();
                    fs.Seek(tableLocation + TABLE_HEADER_SIZE + (tableNum * TABLE_ENTRY_SIZE), SeekOrigin.Begin);
                    fs.Read(buff, 0, TABLE_ENTRY_SIZE);  // Read current table entry
                    EfsTableEntry tEntry = new EfsTableEntry(buff, 0);

                    fs.Seek(tEntry.Pointer + (fileNum * FILE_DESCRIPTOR_SIZE), SeekOrigin.Begin);
                    fs.Read(buff, 0, buff.Length);  // Read current table
                }
                
                EfsFileDescriptor d;
                for (i = 0; i < FREE_NUMBERS_TO_TRACK; i++)
                {
                    d = new EfsFileDescriptor(buff, i * FILE_DESCRIPTOR_SIZE);
                    if ((!d.Valid) && ((i + freeNumberHint) > 0))  // 0 is reserved for internal use.
                    {
                        freeNumbers.Add(i + freeNumberHint);
                    }
                }
                freeNumberHint += FREE_NUMBERS_TO_TRACK;
            }
            
            // The oldest number in the list is handed out first, including numbers that Compress
            // added.
            resultNumber = (int)freeNumbers[0];
            freeNumbers.RemoveAt(0);

            return resultNumber;
        }
        
        /// <summary> Gets the estimated amount of freed space that would be reclaimed if the file system were compressed. </summary>
        /// <returns> The estimate of blocks in bytes that could be freed up if a Compress operation were run.  Compressing actually removes deleted files and gaps in between files. </returns>
        public long GetWastedSpace()
        {
            // Applies the same gap rules as Compress without moving anything: deleted allocations,
            // space between files minus 204800 bytes per table crossed, and space after the last
            // file.
            long wasted = 0;
            long gapSize = 0;
            
            fs.Flush();
            long curFDLoc;
            byte[] buff = new byte[STORAGE_BLOCK * 16];
            long[] tablePointers = new long[TABLE_SIZE];
            
            EfsTableEntry tEntry = null;

            lock(fs)
            {
                fs.Seek(tableLocation + TABLE_HEADER_SIZE, SeekOrigin.Begin);
                fs.Read(buff, 0, STORAGE_BLOCK * 16);
            }

            for (int j = 0; j < tableLength; j++)
            {
                tEntry = new EfsTableEntry(buff, j * TABLE_ENTRY_SIZE);
                tablePointers[j] = tEntry.Pointer;
            }
            buff = null;
            
            EfsFileDescriptor curEFD = null;
            EfsFileDescriptor nextEFD = null;
            int curTable;
            int nextTable;
            int i;
            curEFD = Lookup(firstFile, out curFDLoc);
            while (curEFD != null)
            {
                nextEFD = Lookup(curEFD.NextFile, out curFDLoc);
                
                if (curEFD.Deleted)
                {
                    wasted += curEFD.AllocatedSize;
                }
                if (nextEFD != null)
                {
                    gapSize = nextEFD.Position - (curEFD.AllocatedSize + curEFD.Position);
                    if (curEFD.NextIsTable)
                    {
                        nextTable = nextEFD.Number >> 13;
                        curTable = curEFD.Number >> 13;
                        for (i = curTable + 1; i <= nextTable; i++)
                        {
                            gapSize -= FILE_DESCRIPTOR_SIZE * TABLE_SIZE; // size of a table
                        }
                    }
                    if (gapSize > 0)
                    {
                        wasted += gapSize;
                    }
                }
                else  // Gap at the end?
                {
                    gapSize = fs.Length - (curEFD.Position + curEFD.AllocatedSize);
                    if (gapSize > 0)
                    {
                        wasted += gapSize;
                    }
                }
                curEFD = nextEFD;
            }

            return wasted;
        }
        
        /// <summary> Gets the file descriptor for the file with a particular file number. </summary>
        /// <param name="fileNumber"> File number of the file to locate its descriptor. </param>
        /// <param name="fileDescriptorLocation"> Out return parameter in which the offset where the file descriptor is located, if found.  -1 otherwise. </param>
        /// <returns> If the file number is found, then an EfsFileDescriptor (always valid) is returned.  Otherwise null is returned. </returns>
        public EfsFileDescriptor Lookup(int fileNumber, out long fileDescriptorLocation)
        {
            if (!opened)
            {
                throw new IOException("Can't perform lookup since Efs is not open.");
            }

            // -1 is returned in fileDescriptorLocation when the table cannot be found. Once the
            // slot is reached, its offset is returned even if the descriptor is invalid and the
            // method returns null.
            fileDescriptorLocation = -1;
            if (fileNumber < 0)
            {
                return null;
            }

            byte[] buff = new byte[STORAGE_BLOCK];
            long myFileTableLocation = 0;
            int tableNum = (fileNumber >> 13);  // Table that we're looking in
            int fileNum = fileNumber & (TABLE_SIZE - 1);  // File number within the file table

            if (tableNum > (tableLength - 1))
            {
                return null;
            }
            
            long tableTopLoc = 0;
            tableTopLoc = tableLocation + TABLE_HEADER_SIZE;
            tableTopLoc += tableNum * TABLE_ENTRY_SIZE;
            
            EfsTableEntry tEntry;

            // Now get the bytes from where the real FileTable starts...
            lock(fs)
            {
                fs.Flush();
                fs.Seek(tableTopLoc, SeekOrigin.Begin);
                fs.Read(buff, 0, TABLE_ENTRY_SIZE);
            }

            tEntry = new EfsTableEntry(buff, 0);
            myFileTableLocation = tEntry.Pointer;
            if (!tEntry.Valid)
            {
                return null;
            }
            
            tableTopLoc = myFileTableLocation + (FILE_DESCRIPTOR_SIZE * fileNum);
            
            lock(fs)
            {
                fs.Flush();
                fs.Seek(tableTopLoc, SeekOrigin.Begin);
                fs.Read(buff, 0, FILE_DESCRIPTOR_SIZE);
            }

            fileDescriptorLocation = tableTopLoc;
            EfsFileDescriptor f = new EfsFileDescriptor(buff, 0);
            if (! f.Valid)
            {
                return null;
            }
            
            return f;
        }
        
        // Moves a file descriptor to a new position.
        private void MoveFile(EfsFileDescriptor sourceFile, long sourceFileFdLocation, long newLocation)
        {
            if (!opened)
            {
                throw new IOException("Can't move file since Efs is not open.");
            }

            if (sourceFile.Position == newLocation)
            {
                return;
            }
            
            byte[] buff = new byte[STORAGE_BLOCK];
            // The move and its target are written to the header before any block moves, so after a
            // crash Open knows to call RecoverMoveFile.
            movingFile = true;
            movingSourceFile = sourceFile.Number;
            movingNewLocation = newLocation;
            movingCopyOffset = 0;
            WriteHeader();

            long blk, loc;
            lock(fs)
            {
                for (blk = 0; blk < sourceFile.Blocks; blk++)
                {
                    loc = blk * STORAGE_BLOCK;
                    fs.Seek(sourceFile.Position + loc, SeekOrigin.Begin);
                    fs.Read(buff, 0, STORAGE_BLOCK);
                    fs.Seek(newLocation + loc, SeekOrigin.Begin);
                    fs.Write(buff, 0, STORAGE_BLOCK);
                    movingCopyOffset = loc + STORAGE_BLOCK;
                    WriteHeaderCopyOffset();
                }
                // The descriptor is repointed only after every block is copied. Until then it
                // still names the old position, which RecoverMoveFile reads from.
                sourceFile.Position = newLocation;
                fs.Seek(sourceFileFdLocation, SeekOrigin.Begin);
                fs.Write(sourceFile.GetBytes(), 0, FILE_DESCRIPTOR_SIZE);  // Update File Table
                fs.Flush();

                movingFile = false;
                movingSourceFile = -1;
                movingNewLocation = -1;
                movingCopyOffset = -1;
                WriteHeader();
            }
        }
        
        /// <summary>
        /// Copies one file table of FILE_DESCRIPTOR_SIZE * TABLE_SIZE bytes (25 * 8192 = 204800) to
        /// newTableLocation, then repoints its table entry. The header flags are set before the
        /// copy and cleared only after the entry is written, so RecoverMoveTable can finish a copy
        /// cut short by a crash.
        /// </summary>
        private void MoveTable(int tableNumber, long newTableLocation)
        {
            EfsTableEntry tableEntry = null;
            byte[] buff = new byte[TABLE_SIZE];
            long l;
            lock(fs)
            {
                fs.Flush();
                fs.Seek(tableLocation + TABLE_HEADER_SIZE + (TABLE_ENTRY_SIZE * tableNumber), SeekOrigin.Begin);
                fs.Read(buff, 0, TABLE_ENTRY_SIZE);  // Read current table entry
            }
            tableEntry = new EfsTableEntry(buff, 0);
            
            if (tableEntry == null)  // Shouldn't ever happen...
            {
                return;
            }
            
            long oldLoc = tableEntry.Pointer;
            if (oldLoc == newTableLocation)
            {
                return;
            }

            movingTable = true;
            movingCopyOffset = 0;
            movingTableNumber = tableNumber;
            movingNewLocation = newTableLocation;
            WriteHeader();

            lock(fs)
            {
                // The loop counts chunks, not descriptors: 25 chunks of 8192 bytes make exactly
                // one table. movingCopyOffset is saved after every chunk, so recovery resumes at
                // the first chunk not yet known to be written.
                for (int i = 0; i < FILE_DESCRIPTOR_SIZE; i++)
                {
                    l = i * TABLE_SIZE;
                    fs.Seek(oldLoc + l, SeekOrigin.Begin);
                    fs.Read(buff, 0, TABLE_SIZE);
                    fs.Seek(newTableLocation + l, SeekOrigin.Begin);
                    fs.Write(buff, 0, TABLE_SIZE);
                    movingCopyOffset = l + TABLE_SIZE;
                    WriteHeaderCopyOffset();
                }
                
                tableEntry = new EfsTableEntry(newTableLocation);
                fs.Seek(tableLocation + TABLE_HEADER_SIZE + (tableNumber * TABLE_ENTRY_SIZE), SeekOrigin.Begin);
                fs.Write(tableEntry.GetBytes(), 0, TABLE_ENTRY_SIZE); // Write new table entry...
                fs.Flush();
            }
            
            movingTable = false;
            movingCopyOffset = -1;
            movingTableNumber = -1;
            movingNewLocation = -1;
            WriteHeader();
        }

        /// <summary> Opens a file for reading or writing. </summary>
        /// <param name="FileNumber"> File number to open. </param>
        /// <param name="Mode"> Can be FileAccess.Read or FileAccess.Write. </param>
        public void OpenFile(int FileNumber, FileAccess Mode)
        {
            if (!opened)
            {
                throw new IOException ("Can't open file since Efs is not open.");
            }
            
            // Opening for writing records the file in the header at once, so after a crash before
            // CloseFile, RecoverWrite rolls it back on the next Open.
            if (Mode == FileAccess.Write)
            {
                if (compressing)
                {
                    throw new IOException("Can't open file for writing because Compress() is working.");
                }
                writing = true;
                writingFile = FileNumber;
                WriteHeader();
            }
            else if ((Mode == FileAccess.Read) && (FileNumber == writingFile))
            {
                // Reading is refused only for the file currently being written.
                throw new IOException("Can not open file " + FileNumber + " for reading because this file is already opened for writing.");
            }
            openFiles.Add(FileNumber);
        }

        /// <summary> Read bytes from an open file.  The file can not be written to while reading is occurring. </summary>
        /// <param name="Buff"> Buffer to read into </param>
        /// <param name="Offset"> Offset in Buff to start storing the bytes </param>
        /// <param name="Count"> Number of bytes to read </param>
        /// <param name="Position"> Offset in the file to start reading </param>
        /// <param name="MaxPosition"> The maximum place that reading can occur </param>
        /// <returns> Number of bytes read </returns>
        public int Read(byte[] Buff, int Offset, int Count, long Position, long MaxPosition)
        {
            if (!opened)
            {
                throw new IOException("Can't read from file since Efs is not open.");
            }
            
            // Count is clamped so the read never passes MaxPosition. Example: Position 100,
            // MaxPosition 150 and Count 80 read at most 50 bytes, and a Position at or past
            // MaxPosition reads nothing.
            if ((MaxPosition - Position) < Count)
            {
                Count = (int)(MaxPosition - Position);
            }
            if (Count <= 0)
            {
                return 0;
            }

            lock(fs)
            {
                fs.Flush();
                fs.Seek(Position, SeekOrigin.Begin);
                fs.Read(Buff, Offset, Count);
            }
            
            return Count;
        }
        
        /// <summary> Read a line of text <b>with newline</b> from an open file.  The file can not be written to while reading is occurring. </summary>
        /// <param name="s"> Out return value with the string read (without the newline). </param>
        /// <param name="Position"> Offset in the file to start reading </param>
        /// <param name="MaxPosition"> The maximum place that reading can occur </param>
        /// <returns> Number of bytes read </returns>
        public long ReadLine(out string s, long Position, long MaxPosition)
        {
            if (!opened)
            {
                throw new IOException("Can't read line from file since Efs is not open.");
            }

            s = "";
            if (Position >= MaxPosition)
            {
                // null rather than an empty string marks Position at or past the end. An empty
                // line gives "" with a count of 1.
                s = null;
                return 0;
            }
            
            // Reads at most one 4096-byte block per pass, until a line feed (byte 10) or
            // MaxPosition.
            byte[] tBuff = new byte[STORAGE_BLOCK];
            bool LineFound = false;
            int Count=0;
            int i=0;
            int bk = 0;
            long orig = Position;
            
            while (LineFound == false)
            {
                if ((MaxPosition - Position) < STORAGE_BLOCK)
                {
                    Count = (int)(MaxPosition - Position);
                }
                else
                {
                    Count = STORAGE_BLOCK;
                }
                
                lock(fs)
                {
                    fs.Flush();
                    fs.Seek(Position, SeekOrigin.Begin);
                    bk = fs.Read(tBuff, 0, Count);
                }
                
                if (bk <= 0)
                {
                    break;  // End of File...
                }

                i = 0;
                for (; i < bk; i++)
                {
                    if (tBuff[i] != 10)
                    {
                        // Each byte becomes one char of the same value, so bytes above 127 become
                        // code points 128 to 255, and a carriage return before the line feed stays
                        // in s.
                        s += (char)tBuff[i];
                    }
                    else  // found the LINE FEED character...
                    {
                        LineFound = true;
                        i++; //skip past line feed
                        break;
                    }
                }
                Position += i;
                if (Position >= MaxPosition)
                {
                    break;
                }
            }
            
            // The count includes the line feed, so adding it to Position gives the start of the
            // next line. Example: "ab\n" returns 3, with s set to "ab".
            return Position - orig;
        }

        /// <summary> Write bytes to a file.  The file must be opened for writing. </summary>
        /// <param name="FileNumber"> File number to open. </param>
        /// <param name="Location"> FileDescriptor.Position </param>
        /// <param name="Offset"> Offset from the FileDescriptor.Postion to start writing in the file. </param>
        /// <param name="FileSize"> The FileDescriptor.Length, not including the Offset.  Output the new FileDescriptor.Length (including Offset). </param>
        /// <param name="buff"> Source bytes to write. </param>
        /// <param name="bstart"> Index within buff to with the array to start. </param>
        /// <param name="blength"> Number of bytes to read from the array. </param>
        /// <param name="FileDescriptorLocation"> File offset of the FileDescriptor </param>
        /// <param name="UpdateDescriptor"> If true, then the buff length will increase FileSize and the FileDescriptor will be re-written to the file. </param>
        /// <param name="FlushDescriptor"> If true, then the FileDescriptor will be written back to the file immediately.  Otherwise, the FileDescriptor will be written when CloseFile() is called. </param>
        /// <returns> Number of bytes written. </returns>
        public int Write(int FileNumber, long Location, long Offset, ref long FileSize, byte[] buff, int bstart, int blength, long FileDescriptorLocation, bool UpdateDescriptor, bool FlushDescriptor)
        {
            if (!opened)
            {
                throw new IOException("Can't write to file since EFS is not open.");
            }
            if (compressing)
            {
                throw new IOException("Can't write to file since EFS is compressing.");
            }

            int numWritten = 0;
            
            // Only one file can be open for writing, the one recorded in the header, so writes to
            // any other number are refused.
            if (FileNumber != writingFile)
            {
                throw new IOException("Can't write to file " + FileNumber + " because the file is not open for writing. " + writingFile);
            }

            lock(fs)
            {
                fs.Seek(Location + Offset, SeekOrigin.Begin);
                fs.Write(buff, bstart, blength);
                numWritten = blength;
                // With UpdateDescriptor false, neither FileSize nor the stored descriptor changes.
                if (UpdateDescriptor)
                {
                    FileSize += numWritten;
                    EfsFileDescriptor file = new EfsFileDescriptor(FileNumber, Location, FileSize, EfsFileDescriptor.EXISTS, -1);
                    // The latest descriptor is kept so CloseFile writes it even when
                    // FlushDescriptor is false. Until then, the stored length trails the data
                    // written.
                    writingFileDescriptor = file; // So we can update it later...
                    writingFDLocation = FileDescriptorLocation;
                    if (FlushDescriptor)
                    {
                        fs.Seek(FileDescriptorLocation, SeekOrigin.Begin);
                        fs.Write(file.GetBytes(), 0, FILE_DESCRIPTOR_SIZE);
                        fs.Flush();
                    }
                }
            }
            
            return numWritten;
        }
        
        /// <summary> Write a string with line feed to an open file. This is the same as Write(s + "\n"). </summary>
        /// <param name="FileNumber"> File number to open. </param>
        /// <param name="Location"> FileDescriptor.Position </param>
        /// <param name="Offset"> Offset from the FileDescriptor.Postion to start writing in the file. </param>
        /// <param name="FileSize"> The FileDescriptor.Length, not including the Offset.  Output the new FileDescriptor.Length (including Offset). </param>
        /// <param name="s"> String to write (will be encoded to ASCII). </param>
        /// <param name="FileDescriptorLocation"> File offset of the FileDescriptor </param>
        /// <returns> Returns the number of bytes written </returns>
        public int WriteLine(int FileNumber, long Location, long Offset, ref long FileSize, string s, long FileDescriptorLocation)
        {
            // "\n" is the line feed ReadLine stops at, so a line written here reads back without
            // it.
            return Write(FileNumber, Location, Offset, ref FileSize, s + "\n", FileDescriptorLocation);
        }
        
        /// <summary> Write a string to an open file. </summary>
        /// <param name="FileNumber"> File number to open. </param>
        /// <param name="Location"> FileDescriptor.Position </param>
        /// <param name="Offset"> Offset from the FileDescriptor.Postion to start writing in the file. </param>
        /// <param name="FileSize"> The FileDescriptor.Length, not including the Offset.  Output the new FileDescriptor.Length (including Offset). </param>
        /// <param name="s"> String to write (will be encoded to ASCII). </param>
        /// <param name="FileDescriptorLocation"> File offset of the FileDescriptor </param>
        /// <returns> Returns the number of bytes written </returns>
        public int Write(int FileNumber, long Location, long Offset, ref long FileSize, string s, long FileDescriptorLocation)
        {
            if (!opened)
            {
                throw new IOException("Can't write to file since EFS is not open.");
            }
            if (compressing)
            {
                throw new IOException("Can't write to file since EFS is compressing.");
            }

            // ASCII uses one byte per char, so char index i is also byte index i, and the string
            // is encoded in 4096-char chunks through one block buffer. Encoding.ASCII turns
            // characters outside ASCII into '?'.
            int numBytes = Encoding.ASCII.GetByteCount(s);
            int curSize = 0;
            long writeLength;

            byte[] buff = new byte[STORAGE_BLOCK];
            
            if (FileNumber != writingFile)
            {
                throw new IOException("Can't write to file " + FileNumber + " because the file is not open for writing. " + writingFile);
            }

            lock(fs)
            {
                fs.Seek(Location + Offset, SeekOrigin.Begin);
                for (int i = 0; i < numBytes; i += STORAGE_BLOCK)
                {
                    if (STORAGE_BLOCK > (numBytes - i))
                    {
                        curSize = numBytes - i;
                    }
                    else
                    {
                        curSize = STORAGE_BLOCK;
                    }
                    writeLength = Encoding.ASCII.GetBytes(s, i, curSize, buff, 0);
                    fs.Write(buff, 0, (int)writeLength);
                }
                // Unlike the byte overload, this one always updates and flushes the length and
                // descriptor.
                FileSize += numBytes;
                
                EfsFileDescriptor file = new EfsFileDescriptor(FileNumber, Location, FileSize, EfsFileDescriptor.EXISTS, -1);
                writingFileDescriptor = file; // So we can update it later...
                writingFDLocation = FileDescriptorLocation;
                fs.Seek(FileDescriptorLocation, SeekOrigin.Begin);
                fs.Write(file.GetBytes(), 0, FILE_DESCRIPTOR_SIZE);
                fs.Flush();
            }
            
            return numBytes;
        }
        
        private int GetLastFile()
        {
            int lastFileX = -1;
            long i;
            EfsFileDescriptor d = Lookup(firstFile, out i);
            while (d != null)
            {
                lastFileX = d.Number;
                d = Lookup(d.NextFile, out i);
            }
            return lastFileX;
        }
        
        /// <summary>
        /// Loads the 42-byte header: magic at 0, version at 4, flags at 5, writingFile at 6,
        /// lastFile at 10, firstFile at 14, movingCopyOffset (8 bytes) at 18, movingSourceFile at
        /// 26, movingNewLocation (8 bytes) at 30, movingTableNumber at 38.
        /// </summary>
        private bool ReadHeader()
        {
            byte[] Buff = new byte[EFS_HEADER_SIZE];

            lock(fs)
            {
                fs.Seek(0, SeekOrigin.Begin);
                fs.Read(Buff, 0, EFS_HEADER_SIZE);
            }
                       
            if (EfsUtil.BATI(Buff, 0) != EFS_MAGIC)
            {
                return false;
            }
            
            byte fileVersion = Buff[4];
            if (fileVersion != EFS_VERSION)
            {
                return false;
            }
            
            byte bitFlags = Buff[5];

            writingFile = EfsUtil.BATI(Buff, 6);
            lastFile = EfsUtil.BATI(Buff, 10);
            firstFile = EfsUtil.BATI(Buff, 14);
            movingCopyOffset = EfsUtil.BATL(Buff, 18);
            movingSourceFile = EfsUtil.BATI(Buff, 26);
            movingNewLocation = EfsUtil.BATL(Buff, 30);
            movingTableNumber = EfsUtil.BATI(Buff, 38);

            writing = ((bitFlags & (byte)EfsHeaderFlags.Writing) == (byte)EfsHeaderFlags.Writing);
            compressing = ((bitFlags & (byte)EfsHeaderFlags.Compressing) == (byte)EfsHeaderFlags.Compressing);
            movingFile = ((bitFlags & (byte)EfsHeaderFlags.MovingFile) == (byte)EfsHeaderFlags.MovingFile);
            movingTable = ((bitFlags & (byte)EfsHeaderFlags.MovingTable) == (byte)EfsHeaderFlags.MovingTable);

            // A chain head without a tail is repaired by walking the chain. Lookup throws while
            // opened is false, so the flag is raised for the walk and lowered again; Open sets it
            // for real afterwards.
            if ((firstFile >= 0) && (lastFile < 0))
            {
                opened = true;                
                fs.Seek(tableLocation, SeekOrigin.Begin);
                fs.Read(Buff, 0, TABLE_HEADER_SIZE);
                tableLength = EfsUtil.BATI(Buff, 0);  // the lookups need the number of tables
                lastFile = GetLastFile();
                opened = false;
            }
            
            return true;
        }
        
        private bool RecoverMoveFile()
        {
            if ((movingSourceFile < 0) || (movingCopyOffset < 0) || (movingNewLocation < 0)) {
                return false;
            }
            long l;

            EfsFileDescriptor efd = Lookup(movingSourceFile, out l);
            if (efd == null)
            {
                return false;
            }

            byte[] buff = new byte[STORAGE_BLOCK];

            // Resumes at the saved offset. The descriptor still holds the old position, so the
            // source is read from where it was, and blocks already copied are not copied again.
            for (long blk = movingCopyOffset; blk < efd.AllocatedSize; blk += STORAGE_BLOCK)
            {
                fs.Seek(efd.Position + blk, SeekOrigin.Begin);
                fs.Read(buff, 0, STORAGE_BLOCK);
                fs.Seek(movingNewLocation + blk, SeekOrigin.Begin);
                fs.Write(buff, 0, STORAGE_BLOCK);
                movingCopyOffset = blk + STORAGE_BLOCK;
                WriteHeaderCopyOffset();
            }
            
            efd.Position = movingNewLocation;
            fs.Seek(l, SeekOrigin.Begin);
            fs.Write(efd.GetBytes(), 0, FILE_DESCRIPTOR_SIZE);  // Update File Table
            fs.Flush();
            
            movingFile = false;
            compressing = false;
            movingSourceFile = -1;
            movingNewLocation = -1;
            movingCopyOffset = -1;
            
            WriteHeader();
            
            return true;
        }
        
        private bool RecoverMoveTable()
        {
            if ((movingTableNumber < 0) || (movingCopyOffset < 0) || (movingNewLocation < 0))
            {
                return false;
            }
            
            byte[] buff = new byte[TABLE_ENTRY_SIZE];
            
            // The table entry still points at the old table until the copy finishes, so it gives
            // the source.
            fs.Seek(tableLocation + TABLE_HEADER_SIZE + (movingTableNumber * TABLE_ENTRY_SIZE), SeekOrigin.Begin);
            fs.Read(buff, 0, TABLE_ENTRY_SIZE);
            
            EfsTableEntry tableEntry = new EfsTableEntry(buff, 0);
            
            buff = new byte[TABLE_SIZE];
            long oldLoc = tableEntry.Pointer;
            
            long maxSize = FILE_DESCRIPTOR_SIZE * TABLE_SIZE;  // size of a table
            // Uses the same 8192-byte chunks as MoveTable, starting from the last saved offset,
            // until all 204800 bytes of the table are copied.
            for (long i = movingCopyOffset; i < maxSize; i += TABLE_SIZE)
            {
                fs.Seek(oldLoc + i, SeekOrigin.Begin);
                fs.Read(buff, 0, TABLE_SIZE);
                fs.Seek(movingNewLocation + i, SeekOrigin.Begin);
                fs.Write(buff, 0, TABLE_SIZE);
                movingCopyOffset = i + TABLE_SIZE;
                WriteHeaderCopyOffset();
            }
            
            tableEntry = new EfsTableEntry(movingNewLocation);
            fs.Seek(tableLocation + TABLE_HEADER_SIZE + (movingTableNumber * TABLE_ENTRY_SIZE), SeekOrigin.Begin);
            fs.Write(tableEntry.GetBytes(), 0, TABLE_ENTRY_SIZE);

            movingTable = false;
            compressing = false;
            movingCopyOffset = -1;
            movingTableNumber = -1;
            movingNewLocation = -1;

            WriteHeader();
            
            return true;
        }

        /// <summary>
        /// Rolls back a write cut short by a crash by dropping the file being written. The
        /// container is truncated at its data position and its descriptor is blanked, so anything
        /// stored past that position is lost as well.
        /// </summary>
        private bool RecoverWrite()
        {
            opened = true;
            if (writingFile < 0)
            {
                return false;
            }
            
            long fdLoc = 0;
            EfsFileDescriptor efd = Lookup(writingFile, out fdLoc);
            if (efd == null)  // Writing never got past the file table...
            {
                // With no valid descriptor, nothing reached the file table, and only the tail
                // pointer may need rebuilding.
                if (writingFile == lastFile)
                {
                    lastFile = GetLastFile();
                }
                writingFile = -1;
                writing = false;
                WriteHeader();
                return true;
            }
            if (! efd.Valid)
            {
                if (writingFile == lastFile)
                {
                    lastFile = GetLastFile();
                }
                writingFile = -1;
                writing = false;
                WriteHeader();
                return true;
            }
            
            if (efd.Position > fs.Length)  // If we have not started writing the file yet, just leave it.  It might not be in a valid state.  Just leave it as if writing never got this far.
            {
                return true;
            }
            
            fs.SetLength(efd.Position); // This removes any extra bytes at the end of the file.  This works, but
                      // doesn't delete the file from the file table, so write the file descriptor out as a blank file descriptor...
            fs.Seek(fdLoc, SeekOrigin.Begin);
            efd = new EfsFileDescriptor();
            fs.Write(efd.GetBytes(), 0, FILE_DESCRIPTOR_SIZE);
            
            // If the dropped file was the head, the chain is left empty.
            if (firstFile == writingFile)
            {
                firstFile = -1;
                lastFile = -1;
            }
            else
            {
                // The new tail is the file whose NextFile is either none or the dropped file. Its
                // NextFile is cleared below, so the chain no longer reaches the blanked slot.
                if ((lastFile == writingFile) || (lastFile < 0))  // Find the new lastFile...
                {
                    int fileNumber = firstFile;
                    EfsFileDescriptor tempEFD = null;
                    while (fileNumber >= 0)
                    {
                        tempEFD = Lookup(fileNumber, out fdLoc);
                        if (tempEFD != null)
                        {
                            if ((tempEFD.NextFile < 0) || (tempEFD.NextFile == writingFile))
                            {
                                lastFile = tempEFD.Number;
                                efd = tempEFD;
                                break;
                            }
                        }
                        fileNumber = tempEFD.NextFile;
                    }
                }

            }
            if (lastFile >= 0)
            {
                efd.NextFile = -1;
                fs.Seek(fdLoc, SeekOrigin.Begin);
                fs.Write(efd.GetBytes(), 0, FILE_DESCRIPTOR_SIZE);
            }
            
            writingFile = -1;
            writing = false;
            WriteHeader();
            
            return true;
        }
        
        /// <summary>
        /// Rewrites the whole header from the fields and flushes it. Every state that must survive
        /// a crash is written here before the work it guards begins.
        /// </summary>
        private void WriteHeader()
        {
            byte[] Buff = new byte[EFS_HEADER_SIZE];
            Array.Clear(Buff, 0, EFS_HEADER_SIZE);

            EfsUtil.ITBA(EFS_MAGIC, Buff, 0);
            Buff[4] = EFS_VERSION;
            Buff[5] = 0x00;
            if (writing)
            {
                Buff[5] |= (byte)EfsHeaderFlags.Writing;
            }
            if (compressing)
            {
                Buff[5] |= (byte)EfsHeaderFlags.Compressing;
            }
            if (movingFile)
            {
                Buff[5] |= (byte)EfsHeaderFlags.MovingFile;
            }
            if (movingTable)
            {
                Buff[5] |= (byte)EfsHeaderFlags.MovingTable;
            }
            EfsUtil.ITBA(writingFile, Buff, 6);
            EfsUtil.ITBA(lastFile, Buff, 10);
            EfsUtil.ITBA(firstFile, Buff, 14);            
            EfsUtil.LTBA(movingCopyOffset, Buff, 18);
            EfsUtil.ITBA(movingSourceFile, Buff, 26);
            EfsUtil.LTBA(movingNewLocation, Buff, 30);
            EfsUtil.ITBA(movingTableNumber, Buff, 38);

            lock(fs)
            {
                fs.Seek(0, SeekOrigin.Begin);
                fs.Write(Buff, 0, EFS_HEADER_SIZE);
                fs.Flush();
            }
        }
        
        /// <summary>
        /// Saves only the 8-byte movingCopyOffset at header offset 18, so progress during a move
        /// costs one small write per block. The offset must match the layout WriteHeader builds.
        /// </summary>
        private void WriteHeaderCopyOffset()
        {
            byte[] Buff = new byte[8];
            EfsUtil.LTBA(movingCopyOffset, Buff, 0);

            lock(fs)
            {
                fs.Seek(18, SeekOrigin.Begin);
                fs.Write(Buff, 0, 8);
                fs.Flush();
            }
        }

        /// <summary>
        /// The table header is a 4-byte table count at tableLocation, followed by up to TABLE_SIZE
        /// table entries of 8 bytes each.
        /// </summary>
        private void WriteTableHeader() // this is written to the beginning of the file after EFS_HEADER_SIZE
        {
            byte[] Buff = new byte[TABLE_HEADER_SIZE];
            EfsUtil.ITBA(tableLength, Buff, 0);

            lock (fs)
            {
                fs.Seek(tableLocation, SeekOrigin.Begin);
                fs.Write(Buff, 0, TABLE_HEADER_SIZE);
                fs.Flush();
            }
        }
    }
}
