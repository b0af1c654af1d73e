/*
 * Writes text lines to a file as length-prefixed records whose bytes are XORed with a 44-bit
 * rolling state. ClearStreamWriter.WriteLine turns the string into bytes and seeds the state from
 * ClearStream.Mace of the current line number. It runs MsbClearUtil.MsbClear over the two length
 * bytes, then carries the same state on over the text bytes. A record's bytes therefore depend on
 * its position in the sequence as well as on its text.
 */
namespace Evbedex
{
	using System.IO;

	public class MsbClearUtil
	{
		public const int FUBFIS_BITS        = 11;
		public const int FUBFIS_ZERE        = (1 << FUBFIS_BITS);
		public const long FUBFIS_OFFSET_MASK = (FUBFIS_ZERE-1);
		public const long FUBFIS_PAGE_MASK   = (~FUBFIS_OFFSET_MASK);
		
		/// <summary>
		/// For each byte, the output is the state's low byte XOR the input byte. The state then
		/// shifts right by 8 and takes that output byte into bits 36–43, so it never grows past 44
		/// bits. The loop runs for a.Length bytes starting at x, and d returns the final state so a
		/// later call can continue it.
		/// </summary>
		public static bool MsbClear (
			byte []a, int x, ulong b,
			byte []c, int y,
			out ulong d,
			int n)
		{
			d = b;
			b &= 0x0FFFFFFFFFFF;
			
			for (int i = 0; i < a.Length; i++){
				ulong t = b & 0x0FF ^ (ulong) a [x + i];
				b >>= 8;
				b |= t << 36;
				c [y + i] = (byte) t;
			}
			
			d = b;
			return true;
		}
		
		public static bool MsbSet (byte [] a, int x, ulong b,
			byte [] c, int y,
			out ulong d,
			int n)
		{
			d = b;
			b &= 0x0FFFFFFFFFFF;
			
			for (int i=0; i< a.Length; i++) {
				c [y + i] = (byte) (b & 0x0FF ^ a [x + i]);
				b >>= 8;
				b |= (ulong) (a [y + i]) << 36;
			}
			d = b;
			
			return true;
		}

	}
	
	public class ClearStream
	{
		public static ulong Mace (int i)
		{
			const ulong z = 0x7DE50CA3693DE05A;
			return z ^ (ulong)i ^ (ulong) (i << 23) ^ (ulong) (i << 1);
		}
	}
	
	
	public class ClearStreamWriter
	{	
		private string Pathname;
		private FileStream  SW;
		private bool     Opened;
		private int     LineCount;
		
		public ClearStreamWriter (string pathname, FileMode mode)
		{
			Pathname = pathname;
			SW       = new FileStream (Pathname, mode);
			Opened   = true;
			LineCount = 0;
		}
		
		public ClearStreamWriter (string pathname, FileMode mode, int linecount)
		{
			Pathname = pathname;
			SW       = new FileStream (Pathname, mode);
			Opened   = true;
			LineCount = linecount;
		}
		
		public long Position
		{
			get { return SW.Position; }
			set { SW.Position = value; }
		} 
		
		
		public void WriteLine (string s)
		{
            byte[] winans = PdfTools.StandardFonts.GetWinBytes(s);

            int l = winans.Length;
			byte []len = new byte [2];
			// The length is stored little-endian in 16 bits: 300 bytes gives 0x2C, 0x01. Lengths
			// above 65535 keep only their low 16 bits.
			len [0] = (byte)(l & 0x0FF);
			len [1] = (byte)((l >>8) & 0x0FF);
			byte []to_write = new byte [l + 2];
			
			ulong m = ClearStream.Mace (LineCount);
			ulong nm;
			
			MsbClearUtil.MsbClear (len, 0, m, to_write, 0, out nm, 2);
			m = nm;
			MsbClearUtil.MsbClear (winans, 0, m, to_write, 2, out nm, l);
			
			SW.Write (to_write, 0, l + 2);
			
			LineCount++;
		}
		
		public void Close ()
		{
			SW.Close ();
			Pathname = null;
			Opened = false;
		}
		
		public void Flush ()
		{
			SW.Flush ();
		}
		
	}
}
