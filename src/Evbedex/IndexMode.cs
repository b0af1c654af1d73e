namespace Evbedex {
	/// <summary>
	/// Gives the mode that the indexer should be in when indexing a file.
	/// </summary>
	public enum IndexMode {
		None = 0,
		Sample = 1,
		IncrCut = 2,
		Full = 3
	}
}
