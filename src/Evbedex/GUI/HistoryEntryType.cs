namespace Evbedex.GUI  {
	/// <summary>
	/// Describes what kind of data is in the history frame.
	/// </summary>
	public enum HistoryEntryType {
		Args = 0,
		SearchEvent = 1
	}
}
