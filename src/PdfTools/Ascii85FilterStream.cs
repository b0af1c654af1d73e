using System;

namespace PdfTools
{
	// /ASCII85Decode: each group of five characters '!'..'u' gives four bytes,
	// 'z' gives four zero bytes, white space is skipped and "~>" ends the data.
	public class Ascii85FilterStream : FilterStream
	{
		private byte[] m_Decoded;
		private int m_DecodedCount;
		private int m_DecodedPos;
		private bool m_End;

		public Ascii85FilterStream(FilterStream s) : base(s)
		{
			m_Decoded = new byte[4];
			m_DecodedCount = 0;
			m_DecodedPos = 0;
			m_End = false;
		}

		public override int ReadByte()
		{
			int ret;
			if (BuffAvail())
			{
				ret = BuffRemove();
			}
			else if (m_DecodedPos < m_DecodedCount || DecodeGroup())
			{
				ret = m_Decoded[m_DecodedPos++];
			}
			else
			{
				ret = -1;
			}

			return ret;
		}

		// Decodes the next group into m_Decoded; false at the end of the data.
		private bool DecodeGroup()
		{
			long value = 0;
			int count = 0;
			int c;

			m_DecodedPos = 0;
			m_DecodedCount = 0;
			while (count < 5 && !m_End)
			{
				c = Input.ReadByte();
				if (c < 0 || c == '~')
				{
					m_End = true;
				}
				else if (c == 'z' && count == 0)
				{
					Array.Clear(m_Decoded, 0, 4);
					m_DecodedCount = 4;
					return true;
				}
				else if (c >= '!' && c <= 'u')
				{
					value = value * 85 + (c - '!');
					count++;
				}
			}

			if (count < 2)
			{
				return false;
			}

			// a last, short group is padded with 'u' and gives one byte less than its characters
			for (int i = count; i < 5; i++)
			{
				value = value * 85 + 84;
			}
			for (int i = 3; i >= 0; i--)
			{
				m_Decoded[i] = (byte)value;
				value >>= 8;
			}
			m_DecodedCount = count - 1;

			return true;
		}
	}
}
