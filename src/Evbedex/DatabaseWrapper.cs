//============================================================================
// File    : DatabaseWrapper.cs
// Contains: Implements DatabaseWrapper class
// Purpose : The DatabaseWrapper class provides for convenient reading of the
//           primary and secondary database without any need to worry about
//           multiple versions.  It may only be used with read-only databases.
//           All searching programs should use DatabaseWrapper instances when
//           reading databases.  It also provides implemenation for iterative
//           file access by filename or modification time.
//============================================================================

namespace Evbedex
{
    using System;
    using System.IO;
    using System.Windows.Forms;
    using System.Collections;
    using System.Text.RegularExpressions;
    using PdfTools;
    using Virtual;
    using Evbedex.GUI;


    public class DatabaseWrapper
    {
        /// <summary>
        /// OpenDatabaseReader creates these, and the readers below, for each database that
        /// validates. A database that is not available leaves its fields unset.
        /// </summary>
        public Database      PrimaryDb;
        public Database      SecondaryDb;
        public Database      InfoDb;

        private DatabaseReader   Primary;
        private DatabaseReader   Secondary;
        private DatabaseReader   Info;

        /// <summary>
        /// True only after OpenDatabaseReader has opened every available database;
        /// CloseDatabaseReader clears it.
        /// </summary>
        public bool              ReaderIsOpen;
        public bool              PrimaryDbAvailable;
        public bool              SecondaryDbAvailable;
        public bool              InfoDbAvailable;

        /// <summary>
        /// Taken from the last database opened, so the info count overrides the secondary one,
        /// which overrides the primary one.
        /// </summary>
        private int                        infoCount;

        private Hashtable                  Int2InfoEntry;

        /// <summary>
        /// The filename listing read from the info database. The patterns in GrepFilename treat
        /// each name as lying between '&gt;' and '&lt;' and followed by its file number as
        /// "&lt;digits&gt;". Null when there is no info database, which makes both filename
        /// searches return null.
        /// </summary>
        private string                     FilenameGrepString;
        private Regex                      FilenameGrepRegex;
        /// <summary>
        /// The last match, kept so GetInfoNext(string, bool) can resume right after it.
        /// </summary>
        private Match                      FilenameGrepMatch;

        /// <summary>
        /// File date and number pairs in ascending time order. FileDatesIndex is the cursor of the
        /// date iteration.
        /// </summary>
        private ModifiedFilenumAssoc[]     FileDates;
        private int                        FileDatesIndex;

        /// <summary>
        /// Bit sets indexed by file number, decoded from the info database; GetFileValidFlag shows
        /// the bit layout.
        /// </summary>
        private VirtualByteArray           FileValidFlags;
        private VirtualByteArray           NumUsedFlags;


        public DatabaseWrapper ()
        {
            // Availability checked here is checked again by OpenDatabaseReader before anything is
            // opened.
            PrimaryDbAvailable = Database.Validate("primary");
            SecondaryDbAvailable = Database.Validate("secondary");
            InfoDbAvailable = Database.Validate("info");

            ReaderIsOpen = false;

            Int2InfoEntry = new Hashtable();
            FileValidFlags = new VirtualByteArray();
            NumUsedFlags = new VirtualByteArray();
        }


        public void   DeleteDatabase()
        {
            // Locking this wrapper keeps Promote from reopening the readers while the files are
            // deleted. The availability flags drop before deletion starts.
            lock (this) {
                if (ReaderIsOpen)
                    CloseDatabaseReader();
                PrimaryDbAvailable = false;
                SecondaryDbAvailable = false;
                InfoDbAvailable = false;
                Database.CleanupAppDir();
                Database.Delete("primary");
                Database.Delete("secondary");
                Database.Delete("info");
                Index.Delete("infd");
                if (FHMain.EBS != null)
                    FHMain.EBS.Builder.Folders = null;
            }
        }


        public event    MoveInfoEventHandler       MoveInfo;


        public void   MoveDatabase (string newLocation)
        {
            lock (this) {
                if (ReaderIsOpen)
                    CloseDatabaseReader();
                PrimaryDbAvailable = false;
                SecondaryDbAvailable = false;
                InfoDbAvailable = false;
                Database.CleanupAppDir();
                // Progress messages are raised through MoveInfo on the main form's thread via
                // Invoke. After the move, all three databases are marked available without
                // validating them again.
                FHMain.EBS.G.Invoke(MoveInfo, "Moving primary database...", false);
                Database.Move("primary", newLocation);
                FHMain.EBS.G.Invoke(MoveInfo, "Moving secondary database...", false);
                Database.Move("secondary", newLocation);
                FHMain.EBS.G.Invoke(MoveInfo, "Moving info database...", false);
                Database.Move("info", newLocation);
                Index.Move("info", newLocation);
                Index.Move("infd", newLocation);
                if (FHMain.EBS != null)
                    FHMain.EBS.Builder.Folders = null;
                PrimaryDbAvailable = true;
                SecondaryDbAvailable = true;
                InfoDbAvailable = true;
            }
        }


        public int          InfoCount
        {
            get { return infoCount; }
        }


        /// <summary>
        /// Opens primary, then secondary, then info, each only if it validates. A failed open
        /// closes every reader already opened and returns false. sCreatorVersion comes from the
        /// last database opened, or is "none" when none is available. Only the info database
        /// supplies the filename listing, the date array and the flag sets.
        /// </summary>
        public bool     OpenDatabaseReader (TextBox w_tw, out string sCreatorVersion)
        {
            bool                        b;

            PrimaryDbAvailable = Database.Validate("primary");
            SecondaryDbAvailable = Database.Validate("secondary");
            InfoDbAvailable = Database.Validate("info");
            FilenameGrepString = null;

            // Open databases
            sCreatorVersion = "none";
            if (PrimaryDbAvailable) {
                PrimaryDb = new Database("primary", w_tw);
                Primary = new DatabaseReader();
                b = Primary.Open(PrimaryDb, out sCreatorVersion);
                if (!b) {
                    CloseDatabaseReader();
                    return false;
                }
                infoCount = PrimaryDb.InfoCount;
            }
            if (SecondaryDbAvailable) {
                SecondaryDb = new Database("secondary", w_tw);
                Secondary = new DatabaseReader();
                b = Secondary.Open(SecondaryDb, out sCreatorVersion);
                if (!b) {
                    CloseDatabaseReader();
                    return false;
                }
                infoCount = SecondaryDb.InfoCount;
            }
            if (InfoDbAvailable) {
                InfoDb = new Database("info", null);
                Info = new DatabaseReader();
                b = Info.Open(InfoDb, out sCreatorVersion);
                if (!b) {
                    CloseDatabaseReader();
                    return false;
                }
                infoCount = InfoDb.InfoCount;
                FilenameGrepString = Info.ReadGrepString();
                FileDates = Info.ReadFileDatesArray();
                FileValidFlags = Info.ReadFileValidFlags();
                NumUsedFlags = Info.ReadNumUsedFlags();
            }
            ReaderIsOpen = true;
            return true;
        }


        /// <summary>
        /// If the readers are closed, opens them with no text box and leaves them open afterwards.
        /// The new number is written only to the info database.
        /// </summary>
        public void Promote (InfoEntry e, int num)
        {
            string      s;
            bool        b;

            lock (this) {
                if (ReaderIsOpen) {
                    if (InfoDbAvailable)
                        Info.Promote(e, num);
                }
                else {
                    b = OpenDatabaseReader(null, out s);
                    if (b && InfoDbAvailable)
                        Info.Promote(e, num);
                }
            }
        }


        /// <summary>
        /// Iterating over all entries uses the info database only; without it, both this and
        /// GetInfoNext return null.
        /// </summary>
        public InfoEntry    GetInfoFirst()
        {
            InfoEntry  e;

            e = null;
            if (InfoDbAvailable)
                e = Info.GetInfoFirst();
            return e;
        }


        public InfoEntry    GetInfoNext()
        {
            InfoEntry   e = null;

            if (InfoDbAvailable)
                e = Info.GetInfoNext();
            return e;
        }


        /// <summary>
        /// Looks up the file number in the info database first, then secondary, then primary, and
        /// returns the first entry found.
        /// </summary>
        public InfoEntry    GetInfo (int filenum)
        {
            InfoEntry   e = null;

            if (InfoDbAvailable)
                e = Info.GetInfo(filenum);

            if (e == null && SecondaryDbAvailable)
                e = Secondary.GetInfo(filenum);

            if (e == null && PrimaryDbAvailable)
                e = Primary.GetInfo(filenum);

            return e;
        }


        public InfoEntry    GetInfoFirst (string filename_fragment, bool use_regex)
        {
            InfoEntry   e;
            if (FilenameGrepString == null)
                e = null;
            else
                e = GrepFilename(filename_fragment, 0, use_regex);
            return e;
        }


        /// <summary>
        /// Resumes from the end of the previous match, so it must follow GetInfoFirst with the same
        /// fragment and mode.
        /// </summary>
        public InfoEntry    GetInfoNext (string filename_fragment, bool use_regex)
        {
            InfoEntry   e;
            if (FilenameGrepString == null)
                e = null;
            else
                e = GrepFilename(filename_fragment, FilenameGrepMatch.Index + FilenameGrepMatch.Length, use_regex);
            return e;
        }


        private InfoEntry    GrepFilename (string filename_fragment, int index, bool use_regex)
        {
            string      pattern;
            int         num;
            InfoEntry   e;
            int         start_offset;

            // rx_caret finds a '^' that is neither escaped nor right after '[', which leaves
            // negated classes alone. rx_dollar finds an unescaped '$', and rx_number finds a
            // "<digits>" file number.
            Regex       rx_caret = new Regex(@"(?<![\[\\])\^");
            Regex       rx_dollar = new Regex(@"(?<!\\)\$");
            Regex       rx_union = new Regex(@"(?<!\\)\|");
            Regex       rx_number = new Regex(@"<(?<index>[0-9]+)>");

            if (use_regex) {
                pattern = filename_fragment;
                // In regex mode, '^' becomes "just after '>'", the start of a name. '$' becomes
                // the "<digits>" that ends a name and captures its number. Example: "txt$" becomes
                // "txt<(?<index>[0-9]+)>", which captures 7 in ">notes.txt<7>".
                pattern = rx_caret.Replace(pattern, @"(?<=\>)");
                pattern = rx_dollar.Replace(pattern, @"<(?<index>[0-9]+)>");
                pattern = @"(?<!<[0-9]*)(?:" + pattern + ")";     // a match begins in a name, not in the number ending it
            }
            else {
                // A plain fragment loses any '<' or '>', is escaped, and is wrapped so the whole
                // match stays inside one name. Example: in ">report.pdf<12>notes.txt<7>", "notes"
                // matches ">notes.txt<" starting at the '>' after 12, and rx_number then finds 7.
                pattern = Regex.Escape(Regex.Replace(filename_fragment, @"[<>]", ""));
                pattern = ">[^<>]*" + pattern + "[^<>]*<";
            }

            FilenameGrepRegex = new Regex(pattern, RegexOptions.IgnoreCase);
            start_offset = index;
            e = null;
            // A match whose number GetInfo cannot resolve is skipped. The next search starts one
            // character before the end of that match.
            while (e == null) {
                FilenameGrepMatch = FilenameGrepRegex.Match(FilenameGrepString, start_offset);
                if (!FilenameGrepMatch.Success)
                    break;
                Group g = FilenameGrepMatch.Groups["index"];
                if (!g.Success)     // a pattern not anchored at the end: the number ending the name the match starts in
                    g = rx_number.Match(FilenameGrepString, FilenameGrepMatch.Index).Groups["index"];
                num = Convert.ToInt32(g.Value);
                e = GetInfo(num);
                start_offset = FilenameGrepMatch.Index + FilenameGrepMatch.Length - 1;
            }
            return e;
        }


        /// <summary>
        /// Finds the first file whose modification day lies between the days of mod1 and mod2,
        /// inclusive; times of day are ignored.
        /// </summary>
        public InfoEntry   GetInfoFirst (DateTime mod1, DateTime mod2)
        {
            InfoEntry    e;
            ModifiedFilenumAssoc    a, b;
            int          i;

            if (FileDates == null || FileDates.Length == 0)
                return null;
            a = new ModifiedFilenumAssoc(mod1.Date, 0);
            // Searching for midnight of mod1's day finds the first entry on or after that day; ~i
            // turns a miss into that insertion point.
            i = Array.BinarySearch(FileDates, a);
            if (i < 0)
                i = ~i;
            if (i >= FileDates.Length)
                return null;
            // A hit exactly at that midnight may land on any of several equal entries, so this
            // steps back to the first entry of the day.
            while (i > 0 && mod1.Date == FileDates[i - 1].Modified.Date)
                i -= 1;
            // Example: entry days 3, 5, 5 and 9 with mod1 on day 4 and mod2 on day 6 start at
            // index 1; GetInfoNext then returns index 2 and stops at index 3. If the first entry
            // cannot be resolved, the search continues through GetInfoNext.
            if (mod1.Date <= FileDates[i].Modified.Date && FileDates[i].Modified.Date <= mod2.Date) {
                e = GetInfo(FileDates[i].Filenum);
                FileDatesIndex = i;
                if (e == null)
                    e = GetInfoNext(mod2);
            }
            else
                e = null;
            return e;
        }


        /// <summary>
        /// Advances FileDatesIndex and skips entries GetInfo cannot resolve. Returns null at the
        /// end of the array or at the first entry later than mod's day. The lower bound is not
        /// checked again because the array is ascending.
        /// </summary>
        public InfoEntry   GetInfoNext (DateTime mod)
        {
            InfoEntry    e;

            if (FileDates == null)
                return null;
            e = null;
            while (e == null) {
                FileDatesIndex += 1;
                if (FileDatesIndex >= FileDates.Length)
                    return null;
                if (FileDates[FileDatesIndex].Modified.Date <= mod.Date) {
                    e = GetInfo(FileDates[FileDatesIndex].Filenum);
                    if (e != null)
                        return e;
                }
                else
                    return null;
            }
            return null;
        }


        public bool     GetFileValidFlag (int fnum)
        {
            if (FileValidFlags == null)
                return false;
            // File number fnum maps to bit fnum & 7 of byte fnum >> 3; for example, 13 maps to bit
            // 5 of byte 1. A byte beyond the array reads as unset.
            int i = fnum >> 3;
            int j = fnum & 0x07;
            return (i < FileValidFlags.Length && ((FileValidFlags[i] >> j) & 1) == 1);
        }


        public bool     GetNumUsedFlag (int fnum)
        {
            if (NumUsedFlags == null)
                return false;
            int i = fnum >> 3;
            int j = fnum & 0x07;
            return (i < NumUsedFlags.Length && ((NumUsedFlags[i] >> j) & 1) == 1);
        }


        /// <summary>
        /// Changes only the in-memory set; nothing here writes it back to the database.
        /// </summary>
        public void   SetNumUsedFlag (int fnum)
        {
            int i = fnum >> 3;
            int j = fnum & 0x07;
            NumUsedFlags[i] |= (byte)(1 << j);
        }


        public int   IndexableFileCount
        {
            get { return InfoDbAvailable ? InfoDb.IndexableFileCount : 0; }
        }


        public int   IndexedFileCount
        {
            get { return InfoDbAvailable ? InfoDb.IndexedFileCount : 0; }
        }


        /// <summary>
        /// Merges the word lookups of primary and secondary; for a key found in both, the secondary
        /// value replaces the primary one. When only one table is returned, it is passed back as
        /// is, not copied. The info database is not searched.
        /// </summary>
        public Hashtable Lookup (string Text, MainForm G)
        {
            Hashtable        t;
            Hashtable        t1 = null;
            Hashtable        t2 = null;

            if (Primary != null)
                t1 = Primary.Lookup(Text, G);
            if (Secondary != null)
                t2 = Secondary.Lookup(Text, G);
            if (t1 == null)
                return t2;
            else if (t2 == null)
                return t1;

            // Merge results into t
            t = new Hashtable();
            foreach (string k in t1.Keys) {
                t.Add(k, t1[k]);
            }
            foreach (string k2 in t2.Keys) {
                if (t.Contains(k2))
                    t[k2] = t2[k2];
                else
                    t.Add(k2, t2[k2]);
            }
            return t;
        }


        /// <summary>
        /// The availability flags are left as they are, so OpenDatabaseReader can reopen the same
        /// databases.
        /// </summary>
        public void    CloseDatabaseReader()
        {
            if (Primary != null) {
                Primary.Close();
                Primary = null;
            }
            if (Secondary != null) {
                Secondary.Close();
                Secondary = null;
            }
            if (Info != null) {
                Info.Close();
                Info = null;
            }
            ReaderIsOpen = false;
        }
    }


    /// <summary>
    /// CompareTo compares full timestamps only, so entries with equal times compare equal whatever
    /// their file numbers. The Array.BinarySearch in DatabaseWrapper depends on this ordering.
    /// </summary>
    public class ModifiedFilenumAssoc : IComparable
    {
        public DateTime   Modified;
        public int        Filenum;

        public ModifiedFilenumAssoc (DateTime mod, int fnum)
        {
            Modified = mod;
            Filenum = fnum;
        }

        public int CompareTo (object o)
        {
            return this.Modified.CompareTo(((ModifiedFilenumAssoc)o).Modified);
        }
    }
}
