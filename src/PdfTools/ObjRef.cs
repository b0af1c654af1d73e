using System;
using System.Text.RegularExpressions;

namespace PdfTools
{
	// A reference to an indirect object: its number and generation, and
	// its offset in the file once the cross reference has been looked up.
	public class ObjRef
	{
		private long m_Number;
		private long m_Offset;
		private int m_Generation;

		public ObjRef(long number, long offset, int generation)
		{
			m_Number = number;
			m_Offset = offset;
			m_Generation = generation;
		}

		public long Number
		{
			get { return m_Number; }
		}

		public long Offset
		{
			get { return m_Offset; }
		}

		public int Generation
		{
			get { return m_Generation; }
		}

		// "12 0 R"
		public static ObjRef FromString(string s)
		{
			string[] parts = Regex.Split(s.Trim(), @"\s+");

			return new ObjRef(Convert.ToInt64(parts[0]), 0, Convert.ToInt32(parts[1]));
		}
	}
}
