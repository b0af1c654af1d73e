namespace Evbedex.GUI  {
	/// <summary>
	/// The font families available in FOXHOUND Search.
	/// </summary>
	public enum FontFamily {
		Swiss = 0
	}
}
