namespace Evbedex.GUI  {
	/// <summary>
	/// Types of fontfaces available to create a RTF string.
	/// </summary>
	public enum FontFace {
		Normal = 0,
		Bold = 1,
		Italic = 2,
		BoldItalic = 3
	}
}
