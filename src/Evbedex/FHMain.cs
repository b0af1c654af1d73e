/*
 * Starts the desktop search application and runs its background indexing loop. Main validates the
 * registry settings and the application data folder, offers to rebuild an incompatible index and
 * allows a single running instance, raising the existing window otherwise. It then constructs
 * FHMain, whose constructor loads indexing settings, starts the builder and About threads and
 * blocks inside the Windows Forms message loop. The builder thread and the user interface
 * coordinate only through shared flags (DeleteIndex, MoveIndex, EBS.bStartBuild, EBS.bPauseBuild,
 * Constants.CancelBuild, Constants.ScanFolders), which the builder polls every one to two and a
 * half seconds. Settings loaded once into static fields decide how long the builder sleeps between
 * passes and when it may run.
 */
namespace Evbedex {
using System;
using System.IO;
using System.Windows.Forms;
using System.Threading;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Management;
using System.Security.Principal;

    using Microsoft.Win32;
    using CalreVik;
    using Evbedex.GUI;

    /// <summary>
    /// Derives from Control so it can override WndProc and be hidden; the whole application lives
    /// inside its constructor, which returns only after the message loop ends or a startup step
    /// fails.
    /// </summary>
    public class FHMain : System.Windows.Forms.Control
    {
        const int SW_SHOWNORMAL = 1;
        const int SW_SHOWMAXIMIZED = 3;
        const int WM_QUERYENDSESSION = 0x0011;
        /// <summary>
        /// Target folder for DoMoveIndex; while it is empty a move request does nothing.
        /// </summary>
        public static string MoveLocation = "";

        /// <summary>
        /// Assigned once in the constructor; nearly every other method reaches the engine and the
        /// main form through it, so none of them may run before the constructor has created it.
        /// </summary>
        public static CalreVik.SearchEngine EBS = null;
        /// <summary>
        /// Requests raised elsewhere and consumed by the builder thread, which performs the
        /// operation and then clears the flag; a request set twice before it is seen runs only
        /// once.
        /// </summary>
        public static bool DeleteIndex = false;
        public static bool MoveIndex = false;
        private static bool autoRun = false;         // set to False for boot - including for setup
        public static bool AutoRunFirstTime = false; // set to False for boot - including for setup
        /// <summary>
        /// When true, TimeCheck holds the builder until the current time falls inside the
        /// IndexTimeStart to IndexTimeEnd window.
        /// </summary>
        public static bool IndexTimeLimit;
        /// <summary>
        /// Parsed with DateTime.Parse on every TimeCheck round, so each must hold a parseable date
        /// or time while IndexTimeLimit is true.
        /// </summary>
        public static string IndexTimeStart;
        public static string IndexTimeEnd;
        public static int IndexNetworkAccessDelayMsec;
        /// <summary>
        /// Number of countdown rounds between indexing passes; each round waits up to 30 × 2 s, so
        /// a value of 120 gives about two hours.
        /// </summary>
        public static int IndexSleepTime;
        /// <summary>
        /// Set by DoBuild when it starts; OnApplicationExit aborts tBuilder only after this shows
        /// the thread has run.
        /// </summary>
        private static bool bBuilderRunning = false;

	private static string sFolders;
	private static string sApplicationData;

        public static TextBox TraceWindow = null;

        // Single instance
        private static bool mutexOwned = false;
        /// <summary>
        /// Named after the executing assembly, so every copy of the same program shares one mutex.
        /// </summary>
        private static System.Threading.Mutex fhMutex;

        /// <summary>
        /// Filled by Main before the constructor runs; the constructor reads it to detect autorun
        /// mode.
        /// </summary>
        static string[] commandLineArgs;

        Thread tBuilder = null;
        Thread tAbout = null;
        // Variables for autoclosing About box via Timer callback
        System.Threading.Timer aboutCloseTimer = null;

        [DllImport("user32.dll")]
        private static extern bool ShowWindowAsync(IntPtr hWnd, int cmdShow);

        [DllImport("user32.dll")]
        private static extern bool SetForegroundWindow(IntPtr hWnd);

        private IntPtr handle;

        // MaxFilesEventHandler
        private static MaxFilesEventHandler bx;
        /// <summary>
        /// Synchronized accessors on a static event lock on the FHMain type, so adding and removing
        /// handlers from different threads cannot lose an update to bx.
        /// </summary>
        public static event MaxFilesEventHandler MaxFiles
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add
            {
                bx += value;
            }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove
            {
                bx -= value;
            }
        }

        private static MoveInfoEventHandler moveInfoHandler;
        /// <summary>
        /// DoMoveIndex invokes these handlers on the main form's thread with a message and a flag:
        /// false with progress text while moving, true with an empty string once the move has
        /// finished.
        /// </summary>
        public static event MoveInfoEventHandler MoveInfo
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add
            {
            	moveInfoHandler += value;
            }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove
            {
            	moveInfoHandler -= value;
            }
        }

        /// <summary>
        /// Each startup step is wrapped separately so the user sees which one failed; every failure
        /// shows a message box and returns, which ends Main and the program.
        /// </summary>
        public FHMain()
        {
		// Statics are reset before the arguments are examined, so autorun is enabled only when the
		// argument check below succeeds.
		autoRun = false;
		AutoRunFirstTime = false;
		MoveIndex = false;

	Thread.CurrentThread.Name = "Main";

	// Check operating system compatibility
	// If not an acceptable OS then exit
	if (!Running2kOrXP()) {
            string s;

            // Only picks the name shown in the rejection message; the check itself is done by
            // Running2kOrXP.
            switch (Environment.OSVersion.Platform) {
            case PlatformID.Win32NT: s = "Windows NT";  break;
            case PlatformID.Win32Windows:
                // Windows Me reports the Win32Windows platform with minor version 90; any other
                // minor version is reported as 9x.
                if (Environment.OSVersion.Version.Minor == 90){ 
                    s = "Windows Me";
                } else {
                    s = "Windows 9x";
                }
                break;
            default: s = "Your operating system"; break;
            }
            MessageBox.Show("MidaDor Search is designed to run on Windows 2000 and Windows XP." +
                "\n" + s +
                " is not supported.", "Operating System Not Compatible",
                MessageBoxButtons.OK, MessageBoxIcon.Error);
            return;
        }

        try {
            // Joins the arguments with a trailing space each, e.g. "-auto" becomes "-auto ", only
            // for the debug line.
            if (commandLineArgs.Length > 0) {
                string temp = "";
                foreach (string item in commandLineArgs) {
                    temp += item + " ";
                }
                // there were command line arguments!
                try {
                    WriteDebugLine("Command line arguments: " + temp);
                } catch {
                    MessageBox.Show("ERROR: MidaDor Search cannot write to debug console." +
                            "\nFor assistance, please send email to support@deskindex.example.",
                            "Problem Starting MidaDor Search",
                            MessageBoxButtons.OK, MessageBoxIcon.Error
                            );
                    return;
                }
            }
        } catch {
            MessageBox.Show("ERROR: MidaDor Search cannot access command line." +
                    "\nFor assistance, please send email to support@deskindex.example.",
                    "Problem Starting MidaDor Search",
                    MessageBoxButtons.OK, MessageBoxIcon.Error
                    );
            return;
        }

	try {
            // Autorun requires exactly one argument equal to "-auto" in any letter case; "-auto"
            // followed by anything else starts normally.
            if (commandLineArgs.Length == 1 && commandLineArgs[0].ToLower() == "-auto") 
            {
                autoRun = true;
                AutoRunFirstTime = true;
                WriteDebugLine("Autorun mode.");
            }
	} catch {
            MessageBox.Show("ERROR: MidaDor Search found a problem with autorun mode." +
			"\nFor assistance, please send email to support@deskindex.example.",
			"Problem Starting MidaDor Search",
			MessageBoxButtons.OK, MessageBoxIcon.Error
			);
            return;
	}

	// Don't start builder until paths have been checked
        bBuilderRunning = false;
	
	try {
            EBS = new SearchEngine();
	} catch {
            MessageBox.Show("ERROR: MidaDor Search could not create the search engine." +
			"\nFor assistance, please send email to support@deskindex.example.",
			"Problem Starting MidaDor Search",
			MessageBoxButtons.OK, MessageBoxIcon.Error
			);
            return;
	}

	try {
            // The main form is created before the builder starts, because the builder and the
            // startup code call its status bar and menu methods.
            EBS.G = new Evbedex.GUI.MainForm(Notes.isBigEndian);
	} catch {
            MessageBox.Show("ERROR: MidaDor Search failed startup notation checks." +
			"\nFor assistance, please send email to support@deskindex.example.",
			"Problem Starting MidaDor Search",
			MessageBoxButtons.OK, MessageBoxIcon.Error
			);
            return;
	}

        Constants.DEFAULT_WIDTH *= 1000;
	
	// Read configuration settings from the registry
        RegistryKey rk;
        try {
            // If the key is missing, OpenSubKey gives null and the reads below throw, which leads
            // to the configuration error message.
            rk = Registry.CurrentUser.OpenSubKey("Software\\MidaDor\\MidaDorSearch");
        } catch {
            MessageBox.Show("ERROR: MidaDor Search could not access configuration values." + 
                    "\nFor assistance, please send email to support@deskindex.example.",
                    "Problem Starting MidaDor Search",
                    MessageBoxButtons.OK, MessageBoxIcon.Error
                    );
            return;
	}
        try {
            // The stored value is turned into text and parsed, so "True" or "false" work in any
            // letter case; anything else throws and stops startup.
            IndexTimeLimit = bool.Parse("" + rk.GetValue("IndexTimeLimit", "false"));
            // A cast, not a conversion: a value stored as a string instead of a DWORD throws
            // InvalidCastException and startup stops.
            IndexSleepTime = (int)rk.GetValue("IndexSleepTime", Constants.DEFAULT_SLEEP);
            IndexTimeStart = (string)rk.GetValue("IndexTimeStart", DateTime.MinValue.ToShortDateString());
            IndexTimeEnd = (string)rk.GetValue("IndexTimeEnd", DateTime.MinValue.ToShortDateString());
            IndexNetworkAccessDelayMsec = (int)rk.GetValue("NetworkAccessDelayMsec", Constants.DEFAULT_NETWORK_ACCESS_DELAY_MSEC);
        } catch {
            MessageBox.Show("ERROR: MidaDor Search could not access a configuration value." + 
                    "\nFor assistance, please send email to support@deskindex.example.",
                    "Problem Starting MidaDor Search",
                    MessageBoxButtons.OK, MessageBoxIcon.Error
                    );
            return;
	}
        try {
            rk.Close();
        } catch {
            MessageBox.Show("ERROR: MidaDor Search could not release configuration values." + 
                    "\nFor assistance, please send email to support@deskindex.example.",
                    "Problem Starting MidaDor Search",
                    MessageBoxButtons.OK, MessageBoxIcon.Error
                    );
            return;
	}
	
	// Start the Builder thread
        if (Notes.isBigEndian == false) {
            try {
		WriteDebugLine("FHMain constructor: Started builder thread");
		tBuilder = new Thread(new ThreadStart(this.DoBuild));
		tBuilder.Name = "Builder";
		tBuilder.Priority = ThreadPriority.Lowest;
		tBuilder.Start();
            } catch {
                MessageBox.Show("ERROR: MidaDor Search could not create indexing task." +
                        "\nFor assistance, please send email to support@deskindex.example.",
                        "Problem Starting MidaDor Search",
                        MessageBoxButtons.OK, MessageBoxIcon.Error
                        );
                return;
            }
        } else {
            // set the status bar to idle mode
            try {
                EBS.G.StatusBar_Refresh(FHStatusBarMode.Thinking);
                EBS.G.Menu_SetIndexingMode(IndexingMode.Busy);
                EBS.G.ToolTips_Enable();
            } catch {
                MessageBox.Show("ERROR: MidaDor Search could not initialize status bar in idle mode." +
                        "\nFor assistance, please send email to support@deskindex.example.",
                        "Problem Starting MidaDor Search",
                        MessageBoxButtons.OK, MessageBoxIcon.Error
                    );
                return;
            }
        }


        try {
	    // The engine is started after the builder thread, which meanwhile waits for a start
	    // request or for EBS.ReadyToBuild before doing any work.
	    EBS.start_server(TraceWindow);
	} catch {
            MessageBox.Show("ERROR: MidaDor Search could not start the search engine." +
			"\nFor assistance, please send email to support@deskindex.example.",
			"Problem Starting MidaDor Search",
			MessageBoxButtons.OK, MessageBoxIcon.Error
			);
            return;
	}
	
	// Exit the Application on the closing event
	try {
            // ThreadExit fires when this thread's message loop ends, which is where the worker
            // threads are stopped and the main form is disposed.
            Application.ThreadExit += new System.EventHandler(this.OnApplicationExit);
	} catch {
            MessageBox.Show("ERROR: MidaDor Search could not create exit event handler." +
			"\nFor assistance, please send email to support@deskindex.example.",
			"Problem Starting MidaDor Search",
			MessageBoxButtons.OK, MessageBoxIcon.Error
			);
            return;
	}
	
	// Kill the control
	try {
            // Resets Visible to false whenever visibility changes, so this control never shows on
            // screen.
            base.VisibleChanged += new System.EventHandler(this.OnVisibleChanged);
	} catch {
            MessageBox.Show("ERROR: MidaDor Search could not create visible changed event handler." +
			"\nFor assistance, please send email to support@deskindex.example.",
			"Problem Starting MidaDor Search",
			MessageBoxButtons.OK, MessageBoxIcon.Error
			);
            return;
	}
	
	// Show the 'About' dialog
	try {
            // The About box runs on its own thread so its modal dialog does not block the main
            // message loop started below.
            tAbout = new Thread(new ThreadStart(this.doAbout));
            tAbout.Name = "About";
            tAbout.Priority = ThreadPriority.Lowest;
            tAbout.Start();
	} catch {
            MessageBox.Show("ERROR: MidaDor Search could not display about dialog." +
			"\nFor assistance, please send email to support@deskindex.example.",
			"Problem Starting MidaDor Search",
			MessageBoxButtons.OK, MessageBoxIcon.Error
			);
            return;
	}
	
	// In autorun mode a message loop runs with no form shown; it returns only when
	// Application.Exit or ExitThread is called.
	if (AutoRun) {
            Application.Run();
            return;
	}
	
	// Create the main window with search interface
	try {
            // Blocks until the main form closes; a form already disposed throws
            // ObjectDisposedException, handled by stopping the loop and aborting both worker
            // threads.
            Application.Run(EBS.G);
	} catch (System.ObjectDisposedException) {
            Application.Exit();
            Application.ExitThread();
            if (tBuilder != null) 
                tBuilder.Abort();
            if (tAbout != null) 
                tAbout.Abort();
            return;
	}

}

	/// <summary>
	/// Returns false only when the existing index cannot be opened and the user chooses Cancel; no
	/// index, a readable index, or agreement to rebuild all return true.
	/// </summary>
	private static bool CheckDbVersion() {
            string sMidaDorVersion;
            DatabaseWrapper DBW = new DatabaseWrapper();
            
            // this test is not comprehensive
            // it might be that searchdb exists but not indexdb or vice versa...
            // but for our purposes it's good enough
            
            if (DBW.PrimaryDbAvailable || DBW.SecondaryDbAvailable) {
                // check to see if we can use the database or need to make new database
                if (!DBW.OpenDatabaseReader(TraceWindow, out sMidaDorVersion)) {
                    OkCancelForm f = new OkCancelForm(
                        "MidaDor Search found an index that is not compatible with this version of the program, "
                        + Constants.VersionBuild + ".\r\n\r\n"
                            + "If you want to use this version of MidaDor Search, "
                            + "the index must be rebuilt.  Click OK to rebuild the index.\r\n\r\n"
                            + "If you want to use the existing index, "
                            + "click Cancel to exit this version of MidaDor Search "
                            + "and then start MidaDor Search version "
                            + sMidaDorVersion + "."
                            , DialogResult.Cancel);
                    // The reader is closed before the dialog so that DeleteDatabase can remove the
                    // files if the user chooses OK.
                    DBW.CloseDatabaseReader();
                    if (f.ShowDialog() == DialogResult.OK) {
                        DBW.DeleteDatabase();
                        // The file beside the database in the application data folder is removed
                        // too, so the rebuilt index starts without stale companion data.
                        File.Delete(Constants.sApplicationData + "\\midador.efs");
                        return true;
                    }
                    return false;
                }
                DBW.CloseDatabaseReader();
            }
            return true;
        }

        /// <summary>
        /// Windows Forms and its dialogs require the single-threaded apartment on the UI thread.
        /// </summary>
        [STAThread]
        static void Main(string[] args) {
            // RegistryGood must run first: it fills sApplicationData, which AppDataFolderGood then
            // checks.
            if (!RegistryGood()) 
                    return;

		if (!AppDataFolderGood()) 
                    return;

            // Now check the helper application
            Notes.Check();
            
            Constants.sApplicationData = sApplicationData;
            
            // check for single instance here, before anything else is executed
            fhMutex = new System.Threading.Mutex(true, 
                System.Reflection.Assembly.GetExecutingAssembly().GetName().Name);
            new Constants();
            // WaitOne with a zero timeout returns at once; it succeeds when this thread owns the
            // mutex and fails when another process holds it. Single_LockInstance adds the file
            // lock check under Unix.
            if (fhMutex.WaitOne(0, false) && Single_LockInstance()) {
                // Only want to have one instance or FH old/new installations messing up.
                mutexOwned = true;
		// Stored before construction because the constructor reads commandLineArgs to detect
		// autorun.
		commandLineArgs = args;
                if (!CheckDbVersion()) 
                    return;
                // The constructor runs the entire application, so Main returns only after the
                // message loop has ended.
                new FHMain();
            }
            else {
                // Any failure while locating or raising the other instance is ignored and this
                // copy simply exits.
                try {
                    Process instance = Single_RunningInstance();
                    Single_HandleRunningInstance(instance);
                } catch {
                }
            }
            return;
        }
        
        // Under Mono a named mutex is seen by its own process alone: there a lock on a file
        // of the user's in the temporary folder, held until the process ends, stands in for it.
        static FileStream instanceLock;
        /// <summary>
        /// On any platform other than Unix it returns true at once. FileShare.ReadWrite lets a
        /// second copy open the file, so only Lock fails, with IOException, while the first copy
        /// holds byte 0; the static field keeps the stream and lock alive.
        /// </summary>
        static bool Single_LockInstance() {
            if (Environment.OSVersion.Platform != PlatformID.Unix)
                return true;
            try {
                instanceLock = new FileStream(Path.Combine(Path.GetTempPath(), "MidaDorSearch-" + Environment.UserName + ".lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite);
                instanceLock.Lock(0, 1);
                return true;
            } catch (IOException) {
                return false;
            }
        }

        /// <summary>
        /// Matches processes with the same name, a different id and the same executable path; a
        /// process whose MainModule cannot be read throws and is skipped. Returns null when none
        /// matches.
        /// </summary>
        static Process Single_RunningInstance() {
            Process current = Process.GetCurrentProcess();
            Process[] processes = Process.GetProcessesByName(current.ProcessName);

            // Try to find the other instance that's already running.
            foreach (Process process in processes) {
                try {
                    // Not the current process and the same executable file
                    if (process.Id != current.Id && 
                        current.MainModule.FileName == process.MainModule.FileName) {
                        return process;
                    }
                } catch {
                }
            }
            return null;
        }

        /// <summary>
        /// Stores the handle as a 32-bit integer under MainWindowHandle, the value
        /// BringMainFormToFront and MainWindowHandleExists read back.
        /// </summary>
        void Single_WriteHandleKey(IntPtr handle, string registryKey) {
            RegistryKey fhms = Registry.CurrentUser.CreateSubKey(registryKey);
            fhms.SetValue("MainWindowHandle", handle.ToInt32());
        }

        /// <summary>
        /// A running instance without a main window handle (for example an autorun copy with no
        /// form shown) is raised through the handle saved in the registry instead.
        /// </summary>
        static void Single_HandleRunningInstance(Process instance) {
            if (instance.MainWindowHandle.ToInt32() == 0) {
                BringMainFormToFront(false);
                return;
            }
            ShowWindowAsync(instance.MainWindowHandle, SW_SHOWNORMAL);
            SetForegroundWindow(instance.MainWindowHandle);
        }

        /// <summary>
        /// Restores or maximizes the window whose handle is stored in the registry, then gives it
        /// focus; the value must exist, because unboxing a missing one throws to the caller.
        /// </summary>
        public static void BringMainFormToFront(bool Maximize) {
            RegistryKey rk = Registry.CurrentUser.OpenSubKey("Software\\MidaDor\\MidaDorSearch");
            IntPtr x = new IntPtr((Int32)rk.GetValue("MainWindowHandle"));
            if (!Maximize)
                ShowWindowAsync(x, SW_SHOWNORMAL);
            else
                ShowWindowAsync(x, SW_SHOWMAXIMIZED);
            SetForegroundWindow(x);
            rk.Close();
        }

        /// <summary>
        /// Returns false only when the stored handle is 0; a missing value or key throws rather
        /// than returning false.
        /// </summary>
        public static bool MainWindowHandleExists() {
            RegistryKey rk = Registry.CurrentUser.OpenSubKey("Software\\MidaDor\\MidaDorSearch");
            int ihandle = (Int32)rk.GetValue("MainWindowHandle");
            rk.Close();
            if (ihandle == 0) {
                return false;
            }
            return true;
        }

        public static void BringFormToFront(IntPtr handle)
        {
            SetForegroundWindow(handle);
        }

        /// <summary>
        /// All five values must exist, since ToString on a missing one throws and the installation
        /// is reported as broken.
        /// </summary>
        private static bool RegistryGood() {
            string temp;
            string appData;
            int itemp;
            RegistryKey rk;

            try {
                rk = Registry.CurrentUser.OpenSubKey("Software\\MidaDor\\MidaDorSearch");
                appData = rk.GetValue("ApplicationData").ToString() + "";
                temp = rk.GetValue("Extensions").ToString();
                temp = rk.GetValue("AllowBuild").ToString();
                temp = rk.GetValue("NavigatorNag").ToString();
                // temp keeps only the last value read, so Folders is what ends up in sFolders.
                temp = rk.GetValue("Folders").ToString();
                rk.Close();
            } catch {
                new InformationForm("One or more registry entries cannot be accessed.  " +
                                "Installation of MidaDor was not successful or has been corrupted.  " +
                                "Please try re-installing MidaDor Search.");
                return false;
            }

            // set indexsleeptime to 120 in registry if not exists
            try {
                // Reopened with write access because the earlier handle was read-only.
                rk = Registry.CurrentUser.OpenSubKey("Software\\MidaDor\\MidaDorSearch", true);
                // A missing value reads as 0 through the default, so both missing and non-positive
                // settings are replaced by Constants.DEFAULT_SLEEP.
                itemp = (Int32)rk.GetValue("IndexSleepTime", 0);
                if (itemp <= 0)
                    rk.SetValue("IndexSleepTime", Constants.DEFAULT_SLEEP);
                rk.Close();
            } catch {
                // silent fail
            }

		sApplicationData = appData;
		sFolders = temp;
			
		return true;
        }

        /// <summary>
        /// Windows 2000 and XP report NT major version 5 (5.0 and 5.1); any other NT version fails,
        /// while the Unix platform is accepted.
        /// </summary>
        private bool Running2kOrXP() {
            if (Environment.OSVersion.Platform == PlatformID.Win32NT && 
                Environment.OSVersion.Version.Major == 5)
                return true;
            if (Environment.OSVersion.Platform == PlatformID.Unix)
                return true;
            return false;
        }

        /// <summary>
        /// E1 means the path exists but is not a directory; E2 means reading its attributes threw.
        /// Either returns false and Main exits.
        /// </summary>
        private static bool AppDataFolderGood() {
            // it exists?
            try {
                FileInfo di = new FileInfo(sApplicationData);
                FileAttributes fa = di.Attributes;
                if ((fa & FileAttributes.Directory) != FileAttributes.Directory) {
                    new InformationForm("E1 Cannot access the application data folder: " +
                                        sApplicationData + ".    " +
                                        "Installation of MidaDor was not successful or has been corrupted.  " +
                                        "Please try re-installing MidaDor.");
                    return false;
                }
            } catch {
                new InformationForm("E2 Cannot access the application data folder: " +
                                    sApplicationData + ".    " +
                                    "Installation of MidaDor was not successful or has been corrupted.  " +
                                    "Please try re-installing MidaDor.");
                return false;
            }
            return true;
        }

		/// <summary>
		/// The index counts as present when primary.il exists in the application data folder read
		/// at startup.
		/// </summary>
		public static bool IndexExists() {
			FileInfo dbFile = new FileInfo(sApplicationData + "\\primary.il");
			return dbFile.Exists;
		}
        
        public static bool AutoRun {
            get { return autoRun; }
        }

        public static void WriteDebugLine(string text) {
        }

        /// <summary>
        /// The box is shown modally on the About thread; the timer first fires after 4 seconds and
        /// closes it unless the user already has.
        /// </summary>
        private void doAbout() {
            AboutForm sa = new AboutForm(true);
            System.Threading.TimerCallback aboutTCB = new System.Threading.TimerCallback(this.HideAboutWindow);
            aboutCloseTimer = new System.Threading.Timer(aboutTCB, sa, 4000, 4000);

            // Show the About box until it gets closed by the Timer callback or the user
            sa.ShowDialog();
        }

        private void HideAboutWindow(Object about) {
            // the timer calls back on a pool thread: the box is closed on its own thread, unless the user closed it first
            try {
                ((AboutForm)about).BeginInvoke(new MethodInvoker(((AboutForm)about).Close));
            } catch (InvalidOperationException) {
            }
            if (aboutCloseTimer != null)
                aboutCloseTimer.Dispose();
        }

        /// <summary>
        /// Runs for the life of the process on the Builder thread: wait for a first request, then
        /// repeat build, notify, handle requests, and either stop or count down before the next
        /// pass.
        /// </summary>
        private void DoBuild() {
            int startPhase = 0;
            bool notifiedMaxFiles = false;
			
            int sleepTime = IndexSleepTime;
            int cnt1, cnt2;
            bool sleptOut = false;      // the last pass ended in the sleep, not stopped
            
            bBuilderRunning = true;
            
            // The condition reduces to: no start request, not an autorun first run, and no delete,
            // move or scan request; it polls once a second until one appears.
            while (EBS.bStartBuild == false && !(!EBS.bStartBuild && AutoRunFirstTime) 
                   && DeleteIndex == false && MoveIndex == false && !Constants.ScanFolders) 
            {
                Thread.Sleep(1000);
            }
            if (DeleteIndex) {
                DoDeleteIndex();
                DeleteIndex = false;
            }
            if (MoveIndex) {
                DoMoveIndex();
                MoveIndex = false;
            }
            if (Constants.ScanFolders)
                EBS.scan_folders();

            // Each pass handles pending delete and move requests both after building and after
            // waiting, so a request made during either phase is served before the next build.
            while (true) {
                // Do nothing (i.e. loop) if we aren't ready
                if (!EBS.ReadyToBuild) {
                    Thread.Sleep(1000);
                    continue;
                }

                // Don't do time check on the first pass of an auto-start
                if (!AutoRunFirstTime) {
                    // On every pass except the first autorun pass, TimeCheck holds the thread
                    // until the allowed time window opens or the user starts or cancels.
                    TimeCheck();
                }
                else
                {
                    // The first autorun pass ignores any earlier cancellation so the automatic
                    // build always runs.
                    Constants.CancelBuild = false;
                }

                // Build when the user says start, on an auto-start and when the sleep runs out
                if (Constants.CancelBuild == false && (EBS.bStartBuild || AutoRunFirstTime || sleptOut)) {
                    // Cleared before building, so a start request made during the build causes one
                    // more pass afterwards.
                    EBS.bStartBuild = false;
                    EBS.G.Menu_SetIndexingMode(IndexingMode.Indexing);
                    EBS.G.StatusBar_Refresh(FHStatusBarMode.Blank);
                    // The Sample pass starts at phase 0 and returns the phase the IncrCut pass
                    // continues from.
                    startPhase = EBS.do_builder(TraceWindow, 0, IndexMode.Sample, false);
                    EBS.do_builder(TraceWindow, startPhase, IndexMode.IncrCut, false);
                }

                // Tell interested parties the maximum file count was reached
                if (EBS.Builder.ReachedMaxFiles && !notifiedMaxFiles && !AutoRunFirstTime) {
                    if (bx != null) {
                        // Handlers receive false when at most 1100 files were indexed and true
                        // above that; the notice is sent once per process and never during the
                        // autorun first pass.
                        if (EBS.Builder.IndexedFileCount <= 1100) {
                            // Invoke runs the handlers on the main form's thread and blocks this
                            // thread until they return.
                            EBS.G.Invoke(bx, new object[] { false });
                        } else {
                            EBS.G.Invoke(bx, new object[] { true });
                        } 
                    }
                    notifiedMaxFiles = true;
                }

                // Kick GC
                GC.Collect();
                                
                if (DeleteIndex) {
                    DoDeleteIndex();
                    DeleteIndex = false;
                }
                if (MoveIndex) {
                    DoMoveIndex();
                    MoveIndex = false;
                }
                
                // Cleared after the first pass, so from now on time checks apply and a MaxFiles
                // notice can be sent.
                AutoRunFirstTime = false;

                // Stop being busy
                if (Constants.CancelBuild || Constants.ScanFolders) {
                    // A cancel or scan request ends the cycle: flags are cleared and the thread
                    // idles until a start, delete, move or scan request arrives.
                    EBS.G.StatusBar_Refresh(FHStatusBarMode.Stopped);
                    EBS.G.Menu_SetIndexingMode(IndexingMode.Stopped);
                    Constants.CancelBuild = false;
                    Constants.ScanFolders = false;
                    sleptOut = false;
                    while (!EBS.bStartBuild && !DeleteIndex && !MoveIndex && !Constants.ScanFolders) {
                        Thread.Sleep(1000);
                    }
                }
                else {
                    // After a normal build, sleptOut makes the next pass build even without a
                    // start request once the countdown runs out.
                    EBS.G.Menu_SetIndexingMode(IndexingMode.Timeout);
                    sleepTime = IndexSleepTime;
                    sleptOut = true;

                    // Start sleeping until next time to run or until user
                    // says to start work
                    for (cnt1 = IndexSleepTime; cnt1 > 0; cnt1--) {
                        TimeCheck();
                        if (EBS.bStartBuild) 
                            break;
                        
                        EBS.G.StatusBar_SetPauseTime(cnt1);
                        EBS.G.StatusBar_Refresh(FHStatusBarMode.Sleeping);

                        // 30 rounds of 2 seconds make each countdown step about one minute,
                        // checking for start, cancel, settings change and pause every 2 seconds.
                        for (cnt2 = 0; cnt2 < 30; cnt2++) {
                            Thread.Sleep(2000);
                            TimeCheck();
                            // Check for changes that may cause rebuild
                            if (EBS.bStartBuild) 
                                break;
                            // A changed IndexSleepTime cuts the current minute short so the
                            // countdown can restart with the new value.
                            if (sleepTime != IndexSleepTime) 
                                break;

                            // While paused the countdown stops advancing; only a start or cancel
                            // request leaves the pause early.
                            while (EBS.bPauseBuild) {
                                EBS.G.Menu_SetIndexingMode(IndexingMode.Paused);
                                EBS.G.StatusBar_Refresh(FHStatusBarMode.Sleeping);
                                Thread.Sleep(2000);
                                // Stop sleeping immediately for cancellation
                                if (EBS.bStartBuild || Constants.CancelBuild) 
                                    break;
                            }
                            
                            // Stop sleeping if the user clicked "Index Now" or "Cancel Index"
                            if (EBS.bStartBuild || Constants.CancelBuild) 
                                break;
                        }
                        
                        if (sleepTime != IndexSleepTime) {
                            sleepTime = IndexSleepTime;
                            // Set one above the new value because the loop decrements before
                            // testing: with a new IndexSleepTime of 60, cnt1 becomes 61 and the
                            // next step shows 60.
                            cnt1 = IndexSleepTime + 1;
                        }
                        
                        // Stop sleeping if the user clicked "Index Now" or "Cancel Index"
                        if (EBS.bStartBuild || Constants.CancelBuild)
                            break;
                    }
                }

                    
                if (DeleteIndex) {
                    DoDeleteIndex();
                    DeleteIndex = false;
                }
                if (MoveIndex) {
                    DoMoveIndex();
                    MoveIndex = false;
                }
                
                // A scan requested while waiting runs here and its flag is cleared, so the next
                // pass goes on to build normally.
                if (Constants.ScanFolders) {
                    EBS.scan_folders();
                    Constants.ScanFolders = false;
                }
            }
        }

        /// <summary>
        /// Sets AllowBuild to "false" in the registry before deleting, then recreates Efs so later
        /// passes start from an empty index.
        /// </summary>
        public static void DoDeleteIndex() {
            RegistryKey rk = Registry.CurrentUser.CreateSubKey("Software\\MidaDor\\MidaDorSearch");
            rk.SetValue("AllowBuild", "false");
            rk.Close();
            EBS.DBW.DeleteDatabase();
            EBS.Efs.Recreate();
            // The first Change fires the timer once at once; the second rearms it to fire now and
            // then every five minutes.
            EBS.G.diskUpdateTimer.Change(new TimeSpan(0), new TimeSpan(0));
            EBS.G.diskUpdateTimer.Change(new TimeSpan(0), new TimeSpan(0, 0, 5, 0, 0));
        }

        /// <summary>
        /// Does nothing when MoveLocation is empty. Otherwise, while holding the lock on EBS.DBW,
        /// closes Efs, moves the database and the efs file, repoints every stored path and reopens
        /// Efs at the new folder.
        /// </summary>
        public static void DoMoveIndex()
        {
            string sTempApplicationData;
            RegistryKey rk;
            if (MoveLocation == "")
                return;
            // Code that also locks EBS.DBW is held off until every path points to the new folder.
            lock (EBS.DBW)
            {
                // close efs
        		sTempApplicationData = EBS.sApplicationData;
                rk = Registry.CurrentUser.CreateSubKey("Software\\MidaDor\\MidaDorSearch");
                rk.SetValue("AllowBuild", "false");
                // Efs is closed before the files are moved, and only reopened after
                // Constants.EFS_PATH holds the new location.
                EBS.Efs.Close();
                
                // cleanup application data folder for moving
                Database.CleanupAppDir();
                
                // move index db files
                EBS.DBW.MoveDatabase(MoveLocation);
                
                // move efs
                EBS.G.Invoke(moveInfoHandler, new object[] {"Moving other database files...", false});
                // The efs file keeps its name and ends up directly inside MoveLocation.
                File.Move(Constants.EFS_PATH,
                            MoveLocation + "\\midador.efs");
                Constants.EFS_PATH = MoveLocation + "\\midador.efs";
                
                // set tables and structures to new paths
                EBS.Builder.IndexDirPath = MoveLocation;
                EBS.sApplicationData = MoveLocation;
                
                // open new efs
                EBS.Efs.Open(Constants.EFS_PATH);
                Constants.sApplicationData = MoveLocation;
                
                // point the registry to the new folder
                rk.SetValue("ApplicationData", MoveLocation);
                rk.Close();
                
                // cleanup old application directory if possible...
                try
		        {
		            // The non-recursive delete removes the old folder only when it is empty;
		            // otherwise the exception is ignored and the folder stays.
		            Directory.Delete(sTempApplicationData, false);
	            }
                catch {}

                EBS.G.diskUpdateTimer.Change(new TimeSpan(0), new TimeSpan(0));
                EBS.G.diskUpdateTimer.Change(new TimeSpan(0), new TimeSpan(0, 0, 5, 0, 0));

                // The empty message with true tells MoveInfo handlers the move has finished.
                EBS.G.Invoke(moveInfoHandler, new object[] {"", true});
            }
        }
        
        /// <summary>
        /// Returns at once when no time limit is set. Otherwise it loops every 2.5 seconds until
        /// the window opens, the limit is switched off, or a start or cancel request arrives,
        /// serving delete and move requests meanwhile.
        /// </summary>
        void TimeCheck() {
            if (IndexTimeLimit == true) {
                EBS.G.Menu_SetIndexingMode(IndexingMode.Timeout);
                while (IndexTimeLimit) {
                    DateTime d1, d2;
                    d2 = DateTime.Parse(IndexTimeEnd);
                    d1 = DateTime.Parse(IndexTimeStart);
                    // When start is not before end the window wraps past midnight: with start
                    // 22:00 and end 06:00, 03:00 and 23:00 are allowed and 12:00 waits. With start
                    // 01:00 and end 05:00, only times strictly between pass.
                    if (d1 >= d2) {
                        if (d2 >= DateTime.Now) break;
                        if (d1 <= DateTime.Now) return;
                    } 
                    else {
                        if (DateTime.Now > d1 && DateTime.Now < d2) return;
                    }
                    
                        if (Constants.CancelBuild == true) return;
                        if (EBS.bStartBuild) return;
                    
                    EBS.G.StatusBar_SetPauseTime(-1);
                    EBS.G.StatusBar_SetIndexStartTime(IndexTimeStart);
                    EBS.G.StatusBar_Refresh(FHStatusBarMode.Sleeping);
                        
                    Thread.Sleep(2500);
                    
                    // Delete and move requests are served while waiting, so a long closed window
                    // does not block them.
                    if (DeleteIndex) {
                        DoDeleteIndex();
                        DeleteIndex = false;
                    }
                    if (MoveIndex) {
                        DoMoveIndex();
                        MoveIndex = false;
                    }
                }
            }
        }

	/// <summary>
	/// Aborts the builder only after it has started and the About thread if it exists, then
	/// disposes the main form before ending the application.
	/// </summary>
	private void OnApplicationExit(object sender, System.EventArgs e) {
            if (bBuilderRunning) {
                tBuilder.Abort();
            }
            if (tAbout != null)
                tAbout.Abort();
            EBS.G.Dispose();
            Application.Exit();
        }
        
        /// <summary>
        /// Trims the text box before it reaches MaxLength. With MaxLength 32767 and 32700
        /// characters, 32700 exceeds 32667, so i is 16350 and the last 16350 characters are kept.
        /// </summary>
        private void OnTraceWindow_TextChanged(object sender, System.EventArgs e) {
            TextBox TB = (TextBox) sender;
            if (TB.Text.Length > TB.MaxLength - 100) {        // nice safety margin!
                int i = TB.Text.Length>>1;          // throw away about first half...
                int j = TB.Text.Length - i;
                // Setting Text raises TextChanged again, but the text is now about half as long,
                // so the trim does not repeat.
                TB.Text = TB.Text.Substring(i, j).Replace("\n", Environment.NewLine);
		        TB.SelectionStart = TB.Text.Length - 1;
            }
        }

	private void OnVisibleChanged(object sender, EventArgs e) {
            Visible = false;
        }

        /// <summary>
        /// WM_QUERYENDSESSION asks whether the Windows session may end; the main form is shut down
        /// before the reply is given.
        /// </summary>
        protected override void WndProc(ref Message m) {
            if (m.Msg == WM_QUERYENDSESSION) {
                EBS.G.Shutdown();
                m.Result = (IntPtr)1;       // the session may end: zero would refuse it
            } else {
                base.WndProc(ref m);
            }
        }

        /// <summary>
        /// The mutex is released only when this process took it in Main; release must happen on the
        /// owning thread.
        /// </summary>
        protected override void Dispose(Boolean disposing) {
            if (disposing) {
                // Single instance
                if (mutexOwned)
                    fhMutex.ReleaseMutex();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Hides the base Dispose; calls through a Control reference run Component.Dispose, which
        /// also calls the override with true.
        /// </summary>
        public new void Dispose() {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}
