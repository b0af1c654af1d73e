/*
 * Stores a virtual byte array's pages in a ClearFileBlock, in a region starting at the first page
 * boundary at or after the block's length at construction. Virtual.VirtualByteArray keeps the
 * pages in memory and reports, through out parameters, pages that must be written out or filled
 * in. The indexer does that I/O against the block and then repeats the call. Close writes every
 * remaining page into the region.
 */
using System;

namespace Evbedex
{
	/// <summary>
	/// A virtual byte array which is backed by a ClearFileBlock.
	/// </summary>
	public class ClearFileVBA
	{
		ClearFileBlock Cfb;
		Virtual.VirtualByteArray vba;

		long vbaBase;
		int maxPages;

		public ClearFileVBA(ClearFileBlock cfb, int megabytes)
		{
			Cfb = cfb;
			Cfb.AllowSparse = true;
			// The block's length is rounded up to a page boundary: 5000 & 2047 = 904, so vbaBase =
			// 5000 + 1144 = 6144.
			vbaBase = cfb.Length;
			if ((vbaBase & Virtual.Constants.PageMask) != 0)
				vbaBase += Virtual.Constants.PageSize - (vbaBase & Virtual.Constants.PageMask);
			// Memory limit in pages: 16 MB gives 16 * 1024 * 1024 / 2048 = 8192.
			maxPages = megabytes * 1024 * 1024 / (int)Virtual.Constants.PageSize;
			vba = new Virtual.VirtualByteArray(maxPages);
		}

		public long VbaBase
		{
			get {return vbaBase;}
		}

		public long Length
		{
			get {return vba.Length;}
		}

		public void Close(GUI.FHStatusBarUpdateEventHandler usb)
		{
			// write lookup table
			Virtual.BytePage c;
			long AllocatedPages;
			long Chunk;
			long ChunkBytesDone;
			int ChunkFrac;

			GUI.FHStatusBarInfo sb_info = new GUI.FHStatusBarInfo();

			AllocatedPages = vba.AllocatedPages;

			// Progress moves one step each time more than Chunk pages have been written. 1000
			// pages give Chunk 10 and a step every 11 pages, and 100 is reported at the end.
			Chunk = AllocatedPages / 100; ;
			ChunkBytesDone = 0;
			ChunkFrac = 0;

			if (usb != null)
			{
				sb_info.Mode = GUI.FHStatusBarMode.Progress;
				sb_info.ProgressMessage = "Writing lookup table to disk";
				sb_info.BatchTotal = 100;
				sb_info.BatchProgress = ChunkFrac;
				usb(this, sb_info);
			}

			c = vba.StripFirstPage();
			while (c != null)
			{

				// write page in (can be out of sequence ok)
				Cfb.Position = VbaBase + c.Addr;
				// Each page goes to VbaBase plus its address. The block only buffers it, so it
				// reaches disk when the block evicts, flushes or closes it.
				Cfb.Write(c.Page, 0, c.Page.Length);

				c = vba.StripNextPage();
				ChunkBytesDone++;
				if (ChunkBytesDone > Chunk)
				{
					ChunkBytesDone=0;
					ChunkFrac++;
					if (usb != null)
					{
						sb_info.BatchProgress = ChunkFrac;
						usb(this, sb_info);
					}
				}
			}
			ChunkFrac = 100;
			if (usb != null)
			{
				sb_info.BatchProgress = ChunkFrac;
				usb(this, sb_info);
			}
			Cfb.AllowSparse = false;
			Cfb = null;
		}

		public byte this[long i]
		{
			get
			{
				int value;
				long pagePosition;
				Virtual.BytePage c;
				Virtual.BytePage w;

				value = vba.GetByte(i, out c, out w);

				if (w != null) // we have written a page and we need to free up the room
				{
					Cfb.Position = VbaBase + w.Addr;
					Cfb.Write(w.Page, 0, w.Page.Length);

					Cfb.Flush();
				}
				
				if (c != null) // we have picked up a page and need to fill in the buffer
				{
					pagePosition = i & -Virtual.Constants.PageSize;

					Cfb.Position = VbaBase + pagePosition;

					Cfb.Read(c.Page, 0, c.Page.Length);

					// With the page now loaded, GetByte is called again to read the value from it.
					value = vba.GetByte(i, out c, out w);
				}

				return (byte)value;
			}

			set
			{
				long pagePosition;

				Virtual.BytePage sf;
				Virtual.BytePage w;

				vba.SetByte(i, value, out sf, out w);

				if (w != null)
				{
					Cfb.Position = VbaBase + w.Addr;
					Cfb.Write(w.Page, 0, w.Page.Length);

					Cfb.Flush();
				}

				if (sf != null)
				{
					pagePosition = i & -Virtual.Constants.PageSize;

					Cfb.Position = VbaBase + pagePosition;
	
					Cfb.Read(sf.Page, 0, sf.Page.Length);
					// The set is repeated once the page holds its stored contents, so the new byte
					// goes into the loaded page.
					vba.SetByte(i, value, out sf, out w);
				}

			}
		}

	}
}
