/*
 * Holds the search forms and the results area, and turns clicks into events. A Search click, or
 * Enter in any query box, copies the visible form's fields into a SearchEventArgs and raises
 * SearchClicked. Back and Forward simply pass their clicks on. Switching forms calls
 * LayoutContents, which moves the buttons and results below the visible form and then calls
 * FitResults. FitResults sizes the results area to its text and the panel to the results, and
 * raises ContentsResized when the panel's height changes. Any change to the results' text, size or
 * drawing also refits them.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Evbedex.GUI.Panels {
	/// <summary>
	/// The main window's contents: the logo and registration lines, the simple or the
	/// advanced search form, Back and Forward, and the results area below them. The
	/// panel grows with its results; MainForm scrolls it (ContentsResized).
	/// </summary>
	public class FHMainPanel : Panel {
		public FHRichTextBox rtfArea;
		private FHHeadPanel headPanel;
		private RichTextBox serialBox;
		private Panel simplePanel;
		private TextBox simpleQueryBox;
		private Button simpleSearchButton;
		private LinkLabel advancedLink;
		private Panel advancedPanel;
		private TextBox allBox;
		private TextBox phraseBox;
		private TextBox anyBox;
		private TextBox withoutBox;
		private ComboBox modifiedBox;
		private TextBox filenameBox;
		private Button advancedSearchButton;
		private LinkLabel simpleLink;
		private Button backButton;
		private Button fwdButton;
		private Font largeFont;			// the search forms' large font, made once and kept for each time it is chosen

		public event SearchEventHandler SearchClicked;
		public event BackEventHandler BackClicked;
		public event FwdEventHandler FwdClicked;
		public event ContentsResizedEventHandler ContentsResized;

		/// <summary>
		/// The controls must exist before ShowSearchSimple, which hides one form and lays out the
		/// rest.
		/// </summary>
		public FHMainPanel() {
			InitializeComponent();
			ShowSearchSimple();
		}

		public string SimpleQuery {
			get { return simpleQueryBox.Text; }
			set { simpleQueryBox.Text = value; }
		}

		public string AdvancedAll {
			get { return allBox.Text; }
			set { allBox.Text = value; }
		}

		public string AdvancedAny {
			get { return anyBox.Text; }
			set { anyBox.Text = value; }
		}

		public string AdvancedPhrase {
			get { return phraseBox.Text; }
			set { phraseBox.Text = value; }
		}

		public string AdvancedWithout {
			get { return withoutBox.Text; }
			set { withoutBox.Text = value; }
		}

		public bool BackEnabled {
			get { return backButton.Enabled; }
			set { backButton.Enabled = value; }
		}

		public bool FwdEnabled {
			get { return fwdButton.Enabled; }
			set { fwdButton.Enabled = value; }
		}

		public bool ResultsFocused {
			get { return rtfArea.Focused; }
		}

		// Pixels from the panel's top to the results
		public int ResultsOffset {
			get { return rtfArea.Top; }
		}

		public void ShowSearchSimple() {
			advancedPanel.Visible = false;
			simplePanel.Visible = true;
			LayoutContents();
		}

		public void ShowSearchAdvanced() {
			simplePanel.Visible = false;
			advancedPanel.Visible = true;
			LayoutContents();
		}

		// Puts a search's values in the forms; the simple query box only when setSimple is true
		public void SetSearchValues(SearchEventArgs e, bool setSimple) {
			allBox.Text = e.AdvancedAll;
			phraseBox.Text = e.AdvancedPhrase;
			anyBox.Text = e.AdvancedAny;
			withoutBox.Text = e.AdvancedWithout;
			modifiedBox.Text = e.AdvancedModified;
			filenameBox.Text = e.AdvancedFilename;
			if (setSimple) {
				simpleQueryBox.Text = e.SimpleQuery;
			}
		}

		// The registration lines beside the logo (RTF); may come from the builder thread
		public void SetSerialString(string rtf) {
			// Calls from another thread are queued to the UI thread and return at once. The queued
			// call comes back here with InvokeRequired false.
			if (InvokeRequired) {
				BeginInvoke(new MethodInvoker(delegate { SetSerialString(rtf); }));
				return;
			}
			serialBox.Rtf = rtf;
		}

		public void FocusSearchForm() {
			if (advancedPanel.Visible) {
				allBox.Focus();
			} else {
				simpleQueryBox.Focus();
			}
		}

		// The search forms' font; the results keep the sizes of their RTF
		public void EnableLargeFont() {
			if (largeFont == null)
				largeFont = new Font(Control.DefaultFont.FontFamily, 10f);
			SetFormFont(largeFont);
		}

		public void DisableLargeFont() {
			SetFormFont(Control.DefaultFont);
		}

		private void SetFormFont(Font font) {
			simplePanel.Font = font;
			advancedPanel.Font = font;
			backButton.Font = font;
			fwdButton.Font = font;
		}

		/// <summary>
		/// Shared by both Search buttons and Enter in every box. The simple query is copied in
		/// either mode. In simple mode the advanced fields keep SearchEventArgs' empty defaults.
		/// </summary>
		private void OnSearch(object sender, EventArgs e) {
			SearchEventArgs search = new SearchEventArgs();
			search.SimpleQuery = simpleQueryBox.Text;
			if (advancedPanel.Visible) {
				search.Mode = SearchMode.Advanced;
				search.AdvancedAll = allBox.Text;
				search.AdvancedPhrase = phraseBox.Text;
				search.AdvancedAny = anyBox.Text;
				search.AdvancedWithout = withoutBox.Text;
				search.AdvancedModified = modifiedBox.Text;
				search.AdvancedFilename = filenameBox.Text;
			} else {
				search.Mode = SearchMode.Simple;
			}
			if (SearchClicked != null) {
				SearchClicked(this, search);
			}
		}

		private void OnQueryBox_KeyDown(object sender, KeyEventArgs e) {
			if (e.KeyCode == Keys.Enter) {
				// Keeps the Enter key press from going on to the box itself.
				e.SuppressKeyPress = true;
				OnSearch(sender, e);
			}
		}

		private void OnBack(object sender, EventArgs e) {
			if (BackClicked != null) {
				BackClicked(this, e);
			}
		}

		private void OnFwd(object sender, EventArgs e) {
			if (FwdClicked != null) {
				FwdClicked(this, e);
			}
		}

		private void OnAdvancedLink(object sender, LinkLabelLinkClickedEventArgs e) {
			ShowSearchAdvanced();
			FocusSearchForm();
		}

		private void OnSimpleLink(object sender, LinkLabelLinkClickedEventArgs e) {
			ShowSearchSimple();
			FocusSearchForm();
		}

		/// <summary>
		/// The results' width and text when their height was last set. FitResults compares against
		/// it so the area may shrink only after one of them changes.
		/// </summary>
		private string fittedFor;

		private void OnResults_Changed(object sender, EventArgs e) {
			FitResults();
		}

		// Back, Forward and the results go below the form that is shown
		private void LayoutContents() {
			// Only one form is visible at a time, and both start at the same place.
			Panel form = advancedPanel.Visible ? advancedPanel : simplePanel;
			form.Width = Width;		// Mono does not resize a hidden panel with its anchors
			backButton.Top = form.Bottom + 4;
			fwdButton.Top = form.Bottom + 4;
			rtfArea.Top = backButton.Bottom + 8;
			FitResults();
		}

		// The results area takes the height of its text, the panel grows with it.
		// (Mono's RichTextBox raises no ContentsResized, so the text is measured.)
		private void FitResults() {
			// Two lines of the font, plus the distance from the top of the first character to the
			// top of the last. For example, with a font height of 13, empty results give 26. If
			// the last character sits 200 pixels below the first, the height is 226.
			int height = 2 * rtfArea.Font.Height;
			if (rtfArea.TextLength > 0) {
				height += rtfArea.GetPositionFromCharIndex(rtfArea.TextLength - 1).Y - rtfArea.GetPositionFromCharIndex(0).Y;
			}
			if (rtfArea.Height != height) {
				// Mono lays the same text out shorter once the area is taller than it: the area only grows
				// until the text or its width changes, or the two heights would take turns for ever
				string layout = rtfArea.Width + rtfArea.Text;
				// For example, say the area is 226 high and the same text and width now measure
				// 210. The area stays at 226. Once the text or width changes, it can drop to 210.
				if (height > rtfArea.Height || layout != fittedFor) {
					fittedFor = layout;
					rtfArea.Height = height;
				}
			}
			// The panel ends at the results' bottom plus its bottom padding. The event is raised
			// only when that height really changes, so repeated fits do not raise it again.
			if (Height != rtfArea.Bottom + DockPadding.Bottom) {
				Height = rtfArea.Bottom + DockPadding.Bottom;
				if (ContentsResized != null) {
					ContentsResized(this, new ContentsResizedEventArgs(rtfArea.Bounds));
				}
			}
		}

		/// <summary>
		/// Adds one labelled row to the advanced form. The label is nudged 3 pixels down to line up
		/// with the box's text. The box's right anchor lets it stretch with the panel. Enter in the
		/// box starts a search.
		/// </summary>
		private TextBox AddField(string label, int top) {
			Label text = new Label();
			text.Location = new Point(8, top + 3);
			text.Size = new Size(150, 20);
			text.Text = label;
			TextBox box = new TextBox();
			box.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
			box.Location = new Point(160, top);
			box.Size = new Size(601, 20);
			box.KeyDown += new KeyEventHandler(OnQueryBox_KeyDown);
			advancedPanel.Controls.Add(text);
			advancedPanel.Controls.Add(box);
			return box;
		}

		/// <summary>
		/// The Top values given here to Back, Forward and the results are only starting values;
		/// LayoutContents replaces them. The results' TextChanged, Invalidated and SizeChanged
		/// events all lead to FitResults.
		/// </summary>
		private void InitializeComponent() {
			this.SuspendLayout();
			// The controls end 24 pixels short of the right edge: MainForm makes the
			// panel as wide as the whole window, border included
			this.Size = new Size(885, 122);
			this.BackColor = SystemColors.Window;
			// 
			// headPanel and serialBox
			// 
			this.headPanel = new FHHeadPanel();
			this.headPanel.Location = new Point(8, 4);
			this.serialBox = new RichTextBox();
			this.serialBox.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
			this.serialBox.BackColor = SystemColors.Window;
			this.serialBox.BorderStyle = BorderStyle.None;
			this.serialBox.DetectUrls = false;
			this.serialBox.Location = new Point(220, 8);
			this.serialBox.ReadOnly = true;
			this.serialBox.ScrollBars = RichTextBoxScrollBars.None;
			this.serialBox.Size = new Size(641, 34);
			this.serialBox.TabStop = false;
			// 
			// simplePanel
			// 
			this.simplePanel = new Panel();
			this.simplePanel.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
			this.simplePanel.Location = new Point(0, 48);
			this.simplePanel.Size = new Size(885, 56);
			this.simpleQueryBox = new TextBox();
			this.simpleQueryBox.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
			this.simpleQueryBox.Location = new Point(8, 4);
			this.simpleQueryBox.Size = new Size(753, 20);
			this.simpleQueryBox.KeyDown += new KeyEventHandler(OnQueryBox_KeyDown);
			this.simpleSearchButton = new Button();
			this.simpleSearchButton.Anchor = AnchorStyles.Top | AnchorStyles.Right;
			this.simpleSearchButton.Location = new Point(769, 2);
			this.simpleSearchButton.Size = new Size(92, 28);
			this.simpleSearchButton.Text = "Search";
			this.simpleSearchButton.Click += new EventHandler(OnSearch);
			this.advancedLink = new LinkLabel();
			this.advancedLink.Location = new Point(8, 32);
			this.advancedLink.Size = new Size(150, 20);
			this.advancedLink.Text = "Advanced search";
			this.advancedLink.LinkClicked += new LinkLabelLinkClickedEventHandler(OnAdvancedLink);
			this.simplePanel.Controls.AddRange(new Control[] { this.simpleQueryBox, this.simpleSearchButton, this.advancedLink });
			// 
			// advancedPanel
			// 
			this.advancedPanel = new Panel();
			this.advancedPanel.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
			this.advancedPanel.Location = new Point(0, 48);
			this.advancedPanel.Size = new Size(885, 198);
			this.allBox = AddField("With all of the words:", 4);
			this.phraseBox = AddField("With the exact phrase:", 32);
			this.anyBox = AddField("With any of the words:", 60);
			this.withoutBox = AddField("Without the words:", 88);
			this.filenameBox = AddField("File name:", 144);
			this.modifiedBox = new ComboBox();
			this.modifiedBox.Location = new Point(160, 116);
			this.modifiedBox.Size = new Size(200, 21);
			this.modifiedBox.Items.AddRange(new object[] { "", "today", "yesterday", "this week", "last week", "last 30 days" });
			this.modifiedBox.KeyDown += new KeyEventHandler(OnQueryBox_KeyDown);
			Label modifiedLabel = new Label();
			modifiedLabel.Location = new Point(8, 119);
			modifiedLabel.Size = new Size(150, 20);
			modifiedLabel.Text = "Modified:";
			this.advancedSearchButton = new Button();
			this.advancedSearchButton.Anchor = AnchorStyles.Top | AnchorStyles.Right;
			this.advancedSearchButton.Location = new Point(769, 2);
			this.advancedSearchButton.Size = new Size(92, 28);
			this.advancedSearchButton.Text = "Search";
			this.advancedSearchButton.Click += new EventHandler(OnSearch);
			this.simpleLink = new LinkLabel();
			this.simpleLink.Location = new Point(8, 174);
			this.simpleLink.Size = new Size(150, 20);
			this.simpleLink.Text = "Simple search";
			this.simpleLink.LinkClicked += new LinkLabelLinkClickedEventHandler(OnSimpleLink);
			this.advancedPanel.Controls.AddRange(new Control[] { modifiedLabel, this.modifiedBox, this.advancedSearchButton, this.simpleLink });
			// 
			// backButton, fwdButton
			// 
			this.backButton = new Button();
			this.backButton.Location = new Point(8, 108);
			this.backButton.Size = new Size(80, 28);
			this.backButton.Text = "< Back";
			this.backButton.Click += new EventHandler(OnBack);
			this.fwdButton = new Button();
			this.fwdButton.Location = new Point(92, 108);
			this.fwdButton.Size = new Size(80, 28);
			this.fwdButton.Text = "Forward >";
			this.fwdButton.Click += new EventHandler(OnFwd);
			// 
			// rtfArea
			// 
			this.rtfArea = new FHRichTextBox();
			this.rtfArea.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
			this.rtfArea.BackColor = SystemColors.Window;
			this.rtfArea.BorderStyle = BorderStyle.None;
			this.rtfArea.DetectUrls = false;
			this.rtfArea.Location = new Point(8, 140);
			this.rtfArea.ReadOnly = true;
			this.rtfArea.ScrollBars = RichTextBoxScrollBars.None;
			this.rtfArea.Size = new Size(853, 40);
			this.rtfArea.TextChanged += new EventHandler(OnResults_Changed);
			this.rtfArea.Invalidated += new InvalidateEventHandler(OnResults_Changed);
			this.rtfArea.SizeChanged += new EventHandler(OnResults_Changed);
			this.Controls.AddRange(new Control[] { this.headPanel, this.serialBox, this.simplePanel, this.advancedPanel, this.backButton, this.fwdButton, this.rtfArea });
			this.ResumeLayout(false);
		}
	}
}
