using System.Collections.Generic;
using Virtual;
using Xunit;

namespace MidaDorSearch.Tests
{
    /// <summary>
    /// VirtualByteArray with a page limit, as ClearFileVBA uses it: pages beyond the limit push out others,
    /// and stripping hands over every page in memory.
    /// </summary>
    public class VirtualByteArrayTests
    {
        [Fact]
        public void AStrippedArrayWithAPageLimitTakesNewPagesAgain()
        {
            // Limit of two pages; the addresses used are 2048 apart, so each SetByte lands on a
            // page of its own.
            VirtualByteArray vba = new VirtualByteArray(2);
            BytePage added, dropped;
            vba.SetByte(0, 1, out added, out dropped);
            vba.SetByte(2048, 2, out added, out dropped);

            List<long> stripped = new List<long>();
            for (BytePage page = vba.StripFirstPage(); page != null; page = vba.StripNextPage())
                stripped.Add(page.Addr);
            Assert.Equal(new long[] { 0, 2048 }, stripped);
            // Stripping empties the array, so the limit counts from zero again.
            Assert.Equal(0, vba.AllocatedPages);

            // two new pages fill the limit again; the third pushes one of them out
            vba.SetByte(4096, 3, out added, out dropped);
            vba.SetByte(6144, 4, out added, out dropped);
            // The second page still fits, so nothing is pushed out.
            Assert.Null(dropped);
            vba.SetByte(8192, 5, out added, out dropped);
            Assert.NotNull(added);
            // Which page goes is not fixed; either may.
            Assert.Contains(dropped.Addr, new long[] { 4096, 6144 });
            Assert.Equal(2, vba.AllocatedPages);
            Assert.Equal(5, vba.GetByte(8192, out added, out dropped));
        }
    }
}
