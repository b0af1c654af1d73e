/*
 * Status bar state: a mode enum, a struct carrying the counts, file names, message and times for
 * one update, and a delegate that hands that struct to listeners.
 */
using System;

namespace Evbedex.GUI {
	/// <summary>
	/// The different modes that FOXHOUND can be in.
	/// </summary>
	public enum FHStatusBarMode {
		Progress = 0,
		Indexing = 1, 
		Sleeping = 2, 
		Paused = 3,
		Scanning = 4,
		Stopped = 5,
		Thinking = 6,
		Rewrite = 7,
		Compressing = 8,
		Blank = 9
	}
	/// <summary>
	/// This is a value type, so each handler receives its own copy of these fields.
	/// </summary>
	public struct FHStatusBarInfo {
		public int BatchProgress;
		public int BatchTotal;
		public int IndexedFileCount;
		public int TotalFileCount;
		public string CurrentFileName;
		public string ScanFileName;
		public string ProgressMessage;
		public int PauseTime;
		public string IndexStartTime;
		public FHStatusBarMode Mode;
		public int IndexingPhase;
		public int IndexingRegionCount;
		public int IndexingRegion;
	}

	public delegate void FHStatusBarUpdateEventHandler(object sender, FHStatusBarInfo info);
}
