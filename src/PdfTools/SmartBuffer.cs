using System;
using System.IO;
using System.Text;

namespace PdfTools
{
	// Random access to the bytes of a PDF file through a window of it held in memory.
	public class SmartBuffer
	{
		private const int BUFFER_SIZE = 65536;

		private Stream m_Stream;
		private long m_Length;
		private byte[] m_Buffer;
		private long m_BufferStart;
		private int m_BufferCount;
		private long m_Position;

		public SmartBuffer(Stream s)
		{
			m_Stream = s;
			m_Length = s.Length;
			m_Buffer = new byte[BUFFER_SIZE];
			m_BufferStart = 0;
			m_BufferCount = 0;
			m_Position = 0;
		}

		public long Position
		{
			get { return m_Position;  }
			set { m_Position = value; }
		}

		public long Length
		{
			get { return m_Length; }
		}

		// The byte at p, or -1 outside the file.
		private int ByteAt(long p)
		{
			if (p < 0 || p >= m_Length)
			{
				return -1;
			}

			if (p < m_BufferStart || p >= m_BufferStart + m_BufferCount)
			{
				// load the window around p, so that reading on and searching back both stay in it
				m_BufferStart = Math.Max(0, p - BUFFER_SIZE / 2);
				m_Stream.Position = m_BufferStart;
				m_BufferCount = m_Stream.Read(m_Buffer, 0, BUFFER_SIZE);
			}

			return m_Buffer[p - m_BufferStart];
		}

		public int PeekByte()
		{
			return ByteAt(m_Position);
		}

		// The next byte as a character, '\0' at the end of the file.
		public char PeekChar()
		{
			int b = PeekByte();
			if (b < 0)
			{
				return '\0';
			}

			return (char)b;
		}

		public int ReadByte()
		{
			int b = ByteAt(m_Position);
			if (b >= 0)
			{
				m_Position++;
			}

			return b;
		}

		public int ReadByte(long p)
		{
			m_Position = p;
			return ReadByte();
		}

		// Reads up to and past the next end of line (CR, LF or CR LF) and returns the line
		// without it; n is the number of bytes read.
		public string ReadLine(out int n)
		{
			StringBuilder line = new StringBuilder();
			long start = m_Position;
			int b;

			while ((b = ReadByte()) >= 0 && b != 13 && b != 10)
			{
				line.Append((char)b);
			}
			if (b == 13 && PeekByte() == 10)
			{
				ReadByte();
			}
			n = (int)(m_Position - start);

			return line.ToString();
		}

		public string ReadLine(long p)
		{
			int n;

			m_Position = p;
			return ReadLine(out n);
		}

		public long Find(byte[] pattern, bool backwards)
		{
			return Find(m_Position, pattern, backwards);
		}

		// The position of the first match of pattern at or after start (at or before it
		// when searching backwards), or -1; the buffer's position does not move.
		public long Find(long start, byte[] pattern, bool backwards)
		{
			long p = start;
			int step = 1;
			int i;

			if (backwards)
			{
				p = Math.Min(start, m_Length - pattern.Length);
				step = -1;
			}

			for (; p >= 0 && p + pattern.Length <= m_Length; p += step)
			{
				for (i = 0; i < pattern.Length && ByteAt(p + i) == pattern[i]; i++)
				{
				}
				if (i == pattern.Length)
				{
					return p;
				}
			}

			return -1;
		}
	}
}
