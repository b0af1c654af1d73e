/*
 * Reads and writes files whose bytes pass through MsbClearUtil, with a seed that changes along the
 * data. ClearStreamReader reads length-prefixed records one after another and seeds each record
 * from its index. ClearFileBlock gives random access through a cache of up to eight page-sized
 * buffers. Reads and writes are split at page boundaries; GetBuffer finds or loads a page,
 * evicting the least recently used one and writing it back if dirty. FillBuffer runs MsbSet on
 * bytes coming from disk and WriteBuffer runs MsbClear on bytes going out, each seeded from the
 * page's file offset, and changes reach the file only on eviction, Flush, SetLength or Close.
 */
using System;
using System.IO;

namespace Evbedex
{
	#region ClearStreamReader
	/// <summary>
	/// Reads sequentially: each record's seed comes from LineCount, so records must be read in
	/// order from the file's first one. Moving Position elsewhere leaves the seed out of step with
	/// the data.
	/// </summary>
	public class ClearStreamReader
	{
		string Pathname;
		FileStream SR;
		bool Opened;
		int LineCount;

		public ClearStreamReader(string pathname, FileMode mode)
		{
			Pathname = pathname;
			SR = new FileStream(Pathname, mode);

			Opened = true;
			LineCount = 0;
		}

		public long Position
		{
			get {return SR.Position;}
			set {SR.Position = value;}
		}

		// assumes we are pointing to first two byte line length
		public string ReadLine()
		{
			byte[] buff;
			byte[] wbuff;
			int buff_offset = 0;
			int wbuff_offset = 0;

			int cbytes;
			byte[] mbytes = new byte[2];
			byte[] wbytes = new byte[2];
			// ClearStream.Mace turns the record index into the starting seed. The next_msb
			// returned after the length prefix carries the chain into the body, so the two MsbSet
			// calls must run in this order.
			ulong msb = ClearStream.Mace(LineCount);
			ulong next_msb;

			// first 2 bytes give the length
			int i = SR.Read(mbytes, 0, 2);
			// A zero-byte read of the prefix means end of file and yields null.
			if (i == 0) return null;

			MsbClearUtil.MsbSet(mbytes, 0, msb, wbytes, 0, out next_msb, 2);

			// The prefix is little-endian: bytes {0x10, 0x01} give (0x01 << 8) + 0x10 = 272 bytes
			// of body.
			cbytes = wbytes[1] << 8;
			cbytes += wbytes[0];
			buff = new byte[(uint)cbytes];
			SR.Read(buff, buff_offset, cbytes);

			wbuff = new byte[(uint)cbytes];
			msb = next_msb;
			MsbClearUtil.MsbSet(buff, buff_offset, msb, wbuff, wbuff_offset, out next_msb, cbytes);

			string line = PdfTools.StandardFonts.GetWinString(wbuff, wbuff_offset, cbytes);
			
			// Counted only after a whole record, so the next call seeds from the following index.
			LineCount++;

			return line;
		}

		public void Close()
		{
			SR.Close();

			Pathname = null;
			Opened = false;
		}
	}
	#endregion

	#region ClearFileBlock
	/// <summary>
	/// Pos and length are kept here, not by FS: Seek and Position only move Pos, and length grows
	/// as writes pass the end. The file on disk can therefore be shorter than Length until pages
	/// are written back.
	/// </summary>
	public class ClearFileBlock
	{
		string Pathname;
		long length;

		FileStream FS;

		bool Opened;
		bool Reading;
		bool Writing;
		Buffers Buffs;

		FileMode Mode;
		long Pos;

		/// <summary>
		/// Counts page write-backs since the last FS.Flush; WriteBuffer flushes the stream after
		/// every 20.
		/// </summary>
		int FlushCounter;

		bool allowSparse;

		public ClearFileBlock(string pathname, FileMode filemode)
		{
			Pathname = pathname;
			Mode = filemode;

			FS = new FileStream(Pathname, Mode);
			length = FS.Length;
			

			Opened = true;
			Reading = false;
			Writing = false;
			Pos = 0;

			FlushCounter = 0;

			Buffs = new Buffers();

			allowSparse = false;
		}

		public long Position
		{
			get {return Pos;}
			set {Seek(value, SeekOrigin.Begin);}
		}

		public long Length
		{
			get {return length;}
		}

		public bool AllowSparse
		{
			get {return allowSparse;}
			set {allowSparse = value;}
		}

		public void Close()
		{
			if (Opened)
			{
				if (Writing)
				{
					Flush();
				}

				Pathname = "";
				FS.Close();
				length = 0;
				Pos = 0;
				
				Opened = false;
				Reading = false;
				Writing = false;
			}
			
		}

		/// <summary>
		/// Only updates Pos; nothing is read until the next read or write. SeekOrigin.End counts
		/// from the tracked length, so (-10, End) on a 5000-byte block gives 4990.
		/// </summary>
		public void Seek(long position, SeekOrigin origin)
		{
			switch (origin)
			{
				case SeekOrigin.Begin:
					Pos = position;
					break;
				case SeekOrigin.Current:
					Pos += position;
					break;
				case SeekOrigin.End:
					Pos = length + position;
					break;
				default:
					break;
			}
		}

		/// <summary>
		/// Dirty pages are written first, because write-back trims the last page to the current
		/// Length.
		/// </summary>
		public void SetLength(long newLength)
		{
			Flush();
			FS.SetLength(newLength);
			length = newLength;
		}

		public int ReadByte()
		{
			// At or past the end returns -1 without touching the cache.
			if (Position >= Length) return -1;

			byte[] ch = new byte[1];
			int count = ReadFromPage(ch, 0, 1, Position);
			Pos += count;
			return ch[0];
		}

		/// <summary>
		/// Reads up to '\n', which is consumed but not returned. Reaching the end before a newline
		/// returns null even if bytes were read, and 4096 bytes without a newline throws.
		/// </summary>
		public string ReadLine()
		{
			byte[] line = new byte[4096];
			int line_index = 0;
			int c;
			while ((c = ReadByte()) != '\n')
			{
				if (c < 0) return null;
				line[line_index] = (byte)c;
				line_index++;
				if (line_index >= 4096) throw new Exception("ReadLine too long");
			}
			return PdfTools.StandardFonts.GetWinString(line, 0, line_index);
		}

		public int Read(byte[] buff, int buff_offset, int count)
		{
			Reading = true;

			int internal_offset = buff_offset;
			int page_offset;
			int bytes_left = count;

			while(bytes_left > 0)
			{
				// Each pass copies at most to the end of the current 2048-byte page. Pos 5000
				// gives page_offset 5000 & 2047 = 904 and a chunk of 1144 bytes, so a 3000-byte
				// read takes 1144 bytes and then 1856.
				page_offset = (int)(Pos & Virtual.Constants.PageMask);
				int chunk_size = (int)(Virtual.Constants.PageSize) - page_offset;
				if (chunk_size > bytes_left)
				{
					chunk_size = bytes_left;
				}
				
				ReadFromPage(buff, internal_offset, chunk_size, Pos);
				
				Pos += chunk_size;
				internal_offset += chunk_size;
				bytes_left -= chunk_size;
			}
			
			return count;
		}

		private int ReadFromPage(byte[] buff, int buff_offset, int count, long pos)
		{
			Buffer b = GetBuffer(pos, false);

			int buff_index = (int)(pos & Virtual.Constants.PageMask);
			System.Buffer.BlockCopy(b.Buff, buff_index, buff, buff_offset, count);

			return count;
		}

		public void WriteByte(byte b)
		{
			Writing = true;
			byte[] ch = new byte[1];
			ch[0] = b;
			WriteToPage(ch, 0, 1, Position);
			Pos++;
			// Writing past the end extends the tracked length to the new Pos.
			if (Length < Position) length = Position;

		}

		public void Write(byte[] buff, int buff_offset, int count)
		{
			Writing = true;

			int internal_offset = buff_offset;
			int page_offset;
			int bytes_left = count;

			while(bytes_left > 0)
			{
				page_offset = (int)(Pos & Virtual.Constants.PageMask);
				int chunk_size = (int)(Virtual.Constants.PageSize) - page_offset;
				if (chunk_size > bytes_left)
				{
					chunk_size = bytes_left;
				}
			  
			
				WriteToPage(buff, internal_offset, chunk_size, Pos);
			


				Pos += chunk_size;
				internal_offset += chunk_size;
				bytes_left -= chunk_size;
			}

			if (Length < Position) length = Position;
		}

		private void WriteToPage(byte[] buff, int buff_offset, int count, long pos)
		{
			int buff_index;
			Buffer b = GetBuffer(pos, true); // extend on a write

			buff_index = (int)(pos & Virtual.Constants.PageMask);
			System.Buffer.BlockCopy(buff, buff_offset, b.Buff, buff_index, count);
			// Marking the page dirty is what makes Flush or eviction write it back.
			b.Dirty = true;
		}

		private Buffer GetBuffer(long pos, bool extend)
		{
			// pagenum is the byte offset of the page start, not an index: 5000 & -2048 = 4096.
			long pagenum = pos & -Virtual.Constants.PageSize;
			Buffer b;

			// LRU[0] is the most recently used page, so repeated access to one page returns
			// without a hashtable lookup.
			if (Buffs.Count >= 1)
			{
				b = (Buffer)Buffs.LRU[0];
				if (b.PageNumber == pagenum)
				{
					return b;
				}
				else
				{
					b = null;
				}
			}


			if (Buffs.Lookup.Contains(pagenum))
			{
				b = (Buffer)Buffs.Lookup[pagenum];

				// Moving the hit to the front keeps the last entry the least recently used.
				int position_of_b=0;
				while ((b != (Buffer)Buffs.LRU[position_of_b]) && (position_of_b < Buffs.Count))
				{
					position_of_b++;
				}
				Buffs.LRU.RemoveAt(position_of_b);
				Buffs.LRU.Insert(0, b);

				return b;
			}

			if (Buffs.Count < Buffs.MaxBuffers) // make a new buffer
			{
				b = new Buffer();
				Buffs.Lookup.Add(pagenum, b);
				Buffs.LRU.Insert(0, b);
			}
			else // recycle entry
			{
				// The last LRU entry is the least recently used. It is written back before reuse
				// so its changes are kept, then filed under the new page.
				b = (Buffer)Buffs.LRU[Buffs.MaxBuffers-1];
				if (b.Dirty) WriteBuffer(b);
				Buffs.Lookup.Remove(b.PageNumber);
				Buffs.Lookup.Add(pagenum, b);
				Buffs.LRU.RemoveAt(Buffs.MaxBuffers-1);
				Buffs.LRU.Insert(0, b);
			}

			// New and recycled buffers alike are loaded before use.
			FillBuffer(b, pagenum, extend);

			return b;
		}

		public void Flush()
		{
			// flush all dirty buffers to disk
			for(int i=0; i<Buffs.Count; i++)
			{
				Buffer b = (Buffer)Buffs.LRU[i];
				if (b.Dirty)
				{
					WriteBuffer(b);
				}

			}
			FS.Flush();
		}

		private void WriteBuffer(Buffer b)
		{
			// Only bytes below Length are written, so the last page is trimmed: with Length 5000,
			// last = 4999, lastpage = 4096 and lastlen = 903 + 1 = 904.
			if (Length<=0) return;
			long last = Length-1;

			long lastpage = last & -Virtual.Constants.PageSize;
			int lastlen;
			if (b.PageNumber == lastpage)
			{
				lastlen = (int)(last & Virtual.Constants.PageMask)+1; 
			}
			else
			{
				lastlen = (int)Virtual.Constants.PageSize; 
			}

			byte[] cbuff = new byte[Virtual.Constants.PageSize];

			// The seed comes from the page offset via ClearStart, the same value FillBuffer uses
			// for that page.
			ulong msb = b.ClearStart;
			ulong next_msb;

			MsbClearUtil.MsbClear(b.Buff, 0, msb, cbuff, 0, out next_msb, lastlen);

			FS.Seek(b.PageNumber, SeekOrigin.Begin);
			FS.Write(cbuff, 0, lastlen);
			FlushCounter++;
			b.Dirty = false;

			if (FlushCounter >= 20)
			{
				FS.Flush();
				FlushCounter = 0;
			}
		}

		private void FillBuffer(Buffer b, long pagenum, bool extend)
		{
			// PageNumber is set before the empty-file check, so the buffer is keyed to its page
			// even when nothing is loaded.
			b.PageNumber = pagenum & -Virtual.Constants.PageSize;

			if (Length<=0) return;
			long last = Length-1;

			long lastpage = last & -Virtual.Constants.PageSize;
			int lastlen;
			if (b.PageNumber == lastpage)
			{
				lastlen = (int)(last & Virtual.Constants.PageMask)+1; 
			}
			else
			{
				lastlen = (int)Virtual.Constants.PageSize; 
			}

			// Pages starting at or beyond the file's current size on disk are zero-filled instead
			// of read. Bytes in the last page past lastlen are also zeroed.
			if (b.PageNumber < FS.Length) // if we are not beyond the end of the file
			{
				byte[] cbuff = new byte[Virtual.Constants.PageSize];

				
				FS.Seek(b.PageNumber, SeekOrigin.Begin);
				FS.Read(cbuff, 0, lastlen);

				ulong msb = b.ClearStart;
				ulong next_msb;

				MsbClearUtil.MsbSet(cbuff, 0, msb, b.Buff, 0, out next_msb, lastlen);

				if (lastlen < Virtual.Constants.PageSize)
				{
					for(int i=lastlen; i<Virtual.Constants.PageSize; i++)
					{
						b.Buff[i] = 0;
					}
				}
			}
			else //pad the buffer with zeros
			{
				for(int i=0; i<Virtual.Constants.PageSize; i++)
				{
					b.Buff[i] = 0;
				}
			}
		}


		#region private classes

		/// <summary>
		/// PageNumber holds the byte offset of the page start; Dirty marks changes not yet written.
		/// </summary>
		private class Buffer
		{
			public byte[] Buff;
			public long PageNumber;
			public bool Dirty;

			public Buffer()
			{
				Buff = new byte[Virtual.Constants.PageSize];
				PageNumber = 0;
				Dirty = false;
			}

			public ulong ClearStart
			{
				get
				{
					long temp;
					unchecked
					{
						// The seed is the page offset XORed with a fixed constant, so each page
						// offset gives its own seed.
						temp = PageNumber ^ 8970948187492975590L;
					}
					return (ulong)temp;
				}
			}
		}

		/// <summary>
		/// Lookup maps a page offset to its buffer, and LRU orders the same buffers from most to
		/// least recently used. GetBuffer keeps both holding the same set, capped at MAX_BUFFERS.
		/// </summary>
		private class Buffers
		{
			public const int MAX_BUFFERS = 8;

			public System.Collections.Hashtable Lookup;
			public System.Collections.ArrayList LRU;

			public Buffers()
			{
				Lookup = new System.Collections.Hashtable();
				LRU = new System.Collections.ArrayList();
			}

			public int Count
			{
				get {return LRU.Count;}
			}

			public int MaxBuffers
			{
				get {return MAX_BUFFERS;}
			}
		}
		#endregion
	}
	#endregion

}
