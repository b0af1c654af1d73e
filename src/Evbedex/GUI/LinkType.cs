namespace Evbedex.GUI {
	/// <summary>
	/// Describes what type of link a particular string is in an RTF+Links
	/// string.
	/// </summary>
	public enum LinkType {
		Null = 0,
		Open = 1,
		Cmd = 2,
		Html = 3,
		Extract = 4,
		Button = 5,
		Image = 6,
		ShowDir = 7,
		Callback = 8,
		NavShow = 9,
		NavHide = 10,
		NavLeft = 11,
		NavRight = 12,
		NavPrev = 13,
		NavNext = 14,
		NavBegin = 15,
		NavEnd = 16,
		NavLess = 17,
		NavMore = 18
	}
}
