namespace PdfTools
{
	// One line of a cross reference table: object number, offset, generation and
	// flag ('n' for an object in use, 'f' for a free one).
	public class XrefEntry
	{
		private long m_Number;
		private long m_Offset;
		private int m_Generation;
		private char m_Flag;

		public XrefEntry(long number, long offset, int generation, char flag)
		{
			m_Number = number;
			m_Offset = offset;
			m_Generation = generation;
			m_Flag = flag;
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

		public char Flag
		{
			get { return m_Flag; }
		}
	}
}
