namespace Evbedex
{
	/// <summary>
	/// How HTML files are filtered for indexing.
	/// </summary>
	public class HTMLOptions
	{
		/// <summary>
		/// When true the tags are indexed with the text; when false they are stripped.
		/// </summary>
		public static bool IndexTags = false;
	}
}
