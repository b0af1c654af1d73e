namespace Evbedex.GUI.Panels {
	/// <summary>
	/// A link in the results area. Its place is kept as the distance in characters
	/// from the start of the link before it, so that text put in or taken out
	/// at one link only changes the distance of the next.
	/// </summary>
	public class Hyperlink {
		public int Index;		// Place in HyperlinkList.links, set when the link is looked up
		public int Distance;	// Characters from the start of the link before (from the text's start for the first)
		public int Length;		// Characters the link covers
		public string Link;
		public LinkType Type;

		public Hyperlink(int distance, int length, string link, LinkType type) {
			this.Distance = distance;
			this.Length = length;
			this.Link = link;
			this.Type = type;
		}
	}
}
