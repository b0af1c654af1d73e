namespace Evbedex.GUI {
	/// <summary>
	/// Specifies one of 5 possible modes that the indexer can be in.
	/// Useful for determining how to update the status bar.
	/// </summary>
	public enum IndexingMode {
		Stopped = 0,
		Indexing = 1,
		Paused = 2,
		Timeout = 3,
		Busy = 4
	}
}
