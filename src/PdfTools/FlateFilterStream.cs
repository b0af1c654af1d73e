using System.IO.Compression;

namespace PdfTools
{
	// /FlateDecode: zlib data, inflated by DeflateStream.
	public class FlateFilterStream : FilterStream
	{
		public FlateFilterStream(FilterStream s) : base(null)
		{
			// skip the two-byte zlib header; DeflateStream reads the deflate data after it
			s.ReadByte();
			s.ReadByte();
			Input = new DeflateStream(s, CompressionMode.Decompress);
		}
	}
}
