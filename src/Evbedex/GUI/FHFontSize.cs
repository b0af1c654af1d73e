namespace Evbedex.GUI {
	/// <summary>
	/// The font sizes available for the GUI.
	/// </summary>
	public enum FHFontSize {
		Normal = 0,
		Larger = 1,
		Smaller = 2
	}
}
