/*
 * Exercises the index's on-disk pieces in a temporary folder of the instance's own: ClearFileBlock
 * pages written, reread and reopened, Efs files written and read through EfsStreamWriter and
 * EfsStreamReader, Efs.Compress after deletions, FileInfoDB read back with a large length, and
 * containers whose header bytes are altered by EditHeader before reopening. Container, WriteFile
 * and ReadFile are shared helpers. Most tests close and reopen the container, so they check what
 * reached the file rather than what an open instance holds. Tests in the same xUnit collection do
 * not run in parallel, which matters since one test swaps the static Constants.sApplicationData.
 */
using System;
using System.IO;
using System.Text;
using Evbedex;
using Xunit;

namespace MidaDorSearch.Tests
{
    /// <summary>
    /// The index's store on disk: the block file under the databases and the Efs, the Efs container
    /// of the filtered texts, and the info database of the indexed files, in a folder of the class's own.
    /// </summary>
    [Collection("registry")]
    public class StorageTests : IDisposable
    {
        /// <summary>
        /// Page is the chunk size the block-file test writes, seeks and counts in.
        /// </summary>
        const int Page = 2048, Table = 25 * 8192;
        /// <summary>
        /// Unique per instance, and xUnit makes one instance per test.
        /// </summary>
        readonly string dir = Path.Combine(Path.GetTempPath(), "midador-store-" + Guid.NewGuid().ToString("N"));

        public StorageTests()
        {
            Directory.CreateDirectory(dir);
        }

        public void Dispose()
        {
            Directory.Delete(dir, true);
        }

        [Fact]
        public void ABlockFileKeepsWhatWasWrittenOnceClosed()
        {
            // nine pages through its eight buffers, then the ninth page again after another page was read
            string path = Path.Combine(dir, "pages.il");
            ClearFileBlock file = new ClearFileBlock(path, FileMode.Create);
            // Page p is filled with p + 1, values 1 to 9, so any byte tells which page it came
            // from.
            for (int p = 0; p < 9; p++)
            {
                byte[] page = new byte[Page];
                for (int i = 0; i < Page; i++)
                    page[i] = (byte)(p + 1);
                file.Write(page, 0, Page);
            }
            file.Position = Page;
            file.ReadByte();
            file.Position = 8 * Page;
            // This overwrites only the first byte of page 8, at offset 16384.
            file.Write(new byte[] { 0xAA }, 0, 1);
            file.Close();

            file = new ClearFileBlock(path, FileMode.Open);
            // 9 × 2048 = 18432: rewriting a byte inside page 8 leaves the length the nine writes
            // set.
            Assert.Equal(9 * Page, file.Length);
            for (int p = 0; p < 9; p++)
            {
                file.Position = p * Page;
                // For p = 8 the first byte is the rewritten 0xAA and the second still 9; every
                // other page reads p + 1 twice.
                Assert.Equal(p == 8 ? 0xAA : p + 1, file.ReadByte());
                Assert.Equal(p + 1, file.ReadByte());
            }
            file.Close();

            // written a byte at a time only
            path = Path.Combine(dir, "bytes.il");
            file = new ClearFileBlock(path, FileMode.Create);
            foreach (char c in "tide")
                file.WriteByte((byte)c);
            file.Close();
            file = new ClearFileBlock(path, FileMode.Open);
            // Four single bytes, less than one page, reopen with length 4 rather than a padded
            // page.
            Assert.Equal(4, file.Length);
            foreach (char c in "tide")
                Assert.Equal(c, file.ReadByte());
            file.Close();
        }

        Efs Container(out string path)
        {
            // path is handed back so callers can reopen the container or edit its header after
            // closing it.
            path = Path.Combine(dir, "test.efs");
            Efs efs = new Efs();
            efs.Create(path);
            return efs;
        }

        static void WriteFile(Efs efs, int num, string text)
        {
            EfsStreamWriter writer = new EfsStreamWriter(efs);
            // Open returning false fails the test at once.
            Assert.True(writer.Open(num));
            writer.Write(text);
            writer.Close();
        }

        static string ReadFile(Efs efs, int num)
        {
            EfsStreamReader reader = new EfsStreamReader(efs);
            Assert.True(reader.Open(num));
            // Exactly the stored length is read; the text is ASCII, one byte per character.
            byte[] buff = new byte[reader.Length];
            reader.Read(buff, 0, buff.Length);
            reader.Close();
            return Encoding.ASCII.GetString(buff);
        }

        [Fact]
        public void AnEfsFileWrittenAsBytesKeepsItsLengthWhenClosed()
        {
            string path;
            Efs efs = Container(out path);
            EfsStreamWriter writer = new EfsStreamWriter(efs);
            Assert.True(writer.Open(1));
            byte[] text = Encoding.ASCII.GetBytes("Spring tides flood the estuary.");
            writer.Write(text, 0, text.Length);
            writer.Close();
            efs.Close();

            // Reopening checks that the byte-array Write left the right length in the file.
            efs = new Efs();
            efs.Open(path);
            Assert.Equal("Spring tides flood the estuary.", ReadFile(efs, 1));
            efs.Close();
        }

        [Fact]
        public void CompressKeepsTheFilesAndTheTableAfterALastFileWhoseNextFileWasDeleted()
        {
            string path;
            Efs efs = Container(out path);
            WriteFile(efs, 1, "first");
            WriteFile(efs, 2, "second");
            WriteFile(efs, 8193, "in the second table");
            efs.DeleteFile(8193);
            efs.Compress();                 // file 2 is last now, with the emptied second table after it
            // The length is taken with file 2 last and the emptied second table after it, the size
            // the end of the test compares against.
            long length = new FileInfo(path).Length;

            efs.DeleteFile(1);
            efs.Compress();
            // After file 1 is deleted and the container compressed again, file 2 is still the last
            // file.
            Assert.Equal(2, efs.LastFile);
            Assert.Equal("second", ReadFile(efs, 2));
            WriteFile(efs, 8194, "in the second table again");
            efs.Close();
            Assert.Equal(length, new FileInfo(path).Length);    // file 1's two blocks went, file 8194's came

            // Reopening shows both survivors are found from the file itself.
            efs = new Efs();
            efs.Open(path);
            Assert.Equal("second", ReadFile(efs, 2));
            Assert.Equal("in the second table again", ReadFile(efs, 8194));
            efs.Close();
        }

        [Fact]
        public void TheInfoDatabaseReadsBackAFileOver2GB()
        {
            string saved = Constants.sApplicationData;
            // sApplicationData is static; it is pointed at this test's folder and put back in
            // finally even when an assertion fails.
            Constants.sApplicationData = dir;
            try
            {
                string path;
                Efs efs = Container(out path);
                FileInfoDB info = new FileInfoDB();
                InfoEntry film = new InfoEntry(1, dir + "\\holiday.mpg", "Holiday");
                // 3L << 30 is 3,221,225,472 bytes, above int.MaxValue of 2,147,483,647, so a
                // 32-bit field could not hold it.
                film.lLength = 3L << 30;
                film.dtWhen = new DateTime(2024, 5, 1, 10, 30, 0);
                film.bSrcExists = true;
                info.Add(film);
                info.WriteInfo("izd", "izz", efs);              // as the builder writes it, then puts it in place
                Index.Rename("izd", "infd");
                efs.Close();

                info = new FileInfoDB();
                info.ReadInfo();
                Assert.Equal(3L << 30, info.Get(1).lLength);
                // The time is compared exactly, as set, to the minute.
                Assert.Equal(film.dtWhen, info.Get(1).dtWhen);
            }
            finally
            {
                Constants.sApplicationData = saved;
            }
        }

        /// <summary>Changes the container's header as a run that stopped midway leaves it.</summary>
        static void EditHeader(string path, Action<byte[]> edit)
        {
            ClearFileBlock file = new ClearFileBlock(path, FileMode.Open);
            byte[] header = new byte[42];
            file.Read(header, 0, 42);
            edit(header);
            // Read left Position at 42, so it is reset to 0 and the same 42 bytes are overwritten.
            file.Position = 0;
            file.Write(header, 0, 42);
            file.Close();
        }

        [Fact]
        public void AContainerLeftByAStoppedRunOpensForWritingWithItsLastFile()
        {
            string path;
            Efs efs = Container(out path);
            WriteFile(efs, 1, "first");
            WriteFile(efs, 2, "second");
            efs.Close();

            // a compress stopped between two moves: the compressing flag alone is set
            EditHeader(path, h => h[5] |= 0x02);
            efs = new Efs();
            efs.Open(path);
            // Writing file 3 after reopening shows the container still opens for writing with that
            // bit set.
            WriteFile(efs, 3, "third");
            efs.Close();

            // a header with a first file but no last file: the last is found, and a new file follows it
            EditHeader(path, h => EfsUtil.ITBA(-1, h, 10));
            efs = new Efs();
            efs.Open(path);
            Assert.Equal(3, efs.LastFile);
            WriteFile(efs, 4, "fourth");
            efs.Close();
            // The edit is repeated after file 4 is added, so recovery must also find a file
            // written after an earlier recovery, and file 3 must still read back.
            EditHeader(path, h => EfsUtil.ITBA(-1, h, 10));
            efs = new Efs();
            efs.Open(path);
            Assert.Equal(4, efs.LastFile);
            Assert.Equal("third", ReadFile(efs, 3));
            efs.Close();
        }
    }
}
