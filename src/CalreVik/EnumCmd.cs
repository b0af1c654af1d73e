namespace CalreVik {
	/// <summary>
	/// Commands that the pipe client can send to the pipe server as the
	/// first byte sent back.
	/// </summary>
	internal enum EnumCmd {
		Null = 0,
		Search = 1,
		Page = 2,
		Image = 3,
		Extract = 4,
		ShowDir = 5,
		Navigate = 6
	}
}
