using System;

namespace PdfTools
{
	// A font of a page: the character each code stands for, and the width of each
	// character in thousandths of the font size.
	public class FontInfo
	{
		private char[] m_Encoding;
		private short m_FirstChar;
		private short m_LastChar;
		private ushort[] m_Widths;
		private int m_MissingWidth;
		private bool m_UseUnencodedWidths;

		// widths[i] is the width of code (or, with useUnencodedWidths, of character)
		// firstChar + i; others are missingWidth wide.
		public FontInfo(short firstChar, short lastChar, bool useUnencodedWidths, int missingWidth, ushort[] widths)
		{
			m_Encoding = StandardFonts.PredefinedEncoding("/StandardEncoding");
			m_FirstChar = firstChar;
			m_LastChar = lastChar;
			m_UseUnencodedWidths = useUnencodedWidths;
			m_MissingWidth = missingWidth;
			m_Widths = widths;
		}

		// True when the widths are listed by character (the standard fonts' metrics),
		// false when by the font's code for the character (a /Widths array).
		public bool UseUnencodedWidths
		{
			get { return m_UseUnencodedWidths; }
		}

		// The code to character table, which /Differences change.
		internal char[] Encoding
		{
			get { return m_Encoding; }
		}

		public char GetChar(int code)
		{
			return m_Encoding[code];
		}

		public int Width(char c)
		{
			int code = c;

			if (!m_UseUnencodedWidths)
			{
				code = Array.IndexOf(m_Encoding, c);
			}
			if (code >= m_FirstChar && code <= m_LastChar)
			{
				return m_Widths[code - m_FirstChar];
			}

			return m_MissingWidth;
		}

		// "/WinAnsiEncoding", "/MacRomanEncoding" or "/StandardEncoding";
		// another name leaves the encoding as it is.
		public void UsePredefinedEncoding(string name)
		{
			char[] enc = StandardFonts.PredefinedEncoding(name);

			if (enc != null)
			{
				m_Encoding = enc;
			}
		}
	}
}
