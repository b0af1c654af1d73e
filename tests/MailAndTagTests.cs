/*
 * Writes an Eudora mailbox and an ID3v2.3-tagged MP3 into a temporary folder, then checks what
 * MailFile, Builder's private mail scan and ID3Info make of them. Eudora and Frame build the files
 * byte by byte, so a test can make a .toc entry point past the end of the .mbx or mix text
 * encodings inside one tag. The constructor creates the folder and Dispose deletes it with
 * everything in it, and xUnit builds a new instance for each test.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using Evbedex;
using Xunit;

namespace MidaDorSearch.Tests
{
    /// <summary>
    /// The mail readers the builder scans mailboxes with and the filter extracts messages with,
    /// and the MP3 tag reader, over files written in a folder of the test's own.
    /// </summary>
    public class MailAndTagTests : IDisposable
    {
        /// <summary>
        /// The GUID in the name keeps this instance's folder apart from every other one.
        /// </summary>
        readonly string dir = Path.Combine(Path.GetTempPath(), "midador-mail-" + Guid.NewGuid().ToString("N"));

        /// <summary>
        /// The mailbox is written as ASCII, so each string's Length is also its byte count, and the
        /// .toc offsets and lengths depend on that.
        /// </summary>
        const string Ferry = "From ???@??? Tue Mar 04 10:15:00 2008\r\nMessage-ID: <ferry@harbour.example>\r\n\r\nThe ferry leaves at noon.\r\n";
        const string Tide = "From ???@??? Wed Mar 05 09:00:00 2008\r\nMessage-ID: <tide@harbour.example>\r\n\r\nHigh tide at six.\r\n";
        /// <summary>
        /// The send time that the .toc entry for Ferry holds as 1204625700 seconds since 1970. The
        /// asserts compare it in local time, because the reader hands dates back in local time.
        /// </summary>
        static readonly DateTime FerrySent = new DateTime(2008, 3, 4, 10, 15, 0, DateTimeKind.Utc);

        public MailAndTagTests()
        {
            Directory.CreateDirectory(dir);
        }

        public void Dispose()
        {
            Directory.Delete(dir, true);
        }

        /// <summary>
        /// An Eudora mailbox of the two messages: the .mbx and its table of contents (.toc), which gives each
        /// message's offset, length and the time it was sent in seconds since 1970 (GMT).
        /// </summary>
        string Eudora(int tideLength)
        {
            File.WriteAllText(Path.Combine(dir, "In.mbx"), Ferry + Tide, Encoding.ASCII);
            // The .toc is a 104-byte header followed by one 218-byte entry per message. Each entry
            // starts with three 4-byte integers in the machine's byte order (BitConverter):
            // offset, length and send time.
            byte[] toc = new byte[104 + 2 * 218];
            toc[102] = 2;
            // tideLength lets a test make the second entry claim more bytes than the mailbox
            // holds. 81900 s is 22 h 45 min, which takes Tue 10:15 to Wed 09:00.
            int[][] msgs = { new[] { 0, Ferry.Length, 1204625700 }, new[] { Ferry.Length, tideLength, 1204625700 + 81900 } };
            for (int i = 0; i < 2; i++)
                for (int j = 0; j < 3; j++)
                    BitConverter.GetBytes(msgs[i][j]).CopyTo(toc, 104 + 218 * i + 4 * j);
            File.WriteAllBytes(Path.Combine(dir, "In.toc"), toc);
            return Path.Combine(dir, "In.mbx");
        }

        [Fact]
        public void AnEudoraMailboxGivesEachMessageTheDateItWasSent()
        {
            // Descriptors come back in .toc order, so the first call yields the ferry message.
            MailFile mailbox = MailFile.Open(Eudora(Tide.Length));
            MailDescriptor ferry = mailbox.NextMailDescriptor(), tide = mailbox.NextMailDescriptor();
            mailbox.Close();
            Assert.Equal("ferry@harbour.example", ferry.ID);
            Assert.Equal(FerrySent.ToLocalTime(), ferry.Date);
            Assert.Equal(FerrySent.AddSeconds(81900).ToLocalTime(), tide.Date);
        }

        [Fact]
        public void AnEudoraMessageWhoseTableOfContentsRunsPastTheMailboxIsFilteredToTheMailboxEnd()
        {
            // The .toc claims 100 bytes more than remain after Ferry, so reading the claimed
            // length would run past the end of In.mbx.
            string mbx = Eudora(Tide.Length + 100);
            string txt = Path.Combine(dir, "tide.txt");
            bool filtered = false;
            // The filter runs on a thread of its own so that a read which never returns fails the
            // Join after 20 s instead of hanging the run. The background flag keeps a stuck thread
            // from holding the process open.
            Thread filter = new Thread(() => {
                MailFile mailbox = MailFile.Open(mbx);
                // The message's place is passed as "offset:length", here with the .toc's overlong
                // length.
                filtered = mailbox.Filter("tide@harbour.example", Ferry.Length + ":" + (Tide.Length + 100), txt);
                mailbox.Close();
            });
            filter.IsBackground = true;
            filter.Start();
            Assert.True(filter.Join(20000), "the filter did not return");
            Assert.True(filtered);
            // Only the bytes up to the mailbox end are written out, and they are exactly Tide's
            // text.
            Assert.Equal(Tide, File.ReadAllText(txt));
        }

        [Fact]
        public void TheMailScanKeepsTheUntitledTitleOfAMessageWithoutASubject()
        {
            string mbx = Eudora(Tide.Length);
            FileInfoDB info = new FileInfoDB();
            // GetMail is private, so it is found by its parameter types and invoked through
            // reflection, with no DatabaseWrapper.
            typeof(Builder).GetMethod("GetMail", BindingFlags.NonPublic | BindingFlags.Instance, null,
                new[] { typeof(DatabaseWrapper), typeof(FileInfoDB), typeof(string), typeof(int), typeof(int) }, null)
                .Invoke(new Builder(), new object[] { null, info, mbx, 0, 0 });

            InfoEntry ferry = info.Get("ferry@harbour.example");
            // Ferry has no Subject header, so the scan stores the Untitled title together with the
            // .toc's send time.
            Assert.Equal("Untitled", ferry.sTitle);
            Assert.Equal(FerrySent.ToLocalTime(), ferry.dtWhen);
            // as add_index does once the message is indexed
            Builder.FixTitle(ferry);
            // FixTitle replaces Untitled with the mailbox path in brackets.
            Assert.Equal("[" + mbx + "]", ferry.sTitle);
        }

        /// <summary>
        /// Builds one ID3v2.3 frame: the 4-character ID, a 4-byte big-endian size with only its low
        /// two bytes filled (so bodies must stay under 65536 bytes), two zero flag bytes, and then
        /// the body.
        /// </summary>
        static byte[] Frame(string id, byte[] body)
        {
            return Encoding.ASCII.GetBytes(id).Concat(new byte[] { 0, 0, (byte)(body.Length >> 8), (byte)body.Length, 0, 0 })
                .Concat(body).ToArray();
        }

        /// <summary>
        /// In the UTF-16 comment, encoding byte 1 and the language "eng" come first. Next is the
        /// description, which is only a byte order mark and a two-byte zero terminator. Last is the
        /// text with its own mark, in little-endian UTF-16 (Encoding.Unicode). Zero padding follows
        /// the frames.
        /// </summary>
        [Fact]
        public void AnId3CommentInUtf16IsReadAsItsText()
        {
            // an ID3v2.3 tag: the title in ISO-8859-1, a comment in UTF-16 with byte order marks and an empty description,
            // and one in ISO-8859-1 with a description
            byte[] frames = Frame("TIT2", new byte[] { 0 }.Concat(Encoding.ASCII.GetBytes("Harbour Shanty")).ToArray())
                .Concat(Frame("COMM", new byte[] { 1 }.Concat(Encoding.ASCII.GetBytes("eng")).Concat(new byte[] { 0xFF, 0xFE, 0, 0, 0xFF, 0xFE })
                    .Concat(Encoding.Unicode.GetBytes("Recorded live beside the lighthouse")).ToArray()))
                .Concat(Frame("COMM", new byte[] { 0 }.Concat(Encoding.ASCII.GetBytes("engNote\0Sung by the crew")).ToArray()))
                .Concat(new byte[64]).ToArray();
            string mp3 = Path.Combine(dir, "shanty.mp3"), txt = Path.Combine(dir, "shanty.txt");
            // The tag header is "ID3", version 3.0, no flags, then a syncsafe size of 7 bits per
            // byte. Only the last two bytes are used, so the frames must stay under 16384 bytes.
            // For example, 300 bytes gives 2 and 44, and 2·128 + 44 = 300.
            File.WriteAllBytes(mp3, Encoding.ASCII.GetBytes("ID3").Concat(new byte[] { 3, 0, 0, 0, 0, (byte)(frames.Length >> 7), (byte)(frames.Length & 0x7F) })
                .Concat(frames).Concat(new byte[512]).ToArray());

            string title;
            // The constructor reads the tag, writes the text it finds into txt and hands the title
            // back through out.
            new ID3Info(mp3, txt, out title);
            Assert.Contains("Recorded live beside the lighthouse", File.ReadAllText(txt));
            // The ISO-8859-1 comment's description and text come out joined by a space.
            Assert.Contains("Note Sung by the crew", File.ReadAllText(txt));
        }
    }
}
