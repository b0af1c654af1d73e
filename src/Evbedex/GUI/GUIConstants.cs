/*
 * Fixed limits and defaults for preferences, window size, font sizes, disk update intervals and
 * the preferences file name; const values are compiled into each caller.
 */
namespace Evbedex.GUI {
	/// <summary>
	/// Various constants used by the GUI.
	/// </summary>
	public struct GUIConstants {
		/* Preferences */
		public const int MIN_EXTRACT_SIZE = 0;
		public const int MAX_EXTRACT_SIZE = 2000;
		/// <summary>
		/// The default of 200 lies inside the 0 to 2000 extract size range above.
		/// </summary>
		public const int DEFAULT_EXTRACT_SIZE = 200;
		
		public const int MIN_CLIENT_WIDTH = 556;
		public const int MIN_CLIENT_HEIGHT = 450;
		public const int SCROLLBAR_SMALLCHANGE = 10;
		public const int RTFAREA_RIGHTMARGIN = 15;

		/* Font Sizes */
		public const int FONT_SIZE_NORMAL = 20;
		public const int FONT_SIZE_SMALLER = 18;
		public const int FONT_SIZE_LARGER = 24;

		/* Disks */
		public const int DISK_UPDATE_INTERVAL = 5; 
		public const int DISK_UPDATE_INTERVAL_FAST = 15;

		/* Files */
		public const string USERPREFS_FILENAME = "fhprefs.dat";
	}
}
