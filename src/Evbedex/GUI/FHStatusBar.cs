/*
 * Has three panels: a text panel that takes the spare width, a 120-pixel owner-drawn progress
 * panel and a disk panel. The public fields are plain values with no redraw of their own. Refresh,
 * LinkStatusText and DiskUsage call ShowValues, which moves itself onto the control's thread,
 * rebuilds the panel texts and invalidates the bar, so OnDrawItem repaints both bars from the
 * fields' current values.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Evbedex.GUI {
	/// <summary>
	/// The main window's status bar: what the indexer is doing (or the link under
	/// the mouse), two progress bars (top: the current batch, bottom: all files)
	/// and the disk space the index takes. The builder thread sets the values;
	/// the panels are redrawn on the window's own thread.
	/// </summary>
	public class FHStatusBar : StatusBar {
		private StatusBarPanel textPanel;
		private StatusBarPanel progressPanel;
		private StatusBarPanel diskPanel;
		/// <summary>
		/// Setting Mode alone does not redraw; Refresh(mode) sets it and redraws.
		/// </summary>
		private FHStatusBarMode mode;
		private string linkStatusText = "";
		private ulong diskUsage;
		private bool toolTipsEnabled;

		public int BatchProgress;
		public int BatchTotal;
		public int IndexedFileCount;
		public int TotalFileCount;
		public int IndexingPhase;
		public int PauseTime;			// Minutes left to sleep; -1 sleeps until IndexStartTime
		public string IndexStartTime = "";
		public string CurrentFileName = "";
		public string ScanFileName = "";
		public string ProgressMessage = "";

		public FHStatusBar() {
			textPanel = new StatusBarPanel();
			textPanel.AutoSize = StatusBarPanelAutoSize.Spring;
			progressPanel = new StatusBarPanel();
			progressPanel.Style = StatusBarPanelStyle.OwnerDraw;
			progressPanel.Width = 120;
			diskPanel = new StatusBarPanel();
			diskPanel.Width = 130;
			Panels.AddRange(new StatusBarPanel[] { textPanel, progressPanel, diskPanel });
			DrawItem += new StatusBarDrawItemEventHandler(OnDrawItem);
		}

		public FHStatusBarMode Mode {
			get { return mode; }
			set { mode = value; }
		}

		public string LinkStatusText {
			get { return linkStatusText; }
			set { linkStatusText = value; ShowValues(); }
		}

		// Bytes the index takes on disk
		public ulong DiskUsage {
			get { return diskUsage; }
			set { diskUsage = value; ShowValues(); }
		}

		public bool ToolTipsEnabled {
			get { return toolTipsEnabled; }
			set {
				toolTipsEnabled = value;
				textPanel.ToolTipText = value ? "What the indexer is doing" : "";
				progressPanel.ToolTipText = value ? "Top: the current indexing batch. Bottom: all files." : "";
				diskPanel.ToolTipText = value ? "Disk space taken by the index" : "";
			}
		}

		public void Refresh(FHStatusBarMode mode) {
			this.mode = mode;
			ShowValues();
		}

		private void ShowValues() {
			if (InvokeRequired) {
				// Posted rather than sent, so a setter called from another thread returns without
				// waiting for the redraw.
				BeginInvoke(new MethodInvoker(ShowValues));
				return;
			}
			// Link text takes precedence over the mode; setting it back to "" shows the mode text
			// again.
			textPanel.Text = (linkStatusText != "") ? linkStatusText : ModeText();
			// Divides by 1048576 bytes per MB: 5,347,737 bytes shows as "Index: 5.1 MB".
			diskPanel.Text = "Index: " + (diskUsage / 1048576.0).ToString("0.0") + " MB";
			Invalidate();
		}

		private string ModeText() {
			switch (mode) {
				case FHStatusBarMode.Progress:
					return ProgressMessage;
				case FHStatusBarMode.Indexing:
					return "Indexing (phase " + IndexingPhase + "): " + IndexedFileCount + " of " + TotalFileCount + " files  " + CurrentFileName;
				case FHStatusBarMode.Sleeping:
					if (PauseTime < 0) {
						return "Sleeping: indexing starts again at " + IndexStartTime;
					}
					return "Sleeping: indexing starts again in " + PauseTime + " minutes";
				case FHStatusBarMode.Paused:
					return "Indexing paused";
				case FHStatusBarMode.Scanning:
					return "Scanning folders: " + ScanFileName;
				case FHStatusBarMode.Stopped:
					return "Indexing stopped";
				case FHStatusBarMode.Thinking:
					return "Idle";
				case FHStatusBarMode.Rewrite:
					return "Rewriting the index";
				case FHStatusBarMode.Compressing:
					return "Compressing the index";
			}
			// A mode not listed above shows an empty text.
			return "";
		}

		private void OnDrawItem(object sender, StatusBarDrawItemEventArgs e) {
			// Two bars share the panel height less 6 pixels, 2 above, 2 between and 2 below: a
			// panel 22 pixels high gives 8-pixel bars at y+2 and y+12.
			Rectangle bar = new Rectangle(e.Bounds.X + 2, e.Bounds.Y + 2, e.Bounds.Width - 4, (e.Bounds.Height - 6) / 2);
			DrawBar(e.Graphics, bar, BatchProgress, BatchTotal);
			bar.Y += bar.Height + 2;
			DrawBar(e.Graphics, bar, IndexedFileCount, TotalFileCount);
		}

		private void DrawBar(Graphics g, Rectangle bar, int done, int total) {
			g.DrawRectangle(SystemPens.ControlDark, bar);
			// The outline is always drawn; a zero total skips the fill and so never divides by
			// zero.
			if (total > 0 && done > 0) {
				// The fill spans the inner width in proportion, computed in long so the product
				// cannot overflow. Min caps an overshoot at a full bar. For example, an inner
				// width of 115 with 30 of 120 gives 28 pixels.
				int width = (int)((long)(bar.Width - 1) * Math.Min(done, total) / total);
				g.FillRectangle(Brushes.LimeGreen, bar.X + 1, bar.Y + 1, width, bar.Height - 1);
			}
		}
	}
}
