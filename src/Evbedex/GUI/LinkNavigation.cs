/*
 * Turns spans of the rich-text result area into clickable links. A HyperlinkList records each
 * link's type, target, length and offset, and the three mouse handlers hooked in the constructor
 * look up the character under the pointer. From that lookup they choose the cursor, tooltip and
 * status-bar text, start a file drag, or run the link's action on a single left click. Navigation
 * links rewrite the shown text in place, so each such edit must keep every entry's Distance in
 * step with the text, because positions are computed from those offsets. MouseDown, MouseMove and
 * MouseUp share the drag and caret-lock fields.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Evbedex.GUI.Panels;

namespace Evbedex.GUI
{
	public class LinkNavigation 
	{
		private MainForm		mainForm;   // Main form
		private FHMainPanel		mainPanel;	// Container which holds main interface panel
		private	HyperlinkList	links;		// Array of links
		private System.Windows.Forms.ToolTip	linkToolTip;
		/// <summary>
		/// Link type whose tooltip is currently set, so MouseMove calls SetToolTip only when the
		/// pointer moves onto a different kind of link; LinkType.Null means no tooltip is shown.
		/// </summary>
		private LinkType		toolTipState;
		private bool			beginDragState;	// True if the left mouse button is being held down
		private int				dragX, dragY;	// Coordinates where the left mouse button was pressed
		/// <summary>
		/// One-element array because the FileDrop data format takes an array of paths; MouseDown
		/// stores the pressed Open link's target in slot 0.
		/// </summary>
		private string[]		dragText=new string[1];
		/// <summary>
		/// Character index where the caret is pinned while the button is held on an Open link; -1
		/// when nothing is pinned.
		/// </summary>
		private int				lockSelection;
		/// <summary>
		/// When true, status text shows raw link data and pointer coordinates instead of the
		/// friendly descriptions.
		/// </summary>
		private bool			debugLinks=false;

		public LinkNavigation(MainForm CurrentInterface, FHMainPanel CurrentMainPanel, bool ToolTipsEnabled)
		{
			mainForm	= CurrentInterface;
			mainPanel	= CurrentMainPanel;
			links		= new HyperlinkList();

			// All link handling runs from these three handlers on the rich-text area.
			mainPanel.rtfArea.MouseMove += 
				new System.Windows.Forms.MouseEventHandler(this.OnRTFArea_MouseMove);
			mainPanel.rtfArea.MouseDown += 
				new System.Windows.Forms.MouseEventHandler(this.OnRTFArea_MouseDown);
			mainPanel.rtfArea.MouseUp += 
				new System.Windows.Forms.MouseEventHandler(this.OnRTFArea_MouseUp);

			linkToolTip					= new System.Windows.Forms.ToolTip();
			// Delays are in milliseconds: the tip appears almost at once when the pointer rests
			// and disappears after five seconds.
			linkToolTip.InitialDelay	= 1;
			linkToolTip.ReshowDelay		= 1;
			linkToolTip.AutoPopDelay	= 5000;
			linkToolTip.Active			= ToolTipsEnabled;
			lockSelection				= -1;
		}

		public bool ToolTipsEnabled
		{
			get { return linkToolTip.Active; }
			set { linkToolTip.Active = value; }
		}
		
		// -----------------------------------
		public Hyperlink AddLink(int b, string l, LinkType t)
		{
			return links.Add(b, l, t);
		}

		public void EndLink(int e)
		{
			links.End(e);
		}

		public void ClearLinks()
		{
			links.Clear();
		}

		// -----------------------------------
		// Called when the mouse is moved over the RTF display area
		//
		// What do we want to happen when the mouse is moved over a link?
		// 1. show a tool tip indicating what happens when we click that link
		// 2. change the link to indicate that we are currently over it

		private void OnRTFArea_MouseMove(object sender, MouseEventArgs e)
		{	
			// STEP 1 -----------------------------------
			if (lockSelection >= 0)
			{
				// Putting the caret back at the pinned index with zero length on each move keeps
				// the rich-text box from extending a selection while the button is held on an Open
				// link.
				mainPanel.rtfArea.Select( lockSelection, 0 );
			}
			// Work out if a drag event has started
			if (beginDragState==true)
			{
				// Manhattan distance from the press point: a press at (10,10) and a move to
				// (11,11) gives 2, which exceeds 1 and starts the drag, while (11,10) gives 1 and
				// does not.
				int distanceMoved = Math.Abs(dragX - e.X) + Math.Abs(dragY - e.Y);
				// if more than 1 pixel moved do the drag...
				if ( distanceMoved > 1 )
				{
					System.IO.FileInfo p = new System.IO.FileInfo(dragText[0]);
					// Only an existing file is offered for dragging; the drag state is cleared
					// either way, so further moves behave as plain hovering.
					if (p.Exists)
					{
						DataObject dragdata = new DataObject(DataFormats.FileDrop, dragText);
						// DoDragDrop blocks until the drop ends; the Copy effect leaves the source
						// file where it is.
						mainPanel.rtfArea.DoDragDrop(dragdata, DragDropEffects.Copy);
					}
					beginDragState = false; // don't allow more than one drag...
					lockSelection = -1;
					// Returning here skips the hover updates for this event.
					return;
				}
			}

			// STEP 2 -----------------------------------
			int charIndex = mainPanel.rtfArea.GetCharIndexFromPosition(new Point(e.X,e.Y));
			Hyperlink hLink = links.Lookup(charIndex);

			if (hLink!=null)
			{
				switch(hLink.Type)
				{
					// Extract text is treated like plain text: I-beam cursor, no tooltip and an
					// empty status line.
					case LinkType.Extract:
						mainPanel.rtfArea.Cursor	= System.Windows.Forms.Cursors.IBeam;

						if (toolTipState != LinkType.Null)
						{
							linkToolTip.SetToolTip(mainPanel.rtfArea, "");
						}
						toolTipState = LinkType.Null;

						SetLinkStatus("");
						mainPanel.rtfArea.AllowDoubleClicks();
						break;

					case LinkType.ShowDir:
						mainPanel.rtfArea.Cursor	= System.Windows.Forms.Cursors.Hand;
						
						if (toolTipState != LinkType.ShowDir)
						{
							// With Constants.DEFAULT_DEPTH of 11 or less the tooltip reports an
							// expired evaluation, and MouseUp skips the matching action.
							if (Constants.DEFAULT_DEPTH > 11)
								linkToolTip.SetToolTip(mainPanel.rtfArea, "Open folder containing file.");
							else
								linkToolTip.SetToolTip(mainPanel.rtfArea, "Evaluation period is expired.  Opening folder is disabled.");
						}
						toolTipState = LinkType.ShowDir;

						SetLinkStatus(hLink.Link);
						mainPanel.rtfArea.AllowDoubleClicks();
						break;
					
					case LinkType.Open:
						mainPanel.rtfArea.Cursor	= System.Windows.Forms.Cursors.Hand;

						if (toolTipState != LinkType.Open)
						{
							if (Constants.DEFAULT_DEPTH > 11)
								linkToolTip.SetToolTip(mainPanel.rtfArea, "Open file");
							else
								linkToolTip.SetToolTip(mainPanel.rtfArea, "Evaluation period is expired. Opening file is disabled");
						}
						toolTipState = LinkType.Open;

						SetLinkStatus(hLink.Link);
						mainPanel.rtfArea.AllowDoubleClicks();
						break;
					
					case LinkType.NavShow:
						mainPanel.rtfArea.Cursor	= System.Windows.Forms.Cursors.Hand;
						

						if (toolTipState != LinkType.NavShow)
						{
							if (Constants.DEFAULT_DEPTH > 11)
								linkToolTip.SetToolTip(mainPanel.rtfArea, "Click to browse extract.");
							else
								linkToolTip.SetToolTip(mainPanel.rtfArea, "Evaluation period is expired.  Extract browsing is disabled.");
						}
						toolTipState = LinkType.NavShow;
						// Double-clicks are suppressed here and in most of the Nav cases below;
						// file and command links allow them.
						mainPanel.rtfArea.SuppressDoubleClicks();

						if (debugLinks==true)
							SetLinkStatus(hLink.Link);
						else
							if (Constants.DEFAULT_DEPTH > 11)
								SetLinkStatus("Show extract browsing tools.");
							else
								SetLinkStatus("Evaluation period is expired.  Extract browsing is disabled.");
						break;

					case LinkType.NavHide:
						mainPanel.rtfArea.Cursor	= System.Windows.Forms.Cursors.Hand;

						if (toolTipState != LinkType.NavHide)
						{
							linkToolTip.SetToolTip(mainPanel.rtfArea, "Click to hide extract browser tools.");
						}
						toolTipState = LinkType.NavHide;

						if (debugLinks==true)
							SetLinkStatus(hLink.Link);
						else
							SetLinkStatus("Hide extract browsing tools.");
						mainPanel.rtfArea.SuppressDoubleClicks();
						break;

					case LinkType.NavPrev:
						mainPanel.rtfArea.Cursor	= System.Windows.Forms.Cursors.Hand;

						if (toolTipState != LinkType.NavPrev)
						{
							linkToolTip.SetToolTip(mainPanel.rtfArea, "Find previous extract.");
						}
						toolTipState = LinkType.NavPrev;

						// Status text for these controls changes only in debug mode, where it
						// shows the combined argument string that ShowExtract would send.
						if (debugLinks==true)
						{
							SetLinkStatus(GetNavigationArgs(hLink));
						}
						break;

					case LinkType.NavNext:
						mainPanel.rtfArea.Cursor	= System.Windows.Forms.Cursors.Hand;

						if (toolTipState != LinkType.NavNext)
						{
							linkToolTip.SetToolTip(mainPanel.rtfArea, "Find next extract.");
						}
						toolTipState = LinkType.NavNext;

						if (debugLinks==true)
						{
							SetLinkStatus(GetNavigationArgs(hLink));
						}
						mainPanel.rtfArea.SuppressDoubleClicks();
						break;

					case LinkType.NavLeft:
						mainPanel.rtfArea.Cursor	= System.Windows.Forms.Cursors.Hand;

						if (toolTipState != LinkType.NavLeft)
						{
							linkToolTip.SetToolTip(mainPanel.rtfArea, "Scroll extract back.");
						}
						toolTipState = LinkType.NavLeft;

						if (debugLinks==true)
						{
							SetLinkStatus(GetNavigationArgs(hLink));
						}
						mainPanel.rtfArea.SuppressDoubleClicks();
						break;

					case LinkType.NavRight:
						mainPanel.rtfArea.Cursor	= System.Windows.Forms.Cursors.Hand;

						if (toolTipState != LinkType.NavRight)
						{
							linkToolTip.SetToolTip(mainPanel.rtfArea, "Scroll extract forward.");
						}
						toolTipState = LinkType.NavRight;

						if (debugLinks==true)
						{
							SetLinkStatus(GetNavigationArgs(hLink));
						}
						mainPanel.rtfArea.SuppressDoubleClicks();
						break;

					case LinkType.NavBegin:
						mainPanel.rtfArea.Cursor	= System.Windows.Forms.Cursors.Hand;

						if (toolTipState != LinkType.NavBegin)
						{
							linkToolTip.SetToolTip(mainPanel.rtfArea, "Go to beginning of file.");
						}
						toolTipState = LinkType.NavBegin;

						if (debugLinks==true)
						{
							SetLinkStatus(GetNavigationArgs(hLink));
						}
						mainPanel.rtfArea.SuppressDoubleClicks();
						break;

					case LinkType.NavEnd:
						mainPanel.rtfArea.Cursor	= System.Windows.Forms.Cursors.Hand;

						if (toolTipState != LinkType.NavEnd)
						{
							linkToolTip.SetToolTip(mainPanel.rtfArea, "Go to end of file.");
						}
						toolTipState = LinkType.NavEnd;

						if (debugLinks==true)
						{
							SetLinkStatus(GetNavigationArgs(hLink));
						}
						mainPanel.rtfArea.SuppressDoubleClicks();
						break;

					case LinkType.NavLess:
						mainPanel.rtfArea.Cursor	= System.Windows.Forms.Cursors.Hand;

						if (toolTipState != LinkType.NavLess)
						{
							linkToolTip.SetToolTip(mainPanel.rtfArea, "Show less extract.");
						}
						toolTipState = LinkType.NavLess;

						if (debugLinks==true)
						{
							SetLinkStatus(GetNavigationArgs(hLink));
						}
						mainPanel.rtfArea.SuppressDoubleClicks();
						break;

					case LinkType.NavMore:
						mainPanel.rtfArea.Cursor	= System.Windows.Forms.Cursors.Hand;
						
						if (toolTipState != LinkType.NavMore)
						{
							linkToolTip.SetToolTip(mainPanel.rtfArea, "Show more extract.");
						}
						toolTipState = LinkType.NavMore;

						if (debugLinks==true)
						{
							SetLinkStatus(GetNavigationArgs(hLink));
						}
						mainPanel.rtfArea.SuppressDoubleClicks();
						break;

					case LinkType.Cmd:
						mainPanel.rtfArea.Cursor	= System.Windows.Forms.Cursors.Hand;

						if (toolTipState != LinkType.Null)
						{
							linkToolTip.SetToolTip(mainPanel.rtfArea, "");
						}
						toolTipState = LinkType.Cmd;

						SetLinkStatus(hLink.Link);
						mainPanel.rtfArea.AllowDoubleClicks();
						break;

					case LinkType.Callback:
						mainPanel.rtfArea.Cursor	= System.Windows.Forms.Cursors.Hand;

						if (toolTipState != LinkType.Null)
						{
							linkToolTip.SetToolTip(mainPanel.rtfArea, "");
						}
						toolTipState = LinkType.Callback;

						SetLinkStatus("");
						mainPanel.rtfArea.AllowDoubleClicks();
						break;
				}
			}
			else
			{	
				// No link is under the pointer: restore the text cursor and clear the tooltip and
				// status.
				mainPanel.rtfArea.Cursor	= System.Windows.Forms.Cursors.IBeam;

				if (toolTipState != LinkType.Null)
				{
					linkToolTip.SetToolTip(mainPanel.rtfArea, "");
				}
				toolTipState = LinkType.Null;
				
				SetLinkStatus("");
			}

			// Debug output overwrites the status text set above with the pointer position, the
			// character index and the link's fields.
			if (debugLinks==true)
			{
				if (hLink!=null)
				{
					if (hLink.Link!=null)
						mainForm.StatusBar_SetLinkStatusText("{" + e.X + ", " + e.Y + "}   {Loc=" + charIndex + "}     {Index=" + hLink.Index + "}      {Type=" + hLink.Type + "}     {Dist=" + hLink.Distance + "}     {Len=" + hLink.Length + "}    {Link=" + hLink.Link+"}");
					else
						mainForm.StatusBar_SetLinkStatusText("{" + e.X + ", " + e.Y + "}   {Loc=" + charIndex + "}     {Index=" + hLink.Index + "}      {Type=" + hLink.Type + "}     {Dist=" + hLink.Distance + "}     {Len=" + hLink.Length + "}");
				}
				else
					mainForm.StatusBar_SetLinkStatusText("{" + e.X + ", " + e.Y + "}   {Loc=" + charIndex + "}" );
			}
		}


		// ------------------------------------------------------------------------
		private void OnRTFArea_MouseDown(object sender, System.Windows.Forms.MouseEventArgs e)
		{	
			// check for a drag initiation...
			Point pos			= new Point(e.X,e.Y);
			int	  charIndex		= mainPanel.rtfArea.GetCharIndexFromPosition(pos);
			Hyperlink hlink		= links.Lookup(charIndex);
			
			if (hlink!=null)
			{
				// Only Open links start a drag and pin the caret; presses on other links leave the
				// drag state untouched.
				if (hlink.Type==LinkType.Open)
				{
					lockSelection				= charIndex;
					dragText[0]				= hlink.Link; 
					beginDragState		= true;
					dragX				= e.X; 
					dragY				= e.Y;
					// Collapsing the selection at the press point stops the press from starting a
					// text selection.
					mainPanel.rtfArea.Select(lockSelection, 0);
				}
			}
		}

		private void OnRTFArea_MouseUp(object sender, System.Windows.Forms.MouseEventArgs e)
		{
			// Releasing the button always ends any pending drag and frees the pin, after restoring
			// the caret one last time.
			beginDragState		= false;
			if (lockSelection >= 0)
			{
				mainPanel.rtfArea.Select(lockSelection, 0);
			}
			lockSelection				= -1;

			// Only a single left click acts; a double-click arrives with e.Clicks of 2 and does
			// nothing here.
			if (e.Button == MouseButtons.Left && e.Clicks == 1)
			{
				Point pos	= new Point(e.X,e.Y);
				int location	= mainPanel.rtfArea.GetCharIndexFromPosition(pos);
				Hyperlink link	= links.Lookup(location);

				if (link!=null)
				{
					// Every action gets the same two-element argument pair: a GET verb and the
					// link's target string.
					string[] args	= {"GET", link.Link};
					// The wait cursor covers the action and is replaced by the hand cursor
					// afterwards, since the pointer is still over a link.
					mainPanel.rtfArea.Cursor	= System.Windows.Forms.Cursors.WaitCursor;

					switch(link.Type)
					{
						case LinkType.Cmd:
							mainForm.PerformSearch(mainForm.PerformSearch_ConvertSearchArgs(args), false, false);
							mainForm.ScrollToSearchResults();
							break;
					
						case LinkType.Callback:
							mainForm.PerformCallback(args);
							mainForm.ScrollToSearchResults();
							break;

						case LinkType.NavShow:
							// link.Index is the list position of the + link;
							// ShowNavigationControls inserts the controls directly after it.
							if (Constants.DEFAULT_DEPTH > 11) ShowNavigationControls(link.Index);
							break;

						case LinkType.NavHide:
							RemoveNavigationControls(link.Index);
							break;

						case LinkType.NavPrev:
							// All eight movement controls share one path; their different link
							// strings become the request prefix in GetNavigationArgs.
							ShowExtract(link);
							break;

						case LinkType.NavNext:
							ShowExtract(link);
							break;

						case LinkType.NavLeft:
							ShowExtract(link);
							break;

						case LinkType.NavRight:
							ShowExtract(link);
							break;

						case LinkType.NavBegin:
							ShowExtract(link);
							break;

						case LinkType.NavEnd:
							ShowExtract(link);
							break;

						case LinkType.NavLess:
							ShowExtract(link);
							break;

						case LinkType.NavMore:
							ShowExtract(link);
							break;

						case LinkType.Open: 
							// Open and ShowDir make the same call; any difference comes only from
							// link.Link inside args.
							if (Constants.DEFAULT_DEPTH > 11)
								FHMain.EBS.service_request(args, "", 0, mainForm.DefaultExtractSize, false);													
							break;								

						case LinkType.ShowDir:
							if (Constants.DEFAULT_DEPTH > 11)							
								FHMain.EBS.service_request(args, "", 0, mainForm.DefaultExtractSize, false);													
							break;

						default:
							break;
					}

					mainPanel.rtfArea.Cursor	= System.Windows.Forms.Cursors.Hand;
				}
			}
		}

		private void SetLinkStatus(string s)
		{
			mainForm.StatusBar_SetLinkStatusText(s);
		}

		// ---------------------- Extract Browsing

		private Hyperlink InsertLink(int index, int relpos, string LinkText, string DispText, LinkType Type, string BeforeText, string AfterText)
		{
			int l;
			// The new link is inserted before the entry at index, so the existing L1 moves to
			// index + 1. The arithmetic treats Distance as the offset from the previous link's
			// start: L2 takes L1's old offset plus BeforeText, and L1 sits DispText plus AfterText
			// past L2. For example, with L1.Distance 40, DispText "<<" and three spaces after, L2
			// gets 40 and L1 gets 5.
			Hyperlink L1 = (Hyperlink)links.links[index];
			Hyperlink L2 = new Hyperlink(0, DispText.Length, LinkText, Type);
			links.links.Insert(index, L2);
			L2.Distance	= L1.Distance + BeforeText.Length;
			L1.Distance	= DispText.Length + AfterText.Length;

			// The location is read after the list update, so it is the new link's position; relpos
			// shifts the insertion point from there.
			l = links.GetLinkLocation(index);
			l += relpos;
			mainPanel.rtfArea.Select(l, 0);
			// The bold styling covers the whole inserted run, including the spacing text.
			mainForm.BeginBold();
			mainPanel.rtfArea.SelectedText = BeforeText + DispText + AfterText;
			mainForm.EndBold();

			return L2;
		}

		private void ShowNavigationControls(int link_num)
		{
			// Each call inserts before the entry at the next index, so the eight controls land in
			// this order directly after the + link, each followed by three spaces; the + link then
			// becomes the – hide link.
			InsertLink(link_num + 1, 0, "nav?<<", "<<", LinkType.NavPrev, "", "   ");
			InsertLink(link_num + 2, 0, "nav?>>", ">>", LinkType.NavNext, "", "   ");
			InsertLink(link_num + 3, 0, "nav?<", "<", LinkType.NavLeft, "", "   ");
			InsertLink(link_num + 4, 0, "nav?>", ">", LinkType.NavRight, "", "   ");
			InsertLink(link_num + 5, 0, "nav?├", "├", LinkType.NavBegin, "", "   ");
			InsertLink(link_num + 6, 0, "nav?┤", "┤", LinkType.NavEnd, "", "   ");
			InsertLink(link_num + 7, 0, "nav?...", "...", LinkType.NavLess, "", "   ");
			InsertLink(link_num + 8, 0, "nav?:::", ":::", LinkType.NavMore, "", "   ");
			ReplaceLink(link_num, LinkType.NavHide, "nav?hide", "–");
		}

		private void RemoveNavigationControls(int link_num)
		{
			// DeleteLinkRange with tonext removes the eight control links and all text up to the
			// following link, trailing spaces included, so exactly eight controls must follow
			// link_num, as ShowNavigationControls inserts them.
			ReplaceLink(link_num, LinkType.NavShow, "nav?show", "+");
			DeleteLinkRange(link_num + 1, link_num + 8, true);
		}

		private void ReplaceLink(int linknum, LinkType type, string link, string disp)
		{
			// The code indexes linknum + 1, so a link must follow the one being replaced.
			Hyperlink L1 = (Hyperlink)links.links[linknum];
			int l = links.GetLinkLocation(linknum);
			Hyperlink L2 = (Hyperlink)links.links[linknum + 1];

			// The area is read-only and is made writable only around each text change.
			mainPanel.rtfArea.Select(l, L1.Length);
			mainPanel.rtfArea.ReadOnly = false;
			mainPanel.rtfArea.SelectedText = "";
			mainPanel.rtfArea.ReadOnly = true;

			// The next link's offset shifts by the change in display length; replacing + with –
			// leaves it unchanged, since both are one character.
			L2.Distance	= L2.Distance - L1.Length + disp.Length;
			L1.Type		= type;
			L1.Link		= link;
			L1.Length	= disp.Length;

			mainPanel.rtfArea.ReadOnly = false;
			mainForm.BeginBold();
			// Inserting at the caret left by the deletion puts the new text where the old text
			// was.
			mainPanel.rtfArea.SelectedText = disp;
			mainForm.EndBold();
			mainPanel.rtfArea.ReadOnly = true;
		}

		private void DeleteLink(int linknum, bool tonext)
		{
			// With tonext the selection runs from this link's start to the next link's start,
			// removing any text between them; otherwise only the link's own text goes. The next
			// link then takes over this link's offset.
			Hyperlink L1 = (Hyperlink)links.links[linknum];
			int l = links.GetLinkLocation(linknum);
			Hyperlink L2 = (Hyperlink)links.links[linknum + 1];

			if (tonext)
			{
				mainPanel.rtfArea.Select(l, L2.Distance);
			}
			else
			{
				mainPanel.rtfArea.Select(l, L1.Length);
			}
			mainPanel.rtfArea.ReadOnly = false;
			mainPanel.rtfArea.SelectedText = "";
			mainPanel.rtfArea.ReadOnly = true;

			L2.Distance = L1.Distance;
			links.links.RemoveAt(linknum);
		}

		private void DeleteLinkRange(int linknum1, int linknum2, bool tonext)
		{
			Hyperlink L1 = (Hyperlink)links.links[linknum1];
			int l = links.GetLinkLocation(linknum1);
			Hyperlink L2 = (Hyperlink)links.links[linknum2];
			int s = links.GetLinkLocation(linknum2);
			Hyperlink L3 = (Hyperlink)links.links[linknum2 + 1];

			// s becomes the end of the range: with tonext, the start of the link after the range;
			// otherwise, the end of the last link's text. With the first link at 100, the last at
			// 130 and the next link's Distance 4, 34 characters are selected.
			if (tonext)
			{
				s += L3.Distance;
			}
			else
			{
				s += L2.Length;
			}
			mainPanel.rtfArea.Select(l, s - l);
			mainPanel.rtfArea.ReadOnly = false;
			mainPanel.rtfArea.SelectedText = "";
			mainPanel.rtfArea.ReadOnly = true;

			// L3 takes over L1's offset, since the text from L1's start up to L3 is removed.
			L3.Distance = L1.Distance;
			// The removal is always at linknum1 because entries shift down after each one; a range
			// of 1 to 8 removes eight entries.
			for (int i = linknum1; i <= linknum2; i++)
				links.links.RemoveAt(linknum1);
		}

		private Hyperlink GetNextExtractLink(Hyperlink l)
		{
			Hyperlink L=null;

			// Scans forward from l.Index and rewrites each visited entry's Index with its current
			// position, since inserts and deletes shift entries; returns null when no Extract link
			// follows.
			for (int i = l.Index; i < links.links.Count; i++)
			{
				L = (Hyperlink)links.links[i];
				L.Index = i;
				if (L.Type == LinkType.Extract)
				{
					return L;
				}
			}

			return null;
		}

		private string GetNavigationArgs(Hyperlink l)
		{
			Hyperlink L = GetNextExtractLink(l);
			if (L == null)
			{
				return "";
			}

			// Drops the first seven characters of the extract link's target and appends the rest
			// to the control's link: control "nav?>>" and a target of seven leading characters
			// then "abc" give "nav?>>abc". A target shorter than seven characters makes Substring
			// throw.
			return l.Link + L.Link.Substring(7, L.Link.Length - 7);
		}

		private void ShowExtract(Hyperlink l)
		{
			// The argument string is built before the extract text is removed, while L still holds
			// its old link.
			string s = GetNavigationArgs(l);
			Hyperlink L = GetNextExtractLink(l);
			if (L == null)
			{
				return;
			};
			Hyperlink n = links.GetNextLink(L);

			int xLocation = 0, oldLength;

			xLocation = links.GetLinkLocation(L.Index);
			oldLength = L.Length;

			// Screen and scrollbar updates stay off while the old extract is deleted and the new
			// one is written.
			mainPanel.rtfArea.SuspendUpdate();
			mainForm.ScrollBar_SetAllowUpdates(false);

			
			mainPanel.rtfArea.Select(xLocation, oldLength);
			mainPanel.rtfArea.ReadOnly = false;
			mainPanel.rtfArea.SelectedText = "";
			mainPanel.rtfArea.ReadOnly = true;

			// update the new text position
			if (n != null)
			{
				// Offsets after the deleted text move back by its length.
				n.Distance = n.Distance - oldLength;
			}
			
			L.Length = 0;
			// The code after this call reads the last list entry as the Hyperlink describing the
			// newly inserted extract.
			FHMain.EBS.insert_extract_alt(s);
			
			mainPanel.rtfArea.ReadOnly = false;
			mainPanel.rtfArea.SelectedText = "";
			mainPanel.rtfArea.ReadOnly = true;

			mainPanel.rtfArea.ResumeUpdate();
			mainForm.ScrollBar_SetAllowUpdates(true);

			// The last entry's length, type and link are copied onto L, the next link moves
			// forward by the new length, and that entry is removed so the extract keeps one list
			// entry. For example, replacing 120 characters with 150 first takes 120 off n and then
			// adds 150.
			Hyperlink L3 = (Hyperlink)links.links[links.links.Count - 1];
			if (n != null)
			{
				n.Distance += L3.Length;
			}
			L.Length = L3.Length;
			L.Type = L3.Type;
			L.Link = L3.Link;
			links.links.RemoveAt(links.links.Count - 1);
		}
	}
}
