namespace Evbedex.GUI {
	/// <summary>
	/// One search in the history: a SearchEventArgs or the arguments of a link.
	/// </summary>
	public class HistoryEntry {
		public object Value;
		public HistoryEntryType Type;

		public HistoryEntry(object value, HistoryEntryType type) {
			this.Value = value;
			this.Type = type;
		}
	}
}
