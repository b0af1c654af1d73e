/*
 * Serves a local search page: service_request works out what command a request string holds, and
 * search commands pass through parse_search_args into perform_search. perform_search looks terms
 * up through DBW, narrows the matches to the set of file numbers held in hFiles, ranks them by
 * summed score and writes one page of results with text extracts through G. Extract links written
 * here come back through insert_extract_alt, which reuses lsLastHilite from the last first-page
 * search and records each file's window in hLastExtractOffsets and hLastExtractLengths, so later
 * pages show the same window. start_server must run before any request, because it seeds
 * hsSearchTerms with an empty value for each of the six search fields. do_builder and scan_folders
 * drive Builder over the selected folders and honor the pause and cancel flags. WriteFileInfoDB
 * swaps in the new info files under the same lock on DBW that searches take.
 */
namespace CalreVik {
  using System;
  using System.IO;
  using System.Threading;
  using System.Windows.Forms;
  using System.Text.RegularExpressions;
  using System.Collections;
  using System.Management;
  using Evbedex;
  using Evbedex.GUI;
  public class SearchEngine {
    /// <summary>
    /// File types to index; an empty string makes ReadyToBuild false and adds a hint to the
    /// GetReason text.
    /// </summary>
    public string sExtensions;
    /// <summary>
    /// Folders to index, separated by '|'; do_builder and scan_folders split it on that character
    /// before passing it to Builder.Init.
    /// </summary>
    public string sFolders;
    public string sApplicationData;
    public Efs     Efs;
    public Builder Builder;
    public TextBox tw;
    /// <summary>
    /// Set true while do_builder or scan_folders runs; GetReason reads it to choose its advice when
    /// no index can be opened.
    /// </summary>
    public bool    bBuildRunning;
    /// <summary>
    /// Polled every 1.5 seconds at the pause points in do_builder and scan_folders; the build waits
    /// there while it stays true.
    /// </summary>
    public bool    bPauseBuild;
    public bool    bStartBuild;
    public bool    bDeleteIndex;
    public Evbedex.LogicalDrives Drives;

    /// <summary>
    /// Lowercased query of the most recent perform_search call.
    /// </summary>
    private string sLastQuery;
    /// <summary>
    /// Highlight terms of the last first-page search; insert_extract_alt uses them to find and bold
    /// hits in its windows.
    /// </summary>
    private ArrayList lsLastHilite;
    /// <summary>
    /// Keyed by file number as a string; holds the file offset of the extract window last shown for
    /// that file, and hLastExtractLengths holds its length in characters.
    /// </summary>
    private Hashtable hLastExtractOffsets;
    private Hashtable hLastExtractLengths;
    private WordStemmer m_Stemmer;
    /// <summary>
    /// Number of matching files, set only on a first-page search and reused for later pages and
    /// page links.
    /// </summary>
    private int iFoundCount;
    /// <summary>
    /// File numbers in the chosen date range, in the order DBW returns them; used for ordering when
    /// the date is the only criterion.
    /// </summary>
    private ArrayList lsDateFilenums;
    /// <summary>
    /// Current result set as file-number strings; each search criterion either creates it or
    /// removes the files it does not match.
    /// </summary>
    private Hashtable hFiles;
    /// <summary>
    /// Summed index scores per file-number string, added up over every looked-up term and stem
    /// form.
    /// </summary>
    private Hashtable hScores;
    /// <summary>
    /// Smallest index offset seen per file-number string; insert_extract starts its window there.
    /// </summary>
    private Hashtable hOffsets;
    private ArrayList lsHilite;
    private bool bContentSearched;
    private bool bFilenameSearched;
    /// <summary>
    /// File numbers and scores kept parallel and sorted best first; later pages index into them
    /// without searching again.
    /// </summary>
    private int[] aiFileNums;
    private int[] aiFileScores;
    public Evbedex.GUI.MainForm G;
    /// <summary>
    /// Query text after the '?' of a search command; page links append it so that a later request
    /// carries the same query.
    /// </summary>
    private string SEARCH;
    private int LO;
    private int HI;
    private string PAGE;
    private string IMAGE;
    private EnumCmd CMD;
    public Evbedex.DatabaseWrapper DBW;
    /// <summary>
    /// Field name to an array of its '+'-separated pieces; only used here to count terms into
    /// SearchTermCount.
    /// </summary>
    private Hashtable haSearchTerms;
    /// <summary>
    /// Field name to its decoded text. perform_search reads all six keys and the search dialog
    /// shows them again; fields missing from a query keep their earlier value.
    /// </summary>
    private Hashtable hsSearchTerms;
    /// <summary>
    /// Total pieces across all fields; zero means the query had only empty fields.
    /// </summary>
    private int SearchTermCount;
    /// <summary>
    /// Word count of the longest phrase seen, checked against MAX_PHRASE after the lookups.
    /// </summary>
    private int LargestPhrase;

    Regex regLine = new Regex("\\n");
    Regex regSpaces = new Regex(" +");
    Regex regQuotedString = new Regex("\"[^\"]*\"");
    Regex regDecInt = new Regex("[0-9]+");
    /// <summary>
    /// A search command starts with two numbers, as in "search-1-10?...", giving the first and last
    /// result to show.
    /// </summary>
    Regex regSearchCmd = new Regex("^search-[0-9]+-[0-9]+");
    Regex regExtractCmd = new Regex("^extract-[0-9]+");
    Regex regNavigateCmd = new Regex("^nav\\?");
    Regex regShowDirCmd = new Regex("^showdir\\?");
    Regex regImageCmd = new Regex("^image\\?");
    Regex regSearch = new Regex("^search-");
    Regex regDashOrHook = new Regex("[-?]");
    Regex regNotHook = new Regex("^[^?]+\\?");
    /// <summary>
    /// Splits only at an '&amp;' followed by a lowercase name and '=', so an '&amp;' inside a value
    /// is not taken for a field boundary unless it looks like one.
    /// </summary>
    Regex regAmpersand = new Regex("&(?=[a-z]+=)");
    Regex regEquals = new Regex("=");
    Regex regPlus = new Regex("\\+");
    Regex regRootHtml = new Regex("^/[^/]+\\.html");
    Regex regSpEqSp = new Regex(" = ");
    Regex regOwCommaOw = new Regex("[ \\t\\n]*,[ \\t\\n]*");
    Regex regEqGt = new Regex("=>");
    Regex regOwLcbOw = new Regex("[ \\t\\n]*\\{[ \\t\\n]*");
    Regex regOwRcbScOw = new Regex("[ \\t\\n]*\\};[ \\t\\n]*");
    Regex regBQuote = new Regex("^\"");
    Regex regQuoteE = new Regex("\"$");
    Regex regUs = new Regex("_");
    Regex regW = new Regex("[\\t\\r ]+");
    Regex regOwDashOw = new Regex("[\\t\\r ]*-[\\t\\r ]");
    Regex regOwAtOw = new Regex(" *@ *");
    Regex regBackslash = new Regex("\\\\");
    /// <summary>
    /// Matches either a quoted phrase or a word with the whitespace after it; because the pattern
    /// is a capture group, Split returns the matches too, which get_terms then cleans.
    /// </summary>
    Regex regWordPhraseSplitter = new Regex("(\"[^\"]*\"|[^ \\t\\f\\r\\n]+[ \\t\\f\\r\\n]+)");

    /// <summary>
    /// Reads the application data folder from the current user's registry key, opens the file store
    /// at a file inside it, and publishes that path through Constants.EFS_PATH before the key is
    /// closed.
    /// </summary>
    public SearchEngine() {
      Builder = new Builder();

      Microsoft.Win32.RegistryKey rk = 
        Microsoft.Win32.Registry.CurrentUser.OpenSubKey("Software\\MidaDor\\MidaDorSearch");

      Efs = new Efs();
      Evbedex.Constants.EFS_PATH = (string)rk.GetValue("ApplicationData") + "\\midador.efs";
      Efs.Open(Evbedex.Constants.EFS_PATH);
      rk.Close();

      m_Stemmer = new WordStemmer();

      hLastExtractOffsets = new Hashtable();
      hLastExtractLengths = new Hashtable();

      Drives = new LogicalDrives();
    }

    private void Error(string s_Msg) {
    }

    private void Warning(string s_Msg) {
    }

    /// <summary>
    /// Returns false at once for words ending in a vowel or y, ending in "ss", or containing a
    /// space or digit. A word ending in s with at least four letters returns whether h has its
    /// singular ("cats" finds "cat"). Otherwise, when the plural key exists, the first key of the
    /// plural's table is merged into the singular's table; a key present in both gets the sum
    /// formatted to four places (1.5 + 2.25 gives "3.7500"). That path returns false.
    /// </summary>
    private bool adjust_for_plural(string s, Hashtable h) {

      if (Regex.IsMatch(s, "[aieuy]$")) return false;

      if (Regex.IsMatch(s, "ss$")) return false;

      if (Regex.IsMatch(s, " ")) return false;

      if (Regex.IsMatch(s, "[0-9]")) return false;

      if (Regex.IsMatch(s, "s$")) {
        if (s.Length < 4) return false;
        string t = Regex.Replace(s, "s$", "");
        if (h.Contains(t))
          return true;
        else
          return false;
      }
      else {

        if (s.Length < 3) return false;

        string t = s + "s";
        if (h.Contains(t)) {
          Hashtable hs = (Hashtable)h[s];
          Hashtable ht = (Hashtable)h[t];
          foreach (int iKey in ht.Keys) {
            if (hs.Contains(iKey)) {
              double sc1 = Convert.ToDouble((string)hs[iKey]);
              double sc2 = Convert.ToDouble((string)ht[iKey]);
              hs[iKey] = String.Format("{0:0.0000}", (sc1 + sc2));
            }
            else {
              hs[iKey] = ht[iKey];
            }
            hs[0] = true;
            break;
          }
        }
        else return false;
      }
      return false;
    }

    private string convert_encoded_chars(string Src) {
      string Query = Src;

      // Hex-code Single and Multi-character codes
      Query = Query.Replace("+", " ");
      // Only lowercase hex codes match, because Replace is case-sensitive. perform_search
      // lowercases the whole query before it gets here.
      Query = Query.Replace("%21", "!");
      Query = Query.Replace("%22", "\"");
      Query = Query.Replace("%23", "#");
      Query = Query.Replace("%24", "$");
      Query = Query.Replace("%26", "&");
      Query = Query.Replace("%27", "'");
      Query = Query.Replace("%2b", "+");
      Query = Query.Replace("%2c", ",");
      Query = Query.Replace("%2f", "/");
      Query = Query.Replace("%3a", ":");
      Query = Query.Replace("%3b", ";");
      Query = Query.Replace("%3c", "<");
      Query = Query.Replace("%3d", "=");
      Query = Query.Replace("%3e", ">");
      Query = Query.Replace("%28", "(");
      Query = Query.Replace("%29", ")");
      Query = Query.Replace("%40", "@");
      Query = Query.Replace("%5b", "[");
      Query = Query.Replace("%5c", "\\");
      Query = Query.Replace("%5d", "]");
      Query = Query.Replace("%5e", "^");
      Query = Query.Replace("%60", "`");
      Query = Query.Replace("%7b", "{");
      Query = Query.Replace("%7c", "|");
      Query = Query.Replace("%7d", "}");
      Query = Query.Replace("%7e", "~");
      // Decoding %25 last keeps a literal percent from starting a new code: "%2521" becomes "%21",
      // not "!".
      Query = Query.Replace("%25", "%");


      // Reduce spaces
      Query = regSpaces.Replace(Query, " ");

      return Query;
    }

    /// <summary>
    /// Rebuilds haSearchTerms but writes into the hsSearchTerms created by start_server, so that
    /// must have run first. Each '&amp;' field is split at its first '='.
    /// </summary>
    private void parse_search_args(string Search) {
      haSearchTerms = new Hashtable();
      SearchTermCount = 0;

      // After this, '+' separators have already become spaces, so a '+' found below comes only
      // from a decoded %2b.
      Search = convert_encoded_chars(Search);

      string[] Args = regAmpersand.Split(Search);
      foreach (String arg in Args) {

        string[] Pair = regEquals.Split(arg, 2);
        // For "all=red car" this gives one piece, "red car", so SearchTermCount mostly counts the
        // non-empty fields.
        string[] Terms = regPlus.Split(Pair[1]);
        Pair[1] = regPlus.Replace(Pair[1], " ");
        Pair[1] = regSpaces.Replace(Pair[1], " ");
        // An empty value splits into one empty string; it is replaced by an empty array so the
        // field adds nothing to SearchTermCount.
        if (Terms[0].Equals("")) Terms = new String[0];
        // Hashtable.Add throws on a key already present, so a field name repeated in one query
        // raises an exception here.
        haSearchTerms.Add(Pair[0], Terms);
        if (Pair[0] == "date") Pair[1] = Pair[1].Replace("%2f", "/");
        hsSearchTerms[Pair[0]] = Pair[1];
        SearchTermCount += Terms.Length;
      }
    }

    /// <summary>
    /// Reduces a raw query to highlight words: "all=red car&amp;any=blue&amp;none=x" gives "red",
    /// "car", "blue". Everything from "&amp;none" on is dropped, and any field other than phrase or
    /// any that comes before it stays in the text.
    /// </summary>
    string[] GetHiliteTerms(string query) {
      string q = query.ToLower();
      q = Regex.Replace(q, "^[^=]+=", "");
      q = Regex.Replace(q, "&none.*$", "");
      q = Regex.Replace(q, "&phrase=", " ");
      q = Regex.Replace(q, "&any=", " ");
      q = Regex.Replace(q, "^ +", "");
      q = Regex.Replace(q, " +$", "");
      // Removes each hyphen together with the spaces around it, joining its neighbors: "e - mail"
      // becomes "email".
      q = Regex.Replace(q, " *- *", "");
      return Regex.Split(q, " +");
    }

    /// <summary>
    /// Returns the absolute byte position of the first term in terms that stands between non-word
    /// characters, or -1 when nothing is found or the file is missing. Reads are 2048 bytes but
    /// steps are 2000, so a term that straddles a step boundary appears whole in the next window.
    /// In each window the terms are tried in list order, and the first term that hits wins, not the
    /// nearest hit.
    /// </summary>
    private int FindTermsInFile(int iFileNum, long fileoffset, bool backwards, ArrayList terms) {

      byte[] bufferIn = new byte[2048];
      bool b_Found = false;
      long lSeekLoc;
      bool b_Done = false;
      EfsFileInfo finfo = new EfsFileInfo(Efs, iFileNum);

      if (!(finfo.Exists))
        return -1;

      int result = -1;
      string line = "";
      int iLastRead = -1;
      int lSeekSize;
      // A backward search starts one step before fileoffset; clamping to 0 marks the first window
      // as the last one.
      if (backwards) {
        lSeekSize = -2000;
        lSeekLoc = fileoffset + lSeekSize;
        if (lSeekLoc < 0) {
          lSeekLoc = 0;
          b_Done = true;
        }
      }
      else {
        lSeekSize = 2000;
        lSeekLoc = fileoffset;
      }
      iLastRead = -1;
      b_Found = false;
      b_Done = false;
      EfsStreamReader reader = new EfsStreamReader(Efs);
      reader.Open(finfo);
      // A start beyond the end of the stored text gives -1 without reading.
      if (lSeekLoc > reader.Length) {
        reader.Close();
        return -1;
      }
      reader.Position = lSeekLoc;

      while (b_Found == false) {
        iLastRead = reader.Read(bufferIn, 0, 2048);
        if (iLastRead <= 0)
          break;
        line = PdfTools.StandardFonts.GetWinString(bufferIn, 0, iLastRead);
        if (line.Length > 0) {
          int i_TestEOD;
          line = line.ToLower();

          i_TestEOD = line.IndexOf("\0", 0, 1);
          if (i_TestEOD >= 0) {
            line = line.Substring(0, i_TestEOD + 1);
          }
        }

        if (line.Length > 0) {
          foreach (string the_term in terms) {
            if (backwards) {
              // The \W on each side keeps a term from matching inside a longer word. It also means
              // a term touching the window edge cannot match. IndexOf from the match index skips
              // the leading boundary character to reach the term itself.
              string szQuery = "\\W" + Regex.Escape(the_term) + "\\W";
              Match mqs = Regex.Match(line, szQuery, RegexOptions.RightToLeft);
              if (mqs.Length > 0) {
                result = line.IndexOf(the_term, mqs.Index);
              }
              else {
                result = -1;
              }
            }
            else {
              string szQuery = "\\W" + Regex.Escape(the_term) + "\\W";
              Match mqs = Regex.Match(line, szQuery);
              if (mqs.Length > 0) {
                result = line.IndexOf(the_term, mqs.Index);
              }
              else {
                result = -1;
              }
            }
            // The first term found in this window ends the scan, and result keeps its index within
            // the window.
            if (result >= 0) {
              b_Found = true;
              break;
            }
          }
        }

        // After the window at position 0 has been read in a backward scan, there is nothing
        // earlier to read.
        if (b_Done) break;

        // Forward scans stop once the next window would begin past the end; backward scans clamp
        // to 0 and read that window once more.
        if (b_Found == false) {
          lSeekLoc += lSeekSize;
          if (lSeekLoc < 0) {
            lSeekLoc = 0;
            b_Done = true;
          }
          else if (lSeekLoc > reader.Length) {
            break;
          }
          reader.Position = lSeekLoc;
        }
      }
      reader.Close();
      int i_Ret = -1;
      // Adds the window start to the character index, so each byte counts as one character: a hit
      // at index 37 in the window at 4000 returns 4037.
      if (b_Found) i_Ret = ((int)lSeekLoc) + result;
      return i_Ret;
    }

    /// <summary>
    /// Handles an extract command such as "nav?&gt;-12-4000-0-0-200": the navigation code, file
    /// number, file offset, buffer size, string offset and length, split on '-'. It moves or
    /// resizes the window, reads it from the store, records it for the file and writes a new
    /// extract link with the hits in bold.
    /// </summary>
    public void insert_extract_alt(string cmd) {
      TextExtract tx = new TextExtract();
      string[] args = Regex.Split(cmd, "-");
      string sNav = args[0];
      int iFileNum = Convert.ToInt32(args[1]);
      long offset = Convert.ToInt32(args[2]);
      int bufferSize = Convert.ToInt32(args[3]);
      int stringOffset = Convert.ToInt32(args[4]);
      tx.StringLength = Convert.ToInt32(args[5]);
      // The shown text starts at the file offset plus the string offset, and every navigation is
      // measured from that point.
      offset += stringOffset;
      bool bNotFound = false;
      int found;

      // "<" and ">" move one window length back or forward; with length 200, ">" turns offset 4000
      // into 4200.
      if (sNav == "nav?<") {
        offset -= tx.StringLength;
        if (offset < 0) offset = 0;
      }
      else if (sNav == "nav?>") {
        offset += tx.StringLength;
      }
      else if (sNav == "nav?...") {
        // "..." halves the window but never below 50 characters; ":::" doubles it up to
        // MAX_EXTRACT_SIZE.
        tx.StringLength = tx.StringLength >> 1;
        if (tx.StringLength < 50) tx.StringLength = 50;
      }
      else if (sNav == "nav?:::") {
        tx.StringLength = tx.StringLength << 1;
        if (tx.StringLength > GUIConstants.MAX_EXTRACT_SIZE) tx.StringLength = GUIConstants.MAX_EXTRACT_SIZE;
      }
      else if (sNav == "nav?<<") {
        // "<<" and ">>" jump to the previous or next hit of lsLastHilite and center the window on
        // it. With no highlight terms, the window stays where it is.
        if (lsLastHilite.Count == 0) {
          bNotFound = true;
        }
        else {
          found = FindTermsInFile(iFileNum, offset, true, lsLastHilite);
          if (found != -1) {
            offset = found;
            offset -= tx.StringLength / 2;
            if (offset < 0) offset = 0;
          }
          else bNotFound = true;
        }
      }
      else if (sNav == "nav?>>") {
        if (lsLastHilite.Count == 0) {
          bNotFound = true;
        }
        else {
          // The forward search starts after the current window's end, so the hit already on screen
          // is not found again.
          found = FindTermsInFile(iFileNum, offset + tx.StringLength, false, lsLastHilite);
          if (found != -1) {
            offset = found;
            offset -= tx.StringLength / 2;
            if (offset < 0) offset = 0;
          }
          else bNotFound = true;
        }
      }
      else if (sNav == "nav?├") {
        // "├" jumps to the file start; "┤" asks for a huge offset that the clamp below pulls back
        // to the last full window.
        offset = 0;
      }
      else if (sNav == "nav?┤") {
        offset = 999999999;
      }

      EfsFileInfo infoEfs = new EfsFileInfo(Efs, iFileNum);
      if (!bNotFound) {
        // Keeps the whole window inside the file. A file shorter than the window starts at 0. When
        // a jump found nothing, the offset is left unclamped.
        if (offset > infoEfs.Length - tx.StringLength) offset = infoEfs.Length - tx.StringLength;
        if (offset < 0) offset = 0;
      }
      // For a missing file nothing is written, not even a link.
      if (!infoEfs.Exists) return;

      EfsStreamReader reader = new EfsStreamReader(Efs);
      reader.Open(infoEfs);
      reader.Position = offset;
      tx.FileOffset = offset;
      // Reads up to twice the window length, but end is clamped to StringLength - 1, so only the
      // first StringLength bytes are shown.
      tx.BufferSize = tx.StringLength * 2;
      tx.StringOffset = 0;
      byte[] bufferIn = new byte[tx.BufferSize];
      int iLastRead = reader.Read(bufferIn, 0, tx.BufferSize);
      reader.Close();
      int begin = 0;
      int end = iLastRead - 1;
      if (end + 1 > tx.StringLength) end = tx.StringLength - 1;

      // Unless the window starts at the file start, the partial first word is skipped and offset
      // moves with it, so the recorded offset points at the first shown byte.
      if (offset != 0) {
        while (begin < end) {
          if (Char.IsWhiteSpace(PdfTools.StandardFonts.GetWinChar(bufferIn[begin]))) break;
          ++begin;
          ++offset;
        }
      }
      // The partial last word is always dropped back to the last whitespace.
      while (begin < end) {
        if (Char.IsWhiteSpace(PdfTools.StandardFonts.GetWinChar(bufferIn[end]))) break;
        --end;
      }

      bool bBeginningOfFile = ((offset + tx.StringOffset) == 0);
      bool bEndOfFile = (((offset + tx.StringOffset) + tx.StringLength) + 1) >= infoEfs.Length;
      string text = PdfTools.StandardFonts.GetWinString(bufferIn, begin, end - begin + 1);
      // Every replacement below keeps the character count, as "\r\n" becomes two spaces, so
      // extractLength still equals the number of bytes shown.
      int extractLength = text.Length;
      text = text.Replace("\r\n", "  ");
      text = text.Replace("\n", " ");
      text = text.Replace("\f", " ");
      text = text.Replace("\0", " ");
      int extractOffset = (int)(offset + tx.StringOffset);
      // Records this window so that the next perform_search for this file shows it again through
      // insert_extract.
      if (hLastExtractOffsets.Contains(iFileNum.ToString())) {
        hLastExtractOffsets[iFileNum.ToString()] = extractOffset;
        hLastExtractLengths[iFileNum.ToString()] = extractLength;
      }
      else {
        hLastExtractOffsets.Add(iFileNum.ToString(), extractOffset);
        hLastExtractLengths.Add(iFileNum.ToString(), extractLength);
      }

      G.Indent(0.5);
      // The new link carries the adjusted offset with string offset 0, so the next navigation
      // starts from exactly the text on screen.
      G.BeginLink("extract-" + iFileNum + "-" + extractOffset + "-" + bufferSize + "-" + 0 + "-" + tx.StringLength, LinkType.Extract);
      G.BeginSmall();
      if (text.Length == 0) {
        G.BeginEm();
        G.Write(" no extract available ");
        G.EndEm();
      }
      else if (bBeginningOfFile && bEndOfFile) {
        G.BeginEm();
        G.Write(" entire file ");
        G.EndEm();
      }
      else if (bEndOfFile) {
        G.BeginEm();
        G.Write(" end of file ");
        G.EndEm();
      }
      else if (bBeginningOfFile) {
        G.BeginEm();
        G.Write(" beginning of file ");
        G.EndEm();
      }
      else {
        // A 2500-byte offset in a 10000-byte file shows "25% from beginning of file"; under 1%
        // shows "near beginning of file".
        long percentage = (100L * offset) / infoEfs.Length;
        G.BeginEm();
        if (percentage == 0) {
          G.Write(" near");
        }
        else {
          G.Write(" " + percentage + "% from");
        }
        G.Write(" beginning of file ");
        G.EndEm();
      }
      if (!bBeginningOfFile) {
        G.Write(" ~ ");
        G.BeginBold();
        G.EndBold();
      }

      string szPattern = "";
      string szSeparator = "";
      // Builds one alternation of all highlight terms; spaces inside phrases match runs of spaces.
      // With no terms, the empty pattern gives a zero-length match and the text is written with no
      // bold.
      foreach (String s_Word in lsLastHilite) {
        szPattern = szPattern + szSeparator + "\\W" + Regex.Replace(Regex.Escape(s_Word), " ", " +") + "\\W";
        szSeparator = "|";
      }

      Regex rr = new Regex(szPattern, RegexOptions.IgnoreCase);
      int iStart = 0;
      // Each match includes one boundary character on each side. The leading one is bolded with
      // the term, and the trailing one becomes the next start, so two hits sharing a separator are
      // both found.
      for (Match mm = rr.Match(text, 0); mm.Success && mm.Length > 0; ) {
        G.Write(text.Substring(iStart, mm.Index - iStart));
        G.BeginBold();
        G.Write(text.Substring(mm.Index, mm.Length - 1));
        G.EndBold();
        iStart = mm.Index + mm.Length - 1;
        mm = rr.Match(text, iStart);
      }
      G.Write(text.Substring(iStart, (text.Length - iStart)));
      if (!bEndOfFile) {
        G.BeginBold();
        G.Write(" ~");
        G.EndBold();
      }
      G.EndSmall();
      G.EndLink();
      G.Linebreak();
      G.Indent(0);
    }

    /// <summary>
    /// Writes the extract cell for one result. If insert_extract_alt recorded a window for this
    /// file, that window is read again as is and its first ExtractSizeRequested characters are
    /// shown. Otherwise 19384 bytes are read from offset, and a window of ExtractSizeRequested
    /// characters, at least 50, is centered on the first highlight term found. Files that are not
    /// indexed or no longer in the store get a message instead.
    /// </summary>
    private void insert_extract(Evbedex.InfoEntry info, int offset, ArrayList lsHilite, int ExtractSizeRequested) {
      int extractSize = 19384;
      TextExtract tx = new TextExtract();
      byte[] bufferIn = new byte[extractSize];

      bool wasLastSearch = false;
      int maxSearch;
      // maxSearch is the window length in characters; requests under 50 are raised to 50.
      if (ExtractSizeRequested < 50)
        maxSearch = 50;
      else
        maxSearch = ExtractSizeRequested;
      EfsFileInfo infoEfs = new EfsFileInfo(Efs, info.iNum);

      if (info.bIndexed && infoEfs.Exists) {
        EfsStreamReader reader = new EfsStreamReader(Efs);
        reader.Open(infoEfs);

        // A recorded window takes precedence over the offset passed in; wasLastSearch false
        // selects the plain leading-text path below.
        if (hLastExtractOffsets.Contains(info.iNum.ToString())) {
          reader.Position = (int)this.hLastExtractOffsets[info.iNum.ToString()];
          tx.FileOffset = reader.Position;
          extractSize = (int)this.hLastExtractLengths[info.iNum.ToString()];
          wasLastSearch = false;
        }
        else {
          reader.Position = offset;
          tx.FileOffset = offset;
          tx.BufferSize = extractSize;
          wasLastSearch = true;
        }
        int iLastRead = reader.Read(bufferIn, 0, extractSize);
        reader.Close();
        int begin = 0;
        int end = iLastRead - 1;

        // The same word trimming as insert_extract_alt. The tail is cut back only when the read
        // filled the buffer, so a read that reached the file end keeps its last word.
        if (offset != 0) {
          while (begin < end) {
            if (Char.IsWhiteSpace(PdfTools.StandardFonts.GetWinChar(bufferIn[begin]))) break;
            ++begin;
            ++offset;
          }
        }

        if (iLastRead == extractSize) {
          while (begin < end) {
            if (Char.IsWhiteSpace(PdfTools.StandardFonts.GetWinChar(bufferIn[end]))) break;
            --end;
          }
        }
        iLastRead = end - begin + 1;

        string line = PdfTools.StandardFonts.GetWinString(bufferIn, begin, iLastRead);

        if (line.Length > 0) {
          int i_TestEOD = line.IndexOf("\0", 0, 1);
          if (i_TestEOD >= 0) {
            line = line.Substring(0, i_TestEOD + 1);
          }
        }

        //
        // At this point we have the line.  But we want to
        // find the hilite word.  Note that binsearch2 was
        // not a very good filter if the hilite word was
        // common.  Plus the search terms may be substrings
        // of other words.  This will look pretty heinous, but
        // it will work.  Hopefully not too slow.
        //

        int ind = -1;
        // Searches the lowercased text for each highlight term in turn, after removing a hyphen
        // that has whitespace after it and collapsing whitespace runs. The first term found
        // between non-word characters sets the center.
        if (wasLastSearch && lsHilite.Count > 0) {
          if (line.Length > 0) {
            foreach (String s_Word in lsHilite) {
              string stWordTest = regOwDashOw.Replace(s_Word, "");
              stWordTest = regW.Replace(stWordTest, " ");
              string stLine = line.ToLower();
              if (stWordTest != "") {
                string szQuery = "\\W" + Regex.Escape(stWordTest) + "\\W";
                Match mqs = Regex.Match(stLine, szQuery);
                if (mqs.Success) {
                  ind = stLine.IndexOf(stWordTest, mqs.Index);
                  break;
                }
              }
            }
            // With no term found, the center falls at half the window, so the window starts at 0.
            if (ind < 0) ind = maxSearch / 2;

            // ind contains offset.  Get desired length extract around ind offset.
            int iExtractBegin = ind - maxSearch / 2;
            if (iExtractBegin < 0) iExtractBegin = 0;
            int iExtractEnd = ind + maxSearch / 2;
            if (iExtractEnd >= line.Length) iExtractEnd = line.Length - 1;
            // If we are not extracting from beginning of buffer,
            // find a nice spot to start with a space.
            if (iExtractBegin != 0) {
              // Moves the start forward to a whitespace character so that no partial word leads;
              // the start of the buffer is kept as is.
              for (; !Char.IsWhiteSpace(line[iExtractBegin])
                     && (iExtractBegin < iExtractEnd)
                     ; ++iExtractBegin) {
              }
            }
            // Moves the end back to whitespace unless it is the last character of the text;
            // Substring then excludes the character at iExtractEnd.
            if (iExtractEnd != line.Length - 1) {
              for (; !Char.IsWhiteSpace(line[iExtractEnd])
                     && (iExtractBegin < iExtractEnd)
                     ; --iExtractEnd) {
              }
            }
            tx.StringOffset = iExtractBegin;
            tx.Text = line.Substring(iExtractBegin, iExtractEnd - iExtractBegin);
            tx.StringLength = tx.Text.Length;
          }
        }
        else {
          // This path serves recorded windows and searches with no highlight terms: the leading
          // maxSearch characters.
          tx.StringOffset = 0;
          if (line.Length > maxSearch) tx.Text = line.Substring(0, maxSearch);
          else tx.Text = line;
          tx.StringLength = tx.Text.Length;
        }
        // The end-of-file test adds one character of slack, so a window ending one byte before the
        // end still counts as reaching it.
        bool bBeginningOfFile = ((offset + tx.StringOffset) == 0);
        bool bEndOfFile = (((offset + tx.StringOffset) + tx.StringLength) + 1) >= infoEfs.Length;

        G.BeginFont(Evbedex.GUI.Color.Blue);
        G.BeginBold();
        // Marker link; "nav?show" is a navigation command that service_request sends to
        // EnumCmd.Navigate.
        G.BeginLink("nav?show", LinkType.NavShow);
        G.Write("+");
        G.EndLink();
        G.EndBold();
        G.EndFont();
        G.Write("     ");

        //
        // Display text with </BIG> search terms </BIG>
        //
        G.BeginLink("extract-" + info.iNum + "-" + tx.FileOffset + "-" + tx.BufferSize + "-" + tx.StringOffset + "-" + tx.StringLength, LinkType.Extract);
        //
        // NEW COLOR SCHEME - mechanism to show percentage
        //
        G.BeginSmall();
        // The extract link above serializes file number, file offset, buffer size, string offset
        // and length in the order insert_extract_alt parses them.
        if (tx.StringLength == 0) {
          G.BeginEm();
          G.Write(" no extract available ");
          G.EndEm();
        }
        else if (bBeginningOfFile && bEndOfFile) {
          G.BeginEm();
          G.Write(" entire file ");
          G.EndEm();
        }
        else if (bEndOfFile) {
          G.BeginEm();
          G.Write(" end of file ");
          G.EndEm();
        }
        else if (bBeginningOfFile) {
          G.BeginEm();
          G.Write(" beginning of file ");
          G.EndEm();
        }
        else {
          // Percentage of the file lying before the first shown character, using the same "near"
          // rule below 1%.
          long percentage = ((100 * (offset + tx.StringOffset)) / infoEfs.Length);
          G.BeginEm();
          if (percentage == 0) {
            G.Write(" near");
          }
          else {
            G.Write(" " + percentage + "% from");
          }
          G.Write(" beginning of file ");
          G.EndEm();
        }
        if (!bBeginningOfFile) {
          G.BeginBold();
          G.Write(" ~ ");
          G.EndBold();
        }

        string szPattern = "";
        string szSeparator = "";
        // Here the terms are bounded by \b, so only the term itself is bolded; an empty term list
        // gives empty matches that leave the text unchanged.
        foreach (String s_Word in lsHilite) {
          szPattern = szPattern + szSeparator + "\\b" + Regex.Replace(Regex.Escape(s_Word), " ", " +") + "\\b";
          szSeparator = "|";
        }

        int iStart = 0;
        foreach (Match mm in Regex.Matches(tx.Text, szPattern, RegexOptions.IgnoreCase)) {
          G.Write(tx.Text.Substring(iStart, mm.Index - iStart));
          iStart = mm.Index;
          G.BeginBold();
          G.Write(tx.Text.Substring(iStart, mm.Length));
          G.EndBold();
          iStart += mm.Length;
        }
        G.Write(tx.Text.Substring(iStart, (tx.Text.Length - iStart)));
        if (!bEndOfFile) {
          G.BeginBold();
          G.Write(" ~");
          G.EndBold();
        }

        G.EndLink();
        G.Linebreak();
        return;
      }
      else {

        // Explains why no extract exists: indexing gave up, indexing is still pending, or the file
        // is indexed but missing from the store.
        G.BeginSmall();
        G.BeginEm();
        if (info.Abandoned) {
          G.Write("This file could not be indexed. Its content cannot be searched or displayed.");
        }
        else if (!info.bIndexed) {
          G.Write("This file is waiting to be indexed.  Its content cannot be searched or displayed at this time.");
        }
        else {
          G.Write("This file is no longer in the list of searchable folders.  The indexer will remove this entry.");
        }
        G.EndEm();
        G.EndSmall();
        G.Linebreak();
      }
    }

    /// <summary>
    /// Wraps the matched text in a bold tag, in the shape of a MatchEvaluator for Regex.Replace.
    /// </summary>
    private string hilite_match(Match m) {
      return "<b>" + m.ToString() + "</b>";
    }

    /// <summary>
    /// Inclusive range of calendar dates, first to last.
    /// </summary>
    struct dateRange {
      public DateTime t1;
      public DateTime t2;
    }

    /// <summary>
    /// Turns a lowercase date phrase into an inclusive range and writes the range, or an error with
    /// examples, to the page. Weeks run Sunday to Saturday, since DayOfWeek counts Sunday as 0: on
    /// a Wednesday, "this week" runs from three days back to three days ahead. Months run from the
    /// first to the last day. Explicit dates go through DateTime.Parse and so follow the current
    /// culture.
    /// </summary>
    private dateRange get_date_range(string spec, out bool bError) {
      dateRange dr;

      DateTime dtToday = DateTime.Now;
      dtToday = dtToday.Date;

      string SpecArg;
      int SpecInt;
      bError = false;
      // The reversed initial values form an empty range, and that range is what returns when
      // bError is set.
      dr.t1 = DateTime.MaxValue;
      dr.t2 = DateTime.MinValue;

      try {

        if (spec == "today") {
          dr.t1 = dtToday;
          dr.t2 = dtToday;
        }

        else if (spec == "yesterday") {
          dr.t1 = dtToday.AddDays(-1);
          dr.t2 = dr.t1;
        }

        else if (Regex.IsMatch(spec, "^[0-9]+ +days? +ago$")) {
          SpecArg = Regex.Replace(spec, " .*", "");
          SpecInt = Convert.ToInt32(SpecArg);
          dr.t1 = dtToday.AddDays(-SpecInt);
          dr.t2 = dr.t1;
        }

        else if (Regex.IsMatch(spec, "^last +[0-9]+ +days?$")) {
          SpecArg = Regex.Replace(spec, "^last +", "");
          SpecArg = Regex.Replace(SpecArg, " .*", "");
          SpecInt = Convert.ToInt32(SpecArg);
          dr.t1 = dtToday.AddDays(-SpecInt);
          dr.t2 = dtToday;
        }

        else if (Regex.IsMatch(spec, "^this +weeks?$")) {
          dr.t1 = dtToday.AddDays(-(int)dtToday.DayOfWeek);
          dr.t2 = dtToday.AddDays(6 - (int)dtToday.DayOfWeek);
        }

        else if (Regex.IsMatch(spec, "last +weeks?$")) {
          // This pattern lacks a leading anchor, so any phrase ending in "last week" matches; so
          // does the "last months" case below.
          dr.t1 = dtToday.AddDays(-((int)dtToday.DayOfWeek+7));
          dr.t2 = dtToday.AddDays(6 - (int)dtToday.DayOfWeek - 7);
        }

        else if (Regex.IsMatch(spec, "^[0-9]+ +weeks? +ago$")) {
          SpecArg = Regex.Replace(spec, " .*", "");
          SpecInt = Convert.ToInt32(SpecArg);
          dr.t1 = dtToday.AddDays(-(int)dtToday.DayOfWeek-(7*SpecInt));
          dr.t2 = dtToday.AddDays(6 - (int)dtToday.DayOfWeek - (7*SpecInt));
        }

        else if (Regex.IsMatch(spec, "^last +[0-9]+ +weeks?$")) {
          SpecArg = Regex.Replace(spec, "^last +", "");
          SpecArg = Regex.Replace(SpecArg, " .*", "");
          SpecInt = Convert.ToInt32(SpecArg);
          // "last 2 weeks" runs from last week's Sunday through this week's Saturday: the current
          // week counts as one of the N.
          dr.t1 = dtToday.AddDays(-(int)dtToday.DayOfWeek-(7*(SpecInt-1)));
          dr.t2 = dtToday.AddDays(6 - (int)dtToday.DayOfWeek);
        }

        else if (Regex.IsMatch(spec, "^this +months?$")) {
          dr.t1 = dtToday.AddDays(-dtToday.Day+1);
          dr.t2 = dr.t1.AddDays(DateTime.DaysInMonth(dr.t1.Year, dr.t1.Month)-1);
        }

        else if (Regex.IsMatch(spec, "last +months?$")) {
          dr.t1 = dtToday.AddDays(-dtToday.Day+1).AddMonths(-1);
          dr.t2 = dr.t1.AddDays(DateTime.DaysInMonth(dr.t1.Year, dr.t1.Month)-1);
        }

        else if (Regex.IsMatch(spec, "^[0-9]+ +months? +ago$")) {
          SpecArg = Regex.Replace(spec, " .*", "");
          SpecInt = Convert.ToInt32(SpecArg);
          dr.t1 = dtToday.AddDays(-dtToday.Day+1).AddMonths(-SpecInt);
          dr.t2 = dr.t1.AddDays(DateTime.DaysInMonth(dr.t1.Year, dr.t1.Month)-1);
        }

        else if (Regex.IsMatch(spec, "^last +[0-9]+ +months?$")) {
          SpecArg = Regex.Replace(spec, "^last +", "");
          SpecArg = Regex.Replace(SpecArg, " .*", "");
          SpecInt = Convert.ToInt32(SpecArg);
          // "last 3 months" starts on the first day two months back and ends on the last day of
          // the current month.
          dr.t1 = dtToday.AddDays(-dtToday.Day+1).AddMonths(-SpecInt+1);
          dr.t2 = dtToday.AddDays(-dtToday.Day+1);
          dr.t2 = dr.t2.AddDays(DateTime.DaysInMonth(dr.t2.Year, dr.t2.Month)-1);
        }

        else if (Regex.IsMatch(spec, "^before +[0-9]+/[0-9]+(/[0-9]+)?$")) {
          // "before" excludes the given day, so the range ends the day before it; "after" likewise
          // starts the day after and runs to today.
          spec = Regex.Replace(spec, "^before +", "");
          dr.t1 = DateTime.MinValue;
          dr.t2 = DateTime.Parse(spec);
          dr.t2 = dr.t2.AddDays(-1);
        }

        else if (Regex.IsMatch(spec, "^after +[0-9]+/[0-9]+(/[0-9]+)?$")) {
          spec = Regex.Replace(spec, "^after +", "");
          dr.t1 = DateTime.Parse(spec);
          dr.t1 = dr.t1.AddDays(1);
          dr.t2 = DateTime.Today;
        }

        else if (Regex.IsMatch(spec, "^[0-9]+/[0-9]+(/[0-9]+)?$")) {
          dr.t1 = DateTime.Parse(spec);
          dr.t2 = dr.t1;
        }

        else if (Regex.IsMatch(spec, "^[0-9]+/[0-9]+(/[0-9]+)? *(-|to) *[0-9]+/[0-9]+(/[0-9]+)?$",
                               RegexOptions.IgnoreCase)) {
          string[] tokens = new string[2];
          // Both "to" and "-" separate the two dates; after splitting on '-', the spaces are
          // removed from each side before parsing.
          spec = Regex.Replace(spec, " to ", " - ");
          tokens = Regex.Split(spec, "-");
          tokens[0] = tokens[0].Replace(" ", "");
          tokens[1] = tokens[1].Replace(" ", "");
          dr.t1 = DateTime.Parse(tokens[0]);
          dr.t2 = DateTime.Parse(tokens[1]);
        }

        else {
          bError = true;
        }
      }catch {
        // A parse or number conversion failure anywhere above counts as a bad format.
        bError = true;
      }
      if (bError) {
        // "help" gets the examples without the error line. bError stays set, so perform_search
        // still ends the response.
        if (!Regex.IsMatch(spec, "^\\s*help\\s*$", RegexOptions.IgnoreCase)) {
          G.BeginEm();
          G.Write("Bad date format.");
          G.EndEm();
          G.Linebreak(2);
        }

        G.Write(
          "Here are some example date formats.  You can specify exact dates or use descriptive words."
        );
        G.Linebreak(2);
        G.Write("     10/23/03");
        G.Linebreak();
        G.Write("     10/23");
        G.Linebreak();
        G.Write("     10/1/03 - 10/23/03");
        G.Linebreak();
        G.Write("     10/1 - 10/23");
        G.Linebreak();
        G.Write("     before 10/1");
        G.Linebreak();
        G.Write("     after 10/1");
        G.Linebreak();
        G.Write("     today");
        G.Linebreak();
        G.Write("     yesterday");
        G.Linebreak();
        G.Write("     this week");
        G.Linebreak();
        G.Write("     last week");
        G.Linebreak();
        G.Write("     2 weeks ago");
        G.Linebreak();
        G.Write("     last 2 months");
        G.Linebreak();
        G.Linebreak();
        return dr;
      }

      // The resolved range is echoed on the page, as a single date when both ends are equal.
      if (dr.t1 == dr.t2) {
        G.BeginEm();
        G.Write("Date: " + dr.t1.ToShortDateString());
        G.EndEm();
        G.Linebreak(2);
      }
      else {
        G.BeginEm();
        G.Write("Date range: " + dr.t1.ToShortDateString() + " to " + dr.t2.ToShortDateString());
        G.EndEm();
        G.Linebreak(2);
      }
      return dr;
    }

    /// <summary>
    /// Splits a field into words and quoted phrases: 'red "big car" blue' gives red, "big car" and
    /// blue. Phrases keep their quotes, which perform_search uses to choose exact lookup. Each
    /// phrase's word count may raise LargestPhrase.
    /// </summary>
    private ArrayList get_terms(string s) {

      ArrayList als = new ArrayList();
      string sSpaced = "";

      //	Replace hyphens and the spaces around them with a single space
      sSpaced = Regex.Replace(s, " *- *", " ");

      //	turn crlf and whitespace to spaces
      sSpaced = Regex.Replace(sSpaced, "[\\t\\n\\r ]+", " ");

      //	split the line into tokens
      string[] tokens = regWordPhraseSplitter.Split(Regex.Replace(sSpaced, "-", " - "));

      int iPhraseLength;
      foreach (string szWord in tokens) {
        // Split also yields the text between matches, such as the last word that has no whitespace
        // after it; each piece is trimmed and collapsed, and empty ones are skipped.
        string lower = (Regex.Replace(szWord, "[ \\t\\f\\r\\n]+", " "));
        lower = (Regex.Replace(lower, "^ ", ""));
        lower = (Regex.Replace(lower, " $", ""));
        lower = (Regex.Replace(lower, "  +", " "));
        lower = (Regex.Replace(lower, "\" +", "\""));
        lower = (Regex.Replace(lower, " +\"", "\""));
        if (lower.Length == 0)
          continue;
        // '"big car"' has one space, so its length is 2 words.
        if (lower[0] == '"') {	// phrase?
          iPhraseLength = CountChars(lower, ' ') + 1;
          if (iPhraseLength > LargestPhrase)
            LargestPhrase = iPhraseLength;
        }
        if (lower == "") continue;
        als.Add(lower);
      }

      return als;
    }

    private int CountChars(string s, char c) {
      int j;
      int iCount = 0;
      for (j = 0; j < s.Length; ++j) {
        if (s[j] == c)
          ++iCount;
      }
      return iCount;
    }

    void show_searched_count(bool content_searched) {
    }

    /// <summary>
    /// Writes page links in groups of ten pages of ten results. For iLo 31 and iMax 257, pages 1 to
    /// 10 are shown with 4 current, "prev" goes to 21-30 and "next" to 41-50. For iLo 131, pages 11
    /// to 20 are shown. With iMax 45 the group ends at page 5.
    /// </summary>
    void show_result_links(int iLo, int iHi, int iMax) {
      int i;
      // Integer division places result 131 in page 14, whose group starts at page 11.
      int iFirstDecade = (((iLo-1) / 100) * 10) + 1;
      int iCurrentDecade = ((iLo-1) / 10) + 1;
      int iFinalDecade = iFirstDecade + 10 - 1;
      if ((iFinalDecade * 10) > iMax)
        iFinalDecade = ((iMax-1) / 10) + 1;

      // On the first page "prev" is plain text; every other page gets a link to the page before.
      if (iCurrentDecade == 1) {
        G.Write("prev <<");
      }
      else {
        int iLinkPrevLo = ((iCurrentDecade - 2) * 10) + 1;
        int iLinkPrevHi = (iCurrentDecade - 1) * 10;
        G.BeginLink("search-" + iLinkPrevLo + "-" + iLinkPrevHi + "?" + SEARCH, LinkType.Cmd);
        G.Write("prev <<");
        G.EndLink();
      }
      G.Write("   ");
      for (i = iFirstDecade; i <= iFinalDecade; ++i) {
        if (i == iCurrentDecade) {
          G.BeginBold();
          G.Write("" + i);
          G.EndBold();
        }
        else {
          int iLinkLo = ((i - 1) * 10) + 1;
          int iLinkHi = i * 10;
          if (iLinkHi > iMax) iLinkHi = iMax;
          // Page and next links are emitted only when DEFAULT_DEPTH is above 11; otherwise the
          // numbers are plain text.
          if (Evbedex.Constants.DEFAULT_DEPTH > 11) {
            G.BeginLink("search-" + iLinkLo + "-" + iLinkHi + "?" + SEARCH, LinkType.Cmd);
          }
          G.Write("" + i);
          if (Evbedex.Constants.DEFAULT_DEPTH > 11) {
            G.EndLink();
          }
        }
        G.Write("  ");
      }
      G.Write(" ");
      // When this page reaches the last result, "next" is plain text; the next link's upper end is
      // clipped to iMax.
      if ((iCurrentDecade * 10) >= iMax) {
        G.Write(">> next");
      }
      else {
        int iLinkNextLo = (iCurrentDecade * 10) + 1;
        int iLinkNextHi = (iCurrentDecade + 1) * 10;
        if (iLinkNextHi > iMax) iLinkNextHi = iMax;
        if (Evbedex.Constants.DEFAULT_DEPTH > 11) {
          G.BeginLink("search-" + iLinkNextLo + "-" + iLinkNextHi + "?" + SEARCH, LinkType.Cmd);
        }
        G.Write(">> next");
        if (Evbedex.Constants.DEFAULT_DEPTH > 11) {
          G.EndLink();
        }
      }
      G.Linebreak();
    }

    /// <summary>
    /// On a first page (iLo at most 1) it runs each criterion, intersects the results into hFiles,
    /// drops invalid files and sorts by score; later pages reuse iFoundCount, aiFileNums and
    /// aiFileScores from that run. It then writes the page header, links and one table row group
    /// per result. Every path ends with WriteResponseTrailer.
    /// </summary>
    private void perform_search(int iLo, int iHi, string Search, string Message, int Adjust, int ExtractSize, bool ClearExtracts) {

      Evbedex.Notes.QuickerCheck();

      // Clearing the recorded windows makes each result show a fresh extract around its first hit
      // instead of the window last navigated to.
      if (ClearExtracts) {
        hLastExtractOffsets.Clear();
        hLastExtractLengths.Clear();
      }

      // Lowercasing first makes every lookup and match below case-insensitive, and lets the
      // lowercase codes in convert_encoded_chars match.
      Search = Search.ToLower();
      sLastQuery = Search;

      parse_search_args(Search);

      // Write the response header and search form
      G.WriteResponseHeader("text/html; charset=ISO-8859-1");
      G.BeginFont(FontFamily.Swiss);
      G.ShowSearchDialog("Search Results", "search again", this.hsSearchTerms);

      // A query with only empty fields stops after the form is written.
      if (SearchTermCount == 0) {
        G.BeginEm();
        G.Write("Please enter some search terms.");
        G.EndEm();
        G.Linebreak();
        G.WriteResponseTrailer();
        return;
      }

      if (iLo <= 1) {
        lsDateFilenums = new ArrayList();
        bContentSearched = false;
        bFilenameSearched = false;
        // False until a criterion has produced a set. The first one to run becomes hFiles, and
        // each later one removes the files it lacks.
        bool b_FirstSort = false;

        // Fresh tables for this search; scores and offsets from earlier searches do not carry
        // over.
        hOffsets = new Hashtable();
        hScores = new Hashtable();
        Hashtable hsFilesSearchTerm = new Hashtable();
        hFiles = new Hashtable();

        lsHilite = new ArrayList();

        ArrayList alsWords = new ArrayList();
        LargestPhrase = 0;
        ICollection c;

        //	(1) keyword - exact phrase
        string tt;
        ArrayList alPhrase = new ArrayList();  // Needed to maintain Words kosher

        // The phrase field becomes the first entries of alPhrase; they are later added to the
        // "all" words so that every phrase must match.
        if (!hsSearchTerms["phrase"].Equals("")) {
          bContentSearched = true;
          tt = hsSearchTerms["phrase"].ToString().Trim();
          // Two or more quoted phrases are each taken with their quotes.
          if (Regex.IsMatch(tt, "\" +\"")) {
            foreach (Match mm in Regex.Matches(tt, "\"[^\"]*\"")) {
              tt = mm.ToString();
              tt = Regex.Replace(tt, " *- *", " ");
              tt = Regex.Replace(tt, "[\\t\\n\\r ]+", " ");
              int iPhraseLength = CountChars(tt, ' ') + 1;
              if (iPhraseLength > LargestPhrase) LargestPhrase = iPhraseLength;
              alPhrase.Add(tt);
            }
          }
          else {
            // A single phrase is added without quotes, so step (2) sends it through the stemming
            // branch rather than the quoted lookup.
            tt = Regex.Replace(tt, " *- *", " ");
            tt = Regex.Replace(tt, "[\\t\\n\\r ]+", " ");
            int iPhraseLength = CountChars(tt, ' ') + 1;
            if (iPhraseLength > LargestPhrase) LargestPhrase = iPhraseLength;
            alPhrase.Add(tt);
          }
        }

        //	(2) keyword +terms -terms
        if (!hsSearchTerms["all"].Equals("") || alPhrase.Count > 0) {
          // Every word and phrase must hit a file. hsFilesSearchTerm counts how many distinct
          // words hit each file, and only files whose count equals iWordCount are kept.
          bContentSearched = true;
          int iWordCount = 0;

          if (!hsSearchTerms["all"].Equals("")) {
            tt = hsSearchTerms["all"].ToString();
            alsWords = get_terms(tt);
            iWordCount += alsWords.Count;
          }

          foreach (string s_Phrase in alPhrase) {
            alsWords.Add(s_Phrase);
            iWordCount += 1;
          }

          foreach (string s_Word in alsWords) {
            Hashtable hsFilesTerm = new Hashtable();
            // Quoted phrases are looked up once, without quotes and without stemming, and the
            // unquoted text becomes a highlight term.
            if (s_Word.IndexOf('"') >= 0) {
              string s_NonQuoted = Regex.Replace(s_Word, "\"", "");
              lsHilite.Add(s_NonQuoted);
              if (((hsFilesTerm = DBW.Lookup(s_NonQuoted, G)) != null)
                  ) {
                c = hsFilesTerm.Keys;
                foreach (string s_iKey in c) {
                  IndexRecord ir = (IndexRecord)hsFilesTerm[s_iKey];
                  if (hsFilesSearchTerm.ContainsKey(s_iKey))
                    hsFilesSearchTerm[s_iKey] = ((int)hsFilesSearchTerm[s_iKey]) + 1;
                  else
                    hsFilesSearchTerm[s_iKey] = 1;

                  // Scores add up over every hit; the smallest offset is kept so the extract
                  // starts at the earliest known hit.
                  if (hScores.ContainsKey(s_iKey))
                    hScores[s_iKey] = ((int)hScores[s_iKey]) + ir.score;
                  else
                    hScores[s_iKey] = ir.score;

                  if (hOffsets.ContainsKey(s_iKey)) {
                    if (((int)hOffsets[s_iKey]) > ir.offset)
                      hOffsets[s_iKey] = ir.offset;
                  }
                  else
                    hOffsets[s_iKey] = ir.offset;
                }
              }
            }

            else {
              // Plain words expand into stem forms. Each form is looked up and highlighted, but a
              // file counts once per word however many forms hit it.
              ArrayList als = m_Stemmer.Expand(s_Word);

              for (int j = 0; j < als.Count; ++j) lsHilite.Add(als[j]);

              // Collects the files that any form of this word hit, so the count below rises by one
              // per word, not per form.
              Hashtable hs = new Hashtable();

              foreach (string s_p in als) {

                if (((hsFilesTerm = DBW.Lookup(s_p, G)) != null)
                   ) {
                  c = hsFilesTerm.Keys;
                  foreach (string s_iKey in c) {
                    IndexRecord ir = (IndexRecord)hsFilesTerm[s_iKey];

                    if (!hs.ContainsKey(s_iKey))
                      hs.Add(s_iKey, 1);

                    if (hScores.ContainsKey(s_iKey))
                      hScores[s_iKey] = ((int)(hScores[s_iKey])) + ir.score;
                    else
                      hScores[s_iKey] = ir.score;

                    if (hOffsets.ContainsKey(s_iKey)) {
                      if (((int)(hOffsets[s_iKey])) > ir.offset)
                        hOffsets[s_iKey] = ir.offset;
                    }
                    else
                      hOffsets[s_iKey] = ir.offset;
                  }
                }
              }

              c = hs.Keys;
              foreach (string s_iKey in c) {
                if (hsFilesSearchTerm.ContainsKey(s_iKey))
                  hsFilesSearchTerm[s_iKey] = ((int)hsFilesSearchTerm[s_iKey]) + 1;
                else
                  hsFilesSearchTerm[s_iKey] = 1;
              }
            }
          }
          // Keys are copied first because a Hashtable cannot be changed while its keys are
          // enumerated. With words red and car, a file hit by both has count 2 and stays, while a
          // file hit only by red is removed.
          c = hsFilesSearchTerm.Keys;
          ArrayList IndicesToRemove = new ArrayList();
          foreach (string s_iKey in c) IndicesToRemove.Add(s_iKey);
          foreach (string s_iKey in IndicesToRemove) {
            if ((int)hsFilesSearchTerm[s_iKey] != iWordCount)
              hsFilesSearchTerm.Remove(s_iKey);
          }

          // This is the first criterion, so b_FirstSort is still false here and hFiles becomes the
          // set built above.
          if (b_FirstSort) {
            c = hFiles.Keys;
            IndicesToRemove = new ArrayList();
            foreach (string s_iKey in c) IndicesToRemove.Add(s_iKey);
            foreach (string s_iKey in IndicesToRemove) {
              if (!hsFilesSearchTerm.Contains(s_iKey))
                hFiles.Remove(s_iKey);
            }
          }
          else hFiles = hsFilesSearchTerm;
          b_FirstSort = true;
        }

        //	(3) keyword words or words words + new terms + new words
        hsFilesSearchTerm = new Hashtable();
        // The "any" field is an OR: a file hit by any expanded word joins the set, and scores and
        // offsets add up as in step (2).
        if (!hsSearchTerms["any"].Equals("")) {
          bContentSearched = true;
          tt = hsSearchTerms["any"].ToString();
          alsWords = get_terms(tt);
          // Expansion is applied to the whole list, so every stem form becomes both a lookup and a
          // highlight term.
          alsWords = m_Stemmer.Expand(alsWords);

          for (int j = 0; j < alsWords.Count; ++j) lsHilite.Add(alsWords[j]);

          foreach (string s_Word in alsWords) {
            Hashtable hsFilesTerm = new Hashtable();

            if ((hsFilesTerm = DBW.Lookup(s_Word, G)) != null) {
              c = hsFilesTerm.Keys;
              foreach (string s_iKey in c) {
                IndexRecord ir = (IndexRecord)hsFilesTerm[s_iKey];
                if (hsFilesSearchTerm.ContainsKey(s_iKey))
                  hsFilesSearchTerm[s_iKey] = ((int)hsFilesSearchTerm[s_iKey]) + 1;
                else
                  hsFilesSearchTerm[s_iKey] = 1;

                if (hScores.ContainsKey(s_iKey))
                  hScores[s_iKey] = ((int)hScores[s_iKey]) + ir.score;
                else
                  hScores[s_iKey] = ir.score;

                if (hOffsets.ContainsKey(s_iKey)) {
                  if (((int)hOffsets[s_iKey]) > ir.offset)
                    hOffsets[s_iKey] = ir.offset;
                }
                else
                  hOffsets[s_iKey] = ir.offset;
              }
            }
          }
          // When "all" or a phrase was also given, only files found by both survive.
          if (b_FirstSort) {
            c = hFiles.Keys;
            ArrayList indicesToRemove = new ArrayList();
            foreach (string s_iKey in c) indicesToRemove.Add(s_iKey);
            foreach (string s_iKey in indicesToRemove) {
              if (!hsFilesSearchTerm.Contains(s_iKey))
                hFiles.Remove(s_iKey);
            }
          }
          else
            hFiles = hsFilesSearchTerm;
          b_FirstSort = true;
        }

        //	(4) date:
        {
          bool bError = false;
          // Collects every file whose date falls in the range. The list also keeps DBW's order for
          // a date-only search, which has no scores to sort by.
          if (!hsSearchTerms["date"].Equals("")) {
            hsFilesSearchTerm = new Hashtable();
            string s = hsSearchTerms["date"].ToString();
            s = Regex.Replace(s, "[\\t\\n\\r ]+", " ");
            // A bad or "help" date spec has already written its text, so the response is closed
            // and the search stops.
            dateRange dr = get_date_range(s, out bError);
            if (bError) {
              G.WriteResponseTrailer();
              return;
            }

            InfoEntry ie;
            lsDateFilenums = new ArrayList();
            // GetInfoNext takes the range end to know when to stop; a null entry ends the loop.
            for (ie = DBW.GetInfoFirst(dr.t1, dr.t2); ie != null; ie = DBW.GetInfoNext(dr.t2)) {
              lsDateFilenums.Add(ie.iNum);
              if (hsFilesSearchTerm.ContainsKey(ie.iNum.ToString()))
                hsFilesSearchTerm[ie.iNum.ToString()] = 
                  ((int)hsFilesSearchTerm[ie.iNum.ToString()]) + 1;
              else
                hsFilesSearchTerm[ie.iNum.ToString()] = 1;
            }

            // Intersects the date set with whatever earlier criteria produced.
            if (b_FirstSort) {
              c = hFiles.Keys;
              ArrayList indicesToRemove = new ArrayList();
              foreach (string s_iKey in c) indicesToRemove.Add(s_iKey);
              foreach (string s_iKey in indicesToRemove) {
                if (!hsFilesSearchTerm.Contains(s_iKey))
                  hFiles.Remove(s_iKey);
              }
            }
            else
              hFiles = hsFilesSearchTerm;
            b_FirstSort = true;
          }
          {
            //	(5) name:
            if (!hsSearchTerms["name"].Equals("")) {
              // Marks a filename search so that results are ranked by score even when no content
              // term was given.
              bool bRegexError = false;
              bFilenameSearched = true;
              hsFilesSearchTerm = new Hashtable();
              string file_name_terms;
              string s = hsSearchTerms["name"].ToString();
              s = s.ToLower();
              string file_name_regex;
              bool bCaseInsensitive = true;
              // makeRegex turns the name spec into a pattern; a spec it rejects is reported in red
              // and the name criterion is skipped, not failed.
              if (!Evbedex.FileSel.makeRegex(s, out file_name_regex, out file_name_terms, out s, false)) {
                G.BeginFont(Color.Red);
                G.BeginEm();
                G.Write("Bad filename specification: " + s);
                G.EndEm();
                G.EndFont();
                G.Linebreak();
                bRegexError = true;
              }

              if (!bRegexError) {
                for (InfoEntry InE = DBW.GetInfoFirst(file_name_regex, bCaseInsensitive);
                     InE != null;
                     InE = DBW.GetInfoNext(file_name_regex, bCaseInsensitive)
                ) {

                  // Entries whose source file no longer exists are left out of the name matches.
                  if (InE.bSrcExists == false) continue;

                  string sKey = InE.iNum.ToString();

                  if (hsFilesSearchTerm.ContainsKey(sKey))
                    hsFilesSearchTerm[sKey] = ((int)hsFilesSearchTerm[sKey]) + 1;
                  else
                    hsFilesSearchTerm[sKey] = 1;
                }

                if (b_FirstSort) {
                  c = hFiles.Keys;
                  ArrayList indicesToRemove = new ArrayList();
                  foreach (string s_iKey in c) indicesToRemove.Add(s_iKey);
                  foreach (string s_iKey in indicesToRemove) {
                    if (!hsFilesSearchTerm.Contains(s_iKey))
                      hFiles.Remove(s_iKey);
                  }
                }
                else
                  hFiles = hsFilesSearchTerm;
                b_FirstSort = true;
              }
            }
          }
        }

        //	(6) exclude: -term -term
        if (!hsSearchTerms["none"].Equals("")) {
          // The exclusion removes, from the current set, every file hit by any excluded word;
          // excluded words are not stem-expanded.
          bContentSearched = true;
          // With no other criterion, the set starts as every indexed file from 1 to InfoCount, so
          // "none" alone returns everything without those words.
          if (!b_FirstSort) {
            for (int i = 1; i <= DBW.InfoCount; ++i) {
              InfoEntry info = DBW.GetInfo(i);
              if ((info != null) && info.bIndexed) {
                hFiles[i.ToString()] = 1;
              }
            }
          }
          tt = hsSearchTerms["none"].ToString();
          alsWords = get_terms(tt);
          foreach (string s_Word in alsWords) {
            Hashtable hsFilesTerm = new Hashtable();
            if ((hsFilesTerm = DBW.Lookup(s_Word, G)) != null) {
              c = hsFilesTerm.Keys;
              foreach (string s_iKey in c) {
                if (hFiles.ContainsKey(s_iKey))
                  hFiles.Remove(s_iKey);
              }
            }
          }
        }

        // Saves the highlight terms for insert_extract_alt, which has no query of its own.
        this.lsLastHilite = this.lsHilite;

        // Files that DBW marks invalid are collected first and removed afterwards, since the table
        // cannot be changed while it is enumerated.
        ICollection cx = hFiles.Keys;
        ArrayList alFilesToRemove = new ArrayList();
        foreach (string s_FileNum in cx) {
          int iFileNum = Convert.ToInt32(s_FileNum);
          if (DBW.GetFileValidFlag(iFileNum) == false) {
            alFilesToRemove.Add(s_FileNum);
          }
        }
        foreach (string s_FileNum in alFilesToRemove) {
          hFiles.Remove(s_FileNum);
        }

        iFoundCount = hFiles.Count;
        if (Message != "") {
          G.Write(Message, true, Adjust);
          G.Linebreak();
        }

        // The phrase length is checked only after all lookups; an overlong phrase gets its own
        // message, even when there are matches.
        if (iFoundCount <= 0 || LargestPhrase > Evbedex.Constants.MAX_PHRASE) {
          G.BeginEm();
          if (LargestPhrase > Evbedex.Constants.MAX_PHRASE) {
            G.Write(
              "Phrases may not contain more than " + Evbedex.Constants.MAX_PHRASE + " words.");
          }
          else {
            show_searched_count(bContentSearched);
            G.Write("  There are no files that match the search terms.");
          }
          G.EndEm();
          G.Linebreak(2);
          G.EndFont();
          G.WriteResponseTrailer();
          System.GC.Collect();
          return;
        }

        // Array.Sort orders the scores ascending and moves the file numbers in step; reversing
        // both gives best first. The order of equal scores is not defined.
        if (bContentSearched || bFilenameSearched) {
          c = hFiles.Keys;
          aiFileNums = new int[c.Count];
          aiFileScores = new int[c.Count];

          int i = 0;
          foreach (string s_iKey in c) {
            aiFileNums[i] = Convert.ToInt32(s_iKey);
            if (hScores.Contains(s_iKey))
              aiFileScores[i] = (int)hScores[s_iKey];
            else
              aiFileScores[i] = 0;
            ++i;
          }
          Array.Sort(aiFileScores, aiFileNums);
          Array.Reverse(aiFileScores);
          Array.Reverse(aiFileNums);
        }
        else {
          // A date-only search keeps DBW's order, and zero scores make the relevance column show
          // "NA".
          aiFileNums = new int[lsDateFilenums.Count];
          aiFileScores = new int[lsDateFilenums.Count];
          for (int i = 0; i < lsDateFilenums.Count; ++i) {
            aiFileNums[i] = (int)lsDateFilenums[i];
            aiFileScores[i] = 0;
          }
        }
      }
      // A request past the last result is cut to the found count, so "search-1-10" with 4 matches
      // shows results 1 through 4.
      if (iHi > iFoundCount) iHi = iFoundCount;

      G.BeginTrim();
      G.Linebreak();
      G.EndTrim();
      // Page links above the results repeat below them after the table.
      this.show_result_links(iLo, iHi, iFoundCount);
      G.BeginSmall();
      G.Linebreak();
      G.EndSmall();
      G.BeginEm();
      if (iLo == iHi) {
        G.Write(String.Format("Result {0} of {1}  ", iLo, iFoundCount));
      }
      else {
        G.Write(String.Format("Results {0} through {1} of {2}  ", iLo, iHi, iFoundCount));
      }
      G.EndEm();

      // When DEFAULT_DEPTH is 11 or less, the page says that the rest of the results cannot be
      // shown.
      if (Evbedex.Constants.DEFAULT_DEPTH <= 11) {
        G.BeginEm();
        G.Linebreak();
        int iRemaining = iFoundCount - iHi;
        G.Write("The remaining " + iRemaining + " results cannot be shown because your evaluation period has expired.");
        G.EndEm();
      }

      show_searched_count(bContentSearched);
      G.Linebreak();
      G.BeginSmall();
      G.Linebreak();
      G.EndSmall();

      G.BeginTable();
      // Relevance is a percentage of the best score: 20 against a top score of 80 shows "25%".
      int iScoreLast = aiFileScores[0];
      int iNotDisplayed = 0;
      for (int i = iLo; i <= iHi; ++i) {
        int j = i - 1;
        int iScore = aiFileScores[j];
        string s_ForDisplay;
        int iFileNum = aiFileNums[j];
        if (iScoreLast > 0) {
          s_ForDisplay = "" + ((100 * iScore) / (iScoreLast)) + "%";
        }
        else s_ForDisplay = "NA";
        // Files with no info entry or a missing source are skipped and counted; their result
        // number is used up, so the numbering can have gaps.
        InfoEntry info = DBW.GetInfo(iFileNum);
        if (info == null) {
          ++iNotDisplayed;
          continue;
        }
        if (info.bSrcExists == false) {
          ++iNotDisplayed;
          continue;
        }

        G.BeginTableRow();
        G.BeginTableCell();
        G.BeginBold();
        G.BeginFont(Evbedex.GUI.Color.Blue);
        G.Write(i.ToString());
        G.EndFont();
        G.EndBold();
        G.EndTableCell();
        Evbedex.Builder.FixTitle(info);
        G.BeginTableCell();
        G.Write(" ");
        G.BeginFont(Evbedex.GUI.Color.Blue);
        G.BeginLink(info.sPath, LinkType.Open);
        if (info.sTitle.Equals("(no description available)")) {
          G.Write("Untitled");
        }
        else {
          G.Write(info.sTitle);
        }
        G.EndLink();
        G.EndFont();
        G.Write(" ");
        G.Linebreak();
        G.EndTableRow();
        G.BeginTableRow();
        G.BeginTableCell();
        G.Write(s_ForDisplay);
        G.EndTableCell();

        // The extract starts at the window recorded for this file, else at the earliest index hit,
        // else at the file start.
        if (ExtractSize > 0) {
          G.BeginTableCell();
          if (info.bSupportedContent) {

            if (hLastExtractOffsets.Contains(info.iNum.ToString())) {
              insert_extract(info, (int)this.hLastExtractOffsets[info.iNum.ToString()], lsHilite, (int)this.hLastExtractLengths[info.iNum.ToString()]);
            }
            else if (this.hOffsets.Contains(info.iNum.ToString())) {
              insert_extract(info, (int)this.hOffsets[info.iNum.ToString()], lsHilite, ExtractSize);
            }
            else {
              insert_extract(info, 0, lsHilite, ExtractSize);
            }
          }
          else {
            G.BeginSmall();
            G.BeginEm();
            G.Write(
              "Searching or displaying the content for this file type is not supported.");
            G.EndEm();
            G.EndSmall();
            G.Linebreak();
          }
          G.EndTableRow();
        }
        if (ExtractSize > 0) {
          G.BeginTableRow();
          G.BeginTableCell();
          G.EndTableCell();
        }

        G.BeginTableCell();
        G.BeginFont(Evbedex.GUI.Color.Green);
        G.BeginSmall();
        // The path links to its folder and is followed by the size and the file date.
        G.BeginLink(info.Directory, LinkType.ShowDir);
        G.Write(info.sPath);
        G.EndLink();
        G.Write(" - " +
          Utilities.GetKMGString(info.lLength).ToLower() + "b - " + info.dtWhen.ToShortDateString());
        G.EndSmall();
        G.Linebreak(2);
        G.EndFont();
        G.EndTableRow();
      }
      G.EndTable();
      // Explains the numbering gaps left by skipped results.
      if (iNotDisplayed > 0) {
        G.BeginEm();
        if (iNotDisplayed == 1)
          G.Write(iNotDisplayed + " result was not displayed because the file was deleted, moved or renamed since it was indexed.");
        else
          G.Write(iNotDisplayed + " results were not displayed because the file was deleted, moved or renamed since it was indexed.");
        G.EndEm();
        G.Linebreak(2);
      }

      this.show_result_links(iLo, iHi, iFoundCount);

      G.EndFont();
      G.WriteResponseTrailer();
      System.GC.Collect();
    }

    /// <summary>
    /// Builds the message shown when no index can be opened. With isBigEndian set and no primary
    /// database, it asks the user to buy a license. Otherwise it explains which settings are
    /// missing, asks the user to start indexing, or reports that indexing is under way.
    /// </summary>
    private string GetReason() {
      string s_Reason;
      if (Evbedex.Notes.isBigEndian && !DBW.PrimaryDbAvailable) {
        s_Reason =
          "You cannot search because there is no index available and your evaluation period has expired.  Please visit www.vendor.example to purchase MidaDor Search.";
      }
      else {
        s_Reason = "There are no files ready for searching.";

        if (sExtensions == "")
          s_Reason += "  You need to select the file types you wish to search.";

        if (sFolders == "")
          s_Reason += "  You need to select the folders you wish to search.";

        // Missing settings are reported first. With both settings present and no build running,
        // the user is told to start indexing; with a build running, the whole text is replaced by
        // the building message.
        if (sExtensions == "" || sFolders == "")
          s_Reason += "  Please make these selections through the Options menu.";

        else if (!bBuildRunning)
          s_Reason += "  Please select Indexing >> Start from the menu.";

        else if (!bBuildRunning && DBW.InfoCount == 0) {
          s_Reason = "MidaDor Search did not find any searchable files in your selected folders.";
        }
        else {
          s_Reason = "MidaDor Search is building the search index.  " +
            "Some entries should be available for searching soon.  "+
            "Please try entering your request again.";
        }
      }
      return s_Reason;
    }

    /// <summary>
    /// Opens a page or file request in the viewer.
    /// </summary>
    private void perform_page(string Page) {
      string Pathname = Page;

      // After this swap, any request containing '/' also contains '\', so it takes the first
      // branch and its display errors are ignored.
      Pathname = Pathname.Replace("/", "\\");

      if (Regex.IsMatch(Pathname, "\\\\")) {

        try {
          G.DisplayFile(Pathname);
        }
        catch {
        }

        return;
      }

      // Only requests with no separator get here; an encoded space is tried as a real space before
      // the file is reported missing.
      if (File.Exists(Pathname) == false) {
        Pathname = Pathname.Replace("%20", " ");
      }

      if (File.Exists(Pathname) == false) {
        new InformationForm("Cannot find file at the specified location (" +
          Pathname + ").  You may have renamed or moved the file since the last "
          + "time the indexer ran.  This entry will be removed from the database "
          + "the next time the indexer runs.",
          "File Not Found");
        return;
      }

      // An existing file is displayed only when its name matches the supported content pattern;
      // otherwise nothing is shown.
      if (Evbedex.Constants.regSupportedContent.IsMatch(Pathname)) {
        G.DisplayFile(Pathname);
        return;
      }
  	}

    /// <summary>
    /// Must be called before the first request. perform_search reads all six search keys with
    /// Equals, and parse_search_args writes only the fields present in a query, so these empty
    /// values are the defaults.
    /// </summary>
    [STAThread]
    public void start_server(TextBox w_tw) {
      tw = null;
      ////////////////////////////////////////////////////////////////////////////
      // Initialize fields that save search terms.
      ////////////////////////////////////////////////////////////////////////////
      hsSearchTerms = new Hashtable();
      hsSearchTerms["all"] = "";
      hsSearchTerms["any"] = "";
      hsSearchTerms["phrase"] = "";
      hsSearchTerms["none"] = "";
      hsSearchTerms["date"] = "";
      hsSearchTerms["name"] = "";
    }

    /// <summary>
    /// Closes the database reader that service_request opens on demand.
    /// </summary>
    public void finish_server() {
      DBW.CloseDatabaseReader();
    }

    /// <summary>
    /// Works out from ARGS[1] which command the request holds, sets the matching fields, then runs
    /// it. Only Search and Page produce output here; Image, Extract, ShowDir and Navigate only set
    /// CMD. CloseRequest runs for every command.
    /// </summary>
    public void service_request(string[] ARGS, string Message, int Adjust, int ExtractSize, bool ClearExtracts) {

      // Identify the inbound command
      if (regSearchCmd.IsMatch(ARGS[1])) {
        // For "search-11-20?all=red&any=", stripping the prefix gives "11-20?all=red&any=". A
        // split into at most three parts gives LO 11 and HI 20, and removing everything up to the
        // '?' leaves the query.
        SEARCH = ARGS[1];
        SEARCH = regSearch.Replace(SEARCH, "");
        ARGS = regDashOrHook.Split(SEARCH, 3);
        LO = Convert.ToInt32(ARGS[0]);
        HI = Convert.ToInt32(ARGS[1]);
        SEARCH = regNotHook.Replace(SEARCH, "");
        CMD = EnumCmd.Search;
      }

      else if (regImageCmd.IsMatch(ARGS[1])) {
        IMAGE = regImageCmd.Replace(ARGS[1], "");
        CMD = EnumCmd.Image;
      }

      else if (regExtractCmd.IsMatch(ARGS[1])) {
        CMD = EnumCmd.Extract;
      }

      else if (regShowDirCmd.IsMatch(ARGS[1])) {
        CMD = EnumCmd.ShowDir;
      }

      else if (regNavigateCmd.IsMatch(ARGS[1])) {
        CMD = EnumCmd.Navigate;
      }

      else {
        PAGE = ARGS[1];
        CMD = EnumCmd.Page;
      }

      // Carry out the requested command
      switch (CMD) {
        case EnumCmd.Search:
          string szCloseResult;
          // Holds the lock on DBW for the whole search, so WriteFileInfoDB cannot swap the index
          // files underneath it.
          lock (DBW) {
            if (DBW.ReaderIsOpen) {
              perform_search(LO, HI, SEARCH, Message, Adjust, ExtractSize, ClearExtracts);
            }
            else if (DBW.PrimaryDbAvailable || DBW.SecondaryDbAvailable) {
              // The reader is opened on first use whenever either database exists; with neither,
              // the user gets GetReason's explanation.
              DBW.OpenDatabaseReader(tw, out szCloseResult);
              perform_search(LO, HI, SEARCH, Message, Adjust, ExtractSize, ClearExtracts);
            }
            else {
              this.show_empty_response(this.GetReason());
            }
          }
          break;
        case EnumCmd.Page:
          perform_page(PAGE);
          break;
        case EnumCmd.Image:
          break;
      }
      G.CloseRequest();
    }

    /// <summary>
    /// Repeats the search form with the last terms and shows one message in place of results.
    /// </summary>
    public void show_empty_response(string s) {
      G.WriteResponseHeader("text/html");
      G.BeginFont(FontFamily.Swiss);
      G.ShowSearchDialog("Search Results", "search again", this.hsSearchTerms);
      G.BeginEm();
      G.Write(s);
      G.EndEm();
      G.Linebreak();
      G.WriteResponseTrailer();
    }

    public void show_message(string s) {
      G.WriteResponseHeader("text/html");
      G.BeginFont(FontFamily.Swiss);
      G.WriteLine(s);
      G.WriteResponseTrailer();
    }

    /// <summary>
    /// Reports per-folder and total counts of selected and indexed files from the last folder scan.
    /// When scan data is missing it asks for a scan and returns; during a scan it asks the user to
    /// try again. Links to the lists of files that could not be indexed and of files still waiting
    /// go through perform_callback.
    /// </summary>
    public void show_indexing_status() {
      bool bInvalidFolderData = true;

      int iOverallSupported = 0;
      int iOverallIndexed = 0;
      int iOverallAbandoned = 0;

      G.WriteResponseHeader("text/html");
      G.BeginFont(FontFamily.Swiss);
		
			// A missing or empty folder list means no scan has finished.
			if (Builder.Folders == null)
				bInvalidFolderData = true;
			else if (Builder.Folders.Count == 0)
				bInvalidFolderData = true;
			else
				bInvalidFolderData = false;

			if (bInvalidFolderData) {
        G.BeginEm();
        G.Write(
          "Indexing status is not available because folder scan has not been performed.  "
        );
        G.Write(
          "A scan has been started to collect status.  Please try again.");
        G.Linebreak();
        G.EndEm();
        G.WriteResponseTrailer();
				// Sets the flag that asks for a folder scan; the page only tells the user to try
				// again.
				Evbedex.Constants.ScanFolders = true;
				return;
			}
			if (Builder.Folders.Scanning) {
        G.BeginEm();
        G.WriteLine("Indexing status is not available because a folder scan is in progress.  Please try again.");
        G.EndEm();
        G.WriteResponseTrailer();
				return;
			}

      G.BeginEm();
      G.WriteLine("Indexing status as of the most recent folder scan.");
      G.EndEm();
      G.Linebreak();


      // The current task appears only when Builder reports a non-empty one.
      if (Builder.CurrentTask != null && Builder.CurrentTask != "") {
        G.BeginBold();
        G.WriteLine("Current indexing task");
        G.EndBold();
        G.WriteLine(Builder.CurrentTask);
        G.Linebreak();
      }

			foreach (FolderData fd in Builder.Folders.folderData) {
        G.BeginBold();
        G.WriteLine(fd.Pathname);
        G.EndBold();
        G.WriteLine("" + fd.SupportedFiles + " files are selected, " + fd.IndexedFiles + " files are indexed now.");
        if (!fd.OnLine) {
          G.BeginEm();
          G.WriteLine("The drive for this folder was off line when folders were scanned.  "+
            "Files that are already indexed can be searched.  Index entries will not be modified "+
            "until the drive is on line or until you remove the folder from your selected folder list.");
          G.EndEm();
        }
        G.Linebreak();
				iOverallSupported += fd.SupportedFiles;
				iOverallIndexed += fd.IndexedFiles;
				iOverallAbandoned += fd.AbandonedFiles;
			}
      G.WriteLine("A total of " +
        iOverallSupported + " files are selected for indexing, " +
        iOverallIndexed + " are indexed now.");
			if (iOverallAbandoned > 0) {
        G.Linebreak(2);
        G.Write("" + iOverallAbandoned + " of the files selected for indexing could not be "
          +"indexed because MidaDor Search or system software was unable to convert "
          +"the contents to text.  ");
        G.BeginEm();
        G.Write("This does NOT mean the files are bad.  It simply means their format is "
          +"not supported by MidaDor Search or text filter software included with your system.");
        G.EndEm();
        G.Linebreak(2);
        G.Write("Click ");
        G.BeginLink("show_abandoned", LinkType.Callback);
        G.Write("here");
        G.EndLink();
        G.Write(" to see a list of files that could not be indexed.");
			}

			// Files still waiting exist when fewer are indexed than were selected less those
			// abandoned.
			if (iOverallIndexed < (iOverallSupported - iOverallAbandoned)) {
				// The maximum-files note appears only when the indexed count is above
				// DIALOG_WIDTH.
				if (iOverallIndexed > Evbedex.Constants.DIALOG_WIDTH) {
          G.BeginEm();
          G.Linebreak(2);
          G.Write("Some files were not indexed because the total number of selected files "
            +"exceeds the supported maximum of ");
          G.Write(Evbedex.Constants.DIALOG_WIDTH.ToString() + ".  You can use "
            +"the Options menu to change your file type or folder selections to ");
          G.WriteLine("reduce the number of files selected for indexing.");
          G.EndEm();
				}
        G.Linebreak(2);
        G.Write("Click ");
        G.BeginLink("show_waiting", LinkType.Callback);
        G.Write("here");
        G.EndLink();
        G.Write(" to see a list of files that are waiting to be indexed.");
        G.Linebreak();
			}
      G.WriteResponseTrailer();
    }

    /// <summary>
    /// True only when both file types and folders are set.
    /// </summary>
    public bool ReadyToBuild {
      get {
        return (sExtensions != "" && sFolders != "");
      }
    }

    /// <summary>
    /// Demotes each entry from 1 to iLast inclusive that is not yet indexed and whose file number
    /// has no allocation in the store. Indexed entries and empty slots are left alone.
    /// </summary>
    private void ReleaseUnallocatedFileNumbers(Evbedex.FileInfoDB tInfo) {
      Evbedex.InfoEntry ie;
      Evbedex.EfsFileInfo fi;
      for (int iFilenum = 1; iFilenum <= tInfo.iLast; ++iFilenum) {
        ie = tInfo.Get(iFilenum);
        if (ie == null) continue;
        if (ie.bIndexed) continue;
        fi = new EfsFileInfo(Efs, iFilenum);
        if (!fi.Allocated)
          tInfo.Demote(ie);
      }
    }

    /// <summary>
    /// Writes the new info files under temporary names first, outside the lock. Under the lock it
    /// closes the reader and replaces the live files by delete then rename, so searches wait only
    /// for the swap; the next search reopens the reader.
    /// </summary>
    private void WriteFileInfoDB(Evbedex.FileInfoDB info) {
      info.WriteInfo("izd", "izz", Efs);

      lock (DBW) {
        if (DBW.ReaderIsOpen)
          DBW.CloseDatabaseReader();
        Evbedex.Index.Delete("infd");
        Evbedex.Index.Rename("izd", "infd");
        Evbedex.Database.Delete("info");
        Evbedex.Database.Rename("izz", "info");
      }
    }

    /// <summary>
    /// Runs one indexing pass: it initializes Builder, lists files, compares them with the database
    /// through GetDirs, releases unused file numbers and writes the info files. It builds only when
    /// something changed or compression is forced, then writes the info files again. The return
    /// value is the indexed count; it is 0 when cancelled before starting or when the maximum-files
    /// stop is taken.
    /// </summary>
    public int do_builder(TextBox w_tw, int trueindexed,
      Evbedex.IndexMode mode, bool forcecompress) {

      // A cancel raised earlier stops the pass before Builder is touched.
      if (Evbedex.Constants.CancelBuild) {
        return 0;
      }
      Builder.Mode = mode;
      Builder.LowestAvailableFilenum = 1;
      Builder.ReachedMaxFiles = false;
      string[] folders = Regex.Split(sFolders, "\\|");
      Builder.Init(sApplicationData, folders, sExtensions, w_tw, Efs);
      bBuildRunning = true;
      Evbedex.FileInfoDB info;

      info = Builder.CreateFileListDB();
      info.TrueIndexedTotalCount = trueindexed;
      if (Evbedex.Constants.CancelBuild) {
        bBuildRunning = false;
        Evbedex.Database.CleanupAppDir();
        return info.IndexedTotalCount;
      }
      // Each pause point sleeps 1.5 seconds at a time, and a cancel while paused cleans the
      // application folder and ends the pass.
      while (bPauseBuild) {
        Thread.Sleep(1500);
        if (Evbedex.Constants.CancelBuild) {
          bBuildRunning = false;
          Evbedex.Database.CleanupAppDir();
          return info.IndexedTotalCount;
        }
      }
      // The count is reset so that GetDirs can recount the indexed files.
      info.IndexedTotalCount = 0;
      int changecount = Builder.GetDirs(DBW, info);
      ReleaseUnallocatedFileNumbers(info);
      WriteFileInfoDB(info);
      // With the indexed count at DEFAULT_WIDTH or more and no deletions, the pass stops at once
      // and flags that the file limit was reached.
      if ((info.IndexedTotalCount >= Evbedex.Constants.DEFAULT_WIDTH) && (info.FilesDeleted <= 0)) {
        Builder.IndexedFileCount = info.IndexedTotalCount;
        Builder.ReachedMaxFiles = true;
        return 0;
      }
      // Compression is forced when deletions exceed a fifth of the entries: with 100 entries, 21
      // deletions qualify but 20 do not.
      bool forcecompress_final =
        (info.FilesDeleted > (info.Count / 5))
        || forcecompress;
      if ((changecount > 0) || forcecompress_final) {
        if (Evbedex.Constants.CancelBuild) {
          bBuildRunning = false;
          Evbedex.Database.CleanupAppDir();
          return info.IndexedTotalCount;
        }
        while (bPauseBuild) {
          Thread.Sleep(1500);
          if (Evbedex.Constants.CancelBuild) {
            bBuildRunning = false;
            Evbedex.Database.CleanupAppDir();
            return info.IndexedTotalCount;
          }
        }
        // DoBuild's result becomes the global cancel flag, so a cancelled build also stops later
        // passes.
        Evbedex.Constants.CancelBuild = Builder.DoBuild(DBW, info, forcecompress_final);
        if (Evbedex.Constants.CancelBuild) {
          bBuildRunning = false;
          Evbedex.Database.CleanupAppDir();
          return info.IndexedTotalCount;
        }
        while (bPauseBuild) {
          Thread.Sleep(1500);
          if (Evbedex.Constants.CancelBuild) {
            bBuildRunning = false;
            Evbedex.Database.CleanupAppDir();
            return info.IndexedTotalCount;
          }
        }
      }
      // Written again so that the info files reflect what DoBuild indexed.
      WriteFileInfoDB(info);
      bBuildRunning = false;
      Evbedex.Database.CleanupAppDir();
      return info.IndexedTotalCount;
    }

    /// <summary>
    /// Refreshes the folder statistics that show_indexing_status reads. It runs Builder in Sample
    /// mode with no text box and calls GetDirs, but writes no info files and builds nothing.
    /// </summary>
    public void scan_folders() {

      if (Evbedex.Constants.CancelBuild) {
        return;
      }
      // Sample mode and a fresh numbering start match do_builder's setup, except that no text box
      // is passed.
      Builder.Mode = Evbedex.IndexMode.Sample;
      Builder.LowestAvailableFilenum = 1;
      Builder.ReachedMaxFiles = false;
      string[] folders = Regex.Split(sFolders, "\\|");
      Builder.Init(sApplicationData, folders, sExtensions, null, Efs);
      bBuildRunning = true;
      Evbedex.FileInfoDB info;

      info = Builder.CreateFileListDB();
      info.TrueIndexedTotalCount = 0;
      if (Evbedex.Constants.CancelBuild) {
        bBuildRunning = false;
        Evbedex.Database.CleanupAppDir();
        return;
      }
      while (bPauseBuild) {
        Thread.Sleep(1500);
        if (Evbedex.Constants.CancelBuild) {
          bBuildRunning = false;
          Evbedex.Database.CleanupAppDir();
          return;
        }
      }
      info.IndexedTotalCount = 0;
      // The change count is ignored because nothing is indexed here.
      Builder.GetDirs(DBW, info);
      bBuildRunning = false;
    }

    /// <summary>
    /// Dispatches the callback links written by show_indexing_status; unknown names write nothing.
    /// </summary>
    public void perform_callback(string[] args) {
      if (args[1] == "show_abandoned") {
        show_abandoned(args);
        return;
      }
      if (args[1] == "show_waiting") {
        show_waiting(args);
        return;
      }
    }

    /// <summary>
    /// Lists every info entry marked abandoned, opening the reader first when the info database is
    /// available; without a reader, the page shows GetReason's explanation.
    /// </summary>
    public void show_abandoned(string[] args) {
      G.WriteResponseHeader("text/html");
      G.BeginFont(FontFamily.Swiss);
      G.BeginEm();
      G.WriteLine("Files that could not be indexed as of the most recent folder scan.");
      G.EndEm();
      G.Linebreak();
      string szCloseResult;
      // Same lock as searches and the file swap, so the listing never reads a half-replaced
      // database.
      lock (DBW) {
        if (!DBW.ReaderIsOpen) {
          if (DBW.InfoDbAvailable)
            DBW.OpenDatabaseReader(tw, out szCloseResult);
        }
        if (DBW.ReaderIsOpen) {
          int iOverallAbandoned = 0;

          InfoEntry info;
          for (info = DBW.GetInfoFirst(); info != null; info = DBW.GetInfoNext()) {
            if (info.Abandoned) {
              ++iOverallAbandoned;
              G.WriteLine(info.sPath);
            }
          }
          if (iOverallAbandoned == 0) {
            G.WriteLine("All files that were processed were succesfully indexed.");
          }
          G.Linebreak();
        }
        else {
          G.WriteLine(this.GetReason());
        }
      }
      G.WriteResponseTrailer();
    }
    
    /// <summary>
    /// Like show_abandoned, but lists the entries marked as waiting to be indexed.
    /// </summary>
    public void show_waiting(string[] args) {
      G.WriteResponseHeader("text/html");
      G.BeginFont(FontFamily.Swiss);
      G.BeginEm();
      G.WriteLine("Files that are waiting to be indexed as of the most recent folder scan.");
      G.EndEm();
      G.Linebreak();
      string szCloseResult;
      lock (DBW) {
        if (!DBW.ReaderIsOpen) {
          if (DBW.InfoDbAvailable)
            DBW.OpenDatabaseReader(tw, out szCloseResult);
        }
        if (DBW.ReaderIsOpen) {
          int iOverallWaiting = 0;

          InfoEntry info;
          for (info = DBW.GetInfoFirst(); info != null; info = DBW.GetInfoNext()) {
            if (info.Waiting) {
              ++iOverallWaiting;
              G.WriteLine(info.sPath);
            }
          }
          if (iOverallWaiting == 0) {
            G.WriteLine("There are no files waiting to be indexed.");
          }
          G.Linebreak();
        }
        else {
          G.WriteLine(this.GetReason());
        }
      }
      G.WriteResponseTrailer();
    }

    /// <summary>
    /// One extract window; its five values, after the file number, make up the extract link that
    /// insert_extract_alt parses.
    /// </summary>
    private class TextExtract {
      public string Text;
      /// <summary>
      /// Byte position in the stored text where the read began.
      /// </summary>
      public long FileOffset;
      /// <summary>
      /// Index in the decoded read where Text begins; the shown text starts at FileOffset plus this
      /// value.
      /// </summary>
      public int StringOffset;
      public int BufferSize;
      public int StringLength;

      public TextExtract() {
        Text = "";
        FileOffset = 0;
        StringOffset = 0;
        BufferSize = 0;
        StringLength = 0;
      }
    }
  }
}
