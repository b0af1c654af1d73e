//============================================================================
// File    : InfoEntry.cs
// Contains: Implements InfoEntry class.
// Purpose : The InfoEntry class is used for recording information about the
//           indexed files in the databases.  It provides functionality for
//           creating and parsing the database entries for indexed files.
//============================================================================

namespace Evbedex
{
    using System;
    using System.Text.RegularExpressions;
    using PdfTools;


    public class InfoEntry
    {
        // Values for InfoEntryClass instances
        public int                  iNum;
        public string               sPath;
        public string               sTitle;
        public DateTime             dtWhen;
        public long                 lLength;
        public bool                 bSrcExists;
        public bool                 bSupportedContent;
        public bool                 bIndexed;
        public IndexMode            Mode;
        public bool                 bIncrCut;
        public int                  iIndexAttempts;
        public long                 lWordCount;
        public int                  iFolderNum;
        public bool                 bOnLine;
        public string               sMailID;
        public string               sMailHint;

        // Value used during a search
        public long                 lInfoFilePos;


        public InfoEntry()
        {
            Clear();
        }


        public InfoEntry (int i_Num, string s_Path, string s_Title)
        {
            Clear();
            iNum = i_Num;
            sPath = s_Path;
            sTitle = s_Title;
        }


        public InfoEntry (int i_Num, string s_Path, string s_ID, string s_Hint, string s_Title)
        {
            Clear();
            iNum = i_Num;
            sPath = s_Path;
            sTitle = s_Title;
            sMailID = s_ID;
            sMailHint = s_Hint;
        }


        private void Clear()
        {
            iNum = 0;
            sPath = "";
            sTitle = "";
            dtWhen = DateTime.MinValue;
            lLength = 0;
            bSrcExists = false;
            bSupportedContent = false;
            bIndexed = false;
            Mode = IndexMode.None;
            iIndexAttempts = 0;
            lWordCount = 0;
            iFolderNum = 0;
            bOnLine = false;
            sMailID = null;
            sMailHint = null;
            // -1 marks an entry with no known position in the info database.
            lInfoFilePos = -1;
        }


        public bool     Abandoned
        {
            // An entry is abandoned once its attempt count reaches MAX_INDEX_ATTEMPTS. Waiting is
            // true only for entries that are neither indexed nor abandoned.
            get { return (iIndexAttempts >= Constants.MAX_INDEX_ATTEMPTS); }
        }


        public bool     Waiting
        {
            get { return !bIndexed && !Abandoned; }
        }


        public string   Filename
        {
            get {
                if (this.iNum == 0)
                    return "";
                // With no backslash, LastIndexOf gives -1 and the whole path is returned. An entry
                // numbered 0 has no filename.
                int i = sPath.LastIndexOf('\\');
                return sPath.Substring(i+1, sPath.Length - i - 1);
            }
        }


        public int      FilenameLength
        {
            get {
                return Filename.Length;
            }
        }


        public string   Directory
        {
            get {
                // A path whose last segment follows a '/' is cut at '/', any other at '\'; the
                // trailing separator is kept, so "a/b/c.txt" gives "a/b/".
                if (Regex.IsMatch(sPath, @"/[^/\\]+$"))
                    return Regex.Replace(sPath, @"[^/]+$", "");
                else
                    return Regex.Replace(sPath, @"[^\\]+$", "");
            }
        }


        /// <summary>
        /// Builds the thirteen '|'-separated fields that the string constructor parses. Pipes and
        /// whitespace runs in the title become single spaces so the title cannot split a field; the
        /// path is written as it is. Null mail fields become empty fields.
        /// </summary>
        public string ToString()
        {
            string   s;
            string   t1 = bSrcExists ? "1" : "0";
            string   t2 = bSupportedContent ? "1" : "0";
            string   t3 = bIndexed ? "1" : "0";
            string   t5 = Regex.Replace(sTitle, @"\|", " ");
            t5 = Regex.Replace(t5, @"[\s]+", " ");
            string   t;
            // Negative numbers use eight digits so the sign still fits in nine characters: -5
            // gives "-00000005", while 5 gives "000000005".
            if (iNum < 0)
                t = iNum.ToString("d8");
            else
                t = iNum.ToString("d9");
            s = t + "|" +
                sPath + "|" +
                t5    + "|" +
                dtWhen.ToString() + "|" +
                lLength.ToString() + "|" +
                lWordCount.ToString() + "|" +
                t1 + "|" +
                t2 + "|" +
                t3 + "|" +
                iIndexAttempts.ToString() + "|" +
                ((int)Mode).ToString() + "|" +
                sMailID + "|" +
                sMailHint;
            return s;
        }


        /// <summary>
        /// Accepts two formats: a line of double-quoted fields, or '|'-separated fields as ToString
        /// writes them. The first character is read, so s must not be empty; the DatabaseReader
        /// iteration methods check this before calling.
        /// </summary>
        public InfoEntry (string s)
        {
            string[]    f;
            int         fix = 0;

            if (s[0] == '"') {
                f = new string[13];
                // Each quoted field is copied without its quotes into the next of 13 slots. Slots
                // with no field stay null, which the mail-field checks below allow.
                foreach (Match m in Regex.Matches(s, "\"[^\"]*\"")) {
                    f[fix] = Regex.Replace(m.ToString(), "^\"", "");
                    f[fix] = Regex.Replace(f[fix], "\"$", "");
                    fix++;
                }
            }
            else
                f = Regex.Split(s, @"\|");
            iNum = System.Convert.ToInt32(f[0]);
            sPath = f[1];
            sTitle = f[2];
            dtWhen = System.Convert.ToDateTime(f[3]);
            lLength = System.Convert.ToInt64(f[4]);
            lWordCount = System.Convert.ToInt64(f[5]);
            bSrcExists = f[6] == "1" ? true : false;
            bSupportedContent = f[7] == "1" ? true : false;
            bIndexed = f[8] == "1" ? true : false;
            iIndexAttempts = System.Convert.ToInt32(f[9]);
            Mode = (IndexMode)System.Convert.ToInt32(f[10]);
            // The folder number and online state are not stored in the line, so they are reset
            // here.
            iFolderNum = 0;
            bOnLine = false;
            // The mail fields are optional. Empty ones become null, matching what Clear sets, so a
            // null sMailID still selects the path comparison in ValidateEfsEntry.
            if (f.Length > 11) {
                sMailID = f[11];
                if (sMailID != null && sMailID.Length == 0)
                    sMailID = null;
            }
            if (f.Length > 12) {
                sMailHint = f[12];
                if (sMailHint != null && sMailHint.Length == 0)
                    sMailHint = null;
            }
        }


        /// <summary>
        /// Reads the resource fork of the Efs file numbered iNum: a two-byte little-endian length,
        /// then that many bytes of name. The name must equal the lower-cased path, or the mail ID
        /// for mail entries. A file that does not exist counts as valid.
        /// </summary>
        public bool     ValidateEfsEntry (Efs efs)
        {
            int     n;
            string  s;
            byte[]  buffer = new Byte[Efs.RESOURCE_FORK_SIZE];
            EfsFileInfo   info = new EfsFileInfo(efs, iNum);
            if (info.Exists) {
                EfsStreamReader  stream = new EfsStreamReader(efs);
                stream.Open(iNum);
                stream.ReadResource(buffer, 0, Efs.RESOURCE_FORK_SIZE, 0);
                stream.Close();                       
                // Example: first bytes 0x0C 0x00 give n = 12, so the next 12 bytes are decoded.
                n = (buffer[1] << 8) + buffer[0];
                s = StandardFonts.GetWinString(buffer, 2, n);
                if (sMailID == null)
                    return s == sPath.ToLower();
                else
                    return s == sMailID;
            }
            return true;
        }
    }
}
