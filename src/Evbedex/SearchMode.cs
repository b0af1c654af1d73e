namespace Evbedex {
	/// <summary>
	/// The two possible types of search modes.
	/// </summary>
	public enum SearchMode {
		Simple = 0,
		Advanced = 1
	}
}
