using System;

namespace Virtual {
    /// <summary>
    /// Summary description for VirtualByteArray.
    /// </summary>
    public class VirtualByteArray { 

		private int Levels; /* The number of levels in the page table tree. */

		private long TotalSize; /* The total size of the virtual byte array. */
		private long Size; /* The amount of the virtual byte array that has 
							 * actually been addressed */

		private int allocatedPages; /* The number of pages currently allocated in 
									   the virtual byte array */
		private int maxPages; /* The maximum number of pages that the virtual 
							   array may allocate before swapping old ones out. 
							   If set to -1 then there is no maximum. */
		
		private Random rand; /* A random number generator, used when a page is removed 
							  to pick which one */

		private System.Collections.ArrayList pageList;

		private int currentGetPage;

		private BytePageTable TopPageTable;

        public VirtualByteArray() {
			Levels = 1;
			TotalSize = Constants.PageTableSize * Constants.PageSize;
			TopPageTable = new BytePageTable();	 
			allocatedPages = 0;

			pageList = new System.Collections.ArrayList();

			maxPages = -1;
			rand = new Random();
			currentGetPage = 0;
        }

		public VirtualByteArray(int maxpages) {
			Levels = 1;
			TotalSize = Constants.PageTableSize * Constants.PageSize;
			TopPageTable = new BytePageTable();	 
			allocatedPages = 0;

			pageList = new System.Collections.ArrayList();

			maxPages = maxpages;
			rand = new Random();
			currentGetPage = 0;
        }

        public byte this[int i] {
			/* Indexer for accessing individual bytes.  This is definitely the 
			 * slowest way to access bytes from the array.  Use it only when a 
			 * trivial amount of data is being accessed. 
			 */
            get {
				BytePage newbuff;
				BytePage oldbuff;
				BytePage tpage = get_page(i,out newbuff,out oldbuff);
				return (tpage[i & Constants.PageMask]);
			}
            set {
				BytePage newbuff;
				BytePage oldbuff;
				BytePage tpage = get_page(i,out newbuff,out oldbuff);
				tpage[i & Constants.PageMask] = value;
				// Size is one past the highest index written. Reads never grow it, but they can
				// still allocate a page and evict another.
				if (i >= Size)
					Size = i + 1;				
			}
        }

		public byte GetByte(long i, out BytePage newbuff, out BytePage oldbuff) {
			BytePage tpage = get_page(i,out newbuff,out oldbuff);
			return (tpage[i & Constants.PageMask]);
		}
		 
		public void SetByte(long i, byte b, out BytePage newbuff, out BytePage oldbuff) {
			BytePage tpage = get_page(i,out newbuff,out oldbuff);
			tpage[i & Constants.PageMask] = b;
			if (i >= Size)
				Size = i + 1;				
		}
		 
		public long PageSize {
			get { return Constants.PageSize; }
		}

		public long Length {
			get { return Size; }
		}
		public int AllocatedPages { 
			get { return allocatedPages; } 
		}

		private void DeletePage(BytePage target) {
			/* This method deletes the passed page out of the page table and
			 * allows the garbage collector to remove it from memory.  It should
			 * only be called when removing pages in a random manner */

			long addr = target.Addr;
			BytePageTable ptab = TopPageTable;			
			// This must walk the same path get_page built. It assumes the tables for target.Addr
			// exist and sit under the current Levels.
			for (int iter = Levels; iter > 1; iter--) {
				long index = (addr >> (Constants.PageTableBits*(iter - 1) + Constants.PageBits)) & Constants.PageTableMask;
				ptab = (BytePageTable) ptab[index];
			}
			long ind = (addr >> Constants.PageBits) & Constants.PageTableMask; 
			ptab[ind] = null;
		}
		private BytePage get_page(long index, out BytePage newpage, out BytePage oldpage) {
			/* This method returns the BytePage object associated with a given
			 * index into the virtual byte array; if this index is outside of
			 * the array's current allocation, it makes one big enough.  It also
			 * allocates for missing pages.
			 */
			newpage = null;
			oldpage = null;
			/* Expand the array if the specified index is out of range */
			while (index >= TotalSize)
				AddTableLevel();			
			int iter;
			BytePageTable ptab = TopPageTable;
			for (iter = Levels; iter > 1; iter--) {
				// Each level consumes PageTableBits of the index above the PageBits that address
				// bytes inside a page.
				long ind = (index >> (Constants.PageTableBits*(iter - 1) + Constants.PageBits)) & Constants.PageTableMask;
				if (ptab[ind] == null)
					ptab[ind] = new BytePageTable();
				ptab = (BytePageTable) ptab[ind];
			}
			long pind = (index >> Constants.PageBits) & Constants.PageTableMask; 
			if (ptab[pind] == null) {
				newpage = new BytePage(index & (~Constants.PageMask));
				ptab[pind] = newpage;
				// Eviction and pageList tracking happen only when maxPages is positive. With the
				// default of -1, pageList stays empty, AllocatedPages stays 0 and StripFirstPage
				// returns null.
				if (maxPages > 0) {
					if (allocatedPages >= maxPages) {
						// The evicted page goes back to the caller through oldpage. Its table slot
						// is cleared, but the tables above it stay in place.
						int randindex = rand.Next(allocatedPages);
						oldpage = (BytePage) pageList[randindex];
						pageList.RemoveAt(randindex);

						DeletePage(oldpage);
						allocatedPages--;
					}
					pageList.Add(newpage);
					allocatedPages++;
				}
			}
			return ((BytePage) ptab[pind]);
		}
		private void AddTableLevel() {
			/* This method adds another level to the page table, effectively
			 * increasing the size of the array.
			 */
			BytePageTable tmp;

			tmp = TopPageTable;
			TopPageTable = new BytePageTable();
			// The old top table becomes child 0, so every address already stored keeps the same
			// path once Levels grows.
			TopPageTable[0] = tmp;

			TotalSize *= Constants.PageTableSize;
			Levels++;
		}	

		public BytePage StripFirstPage() {
			currentGetPage = -1;
			return (StripNextPage());
		}
		public BytePage StripNextPage() {
			currentGetPage++;
			if (pageList.Count > currentGetPage) {
				BytePage bp = (BytePage) pageList[currentGetPage];
				DeletePage(bp);
				// the next page moves into this place
				pageList.RemoveAt(currentGetPage--);
				allocatedPages--;
				return bp;
			}
			else
				return null;
		}		
    }
	internal class BytePageTable {
		private Object[] PageTable;

		public BytePageTable() {
			PageTable = new Object[Constants.PageTableSize];
		}
		
		public Object this[long i] {
			get {
				return PageTable[i];
			}
			set {
				PageTable[i] = value;
			}
		}
	}
	public class BytePage {		
		public byte[] Page;
		public long Addr;	    			
		public BytePage(long addr) {		
			// Addr is always the page's first index, whatever address inside the page is passed
			// in.
			Addr = addr & (~Constants.PageMask);
			Page = new byte[Constants.PageSize];
		}
		public byte this[long i] {
			get {
				return Page[i];
			}
			set {
				Page[i] = value;
			}
		}
    }
}
