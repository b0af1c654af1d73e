/*
 * Builds small PDFs byte by byte in memory, runs PdfExtractor.ExtractPdf on each through a real
 * Efs container, and checks the stored text and the title. MakePdf lays out numbered objects with
 * an exact cross reference table. OnePage supplies the fixed catalog, information, page tree,
 * page, font and content slots. Stream encodes content with FlateDecode, ASCII85Decode and
 * LZWDecode writers of its own. Extract writes the PDF to a temporary file, sends the output into
 * a new Efs file and reads it back, while some tests drive the decoding filter streams and
 * PdfContentsStream directly.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Text.RegularExpressions;
using Evbedex;
using PdfTools;
using Xunit;

namespace MidaDorSearch.Tests
{
    /// <summary>
    /// PdfExtractor.ExtractPdf writing into an Efs file as Filter.CreateTxt2File has it do,
    /// on PDFs written here.
    /// </summary>
    public class PdfExtractorTests : IDisposable
    {
        /// <summary>
        /// A standard Type1 font dictionary with no /Widths or /Encoding, so the spacing
        /// FontWidthsJoinPiecesOfAWordAndSeparateWords expects from it has to come from Helvetica's
        /// own metrics rather than from the file.
        /// </summary>
        internal const string Helvetica = "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica >>";
        /// <summary>
        /// Code page 28591 is ISO-8859-1, which maps each char 0 to 255 to the byte of the same
        /// value; this keeps StringBuilder lengths equal to byte offsets in MakePdf and lets
        /// compressed binary data pass through a string in Stream unchanged.
        /// </summary>
        static readonly Encoding Latin1 = Encoding.GetEncoding(28591);

        /// <summary>
        /// A folder unique to each instance; xUnit makes a new instance for every test, so each
        /// test gets its own folder and container.
        /// </summary>
        readonly string dir = Path.Combine(Path.GetTempPath(), "midador-pdf-" + Guid.NewGuid().ToString("N"));
        readonly Efs efs = new Efs();

        public PdfExtractorTests()
        {
            Directory.CreateDirectory(dir);
            efs.Create(Path.Combine(dir, "test.efs"));
        }

        public void Dispose()
        {
            // The container is closed first so its file is no longer held open when the folder is
            // deleted.
            efs.Close();
            Directory.Delete(dir, true);
        }

        /// <summary>The text ExtractPdf stores for the PDF, with its white space made single spaces;
        /// with heldOpen, another reader holds the file open meanwhile.</summary>
        string Extract(byte[] pdf, out bool ok, out string title, bool heldOpen = false)
        {
            // Every call overwrites the same doc.pdf, and
            // AnEmptyStreamInAContentsArrayDoesNotEndThePage reopens it by this name afterwards.
            string path = Path.Combine(dir, "doc.pdf");
            File.WriteAllBytes(path, pdf);
            EfsFileInfo info = new EfsFileInfo(efs);
            EfsStreamWriter esw = new EfsStreamWriter(efs);
            esw.Open(info);
            // When heldOpen is false the using statement holds null, which C# allows and simply
            // does not dispose; when true, a separate read stream keeps the PDF open for the whole
            // ExtractPdf call.
            using (FileStream other = heldOpen ? File.OpenRead(path) : null)
                ok = new PdfExtractor().ExtractPdf(path, esw, out title);
            esw.Close();

            EfsStreamReader reader = new EfsStreamReader(efs);
            // The reader is opened by info.Num, the number of the Efs file the writer was opened
            // on.
            reader.Open(info.Num);
            // The buffer is sized from the stored length, and n, the count actually read, bounds
            // the decoding.
            byte[] text = new byte[reader.Length];
            int n = reader.Read(text, 0, text.Length);
            reader.Close();
            // Runs of white space, including the breaks between shown strings, become one space,
            // so assertions can check whole phrases without depending on how the extractor
            // separates text pieces.
            return Regex.Replace(StandardFonts.GetWinString(text, 0, n), @"\s+", " ");
        }

        /// <summary>A PDF of these objects (numbered from 1: the catalog, then the document information),
        /// with a cross reference table that gives each one's offset (its lines end in CR LF).</summary>
        static byte[] MakePdf(params string[] objs)
        {
            // The header is 9 characters, so object 1 always starts at offset 9 and its entry
            // reads 0000000009 00000 n.
            StringBuilder pdf = new StringBuilder("%PDF-1.4\n");
            // Entry 0 heads the free list; every entry is exactly 20 bytes (ten offset digits, a
            // space, five generation digits, a space, the type letter and CR LF), which is why a
            // bare LF would not do.
            StringBuilder xref = new StringBuilder("0000000000 65535 f\r\n");
            for (int i = 0; i < objs.Length; i++)
            {
                // The offset is taken before the object is appended, so it points at its "N 0 obj"
                // line; with Latin-1 text a char count is a byte count.
                xref.Append(pdf.Length.ToString("D10") + " 00000 n\r\n");
                pdf.Append((i + 1) + " 0 obj\n" + objs[i] + "\nendobj\n");
            }
            // startxref has to give the byte offset of the xref keyword, which is where the body
            // ends.
            int start = pdf.Length;
            // /Size counts entry 0 too, so three objects give /Size 4 and the subsection "0 4";
            // /Root and /Info make object 1 the catalog and object 2 the information dictionary.
            pdf.Append("xref\n0 " + (objs.Length + 1) + "\n" + xref + "trailer\n<< /Size " + (objs.Length + 1)
                + " /Root 1 0 R /Info 2 0 R >>\nstartxref\n" + start + "\n%%EOF\n");
            return Latin1.GetBytes(pdf.ToString());
        }

        /// <summary>A one page PDF: the font is F1 (object 5), the content stream is object 6,
        /// and the other objects follow.</summary>
        internal static byte[] OnePage(string font, string content, params string[] more)
        {
            // The title's octal escape \351 is byte 233 and is expected back as "Café report"; the
            // page maps F1 to object 5 and its contents to object 6, so font and content must stay
            // in those places and extra objects start at number 7.
            List<string> objs = new List<string> { "<< /Type /Catalog /Pages 3 0 R >>", "<< /Title (Caf\\351 report) >>",
                "<< /Type /Pages /Kids [4 0 R] /Count 1 >>",
                "<< /Type /Page /Parent 3 0 R /Resources << /Font << /F1 5 0 R >> >> /Contents 6 0 R >>",
                font, content };
            objs.AddRange(more);
            return MakePdf(objs.ToArray());
        }

        /// <summary>A stream object holding the data encoded by the filters, listed in decoding order.</summary>
        internal static string Stream(string filters, string text)
        {
            byte[] data = Latin1.GetBytes(text);
            // With filters "" the split yields one empty name that matches no writer, so the text
            // is stored as is and no /Filter key is written.
            string[] names = filters.Split(' ');
            // /Filter lists filters in the order a reader decodes, so encoding runs backwards: for
            // "/ASCII85Decode /FlateDecode" the text is deflated first and the deflated bytes are
            // then put in ASCII85.
            for (int i = names.Length - 1; i >= 0; i--)
            {
                // A name with no writer here, such as /RunLengthDecode, leaves the data unencoded
                // but is still written into /Filter; BrokenPdfsDoNotStopIndexing relies on this
                // for a stream the extractor does not support.
                if (names[i] == "/FlateDecode")
                    data = Zlib(data);
                else if (names[i] == "/ASCII85Decode")
                    data = Ascii85(data);
                else if (names[i] == "/LZWDecode")
                    data = Lzw(data);
            }
            // /Length is the encoded byte count, equal to the char count of the Latin-1 string
            // that follows.
            return "<< /Length " + data.Length + (filters == "" ? "" : " /Filter [" + filters + "]") + " >>\nstream\n"
                + Latin1.GetString(data) + "\nendstream";
        }

        /// <summary>zlib: a two-byte header, then deflate data (the checksum after it is never read).</summary>
        static byte[] Zlib(byte[] data)
        {
            MemoryStream ms = new MemoryStream();
            // 0x78 0x9C is the usual zlib header for deflate with a 32K window and default
            // compression.
            ms.WriteByte(0x78);
            ms.WriteByte(0x9C);
            // leaveOpen keeps ms usable after the deflater is disposed, and that disposal at the
            // end of the using flushes the last deflate block before ToArray.
            using (DeflateStream deflate = new DeflateStream(ms, CompressionMode.Compress, true))
                deflate.Write(data, 0, data.Length);
            return ms.ToArray();
        }

        /// <summary>
        /// Each four bytes become a big-endian number written as five base-85 digits counted from
        /// '!'; a last group of n bytes is zero-padded and only its first n+1 digits kept, so "Man"
        /// gives "9jqo". All-zero groups are written in full, never as z.
        /// </summary>
        static byte[] Ascii85(byte[] data)
        {
            StringBuilder s = new StringBuilder();
            for (int i = 0; i < data.Length; i += 4)
            {
                int n = Math.Min(4, data.Length - i);
                long v = 0;
                for (int j = 0; j < 4; j++)
                    v = v * 256 + (j < n ? data[i + j] : 0);
                char[] group = new char[5];
                for (int j = 4; j >= 0; j--, v /= 85)
                    group[j] = (char)('!' + v % 85);
                s.Append(group, 0, n + 1);
            }
            // "~>" is the ASCII85 end-of-data marker.
            return Latin1.GetBytes(s + "~>");
        }

        /// <summary>LZW with 9-bit codes (enough for short data): clear-table, the codes, end-of-data.</summary>
        static byte[] Lzw(byte[] data)
        {
            // Only strings of two or more bytes enter the table; a single byte is sent as its own
            // code, 0 to 255.
            Dictionary<string, int> table = new Dictionary<string, int>();
            // Code 256 clears the table and opens the code list; 257 ends the data, so new entries
            // take codes from 258 on.
            List<int> codes = new List<int> { 256 };
            string w = "";
            foreach (byte b in data)
            {
                string wc = w + (char)b;
                // When w plus the next byte is not yet known, w's code goes out, the longer string
                // is added and matching restarts from the new byte alone; "aaa" gives 256, 97, 258
                // (for "aa"), 257.
                if (wc.Length > 1 && !table.ContainsKey(wc))
                {
                    codes.Add(w.Length == 1 ? w[0] : table[w]);
                    // table.Count is read before the insert, so the first entry gets 258, the next
                    // 259.
                    table[wc] = 258 + table.Count;
                    wc = ((char)b).ToString();
                }
                w = wc;
            }
            codes.Add(w.Length == 1 ? w[0] : table[w]);
            codes.Add(257);

            List<byte> bytes = new List<byte>();
            // Codes are packed most significant bit first; acc may shift past 32 bits, but fewer
            // than 8 bits are left pending between codes and only those are read again. Code 256
            // is 1 0000 0000, giving byte 0x80 and one pending zero bit.
            int bits = 0, acc = 0;
            foreach (int code in codes)
            {
                acc = (acc << 9) | code;
                for (bits += 9; bits >= 8; bits -= 8)
                    bytes.Add((byte)(acc >> (bits - 8)));
            }
            // The final partial byte is padded with zero bits on the right.
            if (bits > 0)
                bytes.Add((byte)(acc << (8 - bits)));
            return bytes.ToArray();
        }

        /// <summary>
        /// The same two-line page is run once per filter chain, from none to two stacked filters.
        /// </summary>
        [Theory]
        [InlineData("")]
        [InlineData("/FlateDecode")]
        [InlineData("/ASCII85Decode /FlateDecode")]
        [InlineData("/LZWDecode")]
        public void ExtractPdfStoresTheWordsInOrder(string filters)
        {
            bool ok;
            string title;
            // The second string is shown 14 units lower, and that line break has to come out as
            // white space, which Extract reduces to the single space in the expected phrase.
            string text = Extract(OnePage(Helvetica, Stream(filters,
                "BT /F1 12 Tf 72 700 Td (Harbour lights) Tj 0 -14 Td (guide the ferry home) Tj ET\n")), out ok, out title);

            Assert.True(ok);
            Assert.Contains("Harbour lights guide the ferry home", text);
            // The title comes from the information dictionary OnePage writes, its \351 escape read
            // as é.
            Assert.Equal("Caf\u00e9 report", title);
        }

        // "Hel" is 18 units wide in 12 point Helvetica, and in the font whose /Widths list codes 1 to 4
        // (H, e, l, o): "lo" follows it straight on, "there" after a gap
        [Theory]
        [InlineData(Helvetica, "(Hel) Tj 18 0 Td (lo)")]
        [InlineData("<< /Type /Font /Subtype /TrueType /BaseFont /Sans /FirstChar 1 /LastChar 4 /Widths [722 556 222 556]"
            + " /Encoding 7 0 R >>", "<010203> Tj 18 0 Td <0304>")]
        public void FontWidthsJoinPiecesOfAWordAndSeparateWords(string font, string hello)
        {
            bool ok;
            string title;
            // H, e and l are 722 + 556 + 222 = 1500 thousandths of an em, 18 units at 12 point, so
            // "lo" starts where "Hel" ends; Td moves from the line's start, so "there" begins at
            // 130 while "lo" (778 thousandths, about 9.3 units) ends near 99.3. Object 7 is the
            // Differences encoding the TrueType font names.
            string text = Extract(OnePage(font, Stream("", "BT /F1 12 Tf 72 700 Td " + hello + " Tj 40 0 Td (there) Tj ET"),
                "<< /Type /Encoding /Differences [1 /H /e /l /o] >>"), out ok, out title);

            Assert.Contains("Hello there", text);
        }

        [Fact]
        public void PredefinedEncodingsAndDifferencesGiveTheCharacters()
        {
            bool ok;
            string title;
            // F1 reads byte 233 through WinAnsiEncoding and F2 byte 149 through MacRomanEncoding;
            // F3 has only the Differences in object 8, so codes 1 to 5 map to r, é, s, u, m and
            // <010203040502> spells résumé. The information dictionary is empty here.
            string text = Extract(MakePdf("<< /Type /Catalog /Pages 3 0 R >>", "<<>>",
                "<< /Type /Pages /Kids [4 0 R] /Count 1 >>",
                "<< /Type /Page /Parent 3 0 R /Resources << /Font << /F1 5 0 R /F2 6 0 R /F3 7 0 R >> >> /Contents 9 0 R >>",
                "<< /Type /Font /Subtype /Type1 /BaseFont /Times-Roman /Encoding /WinAnsiEncoding >>",
                "<< /Type /Font /Subtype /Type1 /BaseFont /Times-Roman /Encoding /MacRomanEncoding >>",
                "<< /Type /Font /Subtype /Type1 /BaseFont /Times-Roman /Encoding 8 0 R >>",
                "<< /Type /Encoding /Differences [1 /r /eacute /s /u /m] >>",
                Stream("", "BT /F1 12 Tf 72 700 Td (caf\\351) Tj /F2 12 Tf 0 -20 Td (na\\225ve) Tj"
                    + " /F3 12 Tf 0 -20 Td <010203040502> Tj ET")), out ok, out title);

            Assert.Contains("caf\u00e9 na\u00efve r\u00e9sum\u00e9", text);
        }

        [Fact]
        public void NestedParenthesesAndShowArraysThatBeginWithAHexStringAreReadWhole()
        {
            bool ok;
            string title;
            // A literal string may hold balanced parentheses without escapes, so "(nested)" is
            // part of the string; the TJ array mixes a hex string, kerning numbers and literal
            // strings.
            string text = Extract(OnePage(Helvetica, Stream("",
                "BT /F1 12 Tf 72 700 Td (a (nested) bracket) Tj 0 -14 Td (marigold) Tj"
                + " 0 -14 Td [<48656c6c6f> -250 (walrus) 120 (tusk)] TJ ET")), out ok, out title);

            Assert.Contains("a (nested) bracket marigold", text);
            // Only each piece's presence is checked, not how the kerning numbers join or separate
            // them.
            Assert.Contains("Hello", text);
            Assert.Contains("walrus", text);
            Assert.Contains("tusk", text);
        }

        [Fact]
        public void StringsShownWithNoFontOrAFontThatFailedToLoadAreRead()
        {
            bool ok;
            string title;
            // F1 lists widths but not the codes they start from, so it does not load
            string text = Extract(OnePage("<< /Type /Font /Subtype /TrueType /BaseFont /Odd /Widths [500 500] >>", Stream("",
                "BT 72 700 Td (puffin) Tj 0 -20 Td <676f6f7365> Tj 0 -20 Td (tern\\163 \\62nd) Tj"
                + " /F1 12 Tf 0 -20 Td (wren) Tj ET")), out ok, out title);

            // ExtractPdf still reports success though F1 failed to load.
            Assert.True(ok);
            Assert.Contains("puffin goose terns 2nd wren", text);
        }

        [Fact]
        public void AFileThatAnotherProgramHasOpenIsRead()
        {
            bool ok;
            string title;
            string text = Extract(OnePage(Helvetica, Stream("", "BT /F1 12 Tf 72 700 Td (shared) Tj ET")), out ok, out title, true);

            Assert.True(ok);
            Assert.Contains("shared", text);
        }

        [Fact]
        public void AnEmptyStreamInAContentsArrayDoesNotEndThePage()
        {
            bool ok;
            string title;
            // /Contents is an array of three streams, the middle one empty and the last deflated,
            // so reading has to go on past an empty stream and change filters between streams.
            byte[] pdf = MakePdf("<< /Type /Catalog /Pages 3 0 R >>", "<<>>",
                "<< /Type /Pages /Kids [4 0 R] /Count 1 >>",
                "<< /Type /Page /Parent 3 0 R /Resources << /Font << /F1 5 0 R >> >> /Contents [6 0 R 7 0 R 8 0 R] >>",
                Helvetica,
                Stream("", "BT /F1 12 Tf 72 700 Td (kingfisher) Tj ET\n"),
                Stream("", ""),
                Stream("/FlateDecode", "BT /F1 12 Tf 72 680 Td (heron) Tj ET\n"));
            string text = Extract(pdf, out ok, out title);
            Assert.Contains("kingfisher heron", text);

            // the contents read as one stream, which keeps giving end of data once it is read
            string path = Path.Combine(dir, "doc.pdf");
            PdfExtractor extractor = new PdfExtractor();
            // Open is given null as its second argument and still succeeds; it parses the file so
            // that PdfContentsStream can start from the extractor's Position.
            Assert.True(extractor.Open(path, null, out title));
            // The +1 puts Position just past "[", at the first reference, since a Latin-1 index
            // equals the byte offset.
            extractor.Position = Latin1.GetString(pdf).IndexOf("[6 0 R") + 1;
            PdfContentsStream contents = new PdfContentsStream(extractor);
            List<byte> bytes = new List<byte>();
            for (int b; (b = contents.ReadByte()) >= 0; )
                bytes.Add((byte)b);
            // The expected bytes are the two non-empty streams end to end, with nothing inserted
            // between them and nothing from the empty one.
            Assert.Equal("BT /F1 12 Tf 72 700 Td (kingfisher) Tj ET\nBT /F1 12 Tf 72 680 Td (heron) Tj ET\n",
                Latin1.GetString(bytes.ToArray()));
            // Past the end both ReadByte and PeekByte keep returning -1.
            Assert.Equal(-1, contents.ReadByte());
            Assert.Equal(-1, contents.PeekByte());
        }

        [Fact]
        public void LzwDecodesZeroBytesAndAPeekedByteIsReadAgain()
        {
            // The data holds zero bytes and repeats "(a\0b)" three times, so table codes for
            // multi-byte strings with zero bytes inside are emitted and decoded.
            byte[] data = Latin1.GetBytes("BT\0(a\0b)\0(a\0b)\0(a\0b) Tj");
            FilterStream lzw = new LZWFilterStream(new FilterStream(new MemoryStream(Lzw(data))));

            // PeekByte gives 'B' without consuming it: the Read that follows still returns every
            // byte from 'B' on.
            Assert.Equal('B', lzw.PeekByte());
            byte[] bytes = new byte[100];
            Assert.Equal(data.Length, lzw.Read(bytes, 0, 100));
            Assert.Equal(Latin1.GetString(data), Latin1.GetString(bytes, 0, data.Length));
        }

        [Fact]
        public void Ascii85DecodesZGroupsWhiteSpaceAndAShortLastGroup()
        {
            // "z" stands for four zero bytes, the space and newline are skipped, "9jqo^" is a full
            // group for "Man " and the short group "9jqo" before ~> gives "Man": 4 + 4 + 3 = 11.
            FilterStream a85 = new Ascii85FilterStream(new FilterStream(new MemoryStream(Latin1.GetBytes("z 9jqo^\n9jqo~>"))));
            byte[] bytes = new byte[20];

            Assert.Equal(11, a85.Read(bytes, 0, 20));
            Assert.Equal("\0\0\0\0Man Man", Latin1.GetString(bytes, 0, 11));
        }

        [Fact]
        public void BrokenPdfsDoNotStopIndexing()
        {
            bool ok;
            string title;

            // a page whose filter is not supported is left out, the next page is still read
            string text = Extract(MakePdf("<< /Type /Catalog /Pages 3 0 R >>", "<<>>",
                "<< /Type /Pages /Kids [4 0 R 5 0 R] /Count 2 >>",
                "<< /Type /Page /Parent 3 0 R /Resources << /Font << /F1 6 0 R >> >> /Contents 7 0 R >>",
                "<< /Type /Page /Parent 3 0 R /Resources << /Font << /F1 6 0 R >> >> /Contents 8 0 R >>",
                Helvetica,
                Stream("/RunLengthDecode", "BT /F1 12 Tf 72 700 Td (first page) Tj ET"),
                Stream("", "BT /F1 12 Tf 72 700 Td (second page) Tj ET")), out ok, out title);
            // ok stays true although one of the two pages could not be read.
            Assert.True(ok);
            Assert.Contains("second page", text);

            // every offset in the cross reference points six bytes short of its object
            byte[] pdf = OnePage(Helvetica, Stream("", "BT /F1 12 Tf 72 700 Td (lost) Tj ET"));
            byte[] shifted = new byte[pdf.Length + 6];
            Latin1.GetBytes("%junk\n").CopyTo(shifted, 0);
            pdf.CopyTo(shifted, 6);
            Extract(shifted, out ok, out title);
            // With every offset wrong ExtractPdf reports failure; the text it stored is not
            // checked.
            Assert.False(ok);
        }
    }
}
