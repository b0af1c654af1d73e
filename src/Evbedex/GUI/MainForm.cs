/*
 * Runs the main search window. The results panel scrolls by moving its Top against a separate
 * vertical scroll bar, with a status bar, menus, a tray icon with a quick-query form, and printing
 * around it. The constructor runs startup in a fixed order: it reads the registry and the
 * preference file, then wires events from the panel and from the shared FHMain.EBS objects. Search
 * output arrives through the public Write, Begin and End methods. These first build an RTF string
 * with a font stack, and after WriteTrailer they edit the rich text box in place, while textLength
 * counts visible characters for link placement. A close either hides the window to the tray or,
 * once systemShuttingDown is set, ends the program through ApplicationExit.
 */
namespace Evbedex.GUI {
    using Evbedex;
    using Evbedex.GUI.Panels;
    using Microsoft.Win32;
    using System;
    using System.Collections;
    using System.ComponentModel;
    using System.Diagnostics;
    using System.Drawing.Printing;
    using System.IO;
    using System.Management;
    using System.Reflection;
    using System.Runtime.InteropServices;
    using System.Text.RegularExpressions;
    using System.Threading;
    using System.Windows.Forms;
    using Font = System.Drawing.Font;
    using FontStyle = System.Drawing.FontStyle;
    using Graphics = System.Drawing.Graphics;
    using Icon = System.Drawing.Icon;
    using Image = System.Drawing.Image;
    using Point = System.Drawing.Point;
    using Rectangle = System.Drawing.Rectangle;
    using Size = System.Drawing.Size;
    using SystemColors = System.Drawing.SystemColors;

    /// <summary>
    /// Scrolling never uses the form's own scrolling: the scroll paths keep fhMainPanel.Top equal
    /// to fhMainPanelTop minus scrollBar.Value, so code that changes one of them must also set the
    /// other.
    /// </summary>
    public class MainForm : Form {
        private const int link_span_kludge = 0;
        /// <summary>
        /// Windows sends this message to each top-level window to ask whether the session may end;
        /// WndProc answers it.
        /// </summary>
        private const int WM_QUERYENDSESSION = 0x11;
        private char sneakers;
        private FHMainPanel fhMainPanel;
        private VScrollBar scrollBar;
        /// <summary>
        /// When false, scroll-bar recalculation, scroll-bar display, bar dragging and the wheel
        /// handler all do nothing. Callers can then resize the panel without the scroll state
        /// following each step; see ScrollBar_SetAllowUpdates.
        /// </summary>
        private bool allowScrollBarUpdates;
        private History history;
        private CloseNoticeForm closeNoticeForm;
        private FHUserPrefs userPrefs;
        private NotifyIcon notifyIcon;
        private MenuItem notifyIcon_OpenForm;
        private MenuItem notifyIcon_OpenMiniForm;
        private MenuItem notifyIcon_Exit;
        /// <summary>
        /// DateTime ticks of the last tray-icon left click taken as a single click; 0 until the
        /// first one.
        /// </summary>
        private long notifyIcon_ClickTime;
        private MainMenu mainMenu;
        private MenuItem mainMenu_File;
        private MenuItem mainMenu_File_PageSetup;
        private MenuItem mainMenu_File_Print;
        private MenuItem mainMenu_File_Separator;
        private MenuItem mainMenu_File_Exit;
        private MenuItem mainMenu_Edit;
        private MenuItem mainMenu_Edit_Copy;
        private MenuItem mainMenu_Edit_SelectAll;
        private MenuItem mainMenu_Options;
        private MenuItem mainMenu_Options_FileTypes;
        private MenuItem mainMenu_Options_Folders;
        private MenuItem mainMenu_Options_Preferences;
        private MenuItem mainMenu_Options_Email;
        private MenuItem mainMenu_Indexing;
        private MenuItem mainMenu_Indexing_Start;
        private MenuItem mainMenu_Indexing_Pause;
        private MenuItem mainMenu_Indexing_Stop;
        private MenuItem mainMenu_Indexing_Separator1;
        private MenuItem mainMenu_Indexing_Status;
        private MenuItem mainMenu_Indexing_Move;
        private MenuItem mainMenu_Indexing_Delete;
        private MenuItem mainMenu_Help;
        private MenuItem mainMenu_Help_Contents;
        private MenuItem mainMenu_Help_License;
        private MenuItem mainMenu_Help_Register;
        private MenuItem mainMenu_Help_About;
        /// <summary>
        /// Top of the panel when unscrolled, captured once after InitializeComponent; every scroll
        /// position is an offset above this value.
        /// </summary>
        private int fhMainPanelTop;
        /// <summary>
        /// Largest scroll offset that can be reached, set by ScrollBar_SetValues to Maximum -
        /// LargeChange + 1. Keyboard, wheel and history scrolling clamp to it.
        /// </summary>
        private int keyboardScrollMax;
        /// <summary>
        /// Set before a real close (session end, a first-run chooser cancelled, or
        /// ApplicationExit), so OnMainForm_Closing lets the close through instead of hiding to the
        /// tray.
        /// </summary>
        private bool systemShuttingDown;
        /// <summary>
        /// Keeps ApplicationExit from running its body twice.
        /// </summary>
        private bool applicationExiting;
        private DebugForm debugWindow;
        private MiniQueryForm miniQuery;
        private LinkNavigation linkNav;
        private FHStatusBar statusBar;
        /// <summary>
        /// Calls StatusBar_UpdateDiskUsage on a thread-pool thread; StatusBar_Refresh switches its
        /// period between DISK_UPDATE_INTERVAL minutes and 15 seconds.
        /// </summary>
        public System.Threading.Timer diskUpdateTimer;
        /// <summary>
        /// True while the timer runs on the 15-second period, so the period changes only when the
        /// status mode moves between the idle and busy groups.
        /// </summary>
        private bool diskUpdatesFast;
        /// <summary>
        /// RTF \fs sizes, counted in half-points, for body text and the small, smaller and trim
        /// variants; they are chosen from the font-size preference in MainForm_UpdateFontSize.
        /// </summary>
        private int fontSize;
        private int fontSizeSmall;
        private int fontSizeSmaller;
        private int fontSizeTrim;
        private HelpProvider helpProvider;
        private IContainer components;
        private AtomicCounter diskCallbackCounter;
        private MoveIndexInfoForm moveInfoForm;
        private PageSetupDialog pageSetupDialog;
        private PrintDocument printDocument;
        private PrintDialog printDialog;
        /// <summary>
        /// Index of the first character not yet printed; PrintPage advances it page by page and
        /// BeginPrint resets it to 0.
        /// </summary>
        private int printFirstCharOnPage;
        /// <summary>
        /// Off-screen rich text box that holds a copy of the results, with the search terms added,
        /// for printing.
        /// </summary>
        private FHRichTextBox printRTB;
        /// <summary>
        /// Query text put on printouts, rebuilt after each advanced search.
        /// </summary>
        private string printSearchQuery;
        /// <summary>
        /// Screen resolution read in InitMainForm; Indent uses dpiX to convert inches to pixels.
        /// </summary>
        private float dpiX;
        private float dpiY;
        /// <summary>
        /// Stack of FontDetails. The bottom entry is the base font, and each Begin call pushes a
        /// changed copy of the top entry.
        /// </summary>
        private Stack fontStack;
        /// <summary>
        /// RTF text being built while proceduralFormatting is false.
        /// </summary>
        private string responseText;
        /// <summary>
        /// False while output is built as an RTF string. True after WriteTrailer has loaded that
        /// string; from then on Write inserts at the caret, and the bold and emphasis calls change
        /// the selection font directly.
        /// </summary>
        private bool proceduralFormatting;
        /// <summary>
        /// Number of visible characters written since WriteHeader. RTF control words are left out
        /// of the count, so the link offsets given to LinkNavigation line up with the displayed
        /// text.
        /// </summary>
        private int textLength;
        /// <summary>
        /// RTF note about corrections made to a simple query; it is passed with the next request
        /// and then cleared.
        /// </summary>
        private string errorMessage;
        /// <summary>
        /// Runs each startup step in its own try block and stops at the first one that throws,
        /// after telling the user which step failed, so the form can be left partly built. The
        /// order matters: later steps use userPrefs, history and linkNav, which InitMainForm
        /// creates. isBig only adds the longer welcome text.
        /// </summary>
        public MainForm(bool isBig) {
            this.sneakers = ' ';
            try {
                this.InitializeComponent();
            } catch {
                MessageBox.Show("ERROR: MidaDor Search could not initialize main window.\nFor assistance, please send email to support@product.example.", "Problem Starting MidaDor Search", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                return;
            }
            try {
                // The registration banner needs fhMainPanel, which InitializeComponent has just
                // created.
                this.buildPanelString();
            } catch {
                MessageBox.Show("ERROR: MidaDor Search could not create initialization string.\nFor assistance, please send email to support@product.example.", "Problem Starting MidaDor Search", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                return;
            }
            // Read before any scrolling moves the panel, so it is the unscrolled baseline for
            // every later offset.
            this.fhMainPanelTop = this.fhMainPanel.Top;
            try {
                // Loads the preferences and creates history, link navigation, the mini query form
                // and the disk timer, all of which later steps use.
                this.InitMainForm();
            } catch {
                MessageBox.Show("ERROR: MidaDor Search could not initialize main form.\nFor assistance, please send email to support@product.example.", "Problem Starting MidaDor Search", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                return;
            }
            try {
                // May show the folder and file-type choosers; cancelling either one on first run
                // calls Shutdown, which sets systemShuttingDown.
                this.InitCheckFirstTime();
            } catch {
                MessageBox.Show("ERROR: MidaDor Search failed first run check.\nFor assistance, please send email to support@product.example.", "Problem Starting MidaDor Search", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                return;
            }
            try {
                // After a cancelled first-run chooser the form is already closing, so the rest of
                // the setup is skipped.
                if (this.systemShuttingDown) {
                    return;
                }
            } catch {
                MessageBox.Show("ERROR: MidaDor Search could not check shutdown status.\nFor assistance, please send email to support@product.example.", "Problem Starting MidaDor Search", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                return;
            }
            try {
                // Runs after the first-run check so that it reads the folders and extensions the
                // choosers have just stored.
                this.InitEBSValues();
            } catch {
                MessageBox.Show("ERROR: MidaDor Search could not establish initial values.\nFor assistance, please send email to support@product.example.", "Problem Starting MidaDor Search", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                return;
            }
            try {
                this.InitNotifyIcon();
            } catch {
                MessageBox.Show("ERROR: MidaDor Search could not initialize the notify icon.\nFor assistance, please send email to support@product.example.", "Problem Starting MidaDor Search", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                return;
            }
            try {
                this.InitMainMenu();
            } catch {
                MessageBox.Show("ERROR: MidaDor Search could not initialize the main menu.\nFor assistance, please send email to support@product.example.", "Problem Starting MidaDor Search", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                return;
            }
            try {
                // The same handler is attached to the form and to every nested RichTextBox, so a
                // wheel turn scrolls the panel whichever of them gets it.
                MouseEventHandler handler = new MouseEventHandler(this.OnMainForm_MouseWheel);
                this.MouseWheel += handler;
                this.InitMouseWheel(this, handler);
            } catch {
                MessageBox.Show("ERROR: MidaDor Search could not initialize mouse wheel even handler.\nFor assistance, please send email to support@product.example.", "Problem Starting MidaDor Search", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                return;
            }
            try {
                this.InitHelpProvider();
            } catch {
                MessageBox.Show("ERROR: MidaDor Search could not initialize the help provider.\nFor assistance, please send email to support@product.example.", "Problem Starting MidaDor Search", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                return;
            }
            try {
                // The stored preference chooses the call, but ToolTips_Disable can still leave
                // tips on; see there.
                if (this.userPrefs.ToolTipsEnabled) {
                    this.ToolTips_Enable();
                } else {
                    this.ToolTips_Disable();
                }
            } catch {
                MessageBox.Show("ERROR: MidaDor Search could not initialize tool tips.\nFor assistance, please send email to support@product.example.", "Problem Starting MidaDor Search", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                return;
            }
            try {
                // An autorun start keeps the window hidden and shows only the tray icon.
                if (FHMain.AutoRun) {
                    this.InitAutoRun();
                }
            } catch {
                MessageBox.Show("ERROR: MidaDor Search could not initialize autorun mode.\nFor assistance, please send email to support@product.example.", "Problem Starting MidaDor Search", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                return;
            }
            try {
                // The handlers wired here use the panel, history, menus and database wrapper, so
                // this waits until they exist. History_UpdateButtons sets the back and forward
                // buttons from the still empty history.
                FHMain.MaxFiles += new MaxFilesEventHandler(this.OnFHMain_MaxFiles);
                FHMain.MoveInfo += new MoveInfoEventHandler(this.OnFHMain_MoveFileUpdate);
                FHMain.EBS.DBW.MoveInfo += new MoveInfoEventHandler(this.OnFHMain_MoveFileUpdate);
                // A single move-progress form is created here and reused for every index move.
                this.moveInfoForm = new MoveIndexInfoForm("");
                this.fhMainPanel.ContentsResized += new ContentsResizedEventHandler(this.OnFHMainPanel_Resize);
                this.fhMainPanel.SearchClicked += new SearchEventHandler(this.OnFHMainPanel_Search);
                this.History_UpdateButtons();
                this.fhMainPanel.FwdClicked += new FwdEventHandler(this.OnFHMainPanel_Fwd);
                this.fhMainPanel.BackClicked += new BackEventHandler(this.OnFHMainPanel_Back);
            } catch {
                MessageBox.Show("ERROR: MidaDor Search could not initialize main form event handlers.\nFor assistance, please send email to support@product.example.", "Problem Starting MidaDor Search", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                return;
            }
            try {
                // Plain instructions fill the rich text area until the first search replaces them.
                this.fhMainPanel.rtfArea.Text = "\nEnter your search terms in the box above and click the Search button.\n\n";
                if (isBig) {
                    this.fhMainPanel.rtfArea.Text = this.fhMainPanel.rtfArea.Text + "MidaDor Search provides instant search results by pre-indexing all of the files you have selected with it's Folder Chooser and Extension Chooser.  Building a complete index for the first time may take a while - about one hour per 500 files indexed.  This process is well worth the wait.  After all, how long have you lived without MidaDor Search?\n\nYou can search while the index is being built, but your search results may be incomplete.  Once the index is built, MidaDor Search will periodically update the index to reflect changes to your files.   Updating the index takes much less time than the time required to build the complete index.\n\nThe two green bars at the bottom right of the window show the progress of indexing.  The top bar shows the progress of the current indexing batch, and the bottom bar shows the total progress.  You can see more details about the indexing status by selecting Indexing | Show Status from the menu.\n";
                }
            } catch {
                MessageBox.Show("ERROR: MidaDor Search could not initialize main form text.\nFor assistance, please send email to support@product.example.", "Problem Starting MidaDor Search", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                return;
            }
            try {
                // The builder pushes status-bar and indexing-menu changes through these two
                // events, and the selection handler keeps Copy in step with the selection.
                this.fhMainPanel.rtfArea.SelectionChanged += new System.EventHandler(this.OnFHMainPanel_RTFArea_SelectionChanged);
                FHMain.EBS.Builder.UpdateStatusBar += new FHStatusBarUpdateEventHandler(this.OnStatusBar_BuilderUpdate);
                FHMain.EBS.Builder.UpdateIndexingMenu += new IndexingMenuUpdateEventHandler(this.OnIndexingMenu_BuilderUpdate);
            } catch {
                // This last step reports a failure, but no step follows it to be skipped.
                MessageBox.Show("ERROR: MidaDor Search could not initalize additional main form selection event handlers.\nFor assistance, please send email to support@product.example.", "Problem Starting MidaDor Search", MessageBoxButtons.OK, MessageBoxIcon.Hand);
            }
        }

        /// <summary>
        /// Hides the window and shows the tray icon, and also saves that preference, so a later
        /// close hides to the tray as well.
        /// </summary>
        private void InitAutoRun() {
            base.Visible = false;
            this.notifyIcon.Visible = true;
            this.userPrefs.ShowNotifyIcon = true;
        }

        /// <summary>
        /// Builds a small RTF document for the panel's registration banner from Notes.QuickCheck.
        /// Registered copies show name and serial number, and an evaluation shows the days left in
        /// bold plus a purchase line. An expired evaluation says so. The header sets Arial at
        /// \fs16, which is 8 point because RTF counts half-points. StatusBar_Refresh calls this
        /// again in Thinking and Sleeping modes so the days count stays current.
        /// </summary>
        private void buildPanelString() {
            string header = @"{\rtf1\ansi\ansicpg1252\deff0\deflang1033{\fonttbl{\f0\fswiss\fcharset0 Arial;}{\f1\fswiss\fprq2\fcharset0 Arial;}}" + "\r\n" + @"\viewkind4\uc1\pard\f0\fs16";
            string trailer = @"\f1\f0\fs20\par}";
            string userName;
            string serialNumber;
            string daysLeft;
            string firstLine = null;
            string secondLine = null;
            Notes.UserNote note = Notes.QuickCheck(out userName, out serialNumber, out daysLeft);
            switch (note) {
                case Notes.UserNote.Registered:
                    firstLine = "Registered to " + userName;
                    secondLine = "Serial number " + serialNumber;
                    break;

                case Notes.UserNote.Eval:
                    // Only the exact string "1" gets the singular "day"; any other text is shown
                    // with "days".
                    if (daysLeft.Equals("1")) {
                        firstLine = @"Evaluation mode: You have \b 1\b0  day remaining";
                    } else {
                        firstLine = @"Evaluation mode: You have \b " + daysLeft + @"\b0  days remaining";
                    }
                    secondLine = @"\b Please visit www.product.example for purchase information\b0";
                    break;

                case Notes.UserNote.None:
                    firstLine = "The evaluation period has expired";
                    secondLine = @"\b Please visit www.product.example for purchase information\b0";
                    break;
            }
            // If QuickCheck returns a value outside the three cases, both lines stay null, and
            // string concatenation turns null into empty text.
            string returnString = header + firstLine + @"\par " + secondLine + trailer;
            this.fhMainPanel.SetSerialString(returnString);
        }

        /// <summary>
        /// On a normal start, shows the folder chooser and then the file-type chooser when their
        /// registry values are empty, each after an explanatory message. An autorun start skips
        /// both, so a start hidden at logon opens no dialogs.
        /// </summary>
        private void InitCheckFirstTime() {
            if (FHMain.AutoRun) {
                return;
            }
            RegistryKey key = Registry.CurrentUser.CreateSubKey(@"Software\MidaDor\MidaDorSearch");
            // A missing value reads as the default "", so missing and empty are handled alike.
            if (((string)key.GetValue("Folders", "")) == "") {
                new InformationForm("You will be shown a form to select the folders that you would like MidaDor to search.  \"My Documents\" will be  selected by default.  If you are not sure what to do, leave it selected and click OK.  You can change the folders later through Options in the main menu.");
                // The key is closed before the chooser, which opens and writes the same key
                // itself.
                key.Close();
                this.ShowFolderChooser(true);
            } else {
                key.Close();
            }
            // Cancelling the folder chooser has already called Shutdown, so the file-type question
            // is not asked.
            if (!this.systemShuttingDown) {
                key = Registry.CurrentUser.CreateSubKey(@"Software\MidaDor\MidaDorSearch");
                if (((string)key.GetValue("Extensions", "")) == "") {
                    new InformationForm("You will be shown a form to select the file types that you would like MidaDor to search.  If you are not sure what to do, leave all items selected and click OK.  You can change the file types later through Options in the main menu.");
                    key.Close();
                    this.ShowExtChooser(true);
                } else {
                    key.Close();
                }
            }
        }

        /// <summary>
        /// Copies the stored data folder, extensions and folders into FHMain.EBS and decides
        /// whether indexing may start.
        /// </summary>
        private void InitEBSValues() {
            RegistryKey key = Registry.CurrentUser.CreateSubKey(@"Software\MidaDor\MidaDorSearch");
            // Appending "" turns a missing value into an empty string instead of null.
            FHMain.EBS.sApplicationData = ((string)key.GetValue("ApplicationData")) + "";
            Constants.sApplicationData = FHMain.EBS.sApplicationData;
            FHMain.EBS.sExtensions = (string)key.GetValue("Extensions");
            FHMain.EBS.sFolders = (string)key.GetValue("Folders");
            // AllowBuild must hold a string that bool.Parse accepts, such as "true" or "False"; a
            // missing or other value throws, and the constructor then reports this step as failed.
            bool allowBuild = bool.Parse((string)key.GetValue("AllowBuild"));
            // An autorun start never starts building at launch, whatever AllowBuild says.
            if (!FHMain.AutoRun) {
                FHMain.EBS.bStartBuild = allowBuild;
            } else {
                FHMain.EBS.bStartBuild = false;
            }
            if (!allowBuild) {
                FHMain.AutoRunFirstTime = false;
            }
            // The database wrapper is created here, and the constructor later subscribes to its
            // MoveInfo event.
            FHMain.EBS.DBW = new DatabaseWrapper();
        }

        private void InitHelpProvider() {
        }

        private void InitMainForm() {
            RegistryKey key = Registry.CurrentUser.CreateSubKey(@"Software\MidaDor\MidaDorSearch");
            // The preference file is fhprefs.dat inside the ApplicationData folder; if that value
            // is missing, the path becomes just "\fhprefs.dat".
            string prefFile = ((string)key.GetValue("ApplicationData")) + @"\fhprefs.dat";
            this.userPrefs = new FHUserPrefs(prefFile);
            // The window handle is stored in the registry as a 32-bit integer; reading Handle also
            // makes sure the native window exists at this point.
            key.SetValue("MainWindowHandle", base.Handle.ToInt32());
            key.Close();
            this.history = new History(100);
            this.MinimumSize = new Size(GUIConstants.MIN_CLIENT_WIDTH, GUIConstants.MIN_CLIENT_HEIGHT);
            base.Location = this.userPrefs.ApplicationLocation;
            Rectangle rect = Screen.PrimaryScreen.Bounds;
            // A saved position left of or above the primary screen, or within 150 pixels of its
            // right or bottom edge, is moved 100 pixels in from the top-left corner and saved.
            // Example: on a 1920x1080 screen at origin 0, X = 1800 is past 1770, so the window
            // moves to (100, 100).
            if ((((base.Location.X < rect.Left) || (base.Location.Y < rect.Top)) || (base.Location.X > (rect.Right - 150))) || (base.Location.Y > (rect.Bottom - 150))) {
                base.Location = new Point(rect.Left + 100, rect.Top + 100);
                this.userPrefs.ApplicationLocation = base.Location;
            }
            // The size is restored before maximizing, so the window comes back at the saved normal
            // size when the user restores it.
            if (this.userPrefs.ApplicationMaximized) {
                base.Size = this.userPrefs.ApplicationSize;
                base.WindowState = FormWindowState.Maximized;
                if (!FHMain.AutoRun) {
                    FHMain.BringMainFormToFront(true);
                }
            } else {
                base.WindowState = FormWindowState.Normal;
                base.Size = this.userPrefs.ApplicationSize;
            }
            // Scroll state starts at the top. Values and visibility are computed first, and then
            // the bar is given the system width and placed at the right edge of the client area.
            this.allowScrollBarUpdates = true;
            this.keyboardScrollMax = 0;
            this.scrollBar.Scroll += new ScrollEventHandler(this.OnScrollBar_Scroll);
            this.scrollBar.Value = 0;
            this.ScrollBar_SetValues();
            this.ScrollBar_Display();
            this.scrollBar.Width = SystemInformation.VerticalScrollBarWidth;
            this.scrollBar.Location = new Point(base.ClientRectangle.Width - this.scrollBar.Width, this.scrollBar.Location.Y);
            base.Resize += new EventHandler(this.OnMainForm_Resize);
            base.KeyDown += new KeyEventHandler(this.OnKeyboard_KeyDown);
            // KeyPreview lets OnKeyboard_KeyDown see keys before the focused control does, so it
            // can mark scrolling keys as handled.
            base.KeyPreview = true;
            this.systemShuttingDown = false;
            this.linkNav = new LinkNavigation(this, this.fhMainPanel, this.userPrefs.ToolTipsEnabled);
            base.Closing += new CancelEventHandler(this.OnMainForm_Closing);
            // The close notice reports changes to its "show again" choice through
            // ShowAgainChangedEvent, which writes the choice back to the preferences.
            this.closeNoticeForm = new CloseNoticeForm(this.userPrefs.ShowCloseNotice);
            this.closeNoticeForm.ShowAgainChangedEvent += new EventHandler(this.OnCloseNoticeForm_ShowAgainChanged);
            if (this.userPrefs.ShowAdvancedSearch) {
                this.fhMainPanel.ShowSearchAdvanced();
            } else {
                this.fhMainPanel.ShowSearchSimple();
            }
            this.miniQuery = new MiniQueryForm();
            this.miniQuery.SearchClicked += new EventHandler(this.OnMiniQuery_SearchClicked);
            this.debugWindow = new DebugForm();
            this.diskCallbackCounter = new AtomicCounter();
            // A due time of zero runs the disk-usage check at once, then every
            // DISK_UPDATE_INTERVAL minutes.
            this.diskUpdateTimer = new System.Threading.Timer(new TimerCallback(this.StatusBar_UpdateDiskUsage), null, new TimeSpan(0L), new TimeSpan(0, GUIConstants.DISK_UPDATE_INTERVAL, 0));
            this.diskUpdatesFast = false;
            // The stack gets one entry here so MainForm_UpdateFontSize has something to replace;
            // after that call it holds exactly one base entry.
            this.fontStack = new Stack();
            this.fontStack.Push(new FontDetails(GUIConstants.FONT_SIZE_NORMAL));
            this.MainForm_UpdateFontSize();
            // Double-buffered user painting.
            base.SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.DoubleBuffer, true);
            // The form's graphics object gives the screen DPI for Indent and is disposed right
            // away.
            Graphics graphics = base.CreateGraphics();
            this.dpiX = graphics.DpiX;
            this.dpiY = graphics.DpiY;
            graphics.Dispose();
            this.proceduralFormatting = false;
            this.responseText = "";
            this.textLength = 0;
            this.errorMessage = "";
            this.printRTB = new FHRichTextBox();
            this.printSearchQuery = "";
        }

        /// <summary>
        /// Builds the File, Edit, Options, Indexing and Help menus. Every item shares
        /// OnMainMenu_Click, which tells them apart by reference.
        /// </summary>
        private void InitMainMenu() {
            this.mainMenu = new MainMenu();
            // An unregistered copy always turns tool tips on.
            if (Notes.QuickCheck() != Notes.UserNote.Registered) {
                this.ToolTips_Enable();
            }
            EventHandler handler = new EventHandler(this.OnMainMenu_Click);
            this.mainMenu_File = new MenuItem("&File");
            this.mainMenu_File_PageSetup = new MenuItem("Page Set&up...", handler);
            this.mainMenu_File_Print = new MenuItem("&Print...\tCtrl+P", handler);
            this.mainMenu_File_Separator = new MenuItem("-");
            // Separators are disabled so that clicking them does nothing.
            this.mainMenu_File_Separator.Enabled = false;
            this.mainMenu_File_Exit = new MenuItem("E&xit\tCtrl+Q", handler);
            this.mainMenu_File.MenuItems.Add(this.mainMenu_File_PageSetup);
            this.mainMenu_File.MenuItems.Add(this.mainMenu_File_Print);
            this.mainMenu_File.MenuItems.Add(this.mainMenu_File_Separator);
            this.mainMenu_File.MenuItems.Add(this.mainMenu_File_Exit);
            this.mainMenu.MenuItems.Add(this.mainMenu_File);
            this.mainMenu_Edit = new MenuItem("&Edit");
            this.mainMenu_Edit_Copy = new MenuItem("&Copy\tCtrl+C", handler);
            // Copy starts disabled; the selection handler enables it once text is selected.
            this.mainMenu_Edit_Copy.Enabled = false;
            this.mainMenu_Edit_SelectAll = new MenuItem("Select &All\tCtrl+A", handler);
            this.mainMenu_Edit.MenuItems.Add(this.mainMenu_Edit_Copy);
            this.mainMenu_Edit.MenuItems.Add(this.mainMenu_Edit_SelectAll);
            this.mainMenu.MenuItems.Add(this.mainMenu_Edit);
            this.mainMenu_Options = new MenuItem("&Options");
            this.mainMenu_Options_FileTypes = new MenuItem("Select File &Types...", handler);
            this.mainMenu_Options_Folders = new MenuItem("Select &Folders...", handler);
            this.mainMenu_Options_Preferences = new MenuItem("&Preferences...", handler);
            this.mainMenu_Options_Email = new MenuItem("&Email Options...", handler);
            this.mainMenu_Options.MenuItems.Add(this.mainMenu_Options_FileTypes);
            this.mainMenu_Options.MenuItems.Add(this.mainMenu_Options_Folders);
            this.mainMenu_Options.MenuItems.Add(this.mainMenu_Options_Preferences);
            this.mainMenu.MenuItems.Add(this.mainMenu_Options);
            this.mainMenu_Indexing = new MenuItem("&Indexing");
            this.mainMenu_Indexing_Start = new MenuItem("&Start", handler);
            this.mainMenu_Indexing_Pause = new MenuItem("&Pause", handler);
            this.mainMenu_Indexing_Stop = new MenuItem("S&top", handler);
            this.mainMenu_Indexing_Separator1 = new MenuItem("-");
            this.mainMenu_Indexing_Separator1.Enabled = false;
            this.mainMenu_Indexing_Status = new MenuItem("Show St&atus", handler);
            this.mainMenu_Indexing_Move = new MenuItem("&Move Index...", handler);
            this.mainMenu_Indexing_Delete = new MenuItem("&Delete Index...", handler);
            this.mainMenu_Indexing.MenuItems.Add(this.mainMenu_Indexing_Start);
            this.mainMenu_Indexing.MenuItems.Add(this.mainMenu_Indexing_Pause);
            this.mainMenu_Indexing.MenuItems.Add(this.mainMenu_Indexing_Stop);
            this.mainMenu_Indexing.MenuItems.Add(this.mainMenu_Indexing_Separator1);
            this.mainMenu_Indexing.MenuItems.Add(this.mainMenu_Indexing_Status);
            this.mainMenu_Indexing.MenuItems.Add(this.mainMenu_Indexing_Move);
            this.mainMenu_Indexing.MenuItems.Add(this.mainMenu_Indexing_Delete);
            this.mainMenu.MenuItems.Add(this.mainMenu_Indexing);
            RegistryKey key = Registry.CurrentUser.CreateSubKey(@"Software\MidaDor\MidaDorSearch");
            // The indexing menu starts as Timeout (Start and Stop enabled) when building is
            // allowed, and as Stopped otherwise. Here too, AllowBuild must parse as a bool.
            if (bool.Parse((string)key.GetValue("AllowBuild"))) {
                this.Menu_SetIndexingMode(IndexingMode.Timeout);
            } else {
                this.Menu_SetIndexingMode(IndexingMode.Stopped);
            }
            key.Close();
            this.mainMenu_Help = new MenuItem("&Help");
            this.mainMenu_Help_Contents = new MenuItem("&Help Contents", handler);
            this.mainMenu_Help_License = new MenuItem("View &License...", handler);
            this.mainMenu_Help_Register = new MenuItem("&Buy/Register...", handler);
            this.mainMenu_Help_About = new MenuItem("&About MidaDor Search", handler);
            this.mainMenu_Help.MenuItems.Add(this.mainMenu_Help_Contents);
            this.mainMenu_Help.MenuItems.Add(this.mainMenu_Help_License);
            // The Buy/Register item is added only for unregistered copies.
            if (Notes.QuickCheck() != Notes.UserNote.Registered) {
                this.mainMenu_Help.MenuItems.Add(this.mainMenu_Help_Register);
            }
            this.mainMenu_Help.MenuItems.Add(this.mainMenu_Help_About);
            this.mainMenu.MenuItems.Add(this.mainMenu_Help);
            this.Menu = this.mainMenu;
        }

        /// <summary>
        /// Walks the control tree depth-first and attaches the handler to every RichTextBox, so a
        /// wheel turn over a focused rich text box also scrolls the whole panel. Other controls are
        /// only searched for children.
        /// </summary>
        private void InitMouseWheel(Control c, MouseEventHandler e) {
            if (typeof(RichTextBox).IsInstanceOfType(c)) {
                c.MouseWheel += e;
            }
            foreach (Control control in c.Controls) {
                this.InitMouseWheel(control, e);
            }
        }

        /// <summary>
        /// Loads the tray icon from an embedded resource and makes it visible according to the
        /// preference. Left clicks go to OnNotifyIcon_MouseUp, which uses timing to tell single
        /// clicks from double clicks.
        /// </summary>
        private void InitNotifyIcon() {
            this.notifyIcon = new NotifyIcon();
            Stream icon = Assembly.GetExecutingAssembly().GetManifestResourceStream("Evbedex.MidaDor16.ico");
            this.notifyIcon.Icon = new Icon(icon);
            this.notifyIcon.Visible = this.userPrefs.ShowNotifyIcon;
            this.notifyIcon.Text = "MidaDor Search";
            this.notifyIcon.ContextMenu = this.InitNotifyIcon_CreateContextMenu();
            this.notifyIcon.MouseUp += new MouseEventHandler(this.OnNotifyIcon_MouseUp);
            // Zero means no earlier click, so the first click is always taken as a single click.
            this.notifyIcon_ClickTime = 0L;
        }

        /// <summary>
        /// The three context-menu items share OnNotifyIcon_ContextMenuClick, which tells them apart
        /// by reference.
        /// </summary>
        private ContextMenu InitNotifyIcon_CreateContextMenu() {
            ContextMenu menu = new ContextMenu();
            EventHandler handler = new EventHandler(this.OnNotifyIcon_ContextMenuClick);
            this.notifyIcon_OpenMiniForm = new MenuItem("&Quick Query", handler);
            this.notifyIcon_OpenForm = new MenuItem("&Open MidaDor Search", handler);
            this.notifyIcon_Exit = new MenuItem("E&xit", handler);
            menu.MenuItems.Add(this.notifyIcon_OpenMiniForm);
            menu.MenuItems.Add(this.notifyIcon_OpenForm);
            menu.MenuItems.Add(this.notifyIcon_Exit);
            return menu;
        }

        /// <summary>
        /// Copies the notice form's "show again" choice into the preferences.
        /// </summary>
        private void OnCloseNoticeForm_ShowAgainChanged(object sender, EventArgs e) {
            this.userPrefs.ShowCloseNotice = ((CloseNoticeForm)sender).ShowAgain;
        }

        /// <summary>
        /// Shows a modal notice with the builder's indexed file count when the limit is reached.
        /// When the main window is hidden, the title gets the application name as a prefix, because
        /// the notice then appears on its own.
        /// </summary>
        private void OnFHMain_MaxFiles(bool registered) {
            InformationForm form = new InformationForm();
            form.Text = "Indexed File Limit Reached";
            if (!base.Visible) {
                form.Text = "MidaDor Search: " + form.Text;
            }
            form.ShowText = "The total number of indexed files (" +
                FHMain.EBS.Builder.IndexedFileCount +
                ") has reached the maximum allowed.  " +
                "Use the Indexing >> Show Status menu selection to determine which folders were successfully indexed.";
            form.ShowDialog();
            form.Dispose();
        }

        /// <summary>
        /// FHMain and the database wrapper both report move progress here. closeForm true closes
        /// the wait dialog that the Move Index item opened; otherwise info replaces its text.
        /// </summary>
        private void OnFHMain_MoveFileUpdate(string info, bool closeForm) {
            if (closeForm) {
                this.moveInfoForm.Close();
            } else {
                this.moveInfoForm.SetText(info);
            }
        }

        /// <summary>
        /// The panel's content changed height, so the scroll limits and the bar's visibility are
        /// computed again.
        /// </summary>
        private void OnFHMainPanel_Resize(object sender, ContentsResizedEventArgs e) {
            this.ScrollBar_SetValues();
            this.ScrollBar_Display();
        }

        /// <summary>
        /// A new search always shows the first page, results 1 to ResultsPerPage. It is added to
        /// history, and earlier extracts are cleared.
        /// </summary>
        private void OnFHMainPanel_Search(object sender, SearchEventArgs e) {
            e.SearchStart = 1;
            e.SearchEnd = this.userPrefs.ResultsPerPage;
            this.PerformSearch(e, true, true);
        }

        /// <summary>
        /// Replays the previous history entry without adding it again. A SearchEvent entry reruns
        /// the search and refills the search fields, and an Args entry replays the raw request. If
        /// the panel is then scrolled past the new maximum, it is pinned so its bottom meets the
        /// status bar.
        /// </summary>
        private void OnFHMainPanel_Back(object sender, EventArgs e) {
            if (this.history.HasBack()) {
                HistoryEntry entry = this.history.Back();
                this.History_UpdateButtons();
                if (entry.Type == HistoryEntryType.SearchEvent) {
                    this.PerformSearch((SearchEventArgs)entry.Value, false, false);
                    this.fhMainPanel.SetSearchValues(((SearchEventArgs)entry.Value), true);
                } else {
                    this.PerformSearch((string[])entry.Value, false);
                }
                // Example: scrolled 900 pixels while keyboardScrollMax is now 333, the panel's
                // bottom is aligned with the top of the status bar and the bar shows 333.
                if ((this.fhMainPanelTop - this.fhMainPanel.Top) > this.keyboardScrollMax) {
                    this.fhMainPanel.Top = (this.DisplayRectangle.Height - this.statusBar.Height) - this.fhMainPanel.Height;
                    this.scrollBar.Value = this.keyboardScrollMax;
                }
            }
        }

        /// <summary>
        /// Works like OnFHMainPanel_Back, but for the next history entry.
        /// </summary>
        private void OnFHMainPanel_Fwd(object sender, EventArgs e) {
            if (this.history.HasForward()) {
                HistoryEntry entry = this.history.Forward();
                this.History_UpdateButtons();
                if (entry.Type == HistoryEntryType.SearchEvent) {
                    this.PerformSearch((SearchEventArgs)entry.Value, false, false);
					this.fhMainPanel.SetSearchValues(((SearchEventArgs)entry.Value), true);
                } else {
                    this.PerformSearch((string[])entry.Value, false);
                }
                if ((this.fhMainPanelTop - this.fhMainPanel.Top) > this.keyboardScrollMax) {
                    this.fhMainPanel.Top = (this.DisplayRectangle.Height - this.statusBar.Height) - this.fhMainPanel.Height;
                    this.scrollBar.Value = this.keyboardScrollMax;
                }
            }
        }

        /// <summary>
        /// Copy stays enabled only while the selection is not empty.
        /// </summary>
        private void OnFHMainPanel_RTFArea_SelectionChanged(object sender, EventArgs e) {
            if (this.fhMainPanel.rtfArea.SelectionLength > 0) {
                this.mainMenu_Edit_Copy.Enabled = true;
            } else {
                this.mainMenu_Edit_Copy.Enabled = false;
            }
        }

        /// <summary>
        /// Handles scrolling, history and shortcut keys for the whole form. Arrow and page keys are
        /// marked handled so the focused control does not also act on them. Home and End are not
        /// marked, so a text box still moves its caret. Plain Left and Right are left to the
        /// control.
        /// </summary>
        private void OnKeyboard_KeyDown(object sender, KeyEventArgs e) {
            switch (e.KeyCode) {
                case Keys.PageUp:
                    this.OnKeyboard_PageUpPress();
                    e.Handled = true;
                    break;

                case Keys.Up:
                    this.OnKeyboard_UpPress();
                    e.Handled = true;
                    break;

                case Keys.Left:
                    break;

                case Keys.Right:
                    break;

                case Keys.Down:
                    this.OnKeyboard_DownPress();
                    e.Handled = true;
                    break;

                case Keys.PageDown:
                    this.OnKeyboard_PageDownPress();
                    e.Handled = true;
                    break;

                case Keys.End:
                    this.OnKeyboard_EndPress();
                    break;

                case Keys.Home:
                    this.OnKeyboard_HomePress();
                    break;

                case Keys.Back:
                    // Backspace goes back only when the results have focus, so in the search box
                    // it still deletes characters.
                    if (this.fhMainPanel.ResultsFocused && this.history.HasBack()) {
                        this.OnFHMainPanel_Back(null, null);
                        e.Handled = true;
                    }
                    break;
            }
            // The Ctrl and Alt checks run after the switch, and each one returns at once, so only
            // one of them fires.
            if ((e.Control && (e.KeyCode == Keys.A))) {
                this.fhMainPanel.rtfArea.Focus();
                this.fhMainPanel.rtfArea.SelectAll();
                e.Handled = true;
                return;
            }
            if ((e.Control && (e.KeyCode == Keys.C))) {
                this.fhMainPanel.rtfArea.Focus();
                this.fhMainPanel.rtfArea.Copy();
                e.Handled = true;
                return;
            }
            if ((e.Control && (e.KeyCode == Keys.W))) {
                base.Close();
                e.Handled = true;
                return;
            }
            // Ctrl+Q ends the program. Ctrl+W instead goes through Closing and may only hide the
            // window to the tray.
            if ((e.Control && (e.KeyCode == Keys.Q))) {
                this.notifyIcon.Dispose();
                this.MainForm_SaveWindowState();
                this.ApplicationExit();
                return;
            }
            if ((e.Control && (e.KeyCode == Keys.P))) {
                this.Print();
                return;
            }
            if ((e.Alt && (e.KeyCode == Keys.Left))) {
                this.OnFHMainPanel_Back(this, null);
                e.Handled = true;
                return;
            }
            if ((e.Alt && (e.KeyCode == Keys.Right))) {
                this.OnFHMainPanel_Fwd(this, null);
                e.Handled = true;
                return;
            }
            // Ctrl+E, Ctrl+L and Ctrl+R are swallowed; in a rich edit control they would change
            // paragraph alignment.
            if ((e.Control && (((e.KeyCode == Keys.E) || (e.KeyCode == Keys.L)) || (e.KeyCode == Keys.R)))) {
                e.Handled = true;
            }
        }

        /// <summary>
        /// Scrolls down by one SmallChange, clamped at keyboardScrollMax, then moves the panel to
        /// match. Example: Value 320, SmallChange 20, maximum 333: 340 is past 333, so Value
        /// becomes 333 and Top becomes fhMainPanelTop - 333.
        /// </summary>
        private void OnKeyboard_DownPress() {
            if (this.scrollBar.Visible) {
                if ((this.scrollBar.Value + this.scrollBar.SmallChange) <= this.keyboardScrollMax) {
                    this.scrollBar.Value += this.scrollBar.SmallChange;
                } else {
                    this.scrollBar.Value = this.keyboardScrollMax;
                }
                this.fhMainPanel.Top = (-this.scrollBar.Value + this.fhMainPanelTop);
            }
        }

        /// <summary>
        /// Acts only when the results have focus, so End still works in the search box. It jumps to
        /// keyboardScrollMax and then reads the bar value back from the new Top.
        /// </summary>
        private void OnKeyboard_EndPress() {
            if (this.scrollBar.Visible && this.fhMainPanel.ResultsFocused) {
                this.fhMainPanel.Top = -this.keyboardScrollMax + this.fhMainPanelTop;
                this.scrollBar.Value = this.fhMainPanelTop - this.fhMainPanel.Top;
            }
        }

        /// <summary>
        /// Also needs the results to have focus; it returns the panel to its unscrolled Top and the
        /// bar to Minimum.
        /// </summary>
        private void OnKeyboard_HomePress() {
            if (this.scrollBar.Visible && this.fhMainPanel.ResultsFocused) {
                this.fhMainPanel.Top = this.fhMainPanelTop;
                this.scrollBar.Value = this.scrollBar.Minimum;
            }
        }

        /// <summary>
        /// Works like the Down key, but uses LargeChange, which ScrollBar_SetValues sets to the
        /// visible height, so one press moves about a screenful.
        /// </summary>
        private void OnKeyboard_PageDownPress() {
            if (this.scrollBar.Visible) {
                if ((this.scrollBar.Value + this.scrollBar.LargeChange) <= this.keyboardScrollMax) {
                    this.scrollBar.Value += this.scrollBar.LargeChange;
                } else {
                    this.scrollBar.Value = this.keyboardScrollMax;
                }
                this.fhMainPanel.Top = (-this.scrollBar.Value + this.fhMainPanelTop);
            }
        }

        /// <summary>
        /// Scrolls up by LargeChange, clamped at the bar's Minimum.
        /// </summary>
        private void OnKeyboard_PageUpPress() {
            if (this.scrollBar.Visible) {
                if ((this.scrollBar.Value - this.scrollBar.LargeChange) >= this.scrollBar.Minimum) {
                    this.scrollBar.Value -= this.scrollBar.LargeChange;
                } else {
                    this.scrollBar.Value = this.scrollBar.Minimum;
                }
                this.fhMainPanel.Top = (-this.scrollBar.Value + this.fhMainPanelTop);
            }
        }

        /// <summary>
        /// Scrolls up by SmallChange, clamped at the bar's Minimum.
        /// </summary>
        private void OnKeyboard_UpPress() {
            if (this.scrollBar.Visible) {
                if ((this.scrollBar.Value - this.scrollBar.SmallChange) >= this.scrollBar.Minimum) {
                    this.scrollBar.Value -= this.scrollBar.SmallChange;
                } else {
                    this.scrollBar.Value = this.scrollBar.Minimum;
                }
                this.fhMainPanel.Top = (-this.scrollBar.Value + this.fhMainPanelTop);
            }
        }

        /// <summary>
        /// Saves the window state on every close attempt. During shutdown it disposes the tray
        /// icon, raises CancelBuild and exits. Otherwise, with the tray icon enabled, it cancels
        /// the close and hides the window, so the program keeps running. Without the tray icon the
        /// close goes ahead.
        /// </summary>
        private void OnMainForm_Closing(object sender, CancelEventArgs e) {
            this.MainForm_SaveWindowState();
            if (this.systemShuttingDown) {
                if (this.notifyIcon != null) {
                    this.notifyIcon.Dispose();
                }
                Constants.CancelBuild = true;
                this.ApplicationExit();
            } else if (this.userPrefs.ShowNotifyIcon) {
                e.Cancel = true;
                base.Hide();
                this.closeNoticeForm.ConditionalShow();
            }
        }

        /// <summary>
        /// Each event whose Delta is at least one notch (120) moves the panel by the system's
        /// lines-per-notch times the text line height, clamped between the top and
        /// keyboardScrollMax, and the bar is then synced. Example: 3 lines of 16 pixels scroll 48
        /// pixels. Smaller deltas do nothing.
        /// </summary>
        private void OnMainForm_MouseWheel(object sender, MouseEventArgs e) {
            if (this.allowScrollBarUpdates) {
                int heightToScroll = 0;
                if (this.scrollBar.Visible && (Math.Abs(e.Delta) >= 120)) {
                    heightToScroll = SystemInformation.MouseWheelScrollLines * this.fhMainPanel.rtfArea.LineHeight;
                    // A positive Delta means the wheel turned away from the user, so the panel
                    // scrolls toward the top.
                    if (e.Delta > 0) {
                        if ((this.fhMainPanel.Top + heightToScroll) < this.fhMainPanelTop) {
                            this.fhMainPanel.Top += heightToScroll;
                        } else {
                            this.fhMainPanel.Top = this.fhMainPanelTop;
                        }
                    } else if ((-this.fhMainPanel.Top + heightToScroll) < (this.keyboardScrollMax - this.fhMainPanelTop)) {
                        this.fhMainPanel.Top -= heightToScroll;
                    } else {
                        this.fhMainPanel.Top = -this.keyboardScrollMax + this.fhMainPanelTop;
                    }
                    // This last check catches any overshoot and forces both the bar value and Top
                    // onto the maximum.
                    int scrolled = this.fhMainPanelTop - this.fhMainPanel.Top;
                    if (scrolled < this.keyboardScrollMax) {
                        this.scrollBar.Value = scrolled;
                    } else {
                        this.scrollBar.Value = this.keyboardScrollMax;
                        this.fhMainPanel.Top = -this.keyboardScrollMax + this.fhMainPanelTop;
                    }
                }
            }
        }

        /// <summary>
        /// Computes scrolling again for the new size. Maximizing records ApplicationMaximized;
        /// clearing it is left to MainForm_SaveWindowState. The sizing grip is hidden while the
        /// window is maximized.
        /// </summary>
        private void OnMainForm_Resize(object sender, EventArgs e) {
            this.ScrollBar_SetValues();
            this.ScrollBar_Display();
            if (base.WindowState == FormWindowState.Maximized) {
                this.userPrefs.ApplicationMaximized = true;
                this.statusBar.SizingGrip = false;
            } else {
                this.statusBar.SizingGrip = true;
            }
        }

        /// <summary>
        /// One handler for every main-menu item; it compares sender with the stored items.
        /// </summary>
        private void OnMainMenu_Click(object sender, EventArgs e) {
            string str;
            if (sender == this.mainMenu_File_PageSetup) {
                this.pageSetupDialog.ShowDialog();
            } else if (sender == this.mainMenu_File_Print) {
                this.Print();
            } else if (sender == this.mainMenu_File_Exit) {
                this.notifyIcon.Dispose();
                this.MainForm_SaveWindowState();
                this.ApplicationExit();
            } else if (sender == this.mainMenu_Edit_Copy) {
                this.fhMainPanel.rtfArea.Copy();
            } else if (sender == this.mainMenu_Edit_SelectAll) {
                this.fhMainPanel.rtfArea.Focus();
                this.fhMainPanel.rtfArea.SelectAll();
            } else if (sender == this.mainMenu_Options_Folders) {
                this.ShowFolderChooser(false);
            } else if (sender == this.mainMenu_Options_FileTypes) {
                this.ShowExtChooser(false);
            } else if (sender == this.mainMenu_Options_Preferences) {
                this.ShowPreferences();
            } else if (sender == this.mainMenu_Indexing_Start) {
                // Start stores AllowBuild as true and clears pausing. The menu goes Busy, with all
                // three commands disabled, until a later Menu_SetIndexingMode call changes it.
                RegistryKey key = Registry.CurrentUser.CreateSubKey(@"Software\MidaDor\MidaDorSearch");
                key.SetValue("AllowBuild", "true");
                key.Close();
                FHMain.EBS.bStartBuild = true;
                FHMain.EBS.bPauseBuild = false;
                FHMain.EBS.Builder.PauseBuild = false;
                this.Menu_SetIndexingMode(IndexingMode.Busy);
            } else if (sender == this.mainMenu_Indexing_Pause) {
                // Pause also stores AllowBuild as false, so the next launch sets bStartBuild to
                // false.
                RegistryKey key = Registry.CurrentUser.CreateSubKey(@"Software\MidaDor\MidaDorSearch");
                key.SetValue("AllowBuild", "false");
                key.Close();
                FHMain.EBS.bPauseBuild = true;
                FHMain.EBS.Builder.PauseBuild = true;
                this.Menu_SetIndexingMode(IndexingMode.Busy);
            } else if (sender == this.mainMenu_Indexing_Stop) {
                // Stop stores the same value and raises CancelBuild. The menu stays Busy if a
                // build is still running, and shows Stopped at once otherwise.
                RegistryKey key = Registry.CurrentUser.CreateSubKey(@"Software\MidaDor\MidaDorSearch");
                key.SetValue("AllowBuild", "false");
                key.Close();
                Constants.CancelBuild = true;
                FHMain.EBS.bStartBuild = false;
                FHMain.EBS.bPauseBuild = false;
                FHMain.EBS.Builder.PauseBuild = false;
                if (FHMain.EBS.bBuildRunning) {
                    this.Menu_SetIndexingMode(IndexingMode.Busy);
                } else {
                    this.Menu_SetIndexingMode(IndexingMode.Stopped);
                }
            } else if (sender == this.mainMenu_Indexing_Separator1) {
            } else if (sender == this.mainMenu_Indexing_Status) {
                FHMain.EBS.show_indexing_status();
            } else if (sender == this.mainMenu_Indexing_Delete) {
                // The warning depends on Notes.isBigEndian: when it is set, the text says the
                // index cannot be rebuilt.
                str = "WARNING!  If you delete the index, MidaDor Search will not be able to search your files.  ";
                if (Notes.isBigEndian) {
                    str = str + "\r\n\r\nYOUR EVALUATION PERIOD HAS EXPIRED, THEREFORE YOU WILL NOT BE ABLE REBUILD THE INDEX.\r\n\r\n";
                } else {
                    str = str + "If you delete the index now, you can rebuild it later by selecting Start from the Indexing menu.  Rebuilding the index may take a while.\r\n\r\n";
                }
                str = str + "Click OK if you wish to delete the index.  Click Cancel if you want to keep the index as it is.";
                // Cancel is passed in as the dialog's default result.
                OkCancelForm form = new OkCancelForm(str, DialogResult.Cancel);
                if (form.ShowDialog() == DialogResult.OK) {
                    // With isBigEndian set, FHMain.DoDeleteIndex deletes the index at once.
                    // Otherwise building is cancelled and FHMain.DeleteIndex is set for FHMain to
                    // act on.
                    if (Notes.isBigEndian) {
                        FHMain.DoDeleteIndex();
                    } else {
                        Constants.CancelBuild = true;
                        FHMain.EBS.bStartBuild = false;
                        FHMain.EBS.bPauseBuild = false;
                        FHMain.EBS.Builder.PauseBuild = false;
                        FHMain.DeleteIndex = true;
                        this.Menu_SetIndexingMode(IndexingMode.Busy);
                    }
                }
            } else if (sender == this.mainMenu_Indexing_Move) {
                // A move needs a non-empty folder from the dialog. Building is cancelled, and the
                // preference file is pointed at the new folder before the move starts.
                MoveIndexForm form = new MoveIndexForm(Constants.sApplicationData);
                if ((form.ShowDialog() == DialogResult.OK) && (form.DirectoryPath != "")) {
                    Constants.CancelBuild = true;
                    FHMain.EBS.bStartBuild = false;
                    FHMain.EBS.bPauseBuild = false;
                    FHMain.EBS.Builder.PauseBuild = false;
                    this.userPrefs.SetFile(form.DirectoryPath + @"\fhprefs.dat");
                    FHMain.MoveLocation = form.DirectoryPath;
                    if (Notes.isBigEndian) {
                        FHMain.DoMoveIndex();
                    } else {
                        FHMain.MoveIndex = true;
                        this.Menu_SetIndexingMode(IndexingMode.Busy);
                        // If FHMain.MoveIndex is still set, the modal wait dialog opens;
                        // OnFHMain_MoveFileUpdate closes it when told to.
                        if (FHMain.MoveIndex) {
                            this.moveInfoForm.SetText("Please wait while we stop the indexer...");
                            this.moveInfoForm.ShowDialog();
                        }
                    }
                }
            } else if (sender == this.mainMenu_Help_Contents) {
                // Opens the compiled help file from the working folder.
                Help.ShowHelp(this, "fh help.chm");
            } else if (sender == this.mainMenu_Help_Register) {
                // Registering again needs a Yes from the user; the register form opens without
                // blocking.
                if (Notes.QuickCheck() == Notes.UserNote.Registered) {
                    if (MessageBox.Show("You already have registered. Are you sure you want to register again?", "ReRegister", MessageBoxButtons.YesNo) == DialogResult.Yes) {
                        new RegisterForm().Show();
                    }
                } else {
                    new RegisterForm().Show();
                }
            } else if (sender == this.mainMenu_Help_About) {
                // The About box's register button leads to the same re-registration check.
                AboutForm form = new AboutForm(false);
                form.ShowDialog();
                if (form.RegisterClicked) {
                    if (Notes.QuickCheck() == Notes.UserNote.Registered) {
                        if (MessageBox.Show("You already have registered. Are you sure you want to register again?", "ReRegister", MessageBoxButtons.YesNo) == DialogResult.Yes) {
                            new RegisterForm().Show();
                        }
                    } else {
                        new RegisterForm().Show();
                    }
                }
            } else if (sender == this.mainMenu_Help_License) {
                new ViewRtfForm("MidaDor Search License", "LICENSE.TXT").ShowDialog();
            }
        }

        /// <summary>
        /// The event's sender is the query string itself. The window is restored to its remembered
        /// state and brought forward, then the search runs and its results are scrolled into view.
        /// </summary>
        private void OnMiniQuery_SearchClicked(object query, EventArgs e) {
            SearchEventArgs search = new SearchEventArgs();
            search.Mode = SearchMode.Simple;
            search.SimpleQuery = (string)query;
            base.Show();
            if (base.WindowState == FormWindowState.Minimized) {
                if (this.userPrefs.ApplicationMaximized) {
                    base.WindowState = FormWindowState.Maximized;
                } else {
                    base.WindowState = FormWindowState.Normal;
                }
            }
            FHMain.BringFormToFront(base.Handle);
            this.PerformSearch(search, true, true);
            this.ScrollToSearchResults();
        }

        /// <summary>
        /// Cancels the mini query that the first click left pending, then shows the main window. It
        /// maximizes only when that is the saved state and the window is not already Normal.
        /// </summary>
        private void OnNotifyIcon_DoubleClick(object sender, EventArgs e) {
            this.miniQuery.CancelDelayShow();
            base.Show();
            if (this.userPrefs.ApplicationMaximized && (base.WindowState != FormWindowState.Normal)) {
                base.WindowState = FormWindowState.Maximized;
                FHMain.BringMainFormToFront(true);
            } else {
                base.WindowState = FormWindowState.Normal;
                FHMain.BringMainFormToFront(false);
            }
            this.fhMainPanel.FocusSearchForm();
        }

        /// <summary>
        /// Shows the mini query only after the double-click time has passed, so a second click can
        /// still cancel it.
        /// </summary>
        private void OnNotifyIcon_Click(object sender, EventArgs e) {
            this.miniQuery.DelayedShow(SystemInformation.DoubleClickTime);
            FHMain.BringFormToFront(this.miniQuery.Handle);
        }

        /// <summary>
        /// Quick Query places the mini form by the taskbar and shows it. Open hides it and shows
        /// the main window, and Exit closes everything.
        /// </summary>
        private void OnNotifyIcon_ContextMenuClick(object sender, EventArgs e) {
            if (sender == this.notifyIcon_OpenMiniForm) {
                this.miniQuery.HugTaskbar();
                this.miniQuery.Show();
            } else if (sender == this.notifyIcon_OpenForm) {
                this.miniQuery.Hide();
                this.miniQuery.CancelDelayShow();
                base.Show();
                if (this.userPrefs.ApplicationMaximized) {
                    base.WindowState = FormWindowState.Maximized;
                    FHMain.BringMainFormToFront(true);
                } else {
                    base.WindowState = FormWindowState.Normal;
                    FHMain.BringMainFormToFront(false);
                }
                this.fhMainPanel.FocusSearchForm();
            } else if (sender == this.notifyIcon_Exit) {
                this.miniQuery.Hide();
                this.miniQuery.CancelDelayShow();
                this.notifyIcon.Dispose();
                this.MainForm_SaveWindowState();
                this.ApplicationExit();
            }
        }

        /// <summary>
        /// Detects double clicks by hand: ticks are 100 ns, so dividing by 0x2710 (10000) gives
        /// milliseconds. Example: with a 500 ms double-click time, clicks at 0 and 300 ms are a
        /// single click followed by a double click. The stored time changes only on a single click,
        /// so a third click at 450 ms also counts as a double.
        /// </summary>
        private void OnNotifyIcon_MouseUp(object sender, MouseEventArgs e) {
            if (e.Button == MouseButtons.Left) {
                if (((DateTime.Now.Ticks - this.notifyIcon_ClickTime) / 0x2710L) < SystemInformation.DoubleClickTime) {
                    this.OnNotifyIcon_DoubleClick(null, null);
                } else {
                    this.notifyIcon_ClickTime = DateTime.Now.Ticks;
                    this.OnNotifyIcon_Click(null, null);
                }
            }
        }

        /// <summary>
        /// Dragging the bar moves the panel so that Top = fhMainPanelTop - NewValue.
        /// </summary>
        private void OnScrollBar_Scroll(object sender, ScrollEventArgs e) {
            if (this.allowScrollBarUpdates) {
                this.fhMainPanel.Top = -e.NewValue + this.fhMainPanelTop;
            }
        }

        /// <summary>
        /// Passes the builder's status info to StatusBar_Refresh.
        /// </summary>
        private void OnStatusBar_BuilderUpdate(object sender, FHStatusBarInfo info) {
            this.StatusBar_Refresh(info);
        }

        /// <summary>
        /// Passes the builder's indexing state to the Indexing menu.
        /// </summary>
        private void OnIndexingMenu_BuilderUpdate(object sender, IndexingMode mode) {
            this.Menu_SetIndexingMode(mode);
        }

        /// <summary>
        /// Signature of the indexing-menu update, matching OnIndexingMenu_BuilderUpdate.
        /// </summary>
        public delegate void IndexingMenuUpdateEventHandler(object sender, IndexingMode mode);

        /// <summary>
        /// On a thread named "Main" with a database wrapper present, Application.Exit runs while
        /// holding that wrapper's monitor, so it waits for any other thread holding the same lock.
        /// Every other path, including an exception on the way, calls Exit directly.
        /// </summary>
        private void ApplicationExit()
        {
            // Application.Exit raises Closing, which must take its shutdown branch once and not come back here
            if (this.applicationExiting) {
                return;
            }
            this.applicationExiting = this.systemShuttingDown = true;
            try
            {
                if (Thread.CurrentThread.Name != null)
                {
                    if (Thread.CurrentThread.Name == "Main")
                    {
                        if (FHMain.EBS.DBW != null)
                        {
                            lock (FHMain.EBS.DBW)
                            {
                                Application.Exit();
                            }
                        }
                        else
                        {
                            Application.Exit();
                        }
                    }
                    else
                    {
                        Application.Exit();
                    }
                }
                else
                {
                    Application.Exit();
                }
            }
            catch {
                Application.Exit();
            }
        }

        /// <summary>
        /// Size and location are saved only when the window is not maximized, so the saved normal
        /// bounds come from the last normal state.
        /// </summary>
        private void MainForm_SaveWindowState() {
            if (base.WindowState == FormWindowState.Maximized) {
                this.userPrefs.ApplicationMaximized = true;
            } else {
                this.userPrefs.ApplicationMaximized = false;
                this.userPrefs.ApplicationSize = base.Size;
                this.userPrefs.ApplicationLocation = base.Location;
            }
        }

        /// <summary>
        /// Maps the preference to RTF half-point sizes: small and smaller are fixed for each
        /// choice, and trim is always 6. It also switches the panel's large-font mode. It replaces
        /// only the top of the font stack with the new base size, so it must run while the stack
        /// holds just the base entry. It also resets the line height that wheel scrolling uses.
        /// </summary>
        private void MainForm_UpdateFontSize() {
            switch (this.userPrefs.FontSize) {
                case FHFontSize.Normal:
                    this.fontSize = GUIConstants.FONT_SIZE_NORMAL;
                    this.fontSizeSmall = 18;
                    this.fontSizeSmaller = 16;
                    this.fhMainPanel.DisableLargeFont();
                    break;

                case FHFontSize.Larger:
                    this.fontSize = GUIConstants.FONT_SIZE_LARGER;
                    this.fontSizeSmall = 22;
                    this.fontSizeSmaller = 20;
                    this.fhMainPanel.EnableLargeFont();
                    break;

                case FHFontSize.Smaller:
                    this.fontSize = GUIConstants.FONT_SIZE_SMALLER;
                    this.fontSizeSmall = 16;
                    this.fontSizeSmaller = 15;
                    this.fhMainPanel.DisableLargeFont();
                    break;
            }
            this.fontSizeTrim = 6;
            FontDetails details = new FontDetails(this.fontSize);
            if (this.fontStack.Count > 0) {
                this.fontStack.Pop();
            }
            this.fhMainPanel.rtfArea.ResetLineHeight();
            this.fontStack.Push(details);
        }

        /// <summary>
        /// Rewrites the sizes in the results already on screen from the old preference to the new
        /// one. It must run after MainForm_UpdateFontSize, because the new sizes come from the
        /// fields that method sets. Example: from Normal to Larger, \fs18 becomes \fs22 and
        /// FONT_SIZE_NORMAL becomes FONT_SIZE_LARGER. Afterwards the panel is pinned to the bottom
        /// if it is scrolled past the new maximum.
        /// </summary>
        private void MainForm_UpdateResultsFontSize(FHFontSize OldSize) {
            int oldFontSize = 0;
            int oldFontSizeSmall = 0;
            switch (OldSize) {
                case FHFontSize.Normal:
                    oldFontSize = GUIConstants.FONT_SIZE_NORMAL;
                    oldFontSizeSmall = 18;
                    break;

                case FHFontSize.Larger:
                    oldFontSize = GUIConstants.FONT_SIZE_LARGER;
                    oldFontSizeSmall = 22;
                    break;

                case FHFontSize.Smaller:
                    oldFontSize = GUIConstants.FONT_SIZE_SMALLER;
                    oldFontSizeSmall = 16;
                    break;
            }
            // both sizes in one pass: a size just set is not taken for an old one (Normal's small 18 is Smaller's large)
            this.fhMainPanel.rtfArea.Rtf = Regex.Replace(this.fhMainPanel.rtfArea.Rtf, @"\\fs(" + oldFontSize + "|" + oldFontSizeSmall + ")",
                m => @"\fs" + (m.Groups[1].Value == oldFontSize.ToString() ? this.fontSize : this.fontSizeSmall));
            if ((this.fhMainPanelTop - this.fhMainPanel.Top) > this.keyboardScrollMax) {
                this.fhMainPanel.Top = (this.DisplayRectangle.Height - this.statusBar.Height) - this.fhMainPanel.Height;
                this.scrollBar.Value = this.keyboardScrollMax;
            }
        }

        /// <summary>
        /// Trims spaces and tabs from both ends and collapses inner runs to one space. It then
        /// drops every character other than ASCII letters, digits, underscore, double quote, hyphen
        /// and space. Example: "  foo\t bar!  " becomes "foo bar".
        /// </summary>
        private string PerformSearch_CleanupText(string CleanThis) {
            CleanThis = Regex.Replace(CleanThis, @"^[ \t]+", "");
            CleanThis = Regex.Replace(CleanThis, @"[ \t]+$", "");
            CleanThis = Regex.Replace(CleanThis, @"[ \t]+", " ");
            CleanThis = Regex.Replace(CleanThis, @"[^a-zA-Z0-9_""\- ]", "");
            return CleanThis;
        }

        /// <summary>
        /// Turns a request string of the form PerformSearch builds back into advanced search
        /// arguments; fewer than two elements return every field empty. Example:
        /// "search-1-10?all=cat dog&amp;phrase=&amp;any=&amp;none=&amp;date=&amp;name=a&amp;b.txt"
        /// gives SearchStart 1, SearchEnd 10, AdvancedAll "cat dog" and AdvancedFilename
        /// "a&amp;b.txt".
        /// </summary>
        public SearchEventArgs PerformSearch_ConvertSearchArgs(string[] SearchArgs) {
            SearchEventArgs args = new SearchEventArgs();
            args.Mode = SearchMode.Advanced;
            args.AdvancedAll = "";
            args.AdvancedAny = "";
            args.AdvancedFilename = "";
            args.AdvancedModified = "";
            args.AdvancedPhrase = "";
            args.AdvancedWithout = "";
            args.SimpleQuery = "";
            if (SearchArgs.Length < 2) {
                return args;
            }
            Regex fieldSplitter = new Regex("&(?=[a-z]+=)");      // an & inside a value, as in a file name, stays in it
            Regex partSplitter = new Regex("[-?]");
            Regex valueSplitter = new Regex("=");
            string[] parts = partSplitter.Split(SearchArgs[1], 4);     // search, LO, HI and the query, whose terms may hold hyphens
            // A range that is not a number makes int.Parse throw.
            args.SearchStart = int.Parse(parts[1]);
            args.SearchEnd = int.Parse(parts[2]);
            // A field with an unknown name is skipped, and a repeated name adds its value to the
            // earlier one.
            string[] fields = fieldSplitter.Split(parts[3]);
            for (int i = 0; i < fields.Length; i++) {
                // A value that holds "=" is split further and its pieces are joined again with
                // spaces, so date=a=b yields "a b".
                string[] nameValue = valueSplitter.Split(fields[i]);
                if (nameValue[0] == "all") {
                    for (int j = 1; j < nameValue.Length; j++) {
                        args.AdvancedAll = args.AdvancedAll + nameValue[j] + " ";
                    }
                    continue;
                }
                if (nameValue[0] == "any") {
                    for (int j = 1; j < nameValue.Length; j++) {
                        args.AdvancedAny = args.AdvancedAny + nameValue[j] + " ";
                    }
                    continue;
                }
                if (nameValue[0] == "name") {
                    for (int j = 1; j < nameValue.Length; j++) {
                        args.AdvancedFilename = args.AdvancedFilename + nameValue[j] + " ";
                    }
                    continue;
                }
                if (nameValue[0] == "date") {
                    for (int j = 1; j < nameValue.Length; j++) {
                        args.AdvancedModified = args.AdvancedModified + nameValue[j] + " ";
                    }
                    continue;
                }
                if (nameValue[0] == "phrase") {
                    for (int j = 1; j < nameValue.Length; j++) {
                        args.AdvancedPhrase = args.AdvancedPhrase + nameValue[j] + " ";
                    }
                    continue;
                }
                if (nameValue[0] == "none") {
                    for (int j = 1; j < nameValue.Length; j++) {
                        args.AdvancedWithout = args.AdvancedWithout + nameValue[j] + " ";
                    }
                }
            }
            args.AdvancedAll = args.AdvancedAll.Trim();
            args.AdvancedAny = args.AdvancedAny.Trim();
            args.AdvancedFilename = args.AdvancedFilename.Trim();
            args.AdvancedModified = args.AdvancedModified.Trim();
            args.AdvancedPhrase = args.AdvancedPhrase.Trim();
            args.AdvancedWithout = args.AdvancedWithout.Trim();
            // The simple query copies the all-words field.
            args.SimpleQuery = args.AdvancedAll;
            return args;
        }

        private int PerformSearch_GetExtractSize() {
            return this.userPrefs.DefaultExtractSize;
        }

        /// <summary>
        /// Turns tips on in the preferences, the status bar and link navigation together.
        /// </summary>
        public void ToolTips_Enable() {
            this.userPrefs.ToolTipsEnabled = true;
            this.statusBar.ToolTipsEnabled = true;
            this.linkNav.ToolTipsEnabled = true;
        }

        /// <summary>
        /// Turns tips off only when Constants.DEFAULT_DEPTH is above 11. At 11 or less it turns
        /// them on in all three places, just as ToolTips_Enable does.
        /// </summary>
        private void ToolTips_Disable() {
            if (Constants.DEFAULT_DEPTH <= 11) {
                this.userPrefs.ToolTipsEnabled = true;
                this.statusBar.ToolTipsEnabled = true;
                this.linkNav.ToolTipsEnabled = true;
            } else {
                this.userPrefs.ToolTipsEnabled = false;
                this.statusBar.ToolTipsEnabled = false;
                this.linkNav.ToolTipsEnabled = false;
            }
        }

        /// <summary>
        /// Shows the bar when the panel is taller than the bar and narrows the panel to make room
        /// for it. Otherwise the bar is hidden, and the panel goes back to the top at full width,
        /// so no hidden scroll offset is left.
        /// </summary>
        private void ScrollBar_Display() {
            if (this.allowScrollBarUpdates) {
                if (this.fhMainPanel.Height > this.scrollBar.Height) {
                    this.scrollBar.Visible = true;
                    this.fhMainPanel.Width = base.Width - this.scrollBar.Width;
                } else {
                    this.scrollBar.Visible = false;
                    this.fhMainPanel.Top = this.fhMainPanelTop;
                    this.scrollBar.Value = this.scrollBar.Minimum;
                    this.fhMainPanel.Width = base.Width;
                }
            }
        }

        /// <summary>
        /// Gives the bar a reachable range equal to the panel's overflow. The overflow becomes
        /// Maximum (100 when there is none), and LargeChange is the visible height, capped at the
        /// overflow when it is over three quarters of it. Maximum then grows by LargeChange,
        /// because a WinForms bar reaches only Maximum - LargeChange + 1. Example: panel 3000,
        /// visible 668: Maximum 2332 + 668 = 3000, keyboardScrollMax 2333. Panel 1000: overflow
        /// 332, LargeChange capped at 332, keyboardScrollMax 333.
        /// </summary>
        private void ScrollBar_SetValues() {
            if (this.allowScrollBarUpdates) {
                this.scrollBar.Minimum = 0;
                if ((this.fhMainPanel.Height - (this.DisplayRectangle.Height - this.statusBar.Height)) > this.scrollBar.Minimum) {
                    this.scrollBar.Maximum = this.fhMainPanel.Height - (this.DisplayRectangle.Height - this.statusBar.Height);
                } else {
                    this.scrollBar.Maximum = 100;
                }
                this.scrollBar.SmallChange = GUIConstants.SCROLLBAR_SMALLCHANGE;
                // A visible height of 10 pixels or less leaves LargeChange, the grown Maximum and
                // keyboardScrollMax at their earlier values.
                if ((this.DisplayRectangle.Height - this.statusBar.Height) > 10) {
                    this.scrollBar.LargeChange = this.DisplayRectangle.Height - this.statusBar.Height;
                    if ((((double)this.scrollBar.LargeChange) / ((double)this.scrollBar.Maximum)) > 0.75) {
                        this.scrollBar.LargeChange = this.scrollBar.Maximum;
                    }
                    this.scrollBar.Maximum += this.scrollBar.LargeChange;
                    this.keyboardScrollMax = (this.scrollBar.Maximum - this.scrollBar.LargeChange) + 1;
                }
            }
        }

        /// <summary>
        /// Enables each history button only when the history has an entry in that direction.
        /// </summary>
        private void History_UpdateButtons() {
            this.History_ToggleBackButton(this.history.HasBack());
            this.History_ToggleForwardButton(this.history.HasForward());
        }

        private void History_ToggleBackButton(bool Enable) {
            this.fhMainPanel.BackEnabled = Enable;
        }

        private void History_ToggleForwardButton(bool Enable) {
            this.fhMainPanel.FwdEnabled = Enable;
        }

        /// <summary>
        /// Shows the print dialog and prints on OK. A NullReferenceException is reported as a
        /// printer contact error, and a Win32Exception is ignored.
        /// </summary>
        private void Print() {
            try {
                if (this.printDialog.ShowDialog() == DialogResult.OK) {
                    this.printDocument.Print();
                }
            } catch (NullReferenceException) {
                MessageBox.Show("There was an error contacting the selected printer.", "Printer Error", MessageBoxButtons.OK, MessageBoxIcon.Hand);
            } catch (Win32Exception) {
            }
        }

        /// <summary>
        /// Puts a bold Search Terms line before each "\i Results " marker in the print copy, but
        /// only when history has a current entry.
        /// </summary>
        private void Print_AddSearchTerms() {
            if (this.history.HasCurrent()) {
                string newText = @"\b Search Terms: \b0 " + this.printSearchQuery + @"\par ";
                this.printRTB.Rtf = this.printRTB.Rtf.Replace(@"\i Results ", newText + @"\i Results ");
            }
        }

        /// <summary>
        /// Each print job starts at character 0 with a fresh copy of the on-screen results.
        /// </summary>
        private void OnPrintDocument_BeginPrint(object sender, PrintEventArgs e) {
            this.printFirstCharOnPage = 0;
            this.printRTB.Rtf = this.fhMainPanel.rtfArea.Rtf;
            this.Print_AddSearchTerms();
        }

        /// <summary>
        /// Tells printRTB that range formatting for this job is finished.
        /// </summary>
        private void OnPrintDocument_EndPrint(object sender, PrintEventArgs e) {
            this.printRTB.FormatRangeDone();
        }

        /// <summary>
        /// Draws the logo centred between the hard margins, 10 hundredths of an inch below the top.
        /// It then lays out as much text as fits, starting at printFirstCharOnPage. FormatRange
        /// returns the first character it did not print, and more pages are asked for until that
        /// reaches TextLength.
        /// </summary>
        private void OnPrintDocument_PrintPage(object sender, PrintPageEventArgs e) {
            float left = 0f;
            float top = 0f;
            float right = 0f;
            float bottom = 0f;
            // The device context must be released before the Graphics object is used for drawing
            // again.
            IntPtr hdc = e.Graphics.GetHdc();
            this.Print_GetHardMargins(hdc.ToInt32(), ref left, ref top, ref right, ref bottom);
            e.Graphics.ReleaseHdc(hdc);
            Image logo = new FHHeadPanel().GetLogo();
            e.Graphics.DrawImage(logo, ((right - left) / 2f) - (((float)logo.Width) / 2f), top + 10f);
            this.printFirstCharOnPage = this.printRTB.FormatRange(false, e, (int)Math.Round((double)left), (int)Math.Round((double)top), this.printFirstCharOnPage, this.printRTB.TextLength);
            if (this.printFirstCharOnPage < this.printRTB.TextLength) {
                e.HasMorePages = true;
            } else {
                e.HasMorePages = false;
            }
        }

        /// <summary>
        /// Reads the printer's unprintable offset (PHYSICALOFFSETX and PHYSICALOFFSETY, 0x70 and
        /// 0x71), its size in pixels (HORZRES 8, VERTRES 10) and its size in millimetres (HORZSIZE
        /// 4, VERTSIZE 6). From these it returns margins in hundredths of an inch. Example: 4800
        /// pixels across 203.2 mm is 8 inches, or 600 pixels per inch, so an offset of 75 pixels
        /// gives left 12.5 and right 812.5.
        /// </summary>
        public void Print_GetHardMargins(int hDc, ref float left, ref float top, ref float right, ref float bottom) {
            float offsetX = Convert.ToSingle(MainForm.GetDeviceCaps(hDc, 0x70));
            float offsetY = Convert.ToSingle(MainForm.GetDeviceCaps(hDc, 0x71));
            float horzRes = Convert.ToSingle(MainForm.GetDeviceCaps(hDc, 8));
            float vertRes = Convert.ToSingle(MainForm.GetDeviceCaps(hDc, 10));
            float widthInches = Convert.ToSingle(MainForm.GetDeviceCaps(hDc, 4)) / 25.4f;
            float heightInches = Convert.ToSingle(MainForm.GetDeviceCaps(hDc, 6)) / 25.4f;
            float pixelsPerInch = horzRes / widthInches;
            vertRes /= heightInches;
            left = (offsetX / pixelsPerInch) * 100f;
            top = (offsetY / pixelsPerInch) * 100f;
            bottom = top + (heightInches * 100f);
            right = left + (widthInches * 100f);
        }

        /// <summary>
        /// Counts the occurrences of s2 in s1, overlapping ones included, because the search
        /// restarts one character after each match: CountOf("aaa", "aa") is 2.
        /// </summary>
        private int CountOf(string s1, string s2) {
            int count = 0;
            int startIndex = 0;
            while ((startIndex = s1.IndexOf(s2, startIndex)) >= 0) {
                count++;
                startIndex++;
            }
            return count;
        }

        /// <summary>
        /// Appends the RTF codes for the change from the current top to newfont, then makes newfont
        /// the top.
        /// </summary>
        private void PushFont(FontDetails newfont) {
            FontDetails oldfont = (FontDetails)this.fontStack.Peek();
            this.fontStack.Push(newfont);
            this.SetFont(oldfont, newfont);
        }

        /// <summary>
        /// Never removes the base entry, so an extra End call leaves the formatting as it is.
        /// Otherwise it appends the codes for the change back to the entry below.
        /// </summary>
        private void PopFont() {
            if (this.fontStack.Count > 1) {
                FontDetails oldfont = (FontDetails)this.fontStack.Pop();
                FontDetails newfont = (FontDetails)this.fontStack.Peek();
                this.SetFont(oldfont, newfont);
            }
        }

        /// <summary>
        /// Appends control words only for the attributes that differ. Colors map to \cf indices
        /// into the color table that WriteHeader writes: 1 green, 2 blue, 3 red, and 0 for the
        /// default. Example: going from plain to bold blue appends "\cf2 \b ".
        /// </summary>
        private void SetFont(FontDetails oldfont, FontDetails newfont) {
            if (oldfont.size != newfont.size) {
                this.responseText = this.responseText + @"\fs" + newfont.size + " ";
            }
            if (oldfont.color != newfont.color) {
                switch (newfont.color) {
                    case Color.Green:
                        this.responseText = this.responseText + @"\cf1 ";
                        break;

                    case Color.Blue:
                        this.responseText = this.responseText + @"\cf2 ";
                        break;

                    case Color.Red:
                        this.responseText = this.responseText + @"\cf3 ";
                        break;

                    default:
                        this.responseText = this.responseText + @"\cf0 ";
                        break;
                }
            }
            if (oldfont.bold != newfont.bold) {
                if (newfont.bold) {
                    this.responseText = this.responseText + @"\b ";
                } else {
                    this.responseText = this.responseText + @"\b0 ";
                }
            }
            if (oldfont.italic != newfont.italic) {
                if (newfont.italic) {
                    this.responseText = this.responseText + @"\i ";
                } else {
                    this.responseText = this.responseText + @"\i0 ";
                }
            }
            if (oldfont.underline != newfont.underline) {
                if (newfont.underline) {
                    this.responseText = this.responseText + @"\ul ";
                } else {
                    this.responseText = this.responseText + @"\ulnone ";
                }
            }
        }

        /// <summary>
        /// Opens a result file or folder; on Unix, backslashes become slashes first. The drive list
        /// is rebuilt when the file's drive seems offline, and again before a failure is reported.
        /// A drive that has come back is therefore retried, and a message is shown only for a
        /// problem that still holds. An offline drive ends in the offline message.
        /// </summary>
        private void Run(String sFilename) {
            bool unix = Environment.OSVersion.Platform == PlatformID.Unix;
            if (unix) {
                sFilename = sFilename.Replace('\\', '/');
            }
            FileInfo info = new FileInfo(sFilename);
            FileAttributes attributes = info.Attributes;
            bool isDirectory;
            // An Attributes value of -1 means no attributes could be read, and it is treated as
            // not a directory.
            if ((int)attributes != -1) {
                isDirectory = (attributes & FileAttributes.Directory) == FileAttributes.Directory;
            } else {
                isDirectory = false;
            }
            FileSel sel = new FileSel();
            if (!FHMain.EBS.Drives.OnLine(sFilename)) {
                FHMain.EBS.Drives = new LogicalDrives();
            }
            bool onLine = FHMain.EBS.Drives.OnLine(sFilename);
            if (onLine) {
                // Only an existing file or folder is opened. FileSel decides whether its
                // application opens the quoted path; otherwise the system's default handler for
                // the file is started.
                if ((info.Exists || isDirectory)) {
                    try {
                        // under Mono only the opener (xdg-open) opens documents and folders
                        if (sel.IsMatch(info.Name) || unix) {
                            Process.Start(sel.applicationPath, "\"" + sFilename + "\"");
                        } else {
                            Process.Start(sFilename);
                        }
                    } catch (Win32Exception exception) {
                        // After a launch failure the drive is checked again. If it has gone
                        // offline, onLine becomes false and the offline message below is shown
                        // instead.
                        FHMain.EBS.Drives = new LogicalDrives();
                        onLine = FHMain.EBS.Drives.OnLine(sFilename);
                        if (onLine) {
                            new InformationForm(string.Concat(new string[] { "The file ", sFilename, " could not be opened. It is possible that there is no application on this computer associated with its file type, or the file may be corrupted.\r\n\r\nThe error message from the system was \"", exception.Message, "\"" }), "Unable to Open File");
                        }
                    }
                } else {
                    // The same recheck applies to a missing file, so a missing file on a drive
                    // that has just gone offline gets the offline message.
                    FHMain.EBS.Drives = new LogicalDrives();
                    onLine = FHMain.EBS.Drives.OnLine(sFilename);
                    if (onLine) {
                        new InformationForm("The file " + sFilename + " could not be found.\r\n\r\nIt may have been moved, renamed or deleted after it was indexed.\r\n\r\nIndex data for this file will be removed the next time indexing is performed.", "Unable to Open File");
                    }
                }
            }
            if (!onLine) {
                new InformationForm("The drive containing " + sFilename + " is off line.  The file cannot be opened", "Unable to Open File");
            }
        }

        /// <summary>
        /// Extract size taken from the user's preferences.
        /// </summary>
        public int DefaultExtractSize {
            get {
                return this.userPrefs.DefaultExtractSize;
            }
        }

        public string[] GetRequest() {
            return new string[] { "", "" };
        }

        public void CloseRequest() {
        }

        /// <summary>
        /// Starts a fresh RTF document: two Arial fonts, a color table whose leading empty entry is
        /// the default color followed by green, blue, red and two more, and the body size. It
        /// resets textLength to 0 and returns to building a string.
        /// </summary>
        private void WriteHeader() {
            this.proceduralFormatting = false;
            this.textLength = 0;
            this.responseText = @"{\rtf1\ansi\ansicpg1252\deff0\deflang1033{\fonttbl{\f0\fswiss\fcharset0 Arial;}{\f1\fswiss\fprq2\fcharset0 Arial;}}";
            this.responseText = this.responseText + @"{\colortbl ;\red0\green150\blue0;\red0\green0\blue255;\red255\green0\blue0;\red51\green153\blue102;\red255\green204\blue0;}";
            this.responseText = this.responseText + @"\fs" + this.fontSize + " ";
        }

        /// <summary>
        /// Links are cleared only for text/html responses, whose link offsets start again at 0
        /// after WriteHeader.
        /// </summary>
        public void WriteResponseHeader(string app) {
            this.WriteHeader();
            if (app.StartsWith("text/html")) {
                this.linkNav.ClearLinks();
            }
        }

        /// <summary>
        /// Closes the RTF group, loads the whole string into the rich text box, and switches to
        /// editing in place.
        /// </summary>
        public void WriteTrailer() {
            this.responseText = this.responseText + @"\par}";
            this.fhMainPanel.rtfArea.Rtf = this.responseText;
            this.proceduralFormatting = true;
        }

        public void WriteResponseTrailer() {
            this.WriteTrailer();
        }

        /// <summary>
        /// Indents the current selection; at 96 DPI, 0.5 inch gives a 48-pixel indent.
        /// </summary>
        public void Indent(double inches) {
            this.fhMainPanel.rtfArea.SelectionIndent = Convert.ToInt32(this.dpiX * inches);
        }

        public void ShowSearchDialog(string sTitle, string sButton, Hashtable hTerms) {
        }

        /// <summary>
        /// Plain text, with backslashes and braces made literal.
        /// </summary>
        public void Write(string s) {
            this.Write(s, false, 0);
        }

        /// <summary>
        /// Writes the text and then a paragraph break.
        /// </summary>
        public void WriteLine(string s) {
            this.Write(s, false, 0);
            this.Linebreak();
        }

        /// <summary>
        /// In string mode, newlines become spaces. Unless allow_rtf is set, backslashes become
        /// slashes and braces are escaped. Runs of spaces collapse, and &lt;b&gt; and &lt;/b&gt;
        /// become \b and \b0. textLength grows by the visible length only: minus 3 for each "\b ",
        /// minus 4 for each "\b0 ", and minus adjust. Example: "&lt;b&gt;cat&lt;/b&gt; food"
        /// becomes "\b cat\b0  food", 15 characters counted as 8. In procedural mode the text is
        /// inserted at the selection instead.
        /// </summary>
        public void Write(string s, bool allow_rtf, int adjust) {
            if (this.proceduralFormatting) {
                string newText = s.Replace("\n", " ");
                newText = newText.Replace("\r", " ");
                newText = newText.Replace(@"\", "/");
                newText = Regex.Replace(newText, @" +", " ");
                // ReadOnly is lifted only for this one insertion.
                this.fhMainPanel.rtfArea.ReadOnly = false;
                this.fhMainPanel.rtfArea.SelectedText = newText;
                this.fhMainPanel.rtfArea.ReadOnly = true;
                this.textLength += newText.Length;
            } else {
                string newText = s.Replace("\n", " ");
                newText = newText.Replace("\r", " ");
                if (!allow_rtf) {
                    newText = newText.Replace(@"\", "/");
                    // braces are RTF's groups: written as text they are escaped, and their escapes take no place on the page
                    adjust += this.CountOf(newText, "{") + this.CountOf(newText, "}");
                    newText = newText.Replace("{", @"\{").Replace("}", @"\}");
                }
                newText = Regex.Replace(newText, @" +", " ");
                newText = newText.Replace("<b>", @"\b ");
                newText = newText.Replace("</b>", @"\b0 ");
                this.responseText = this.responseText + newText;
                int shownLength = newText.Length;
                shownLength -= 3 * this.CountOf(newText, @"\b ");
                shownLength -= 4 * this.CountOf(newText, @"\b0 ");
                this.textLength += shownLength - adjust;
            }
        }

        /// <summary>
        /// Adds a short paragraph at \fs8, then sets the body size again; like Linebreak, it counts
        /// as one visible character.
        /// </summary>
        public void VerticalSpace() {
            this.responseText = this.responseText + @"\fs8\par\n\fs" + this.fontSize + "\n";
            this.textLength++;
        }

        /// <summary>
        /// A paragraph break counts as one character of displayed text, which keeps the link
        /// offsets aligned.
        /// </summary>
        public void Linebreak() {
            this.responseText = this.responseText + @"\par" + "\n";
            this.textLength++;
        }

        /// <summary>
        /// The first break is a full paragraph and each further one is a small vertical space. A
        /// count of 3 adds 3 to textLength; a count of 0 or less adds nothing.
        /// </summary>
        public void Linebreak(int count) {
            for (int i = 0; i < count; i++) {
                if (i == 0) {
                    this.Linebreak();
                } else {
                    this.VerticalSpace();
                }
            }
        }

        public void BeginFont(FontFamily f) {
        }

        /// <summary>
        /// Pushes a copy of the current font with only the color changed.
        /// </summary>
        public void BeginFont(Color c) {
            FontDetails details = new FontDetails((FontDetails)this.fontStack.Peek());
            details.color = c;
            this.PushFont(details);
        }

        /// <summary>
        /// Ends the most recent Begin call by popping its font entry.
        /// </summary>
        public void EndFont() {
            this.PopFont();
        }

        /// <summary>
        /// In procedural mode it sets the selection font to italic alone, which drops bold. When
        /// the selection mixes fonts, SelectionFont is null and nothing changes. In string mode it
        /// pushes an italic copy of the current font.
        /// </summary>
        public void BeginEm() {
            if (this.proceduralFormatting) {
                if (this.fhMainPanel.rtfArea.SelectionFont != null) {
                    Font selectionFont = this.fhMainPanel.rtfArea.SelectionFont;
                    this.fhMainPanel.rtfArea.SelectionFont = new Font(selectionFont.FontFamily, selectionFont.Size, FontStyle.Italic);
                }
            } else {
                FontDetails details = new FontDetails((FontDetails)this.fontStack.Peek());
                details.italic = true;
                this.PushFont(details);
            }
        }

        /// <summary>
        /// Ends emphasis: procedural mode sets the selection font to regular, and string mode pops
        /// the font entry.
        /// </summary>
        public void EndEm() {
            if (this.proceduralFormatting) {
                if (this.fhMainPanel.rtfArea.SelectionFont != null) {
                    Font font = this.fhMainPanel.rtfArea.SelectionFont;
                    this.fhMainPanel.rtfArea.SelectionFont = new Font(font.FontFamily, font.Size, FontStyle.Regular);
                }
            } else {
                this.PopFont();
            }
        }

        /// <summary>
        /// Like BeginEm, but sets bold alone in procedural mode and pushes a bold copy in string
        /// mode.
        /// </summary>
        public void BeginBold() {
            if (this.proceduralFormatting) {
                if (this.fhMainPanel.rtfArea.SelectionFont != null) {
                    Font selectionFont = this.fhMainPanel.rtfArea.SelectionFont;
                    this.fhMainPanel.rtfArea.SelectionFont = new Font(selectionFont.FontFamily, selectionFont.Size, FontStyle.Bold);
                }
            } else {
                FontDetails details = new FontDetails((FontDetails)this.fontStack.Peek());
                details.bold = true;
                this.PushFont(details);
            }
        }

        /// <summary>
        /// Ends bold: procedural mode sets the selection font to regular, and string mode pops the
        /// font entry.
        /// </summary>
        public void EndBold() {
            if (this.proceduralFormatting) {
                if (this.fhMainPanel.rtfArea.SelectionFont != null) {
                    Font font = this.fhMainPanel.rtfArea.SelectionFont;
                    this.fhMainPanel.rtfArea.SelectionFont = new Font(font.FontFamily, font.Size, FontStyle.Regular);
                }
            } else {
                this.PopFont();
            }
        }

        /// <summary>
        /// Unlike bold and emphasis, underline always goes through the font stack, so it adds only
        /// to the RTF string.
        /// </summary>
        public void BeginUnderline() {
            FontDetails details = new FontDetails((FontDetails)this.fontStack.Peek());
            details.underline = true;
            this.PushFont(details);
        }

        public void EndUnderline() {
            this.PopFont();
        }

        /// <summary>
        /// Pushes the small size, for example 18 half-points (9 point) at the Normal preference.
        /// </summary>
        public void BeginSmall() {
            FontDetails details = new FontDetails((FontDetails)this.fontStack.Peek());
            details.size = this.fontSizeSmall;
            this.PushFont(details);
        }

        public void EndSmall() {
            this.PopFont();
        }

        public void BeginSmaller() {
            FontDetails details = new FontDetails((FontDetails)this.fontStack.Peek());
            details.size = this.fontSizeSmaller;
            this.PushFont(details);
        }

        public void EndSmaller() {
            this.PopFont();
        }

        /// <summary>
        /// Pushes the trim size of 6 half-points, which is 3 point.
        /// </summary>
        public void BeginTrim() {
            FontDetails details = new FontDetails((FontDetails)this.fontStack.Peek());
            details.size = this.fontSizeTrim;
            this.PushFont(details);
        }

        public void EndTrim() {
            this.PopFont();
        }

        public void BeginTable() {
        }

        /// <summary>
        /// \pard clears the hanging indent that the table rows set.
        /// </summary>
        public void EndTable() {
            this.responseText = this.responseText + @"\pard ";
        }

        /// <summary>
        /// Starts a paragraph with a hanging indent: a left indent of 720 twips (half an inch) and
        /// a first line of -720. The first cell starts at the margin and wrapped lines line up half
        /// an inch in.
        /// </summary>
        public void BeginTableRow() {
            this.responseText = this.responseText + @"\pard\fi-720\li720 ";
        }

        public void EndTableRow() {
        }

        public void BeginTableCell() {
        }

        /// <summary>
        /// Each cell ends in a tab, counted as one visible character.
        /// </summary>
        public void EndTableCell() {
            this.responseText = this.responseText + @"\tab ";
            this.textLength++;
        }

        /// <summary>
        /// Registers the link with LinkNavigation at the current visible offset, and underlines
        /// Cmd, Html, Open and Callback links.
        /// </summary>
        public void BeginLink(string l, LinkType t) {
            Hyperlink link = this.linkNav.AddLink(this.textLength, l, t);
            if (((link.Type == LinkType.Cmd) || (link.Type == LinkType.Html)) || ((link.Type == LinkType.Open) || (link.Type == LinkType.Callback))) {
                this.BeginUnderline();
            }
        }

        /// <summary>
        /// Ends the link at the current offset, so it covers the characters written since
        /// BeginLink, and pops one font entry.
        /// </summary>
        public void EndLink() {
            this.linkNav.EndLink(this.textLength);
            this.EndUnderline();
        }

        /// <summary>
        /// Opens the file or folder a result link points to.
        /// </summary>
        public void DisplayFile(string path) {
            this.Run(path);
        }

        /// <summary>
        /// On first run an empty chooser opens, and cancelling it shuts the program down. Later,
        /// the stored list is preselected and cancelling changes nothing. On OK the list is stored,
        /// a running build is cancelled, and a new build is asked for if AllowBuild permits.
        /// </summary>
        public void ShowExtChooser(bool FirstTime) {
            ExtChooserForm form;
            string extensions = "";
            bool allowBuild = true;
            RegistryKey key = Registry.CurrentUser.CreateSubKey(@"Software\MidaDor\MidaDorSearch");
            if (FirstTime) {
                form = new ExtChooserForm();
                if (form.ShowDialog() != DialogResult.OK) {
                    this.Shutdown();
                    return;
                }
            } else {
                extensions = (string)key.GetValue("Extensions");
                form = new ExtChooserForm(extensions);
                form.StartPosition = FormStartPosition.CenterParent;
                if (form.ShowDialog() != DialogResult.OK) {
                    return;
                }
            }
            string text = form.GetExtensions();
            key.SetValue("Extensions", text);
            // A missing AllowBuild counts as true here.
            allowBuild = bool.Parse((string)key.GetValue("AllowBuild", "true"));
            key.Close();
            form.Dispose();
            if (FHMain.EBS.bBuildRunning) {
                Constants.CancelBuild = true;
            }
            FHMain.EBS.sExtensions = text;
            if (allowBuild) {
                FHMain.EBS.bStartBuild = true;
            }
        }

        /// <summary>
        /// Works like ShowExtChooser, but for the folder list.
        /// </summary>
        public void ShowFolderChooser(bool FirstTime) {
            FolderChooserForm form;
            string folders = "";
            bool allowBuild = true;
            RegistryKey key = Registry.CurrentUser.CreateSubKey(@"Software\MidaDor\MidaDorSearch");
            if (FirstTime) {
                form = new FolderChooserForm();
                if (form.ShowDialog() != DialogResult.OK) {
                    this.Shutdown();
                    return;
                }
            } else {
                folders = (string)key.GetValue("Folders", "");
                if (folders.Length > 0) {
                    // Stored folders are separated by '|'. The split makes at most 1024 pieces,
                    // and the last piece keeps any further separators.
                    form = new FolderChooserForm(folders.Split(new char[] { '|' }, 1024));
                } else {
                    form = new FolderChooserForm((string[])null);
                }
                form.StartPosition = FormStartPosition.CenterParent;
                if (form.ShowDialog() != DialogResult.OK) {
                    return;
                }
                
            }
            // Example: C:\a and D:\b are stored as "C:\a|D:\b". An empty selection stores an empty
            // string, which the first-run check treats as not set.
            folders = "";
            foreach (string s in form.GetSelectedDirectories()) {
                folders = folders + s + "|";
            }
            if (folders.Length > 0 && folders[folders.Length - 1] == '|') {
                folders = folders.Substring(0, folders.Length - 1);
            }
            key.SetValue("Folders", folders);
            allowBuild = bool.Parse((string)key.GetValue("AllowBuild", "true"));
            key.Close();
            form.Dispose();
            if (FHMain.EBS.bBuildRunning) {
                Constants.CancelBuild = true;
            }
            FHMain.EBS.sFolders = folders;
            if (allowBuild) {
                FHMain.EBS.bStartBuild = true;
            }
            
        }

        /// <summary>
        /// Fills the preferences form from userPrefs, the application's registry values, and
        /// whether a Windows Run entry exists. On OK it writes each setting back and applies it;
        /// cancelling changes nothing.
        /// </summary>
        public void ShowPreferences() {
            RegistryKey key;
            FHFontSize oldSize = this.userPrefs.FontSize;
            FHPrefsData data = new FHPrefsData();
            data.FontSize = this.userPrefs.FontSize;
            data.ExtractSize = this.userPrefs.DefaultExtractSize;
            data.ShowCloseNotice = this.userPrefs.ShowCloseNotice;
            data.ShowNotifyIcon = this.userPrefs.ShowNotifyIcon;
            data.ToolTipsEnabled = this.userPrefs.ToolTipsEnabled;
            key = Registry.CurrentUser.CreateSubKey(@"Software\MidaDor\MidaDorSearch");
            // IndexTimeLimit is written with SetValue(bool), which stores the text "True" or
            // "False", so it is read as a string and parsed; the default is false.
            data.IndexTimeLimit = bool.Parse("" + key.GetValue("IndexTimeLimit", "false"));
            data.IndexTimeStart = (string)key.GetValue("IndexTimeStart", "12:00 AM");
            data.IndexTimeEnd = (string)key.GetValue("IndexTimeEnd", "12:00 AM");
            // IndexSleepTime is stored as an integer, and 120 is used when it is missing.
            data.IndexSleepTime = (int)key.GetValue("IndexSleepTime", 120);
            key.Close();
            key = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run");
            // Autorun counts as on exactly when the Run key has a value under this name.
            string autoRunCommand = (string)key.GetValue("MidaDor Search", null);
            if (autoRunCommand == null) {
                data.AutoRun = false;
            } else {
                data.AutoRun = true;
            }
            PreferencesForm form = new PreferencesForm(data);
            if (form.ShowDialog() != DialogResult.OK) {
                return;
            }
            this.Cursor = Cursors.WaitCursor;
            data = form.Options;
            if (data.AutoRun) {
                // The Run entry starts this executable with the argument -auto.
                key.SetValue("MidaDor Search", Process.GetCurrentProcess().MainModule.FileName + " -auto");
            } else {
                key.DeleteValue("MidaDor Search", false);
            }
            key.Close();
            key = Registry.CurrentUser.CreateSubKey(@"Software\MidaDor\MidaDorSearch");
            if (data.IndexTimeLimit) {
                key.SetValue("IndexTimeLimit", true);
                key.SetValue("IndexTimeStart", data.IndexTimeStart);
                key.SetValue("IndexTimeEnd", data.IndexTimeEnd);
                FHMain.IndexTimeLimit = true;
                FHMain.IndexTimeStart = data.IndexTimeStart;
                FHMain.IndexTimeEnd = data.IndexTimeEnd;
            } else {
                key.SetValue("IndexTimeLimit", false);
                FHMain.IndexTimeLimit = false;
            }
            key.SetValue("IndexSleepTime", data.IndexSleepTime);
            key.Close();
            this.userPrefs.DefaultExtractSize = data.ExtractSize;
            FHMain.IndexSleepTime = data.IndexSleepTime;
            this.userPrefs.FontSize = data.FontSize;
            // The new sizes are set before the results are rewritten, because the rewrite reads
            // them from the fields.
            if (data.FontSize != oldSize) {
                this.MainForm_UpdateFontSize();
                this.MainForm_UpdateResultsFontSize(oldSize);
            }
            this.userPrefs.ShowCloseNotice = data.ShowCloseNotice;
            this.closeNoticeForm.ShowAgain = data.ShowCloseNotice;
            this.userPrefs.ShowNotifyIcon = data.ShowNotifyIcon;
            if (data.ShowNotifyIcon) {
                this.notifyIcon.Visible = true;
            } else {
                this.notifyIcon.Visible = false;
            }
            this.userPrefs.ToolTipsEnabled = data.ToolTipsEnabled;
            if (data.ToolTipsEnabled) {
                this.ToolTips_Enable();
            } else {
                this.ToolTips_Disable();
            }
            form.Dispose();
            this.Cursor = Cursors.Default;
        }

        public void ShowRegister() {
            RegisterForm form = new RegisterForm();
            form.ShowDialog();
        }

        /// <summary>
        /// Acts only when the top of the results lies above the window, that is when Top +
        /// ResultsOffset &lt; 0. With the bar visible, it scrolls so the results start at the
        /// unscrolled top, or pins the panel to the bottom if that would pass keyboardScrollMax.
        /// Without the bar, the panel just returns to the top.
        /// </summary>
        public void ScrollToSearchResults() {
            if ((this.fhMainPanel.Top + this.fhMainPanel.ResultsOffset) < 0) {
                if (this.scrollBar.Visible) {
                    this.fhMainPanel.Top = (this.fhMainPanelTop - this.fhMainPanel.ResultsOffset);
                    if ((this.fhMainPanelTop - this.fhMainPanel.Top) > this.keyboardScrollMax) {
                        this.fhMainPanel.Top = (this.DisplayRectangle.Height - this.statusBar.Height) - this.fhMainPanel.Height;
                        this.scrollBar.Value = this.keyboardScrollMax;
                    } else {
                        this.fhMainPanel.Top = (this.fhMainPanelTop - this.fhMainPanel.ResultsOffset);
                        this.scrollBar.Value = -this.fhMainPanel.Top + this.fhMainPanelTop;
                    }
                } else {
                    this.fhMainPanel.Top = this.fhMainPanelTop;
                }
            }
        }

        /// <summary>
        /// Turning updates back on computes the scroll values and visibility at once for the
        /// panel's current size.
        /// </summary>
        public void ScrollBar_SetAllowUpdates(bool Allow) {
            this.allowScrollBarUpdates = Allow;
            if (this.allowScrollBarUpdates) {
                this.ScrollBar_SetValues();
                this.ScrollBar_Display();
            }
        }

        /// <summary>
        /// Marks the close as final so that OnMainForm_Closing exits instead of hiding the window.
        /// </summary>
        public void Shutdown() {
            this.systemShuttingDown = true;
            base.Close();
        }

        /// <summary>
        /// Paused, Sleeping, Stopped and Thinking put the disk check on its slow period of
        /// DISK_UPDATE_INTERVAL minutes, starting now. Any other mode switches it to every 15
        /// seconds (0x3a98 ms). diskUpdatesFast makes each switch happen only once, because Change
        /// restarts the timer.
        /// </summary>
        public void StatusBar_Refresh(FHStatusBarMode mode) {
            if ((((mode == FHStatusBarMode.Paused) || (mode == FHStatusBarMode.Sleeping)) || (mode == FHStatusBarMode.Stopped)) || (mode == FHStatusBarMode.Thinking)) {
                if (this.diskUpdatesFast) {
                    this.diskUpdateTimer.Change(new TimeSpan(0L), new TimeSpan(0, GUIConstants.DISK_UPDATE_INTERVAL, 0));
                    this.diskUpdatesFast = false;
                }
            } else if (!this.diskUpdatesFast) {
                this.diskUpdateTimer.Change(0x3a98, 0x3a98);
                this.diskUpdatesFast = true;
            }
            // These two modes also rebuild the registration banner.
            if ((mode == FHStatusBarMode.Thinking) || (mode == FHStatusBarMode.Sleeping)) {
                this.buildPanelString();
            }
            this.statusBar.Refresh(mode);
        }

        /// <summary>
        /// Switches the timer the same way as the mode overload, then copies the builder's info to
        /// the status bar. File counts and phase are copied only while Indexing, so in other modes
        /// they keep their last values.
        /// </summary>
        public void StatusBar_Refresh(FHStatusBarInfo info) {
            if ((((info.Mode == FHStatusBarMode.Paused) || (info.Mode == FHStatusBarMode.Sleeping)) || (info.Mode == FHStatusBarMode.Stopped)) || (info.Mode == FHStatusBarMode.Thinking)) {
                if (this.diskUpdatesFast) {
                    this.diskUpdateTimer.Change(new TimeSpan(0L), new TimeSpan(0, GUIConstants.DISK_UPDATE_INTERVAL, 0));
                    this.diskUpdatesFast = false;
                }
            } else if (!this.diskUpdatesFast) {
                this.diskUpdateTimer.Change(0x3a98, 0x3a98);
                this.diskUpdatesFast = true;
            }
            this.statusBar.BatchProgress = info.BatchProgress;
            this.statusBar.BatchTotal = info.BatchTotal;
            if (info.Mode == FHStatusBarMode.Indexing) {
                this.statusBar.IndexedFileCount = info.IndexedFileCount;
                this.statusBar.TotalFileCount = info.TotalFileCount;
                this.statusBar.IndexingPhase = info.IndexingPhase;
            }
            this.statusBar.Mode = info.Mode;
            this.statusBar.PauseTime = info.PauseTime;
            this.statusBar.CurrentFileName = info.CurrentFileName;
            this.statusBar.ScanFileName = info.ScanFileName;
            this.statusBar.IndexStartTime = info.IndexStartTime;
            this.statusBar.ProgressMessage = info.ProgressMessage;
            if ((info.Mode == FHStatusBarMode.Thinking) || (info.Mode == FHStatusBarMode.Sleeping)) {
                this.buildPanelString();
            }
            this.statusBar.Refresh(info.Mode);
        }

        public void StatusBar_SetLinkStatusText(string text) {
            this.statusBar.LinkStatusText = text;
        }

        public void StatusBar_SetPauseTime(int PauseTime) {
            this.statusBar.PauseTime = PauseTime;
        }

        public void StatusBar_SetIndexStartTime(string StartTime) {
            this.statusBar.IndexStartTime = StartTime;
        }

        public void StatusBar_SetScanFileName(string ScanFileName) {
            this.statusBar.ScanFileName = ScanFileName;
        }

        /// <summary>
        /// Runs on a thread-pool thread from diskUpdateTimer and names that thread once. It shows
        /// the data folder's disk usage. While a build runs with no cancel pending and the drive of
        /// the ApplicationData path is low on space, it stops indexing and stores AllowBuild as
        /// false. The drive letter is the path's first character, so an empty path throws and the
        /// exception is ignored.
        /// </summary>
        public void StatusBar_UpdateDiskUsage(object nothing) {
            if (Thread.CurrentThread.Name == null) {
                Thread.CurrentThread.Name = "disk_usage";
            }
            ulong applicationDataUsage = Utilities.GetApplicationDataUsage();
            this.statusBar.DiskUsage = applicationDataUsage;
            if (FHMain.EBS.bBuildRunning && !Constants.CancelBuild) {
                try {
                    char letter = FHMain.EBS.sApplicationData.Trim()[0];
                    if (!Utilities.SufficientDiskSpace(letter, applicationDataUsage)) {
                        RegistryKey key = Registry.CurrentUser.CreateSubKey(@"Software\MidaDor\MidaDorSearch");
                        key.SetValue("AllowBuild", "false");
                        key.Close();
                        Constants.CancelBuild = true;
                        FHMain.EBS.bStartBuild = false;
                        FHMain.EBS.bPauseBuild = false;
                        FHMain.EBS.Builder.PauseBuild = false;
                        MessageBox.Show("MidaDor Search has stopped indexing since drive " + char.ToUpper(letter) + @": is running low on free disk space.", "MidaDor Search: Low Disk Space", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    }
                } catch {
                }
            }
            this.diskCallbackCounter.Dec();
        }

        /// <summary>
        /// Enables Start, Pause and Stop by mode. Indexing allows Pause and Stop, Paused and
        /// Timeout allow Start and Stop, Stopped allows only Start, and Busy allows none while a
        /// command is pending.
        /// </summary>
        public void Menu_SetIndexingMode(IndexingMode Mode) {
            switch (Mode) {
                case IndexingMode.Indexing:
                    this.mainMenu_Indexing_Stop.Enabled = true;
                    this.mainMenu_Indexing_Start.Enabled = false;
                    this.mainMenu_Indexing_Pause.Enabled = true;
                    break;

                case IndexingMode.Paused:
                    this.mainMenu_Indexing_Stop.Enabled = true;
                    this.mainMenu_Indexing_Start.Enabled = true;
                    this.mainMenu_Indexing_Pause.Enabled = false;
                    break;

                case IndexingMode.Stopped:
                    this.mainMenu_Indexing_Stop.Enabled = false;
                    this.mainMenu_Indexing_Start.Enabled = true;
                    this.mainMenu_Indexing_Pause.Enabled = false;
                    break;

                case IndexingMode.Timeout:
                    this.mainMenu_Indexing_Stop.Enabled = true;
                    this.mainMenu_Indexing_Start.Enabled = true;
                    this.mainMenu_Indexing_Pause.Enabled = false;
                    break;

                case IndexingMode.Busy:
                    this.mainMenu_Indexing_Stop.Enabled = false;
                    this.mainMenu_Indexing_Start.Enabled = false;
                    this.mainMenu_Indexing_Pause.Enabled = false;
                    break;
            }
        }

        /// <summary>
        /// A simple search is cleaned, corrected if needed, and sent through this method again with
        /// the first-page range. An advanced search is cleaned, encoded as a request string, and
        /// passed to FHMain.EBS.service_request. No search runs while the index is being moved.
        /// </summary>
        public void PerformSearch(SearchEventArgs search, bool AddToHistory, bool ClearExtracts) {
            int iAdjust = 0;
            if (FHMain.MoveIndex) {
                this.fhMainPanel.rtfArea.Text = "\nYour search can not be completed while the index is being moved. Please try again in a few moments.";
            } else {
                string[] SearchArgs = new string[2];
                if (search.Mode == SearchMode.Advanced) {
                    SearchEventArgs values = new SearchEventArgs();
                    values.AdvancedPhrase = search.AdvancedPhrase;
                    // Phrase, all, any and without are cleaned; the date and file name go through
                    // unchanged.
                    values.AdvancedAll = this.PerformSearch_CleanupText(search.AdvancedAll);
                    values.AdvancedPhrase = this.PerformSearch_CleanupText(values.AdvancedPhrase);
                    values.AdvancedAny = this.PerformSearch_CleanupText(search.AdvancedAny);
                    values.AdvancedWithout = this.PerformSearch_CleanupText(search.AdvancedWithout);
                    values.AdvancedModified = search.AdvancedModified;
                    values.AdvancedFilename = search.AdvancedFilename;
                    values.Mode = search.Mode;
                    values.SimpleQuery = search.SimpleQuery;
                    values.SearchStart = search.SearchStart;
                    values.SearchEnd = search.SearchEnd;
                    SearchArgs[0] = "GET";
                    // Example: all = "cat" with results 1 to 10 gives
                    // "search-1-10?all=cat&phrase=&any=&none=&date=&name=";
                    // PerformSearch_ConvertSearchArgs reads this form back.
                    SearchArgs[1] = "search-" + values.SearchStart + "-" + values.SearchEnd + 
                        "?all=" + values.AdvancedAll + "&phrase=" + values.AdvancedPhrase + 
                        "&any=" + values.AdvancedAny + "&none=" + values.AdvancedWithout + 
                        "&date=" + values.AdvancedModified + "&name=" + values.AdvancedFilename;
                    this.Cursor = Cursors.WaitCursor;
                    // A pending correction note goes out with an adjustment of 12 and is cleared
                    // after this single request.
                    if (this.errorMessage != "") {
                        iAdjust = 12;
                    }
                    FHMain.EBS.service_request(SearchArgs, this.errorMessage, iAdjust, this.PerformSearch_GetExtractSize(), ClearExtracts);
                    this.Cursor = Cursors.Default;
                    this.errorMessage = "";
                    this.fhMainPanel.SetSearchValues(values, false);
                    if (AddToHistory) {
                        // History stores the cleaned copy, so Back and Forward replay exactly what
                        // was sent.
                        this.history.Add(new HistoryEntry(values, HistoryEntryType.SearchEvent));
                        this.History_UpdateButtons();
                    }
                    // The printed query is built from a copy, so the values kept in history are
                    // not changed.
                    SearchEventArgs printArgs = new SearchEventArgs(values);
                    printArgs.ConstructSimpleQuery();
                    this.printSearchQuery = printArgs.SimpleQuery;
                    this.fhMainPanel.FocusSearchForm();
                } else {
                    search.SimpleQuery = this.PerformSearch_CleanupText(search.SimpleQuery);
                    string originalQuery = search.SimpleQuery;
                    string newQuery;
                    // ParseSimpleQuery returning true means it changed the query; the original and
                    // corrected versions both go into the RTF note sent with the next request.
                    if (search.ParseSimpleQuery(out newQuery)) {
                        this.errorMessage = @"Errors in your search request have been corrected.\par Original request: " + originalQuery + @"\par Corrected request: " + newQuery + @"\par ";
                    } else {
                        this.errorMessage = "";
                    }
                    this.fhMainPanel.SetSearchValues(search, true);
                    search.SearchStart = 1;
                    search.SearchEnd = this.userPrefs.ResultsPerPage;
                    // The recursion ends only when search.Mode is Advanced on this call; the call
                    // always passes true for ClearExtracts.
                    this.PerformSearch(search, AddToHistory, true);
                }
            }
        }

        /// <summary>
        /// Sends a raw request, such as one replayed from history, with no correction note and
        /// without clearing extracts.
        /// </summary>
        private
        void PerformSearch(string[] SearchArgs, bool AddToHistory) {
            if (AddToHistory) {
                this.history.Add(new HistoryEntry(SearchArgs, HistoryEntryType.Args));
                this.History_UpdateButtons();
            }
            this.Cursor = Cursors.WaitCursor;
            FHMain.EBS.service_request(SearchArgs, "", 0, this.PerformSearch_GetExtractSize(), false);
            this.Cursor = Cursors.Default;
            this.fhMainPanel.FocusSearchForm();
        }

        /// <summary>
        /// Hands callback arguments to FHMain.EBS.perform_callback.
        /// </summary>
        public void PerformCallback(string[] Args) {
            FHMain.EBS.perform_callback(Args);
        }

        /// <summary>
        /// On WM_QUERYENDSESSION it starts the final close at once, before the session ends; every
        /// other message goes to the base handler.
        /// </summary>
        protected override void WndProc(ref Message m) {
            if (m.Msg == WM_QUERYENDSESSION) {
                this.Shutdown();
                m.Result = (IntPtr)1;       // the session may end: zero would refuse it
                return;
            }
            base.WndProc(ref m);
        }

        /// <summary>
        /// Win32 device-capability query used by Print_GetHardMargins.
        /// </summary>
        [DllImport("gdi32.dll")]
        private static extern short GetDeviceCaps([In, MarshalAs(UnmanagedType.U4)] int hDc, [In, MarshalAs(UnmanagedType.U2)] short funct);

        /// <summary>
        /// Disposes the tray icon so it does not stay in the notification area, the disk timer so
        /// it schedules no further callbacks, and the container components.
        /// </summary>
        protected override void Dispose(bool disposing) {
            if (disposing) {
                if (this.notifyIcon != null) {
                    this.notifyIcon.Dispose();
                }
                if (this.diskUpdateTimer != null) {
                    this.diskUpdateTimer.Dispose();
                }
                if (this.components != null) {
                    this.components.Dispose();
                }
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Creates the scroll bar, panel, status bar and print objects, lays them out and wires the
        /// three print events. The scroll bar starts hidden, and ScrollBar_Display decides later
        /// whether it shows.
        /// </summary>
        private void InitializeComponent() {
            System.Resources.ResourceManager resources = new System.Resources.ResourceManager(typeof(MainForm));
            this.scrollBar = new VScrollBar();
            this.helpProvider = new HelpProvider();
            this.fhMainPanel = new FHMainPanel();
            this.statusBar = new FHStatusBar();
            this.pageSetupDialog = new PageSetupDialog();
            this.printDocument = new PrintDocument();
            this.printDialog = new PrintDialog();
            base.SuspendLayout();
            this.scrollBar.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Right;
            this.scrollBar.Location = new Point(0x375, 0);
            this.scrollBar.Name = "scrollBar";
            this.scrollBar.Size = new Size(0x16, 0x2c0);
            this.scrollBar.TabIndex = 3;
            this.scrollBar.Visible = false;
            this.helpProvider.HelpNamespace = "fh help.chm";
            this.fhMainPanel.AdvancedAll = "";
            this.fhMainPanel.AdvancedAny = "";
            this.fhMainPanel.AdvancedPhrase = "";
            this.fhMainPanel.AdvancedWithout = "";
            this.fhMainPanel.BackColor = SystemColors.Window;
            this.fhMainPanel.DockPadding.Bottom = 6;
            this.fhMainPanel.Name = "fhMainPanel";
            this.helpProvider.SetShowHelp(this.fhMainPanel, false);
            this.fhMainPanel.SimpleQuery = "";
            this.fhMainPanel.Size = new Size(0x375, 0x7a);
            this.fhMainPanel.TabIndex = 4;
            this.statusBar.BatchProgress = 0;
            this.statusBar.IndexedFileCount = 0;
            this.statusBar.IndexingPhase = 0;
            this.statusBar.IndexStartTime = "";
            this.statusBar.LinkStatusText = "";
            this.statusBar.Location = new Point(0, 0x2c0);
            this.statusBar.Mode = FHStatusBarMode.Stopped;
            this.statusBar.Name = "statusBar";
            this.statusBar.PauseTime = 0;
            this.statusBar.ScanFileName = "";
            this.statusBar.ShowPanels = true;
            this.statusBar.Size = new Size(0x38a, 0x20);
            this.statusBar.TabIndex = 5;
            this.statusBar.Text = "MidaDor Status Bar";
            this.statusBar.ToolTipsEnabled = true;
            this.statusBar.BatchTotal = 0;
            this.statusBar.TotalFileCount = 0;
            this.pageSetupDialog.Document = this.printDocument;
            this.printDocument.DocumentName = "MidaDor Search Results";
            this.printDocument.BeginPrint += new PrintEventHandler(this.OnPrintDocument_BeginPrint);
            this.printDocument.EndPrint += new PrintEventHandler(this.OnPrintDocument_EndPrint);
            this.printDocument.PrintPage += new PrintPageEventHandler(this.OnPrintDocument_PrintPage);
            this.printDialog.Document = this.printDocument;
            base.AutoScale = false;
            this.AutoScaleBaseSize = new Size(5, 13);
            this.BackColor = SystemColors.Window;
            base.ClientSize = new Size(0x38a, 0x2e0);
            base.Controls.AddRange(new Control[] { this.scrollBar, this.statusBar, this.fhMainPanel });
            this.helpProvider.SetHelpNavigator(this, HelpNavigator.TableOfContents);
            this.helpProvider.SetHelpString(this, "");
            base.Icon = (Icon)resources.GetObject("$this.Icon");
            base.Name = "MainForm";
            this.helpProvider.SetShowHelp(this, true);
            base.StartPosition = FormStartPosition.Manual;
            this.Text = "MidaDor Search";
            base.ResumeLayout(false);
        }
    }
}
