using System;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace PdfTools
{
	// The standard Latin fonts, the predefined encodings, glyph names, and the
	// conversions between strings and Windows-1252 bytes that the program stores text in.
	public class StandardFonts
	{
		private static readonly Encoding Win1252 = Encoding.GetEncoding(1252);
		/// <summary>
		/// 256 entries indexed by byte, so GetWinChar accepts any byte value.
		/// </summary>
		private static readonly char[] WinChars = Decode(Win1252);

		private const string LatinFonts = "Courier Courier-Bold Courier-Oblique Courier-BoldOblique "
			+ "Helvetica Helvetica-Bold Helvetica-Oblique Helvetica-BoldOblique "
			+ "Times-Roman Times-Bold Times-Italic Times-BoldItalic";

		// widths of the characters ' ' to '~' (the bold and italic faces use them too)
		private static readonly ushort[] HelveticaWidths = Widths("278 278 355 556 556 889 667 191 333 333 389 584 278 333 278 278 "
			+ "556 556 556 556 556 556 556 556 556 556 278 278 584 584 584 556 1015 667 667 722 722 667 611 778 722 278 500 667 556 833 722 778 "
			+ "667 778 722 667 611 722 667 944 667 667 611 278 278 278 469 556 333 556 556 500 556 556 278 556 556 222 222 500 222 833 556 556 "
			+ "556 556 333 500 278 556 500 722 500 500 500 334 260 334 584");
		/// <summary>
		/// Like HelveticaWidths this needs 95 entries, for codes 32 to 126; the entry is the code
		/// minus 32. So 'A' (65) is entry 33: 722 here, 667 in Helvetica.
		/// </summary>
		private static readonly ushort[] TimesWidths = Widths("250 333 408 500 500 833 778 180 333 333 500 564 250 333 250 278 "
			+ "500 500 500 500 500 500 500 500 500 500 278 278 564 564 564 444 921 722 667 667 722 611 556 722 722 333 389 722 611 889 722 722 "
			+ "556 722 667 556 611 722 722 944 722 722 611 333 278 333 469 500 333 444 500 444 500 444 333 500 500 278 278 500 278 778 500 500 "
			+ "500 500 333 389 278 500 500 722 500 500 444 480 200 480 541");

		// StandardEncoding where it differs from Latin-1
		private const string StandardDifferences = "39 /quoteright 96 /quoteleft 161 /exclamdown /cent /sterling /fraction /yen /florin "
			+ "/section /currency /quotesingle /quotedblleft /guillemotleft /guilsinglleft /guilsinglright /fi /fl 177 /endash /dagger "
			+ "/daggerdbl /periodcentered 182 /paragraph /bullet /quotesinglbase /quotedblbase /quotedblright /guillemotright /ellipsis "
			+ "/perthousand 191 /questiondown 193 /grave /acute /circumflex /tilde /macron /breve /dotaccent /dieresis 202 /ring /cedilla "
			+ "205 /hungarumlaut /ogonek /caron /emdash 225 /AE 227 /ordfeminine 232 /Lslash /Oslash /OE /ordmasculine 241 /ae 245 /dotlessi "
			+ "248 /lslash /oslash /oe /germandbls";

		// glyph names and their characters; accented letters are composed (see GlyphChar)
		private static readonly string[] GlyphNames = ("space exclam quotedbl numbersign dollar percent ampersand quotesingle "
			+ "parenleft parenright asterisk plus comma hyphen period slash zero one two three four five six seven eight nine colon "
			+ "semicolon less equal greater question at bracketleft backslash bracketright asciicircum underscore grave braceleft bar "
			+ "braceright asciitilde quoteleft quoteright quotedblleft quotedblright quotesinglbase quotedblbase guilsinglleft "
			+ "guilsinglright guillemotleft guillemotright endash emdash minus bullet ellipsis dagger daggerdbl perthousand fi fl ff ffi ffl "
			+ "AE ae OE oe germandbls Oslash oslash Eth eth Thorn thorn Lslash lslash dotlessi exclamdown questiondown cent sterling "
			+ "currency yen florin section copyright registered trademark degree Euro paragraph periodcentered ordfeminine ordmasculine "
			+ "fraction onequarter onehalf threequarters plusminus multiply divide mu logicalnot brokenbar acute circumflex tilde "
			+ "dieresis macron breve dotaccent ring cedilla hungarumlaut ogonek caron").Split(' ');
		/// <summary>
		/// Must line up one to one with GlyphNames: entry i of the names maps to character i here,
		/// so a new name needs its character at the same place.
		/// </summary>
		private const string GlyphChars = " !\"#$%&'()*+,-./0123456789:;<=>?@[\\]^_`{|}~‘’“”‚„‹›«»–—−•…†‡‰ﬁﬂﬀﬃﬄ"
			+ "ÆæŒœßØøÐðÞþŁłı¡¿¢£¤¥ƒ§©®™°€¶·ªº⁄¼½¾±×÷µ¬¦´ˆ˜¨¯˘˙˚¸˝˛ˇ";

		private static readonly string[] AccentNames =
			"grave acute circumflex tilde macron breve dotaccent dieresis ring hungarumlaut caron cedilla ogonek".Split(' ');
		/// <summary>
		/// Parallel to AccentNames, 13 each; a new accent name needs its combining mark at the same
		/// index.
		/// </summary>
		private const string CombiningAccents = "\u0300\u0301\u0302\u0303\u0304\u0306\u0307\u0308\u030a\u030b\u030c\u0327\u0328";

		private static ushort[] Widths(string s)
		{
			string[] parts = s.Split(' ');
			ushort[] widths = new ushort[parts.Length];

			for (int i = 0; i < parts.Length; i++)
			{
				widths[i] = Convert.ToUInt16(parts[i]);
			}

			return widths;
		}

		private static char[] Decode(Encoding enc)
		{
			byte[] codes = new byte[256];

			for (int i = 0; i < 256; i++)
			{
				codes[i] = (byte)i;
			}

			return enc.GetChars(codes);
		}

		// A font with /Widths from FirstChar to LastChar.
		public FontInfo FontInfo(string name, string baseFont, short firstChar, short lastChar, bool useUnencodedWidths, int missingWidth, ushort[] widths)
		{
			return new FontInfo(firstChar, lastChar, useUnencodedWidths, missingWidth, widths);
		}

		// A standard Latin font by its /BaseFont name, which the extractor hands on
		// without its slash ("Helvetica-Bold"); null for other fonts.
		public FontInfo FontInfo(string name, string baseFont)
		{
			// An exact, case-sensitive match against the twelve names.
			foreach (string font in LatinFonts.Split(' '))
			{
				if (font == baseFont)
				{
					if (font.StartsWith("Courier"))
					{
						// fixed pitch
						return new FontInfo(0, -1, true, 600, null);
					}
					if (font.StartsWith("Times"))
					{
						return new FontInfo(32, 126, true, 500, TimesWidths);
					}
					return new FontInfo(32, 126, true, 500, HelveticaWidths);
				}
			}

			return null;
		}

		// Applies an encoding's /Differences array, "[ 32 /space 65 /A /B ]", to the font.
		public void SetEncoding(FontInfo fi, string differences)
		{
			SetDifferences(fi.Encoding, differences);
		}

		private static void SetDifferences(char[] enc, string differences)
		{
			int code = 0;
			char c;

			// Numbers set the current code and each name takes the next one, while brackets and
			// spaces are skipped. "[ 32 /space /exclam ]" sets codes 32 and 33.
			foreach (Match m in Regex.Matches(differences, @"[0-9]+|/[^\s/\[\]]+"))
			{
				if (m.Value[0] != '/')
				{
					code = Convert.ToInt32(m.Value);
				}
				else
				{
					// a name that is not known leaves its code as it was
					c = GlyphChar(m.Value.Substring(1));
					if (c != '\0')
					{
						// A code past the end of the array throws IndexOutOfRangeException.
						enc[code] = c;
					}
					// Advances for unknown names too, so the names after one keep their codes.
					code++;
				}
			}
		}

		/// <summary>
		/// Names from SetDifferences are never empty, because the pattern needs a character after
		/// the slash; an empty name would make Substring(1) below throw.
		/// </summary>
		private static char GlyphChar(string name)
		{
			int i;
			int u;
			string s;

			if (name.Length == 1)
			{
				return name[0];
			}
			if ((i = Array.IndexOf(GlyphNames, name)) >= 0)
			{
				return GlyphChars[i];
			}
			// Exactly four hex digits: "uni00E9" gives (char)0xE9.
			if (name.Length == 7 && name.StartsWith("uni")
				&& Int32.TryParse(name.Substring(3), NumberStyles.HexNumber, null, out u))
			{
				return (char)u;
			}
			// a letter and its accent, as "eacute"
			if ((i = Array.IndexOf(AccentNames, name.Substring(1))) >= 0)
			{
				// The letter and its combining mark are composed into one character: "eacute"
				// becomes e + U+0301, which composes to é. A pair with no precomposed form stays
				// two characters and gives '\0'.
				s = (name.Substring(0, 1) + CombiningAccents[i]).Normalize(NormalizationForm.FormC);
				if (s.Length == 1)
				{
					return s[0];
				}
			}

			return '\0';
		}

		// The code to character table of "/WinAnsiEncoding", "/MacRomanEncoding" or
		// "/StandardEncoding"; null for another name. Codes an encoding leaves out stand for
		// their Latin-1 characters.
		internal static char[] PredefinedEncoding(string name)
		{
			char[] enc;

			if (name == "/WinAnsiEncoding")
			{
				// A copy, so SetDifferences on the result cannot change WinChars, which GetWinChar
				// reads.
				enc = (char[])WinChars.Clone();
			}
			else if (name == "/MacRomanEncoding")
			{
				enc = Decode(Encoding.GetEncoding(10000));
			}
			else if (name == "/StandardEncoding")
			{
				// StandardEncoding starts from Latin-1 and is then patched with its differences.
				enc = Decode(Encoding.GetEncoding(28591));
				SetDifferences(enc, StandardDifferences);
			}
			else
			{
				enc = null;
			}

			return enc;
		}

		public static char GetWinChar(byte b)
		{
			return WinChars[b];
		}

		public static string GetWinString(byte[] b, int index, int count)
		{
			return Win1252.GetString(b, index, count);
		}

		public static byte[] GetWinBytes(string s)
		{
			return Win1252.GetBytes(s);
		}

		// Converts count characters of s from index, as many as fit in bytes after byteIndex;
		// returns the number of bytes written (one a character).
		public static int GetWinBytes(string s, int index, int count, byte[] bytes, int byteIndex)
		{
			// Windows-1252 is one byte a character, so clamping count also clamps the bytes
			// written. A byteIndex past the array's end makes the count negative and GetBytes
			// throws.
			return Win1252.GetBytes(s, index, Math.Min(count, bytes.Length - byteIndex), bytes, byteIndex);
		}
	}
}
