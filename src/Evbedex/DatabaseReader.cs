//============================================================================
// File    : DatabaseReader.cs
// Contains: Implements DatabaseReader class
// Purpose : The DatabaseReader class extends the capabilities of the Database
//           class by providing access to the data in a database with an
//           explicit and persistent position.  It is only used for reading
//           database files (not the info index file) for creating search
//           checkpoints.  All programs that need read-only access to database
//           files should use this implementation.  Other Database* modules
//           may use the database file directly using the Database class
//           methods, but they should be wrapped in
//           System.Threading.Monitor.Enter() and System.Threading.Monitor.Exit()
//           calls.
//============================================================================

namespace Evbedex
{
    using System;
    using System.Windows.Forms;
    using System.Collections;
    using PdfTools;
    using Evbedex.GUI;


    public class DatabaseReader
    {
        /// <summary>
        /// The shared Database this reader works through. Open or OpenIndexText sets it and Close
        /// clears it. Several readers may share one Database, so every access below locks it first.
        /// </summary>
        public Database    Db;

        /// <summary>
        /// Only OpenIndexText sets this. ReadLine and SkipPast do nothing unless it is true.
        /// </summary>
        private bool        IndexTextReaderOpen;
        /// <summary>
        /// This reader's own cursor into the shared file. Each sequential read locks Db, copies
        /// this into Db.Position, reads, then copies Db.Position back. That way interleaved readers
        /// on the same Database keep their own place.
        /// </summary>
        private long        Position;

        public DatabaseReader()
        {
            IndexTextReaderOpen = false;
        }


        public IndexEntry.Format IndexEntryFormat
        {
            get { return Db.IndexEntryFormat; }
        }


        public bool Open (Database db, out string sCreatorVersion)
        {
            bool   bRet;
            lock (db) {
                // The saved cursor (zero for a new reader) is restored before OpenDb. Whatever
                // position OpenDb leaves becomes the starting cursor.
                db.Position = Position;
                bRet = db.OpenDb(out sCreatorVersion);
                Position = db.Position;
            }
            Db = db;
            return bRet;
        }


        public bool OpenIndexText (Database db)
        {
            bool        bRet;
            string      s;
            lock (db) {
                bRet = db.OpenDb(out s);
                if (bRet) {
                    // Puts the cursor at the start of the index text region, so the first ReadLine
                    // or SkipPast begins there. If OpenDb fails, Db stays unset and the flag stays
                    // false.
                    db.Position = db.IndexTextOffset;
                    Position = db.Position;
                    IndexTextReaderOpen = true;
                    Db = db;
                }
            }
            return bRet;
        }

        public void Close()
        {
            if (Db != null) {
                lock (Db) {
                    // The flag is cleared inside the lock, so the reader is never marked open on a
                    // closed Database.
                    Db.Close(this);
                    IndexTextReaderOpen = false;
                }
                Db = null;
            }
        }


        /// <summary>
        /// Rewrites in place the nine-digit decimal number stored at the entry's lInfoFilePos; for
        /// example, num 42 is written as "000000042". The cursor is neither used nor updated, and
        /// the write is flushed at once.
        /// </summary>
        public void Promote (InfoEntry e, int num)
        {
            byte[]  nb = new byte[9];
            string  s;
            int     old;

            lock (Db) {
                Db.Position = e.lInfoFilePos;
                Db.Read(nb, 0, 9);
                s = StandardFonts.GetWinString(nb, 0, 9);
                old = Convert.ToInt32(s);
                s = num.ToString("d9");
                StandardFonts.GetWinBytes(s, 0, 9, nb, 0);
                Db.Position = e.lInfoFilePos;
                Db.Write(nb, 0, 9);
                Db.Flush();
            }
        }


        public InfoEntry GetInfo (int filenum)
        {
            InfoEntry  e;
            lock (Db) {
                Db.Position = Position;
                e = Db.GetInfo(filenum);
                Position = Db.Position;
            }
            return e;
        }


        public InfoEntry GetInfoFirst ()
        {
            string      s;
            InfoEntry   e;
            lock (Db) {
                // Jumps to the start of the file info region whatever the cursor is, so each call
                // restarts the iteration. Returning from inside the lock still releases it.
                Db.Position = Db.FileInfoOffset;
                if (Db.FileInfoLength <= 0)
                    return null;
                s = Db.ReadLineDb();
                Position = Db.Position;
            }
            // An empty line, or an entry whose number parses as 0, is treated as the end of the
            // list.
            if (s.Length == 0)
                return null;
            e = new InfoEntry(s);
            if (e.iNum == 0)
                return null;
            return e;
        }


        public InfoEntry GetInfoNext ()
        {
            string      s;
            InfoEntry   e;
            lock (Db) {
                // Stops once the cursor reaches FileInfoOffset + FileInfoLength, so bytes past the
                // file info region are never parsed as entries.
                if (Position >= Db.FileInfoOffset + Db.FileInfoLength)
                    return null;
                Db.Position = Position;
                s = Db.ReadLineDb();
                Position = Db.Position;
            }
            if (s.Length == 0)
                return null;
            e = new InfoEntry(s);
            if (e.iNum == 0)
                return null;
            return e;
        }


        public Hashtable Lookup (string Text, MainForm G)
        {
            Hashtable        t;
            lock (Db) {
                Db.Position = Position;
                t = Db.LookupDb(Text, G);
                Position = Db.Position;
            }
            return t;
        }


        /// <summary>
        /// Copies bytes from the cursor into buff starting at pos and returns how many were copied.
        /// Only the low nibble of the first byte is examined; each later byte is examined high
        /// nibble first, then low. The run stops at a nibble from 10 to 14 or when the third nibble
        /// of 15 is counted. A first byte of 255, or end of file (-1, stored as 255), ends the run
        /// after that byte.
        /// </summary>
        public int ReadHex (byte[] buff, int pos)
        {
            int start = pos;
            int b, cnt = 0, nyb = 0;
            lock (Db) {
                Db.Position = Position;
                b = Db.ReadByte();
                buff[pos++] = (byte)((0xff) & b);
                if (b != 255 && b >= 0) {
                    nyb = b & 0x0f;
                    b = -1;
                    while ((nyb < 10 || nyb == 15) && cnt < 3) {
                        if (nyb == 15)
                            cnt += 1;
                        if (cnt < 3) {
                            if (b < 0) {
                                b = Db.ReadByte();
                                buff[pos++] = (byte)(0xff & b);
                                nyb = (b & 0xf0) >> 4;
                            }
                            else {
                                nyb = b & 0xf;
                                b = -1;
                            }
                        }
                    }
                }
                // If the run stopped on a byte's high nibble, its low nibble is unread, so the
                // cursor backs up one byte even though that byte was already copied. Example:
                // bytes 0x12 0xA3 stop at nibble 10 of 0xA3, return 2 and leave the cursor on
                // 0xA3. Bytes 0x12 0x3A stop on the low nibble 10 of 0x3A and leave the cursor
                // after it.
                if (b == 255 && pos - start > 1)
                    Position = Db.Position - 1;
                else if (b < 0 || b == 255)
                    Position = Db.Position;
                else
                    Position = Db.Position - 1;
            }
            return pos - start;
        }


        /// <summary>
        /// Returns null at the end of the index text region. It returns an empty string when the
        /// reader was not opened with OpenIndexText, so "" does not mean end of data.
        /// </summary>
        public string ReadLine()
        {
            string      s = "";
            lock (Db) {
                if (IndexTextReaderOpen) {
                    if (Position >= Db.IndexTextOffset + Db.IndexTextLength)
                        return null;
                    Db.Position = Position;
                    s = Db.ReadLineDb();
                    Position = Db.Position;
                }
            }
            return s;
        }


        /// <summary>
        /// Moves the cursor past the next byte equal to v and returns the bytes consumed, v
        /// included; for "ab" followed by v the result is 3. Returns 0 at the end of the index text
        /// region or when the reader was not opened with OpenIndexText.
        /// </summary>
        public int SkipPast (byte v)
        {
            int         c, nbytes = 0;
            lock (Db) {
                if (IndexTextReaderOpen) {
                    if (Position >= Db.IndexTextOffset + Db.IndexTextLength)
                        return 0;
                    Db.Position = Position;
                    c = Db.ReadByte();
                    while (c >= 0 && c != v) {
                        nbytes++;
                        c = Db.ReadByte();
                    }
                    nbytes++;
                    Position = Db.Position;
                }
            }
            return nbytes;
        }


        public string ReadGrepString()
        {
            // The buffer is sized from FileGrepLength before locking. The whole region is read at
            // its fixed offset and decoded by StandardFonts.GetWinString, and the cursor ends just
            // after it.
            byte[]      bb = new byte[Db.FileGrepLength];
            string      s;
            int         n;
            lock (Db) {
                Db.Position = Db.FileGrepOffset;
                n = Db.Read(bb, 0, Db.FileGrepLength);
                s = StandardFonts.GetWinString(bb, 0, Db.FileGrepLength);
                Position = Db.Position;
            }
            return s;
        }


        public ModifiedFilenumAssoc[] ReadFileDatesArray()
        {
            ModifiedFilenumAssoc   a;
            // Reads one record per info entry from FileDatesOffset: a tick count from ReadLong,
            // then a file number from ReadInteger. DatabaseWrapper binary-searches this array, so
            // the records must be stored in ascending time order. The cursor is not updated.
            ModifiedFilenumAssoc[] p = new ModifiedFilenumAssoc[Db.InfoCount];
            int   i;
            long  m;
            int   f;
            lock (Db) {
                Db.Position = Db.FileDatesOffset;
                for (i = 0; i < Db.InfoCount; i++) {
                    m = Db.ReadLong();
                    f = Db.ReadInteger();
                    a = new ModifiedFilenumAssoc(new DateTime(m), f);
                    p[i] = a;
                }
            }
            return p;
        }


        public Virtual.VirtualByteArray ReadFileValidFlags()
        {
            Virtual.VirtualByteArray  a = new Virtual.VirtualByteArray();
            int   i;
            lock (Db) {
                Db.Position = Db.FileValidOffset;
                for (i = 0; i < Db.FileValidLength; i++)
                    a[i] = (byte)(Db.ReadByte() ^ i);
            }
            return a;
        }


        public Virtual.VirtualByteArray ReadNumUsedFlags()
        {
            Virtual.VirtualByteArray  a = new Virtual.VirtualByteArray();
            int   i;
            lock (Db) {
                Db.Position = Db.NumUsedOffset;
                for (i = 0; i < Db.NumUsedLength; i++)
                    a[i] = (byte)(Db.ReadByte() ^ i);
            }
            return a;
        }
    }
}
