using System.Collections;

namespace Evbedex.GUI.Panels {
	/// <summary>
	/// The links of the results page, in the order of the text.
	/// </summary>
	public class HyperlinkList {
		public ArrayList links;
		private int lastStart;	// Character index where the last added link starts

		public HyperlinkList() {
			links = new ArrayList();
		}

		// A link that starts at character index b
		public Hyperlink Add(int b, string l, LinkType t) {
			Hyperlink link = new Hyperlink(b - lastStart, 0, l, t);
			link.Index = links.Count;
			links.Add(link);
			lastStart = b;
			return link;
		}

		// The last link added ends at character index e
		public void End(int e) {
			((Hyperlink)links[links.Count - 1]).Length = e - lastStart;
		}

		public void Clear() {
			links.Clear();
			lastStart = 0;
		}

		// The link that covers character index c, or null
		public Hyperlink Lookup(int c) {
			int location = 0;
			for (int i = 0; i < links.Count; i++) {
				Hyperlink link = (Hyperlink)links[i];
				location += link.Distance;
				if (c >= location && c < location + link.Length) {
					link.Index = i;
					return link;
				}
			}
			return null;
		}

		// Character index where link number i starts
		public int GetLinkLocation(int i) {
			int location = 0;
			for (int j = 0; j <= i; j++) {
				location += ((Hyperlink)links[j]).Distance;
			}
			return location;
		}

		public Hyperlink GetNextLink(Hyperlink link) {
			if (link.Index + 1 < links.Count) {
				return (Hyperlink)links[link.Index + 1];
			}
			return null;
		}
	}
}
