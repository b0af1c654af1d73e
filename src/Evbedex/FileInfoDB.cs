/*
 * Keeps an in-memory catalogue of file entries, each found by a text key (a lowercased path, or a
 * mail ID as given) and by a signed integer number. ReadInfo loads entries from a
 * one-line-per-record file in the application data folder. The Add, Remove, Demote and Promote
 * methods keep both tables and the counters in step. WriteInfo saves the entries whose source
 * still exists and then passes the catalogue to a Database writer. Positive numbers run up to
 * iLast, while demoted entries take falling negative numbers tracked by iLastN.
 */
using System;
using System.IO;
using System.Collections;
using System.Text.RegularExpressions;

namespace Evbedex
{
    public class FileInfoDB
    {
        /// <summary>
        /// Text key to entry: the path in lower case, or the mail ID unchanged.
        /// </summary>
        private Hashtable hS2E;
        /// <summary>
        /// Number to entry, holding both positive and demoted negative numbers.
        /// </summary>
        private Hashtable hI2E;
        public Hashtable hsExtensions;
        /// <summary>
        /// Set after a successful load so that later ReadInfo calls return early.
        /// </summary>
        private bool Valid = false;
        private bool bMerging = false;
        public int iCount = 0;
        /// <summary>
        /// Highest positive number seen so far.
        /// </summary>
        public int iLast = 0;
        /// <summary>
        /// Lowest number seen, starting at 0; Demote moves it down one step at a time.
        /// </summary>
        public int iLastN = 0;
        public int iFilesDeleted = 0;
        public int iRecordsRead = 0;
        public int iRecordsWritten = 0;
        private int trueIndexedTotalCount;
        public int TrueIndexedTotalCount
        {
            get
            {
                return trueIndexedTotalCount;
            }

            set
            {
                trueIndexedTotalCount = value;
            }
        }

        public int TotalCount = 0;
        public int BatchCount = 0;
        public int IndexedTotalCount = 0;
        public int BatchProgress = 0;


        /// <summary>
        /// Unlike the parameterless constructor, this one adds no entry for number 0.
        /// </summary>
        public FileInfoDB(String sFiletypes)
        {
            hS2E = new Hashtable();
            hI2E = new Hashtable();

            SetFileTypes(sFiletypes);
        }

        public FileInfoDB()
        {
            hS2E = new Hashtable();
            hI2E = new Hashtable();

            // Create null index entry, so we can always look up Item 0.
            hI2E.Add(0, null);
        }

        public int Count
        {
            get
            {
                return iCount;
            }
        }

        public int FilesDeleted
        {
            get
            {
                return iFilesDeleted;
            }
        }

        public bool Merging
        {
            get
            {
                return bMerging;
            }
            set
            {
                bMerging = value;
            }
        }

        public void ReadInfo()
        {
            iRecordsRead = 0;
            String sInfoLine;
            InfoEntry tE;


            // If old style database exists, then adapt to version 2 database.
            String sInfoFileName = Constants.sApplicationData + @"\infd.il";

            // Prefers infd.il; if it is missing, falls back to info.dat and raises
            // Index.DeleteInfoDat. The flag is set before the Valid check below.
            if (File.Exists(sInfoFileName) == false)
            {
                sInfoFileName = Constants.sApplicationData + @"\info.dat";
                if (File.Exists(sInfoFileName)) Index.DeleteInfoDat = true;
            }

            if (Valid) return;
            FileInfo t_InfoFI = new FileInfo(sInfoFileName);
            if (t_InfoFI.Exists)
            {
                ClearStreamReader rSR = new ClearStreamReader(t_InfoFI.FullName, FileMode.Open);
                try
                {
                    // The offset is taken before each ReadLine, so every entry stores the start of
                    // its own line in lInfoFilePos.
                    long lRecordStart = rSR.Position;
                    sInfoLine = rSR.ReadLine();
                    while (sInfoLine != null)
                    {
                        // New Info Entry
                        tE = new InfoEntry(sInfoLine);
                        // Entries start as not existing, and WriteInfo skips any entry still
                        // unmarked, so loaded entries drop out unless something marks them again.
                        tE.bSrcExists = false;
                        tE.lInfoFilePos = lRecordStart;
                        // A repeated number makes Hashtable.Add throw; the reader is still closed,
                        // but Valid stays false.
                        Add(tE);
                        iRecordsRead += 1;

                        lRecordStart = rSR.Position;
                        sInfoLine = rSR.ReadLine();
                    }
                }
                finally
                {
                    rSR.Close();
                }
                Valid = true;
            }
        }

        /// <summary>
        /// Writes iinfoname.il, replacing any old file. Positive numbers come first, then negative
        /// ones. For example, with iLast 3, iLastN -2 and entries 1, 3, -1 and -2, the lines go out
        /// as 1, 3, -1, -2, and the gaps are skipped.
        /// </summary>
        public void WriteInfo(string iinfoname, string dinfoname, Efs efs)
        {
            iRecordsWritten = 0;
            InfoEntry infoUnit;
            String sInfoLine;

            // Make new database for writing.
            String sInfoNewFileName = Constants.sApplicationData + @"\" + iinfoname + ".il";
            FileInfo info_new = new FileInfo(sInfoNewFileName);
            if (info_new.Exists)
            {
                info_new.Delete();
            }
            ClearStreamWriter cSW_New = new ClearStreamWriter(info_new.FullName, FileMode.Create);

            try
            {
                for (int i = 1; i <= iLast; i++)
                {
                    if (Contains(i))
                    {
                        infoUnit = Get(i);
                        if (infoUnit.bSrcExists)
                        {
                            sInfoLine = infoUnit.ToString();
                            cSW_New.WriteLine(sInfoLine);
                            iRecordsWritten += 1;
                        }
                    }
                }

                for (int i = -1; i >= iLastN; i--)
                {
                    if (Contains(i))
                    {
                        infoUnit = Get(i);
                        if (infoUnit.bSrcExists)
                        {
                            sInfoLine = infoUnit.ToString();
                            cSW_New.WriteLine(sInfoLine);
                            iRecordsWritten += 1;
                        }
                    }
                }
            }
            finally
            {
                cSW_New.Close();
            }
            // Builds the second output. It opens the writer, starts the hash writer, copies the
            // catalogue, then closes the hash writer and the database writer in that order.
            Database db = new Database(dinfoname, null);
            db.OpenDatabaseWriter(this, Constants.sApplicationData, dinfoname);
            db.StartHashWriter(0);
            db.CopyInfo(this, efs);
            db.CloseHashWriter(null);
            db.CloseDatabaseWriter(this);
            db = null;
            GC.Collect();
        }


        /// <summary>
        /// Normalises a free-form list. For example, ".TXT, .doc" becomes ".txt  .doc", then " txt
        /// doc", then " txt doc", then "txt doc", giving the keys txt and doc.
        /// </summary>
        public void SetFileTypes(string sExtensions)
        {
            string sFixedE = Regex.Replace(sExtensions.ToLower(), @",", " ");
            sFixedE = Regex.Replace(sFixedE, @"\.", " ");
            sFixedE = Regex.Replace(sFixedE, @"[ \t\r\n]+", " ");
            sFixedE = Regex.Replace(sFixedE, @"^ ", "");
            sFixedE = Regex.Replace(sFixedE, @" $", "");

            string[] sArrayE = Regex.Split(sFixedE, @" ");
            hsExtensions = new System.Collections.Hashtable();
            foreach (string e in sArrayE)
            {
                hsExtensions[e.ToLower()] = true;
            }
        }

        /// <summary>
        /// Scans from 1 up to DEFAULT_WIDTH*6 - 1 for a number that is neither flagged used in DBW
        /// nor present in hI2E. It flags the number it finds and returns it, or returns 0 when all
        /// are taken.
        /// </summary>
        public int GetUnusedFileNum(DatabaseWrapper DBW, int lowest)
        {
            for (int i = 1; i < Constants.DEFAULT_WIDTH * 6; i++)
            {
                if (DBW.GetNumUsedFlag(i) == false)
                {
                    if (hI2E.Contains(i) == false)
                    {
                        DBW.SetNumUsedFlag(i);
                        return i;
                    }
                }
            }
            return 0;
        }

        /// <summary>
        /// An existing path returns its entry unchanged, whatever iNum is given. A new path is
        /// added only while iCount is below DEFAULT_WIDTH*2; otherwise null is returned, and
        /// callers must handle that. Only iLast is updated, not iLastN.
        /// </summary>
        public InfoEntry Add(DatabaseWrapper DBW, String s_Path, String s_Title, int iNum)
        {
            InfoEntry tE;
            String key = s_Path.ToLower();

            if (hS2E.Contains(key))
            {
                tE = (InfoEntry)hS2E[key];
            }
            else if (iCount < Constants.DEFAULT_WIDTH * 2)
            {
                iCount++;
                tE = new InfoEntry(iNum, s_Path, s_Title);
                hS2E[key] = tE;
                hI2E.Add(iNum, tE);
                if (iNum > iLast) iLast = iNum;
            }
            else
            {
                tE = null;
            }
            return tE;
        }

        /// <summary>
        /// Same capacity rule as above, but the key is the ID exactly as given, with no
        /// lowercasing.
        /// </summary>
        public InfoEntry Add(DatabaseWrapper DBW, String s_Path, String s_ID, String s_Hint, String s_Title, int iNum)
        {
            InfoEntry tE;

            if (hS2E.Contains(s_ID))
            {
                tE = (InfoEntry)hS2E[s_ID];
            }
            else if (iCount < Constants.DEFAULT_WIDTH * 2)
            {
                iCount++;
                tE = new InfoEntry(iNum, s_Path, s_ID, s_Hint, s_Title);
                hS2E[s_ID] = tE;
                hI2E.Add(iNum, tE);
                if (iNum > iLast) iLast = iNum;
            }
            else
            {
                tE = null;
            }
            return tE;
        }

        /// <summary>
        /// Used by ReadInfo. There is no capacity check, and the count always rises. When a mail ID
        /// is already present, the first entry keeps the text key, but this entry is still numbered
        /// and counted.
        /// </summary>
        public InfoEntry Add(InfoEntry e)
        {
            InfoEntry tE = e;
            iCount++;
            if (tE.sMailID == null)
            {
                hS2E[tE.sPath.ToLower()] = tE;
            }
            else
            {
                if (!hS2E.Contains(tE.sMailID))
                {
                    hS2E[tE.sMailID] = tE;
                }
            }
            hI2E.Add(tE.iNum, tE);
            if (tE.iNum > iLast) iLast = tE.iNum;
            // Uses <=, so a negative number at or below the current lowest becomes the new iLastN.
            if (tE.iNum <= iLastN) iLastN = tE.iNum;
            return tE;
        }

        /// <summary>
        /// Mail-ID entries keep their key in hS2E; only path keys are removed there.
        /// </summary>
        public void Remove(InfoEntry e)
        {
            iCount--;
            if (e.sMailID == null)
            {
                hS2E.Remove(e.sPath.ToLower());
            }
            hI2E.Remove(e.iNum);
        }


        /// <summary>
        /// Moves the entry to the next negative number: if iLastN is -2 it becomes -3, and so does
        /// the entry. The text key is left alone, and the entry leaves the count while staying in
        /// hI2E.
        /// </summary>
        public void Demote(InfoEntry e)
        {
            iCount--;
            hI2E.Remove(e.iNum);
            iLastN--;
            e.iNum = iLastN;
            e.bIndexed = false; // To be safe.
            e.Mode = IndexMode.None;
            hI2E.Add(e.iNum, e);

        }
        /// <summary>
        /// DBW.Promote runs while e still has its old number. After that, hI2E is rekeyed to num
        /// and iLast is raised if needed.
        /// </summary>
        public void Promote(InfoEntry e, int num, DatabaseWrapper DBW)
        {
            DBW.Promote(e, num);
            hI2E.Remove(e.iNum);
            e.iNum = num;
            iCount++;
            hI2E.Add(e.iNum, e);
            if (e.iNum > iLast) iLast = e.iNum;
            e.ToString();
        }

        /// <summary>
        /// Overwrites both tables without touching the counters, always using a lowercased path as
        /// the text key.
        /// </summary>
        public void Set(String s_Path, InfoEntry t_InfoE)
        {
            hS2E[s_Path.ToLower()] = t_InfoE;
            hI2E[t_InfoE.iNum] = t_InfoE;
        }

        /// <summary>
        /// The name is lowercased, so a mail ID stored with capitals will not be found here.
        /// </summary>
        public bool Contains(String s_Name)
        {
            return hS2E.Contains(s_Name.ToLower());
        }

        public bool Contains(int i_Num)
        {
            return hI2E.Contains(i_Num);
        }

        public InfoEntry Get(String s_Path)
        {
            return ((InfoEntry)hS2E[s_Path.ToLower()]);
        }

        /// <summary>
        /// Returns null for a missing number, and also for 0 when the parameterless constructor
        /// added the null entry.
        /// </summary>
        public InfoEntry Get(int i_Num)
        {
            return (InfoEntry)hI2E[i_Num];
        }


    }
}
