using System;
using System.Text.RegularExpressions;

namespace Evbedex
{
    /// <summary>
    /// Application wide constants
    /// </summary>
    class Constants
    {
        static Constants()
        {
            Version = "1.3";
            regSupportedContent = new Regex("(\\.ppt|\\.pdf|\\.doc|\\.xls|\\.wpd|\\.vsd|\\.mp3|\\.html|\\.htm)$", RegexOptions.IgnoreCase);
            regPdfFile = new Regex("\\.pdf$", RegexOptions.IgnoreCase);
            regMp3File = new Regex("\\.mp3$", RegexOptions.IgnoreCase);
            regHTMLFile = new Regex("\\.html?$", RegexOptions.IgnoreCase);
            VersionBuild = Version + "." + BuildNumber.Build;
        }

        /// <summary>
        /// Database file extension
        /// </summary>
        public const string sDbExt = ".il";

        /// <summary>
        /// Evbedex registry key
        /// </summary>
        public const string REGISTRY_KEY = "Software\\MidaDor\\MidaDorSearch";

        /// <summary>
        /// Hidden registry key
        /// </summary>
        public const string HIDDEN_REGISTRY_KEY = "Software\\MidaDor\\MidaDorSearch";

        /// <summary>
        /// When adding a word to the index hash table, if it's already there then only count the search
        /// once every n times.  It never hurts to search in the resident part (shadow) of the table.
        /// </summary>
        public const int MAKE_HASTE = 30;

        /// <summary>
        /// MidaDor Search database file
        /// </summary>
        public const string EFS_FILENAME = "midador.efs";

        public static string sApplicationData;
        public static string Version;
        public static string VersionBuild;

        /// <summary>
        /// Default dialog width
        /// </summary>
        public static int DEFAULT_WIDTH = 52;

        /// <summary>
        /// Default dialog depth
        /// </summary>
        public static int DEFAULT_DEPTH = 8;

        public static int DIALOG_WIDTH
        {
            get { return 50 * 1000; }
        }

        /// <summary>
        /// Suffix appended to all subdirectories of the application directory.
        /// </summary>
        public const string APPDIR_SUFFIX = "";

        /// <summary>
        /// Maximum number of times we'll attempt to index a file
        /// </summary>
        public const int MAX_INDEX_ATTEMPTS = 3;

        /// <summary>
        /// Maximum hash table size (# entries) 
        /// A table is released once we've finished writing it to the database
        /// </summary>
        public const int MAX_IDX_HASH_SIZE = 30000;
        public const double INDEX_CUTOFF_WORD = 1.0E-09;
        public const double INDEX_CUTOFF_PHRASE = 1.0E-003;
        public const int MAX_BATCH_SIZE = 5000;
        public const int HASH_RESIDENT_MB = 150;

        /// <summary>
        /// Maximum phrase size to count among searching results
        /// </summary>
        public const int MAX_PHRASE = 4;

        /// <summary>
        ///  If user accesses the database too often, throttle him
        /// </summary>
        public const int DEFAULT_SLEEP = 120;

        /// <summary>
        /// Database version number
        /// </summary>
        public const int DB_VERSION = 10;

        /// <summary>
        /// After completing this many directories, check for new directories.
        /// </summary>
        public const int FLUSH_LIMIT = 20;

        /// <summary>
        /// Main thread name - do not change this!
        /// </summary>
        public const string MAIN_THREAD_NAME = "Main"; /** !!!! DO NOT RE-NAME THIS WITHOUT CHECKING IT'S USAGE IN PROJECT ****/

        /// <summary>
        /// How many milliseconds to throttle search results when the underlying network access is slower than 
        /// the user's registry setting
        /// </summary>
        public const int DEFAULT_NETWORK_ACCESS_DELAY_MSEC = 0;

        /// <summary>
        /// For info.dat format, paths for array entries diverge if string len above this limit
        /// </summary>
        public const long HASH_FORMAT_0_LIMIT = 16000000L;

        /// <summary>
        /// Trialware warning period
        /// </summary>
        public int MinDaysToWarn;
        public DateTime ExpDate;

        /// <summary>
        /// Error titles
        /// </summary>
        public const string ERROR_TITLE = "Problem Starting MidaDor Search";
        public const string ERROR_PREAMBLE = "ERROR: MidaDor Search ";
        public const string CONTACT_SUPPORT = "For assistance, please send email to support@searchdesk.example.";

        /// <summary>
        /// Files larger than this threshold size are skipped in favor of sampling
        /// This pertains to large directories with many files, not large files.
        /// </summary>
        public const long SAMPLE_THRESHOLD = 20000;

        /// <summary>
        /// How many times do we sample the large file?
        /// </summary>
        public const int SAMPLE_COUNT = 4;

        /// <summary>
        /// For large file sampling, how large is the segment?
        /// </summary>
        public const long SAMPLE_SIZE = 2000;

        /// <summary>
        /// Try to index all large directories to this depth; if all files get sampled, the index can become almost worthless.
        /// </summary>
        public const int ALWAYS_INDEX_DEPTH = 4000;

        /// <summary>
        /// Matches supported file types for search - not exclusive, any other file type gets indexed as a text file anyway.
        /// </summary>
        public static Regex regSupportedContent;

        /// <summary>
        /// Recognizes PDF file extensions
        /// </summary>
        public static Regex regPdfFile;

        /// <summary>
        /// Recognizes MP3 file extensions
        /// </summary>
        public static Regex regMp3File;

        /// <summary>
        /// Recognizes HTML file extensions
        /// </summary>
        public static Regex regHTMLFile;

        /// <summary>
        /// EFS path - get written to the registry
        /// </summary>
        public static string EFS_PATH = "";

        /// <summary>
        /// Get the date that trialware expires
        /// </summary>
        public DateTime ExpirationDate
        {
            get { return ExpDate; }
        }

        /// <summary>
        /// Cancel the database build process
        /// </summary>
        public static bool CancelBuild = false;

        /// <summary>
        /// Scan folder size when selecting for index
        /// </summary>
        public static bool ScanFolders = false;
    }
}
