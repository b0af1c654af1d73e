using System;
using System.Drawing;
using System.Drawing.Printing;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace Evbedex.GUI {
	/// <summary>
	/// The RichTextBox of the results area and of printing. The user32 calls
	/// (SuspendUpdate, FormatRangeDone) exist only on Windows; elsewhere they do nothing.
	/// FormatRange prints through RichEdit on Windows; elsewhere it lays the text out itself.
	/// </summary>
	public class FHRichTextBox : RichTextBox {
		private const int WM_SETREDRAW = 0x000B;
		private const int WM_LBUTTONDOWN = 0x0201;
		private const int WM_LBUTTONDBLCLK = 0x0203;
		private const int EM_FORMATRANGE = 0x0400 + 57;

		private int lineHeight;
		private bool suppressDoubleClicks;

		[StructLayout(LayoutKind.Sequential)]
		private struct RECT {
			public int Left;
			public int Top;
			public int Right;
			public int Bottom;
		}

		[StructLayout(LayoutKind.Sequential)]
		private struct CHARRANGE {
			public int cpMin;
			public int cpMax;
		}

		[StructLayout(LayoutKind.Sequential)]
		private struct FORMATRANGE {
			public IntPtr hdc;
			public IntPtr hdcTarget;
			public RECT rc;
			public RECT rcPage;
			public CHARRANGE chrg;
		}

		[DllImport("user32.dll")]
		private static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);

		// Pixels from one line of the shown text to the next
		public int LineHeight {
			get {
				int line = GetFirstCharIndexFromLine(1);
				if (lineHeight <= 0 && line > 0) {
					lineHeight = GetPositionFromCharIndex(line).Y - GetPositionFromCharIndex(0).Y;
				}
				return (lineHeight > 0) ? lineHeight : Font.Height;
			}
		}

		// The font size changed: measure again
		public void ResetLineHeight() {
			lineHeight = 0;
		}

		public void SuspendUpdate() {
			try {
				SendMessage(Handle, WM_SETREDRAW, IntPtr.Zero, IntPtr.Zero);
			} catch (DllNotFoundException) {
			} catch (EntryPointNotFoundException) {
			}
		}

		public void ResumeUpdate() {
			try {
				SendMessage(Handle, WM_SETREDRAW, (IntPtr)1, IntPtr.Zero);
			} catch (DllNotFoundException) {
			} catch (EntryPointNotFoundException) {
			}
			Invalidate();
		}

		// Over a link a quick second click counts as a click of its own
		public void SuppressDoubleClicks() {
			suppressDoubleClicks = true;
		}

		public void AllowDoubleClicks() {
			suppressDoubleClicks = false;
		}

		protected override void WndProc(ref Message m) {
			if (suppressDoubleClicks && m.Msg == WM_LBUTTONDBLCLK) {
				m.Msg = WM_LBUTTONDOWN;
			}
			base.WndProc(ref m);
		}

		/// <summary>
		/// Prints characters charFrom to charTo into the page's margins (or only measures them)
		/// and gives the index of the first character that did not fit. hardLeft and hardTop are
		/// the printer's unprintable margins in hundredths of an inch.
		/// </summary>
		public int FormatRange(bool measureOnly, PrintPageEventArgs e, int hardLeft, int hardTop, int charFrom, int charTo) {
			// Mono's RichTextBox is no RichEdit and has no EM_FORMATRANGE: the plain text, in the control's
			// font, wrapped at words within the margins, whole lines as far as they fit;
			// blank lines at its end print nothing
			if (Environment.OSVersion.Platform == PlatformID.Unix) {
				string all = Text;			// Mono builds the text afresh from its lines at each read
				string text = all.Substring(charFrom, charTo - charFrom).TrimEnd();
				// Mono draws the text of a printer's page (the page with no visible bounds) in points, whatever
				// its page unit, so there the text is laid out in points rather than hundredths of an inch
				GraphicsUnit unit = e.Graphics.PageUnit;
				float scale = 1f;
				if (e.Graphics.IsVisibleClipEmpty) {
					e.Graphics.PageUnit = GraphicsUnit.Point;
					scale = 0.72f;
				}
				RectangleF area = new RectangleF((e.MarginBounds.Left - hardLeft) * scale, (e.MarginBounds.Top - hardTop) * scale, e.MarginBounds.Width * scale, e.MarginBounds.Height * scale);
				StringFormat format = new StringFormat(StringFormatFlags.LineLimit);
				int fitted, lines;
				e.Graphics.MeasureString(text, Font, area.Size, format, out fitted, out lines);
				if (!measureOnly) {
					using (Brush brush = new SolidBrush(ForeColor)) {
						e.Graphics.DrawString(text.Substring(0, fitted), Font, brush, area, format);
					}
				}
				format.Dispose();
				e.Graphics.PageUnit = unit;
				if (fitted == text.Length) {
					return charTo;
				}
				// the next page goes on with the next line: past the spaces and the line end where this one broke
				int lineStart = charFrom + fitted;
				while (all[lineStart] == ' ') {
					lineStart++;
				}
				return (all[lineStart] == '\n') ? lineStart + 1 : lineStart;
			}
			FORMATRANGE range = new FORMATRANGE();
			range.chrg.cpMin = charFrom;
			range.chrg.cpMax = charTo;
			range.rc = ToTwips(e.MarginBounds.Left - hardLeft, e.MarginBounds.Top - hardTop, e.MarginBounds.Right - hardLeft, e.MarginBounds.Bottom - hardTop);
			range.rcPage = ToTwips(e.PageBounds.Left - hardLeft, e.PageBounds.Top - hardTop, e.PageBounds.Right - hardLeft, e.PageBounds.Bottom - hardTop);
			IntPtr hdc = e.Graphics.GetHdc();
			range.hdc = hdc;
			range.hdcTarget = hdc;
			IntPtr lParam = Marshal.AllocCoTaskMem(Marshal.SizeOf(range));
			Marshal.StructureToPtr(range, lParam, false);
			int next = charTo;
			try {
				next = SendMessage(Handle, EM_FORMATRANGE, (IntPtr)(measureOnly ? 0 : 1), lParam).ToInt32();
			} catch (DllNotFoundException) {
			} catch (EntryPointNotFoundException) {
			}
			Marshal.FreeCoTaskMem(lParam);
			e.Graphics.ReleaseHdc(hdc);
			return next;
		}

		// Frees what the control kept for FormatRange
		public void FormatRangeDone() {
			try {
				SendMessage(Handle, EM_FORMATRANGE, IntPtr.Zero, IntPtr.Zero);
			} catch (DllNotFoundException) {
			} catch (EntryPointNotFoundException) {
			}
		}

		// Hundredths of an inch to twips
		private static RECT ToTwips(int left, int top, int right, int bottom) {
			RECT rect = new RECT();
			rect.Left = left * 144 / 10;
			rect.Top = top * 144 / 10;
			rect.Right = right * 144 / 10;
			rect.Bottom = bottom * 144 / 10;
			return rect;
		}
	}
}
