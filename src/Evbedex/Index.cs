using System;
using System.Text;
using System.Text.RegularExpressions;
using System.IO;
using Evbedex.GUI;
using System.Security;

namespace Evbedex
{
    public class IndexRecord : IDisposable
    {
        public int score; /// frequency count of the word/phrase
        public int offset; /// pdf position of the word/phrase
        public IndexRecord(int s, int o) { score = s; offset = o; }

        protected virtual void Dispose(bool d) { if (!d)return; }
        public void Dispose() { Dispose(true); }
    }

    public class Index
    {
        // If we fail while writing to info.dat, take one or more of these actions
        public static bool DeleteInfoDat = false;

        // Foo.il might not exist, but (temporary) Bar.il will if the merge didn't complete.
        // Either way, the original merging databases will be gone
        // Rename a possibly/probably non-existent index file
        public static void Rename(string s1, string s2)
        {
            FileInfo f = new FileInfo(Constants.sApplicationData + "\\" + s1 + Constants.sDbExt);
            // The move happens only when the source exists; MoveTo throws if the target file
            // already exists.
            if (f.Exists)
                f.MoveTo(Constants.sApplicationData + "\\" + s2 + Constants.sDbExt);
        }

        /// <summary>
        /// Delete a physical index file, just nuke it.
        /// </summary>
        /// <param name="s">The index file name</param>
        public static void Delete(string s)
        {
            // info.dat is removed at most once per setting of the flag, because the flag is
            // cleared immediately afterward.
            if (DeleteInfoDat)
            {
                File.Delete(Constants.sApplicationData + "\\info.dat");
                DeleteInfoDat = false;
            }
            // File.Delete does not throw when the file is already absent.
            File.Delete(Constants.sApplicationData + "\\" + s + Constants.sDbExt);
        }

        /// <summary>
        /// Move the index file and its data file to another directory, if they exist
        /// </summary>
        /// <param name="s">The index file name</param>
        /// <param name="newLocation">Destination</param>
        public static void Move(string s, string newLocation)
        {
            // The index file and its data file are each moved only if present, so either one may
            // be missing.
            if (File.Exists(Constants.sApplicationData + "\\" + s + Constants.sDbExt)) { File.Move(Constants.sApplicationData + "\\" + s + Constants.sDbExt, newLocation + "\\" + s + Constants.sDbExt); }
            if (File.Exists(Constants.sApplicationData + "\\" + s + ".dat")) { File.Move(Constants.sApplicationData + "\\" + s + ".dat", newLocation + "\\" + s + ".dat"); }
        }

    }

    public class IndexWriter
    {
        private const bool SHOW_DEBUG = true;

        Database dbIndex;

        int residue;
        int prevFilenum;
        int recCount;

        public IndexWriter()
        {
            opened = false;
        }

        public long IndexTermCount
        {
            get { return dbIndex.IndexTermCount; }
            set { dbIndex.IndexTermCount = value; }
        }

        public bool EncodedIndex
        {
            get { return dbIndex.EncodedIndex; }
        }

        /// <summary>
        /// Open the physical files for writing, passing the name only - here we in turn open the R, T, and D stream components of the index
        /// </summary>
        /// <param name="sName1"></param>
        /// 
        bool opened;
        public void Open(string sApplicationData, string sName1)
        {
            dbIndex = new Database(sName1, null);
            // The database writer is opened before the index text writer, and Close shuts them
            // down in the reverse order.
            dbIndex.OpenDatabaseWriter(null, Constants.sApplicationData, sName1);
            dbIndex.OpenIndexTextWriter();
            opened = true;
        }
        public void Close()
        {
            dbIndex.CloseIndexTextWriter();
            dbIndex.CloseDatabaseWriter(null);
            opened = false;
        }

        public static void RStringToIdxRec(string s, long[] r)
        {
            // Fields are split on runs of spaces, and field 0 is skipped; "R 12 340 7" fills r
            // with {12, 340, 7}. r needs at least 3 slots, and a line with fewer than 4 fields or
            // a non-numeric value throws.
            string[] record = Regex.Split(s, " +");
            for (int i = 1; i <= 3; i++)
                r[i - 1] = Convert.ToInt64(record[i]);
        }
        private void WriteRecord(FileInfoDB info, bool filter, bool need_key, out bool nk, int entry_count, out int ec, string key, IndexEntry ie)
        {
            nk = need_key;
            ec = entry_count;
            float f;
            InfoEntry fe;
            bool ok;
            byte[] buff = new byte[4096]; // bytes writer for index records
            int bytes_written;
            int filenum = 0;

            fe = info.Get(ie.Filenum);
            if (fe == null)
                ok = false;
            else if (!fe.bSrcExists) // scuttle useless record for a potentially missing file
                ok = false;
            else if (!filter)
                ok = true;
            else
            {
                // A score of 3 in a file of 1000 words gives 0.003. With a word count of zero the
                // float division gives infinity, which passes the cutoff, or NaN, which fails it.
                f = (float)ie.Score / (float)fe.lWordCount;
                // A key containing a space is a phrase and uses the phrase cutoff instead of the
                // word cutoff.
                ok = (key.IndexOf(' ') < 0) ? (f > Constants.INDEX_CUTOFF_WORD) : (f > Constants.INDEX_CUTOFF_PHRASE);  // if this is a multi-element key, it's some phrase.
            }

            if (ok)
            {
                // The key line is written only when its first reference passes the filter, so a
                // key whose references are all dropped never reaches the output and is not counted
                // in the returned total.
                if (need_key)
                {
                    recCount = 0;
                    ec++;    
                    if (dbIndex.EncodedIndex)
                        bytes_written = PdfTools.StandardFonts.GetWinBytes(key + '\n', 0, key.Length + 1, buff, 0); // 0 offset, one extra, for EOL
                    else
                        bytes_written = PdfTools.StandardFonts.GetWinBytes("K " + key + '\n', 0, key.Length + 3, buff, 0); // 0 offset, 3 extra, for 'K', ' ' and EOL
                    dbIndex.Write(buff, 0, bytes_written);
                    dbIndex.IndexTermCount++;
                    residue = -1;
                    prevFilenum = 0;

                    nk = false;
                }

                // The residue carries over from one encoded entry to the next within a key; it
                // restarts at -1 whenever a new key line is written.
                ie.Residue = residue;
                if (dbIndex.EncodedIndex)
                {
                    recCount++;
                    filenum = ie.Filenum;
                    // Within one key, file numbers are stored as deltas from the previous
                    // reference, starting from 0 after the key line; for example, file numbers 5,
                    // 9 and 12 are written as 5, 4 and 3.
                    ie.Filenum = filenum - prevFilenum;
                    prevFilenum = filenum;
                    IndexEntry.Format old_mode = ie.Form;
                    ie.Form = IndexEntry.Format.Hex;
                    bytes_written = ie.GetBytes(buff);
                    // The caller keeps reading into and comparing this same entry after the write,
                    // so its format and absolute file number must be put back once the bytes are
                    // produced.
                    ie.Form = old_mode;
                    residue = ie.Residue;
                    ie.Filenum = filenum;
                }
                else
                    bytes_written = ie.GetBytes(buff);
                dbIndex.Write(buff, 0, bytes_written);
            }

        }

        private void TerminateRecords()
        {
            if (dbIndex.EncodedIndex)
            {
                // Nothing is terminated unless an encoded reference was written since the last
                // key; resetting the count also makes a repeated call write nothing.
                if (recCount > 0)
                {
                    recCount = 0;
                    byte[] buff = new byte[2];
                    int bytes_written;
                    IndexEntry ie = new IndexEntry(IndexEntry.Format.Hex);
                    ie.Residue = residue;
                    bytes_written = ie.Terminate(buff, 0);
                    dbIndex.Write(buff, 0, bytes_written);
                }
            }
        }

        public void WriteLine(string s)
        {
            dbIndex.WriteLine(s);
        }

        public void Write(byte[] buff, int pos, int len)
        {
            dbIndex.Write(buff, pos, len);
        }

        /// <summary>
        /// repl2 flag causes index entries to replace existing in other DB when equal keys found.  
        /// Use it only when you really need it, as it's slower.
        /// Presumes our indices are only in 32-bit format.  For 64-bit, we'll need to convert the 
        /// stream back into the class, then perform the merge, then write it back out.  Yuck.
        /// But 32-bit is OK for Foreseeable Future.
        /// </summary>
        public int Merge(FileInfoDB info, string sApplicationData, string sName1, string sName2, bool bFilter, bool repl2,
                            FHStatusBarUpdateEventHandler usb)
        {
            Database db1 = new Database(sName1, null);
            Database db2 = new Database(sName2, null);
            return (Merge(info, sApplicationData, db1, db2, bFilter, repl2, usb)); 
        }

        public int Merge(FileInfoDB info, string sApplicationData, Database db1, string sName2, bool bFilter, bool repl2, FHStatusBarUpdateEventHandler usb)
        {
            Database db2 = new Database(sName2, null);
            return (Merge(info, sApplicationData, db1, db2, bFilter, repl2, usb));
        }

        /// <summary>
        /// Performs a merge sort of two indexes
        /// </summary>
        /// <param name="bFilter">if true filter out the high freq words</param>
        /// <param name="usb">callback to update the status bar, can the null</param>
        public int Merge(
            FileInfoDB info,
            string sApplicationData,
            Database db1,
            Database db2,
            bool bFilter,
            bool repl2,
            FHStatusBarUpdateEventHandler usb)
        {
            FHStatusBarInfo i = new FHStatusBarInfo();
            long lTerms, lTermQ, lTermCtr;
            int nQ, nBatch, compare = 0, nIdx = 0;

            DatabaseReader reader1 = new DatabaseReader();
            reader1.OpenIndexText(db1);
            IndexEntry e1 = new IndexEntry(reader1.IndexEntryFormat);
            e1.Fill(reader1);        //      read the first record with stream_text_reader

            DatabaseReader reader2 = new DatabaseReader();
            IndexEntry e2;
            if (null != db2)
            {
                reader2.OpenIndexText(db2);
                e2 = new IndexEntry(reader2.IndexEntryFormat);
                e2.Fill(reader2);        //      read the first record with stream_text_reader
            }
            else
                e2 = new IndexEntry(IndexEntry.Format.Hex);
            
            lTerms = reader1.Db.IndexTermCount;
            // Progress moves one step each time more than 1% of db1's terms have been handled;
            // with 25000 terms that is every 251 terms. Under 100 terms every term is a step.
            lTermQ = lTerms / 100;
            lTermCtr = 0;
            nQ = 0;
            if (null != usb)
            {
                i.Mode = FHStatusBarMode.Progress;
                i.ProgressMessage = "Merging database files";
                i.BatchTotal = 100;
                i.BatchProgress = nQ;
                usb(this, i);
            }
            for (nBatch = 0; e1.Valid && e2.Valid;)
            {
                // A cancelled build closes both readers and reports 0 keys, and the output written
                // so far is left as it is.
                if (Constants.CancelBuild)
                {
                    reader1.Close();
                    reader2.Close();
                    return 0;
                }
                compare = e1.CompareTo(e2);
                if (compare < 0)    // s1 < s2
                {
                    // The key is saved before reading on, because each Fill overwrites the entry
                    // with the next record.
                    string key = e1.Key;
                    bool needKey = true;
                    e1.Fill(reader1);
                    for (; e1.IsRef; e1.Fill(reader1))
                        WriteRecord(info, bFilter, needKey, out needKey, nBatch, out nBatch, key, e1);
                    TerminateRecords();
                    // Only terms that come from db1 are counted, because the progress scale is
                    // based on db1's term count.
                    lTermCtr++;
                }
                else if (compare > 0)
                {
                    string key = e2.Key;
                    bool needKey = true;
                    e2.Fill(reader2);
                    for (; e2.IsRef; e2.Fill(reader2))
                        WriteRecord(info, bFilter, needKey, out needKey, nBatch, out nBatch, key, e2);
                    TerminateRecords();
                }
                else
                {
                    string key = e1.Key;
                    bool needKey = true;
                    e1.Fill(reader1);
                    e2.Fill(reader2);
                    // Both reference lists for an equal key are interleaved in CompareTo order, so
                    // the merged list keeps the same ordering as its inputs.
                    while (e1.IsRef && e2.IsRef)
                    {
                        int i_compare;    // Cost to recompute is higher than to store

                        i_compare = e1.CompareTo(e2);
                        if (i_compare < 0)      // e1 < e2
                        {
                            WriteRecord(info, bFilter, needKey, out needKey, nBatch, out nBatch, key, e1);
                            e1.Fill(reader1);
                        }
                        else if (i_compare > 0)  // s1 > s2
                        {
                            WriteRecord(info, bFilter, needKey, out needKey, nBatch, out nBatch, key, e2);
                            e2.Fill(reader2);
                        }
                        else
                        {
                            // With repl2, the db2 reference replaces the db1 one, and the db1
                            // record is skipped.
                            if (repl2)  // insert e2 in existing (e.g. rebuild)
                                WriteRecord(info, bFilter, needKey, out needKey, nBatch, out nBatch, key, e2);
                            else
                            {
                                // e1 and e2 are equal - "join" them: insert a single non-ref record of their union
                                IndexEntry e3 = new IndexEntry(e1.Filenum, e1.Score + e2.Score, e1.Offset < e2.Offset ? e1.Offset : e2.Offset);
                                WriteRecord(info, bFilter, needKey, out needKey, nBatch, out nBatch, key, e3);
                            }
                            e1.Fill(reader1);
                            e2.Fill(reader2);
                        }
                    }
                    for (; e1.IsRef; e1.Fill(reader1))
                        WriteRecord(info, bFilter, needKey, out needKey, nBatch, out nBatch, key, e1);
                    lTermCtr++;
                    for (; e2.IsRef;e2.Fill(reader2))
                        WriteRecord(info, bFilter, needKey, out needKey, nBatch, out nBatch, key, e2);
                    TerminateRecords();
                }
                if (lTermCtr > lTermQ)
                {
                    lTermCtr = 0;
                    nIdx++;
                    if (null != usb)
                    {
                        i.BatchProgress = nIdx;       
                        usb(this, i);
                    }
                }
            }
            // Whatever is left in db1 after db2 runs out is copied with the same filtering.
            for (; e1.Valid; )
            {
                string key = e1.Key;
                bool needKey = true;
                e1.Fill(reader1);
                for (; e1.IsRef; e1.Fill(reader1))
                {
                    if (Constants.CancelBuild)
                    {
                        reader1.Close();
                        reader2.Close();
                        return 0;
                    }
                    WriteRecord(info, bFilter, needKey, out needKey, nBatch, out nBatch, key, e1);
                }
                TerminateRecords();
                lTermCtr++;
                if (lTermCtr > lTermQ)
                {
                    lTermCtr = 0;
                    nIdx++;
                    if (null != usb)
                    {
                        i.BatchProgress = nIdx;
                        usb(this, i);
                    }
                }
            }
            // Whatever is left in db2 after db1 runs out is copied; these terms do not advance the
            // progress count.
            for (; e2.Valid; )
            {
                string key = e2.Key;
                bool needKey = true;
                e2.Fill(reader2);
                for (; e2.IsRef; e2.Fill(reader2))
                {
                    if (Constants.CancelBuild)
                    {
                        reader1.Close();
                        reader2.Close();
                        return 0;
                    }
                    WriteRecord(info, bFilter, needKey, out needKey, nBatch, out nBatch, key, e2);
                }
                TerminateRecords();
            }
            // The bar is set to full at the end, since the step count can stop short of 100.
            nIdx = 100;
            if (null != usb)
            {
                i.BatchProgress = nIdx;
                usb(this, i);
            }

            reader1.Close();
            if (null != db2)
                reader2.Close();

            // This is the number of distinct keys written, after filtering.
            return nBatch;
        }
    }

    /// <summary>
    /// Hash entry links the database file pointer to the index in RAM
    ///
    /// <pre>
    /// String           null or a 4-byte idx file pointer packed in QWORD
    /// ------           -----------------------------------------------------
    /// {null}           index exists, but is not cached and ovlchk is false.
    ///                  the idx is cached, or ovlchk is true.  If the latter, 
    ///                  the full key, beyond the first 8 bytes or so, may still
    ///                  need to be checked, and may exist in the overflow record 
    /// non-null         Prefix of 8 bytes is cached.  For uncached entries, the
    ///                  idx file ptr points to the start of the overflow list.
    ///                  Ovl matching is performed later if "resident prefix" matches
    /// </pre>
    /// </summary>
    public class HashEntryPtrs
    {
        public long lIndexOffset; // offset to the index record in database
        public int iOvflOffset;   // offset to the overflow record in database (0 if reference is unique)
        public int iValid;        // stream of valid bits, 1 for Prime Glyph Code, high byte unused
        public HashEntryPtrs()
        {
            lIndexOffset = 0;
            iOvflOffset = 0;
            iValid = 0;
        }
        public HashEntryPtrs(long l_IndexOffset, int i_OvflOffset, int i_Valid)
        {
            lIndexOffset = l_IndexOffset;
            iOvflOffset = i_OvflOffset;
            iValid = i_Valid;
        }
    };

    public class HashEntry
    {
        public HashEntryPtrs p;         // database offsets
        public string sText;            // cach'ng prefix of index record as string, may be null
        public string sIndex;           // cach'ng prefix of index record as string, may be null
        public byte[] bIndex;          

        public HashEntry()
        {
        }

        public static long GetHash(string s, int start, long iSize)
        {
            long nHash;
            string ss_sub = s.Substring(start, s.Length - start);
            // String.GetHashCode is not guaranteed to stay the same across processes or runtimes,
            // so these buckets suit only in-memory tables.
            nHash = ss_sub.GetHashCode();         // System.String method
            // Masking to 31 bits keeps the value non-negative, so the modulo always falls in [0,
            // iSize). iSize must be greater than zero.
            nHash &= (long)(UInt32.MaxValue >> 1);
            return nHash % iSize;
        }

        public int CompareTo(HashEntry h)
        {
            // This comparison is culture-sensitive, and sText must not be null on this entry.
            return sText.CompareTo(h.sText);
        }

        /// <summary>
        /// caches the prefix as a string for hash table comparisons
        /// </summary>
        public void SetIndex(string s)
        {
            sIndex = s;
        }
    }

    public class HashPrimes
    {
        public static int PrimeLookup(long size)	// size = last_used_entry * 1.5 , scaled to something
        {
            int[] primes = new int[] {53,
                    97,
                    193,
                    389,
                    769,
                    1543,
                    3079,
                    6151,
                    12289,
                    24593,
                    49157,
                    98317,
                    196613,
                    393241,
                    786433,
                    1162687,
                    1395263,
                    1572869,
                    2009191,
                    2411033,
                    3145739,
                    4166287,
                    4999559,
                    6291469,
                    12582917,
                    25165843,
                    50331653,
                    100663319,
                    201326611,
                    402653189,
                    805306457,
                    1610612741};
            int last_prime = primes[0];
            int i;
            for (i = 0; i < primes.Length; i++)
            {
                last_prime = primes[i];
                // This returns the first table prime that is strictly greater than size × 1.5; for
                // example, size 100 gives 150, which selects 193. The table must stay in ascending
                // order for this first-fit search to work.
                if (size * 1.5 < last_prime)
                    return last_prime;
            }
            // This is reached once size × 1.5 is at least the last prime, which happens at about
            // 1.07 billion entries.
            throw new System.Exception("hash table size (" + size + ") exceeds maximum");
        }
    }
}
