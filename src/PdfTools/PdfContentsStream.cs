using System.IO;

namespace PdfTools
{
	public class PdfContentsStream : FilterStream
	{
		private PdfExtractor m_Pdf;
		private long m_Position;
		private bool m_EndOfStream;

		private PdfExtractor Pdf
		{
			get { return m_Pdf; }
			set { m_Pdf = value; }
		}

		private long Position
		{
			get { return m_Position; }
			set { m_Position = value; }
		}

		private bool EndOfStream
		{
			get { return m_EndOfStream; }
			set { m_EndOfStream = value; }
		}

		public PdfContentsStream(PdfExtractor pdf) : base(null)
		{
			Pdf = pdf;
			// The position given with each stream is saved so the extractor can be put back there
			// before searching for the next stream.
			Input = Pdf.GetNextStream(out m_Position);
			EndOfStream = (Input == null);
		}

		public override int PeekByte()
		{
			int ret;
			if (BuffAvail()) {
				ret = BuffPeek();
			}
			else {
				// Peeking goes through ReadByte, so it also crosses into the next stream.
				ret = ReadByte();
				BuffInsert(ret);
			}

			return ret;
		}

		public override int ReadByte()
		{
			int ret;
			if (BuffAvail()) {
				ret = BuffRemove();
			}
			else {
				if (EndOfStream) {
					ret = -1;
				}
				else {
					if ((ret = Input.ReadByte()) < 0) {
						// Streaming is off only while repositioning and finding the next stream.
						Pdf.Streaming = false;
						Pdf.Position = Position;
						Input = Pdf.GetNextStream(out m_Position);
						Pdf.Streaming = true;

						if (Input == null) {
							EndOfStream = true;
							ret = -1;
						}
						else {
							// an empty stream moves on to the next one
							ret = ReadByte();
						}
					}
				}
			}

			return ret;
		}

		public override int Read(byte[] buff, int start, int len)
		{
			// this isn't exactly what we want,
			// but we want to make sure PdfContentsStream
			// is a "real" Stream subclass in case we actually
			// need to overload the base Stream implementation
			// of the serialization-type functions
			return 0;
		}
	}
}
