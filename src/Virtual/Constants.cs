namespace Virtual
{
	// A 2^21 byte = 2Meg array is represented by a 2^10 = 1K array of arrays of 2^11 = 2K bytes each.
	internal class Constants
	{
		public const int PageTableBits = 10;
		public const long PageTableSize = 1 << PageTableBits;
		public const long PageTableMask = PageTableSize - 1;
		public const int PageBits = 11;
		public const long PageSize = 1 << PageBits;
		public const long PageMask = PageSize - 1;
	}
}
