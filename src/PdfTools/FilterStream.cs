/*
 * Base for the decoding streams: a subclass reads its source through Input and overrides ReadByte.
 * PeekByte reads one byte ahead and parks it in a one-slot buffer that every ReadByte must empty
 * first. Read loops over ReadByte, so a subclass need only supply ReadByte. The stream is
 * read-only and forward-only.
 */
using System;
using System.IO;

namespace PdfTools
{
	// A stream that decodes the stream it reads (Input), with room for one
	// byte of look-ahead so that the extractor can peek at the decoded data.
	public class FilterStream : Stream
	{
		private Stream m_Input;
		private int m_Peeked;
		private bool m_HasPeeked;

		public FilterStream(Stream input)
		{
			m_Input = input;
			m_HasPeeked = false;
		}

		protected Stream Input
		{
			get { return m_Input;  }
			set { m_Input = value; }
		}

		protected bool BuffAvail()
		{
			return m_HasPeeked;
		}

		protected int BuffPeek()
		{
			return m_Peeked;
		}

		protected void BuffInsert(int b)
		{
			m_Peeked = b;
			m_HasPeeked = true;
		}

		protected int BuffRemove()
		{
			m_HasPeeked = false;
			return m_Peeked;
		}

		public virtual int PeekByte()
		{
			int ret;
			if (BuffAvail())
			{
				ret = BuffPeek();
			}
			else
			{
				// This goes through the virtual ReadByte, so the peeked byte is already decoded by
				// the subclass; an end-of-data -1 is parked too, and the next ReadByte returns it.
				ret = ReadByte();
				BuffInsert(ret);
			}

			return ret;
		}

		public override int ReadByte()
		{
			int ret;
			if (BuffAvail())
			{
				ret = BuffRemove();
			}
			else
			{
				ret = Input.ReadByte();
			}

			return ret;
		}

		public override int Read(byte[] buff, int offset, int count)
		{
			int ret;
			int x;
			for (x = 0; x < count; x++)
			{
				ret = ReadByte();
				if (ret < 0)
				{
					break;
				}

				buff[x + offset] = (byte)ret;
			}

			// x counts the bytes stored: asking for 10 with 4 left gives 4, then 0 on the next
			// call.
			return x;
		}

		public override bool CanRead
		{
			get { return true; }
		}

		public override bool CanWrite
		{
			get { return false; }
		}

		public override bool CanSeek
		{
			get { return false; }
		}

		public override void Flush()
		{
		}

		public override long Length
		{
			get { throw new NotSupportedException(); }
		}

		public override long Position
		{
			get { throw new NotSupportedException(); }
			set { throw new NotSupportedException(); }
		}

		public override void SetLength(long len)
		{
			throw new NotSupportedException();
		}

		public override void Write(byte[] buff, int offset, int count)
		{
			throw new NotSupportedException();
		}

		public override long Seek(long pos, SeekOrigin orig)
		{
			throw new NotSupportedException();
		}
	}
}
