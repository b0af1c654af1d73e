using System.Collections;

namespace Evbedex.GUI {
	/// <summary>
	/// The searches behind the Back and Forward buttons. Adding a search drops
	/// the ones after the current one; the oldest go when the list is full.
	/// </summary>
	public class History {
		private ArrayList entries;
		private int current;
		private int size;

		public History(int size) {
			this.entries = new ArrayList();
			this.current = -1;
			this.size = size;
		}

		public void Add(HistoryEntry entry) {
			entries.RemoveRange(current + 1, entries.Count - current - 1);
			entries.Add(entry);
			if (entries.Count > size) {
				entries.RemoveAt(0);
			}
			current = entries.Count - 1;
		}

		public HistoryEntry Back() {
			current--;
			return (HistoryEntry)entries[current];
		}

		public HistoryEntry Forward() {
			current++;
			return (HistoryEntry)entries[current];
		}

		public bool HasBack() {
			return current > 0;
		}

		public bool HasCurrent() {
			return current >= 0;
		}

		public bool HasForward() {
			return current < entries.Count - 1;
		}
	}
}
