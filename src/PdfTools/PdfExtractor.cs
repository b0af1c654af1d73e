/*
 * Extracts the text of a PDF file page by page and writes it to an output stream. Open searches
 * backwards from the end of the file for the trailer and cross-reference tables. It fills an
 * object-number-to-offset table, finds the root, page tree and info dictionary, and returns the
 * title. WriteToTextFile then walks the page tree: for each page it loads the fonts, decodes the
 * content streams through chained filter streams, and turns the text operators into positioned
 * TextRecs records and LayoutBoxes regions, which Dump writes box by box. All parsers share one
 * read position, taken from m_Buff or, while m_Streaming is set, from m_Stream, so most methods
 * rely on the caller having seeked first.
 */
using System;
using System.Drawing;
using System.IO;
using System.Text;
using System.Windows.Forms;
using System.Collections;
using System.Text.RegularExpressions;

using Evbedex;

namespace PdfTools
{
	/// <summary>
	/// An instance holds the state of one open document. WriteToTextFile closes and drops the
	/// source stream, so Open must run again before another extraction. The font cache and page
	/// counter set in Init carry over to that next run.
	/// </summary>
	public class PdfExtractor
	{
		/// <summary>
		/// Cleared on entry to Open and set only when Open gets through to its end.
		/// </summary>
		private bool m_Valid;
		private System.IO.FileInfo m_SourceFileInfo = null;
		private System.IO.FileInfo m_TextFileInfo = null;
		/// <summary>
		/// Closed and set to null by WriteToTextFile, and closed by ExtractPdf when an exception
		/// escapes.
		/// </summary>
		private System.IO.FileStream m_SourceStream = null;
		private EfsStreamWriter m_TextStream = null;
		/// <summary>
		/// Optional trace output; every append checks it for null, and ExtractPdf passes null.
		/// </summary>
		private RichTextBox m_TraceWindow;

		/// <summary>
		/// Random-access view of the whole source file; all positioned reads and the public
		/// Position go through it.
		/// </summary>
		private SmartBuffer m_Buff;
		/// <summary>
		/// Decoded content stream of the current page; read only while m_Streaming is true.
		/// </summary>
		private FilterStream m_Stream;

		/// <summary>
		/// Maps an object number (long) to its XrefEntry. The first entry added for a number wins,
		/// because AddXref skips numbers already present, so the section Open reads first takes
		/// precedence.
		/// </summary>
		private Hashtable m_Xref;
		private ObjRef m_RootObjRef;
		private ObjRef m_InfoObjRef;
		private ObjRef m_PagesObjRef;

		/// <summary>
		/// Font selected by the last Tf operator, or null. When set, ParsePdfString, the encoded
		/// readers and the hex decoding in TextRecs map each byte code through GetChar. Loading a
		/// new page does not clear it.
		/// </summary>
		private FontInfo m_Font;

		/// <summary>
		/// Keys that ReadDict keeps when called with loadall false; filled in Init.
		/// </summary>
		private Hashtable m_KeptDictKeys;

		/// <summary>
		/// Operand tokens collected since the last operator. WriteUnencodedStream clears it after
		/// every operator, known or not.
		/// </summary>
		private ArrayList m_Args;

		/// <summary>
		/// Cache of loaded fonts keyed by the normalized reference text, such as "12 0 R", so a
		/// font object shared by several pages is read once per instance.
		/// </summary>
		private Hashtable m_Fonts;
		private StandardFonts m_Fab14;

		/// <summary>
		/// Resource names such as /F1 mapped to FontInfo for the page being written; LoadPageFonts
		/// rebuilds it for each page.
		/// </summary>
		private Hashtable m_PageFonts;

		/// <summary>
		/// Count of page leaves met so far in tree order. It is incremented before the page is
		/// compared with the requested number, so the first page is 1.
		/// </summary>
		private int m_CurrentPageNumber;

		private int m_StreamLength;
		/// <summary>
		/// Bytes left to read. File-buffer reads subtract what they consume. Stream reads leave it
		/// alone and set it to zero only when the stream reports its end. ParsePdfString,
		/// ParsePdfAngleThing and WriteUnencodedStream loop while it is positive.
		/// </summary>
		private int m_StreamRemaining;

		private ViewerForm m_View;

		/// <summary>
		/// Number of pages whose extraction threw; WritePages gives up once it passes 100.
		/// </summary>
		private int m_Caught;

		/// <summary>
		/// Selects the source for the shared readers: true reads decoded bytes from m_Stream, false
		/// reads from m_Buff.
		/// </summary>
		private bool m_Streaming;

		/// <summary>
		/// Matches a single PDF whitespace, delimiter or NUL character. It ends symbols and
		/// operators and backs ExpectDelimiter.
		/// </summary>
		private Regex regPdfDelim = new Regex(@"[\s\(\)<>\[\]{}/%\000]");

		/// <summary>
		/// Delimiters without whitespace; ParseName pairs it with Char.IsWhiteSpace.
		/// </summary>
		private string Delimit = "[]{}<>()/%";

		/// <summary>
		/// Returns the position as the buffer reports it after the move.
		/// </summary>
		private long Seek(long p)
		{
			m_Buff.Position = p;
			return m_Buff.Position;
		}

		/// <summary>
		/// Always the file-buffer position, even while streaming. Positions in exception messages
		/// raised during stream parsing therefore point into the file, not into the decoded data.
		/// </summary>
		public long Position
		{
			get { return m_Buff.Position;  }
			set { m_Buff.Position = value; }
		}

		public bool Streaming
		{
			get { return m_Streaming;  }
			set { m_Streaming = value;  }
		}

		private long Length
		{
			get { return m_Buff.Length; }
		}

		/// <summary>
		/// Encodes the text as ASCII and searches the buffer from start, going backwards when
		/// asked. Open treats -1 as not found.
		/// </summary>
		private long Find(long start, string s, bool backwards)
		{
			return m_Buff.Find(start, Encoding.ASCII.GetBytes(s), backwards);
		}

		private long Find(string s, bool backwards)
		{
			return m_Buff.Find(Encoding.ASCII.GetBytes(s), backwards);
		}

		/// <summary>
		/// Reads one line from the decoded stream, up to but not including a CR or LF, and decodes
		/// the bytes as UTF-8. At most 4096 bytes fit in the line buffer.
		/// </summary>
		private string StreamReadLine()
		{
			const int MAX_LINE = 4096;
			byte[] b = new Byte[MAX_LINE];
			int count;

			count = 0;
			while (m_Streaming)
			{
				if (count >= MAX_LINE)
				{
					// A line that fills the buffer without a terminator throws, reporting the
					// file-buffer position.
					throw new Exception("line from stream is too long " + this.Position);
				}

				b[count] = (byte)this.ReadByte();
				if (b[count] == 13 || b[count] == 10)
				{
					break;
				}

				count++;
			}

			if (! m_Streaming) count--;

			string Line = Encoding.UTF8.GetString(b, 0, count);

			// Consumes the LF of a CR LF pair so that the next call does not return an empty line.
			if (b[count] == 13 && this.PeekByte() == 10)
			{
				this.ReadByte();
			}

			return Line;
		}

		/// <summary>
		/// In file mode the buffer reports how many bytes the line used. That count is taken from
		/// m_StreamRemaining so the budget stays in step with direct byte reads.
		/// </summary>
		private string ReadLine()
		{
			if (m_Streaming)
			{
				return StreamReadLine();
			}

			int n;
			string Line;
			Line = m_Buff.ReadLine(out n);
			m_StreamRemaining -= n;

			return Line;
		}

		/// <summary>
		/// Reads the line that starts at offset p. Open relies on the position then being at the
		/// start of the following line: it reads the startxref line and then calls ReadLine() to
		/// get the offset beneath it. Decoded data has no addressable offset, so while streaming
		/// this returns an empty string.
		/// </summary>
		private string ReadLine(long p)
		{
			if (m_Streaming)
			{
				return "";
			}

			return m_Buff.ReadLine(p);
		}

		private int PeekByte()
		{
			if (m_Streaming)
			{
				return m_Stream.PeekByte();
			}

			return m_Buff.PeekByte();
		}

		/// <summary>
		/// Consumes one byte from the active source. In file mode the remaining count drops by one
		/// per byte. In stream mode a negative result marks the end and zeroes the count.
		/// </summary>
		private int ReadByte()
		{
			int i;

			if (m_Streaming)
			{
				i = m_Stream.ReadByte();
				if (i < 0)
				{
					m_StreamRemaining = 0;
				}
			}
			else
			{
				m_StreamRemaining--;
				i = m_Buff.ReadByte();
			}

			return i;
		}

		/// <summary>
		/// Reads the byte at file offset p; returns 0 while streaming.
		/// </summary>
		private int ReadByte(long p)
		{
			if (m_Streaming)
			{
				return 0;
			}

			return m_Buff.ReadByte(p);
		}

		/// <summary>
		/// Peeks the next byte and maps it through the current font when one is set. At the end of
		/// a stream it zeroes the remaining count and returns NUL.
		/// </summary>
		private char PeekEncChar()
		{
			int i;

			if (m_Streaming)
			{
				i = m_Stream.PeekByte();
				if (i >= 0)
				{
					if (m_Font != null)
					{
						return m_Font.GetChar(i);
					}
					return Convert.ToChar(i);
				}

				m_StreamRemaining = 0;
				return '\0';
			}

			i = m_Buff.PeekByte();
			if (m_Font != null)
			{
				return m_Font.GetChar(i);
			}

			return Convert.ToChar(i);
		}

		/// <summary>
		/// Reads a byte and maps it through the current font. End of input switches streaming off
		/// and returns NUL, so later reads come from the file buffer.
		/// </summary>
		private char ReadEncChar()
		{
			int i;

			i = this.ReadByte();
			if (i < 0)
			{
				m_Streaming = false;
				m_StreamRemaining = 0;
				return Convert.ToChar(0);
			}

			if (m_Font != null)
			{
				return m_Font.GetChar(i);
			}

			return Convert.ToChar(i);
		}

		/// <summary>
		/// Peeks the next byte as a raw character with no font mapping. At the end of a stream it
		/// returns NUL, which WriteUnencodedStream uses as its stop signal.
		/// </summary>
		private char PeekChar()
		{
			int i;

			if (m_Streaming)
			{
				i = m_Stream.PeekByte();
				if (i >= 0)
				{
					return Convert.ToChar(i);
				}

				m_StreamRemaining = 0;
				return '\0';
			}

			return m_Buff.PeekChar();
		}

		/// <summary>
		/// Consumes a byte as a raw character; end of input ends streaming mode and returns NUL.
		/// </summary>
		private char ReadChar()
		{
			int i;

			i = this.ReadByte();
			if (i < 0)
			{
				m_Streaming = false;
				m_StreamRemaining = 0;
				return Convert.ToChar(0);
			}

			return Convert.ToChar(i);
		}

		/// <summary>
		/// Reads the character at file offset p. Unlike ReadChar, it does not touch the remaining
		/// count.
		/// </summary>
		private char ReadChar(long p)
		{
			int i;

			i = this.ReadByte(p);
			if (i < 0)
			{
				m_Streaming = false;
				return Convert.ToChar(0);
			}

			return Convert.ToChar(i);
		}

		/// <summary>
		/// Skips leading whitespace and returns the characters up to the next whitespace character,
		/// which is consumed. More than about 100000 characters throws. GetObjectString uses it to
		/// read a bare number object.
		/// </summary>
		private string ReadToken()
		{
			string t;
			char c;
			int count;

			count = 0;
			this.ParseWhiteSpace();
			t = "";
			while(! System.Char.IsWhiteSpace(c = this.ReadChar()))
			{
				t = t + c;
				if (count++ > 100000)
				{
					throw new Exception("stream failure while reading token");
				}
			}

			return t;	
		}

		/// <summary>
		/// Skips PDF whitespace: NUL, bytes 9 to 13 (tab, line feed, vertical tab, form feed,
		/// carriage return) and space. A negative peek at the end of a stream matches none of
		/// these, so the loop stops there.
		/// </summary>
		private void ParseWhiteSpace()
		{
			int c;
			int count;

			count = 0;
			while (((c = this.PeekByte()) == 0) || (8 < c && c < 14) || (c == 32))
			{
				if (count++ > 100000)
				{
					throw new Exception("stream failure while parsing whitespace");
				}
				this.ReadByte();
			}
		}

		/// <summary>
		/// Consumes the next byte only when it equals exp, after skipping whitespace when asked. On
		/// a mismatch nothing is consumed and false is returned.
		/// </summary>
		private bool ParseChar(char exp, bool whitespace)
		{
			char c;

			if (whitespace)
			{
				this.ParseWhiteSpace();
			}

			c = Convert.ToChar(this.PeekByte());
			if (exp == c)
			{
				this.ReadByte();
				return true;
			}

			return false;
		}

		private bool ParseChar(char exp)
		{
			return this.ParseChar(exp, false);
		}

		private bool ExpectWhiteSpace()
		{
			return Char.IsWhiteSpace(Convert.ToChar(this.PeekByte()));
		}

		/// <summary>
		/// True when the next byte is whitespace, a delimiter or NUL, meaning a keyword just
		/// matched is not the prefix of a longer word.
		/// </summary>
		private bool ExpectDelimiter()
		{
			char c;

			c = Convert.ToChar(this.PeekByte());
			return regPdfDelim.IsMatch(c.ToString());
		}

		/// <summary>
		/// Matches a keyword such as "obj" or "stream". Each character goes through Expect(char),
		/// which throws on a mismatch, so false can only come from the final delimiter check. For
		/// example, "obj" followed by "x" returns false, while "ob" followed by "x" throws. The
		/// delimiter is peeked, not consumed.
		/// </summary>
		private bool Expect(string exp, bool whitespace)
		{
			if (whitespace)
			{
				this.ParseWhiteSpace();
			}

			for (int i = 0; i < exp.Length; i++)
			{
				if (! this.Expect(exp[i]))
				{
					return false;
				}
			}

			return this.ExpectDelimiter();
		}

		private bool Expect(string exp)
		{
			return Expect(exp, false);
		}

		/// <summary>
		/// Skips whitespace and reads an unsigned run of digits into i. With no digit it returns
		/// false, sets i to 0 and consumes only the whitespace. More than about 100 digits throws,
		/// and a run beyond the Int64 range makes Convert.ToInt64 throw.
		/// </summary>
		private bool ParseLong(out long i)
		{
			char c;
			String s = "";
			int count;

			count = 0;
			i = 0;
			this.ParseWhiteSpace();
			c = this.PeekChar();
			while (Char.IsDigit(c))
			{
				this.ReadChar();
				s = s + c;
				c = PeekChar();
				if (count++ > 100)
				{
					throw new Exception("stream failure while parsing long");
				}
			}
			if (s.Length > 0)
			{
				i = Convert.ToInt64(s);
				return true;
			}

			return false;
		}

		/// <summary>
		/// Same as ParseLong, but for Int32. The out parameter doubles as the digit counter for the
		/// length guard until the final conversion overwrites it; with no digits the loop never
		/// runs and i stays 0.
		/// </summary>
		private bool ParseInt(out int i)
		{
			char c;
			String s = "";

			i = 0;
			this.ParseWhiteSpace();
			c = this.PeekChar();
			while (Char.IsDigit(c))
			{
				this.ReadChar();
				s = s + c;
				c = PeekChar();
				if (i++ > 100)
				{
					throw new Exception("stream failure while parsing int");
				}
			}
			if (s.Length > 0)
			{
				i = Convert.ToInt32(s);
				return true;
			}

			return false;
		}


		/// <summary>
		/// Consumes a literal string starting at its '(' and returns it as a new literal, with each
		/// byte mapped through the current font. Escapes are resolved here: octal codes become
		/// characters, \n, \r, \t and \f become spaces, and CR or CR LF becomes LF. Backslashes and
		/// parentheses in the result are escaped again, so TextRecs.Tj can parse the output as a
		/// literal once more.
		/// </summary>
		private string ParsePdfString()
		{
			string pstr;
			char c;
			bool escaped = false;
			int parens;
			int octal;
			int digits;
			int i;

			c = this.ReadChar();
			parens = 0;
			pstr = "(";

			octal = 0;
			digits = 0;
			// In file mode the loop also ends when the /Length budget runs out. In stream mode it
			// ends at the closing ')' or when the stream reports its end.
			while(this.m_StreamRemaining > 0)
			{
				i = this.ReadByte();
				c = Convert.ToChar(i);
				// Octal digits accumulate: \101 traces as 1, then 8, then 65, giving 'A' when no
				// font is set. After the third digit the code falls through with i set to the
				// value.
				if (escaped && (c >= '0' && c <= '7'))
				{
					octal = (octal * 8) + Convert.ToInt32(c) - Convert.ToInt32('0');
					digits++;
					if (digits == 3)
					{
						digits = 0;
						escaped = false;
						i = octal;
					}
					else
					{
						continue;
					}
				}
				else if (digits > 0)
				{
					// A one- or two-digit escape ends at the first non-octal character. Its value
					// is written out now, and a value of 0 writes nothing.
					digits = 0;
					escaped = false;
					if (octal != 0)
					{
						pstr = pstr + ((m_Font != null) ? m_Font.GetChar(octal) : Convert.ToChar(octal));
					}
				}

				// the character after a short octal escape is read as any other
				if (escaped)
				{
					// The listed escapes replace c. Any other escaped character, \b included, is
					// written as itself.
					if (c == 'n')
					{
						c = ' ';
					}
					else if (c == 'r')
					{
						c = ' ';
					}
					else if (c == 't')
					{
						c = ' ';
					}
					else if (c == 'b')
					{
						escaped = false;
					}
					else if (c == 'f')
					{
						c = ' ';
					}
					else if (c == '(')
					{
						c = '(';
					}
					else if (c == ')')
					{
						c = ')';
					}
					else if (c == '\\')
					{
						c = '\\';
					}

					i = c;
					escaped = false;
				}
				else
				{
					// An unescaped CR, alone or followed by LF, is stored as a single LF.
					if (c == '\r')
					{
						if (this.PeekChar() == '\n')
						{
							ReadChar();
						}
						c = '\n';
						i = c;
						escaped = false;
					}
					else
					{
						// A backslash starts an escape and resets the octal accumulator; nothing
						// is written for it.
						if (c == '\\')
						{
							escaped = true;
							octal = 0;
							digits = 0;
							continue;
						}
						// Parentheses are counted so that a balanced inner pair stays in the
						// string. The ')' that closes the outer level ends the loop unwritten; the
						// closing parenthesis is added after the loop.
						if (c == ')')
						{
							if (parens == 0)
							{
								break;
							}
							else
							{
								parens--;
							}
						}
						if (c == '(')
						{
							parens++;
						}
					}
				}

				// Code 0 writes nothing, so NUL bytes and \000 drop out.
				if (i != 0)
				{
					// The font may map a byte to a backslash or a parenthesis. Those get a
					// backslash so the output still parses as one literal.
					c = (m_Font != null) ? m_Font.GetChar(i) : Convert.ToChar(i);
					if (c == '\\' || c == '(' || c == ')')
					{
						pstr = pstr + '\\';
					}
					pstr = pstr + c;
				}
			}
			pstr = pstr + ')';

			return pstr;
		}

		/// <summary>
		/// Consumes a hex string and returns its raw text with both angle brackets, e.g.
		/// "&lt;48656C&gt;"; TextRecs.Tj decodes the digits later. More than about 10000 characters
		/// throws.
		/// </summary>
		private string ParsePdfHexString()
		{
			char c;
			string pstr;
			int count;

			count = 0;
			c = this.ReadChar();
			pstr = "<";
			c = this.PeekChar();
			while (c != '>')
			{
				pstr = pstr + c;
				this.ReadChar();
				c = PeekChar();
				if (count++ > 10000)
				{
					throw new Exception("stream failure while hex string");
				}
			}
			pstr = pstr + this.ReadChar();
			return pstr;
		}

		/// <summary>
		/// Consumes a name beginning with '/' and returns it with the slash, stopping before the
		/// first whitespace, delimiter or NUL. About 1000 characters is the limit.
		/// </summary>
		private string ParsePdfSymbol()
		{
			char c;
			string sym;
			int count;

			count = 0;
			c = this.ReadChar();
			sym = "/";
			c = this.PeekChar();
			while(! regPdfDelim.IsMatch(c.ToString()))
			{
				sym = sym + c;
				this.ReadChar();
				c = this.PeekChar();
				if (count++ > 1000)
				{
					throw new Exception("stream failure while parsing symbol");
				}
			}

			return sym;
		}

		/// <summary>
		/// Reads an operator up to the next whitespace, delimiter or NUL. Since '*' is no
		/// delimiter, "T*" comes back as one token.
		/// </summary>
		private string ParsePdfOperator()
		{
			char c;
			string op;
			int count;

			count = 0;
			op = "";
			c = this.PeekChar();
			while(! regPdfDelim.IsMatch(c.ToString()))
			{
				op = op + c;
				this.ReadChar();
				c = this.PeekChar();
				if (count++ > 1000)
				{
					throw new Exception("stream failure while parsing operator");
				}
			}

			return op;
		}

		/// <summary>
		/// Consumes an array such as [(Hel) -120 (lo)] and returns it as text. Literal strings are
		/// rebuilt by ParsePdfString with font mapping, hex strings and numbers are copied as
		/// parsed, and any other character, spaces included, is copied as is. A NUL, which is what
		/// PeekChar returns at the end of a stream, stops the loop without a closing bracket. More
		/// than 15000 steps throws.
		/// </summary>
		private string ParsePdfShowArray()
		{
			string pstr = "";
			char c;
			bool loop;
			int count;

			count = 0;
			c = this.ReadChar();
			pstr = "[";
			loop = true;
			while(loop)
			{
				if (count++ > 15000)
				{
					throw new Exception("show array is too long");
				}
				c = this.PeekChar();
				if (c == '(') //STRING)
				{
					pstr = pstr + this.ParsePdfString();
				}
				else if (c== '<') //P_LANGLE)
				{
					pstr = pstr + this.ParsePdfHexString();
				}
				else if (Char.IsDigit(c) || c == '-' || c == '.')//NUMBER)
				{
					pstr = pstr + this.ParsePdfNumber();
				}
				else if (c == ']') //S_RARRAY)
				{
					this.ReadChar();
					pstr = pstr + "]";
					loop = false;
				}
				else
				{
					this.ReadChar();
					if (c == 0)
					{
						loop = false;
					}
					else
					{
						pstr = pstr + c;
					}
				}
			}

			return pstr;
		}

		/// <summary>
		/// Parses a number and returns its text: an optional '-' that may be followed by
		/// whitespace, then digits, then an optional '.' and more digits. "-12.5", "-.5" and "3."
		/// are accepted; a lone "-" or "." throws "Bad number".
		/// </summary>
		private string ParsePdfNumber()
		{
			string num;
			bool dig = false;
			char c;
			int count;

			if ((c = this.PeekChar()) == '-')
			{
				c = this.ReadChar();
				this.ParseWhiteSpace();
				num = "-";
			}
			else
			{
				num = "";
			}

			count = 0;
			while(Char.IsDigit(c =this.PeekChar()))
			{
				c = this.ReadChar();
				num = num + c;
				dig = true;
				if (count++ > 100)
				{
					throw new Exception("stream failure while parsing number");
				}
			}
			if ((c = this.PeekChar()) == '.')
			{
				num = num + '.';
				this.ReadChar();
				count = 0;
				while(Char.IsDigit(c = this.PeekChar()))
				{
					c = this.ReadChar();
					num = num + c;
					dig = true;
					if (count++ > 100)
					{
						throw new Exception("stream failure while parsing number");
					}
				}
			}

			if (! dig)
			{
				throw new Exception("Bad number " + num + " " + this.Position);
			}

			return num;
		}

		/// <summary>
		/// Consumes an angle-bracketed item and returns its raw text, either a hex string or a
		/// whole dictionary. Each '&lt;' deepens the nesting and each '&gt;' closes one level after
		/// the check. In "&lt;&lt;/A 1&gt;&gt;" the first '&lt;' is consumed up front, the second
		/// raises the depth to 1, the first '&gt;' lowers it to 0 and the second '&gt;' ends the
		/// read. A backslash protects the next character, and CR or CR LF is stored as LF.
		/// </summary>
		private string ParsePdfAngleThing()
		{
			string str;
			char c;
			bool esc = false;
			int nest;
			int count;

			count = 0;
			esc = false;
			c = this.ReadChar();
			nest = 0;
			str = "<";
			while (this.m_StreamRemaining > 0)
			{
				c = this.ReadChar();
				if (c == '\r')
				{
					str = str + '\n';
					if (PeekChar() == '\n')
					{
						this.ReadChar();
					}
					esc = false;
				}
				else if (esc)
				{
					str = str + c;
					esc = false;
				}
				else if (c == '\\')
				{
					esc = true;
					str = str + c;
				}
				else if (c == '>')
				{
					str = str + c;
					if (nest == 0)
					{
						break;
					}
					nest--;
				}
				else 
				{
					if (c == '<')
					{
						nest++;
					}
					str = str + c;
				}
				if (count++ > 1000000)
				{
					throw new Exception("stream failure while parsing dictionary or hex string");
				}
			}

			return str;
		}

		/// <summary>
		/// Parses "num gen R" into an ObjRef whose offset stays 0 until LookupObject fills it from
		/// the cross-reference table. A missing 'R' throws from Expect; the throw below covers
		/// missing numbers.
		/// </summary>
		private ObjRef ParsePdfObjRef()
		{
			long num;
			int gen;

			this.ParseWhiteSpace();
			if (this.ParseLong(out num))
			{
				this.ParseWhiteSpace();
				if (this.ParseInt(out gen))
				{
					this.ParseWhiteSpace();
					if (this.Expect('R'))
					{
						return new ObjRef(num, 0, gen);
					}
				}
			}

			throw new Exception("bad object reference " + this.Position);
		}

		/// <summary>
		/// Throws when the next character is not c, reporting the character and the buffer
		/// position. It returns only true, so callers get either true or an exception.
		/// </summary>
		public bool Expect(char c, bool white)
		{
			if (! this.ParseChar(c, white))
			{
				throw new Exception("Expected character not found: " + c + " " + this.Position);
			}

			return true;
		}

		public bool Expect(char c)
		{
			return this.Expect(c, false);
		}

		/// <summary>
		/// Opens the file and reads its structure without extracting text. Returns false when the
		/// file cannot be opened or when no root or page tree is found; an encrypted document
		/// throws. On success Title holds the decoded /Title of the info dictionary, or else its
		/// /Subject, or stays empty.
		/// </summary>
		public bool Open(string Path, RichTextBox Trace, out string Title)
		{
			m_Valid = false;
			m_SourceFileInfo = new FileInfo(Path);
			m_TraceWindow = Trace;

			long xoffst;
			long linend;
			long startxref;
			long sxr_start;
			long sxr_offset;
			string s;
			long xrprev;
			Hashtable SeenXref = new Hashtable();

			long cpos;

			Title = "";

			try
			{
				m_SourceStream = null;
				// A failure to open the file returns false instead of throwing.
				m_SourceStream = m_SourceFileInfo.OpenRead();
			}
			catch
			{
				m_Valid = false;
				return false;
			}

			m_Buff = new SmartBuffer(m_SourceStream);
			m_RootObjRef = null;
			m_InfoObjRef = null;
			m_PagesObjRef = null;
			// The four keywords are found from the end backwards, each before the previous one:
			// the last %%EOF, the startxref before it, the trailer before that, and the xref table
			// before the trailer.
			linend = this.Find(this.Length - 1, "%%EOF", true);
			startxref = this.Find(linend - 1, "startxref", true);
			sxr_start = this.Find(startxref - 1, "trailer", true);
			sxr_offset = this.Find(sxr_start - 1, "xref", true);

			s = ReadLine(sxr_offset);
			if (m_TraceWindow != null)
			{
				m_TraceWindow.AppendText(s + "\n");
			}
			// The line after startxref holds the byte offset of the latest cross-reference
			// section.
			s = ReadLine(startxref);
			if (m_TraceWindow != null)
			{
				m_TraceWindow.AppendText(s + " ");
			}
			s = this.ReadLine();
			xoffst = Convert.ToInt64(s);
			if (m_TraceWindow != null)
			{
				m_TraceWindow.AppendText(xoffst.ToString() + "\n");
			}
			s = this.ReadLine(linend);
			if (m_TraceWindow != null)
			{
				m_TraceWindow.AppendText(s + "\n");
			}

			InitXref();

			// SeenXref records every table offset read, so a /Prev chain that loops back stops
			// instead of running forever.
			SeenXref.Add(sxr_offset, true);
			AddXref(sxr_offset);
			while (sxr_start != -1)
			{
				s = ReadLine(sxr_start);
				if (m_TraceWindow != null)
				{
					m_TraceWindow.AppendText(s + "\n");
				}

				// Root and Info come from the first trailer in the chain that has them, starting
				// with the last trailer in the file. Later trailers are consulted only while a
				// value is still missing.
				if (m_RootObjRef == null)
				{
					// Each lookup re-reads the trailer line first. GetDictEntry consumes the
					// dictionary up to the key it finds, so the next lookup must start again at
					// "<<".
					s = ReadLine(sxr_start);
					if (GetDictEntry("/Root", out s))
					{
						m_RootObjRef = ObjRef.FromString(s);
					}
				}

				if (m_InfoObjRef == null)
				{
					s = ReadLine(sxr_start);
					if (GetDictEntry("/Info", out s))
					{
						m_InfoObjRef = ObjRef.FromString(s);
					}
				}

				// An /Encrypt entry in any trailer of the chain aborts with an exception.
				s = ReadLine(sxr_start);
				if (GetDictEntry("/Encrypt", out s))
				{
					throw new Exception("document is encrypted");
				}

				s = ReadLine(sxr_start);
				if (GetDictEntry("/Prev", out s))
				{
					// /Prev is the offset of an older cross-reference table. After that table is
					// read, the next trailer is searched for forward from where the table ended.
					xrprev = Convert.ToInt64(s);
					if (! SeenXref.Contains(xrprev))
					{
						if (m_TraceWindow != null)
						{
							m_TraceWindow.AppendText("Prev " + xrprev.ToString() + "\n");
						}
						SeenXref.Add(xrprev, true);
						this.AddXref(xrprev);
						sxr_start = Find(Position, "trailer", false);
					}
					else
					{
						// Oops xref already scanned, get out
						sxr_start = -1;
					}
				}
				else
				{
					sxr_start = -1;
				}
			}
			// The section named by startxref is added last. Numbers already present stay as they
			// are, and a section that does not start with an "xref" line adds nothing.
			this.AddXref(xoffst);

			// Saved so that the /Info fallback below searches for a trailer from the same position
			// as the /Root fallback, after the /Pages lookup has moved elsewhere.
			cpos = this.Position;

			// Fallback when no trailer in the chain supplied /Root: the first trailer found
			// forward is used.
			if (m_RootObjRef == null)
			{
				sxr_start = Find("trailer", false);
				s = ReadLine(sxr_start);
				if (GetDictEntry("/Root", out s))
				{
					m_RootObjRef = ObjRef.FromString(s);
				}
				s = ReadLine(sxr_start);
				if (GetDictEntry("/Encrypt", out s))
				{
					throw new Exception("document is encrypted");
				}
			}

			if (m_RootObjRef == null)
			{
				return false;
			}

			if (m_TraceWindow != null)
			{
				m_TraceWindow.AppendText("Root " + m_RootObjRef.Number + " " + m_RootObjRef.Generation + "\n");
			}
			// Reads the /Pages reference from the document catalog.
			m_PagesObjRef = this.GetDictObjectRef(m_RootObjRef, "/Pages");
			if (m_PagesObjRef == null)
			{
				return false;
			}

			if (m_TraceWindow != null)
			{
				m_TraceWindow.AppendText("Pages " + m_PagesObjRef.Number + " " + m_PagesObjRef.Generation + "\n");
			}

			if (m_InfoObjRef == null)
			{
				this.Position = cpos;
				sxr_start = Find("trailer", false);
				s = ReadLine(sxr_start);
				if (GetDictEntry("/Info", out s))
				{
					m_InfoObjRef = ObjRef.FromString(s);
				}
			}

			// Look up the object ( / Info ) and get the /Title
			// if no title get the subject
			if (m_InfoObjRef != null)
			{
				// The second SeekToObject is needed because the failed /Title search left the
				// position at the end of the dictionary.
				SeekToObject(m_InfoObjRef);
				if (GetDictEntry("/Title", out Title))
				{
					// Only literal-string titles are decoded; DecodeWinString returns an empty
					// string for a hex-string title.
					Title = DecodeWinString(Title);
				}
				else
				{
					SeekToObject(m_InfoObjRef);
					if (GetDictEntry("/Subject", out Title))
					{
						Title = DecodeWinString(Title);
					}
				}
			}
			m_Valid = true;

			return m_Valid;
		}

		/// <summary>
		/// Scans a dictionary that starts at the current position (whitespace allowed before
		/// "&lt;&lt;") for key n. On a match, v gets the value text and the position is left after
		/// it; otherwise false is returned at the closing '&gt;'. Values come back as a name with
		/// its slash, an array with brackets up to the first ']', or a dictionary with balanced
		/// nested "&lt;&lt;" and "&gt;&gt;". A hex string is read by ParsePdfHexString. Anything
		/// else is taken up to the next '/' or '&gt;' and trimmed, such as "12 0 R" or "(Title)".
		/// </summary>
		private bool GetDictEntry(string n, out string v)
		{
			string e;
			char c;
			int nest;
			bool cap;
			string ignore;
			int count;

			count = 0;
			this.Expect('<', true);
			this.Expect('<');
			v = "";
			while((c = this.PeekChar()) != '>')
			{
				this.ParseName(out e);
				// cap decides whether the value is collected into v or just skipped. Skipping
				// follows the same rules, so the scan lands where the next key begins.
				cap = (e == n);
				this.ParseWhiteSpace();
				if (cap)
				{
					if ((c = this.PeekChar())== '/')
					{
						this.ParseName(out v);
					}
					else if ((c = this.PeekChar()) == '[')
					{
						v = v + this.ReadChar();
						while (this.PeekChar() != ']')
						{
							v = v + this.ReadChar();
						}

						v = v + this.ReadChar();
					}
					else if ((c = this.PeekChar()) == '<')
					{
						this.Expect('<');
						if (PeekChar() == '<')
						{
							this.Expect('<');
							v = v + "<<";
							nest = 0;
							// nest counts inner dictionaries; the loop ends only at a '>' at depth
							// zero, which is the closing ">>" of the value.
							while (nest != 0 || this.PeekChar() != '>')
							{
								if (this.PeekChar() == '<')
								{
									this.Expect('<');
									this.Expect('<');
									v = v + "<<";
									nest++;
								}
								else if (this.PeekChar() == '>')
								{
									this.Expect('>');
									this.Expect('>');
									v = v + ">>";
									nest--;
								}
								else
								{
									v = v + this.ReadChar();
								}
							}
							this.Expect('>');
							this.Expect('>');
							v = v + ">>";
						}
						else
						{
							// Hex String
							this.Position = this.Position - 1;
							v = this.ParsePdfHexString();
						}
					}
					else
					{
						while((c = this.PeekChar()) != '/' && c != '>')
						{
							v = v + this.ReadChar();
						}
						v = v.Trim();
					}
				}
				else
				{
					if ((c = this.PeekChar()) == '/')
					{
						this.ParseName(out ignore);
					}
					else if ((c = this.PeekChar()) == '[')
					{
						this.ReadChar();
						while (this.PeekChar() != ']')
						{
							this.ReadChar();
						}
						this.ReadChar();
					}
					else if ((c = this.PeekChar()) == '<')
					{
						this.Expect('<');
						if (PeekChar() == '<')
						{
							this.Expect('<');
							nest = 0;
							while (nest != 0 || this.PeekChar() != '>')
							{
								if (this.PeekChar() == '<')
								{
									this.Expect('<');
									this.Expect('<');
									nest++;
								}
								else if (this.PeekChar() == '>')
								{
									this.Expect('>');
									this.Expect('>');
									nest--;
								}
								else
								{
									this.ReadChar();
								}
							}
							this.Expect('>');
							this.Expect('>');
						}
						else
						{
							// Hex String
							this.Position = this.Position - 1;
							v = this.ParsePdfHexString();
						}
					}
					else
					{
						while((c = this.PeekChar()) != '/' && c != '>')
						{
							this.ReadChar();
						}
					}
				}
				this.ParseWhiteSpace();
				if (cap)
				{
					return true;
				}

				// Guard against a runaway scan: more than a million entries throws.
				if (count++ > 1000000)
				{
					throw new Exception("stream failure while parsing dictionary");
				}
			}

			return false;
		}

		/// <summary>
		/// Like GetDictEntry, but on a match it returns in p the file offset where the value of key
		/// n starts, after the key and its whitespace, and leaves the caller to parse the value. p
		/// is -1 when the key is absent. A '&lt;' value is always skipped as a dictionary, so a
		/// hex-string value makes Expect throw.
		/// </summary>
		private bool GetDictEntryPosition(string n, out long p)
		{
			string e;
			int nest;
			char c;
			string v;
			int count;

			count = 0;
			p = -1;
			this.Expect('<', true);
			this.Expect('<');
			while((c = this.PeekChar()) != '>')
			{
				this.ParseName(out e);
				this.ParseWhiteSpace();
				if (e == n)
				{
					p = Position;
					return true;
				}
				else if ((c = this.PeekChar()) == '/')
				{
					this.ParseName(out v);
				}
				else if ((c = this.PeekChar()) == '[')
				{
					// Skips to the first ']' without nesting.
					this.ReadChar();
					do
					{

					} while (this.ReadChar() != ']');
				}
				else if ((c = this.PeekChar()) == '<')
				{
					this.Expect('<');
					this.Expect('<');
					nest = 0;
					while (nest != 0 || this.PeekChar() != '>')
					{
						if (this.PeekChar() == '<')
						{
							this.Expect('<');
							this.Expect('<');
							nest++;
						}
						else if (this.PeekChar() == '>')
						{
							this.Expect('>');
							this.Expect('>');
							nest--;
						}
						else
						{
							this.ReadChar();
						}
					}
					this.Expect('>');
					this.Expect('>');
				}
				else
				{
					while((c = this.PeekChar()) != '/' && c != '>')
					{
						this.ReadChar();
					}
				}
				this.ParseWhiteSpace();
				if (count++ > 1000000)
				{
					throw new Exception("stream failure while getting dictionary position");
				}
			}

			return false;
		}

		/// <summary>
		/// Starts an empty cross-reference table; Open calls it before adding any section.
		/// </summary>
		private void InitXref()
		{
			m_Xref = new Hashtable();
		}

		/// <summary>
		/// Reads a classic cross-reference section at pos into m_Xref. The section must begin with
		/// an "xref" line; otherwise the position is restored and nothing is added. Each subsection
		/// header such as "0 6" is followed by that many entry lines of offset, generation and
		/// flag. For example, "0000000017 00000 n" gives offset 17, generation 0 and flag 'n' for
		/// the current number. The first line that is not a header, normally "trailer", ends the
		/// section and leaves the position at its start, where Open's forward trailer search
		/// begins.
		/// </summary>
		private void AddXref(long pos)
		{
			long p;
			bool end;
			string s;
			string[] parts;
			long num;
			long offset;
			int gen;
			char flag;
			XrefEntry xre;

			this.Position = pos;
			p = this.Position;
			s = this.ReadLine();
			if (s != "xref")
			{
				this.Position = p;
				return;
			}
			end = false;
			while(! end)
			{
				p = this.Position;
				s = this.ReadLine();
				if (Regex.IsMatch(s, @"[0-9]+ +[0-9]+"))
				{
					parts = Regex.Split(s, " +");
					num = Convert.ToInt64(parts[0]);
					// The number advances for every entry line, stored or not, so the lines stay
					// matched to their object numbers.
					for (int c = Convert.ToInt32(parts[1]); c > 0; c--)
					{
						s = this.ReadLine();
						// An entry for a number already known is read but not stored, so a section
						// read later never replaces an earlier one.
						if (! m_Xref.Contains(num))
						{
							if (Regex.IsMatch(s, @"[0-9]+ [0-9]+ [fn]?"))
							{
								parts = Regex.Split(s, " ");
								offset = Convert.ToInt64(parts[0]);
								gen = Convert.ToInt32(parts[1]);
								flag = parts[2][0];
								
								xre = new XrefEntry(num, offset, gen, flag);
								m_Xref.Add(num, xre);
							}
							else
							{
								// lots of files have blank lines let's just bail at the end
								return;
							}
						}

						num += 1;
					}

				}
				else
				{
					this.Position = p;
					end = true;
				}
			}
		}

		/// <summary>
		/// Returns an ObjRef carrying the file offset for oref. Throws when the number is not in
		/// the table, when the generation differs, or when the entry is not in use (flag other than
		/// 'n').
		/// </summary>
		private ObjRef LookupObject(ObjRef oref)
		{
			XrefEntry xre;

			if (!m_Xref.Contains(oref.Number))
			{
				throw new Exception("Object not found in cross reference: " + oref.Number + " " + oref.Generation);
			}

			xre = (XrefEntry)m_Xref[oref.Number];
			if (xre.Generation != oref.Generation)
			{
				throw new Exception("Object in cross reference has wrong generation "+ oref.Number + " " + oref.Generation + " " +  xre.Generation);
			}

			if (xre.Flag != 'n')
			{
				throw new Exception("Object in cross reference has wrong flag " + oref.Number + " " + oref.Generation + " " + xre.Flag);
			}

			return new ObjRef(xre.Number, xre.Offset, xre.Generation) ;
		}

		/// <summary>
		/// Moves to the object's offset and checks that the header there reads "num gen obj" with
		/// the same numbers, throwing otherwise. The position is left just after "obj", so callers
		/// read the object's body next.
		/// </summary>
		private ObjRef SeekToObject(ObjRef oref)
		{
			ObjRef ptr = LookupObject(oref);
			long n;
			int g;
			bool good;

			if (ptr == null)
			{
				return null;
			}

			this.Position = ptr.Offset;
			good = this.ParseLong(out n);
			// &= does not short-circuit, so each parse runs even after an earlier one failed.
			good &= this.ParseInt(out g);
			good &= this.Expect("obj", true);
			if (!good)
			{
				throw new Exception("Object validation did not find object definition: " + oref.Number + " " + oref.Generation + " " + ptr.Offset);
			}
			if (n != oref.Number)
			{
				throw new Exception("Object validation found wrong object number: " + oref.Number + " " + oref.Generation + " " + ptr.Offset + " " + n + " " + g);
			}
			if (g != oref.Generation)
			{
				throw new Exception("Object validation found wrong object generation: " + oref.Number + " " + oref.Generation + " " + ptr.Offset + " " + n + " " + g);
			}

			return ptr;
		}

		/// <summary>
		/// Reads key ename from the dictionary of object dref and parses its value as "num gen R".
		/// Returns null when the key is absent.
		/// </summary>
		private ObjRef GetDictObjectRef(ObjRef dref, string ename)
		{
			string p;

			SeekToObject(dref);
			if (GetDictEntry(ename, out p))
			{
				return ObjRef.FromString(p);
			}

			return null;
		}

		/// <summary>
		/// Skips whitespace, requires '/' (Expect throws otherwise) and returns the name with its
		/// slash, e.g. "/Font", stopping before whitespace or a delimiter. It always returns true.
		/// </summary>
		private bool ParseName(out string name)
		{
			char c;
			int count;

			count = 0;
			name = "/";
			this.Expect('/', true);
			c = this.PeekChar();
			while (!Char.IsWhiteSpace(c) && Delimit.IndexOf(c) < 0)
			{
				name = name + this.ReadChar();
				c = this.PeekChar();
				if (count++ > 1000000)
				{
					throw new Exception("stream failure while parsing name");
				}
			}

			return true;
		}

		/// <summary>
		/// Reads a dictionary at pos into a table of keys and value texts, first following a "num
		/// gen R" at pos to the referenced object. Values take the same text forms as in
		/// GetDictEntry, except that a '&lt;' value must be a dictionary. Unless loadall is set,
		/// only keys in m_KeptDictKeys are kept, and a kept key that repeats makes Hashtable.Add
		/// throw. For example, "&lt;&lt; /Length 42 /Filter /FlateDecode &gt;&gt;" gives "/Length"
		/// "42" and "/Filter" "/FlateDecode". The position ends after the closing "&gt;&gt;".
		/// </summary>
		private Hashtable ReadDict(long pos, bool loadall)
		{
			Hashtable dict;
			string ename;
			string eval;
			int nest;
			int count;
			ObjRef o;

			count = 0;
			dict = new Hashtable();
			this.Position = pos;
			if (Char.IsDigit(this.PeekChar()))
			{
				o = this.ParsePdfObjRef();
				this.SeekToObject(o);
			}
			this.Expect('<', true);
			this.Expect('<');
			while(this.PeekChar() != '>')
			{
				ename = "";
				eval = "";
				this.ParseName(out ename);
				this.ParseWhiteSpace();
				if (this.PeekChar() == '/')
				{
					this.ParseName(out eval);
				}
				else if (this.PeekChar() == '[')
				{
					eval = eval + this.ReadChar();
					while(this.PeekChar() != ']')
					{
						eval = eval + this.ReadChar();
					}
					eval = eval + this.ReadChar();
				}
				else if (this.PeekChar() == '<')
				{
					this.Expect('<');
					this.Expect('<');
					eval += "<<";
					nest = 0;
					while (nest != 0 || this.PeekChar() != '>')
					{
						if (this.PeekChar() == '<')
						{
							this.Expect('<');
							this.Expect('<');
							eval += "<<";
							nest++;
						}
						else if (this.PeekChar() == '>')
						{
							this.Expect('>');
							this.Expect('>');
							eval += ">>";
							nest--;
						}
						else
						{
							eval = eval + this.ReadChar();
						}
					}
					this.Expect('>');
					this.Expect('>');
					eval += ">>";
				}
				else
				{
					while (this.PeekChar() != '/' && this.PeekChar() != '>')
					{
						eval = eval + this.ReadChar();
					}
					eval = eval.Trim();
				}
				this.ParseWhiteSpace();
				if (m_KeptDictKeys.Contains(ename) || loadall)
				{
					dict.Add(ename, eval);
				}

				if (count++ > 1000000)
				{
					throw new Exception("stream failure while reading dictionary");
				}
			}
			this.Expect('>');
			this.Expect('>');

			return dict;
		}

		/// <summary>
		/// Reads the body of a number or array object, then restores the buffer position. Callers
		/// part-way through another parse can then carry on where they were; GetStream, for
		/// example, resolves /Length before reading the stream keyword. A number is read as one
		/// token and counts as good only if it is all digits. An array is read up to the first ']',
		/// and any other type throws.
		/// </summary>
		private bool GetObjectString(ObjRef or, out string s)
		{
			long pos;
			bool good;

			pos = m_Buff.Position;
			s = "";
			this.SeekToObject(or);
			this.ParseWhiteSpace();
			if (Char.IsDigit(this.PeekChar()))
			{
				s = ReadToken();
				good = Regex.IsMatch(s, @"^[0-9]+$");
			}
			else if (this.PeekChar() == '[')
			{
				while (this.PeekChar() != ']')
				{
					s = s + this.ReadChar();
				}
				s = s + ReadChar();
				good = true;
			}
			else
			{
				throw new Exception("Unrecognized type for object " + or.Number + " " + or.Generation);
			}

			m_Buff.Position = pos;
			return good;
		}

		/// <summary>
		/// Returns a direct array trimmed, or follows a "num gen R" reference recursively until an
		/// array is reached. Any other text throws.
		/// </summary>
		private bool ResolveToArrayString(string sin, out string sout)
		{
			ObjRef array;
			string sarr;

			sout = "";
			if (Regex.IsMatch(sin, @"^ *\["))
			{
				sout = sin.Trim();
				return true;
			}
			else if (Regex.IsMatch(sin, @"^[0-9]+ +[0-9]+ +R$"))
			{
				array = ObjRef.FromString(sin);
				if (GetObjectString(array, out sarr))
				{
					return ResolveToArrayString(sarr, out sout);
				}
				else
				{
					return false;
				}
			}

			throw new Exception("bad array string: sin" + sin);
		}

		/// <summary>
		/// Same as ResolveToArrayString, for dictionary text starting with '&lt;'.
		/// </summary>
		private bool ResolveToDictString(string sin, out string sout)
		{
			ObjRef dict;
			string sdict;

			sout = "";
			if (Regex.IsMatch(sin, @"^ *\<"))
			{
				sout = sin.Trim();
				return true;
			}
			else if (Regex.IsMatch(sin, @"^[0-9]+ +[0-9]+ +R$"))
			{
				dict = ObjRef.FromString(sin);
				if (GetObjectString(dict, out sdict))
				{
					return ResolveToDictString(sdict, out sout);
				}
				else
				{
					return false;
				}
			}

			throw new Exception("bad array string: sin" + sin);
		}

		/// <summary>
		/// Turns "42" into 42 directly, or follows "num gen R" to a number object. Signed,
		/// fractional or any other text throws.
		/// </summary>
		private bool ResolveToInt(string s, out int i)
		{
			ObjRef o;
			bool found;

			i = 0;
			if (Regex.IsMatch(s, @"^[0-9]+$"))
			{
				i = Convert.ToInt32(s);
				return true;
			}
			else if (Regex.IsMatch(s, @"^[0-9]+ +[0-9]+ +R$"))
			{
				o = ObjRef.FromString(s);
				found = this.GetObjectString(o, out s);
				if (found)
				{
					return ResolveToInt(s, out i);
				}
				else
				{
					return false;
				}
			}

			throw new Exception("bad integer string: " + s);
		}

		/// <summary>
		/// Splits array text into its whitespace-separated items: "[/ASCII85Decode /FlateDecode]"
		/// gives two names in order. Text that is not an array becomes a one-item array, and "[]"
		/// yields one empty item. Items that contain spaces, such as references, are split apart.
		/// </summary>
		public string[] SplitArray(string s)
		{
			string light;
			string[] array;

			if (! Regex.IsMatch(s, @"^[ \t\n\r]*\["))
			{
				array = new string[1];
				array[0] = s.Trim();
			}
			else
			{
				light = Regex.Replace(s, @"^[ \t\n\r]*\[", "");
				light = Regex.Replace(light, @"\][ \t\n\r]*$", "");
				array = Regex.Split(light.Trim(), @"[ \t\n\r]+");
			}

			return array;
		}

		/// <summary>
		/// Decodes a literal string such as "(Annual Report)" by dropping its first and last
		/// characters and resolving escapes, with octal codes mapped through
		/// StandardFonts.GetWinChar. Text not starting with '(' gives an empty string. \n, \r, \t
		/// and \f become spaces, while \b and unknown escapes produce nothing.
		/// </summary>
		private string DecodeWinString(string s)
		{
			string wina;
			bool esc;
			int i;
			char c, j;
			int digits;
			Byte number;

			digits = 0;
			number = 0;
			wina = "";
			if (s[0] == '(')
			{
				esc = false;
				for (i = 1; i < s.Length - 1; i++)
				{
					c = s[i];
					j = (char)0;
					if (esc)
					{
						if (c == 'n')
						{
							j = ' ';
							esc = false;
						}
						else if (c == 'r')
						{
							j = ' ';
							esc = false;
						}
						else if (c == 't')
						{
							j = ' ';
							esc = false;
						}
						else if (c == 'b')
						{
							esc = false;
						}
						else if (c == 'f')
						{
							j = ' ';
							esc = false;
						}
						else if (c == '(')
						{
							j = '(';
							esc = false;
						}
						else if (c == ')')
						{
							j = ')';
							esc = false;
						}
						else if (c == '\\')
						{
							j = '\\';
							esc = false;
						}
						else if (Char.IsDigit(c) && c != '8' && c != '9')
						{
							digits++;
							// The value is kept to one byte: \777 accumulates 7, 63 and 511, and
							// the mask turns that into 255.
							number = (Byte)(((number<<3)+(c-'0'))&0xFF);
							if (digits == 3)
							{
								j = StandardFonts.GetWinChar(number);
								esc = false;
							}
						}
						else if (digits != 0)
						{
							// A one- or two-digit code ends at this non-octal character, which is
							// consumed without being output: "\12x" gives GetWinChar(10) and no
							// 'x'.
							j = StandardFonts.GetWinChar(number);
							esc = false;
						}
						else
						{
							esc = false;
						}
					}
					else if (c == '\\')
					{
						esc = true;
						digits = 0;
						number = 0;
					}
					else
					{
						j = c;
					}

					// A j of 0 means nothing to output. Code points 0x8F and 0x90 are written as a
					// double quote.
					switch (j)
					{
						case (char)0:
							continue;
						case (char)0x8f:
						case (char)0x90:
							j = '"';
							break;
						default:
							break;
					}
					wina = wina + j;
				}
			}

			return wina;
		}


		private static float Abs(float d)
		{
			if (d < 0)
			{
				return -d;
			}

			return d;
		}

		/// <summary>
		/// Rectangle in PDF page coordinates, where y grows upwards so Top lies above Bottom. It
		/// starts inverted, with Top and Right very low and Bottom and Left very high, so the first
		/// Check calls set every edge.
		/// </summary>
		private class LayoutBox : System.IComparable
		{
			private float m_Top;
			private float m_Left;
			private float m_Bottom;
			private float m_Right;

			private int m_NumCols;
			private ArrayList m_ColBounds;
			private FlowType m_FlowType;

			public LayoutBox()
			{
				m_Top = -9E+9f;
				m_Left = 9E+9f;
				m_Bottom = 9E+9f;
				m_Right = -9E+9f;
				m_NumCols = 1;
				m_ColBounds = new ArrayList();
				m_FlowType = FlowType.Column;
			}

			public float Top
			{
				get { return m_Top;  }
				set { m_Top = value; }
			}

			public float Left
			{
				get { return m_Left;  }
				set { m_Left = value; }
			}

			public float Bottom
			{
				get { return m_Bottom;  }
				set { m_Bottom = value; }
			}

			public float Right
			{
				get { return m_Right;  }
				set { m_Right = value; }
			}

			public int NumCols
			{
				get { return m_NumCols;  }
				set { m_NumCols = value; }
			}

			public FlowType FlowType
			{
				get { return m_FlowType;  }
				set { m_FlowType = value; }
			}

			/// <summary>
			/// The Check methods only grow the box: an edge moves only when the new value lies
			/// outside it.
			/// </summary>
			public void CheckTop(float t)
			{
				if (t > m_Top)
				{
					m_Top = t;
				}
			}

			public void CheckLeft(float l)
			{
				if (l < m_Left)
				{
					m_Left = l;
				}
			}

			public void CheckBottom(float b)
			{
				if (b < m_Bottom)
				{
					m_Bottom = b;
				}
			}

			public void CheckRight(float r)
			{
				if (r > m_Right)
				{
					m_Right = r;
				}
			}

			/// <summary>
			/// Strict test: boxes that only touch, such as one with Bottom 100 and another with Top
			/// 100, do not overlap.
			/// </summary>
			public bool Overlaps(LayoutBox box2)
			{
				bool overlap;

				overlap = (this.Bottom >= box2.Top || this.Top <= box2.Bottom || this.Right <= box2.Left || this.Left >= box2.Right);
				return !overlap;
			}

			/// <summary>
			/// Edges are inclusive, so a point on the border counts as inside.
			/// </summary>
			public bool Contains(float x, float y)
			{
				return (this.Left <= x && x <= this.Right && this.Top >= y && y >= this.Bottom);
			}

			/// <summary>
			/// Grows this box to the bounding box of both.
			/// </summary>
			public void Merge(LayoutBox box2)
			{
				if (this.Top < box2.Top) this.Top = box2.Top;
				if (this.Left > box2.Left) this.Left = box2.Left;
				if (this.Bottom > box2.Bottom) this.Bottom = box2.Bottom;
				if (this.Right < box2.Right) this.Right = box2.Right;
			}

			/// <summary>
			/// Orders boxes top first, then left first at equal Top. null sorts before any box, and
			/// another type throws ArgumentException.
			/// </summary>
			public int CompareTo(object o)
			{
				if (o == null)
				{
					return 1;
				}
				else if (o.GetType() != this.GetType())
				{
					throw new System.ArgumentException();
				}

				LayoutBox a = this;
				LayoutBox b = (LayoutBox)o;

				if (a.Top > b.Top)
				{
					return -1;
				}
				else if (a.Top < b.Top)
				{
					return 1;
				}
				else if (a.Left < b.Left)
				{
					return -1;
				}
				else if (a.Left > b.Left)
				{
					return 1;
				}
				else
				{
					return 0;
				}
			}
		}

		private enum FlowType
		{
			Column,
			Table
		}

		private void DrawBoxes(LayoutBoxes boxes, float width, bool shownum)
		{
		}

		/// <summary>
		/// Groups the text runs of a page into rectangular regions. The constructor adds a first
		/// box that becomes current. For each run, LineOType either grows the current box or starts
		/// a new one.
		/// </summary>
		private class LayoutBoxes
		{
			ArrayList m_Boxes;
			LayoutBox m_CurrentBox;
			private float last_X1;
			/// <summary>
			/// Right end and baseline of the previous run; both start at 0.
			/// </summary>
			private float last_X2;
			private float last_Y;

			public LayoutBoxes()
			{
				m_Boxes = new ArrayList();
				m_CurrentBox = new LayoutBox();
				m_Boxes.Add(m_CurrentBox);
			}

			/// <summary>
			/// Starts a box covering one run: from baseline y up to y plus the font size, and from
			/// x to x plus the width.
			/// </summary>
			private void NewBox(float x, float y, float w, float fs)
			{
				m_CurrentBox = new LayoutBox();
				m_Boxes.Add(m_CurrentBox);
				m_CurrentBox.CheckTop(y + fs);
				m_CurrentBox.CheckLeft(x);
				m_CurrentBox.CheckBottom(y);
				m_CurrentBox.CheckRight(x + w);
			}

			public int Count
			{
				get { return m_Boxes.Count;  }
			}

			public LayoutBox this[int i]
			{
				get { return (LayoutBox)m_Boxes[i];  }
			}

			/// <summary>
			/// Adds a run at (x, y) with width w and font size fs. On the same baseline, a run
			/// starting less than 200 units from the previous run's end widens the current box,
			/// while a farther one, such as a second column, starts a new box. A baseline less than
			/// 20 units away extends the box down to 2 units below that baseline; anything else
			/// starts a new box. Trace, with the previous run ending at 300 on y 700: a run at x
			/// 320, y 700 widens the box, a run at y 688 lowers the bottom to 686, and a run at y
			/// 600 opens a new box.
			/// </summary>
			public void LineOType(float x, float y, float w, float fs)
			{
				float x2 = x + w;
				float top = y + fs;
				float bottom = y - 2;

				if (last_Y == y)
				{
					if (Abs(last_X2-x) < 200)
					{
						m_CurrentBox.CheckLeft(x);
						m_CurrentBox.CheckRight(x2);
					}
					else
					{
						NewBox(x, y, w, fs);
					}
				}
				else if (Abs(last_Y - y) < 20)
				{
					m_CurrentBox.CheckTop(top);
					m_CurrentBox.CheckBottom(bottom);
					m_CurrentBox.CheckLeft(x);
					m_CurrentBox.CheckRight(x2);
				}
				else
				{
					NewBox(x, y, w, fs);
				}

				last_X1 = x;
				last_X2 = x2;
				last_Y = y;
			}

			/// <summary>
			/// Merges boxes until no two overlap. A merge can grow a box into one already checked,
			/// so whole passes repeat until a pass makes no merge. After a removal j stays put,
			/// because the next box has shifted into that slot.
			/// </summary>
			public void MergeOverlaps()
			{
				bool loop;
				LayoutBox box1;
				LayoutBox box2;
				int i, j;

				if (Count < 2)
				{
					return;
				}
				loop = true;
				while (loop)
				{
					i = 0;
					loop = false;
					while (i < Count - 1)
					{
						box1 = this[i];
						j = i + 1;
						while (j < Count)
						{
							box2 = this[j];
							if (box1.Overlaps(box2))
							{
								box1.Merge(box2);
								m_Boxes.RemoveAt(j);
								loop = true;
							}
							else
							{
								j = j + 1;
							}
						}
						i = i + 1;
					}
				}
			}
		}

		/// <summary>
		/// Reads one content-stream token, choosing the parser by its first character. The token
		/// can be a number, literal string, angle-bracket item, array, operator or name, or a
		/// single backslash, apostrophe or double quote. Any other character throws with the buffer
		/// position.
		/// </summary>
		private string GetToken()
		{
			char c;
			string token;

			this.ParseWhiteSpace();
			c = this.PeekChar();
			if (c == '-' || c == '.' || Char.IsDigit(c))
			{
				token = this.ParsePdfNumber();
			}
			else if (c == '(')
			{
				token = this.ParsePdfString();
			}
			else if (c == '<')
			{
				token = this.ParsePdfAngleThing();
			}
			else if (c == '[')
			{
				token = this.ParsePdfShowArray();
			}
			else if (Char.IsLetter(c))
			{
				token = this.ParsePdfOperator();
			}
			else if (c == '/')
			{
				token = this.ParsePdfSymbol();
			}
			else if (c == '\\')
			{
				token = this.ReadChar().ToString();
			}
			else if (c == '\'')
			{
				token = this.ReadChar().ToString();
			}
			else if (c == '"')
			{
				token = this.ReadChar().ToString();
			}
			else
			{
				throw new Exception("unrecognized character " + c + " " + this.Position);
			}

			return token;
		}

		/// <summary>
		/// Interprets a content stream. Operand tokens pile up in m_Args until a token starting
		/// with a letter, apostrophe or double quote, which is taken as an operator. Text operators
		/// update trecs and show strings into trecs and boxes; other operators are ignored. Every
		/// operator clears the operands. Reading stops when the remaining count reaches zero or a
		/// NUL peek signals the end.
		/// </summary>
		private void WriteUnencodedStream(TextRecs trecs, LayoutBoxes boxes)
		{
			string token;
			float tm24;
			float tm25;
			float tmfs;

			while (m_StreamRemaining > 0)
			{
				ParseWhiteSpace();
				if (PeekChar() == '\0')
				{
					break;
				}
				token = GetToken();
				if (! (Char.IsLetter(token[0]) || token[0] == '\'' || token[0] == '"'))
				{
					m_Args.Add(token);
				}
				else
				{
					if (token == "BT")
					{
						trecs.BT();
					}
					else if (token == "ET")
					{
						trecs.ET();
					}
					else if (token == "Td")
					{
						tm24 = Convert.ToSingle((string)m_Args[0]);
						tm25 = Convert.ToSingle((string)m_Args[1]);
						trecs.Td(tm24, tm25);
					}
					else if (token == "TD")
					{
						tm24 = Convert.ToSingle((string)m_Args[0]);
						tm25 = Convert.ToSingle((string)m_Args[1]);
						trecs.TD(tm24, tm25);
					}
					else if (token == "Tm")
					{
						// Tm takes a b c d e f. e and f are the position, a is passed as the
						// horizontal scale and d as the vertical one, so "12 0 0 10 72 700 Tm"
						// sets the position to (72, 700) with scales 12 and 10.
						tmfs = Convert.ToSingle((string)m_Args[0]);
						float tmfsh = Convert.ToSingle((string)m_Args[3]);
						tm24 = Convert.ToSingle((string)m_Args[4]);
						tm25 = Convert.ToSingle((string)m_Args[5]);
						trecs.Tm(tm24, tm25, tmfsh, tmfs);
					}
					else if (token == "TL")
					{
						tmfs = Convert.ToSingle((string)m_Args[0]);
						trecs.TL(tmfs);
					}
					else if (token == "T*")
					{
						trecs.T();
					}
					else if (token == "TJ")
					{
						if (m_Args.Count > 0)
						{
							trecs.TJ((string)m_Args[0], boxes);
						}
					}
					else if (token == "Tj")
					{
						if (m_Args.Count > 0)
						{
							trecs.Tj((string)m_Args[0], 0, true, boxes);
						}
					}
					else if (token == "'")
					{
						// The apostrophe operator moves to the next line and shows its string.
						if (m_Args.Count > 0)
						{
							trecs.T();
							trecs.Tj((string)m_Args[0], 0, true, boxes);
						}
					}
					else if (token == "\"")
					{
						// The double-quote operator takes a word spacing, a character spacing and
						// a string. It sets both spacings, moves to the next line and shows the
						// string.
						if (m_Args.Count > 2)
						{
							tmfs = Convert.ToSingle((string)m_Args[0]);
							trecs.Tw(tmfs);
							tmfs = Convert.ToSingle((string)m_Args[1]);
							trecs.Tc(tmfs);
							trecs.T();
							trecs.Tj((string)m_Args[2], 0, true, boxes);
						}
					}
					else if (token == "Tf")
					{
						// Tf names a font resource such as /F1. A name not loaded for this page
						// leaves the previous font in place, both here and in trecs. m_Font also
						// drives the byte mapping of strings parsed afterwards.
						if (m_PageFonts.Contains((string)m_Args[0]))
						{
							m_Font = (FontInfo)m_PageFonts[(string)m_Args[0]];
							tmfs = Convert.ToSingle((string)m_Args[1]);
							trecs.Tf(m_Font, tmfs);
						}
					}
					else if (token == "Tc")
					{
						tmfs = Convert.ToSingle((string)m_Args[0]);
						trecs.Tc(tmfs);
					}
					else if (token == "Tw")
					{
						tmfs = Convert.ToSingle((string)m_Args[0]);
						trecs.Tw(tmfs);
					}
					else if (token == "Tz")
					{
						tmfs = Convert.ToSingle((string)m_Args[0]);
						trecs.Tz(tmfs);
					}
					else if (token == "BI")
					{
						// Inline image data is raw bytes, so the reader jumps past it up to EI
						// rather than tokenizing it.
						SkipInlineImageData();
					}
					m_Args.Clear();
				}
			}
		}

		/// <summary>
		/// Skips from just after BI to past the EI that ends an inline image. After each whitespace
		/// it checks for 'E', 'I' and another whitespace, so " EI " ends the skip while " EX" or "
		/// EIN" keep it scanning. The loop runs only while streaming, and ReadChar turns streaming
		/// off at the end of the stream.
		/// </summary>
		private void SkipInlineImageData()
		{
			while (Streaming)
			{
				char c;

				do
				{
					c = ReadChar();
				} while (!Char.IsWhiteSpace(c));

				c = PeekChar();
				if (c != 'E')
				{
					continue;
				}
				ReadChar();

				c = PeekChar();
				if (c != 'I')
				{
					continue;
				}
				ReadChar();

				c = PeekChar();
				if (Char.IsWhiteSpace(c))
				{
					ReadChar();
					return;
				}
			}
		}

		/// <summary>
		/// Prepares the stream object whose dictionary is at pos. The dictionary's /Length,
		/// resolved if indirect, sets the byte budget. After the stream keyword and its line end,
		/// the raw data is wrapped in one decoder per /Filter entry. Streaming mode is switched on
		/// before the outermost decoder is returned. An unsupported filter or a missing /Length
		/// throws.
		/// </summary>
		private FilterStream GetStream(long pos)
		{
			FilterStream f;
			Hashtable dict;
			string[] filter;

			this.ReadLine(pos);
			dict = this.ReadDict(pos, false);
			if (!dict.Contains("/Length"))
			{
				throw (new Exception("Stream dictionary does not contain /Length entry"));
			}
			// ResolveToInt may visit the length object; GetObjectString restores the position, so
			// the stream keyword is still next.
			this.ResolveToInt((string)dict["/Length"], out this.m_StreamLength);
			m_StreamRemaining = m_StreamLength;

			// The header is parsed from the file buffer, which is why streaming mode is turned on
			// only afterwards.
			ParseWhiteSpace();
			Expect("stream");
			ReadLine();

			f = new UnfilteredStream(m_Buff, m_StreamLength);
			m_Streaming = true;

			// Filters wrap in the listed order. For [/ASCII85Decode /FlateDecode], reads go
			// through Flate, which reads from ASCII85, which reads the raw bytes, so the first
			// filter listed decodes the file bytes first.
			if (dict.Contains("/Filter"))
			{
				filter = SplitArray((string)dict["/Filter"]);
				foreach(string flt in filter)
				{
					if (flt == "/FlateDecode")
					{
						f = new FlateFilterStream(f);
					} 
					else if (flt == "/ASCII85Decode")
					{
						f = new Ascii85FilterStream(f);
					}
					else if (flt == "/LZWDecode")
					{
						f = new LZWFilterStream(f);
					}
					else
					{
						throw new Exception("Unsupported filter type " + flt);
					}
				}
			}

			return f;
		}

		/// <summary>
		/// Runs the interpreter over m_Stream and then sends the shared readers back to the file
		/// buffer.
		/// </summary>
		private void WriteStream(TextRecs trecs, LayoutBoxes boxes)
		{
			this.WriteUnencodedStream(trecs, boxes);
			m_Streaming = false;
		}

		/// <summary>
		/// Reads the next "num gen R" from a Contents array at the current position and returns
		/// that object's decoded stream with streaming mode on; returns null at the closing ']'.
		/// savepos gets the position just after the reference, before the seek to the object, so
		/// the caller can come back for the next entry. The array is read through the shared
		/// readers, which use the file buffer only while m_Streaming is false. A referenced array
		/// or a non-dictionary throws.
		/// </summary>
		public FilterStream GetNextStream(out long savepos)
		{
			long cnum;
			int cgen;
			ObjRef ostream;
			FilterStream fstream = null;

			savepos = this.Position;
			this.ParseWhiteSpace();
			if (this.PeekChar() != ']')
			{
				if (! this.ParseLong(out cnum))
				{
					throw new Exception("Bad Contents array " + this.Position);
				}
				if (! this.ParseInt(out cgen))
				{
					throw new Exception("Bad Contents array " + this.Position);
				}
				this.ParseWhiteSpace();
				if (! this.ParseChar('R'))
				{
					throw new Exception("Bad Contents array " + this.Position);
				}

				ostream = new ObjRef(cnum, 0, cgen);

				savepos = this.Position;
				SeekToObject(ostream);
				this.ParseWhiteSpace();
				char c;

				c = this.PeekChar();
				if (c == '[')
				{
					throw new Exception("array of streams at " + this.Position);
				}
				else if (c == '<') // P_LANGLE
				{
					if (m_TraceWindow != null)
					{
						m_TraceWindow.AppendText("Contents stream " + ostream.Number + " " + ostream.Generation + "\n");
					}
					fstream = GetStream(this.Position);
				}
				else
				{
					throw new Exception("unsupported Contents format at " + this.Position);
				}
			}

			return fstream;
		}

		/// <summary>
		/// Parses the next "num gen R" from an array without seeking to it, and returns null at
		/// ']'. A malformed entry throws.
		/// </summary>
		private ObjRef GetNextStreamRef()
		{
			long cnum;
			int cgen;
			ObjRef ostream;

			this.ParseWhiteSpace();
			if (this.PeekChar() != ']')
			{
				if (! this.ParseLong(out cnum))
				{
					throw new Exception("Bad Stream array " + this.Position);
				}
				if (! this.ParseInt(out cgen))
				{
					throw new Exception("Bad Stream array " + this.Position);
				}
				this.ParseWhiteSpace();
				if (! this.ParseChar('R'))
				{
					throw new Exception("Bad Stream array " + this.Position);
				}

				ostream = new ObjRef(cnum, 0, cgen);
			}
			else
			{
				ostream = null;
			}

			return ostream;
		}

		/// <summary>
		/// Writes the object named by a page's /Contents. If that object is itself an array of
		/// streams, its '[' is consumed and a PdfContentsStream over this extractor reads on from
		/// there. A stream dictionary is decoded directly. Anything else throws.
		/// </summary>
		private void WriteContents(ObjRef contref, TextRecs trecs, LayoutBoxes boxes)
		{
			char c;

			this.SeekToObject(contref);
			this.ParseWhiteSpace();
			c = this.PeekChar();
			if (c == '[') //S_LARRAY)
			{
				if (m_TraceWindow != null)
				{
					m_TraceWindow.AppendText("Stream array " + contref.Number + " " + contref.Generation + "\n");
				}
				ReadChar();
				ParseWhiteSpace();
				m_Stream = new PdfContentsStream(this);
				this.WriteStream(trecs, boxes);

				return;
			}
			else if (c == '<') // P_LANGLE)
			{
				if (m_TraceWindow != null)
				{
					m_TraceWindow.AppendText("Contents stream " + contref.Number + " " + contref.Generation + "\n");
				}
				m_Stream = this.GetStream(this.Position);
				this.WriteStream(trecs, boxes);
				return;
			}

			throw new Exception("Unsupported Contents format at " + this.Position);
		}

		/// <summary>
		/// Returns the FontInfo for the font object that refstring refers to, from the cache when
		/// possible. A font with /Widths also needs /FirstChar and /LastChar; without them null
		/// comes back and nothing is cached. A font with only /BaseFont is looked up by name
		/// through StandardFonts. A newly loaded font then gets its /Encoding: an indirect encoding
		/// dictionary supplies its /Differences text, and a name selects a predefined encoding.
		/// Cached fonts skip this step.
		/// </summary>
		private FontInfo LoadFont(string symname, string refstring)
		{
			ObjRef or;
			string widtharr;
			string encodedef;
			FontInfo fi = null;
			string refnorm;

			refnorm = refstring.Trim();
			// Collapses runs of spaces so "12  0 R" and "12 0 R" share one cache entry.
			refnorm = Regex.Replace(refnorm, " +", " ");

			if (m_Fonts.Contains(refnorm))
			{
				fi = (FontInfo)m_Fonts[refnorm];
			}
			else
			{
				or = ObjRef.FromString(refnorm);
				this.SeekToObject(or);
				Hashtable htFont = ReadDict(Position, false);

				if (htFont.Contains("/Widths"))
				{
					if (!htFont.Contains("/FirstChar"))
					{
						return null;
					}

					if (!htFont.Contains("/LastChar"))
					{
						return null;
					}

					short first = Convert.ToInt16((string)htFont["/FirstChar"]);
					short last = Convert.ToInt16((string)htFont["/LastChar"]);
					if (!ResolveToArrayString((string)htFont["/Widths"], out widtharr))
					{
						throw new Exception("no widths array for " + (string)htFont["/Widths"]);
					}
					// Brackets and line ends become spaces, and runs of spaces collapse. "[ 278
					// 556\n 500.6 ]" becomes "278 556 500.6", and the count, spaces plus one, is
					// 3.
					widtharr = Regex.Replace(widtharr, @"[\n\r\[\]]", " ");
					widtharr = Regex.Replace(widtharr, " +", " ");
					widtharr = widtharr.Trim();
					int total = 1;
					for (int i = 0; i < widtharr.Length; i++)
					{
						if (widtharr[i] == ' ')
						{
							total++;
						}
					}

					ushort[] widths = new ushort[total];
					int start = 0;
					int p = 0;
					for (int i = 0; i < widtharr.Length; i++)
					{
						if (widtharr[i] == ' ')
						{
							// Each width is parsed as a Single before conversion, so fractional
							// widths round to the nearest whole value (500.6 gives 501). A
							// negative width makes the UInt16 conversion throw.
							widths[start] = Convert.ToUInt16(Convert.ToSingle(widtharr.Substring(p, i - p)));
							start++;
							p = i + 1;
						}
					}
					widths[start] = (Convert.ToUInt16(Convert.ToSingle(widtharr.Substring(p, widtharr.Length-p))));

					string widthname;

					if (htFont.Contains("/BaseFont"))
					{
						widthname = (string)htFont["/BaseFont"];
						// Drops the leading slash, so /Helvetica becomes Helvetica.
						widthname = widthname.Substring(1, widthname.Length  - 1);
					}
					else
					{
						widthname = null;
					}

					fi = m_Fab14.FontInfo(symname, widthname, first, last, false, 0, widths);

					// The cached object is the same one that receives its encoding below.
					m_Fonts.Add(refnorm, fi);
				}
				else if (htFont.Contains("/BaseFont"))
				{
					string font;

					font = (string)htFont["/BaseFont"];
					font = font.Substring(1, font.Length - 1);
					fi = m_Fab14.FontInfo(symname, font);
					if (fi != null)
					{
						m_Fonts.Add(refnorm, fi);
					}
				}

				if (fi != null)
				{
					if (htFont.Contains("/Encoding"))
					{
						string enctext = (string)htFont["/Encoding"];

						// A value beginning with a digit is taken as a reference to an encoding
						// dictionary; one beginning with '/' is a predefined encoding name.
						if (Regex.IsMatch(enctext, @"^ *[0-9]"))
						{
							or = ObjRef.FromString((string)htFont["/Encoding"]);
							SeekToObject(or);
							if (GetDictEntry("/Differences", out encodedef))
							{
								m_Fab14.SetEncoding(fi, encodedef);
							}
						}
						else if (Regex.IsMatch(enctext, @"^/"))
						{
							fi.UsePredefinedEncoding(enctext);
						}
					}
				}
			}

			return fi;
		}

		/// <summary>
		/// Rebuilds m_PageFonts from the /Font entry of the page's own /Resources. Without
		/// /Resources the page gets an empty font table, so Tf finds nothing. Fonts that fail to
		/// load are left out.
		/// </summary>
		private void LoadPageFonts(ObjRef pageref)
		{
			ObjRef res;

			SeekToObject(pageref);
			m_PageFonts = new Hashtable();
			// First try for a direct ref
			long rpos;
			char c;

			if (GetDictEntryPosition("/Resources", out rpos))
			{
				Position = rpos;
				// When the value is a reference rather than an inline dictionary, the parser moves
				// into the referenced dictionary so the /Font lookup below scans it.
				if ((c = PeekChar()) != '<')
				{
					res = GetDictObjectRef(pageref, "/Resources");
					SeekToObject(res);
				}
			}
			else
			{
				return;
			}

			long fdpos;
			if (GetDictEntryPosition("/Font", out fdpos))
			{
				// ReadDict follows a /Font value that is itself a reference, and loadall keeps
				// every entry, since the keys are resource names.
				Hashtable htFonts = ReadDict(fdpos, true);

				ICollection htkeys = htFonts.Keys;
				FontInfo fi;
				foreach (string s in htkeys)
				{
					fi = LoadFont(s, (string)htFonts[s]);
					if (fi != null)
					{
						m_PageFonts.Add(s, fi);
					}
				}
			}
		}

		/// <summary>
		/// Writes one page. It loads the page's fonts, interprets its contents into fresh TextRecs
		/// and LayoutBoxes, merges overlapping regions, flushes the last record and dumps the text
		/// to m_TextStream. Fonts must be loaded first, as Tf looks them up in m_PageFonts.
		/// </summary>
		private void WritePage(ObjRef pageref)
		{
			long cpos;
			long ctpos;
			ObjRef cont;
			TextRecs trecs = new TextRecs(this.m_View);
			LayoutBoxes boxes = new LayoutBoxes();

			if (m_TraceWindow != null)
			{
				m_TraceWindow.AppendText("Page " + pageref.Number + " " + pageref.Generation + "\n");
			}
			LoadPageFonts(pageref);

			this.SeekToObject(pageref);
			if (this.GetDictEntryPosition("/Contents", out cpos))
			{
				this.Position = cpos;
				this.ParseWhiteSpace();
				char c;
				// An inline Contents array: its '[' is consumed so the stream reader starts at the
				// first reference.
				if ((c = this.PeekChar()) == '[')
				{
					this.ReadChar();
					m_Stream = new PdfContentsStream(this);
					this.WriteStream(trecs, boxes);
				}
				else
				{
					// A single reference; ParsePdfObjRef throws rather than returning null. The
					// position is restored after writing.
					cont = ParsePdfObjRef();
					if (cont != null)
					{
						ctpos = Position;
						this.WriteContents(cont, trecs, boxes);
						Position = ctpos;
					}
				}
			}
			DrawBoxes(boxes, 1, false);
			// Merged first so that, when Dump tests containment, each record is matched against a
			// whole region.
			boxes.MergeOverlaps();
			DrawBoxes(boxes, 4, true);
			// Flushes the record still being built, which otherwise would not be written.
			trecs.EndTextChunk();

			trecs.Dump(m_TextStream, boxes);
		}

		/// <summary>
		/// Writes the pages listed in a Kids array at kidpos. Each reference counts as one page and
		/// is written when pn equals the new count or pn is 0 or less; pn -2 also pauses one second
		/// after each page. Errors from WritePage are not caught here. The position is saved around
		/// each page because WritePage seeks elsewhere.
		/// </summary>
		private void WriteKids(long kidpos, int pn)
		{
			this.Seek(kidpos);
			if (! this.ParseChar('[', true))
			{
				throw new Exception("Kids array is not properly formed: " + kidpos);
			}

			long num;
			int gen;
			while(this.ParseLong(out num))
			{
				if (! this.ParseInt(out gen))
				{
					throw new Exception("Kids array is not properly formed: " + kidpos);
				}
				if (! this.ParseChar('R', true))
				{
					throw new Exception("Kids array is not properly formed: " + kidpos);
				}

				this.m_CurrentPageNumber++;
				if (pn == this.m_CurrentPageNumber || pn <= 0)
				{
					ObjRef oref;
					long npos;

					oref = new ObjRef(num, 0, gen);
					npos = this.Position;
					this.WritePage(oref);
					if (pn == -2)
					{
						System.Threading.Thread.Sleep(1000);
					}
					this.Position = npos;
				}
			};
			if (! this.ParseChar(']', true))
			{
				throw new Exception("Kids Array is not properly formed: " + kidpos);
			}
		}

		/// <summary>
		/// Walks a page-tree node and its descendants in order, counting page leaves. It writes the
		/// leaf numbered PageNum, or all of them when PageNum is 0 or less. Returns whether the
		/// count has passed PageNum. With PageNum 3, a five-page document gives true and a
		/// three-page one false; PageNum -1 always gives true.
		/// </summary>
		private bool WritePages(ObjRef pages, int PageNum)
		{
			this.SeekToObject(pages);
			long kpos;
			long ckpos;

			long cpos = this.Position;
			long num;
			int genc;
			ObjRef oref;
			long npos;

			Hashtable ht = this.ReadDict(cpos, false);

			// A node with both keys is rejected.
			if (ht.Contains("/Pages") && ht.Contains("/Kids"))
			{
				throw new Exception("Found Pages and Kids in the same page tree node: " + pages.Number + " " + pages.Generation + " " + cpos);
			}

			kpos = -1;
			if (ht.Contains("/Pages"))
			{
				this.GetDictEntryPosition("/Pages", out kpos);
				this.Position = cpos;
			}
			else if (ht.Contains("/Type") && (string)ht["/Type"] == "/Pages")
			{
				this.Position = cpos;
				this.GetDictEntryPosition("/Kids", out kpos);
			}

			// kpos points at an array of child nodes; each child is walked recursively, with the
			// position saved around it.
			if (kpos > 0)
			{
				this.Seek(kpos);
				if (! this.ParseChar('[', true))
				{
					throw new Exception("Pages array is not properly formed: " + kpos);
				}

				while (this.ParseLong(out num))
				{
					if (! this.ParseInt(out genc))
					{
						throw new Exception("Pages array is not properly formed: " + kpos);
					}
					if (! this.ParseChar('R', true))
					{
						throw new Exception("Pages array is not properly formed: " + kpos);
					}
					oref = new ObjRef(num, 0, genc);

					npos = this.Position;
					this.WritePages(oref, PageNum);
					this.Position = npos;
				}

				if (! this.ParseChar(']', true))
				{
					throw new Exception("Pages array is not properly formed: " + kpos);
				}
			}
			else
			{
				// No child array was found above, so the node is either a list of page leaves
				// under /Kids or a page itself.
				this.Position = cpos;
				if (this.GetDictEntryPosition("/Kids", out ckpos))
				{
					this.WriteKids(ckpos, PageNum);
				}
				else if ((string)ht["/Type"] == "/Page")
				{
					this.m_CurrentPageNumber++;
					if (PageNum == this.m_CurrentPageNumber || PageNum <= 0)
					{
						// A failure on one page is counted and skipped. Streaming is switched off
						// so the next page reads from the file buffer again, and more than 100
						// failures abort the walk.
						try
						{
							this.WritePage(pages);
							if (PageNum == -2)
							{
								System.Threading.Thread.Sleep(1000);
							}
						}
						catch (Exception)
						{
							m_Streaming = false;
							m_Caught++;

							// ignore errors per page
							if (m_Caught > 100)
							{
								throw new Exception("Multiple exceptions");
							}
						}
					}
				}
			}

			return this.m_CurrentPageNumber > PageNum;
		}

		#region Public Functions

		/// <summary>
		/// Writes the requested page, or every page when PageNum is 0 or less, starting at the
		/// page-tree root that Open found. An exception closes the output and is rethrown when an
		/// output stream is set; with a null output it is absorbed and false is returned. The
		/// source stream is closed on the way out, except when an exception is rethrown, in which
		/// case ExtractPdf's handler closes it.
		/// </summary>
		public bool WriteToTextFile(EfsStreamWriter outstream, int PageNum)
		{
			bool ret = false;

			try
			{
				m_TextStream = outstream;
				ret = WritePages(m_PagesObjRef, PageNum);

			}
			catch (Exception ex)
			{
				if (m_TextStream != null)
				{
					m_TextStream.Close();
					throw ex;
				}
			}
			this.m_SourceStream.Close();
			m_SourceStream = null;

			return ret;
		}

		public PdfExtractor()
		{
			Init();
		}

		/// <summary>
		/// The kept keys cover stream headers, font dictionaries and the page tree. The page
		/// counter and font cache are set only here, so Open does not reset them.
		/// </summary>
		private void Init()
		{
			m_KeptDictKeys = new Hashtable();
			m_KeptDictKeys.Add("/Length", true);
			m_KeptDictKeys.Add("/Filter", true);
			m_KeptDictKeys.Add("/Encoding", true);
			m_KeptDictKeys.Add("/FirstChar", true);
			m_KeptDictKeys.Add("/LastChar", true);
			m_KeptDictKeys.Add("/Widths", true);
			m_KeptDictKeys.Add("/BaseFont", true);
			m_KeptDictKeys.Add("/Type", true);
			m_KeptDictKeys.Add("/Page", true);
			m_KeptDictKeys.Add("/Pages", true);
			m_KeptDictKeys.Add("/Kids", true);
			m_Fonts = new Hashtable();
			m_Fab14 = new StandardFonts();
			m_CurrentPageNumber = 0;
			m_Args = new ArrayList();
		}

		/// <summary>
		/// Opens infile without tracing and writes every page to outstream. Any exception closes
		/// the source file and returns false. Open fills title before the pages are written.
		/// </summary>
		public bool ExtractPdf(string infile, EfsStreamWriter outstream, out string title)
		{
			title = "";
			m_Caught = 0;
			m_View = null;

			try
			{
				if (! this.Open(infile, null, out title))
				{
					return false;
				}

				return WriteToTextFile(outstream, -1);
			}
			catch (Exception)
			{
				if (m_SourceStream != null)
				{
					try
					{
						m_SourceStream.Close();
					}
					catch
					{
					}
				}
				return false;
			}
		}

		#endregion

		/// <summary>
		/// A run of text with the page position where it started. Dump clears Valid once the record
		/// is written, so a record lying in more than one box is written only once.
		/// </summary>
		private class TextRec : System.IComparable
		{
			private float m_X;
			private float m_Y;
			private string m_S;
			private bool m_Valid;

			public TextRec(float x, float y, string s)
			{
				m_X = x;
				m_Y = y;
				m_S = s;
				m_Valid = true;
			}

			public float X
			{
				get { return m_X;  }
			}

			public float Y
			{
				get { return m_Y;  }
			}

			public string S
			{
				get { return m_S;  }
				set { m_S = value; }
			}

			public bool Valid
			{
				get { return m_Valid;  }
				set { m_Valid = value; }
			}


			/// <summary>
			/// Orders records by Y descending, then X ascending, which is top to bottom and left to
			/// right, the order Dump writes them in.
			/// </summary>
			public int CompareTo(object o)
			{
				if (o == null)
				{
					return 1;
				}
				else if (o.GetType() != this.GetType())
				{
					throw new System.ArgumentException();
				}

				TextRec a = this;
				TextRec b = (TextRec)o;

				if (a.Y > b.Y)
				{
					return -1;
				}
				else if (a.Y < b.Y)
				{
					return 1;
				}
				else if (a.X < b.X)
				{
					return -1;
				}
				else if (a.X > b.X)
				{
					return 1;
				}
				else
				{
					return 0;
				}
			}
		}


		/// <summary>
		/// Tracks the text state of one page and turns shown strings into TextRec records. tmx and
		/// tmy are the current position, lx the start of the current line, and tmfs and tmfsh the
		/// vertical and horizontal scales from Tm. th is the horizontal scaling factor, tfs the
		/// font size from Tf, and tc and tw the character and word spacing. A string shown close to
		/// the previous one joins its record; a larger jump starts a new record.
		/// </summary>
		private class TextRecs
		{
			/// <summary>
			/// dx_cutoff is the vertical scale divided by this value, so with a scale of 12, a gap
			/// of 8 units or more counts as a word break.
			/// </summary>
			private const float DX_CUTOFF_DIVISOR = 1.5f;

			private ArrayList m_Recs;
			private TextRec m_Tr;
			
			private float xmin;
			private float xmax;
			private float ymin;
			private float ymax;
			
			public float tmx;
			public float tmy;
			public float tmfs;
			public float tmfsh;
			public float th;
			public float tc;
			public float tw;
			public float tfs;
			public float dx_cutoff;
			public float rxnw;
			public float lx;
			private float m_leading;
			private float m_leadingl;

			private float tmx_last;
			private float tmy_last;

			private ViewerForm m_View;
			private FontInfo m_Font;

			public TextRecs(ViewerForm view)
			{
				m_Recs = new ArrayList();
				m_Tr = null;
				// The extents start inverted so the first record sets all of them.
				xmin = 9E+19f;
				xmax = -9E+19f;
				ymin = 9E+19f;
				ymax = -9E+19f;
				tfs = 1;
				tmfs = 1;
				tmfsh = 1;
				dx_cutoff = tmfs / DX_CUTOFF_DIVISOR;
				th = 1;
				tc = 0;

				m_View = view;

			}

			/// <summary>
			/// Computes the advance width of s; it draws nothing. Each character adds its font
			/// width times fs over 1000, plus tc times tmfsh, plus tw times tmfsh for a space, all
			/// scaled by hs. width covers the whole string, while widthnw stops at the last
			/// non-space character. With width 500 for 'a', 250 for space, fs 12, no spacing and hs
			/// 1, "a " gives a width of 9 and a widthnw of 6. s2 receives a copy of s.
			/// </summary>
			public void DrawString(string s, float x, float y, FontInfo fi, float fs, float tmfsh, float tc, float tw, float hs, out float width, out float widthnw, out string s2)
			{
				string ca;
				int wid;
				float delta;

				width = 0;
				widthnw = 0;
				delta = 0;

				s2 = "";
				for (int i = 0; i < s.Length; i++)
				{
					ca = "";
					ca += s[i];
					s2 += ca[0];
					if (fi == null)
					{
						wid = 0;
					}
					else if (fi.UseUnencodedWidths)
					{
						wid = fi.Width(ca[0]);
					}
					else
					{
						wid = fi.Width(s[i]);
					}
					delta = (wid * fs / 1000.0f) + (tc * tmfsh);
					if (s[i] == ' ')
					{
						delta += tw * tmfsh;
						width = width + delta * hs;
					}
					else
					{
						width = width + delta * hs;
						widthnw = width;
					}
				}
			}

			private static float Abs(float x)
			{
				if (x < 0)
				{
					return -x;
				}

				return x;
			}

			/// <summary>
			/// Distance that T* moves down. TL sets it as given; TD sets it to -y times tmfs.
			/// </summary>
			public float leading
			{
				get { return m_leading;  }
				set { m_leading = value; }
			}

			public float leadingl
			{
				get { return m_leadingl;  }
				set { m_leadingl = value; }
			}

			/// <summary>
			/// Resets the position and the line start to the origin; scales, spacing and font carry
			/// over.
			/// </summary>
			public void BT()
			{
				tmx = 0;
				tmy = 0;
				lx = 0;
				rxnw = 0;
			}

			public void ET()
			{
			}

			/// <summary>
			/// Appends to the open record, starting one at the current position if none is open, so
			/// a record sits where its first text was shown. Character codes 18, 19 and 20 are
			/// written as an apostrophe and double quotes.
			/// </summary>
			public void WriteText(string s)
			{
				if (m_Tr == null)
				{
					m_Tr = new TextRec(tmx, tmy, "");
				}
				string ss = s.Replace((char)18, '\'');
				ss = ss.Replace((char)19, '"');
				ss = ss.Replace((char)20, '"');
				m_Tr.S += ss;
			}

			public void Tf(FontInfo fi, float fsize)
			{
				m_Font = fi;
				tfs = fsize;
			}

			public void Tc(float cs)
			{
				tc = cs;
			}

			public void Tw(float ws)
			{
				tw = ws;
			}

			/// <summary>
			/// Tz gives a percentage: Tz 50 with a vertical scale of 10 gives a factor of 0.5 and a
			/// horizontal scale of 5.
			/// </summary>
			public void Tz(float hs)
			{
				th = hs / 100;
				tmfsh = tmfs * th;
			}

			/// <summary>
			/// Sets the position and the line start. The scales change only when fs is positive,
			/// which keeps the division for th away from zero. With fs 10 and fsh 12, th becomes
			/// 1.2 and dx_cutoff about 6.67.
			/// </summary>
			public void Tm(float x, float y, float fs, float fsh)
			{
				this.lx = x;
				this.rxnw = x;
				tmx = x;
				tmy = y;
				if (fs > 0)
				{
					tmfs = fs;
					dx_cutoff = tmfs / DX_CUTOFF_DIVISOR;
					tmfsh = fsh;
					th = tmfsh / fs;
				}
			}

			/// <summary>
			/// Moves to a new line start offset from the current one, with x scaled horizontally
			/// and y vertically. With lx 72, a horizontal scale of 12 and a vertical scale of 10,
			/// Td 0 -1.2 keeps x at 72 and lowers y by 12.
			/// </summary>
			public void Td(float x, float y)
			{
				tmx = lx + (tmfsh * x);
				lx = tmx;
				rxnw = tmx;
				tmy += (y * tmfs);
			}

			/// <summary>
			/// Like Td, but also sets the leading to -y times the vertical scale and keeps the
			/// unscaled value in leadingl.
			/// </summary>
			public void TD(float x, float y)
			{
				tmx = lx + (tmfsh * x);
				lx = tmx;
				rxnw = tmx;
				tmy += y * tmfs;
				leadingl = -y;
				leading = -y * tmfs;
			}

			/// <summary>
			/// Stores the leading as given, without the vertical scale that TD applies.
			/// </summary>
			public void TL(float l)
			{
				leading = l;
			}

			/// <summary>
			/// Moves to the start of the next line, one leading lower.
			/// </summary>
			public void T()
			{
				tmy -= leading;
				tmx = lx;
			}

			/// <summary>
			/// Shows the items of array text produced by ParsePdfShowArray. Literal and hex strings
			/// go to Tj, which returns the index after their closing bracket. A number n moves the
			/// position left by n/1000 times the horizontal scale, so -250 at scale 12 moves it 3
			/// units right. Text that does not start with '[' is ignored, and ']' ends the walk.
			/// </summary>
			public void TJ(string s, LayoutBoxes boxes)
			{
				int start;
				int len;

				if (s[0] != '[')
				{
					return;
				}

				start = 1;
				while (start < s.Length)
				{
					while (start < s.Length && Char.IsWhiteSpace(s[start]))
					{
						start++;
					}
					if (s[start] == '(')
					{
						start = Tj(s, start, false, boxes);
					}
					else if (s[start] == '<')
					{
						start = Tj(s, start, false, boxes);
					}
					else if (s[start] == ']')
					{
						return;
					}
					else
					{
						len = start;
						int nlen = 0;
						if (s[start] == '-')
						{
							start++;
							nlen++;
							while (start < s.Length && Char.IsWhiteSpace(s[start]))
							{
								start++;
							}
						}

						while (start < s.Length && (Char.IsDigit(s, start) || s[start] == '.'))
						{
							start++;
							nlen++;
						}
						float fl = Convert.ToSingle(s.Substring(len, nlen));
						float fm = fl / 1000 * this.tmfsh;
						tmx -= fm;
					}
				}
			}

 			/// <summary>
 			/// Decodes the string at index first, shows it at the current position and returns the
 			/// index after its closing bracket. A hex string is decoded two digits per byte and
 			/// mapped through the current font: &lt;4869&gt; gives 'H' and 'i' when no font is set.
 			/// A literal string from ParsePdfString already has its octal escapes resolved and its
 			/// bytes mapped, so only \\, \( and \) escapes remain to undo. Once the string is
 			/// measured, its distance from where the previous string ended decides whether it joins
 			/// directly, gets a space, or starts a new record.
 			/// </summary>
 			public int Tj(string s, int first, bool noscan, LayoutBoxes boxes)
			{
				char ch;
				string ss;
				bool esc;
				int last;
				int k;
				int b;
				int digits;
				float ws;
				float wms;
				string t2;
				float fsize;

				fsize = this.tmfsh * this.tfs;
				b = 0;
				ss = "";

				last = 0;
				digits = 0;
				k = 0;
				if (s[first] == '<') // P_LANGLE)
				{
					bool nhi;
					int nval;

					ss = "";
					nhi = true;
					nval = 0;
					last = s.Length;
					for (int c = first + 1; c < s.Length; c++)
					{
						ch = s[c];
						if (ch == '>')
						{
							last = c;
							break;
						}
						else
						{
							if (nhi)
							{
								if (Char.IsDigit(ch))
								{
									nval = ((ch - '0') << 4);
								}
								else if ('a' <= ch && ch <= 'f')
								{
									nval = (((ch - 'a') + 10) << 4);
								}
								else if ('A' <= ch && ch <= 'F')
								{
									nval = (((ch - 'A') + 10) << 4);
								}
								nhi = false;
							}
							else
							{
								if (Char.IsDigit(ch))
								{
									nval += (ch - '0');
								}
								else if ('a' <= ch && ch <= 'f')
								{
									nval += ((ch - 'a') + 10);
								}
								else if ('A' <= ch && ch <= 'F')
								{
									nval += ((ch - 'A') + 10);
								}
								// Each completed pair is written only when it is nonzero; a
								// trailing single digit is dropped.
								if (nval != 0)
								{
									ch = (this.m_Font != null) ? this.m_Font.GetChar(nval) : Convert.ToChar(nval);
									ss += ch;
								}
								nhi = true;
							}
						}
					}
				}
				else
				{
					ss = "";
					esc = false;
					last = first;
					for (int c = first+1; c < s.Length; c++)
					{
						ch = s[c];
						char d = '\0';
						if (esc)
						{
							if (ch == 'n')
							{
								d = ' ';
								esc = false;
							}
							else if (ch == 'r')
							{
								d = ' ';
								esc = false;
							}
							else if (ch == 't')
							{
								d = ' ';
								esc = false;
							}
							else if (ch == 'b')
							{
								esc = false;
							}
							else if (ch == 'f')
							{
								d = ' ';
								esc = false;
							}
							else if (ch == '(')
							{
								d = '(';
								esc = false;
							}
							else if (ch == ')')
							{
								d = ')';
								esc = false;
							}
							else if (ch == '\\')
							{
								d = '\\';
								esc = false;
							}
							else if (Char.IsDigit(ch) && ch != '8' && ch != '9')
							{
								digits++;
								k = 8 * k + ch - '0';
								if (digits == 3)
								{
									d = m_Font.GetChar(k);
									esc = false;
								}
							}
							else if (digits != 0)
							{
								d = m_Font.GetChar(k);
								esc = false;
							}
							else
							{
								esc = false;
							}
						}
						else if (ch == '\\')
						{
							esc = true;
							digits = 0;
							k = 0;
						}
						else if (ch == ')')
						{
							if (b == 0)
							{
								last = c;
								break;
							}
							else
							{
								b--;
							}
						}
						else
						{
							if (ch == '(')
							{
								if ((noscan == true) && (c < s.Length - 4))
								{
									b++;
								}
							}

							d = ch;
						}

						if (d != 0)
						{
							ss += d;
						}
					}
				}
				DrawString(ss, this.tmx, this.tmy, this.m_Font, fsize, this.tmfsh, this.tc, this.tw, this.th, out ws, out wms, out t2);

				float wdth;
				float writen;

				wdth = ws;
				writen = wms;
				float w1;
				float h1;

				// Distances from where the previous string ended. Trace with font size 12,
				// dx_cutoff 8 and the previous end at (200, 700): a string at (205, 700) joins
				// directly, one at (215, 700) gets a space, and one at (300, 700) gets a space and
				// starts a new record at x 300. A drop of more than 12 also ends the record.
				w1 = Abs(tmx - tmx_last);
				h1 = Abs(tmy - tmy_last);
				if (h1 > fsize)
				{
					WriteText(" ");
					EndTextChunk();
				}
				else if (h1 > fsize * 0.66f)
				{
					// A drop between two thirds of the font size and the full size is treated as a
					// wrapped line: a small horizontal jump adds a space, and a large one starts a
					// new record.
					if (w1 < 20)
					{
						WriteText(" ");
					}
					else
					{
						EndTextChunk();
					}
				}
				else if (w1 >= dx_cutoff)
				{
					if (w1 < 20)
					{
						WriteText(" ");
					}
					else
					{
						WriteText(" ");
						EndTextChunk();
					}
				}

				WriteText(ss);
				// The box gets the width without trailing spaces, while the position advances by
				// the full width.
				boxes.LineOType(this.tmx, this.tmy, writen, fsize);

				tmx += wdth;
				tmx_last = tmx;
				tmy_last = tmy;
				return last + 1;
			}

			/// <summary>
			/// Closes the open record, adds it to the list and widens the extents. Does nothing
			/// when no record is open.
			/// </summary>
			public void EndTextChunk()
			{
				if (m_Tr != null)
				{
					m_Recs.Add(m_Tr);
					if (m_Tr.X < xmin)
					{
						xmin = m_Tr.X;
					}
					if (m_Tr.X > xmax)
					{
						xmax = m_Tr.X;
					}
					if (m_Tr.Y < ymin)
					{
						ymin = m_Tr.Y;
					}
					if (m_Tr.Y > ymax)
					{
						ymax = m_Tr.Y;
					}
					m_Tr = null;
				}
			}

			/// <summary>
			/// Writes the page. Records are sorted into reading order; then, for each box from
			/// index 1 on, every unwritten record whose start point lies inside the box is written,
			/// followed by a newline. Text is filtered by Evbedex.Filter.FilterFunnyChars,
			/// whitespace runs become one space, and StandardFonts.GetWinBytes converts the
			/// characters to bytes. A space is written before and after the page.
			/// </summary>
			public void Dump(EfsStreamWriter sw, LayoutBoxes boxes)
			{
				int i;
				int j;
				TextRec tr;
				string ts;
				int s;
				int z;
				int l;
				byte[] ba = new byte[2048];
				bool merge;

				m_Recs.Sort();

				sw.Write(" ");

				bool exc = false;
				merge = false;
				for (i = 1; i < boxes.Count; i++)
				{
					for (j = 0; j < m_Recs.Count; j++)
					{
						tr = (TextRec)m_Recs[j];
						if (tr.Valid && (boxes[i].Contains(tr.X, tr.Y)))
						{
							ts = Evbedex.Filter.FilterFunnyChars(tr.S);
							ts = Regex.Replace(ts, @"\s+", " ");
							// When the previous record ended in a space, this record's leading
							// space is skipped, so no double space appears, even across box
							// boundaries.
							if (merge && ts.Length > 0 && ts[0] == ' ')
							{
								s = ts.Length - 1;
								l = 1;
							}
							else
							{
								s = ts.Length;
								l = 0;
							}
							if (ts.Length > 0)
							{
								merge = (ts[ts.Length-1] == ' ');
							}
							// Converts in chunks: l is the next character index and s the count
							// left. A zero-length chunk is allowed once, so a second zero in a row
							// throws instead of looping forever.
							while(s > 0)
							{
								z = StandardFonts.GetWinBytes(ts, l, s, ba, 0);
								if (exc && z == 0)
								{
									throw new Exception("character encoding failed");
								}
								exc = (z == 0);
								sw.Write(ba, 0, z);
								l += z;
								s -= z;
							}
							tr.Valid = false;
						}
					}
					sw.Write("\n");
				}
				sw.Write(" ");
			}
		}
	}
}
