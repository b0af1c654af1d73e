namespace Evbedex.GUI {
	/// <summary>
	/// One entry of MainForm's font stack: the RTF font settings in force
	/// while a results page is written.
	/// </summary>
	public class FontDetails {
		public int size;
		public bool bold;
		public bool italic;
		public bool underline;
		public Color color;

		public FontDetails(int size) {
			this.size = size;
			this.color = Color.Black;
		}

		public FontDetails(FontDetails font) {
			this.size = font.size;
			this.bold = font.bold;
			this.italic = font.italic;
			this.underline = font.underline;
			this.color = font.color;
		}
	}
}
