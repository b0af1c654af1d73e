using System;

namespace Evbedex.GUI  {
	/// <summary>
	/// Structure containing user preferences.
	/// </summary>
	public struct FHPrefsData {
		public bool AutoRun; // Index on autorun
		public FHFontSize FontSize;
		public bool ToolTipsEnabled;
		public bool ShowCloseNotice; // Show close close notice on close
		public bool ShowNotifyIcon; // Add icon to taskbar on minimize
		public bool IndexTimeLimit; // Limit indexing to a period of hours per day
		public string IndexTimeStart; // Index time start
		public string IndexTimeEnd; // Index time end
		public int IndexSleepTime; // Hours to sleep when index limit is met
		public int ExtractSize; // Default size of extraction to send to foxhound
	}
}
