namespace PdfTools
{
	// The raw bytes of a PDF stream: length bytes from the buffer's position.
	public class UnfilteredStream : FilterStream
	{
		private SmartBuffer m_Buff;
		private long m_Start;
		private int m_Length;
		private int m_Read;

		public UnfilteredStream(SmartBuffer buff, int length) : base(null)
		{
			m_Buff = buff;
			m_Start = buff.Position;
			m_Length = length;
			m_Read = 0;
		}

		public override int ReadByte()
		{
			int ret;
			if (BuffAvail())
			{
				ret = BuffRemove();
			}
			else if (m_Read < m_Length)
			{
				ret = m_Buff.ReadByte(m_Start + m_Read);
				m_Read++;
			}
			else
			{
				ret = -1;
			}

			return ret;
		}
	}
}
