/*
 * Builds and maintains a word-and-phrase index over the files found in a set of configured
 * folders. Init records the folders and clears the shared cancel and pause flags. The public
 * GetDirs then walks those folders, reconciles each file with the FileInfoDB and creates the drive
 * helper that later steps use. DoBuild then runs batches: build_index_batch writes one index per
 * file, merges them pairwise into a target, and morph_index_to_db turns that target into a
 * database. New batches go into a secondary database that is folded into the primary once it grows
 * larger, with the file swaps done under a lock on the DatabaseWrapper. Every long loop calls
 * PauseCheck and polls the static Constants.CancelBuild, so another thread can pause or stop the
 * build.
 */
using System;
using System.Collections;
using System.IO;
using System.Windows.Forms;
using System.Management;
using System.Text.RegularExpressions;
using System.Threading;

namespace Evbedex
{
//------------------------------------------------------------------------------------------------

	public partial class Builder 
	{
		//variables
		public string IndexDirPath;
		/// <summary>
		/// Extension list handed to each FileInfoDB that CreateFileListDB creates.
		/// </summary>
		string FileTypes;
		public Folders Folders;
		/// <summary>
		/// Per-folder increments, one slot per configured folder. InitIncFoldersIndexed zeroes them
		/// at the start of each build step, and AddFoldersIndexed adds them to the folder totals
		/// once the new database is in place.
		/// </summary>
		public int[] IncFoldersIndexed;
		/// <summary>
		/// Created by the public GetDirs and then used by the recursive scan, ScanForOffLineDrives
		/// and add_index, so a scan has to happen before any build.
		/// </summary>
		public LogicalDrives Drives;
		int lowestAvailableFilenum=0;
		int lastFileFiltered=0;
		/// <summary>
		/// Polled by PauseCheck. Setting it from another thread holds the build inside PauseCheck
		/// until it is cleared or the build is cancelled.
		/// </summary>
		public bool PauseBuild = false;
		public bool ReachedMaxFiles = false;

		public int IndexedFileCount;
		/// <summary>
		/// Trace box passed to OpenDatabaseReader and to the Database constructor. Init sets it to
		/// null.
		/// </summary>
		TextBox tw; 
		public event GUI.FHStatusBarUpdateEventHandler UpdateStatusBar;
		public event GUI.MainForm.IndexingMenuUpdateEventHandler UpdateIndexingMenu;
		int IdxNumber;
		/// <summary>
		/// Target depth of indexing. Entries whose own Mode is at or above this value count as
		/// indexed and are skipped by create_idx_file.
		/// </summary>
		public IndexMode Mode;
		/// <summary>
		/// Text shown in the status bar's file-name slot. PauseCheck saves it and restores it
		/// around a pause.
		/// </summary>
		public string CurrentTask;
		/// <summary>
		/// Matches names ending in .mbx or .dbx, in any letter case.
		/// </summary>
		Regex regMailFile = new Regex(@"(\.mbx|\.dbx)$",RegexOptions.IgnoreCase);
		Regex regColon = new Regex(":");
		/// <summary>
		/// Matches runs of tabs, carriage returns and spaces.
		/// </summary>
		Regex regW = new Regex(@"[\t\r ]+");
		Regex regFunnyChars = new Regex(@"[\x00-\x1f\x21-\x2c\x2e-\x2f\x3a-\x40\x5b-\x60\x7b-\xff]");
		Efs Efs;
		/// <summary>
		/// True when "txt" is not among the extensions. When it is true, the public GetDirs does
		/// not consult textFS to decide whether a file is included.
		/// </summary>
		bool noText;
		FileSel textFS;
		/// <summary>
		/// Terms in this table are not counted as single words by create_idx_file, although phrases
		/// that contain them are still recorded. build_skip_words leaves it empty.
		/// </summary>
		Hashtable hsSkipWords;

		//Constructor
		public Builder() 
		{
			// A new builder starts at the shallowest depth, Sample.
			Mode = IndexMode.Sample;
		}

		/// <summary>
		/// Must run before GetDirs and DoBuild, because it creates Folders, clears the static
		/// cancel flag and clears the pause flag. Otherwise a cancel from an earlier run would stop
		/// the new build at its first check.
		/// </summary>
		public void Init(string index_dir, string[] directories, string file_types, TextBox trace, Efs EFS)
		{
			IndexDirPath = index_dir;
			FileTypes = file_types;

			Folders = new Folders(directories.Length);
			for(int ff=0;ff<directories.Length;ff++)
			{
				Folders[ff] = new FolderData();
				Folders[ff].Pathname = directories[ff];
			}

			Constants.CancelBuild=false;
			PauseBuild = false;
			tw = null;
			build_skip_words();

			Efs = EFS;

			CurrentTask = "Idle.";

			lastFileFiltered = 0;
		}

		public int LowestAvailableFilenum
		{
			get { return lowestAvailableFilenum; }
			set { lowestAvailableFilenum = value; }
		}

		public FileInfoDB CreateFileListDB()
		{
			// ReadInfo loads the persisted file records into the new object before it is returned.
			FileInfoDB Info = new FileInfoDB(FileTypes);
			Info.ReadInfo();

			return Info;
		}

		/// <summary>
		/// Runs inside the DBW lock after the new database has been renamed into place, so entries
		/// are flagged as indexed only once their index is live. NewFiles holds boxed file numbers,
		/// which the foreach unboxes.
		/// </summary>
		public void SetIndexedFlags(FileInfoDB Info,ArrayList NewFiles)
		{
			InfoEntry s_InfoE;

			foreach(int num in NewFiles)
			{
				s_InfoE = Info.Get(num);
				s_InfoE.bIndexed = true;
			}
		}

		void InitIncFoldersIndexed()
		{
			IncFoldersIndexed = new int[Folders.Count];
			for(int ff=0;ff<IncFoldersIndexed.Length;ff++)
			{
				IncFoldersIndexed[ff] = 0;
			}
		}

		void AddFoldersIndexed()
		{
			for(int ff=0;ff<IncFoldersIndexed.Length;ff++)
			{
				// Adds each increment to the folder's total and zeroes it, so a second call
				// without new increments adds nothing.
				Folders[ff].IndexedFiles += IncFoldersIndexed[ff];
				IncFoldersIndexed[ff] = 0;
			}
		}

		public void show_indexing_status(FileInfoDB Info,int RegionValue)
		{
			if (UpdateStatusBar!=null)
			{
				GUI.FHStatusBarInfo fhsbi;
				
				fhsbi = new GUI.FHStatusBarInfo();

				// While Info.Merging is set, the status bar switches to progress mode with a merge
				// message instead of the per-file indexing view.
				if (Info.Merging==true)
				{
					fhsbi.Mode = GUI.FHStatusBarMode.Progress;
					fhsbi.ProgressMessage = "Merging indices for the current batch";
				}
				else
				{
					fhsbi.Mode = GUI.FHStatusBarMode.Indexing;
				}

				fhsbi.BatchProgress = RegionValue;
				fhsbi.BatchTotal = Info.BatchCount;
				fhsbi.IndexedFileCount = Info.IndexedTotalCount;
				fhsbi.TotalFileCount = Info.TotalCount;
				// Phase is 1, 2 or 3 for Sample, IncrCut and Full, and stays 0 for any other mode.
				fhsbi.IndexingPhase = 0;
				fhsbi.CurrentFileName = CurrentTask;

				switch (this.Mode)
				{
					case IndexMode.Sample:
						fhsbi.IndexingPhase = 1;
						break;
					case IndexMode.IncrCut:
						fhsbi.IndexingPhase = 2;
						break;
					case IndexMode.Full:
						fhsbi.IndexingPhase = 3;
						break;
				}

				UpdateStatusBar.Invoke(this,fhsbi);
			}
		}

		public void show_scanning_status(string s)
		{
			if (UpdateStatusBar!=null)
			{
				GUI.FHStatusBarInfo fhsbi;
				
				fhsbi = new GUI.FHStatusBarInfo();

				fhsbi.Mode = GUI.FHStatusBarMode.Scanning;
				fhsbi.ScanFileName = s;

				UpdateStatusBar.Invoke(this,fhsbi);
			}
		}

		public void show_rewrite_status()
		{
			if (UpdateStatusBar!=null)
			{
				GUI.FHStatusBarInfo fhsbi;
				
				fhsbi = new GUI.FHStatusBarInfo();

				fhsbi.Mode = GUI.FHStatusBarMode.Rewrite;

				UpdateStatusBar.Invoke(this,fhsbi);
			}
		}

		public void show_compression_status()
		{
			if (UpdateStatusBar!=null)
			{
				GUI.FHStatusBarInfo fhsbi;
				
				fhsbi = new GUI.FHStatusBarInfo();

				fhsbi.Mode = GUI.FHStatusBarMode.Compressing;

				UpdateStatusBar.Invoke(this,fhsbi);
			}
		}

		/// <summary>
		/// Returns true when the build was cancelled. Each build step returns the next file number
		/// to start from, or 0 when no files are left or the build was cancelled, and the loop runs
		/// until that number is 0.
		/// </summary>
		public bool DoBuild(DatabaseWrapper DBW,FileInfoDB Info,bool Compress)

		{
			CurrentTask = "Initializing.";

			int fn,batch;

			// Deeper modes, or indexes already holding more than 892 files, use the full batch
			// size. Otherwise the first batch is only 2 files.
			if (Mode > IndexMode.Sample)
			{
				batch = Constants.MAX_BATCH_SIZE;
			}
			else if (Info.TrueIndexedTotalCount > 892)
			{
				batch = Constants.MAX_BATCH_SIZE;
			}
			else if (Info.IndexedTotalCount > 892)
			{
				batch = Constants.MAX_BATCH_SIZE;
			}
			else
			{
				batch = 2;
			}

			fn = 1;

			bool build_secondary = false;

			bool FirstTwo;

			// A primary database that fails validation is rebuilt from scratch. The rebuild also
			// forces build_secondary, which is passed on as the do_all flag for every later batch.
			if(!Database.Validate("primary"))
			{
				build_secondary = true;
				IdxNumber = 1;
				fn = BuildFreshPrimary(DBW,Info,fn,batch);
			}

			// With no valid secondary database, the first pass builds one fresh instead of merging
			// into it.
			if (!Database.Validate("secondary"))
			{
				FirstTwo = true;
			}
			else
			{
				FirstTwo = false;
			}

			// Starting from 2, this makes 4, and the first pass of the loop doubles it again to 8,
			// then 16 and so on. A batch that starts at MAX_BATCH_SIZE is doubled here but set
			// back to MAX_BATCH_SIZE on the first pass.
			batch *= 2;

			IdxNumber = 1;
			while (fn > 0 )
			{
				PauseCheck();
				if (Constants.CancelBuild) {CurrentTask = "Stopped."; return true;}
				if (batch < Constants.MAX_BATCH_SIZE)
				{
					batch *= 2;
				}
				else
				{
					batch = Constants.MAX_BATCH_SIZE;
				}

				if (FirstTwo)
				{
					fn = BuildFreshSecondary(DBW,Info,fn,batch,build_secondary);
					FirstTwo = false;
				}
				else
				{
					fn = BuildAndMergeSecondary(DBW,Info,fn,batch,build_secondary);
				}

				if (Constants.CancelBuild) {CurrentTask = "Stopped."; return true;}

				// Once the secondary file is larger than the primary, the two are merged into a
				// new primary and the secondary is deleted, so the next pass builds a fresh
				// secondary.
				if (Database.Exists("secondary") && Database.Exists("primary") && Database.GetLength("secondary") > Database.GetLength("primary"))
				{
					show_rewrite_status();
					MergePrimaryAndSecondary(DBW,Info);
					FirstTwo = true;
				}

				if (Constants.CancelBuild) {CurrentTask = "Stopped."; return true;}

				IdxNumber = 1;
			}

			// Obsolete records are removed only after the last batch of a Sample-mode build that
			// was not cancelled.
			if (Mode == IndexMode.Sample && !Constants.CancelBuild)
			{
				DeleteObsoleteRecords(DBW,Info,Compress);
			}

			if (Constants.CancelBuild) {CurrentTask = "Stopped."; return true;}

			if (Constants.CancelBuild)
			{
				CurrentTask = "Stopped.";
			}
			else
			{
				CurrentTask = "Idle.";
			}

			Database.CleanupAppDir();
			return Constants.CancelBuild;
		}

		/// <summary>
		/// Moves the temporary info files written by WriteInfo ("izd" and "izz") over the live
		/// "infd" and "info" files. Each target is deleted first so that the rename can succeed.
		/// Callers hold the DBW lock while this runs.
		/// </summary>
		public void ReplaceInfoDB(FileInfoDB Info)
		{
			Index.Delete("infd");
			Index.Rename("izd","infd");
			Database.Delete("info");
			Database.Rename("izz","info");
		}

		/// <summary>
		/// Marks every database unavailable and recreates the extracted-text store by closing it,
		/// deleting its file and reopening it, so text extracted by earlier builds is discarded.
		/// The first batch is then built into "dzz", which replaces the primary database.
		/// </summary>
		int BuildFreshPrimary(DatabaseWrapper DBW, FileInfoDB Info, int FileNum, int BatchSize)

//builds index from scratch using standard file references
		{
			Info.Merging = false;

			InitIncFoldersIndexed();
			lock(DBW)
			{
				DBW.PrimaryDbAvailable = false;
				DBW.SecondaryDbAvailable = false;
				DBW.InfoDbAvailable = false;

				Efs.Close();

				try
				{
					System.IO.File.Delete(Constants.EFS_PATH);
				}
				catch
				{}

				Efs.Open(Constants.EFS_PATH);
			}

			int current_file_num,mail_count;

			// The out value named mail_count receives build_index_batch's next file number, and
			// that is what this method returns.
			current_file_num = build_index_batch(DBW,Info,FileNum,BatchSize, true,"dzz",
				out mail_count,out ArrayList NewFiles);
			Info.Merging = true;

			PauseCheck();
			if (Constants.CancelBuild)
			{
				GC.Collect();

				return 0;
			}

			// A zero merge result means the batch produced no index, so the existing primary is
			// left untouched and only the next file number is returned.
			if (current_file_num == 0) 
			{//if no index entries were created.
				GC.Collect();
				return mail_count;
			}

			morph_index_to_db(Info,"dzz");

			if (Constants.CancelBuild) 
			{
				GC.Collect();
				return 0;
			}

			CurrentTask = "Final processing for current batch.";
			// The updated file records are written to the temporary info files before the lock is
			// taken. ReplaceInfoDB then swaps them in together with the new database.
			Info.WriteInfo("izd","izz",Efs);

			lock(DBW)
			{
				if (DBW.ReaderIsOpen)
				{
					// The reader is closed before the database files it may hold open are deleted
					// and renamed.
					DBW.CloseDatabaseReader();
				}

				Database.Delete("primary");
				Database.Rename("dzz","primary");

				SetIndexedFlags(Info,NewFiles);

				DBW.PrimaryDbAvailable = true;
				DBW.SecondaryDbAvailable = false;

				ReplaceInfoDB(Info);

				AddFoldersIndexed();
			}

			GC.Collect();

			return mail_count;
		}

		/// <summary>
		/// Same sequence as BuildFreshPrimary, except that the batch replaces the secondary
		/// database, the store of extracted text is kept, and BuildAll is passed through as
		/// build_index_batch's do_all flag.
		/// </summary>
		int BuildFreshSecondary(DatabaseWrapper DBW, FileInfoDB Info,
			int FileNum,int BatchSize,bool BuildAll)

		{
			Info.Merging = false;
			InitIncFoldersIndexed();
			int current_file_num,mail_count;

			current_file_num = build_index_batch(DBW, Info, FileNum, BatchSize, BuildAll,
				"dzz", out mail_count, out ArrayList NewFiles);

			PauseCheck();
			if (Constants.CancelBuild) 
			{
				GC.Collect();
				return 0;
			}

			if (current_file_num == 0) 
			{//if no index entries were created.
				GC.Collect();
				return mail_count;
			}

			morph_index_to_db(Info,"dzz");

			if (Constants.CancelBuild) 
			{
				GC.Collect();

				return 0;
			}
			
			CurrentTask = "Final processing for current batch.";

			Info.WriteInfo("izd","izz",Efs);

			lock(DBW)
			{
				if (DBW.ReaderIsOpen)
				{
					DBW.CloseDatabaseReader();
				}

				Database.Delete("secondary");
				Database.Rename("dzz","secondary");

				SetIndexedFlags(Info,NewFiles);

				ReplaceInfoDB(Info);

				DBW.SecondaryDbAvailable = true;

				AddFoldersIndexed();
			}

			GC.Collect();

			return mail_count;
		}

		/// <summary>
		/// Builds the batch into "newsecondary" and merges it with the live secondary into "dzz".
		/// The reader is opened first so that DBW.SecondaryDb is available as a merge input.
		/// </summary>
		int BuildAndMergeSecondary(DatabaseWrapper DBW, FileInfoDB Info,int FileNum,int BatchSize,bool BuildAll)
		{
			Info.Merging = false;

			InitIncFoldersIndexed();
			string sts;

			lock (DBW)
			{
				if (DBW.ReaderIsOpen == false)
				{
					DBW.OpenDatabaseReader(tw,out sts);
				}
			}

			int current_file_num,mail_count;

			current_file_num = build_index_batch(DBW,Info,FileNum,BatchSize,BuildAll,
				"newsecondary",out mail_count,out ArrayList NewFiles);

			PauseCheck();
			if (Constants.CancelBuild) 
			{
				return 0;
			}

			if (current_file_num == 0) 
			{
				GC.Collect();

				return mail_count;
			}

			IndexWriter iw = new IndexWriter();
			iw.Open(IndexDirPath,"dzz");

			Info.Merging = true;

			CurrentTask = "Merging master indices.";

			// The merge result replaces the batch result, so a merge that produces nothing ends
			// this step without replacing the secondary.
			current_file_num = iw.Merge(Info,IndexDirPath,DBW.SecondaryDb,"newsecondary",false,true,UpdateStatusBar);

			iw.Close();
			iw = null;

			if (current_file_num == 0) 
			{//if no index entries were created.
				GC.Collect();
			
				return mail_count;
			}

			morph_index_to_db(Info,"dzz");
			CurrentTask = "Final processing for current batch.";

			if (Constants.CancelBuild) 
			{
				GC.Collect();
				return 0;
			}

			Info.WriteInfo("izd","izz",Efs);

			lock(DBW)
			{
				if (DBW.ReaderIsOpen)
				{
					DBW.CloseDatabaseReader();
				}

				Database.Delete("secondary");
				Database.Rename("dzz","secondary");
				Database.Delete("newsecondary");

				SetIndexedFlags(Info,NewFiles);

				ReplaceInfoDB(Info);

				DBW.SecondaryDbAvailable = true;

				AddFoldersIndexed();
			}

			GC.Collect();

			return mail_count;
		}

		/// <summary>
		/// Merges the live primary and secondary into "dzz", which becomes the new primary. The
		/// secondary is then deleted and marked unavailable.
		/// </summary>
		void MergePrimaryAndSecondary(DatabaseWrapper DBW, FileInfoDB Info)
		{
			Info.Merging = false;

			InitIncFoldersIndexed();

			int fn;

			IndexWriter iw = new IndexWriter();
			iw.Open(IndexDirPath,"dzz");

			string sts;

			lock (DBW)
			{
				if (DBW.ReaderIsOpen == false)
				{
					DBW.OpenDatabaseReader(tw,out sts);
				}
			}

			CurrentTask = "Merging master indices.";

			fn = iw.Merge(Info,IndexDirPath,DBW.PrimaryDb,DBW.SecondaryDb,false,true,UpdateStatusBar);

			iw.Close();
			iw = null;

			if (fn == 0) 
			{    //if no index entries were created.
				GC.Collect();

				return;
			}

			morph_index_to_db(Info,"dzz");

			if (Constants.CancelBuild) 
			{
				GC.Collect();
				return;
			}

			Info.WriteInfo("izd","izz",Efs);

			lock(DBW)
			{
				if (DBW.ReaderIsOpen)
				{
					DBW.CloseDatabaseReader();
				}

				Database.Delete("primary");
				Database.Rename("dzz","primary");
				Database.Delete("secondary");

				ReplaceInfoDB(Info);

				DBW.PrimaryDbAvailable = true;
				DBW.SecondaryDbAvailable = false;

				AddFoldersIndexed();
			}

			GC.Collect();
		}

		/// <summary>
		/// Rewrites the primary by merging it with no second input, then swaps the result in as the
		/// new primary, in the same way as MergePrimaryAndSecondary.
		/// </summary>
		void CompressPrimary(DatabaseWrapper DBW,FileInfoDB Info)

		{
			Info.Merging = false;

			InitIncFoldersIndexed();

			int fn;

			IndexWriter iw = new IndexWriter();
			iw.Open(IndexDirPath,"dzz");

			string sts;

			lock (DBW)
			{
				if (DBW.ReaderIsOpen == false)
				{
					DBW.OpenDatabaseReader(tw,out sts);
				}
			}

			CurrentTask = "Compressing master indices.";

			fn = iw.Merge(Info,IndexDirPath,DBW.PrimaryDb,(Database)null,false,false,UpdateStatusBar);
			
			iw.Close();
			iw = null;

			if (fn == 0) 
			{ 
				//if no index entries were created.
				GC.Collect();

				return;
			}

			morph_index_to_db(Info,"dzz");

			if (Constants.CancelBuild) 
			{
				GC.Collect();
				return;
			}

			Info.WriteInfo("izd","izz",Efs);

			lock(DBW)
			{
				if (DBW.ReaderIsOpen)
				{
					DBW.CloseDatabaseReader();
				}

				Database.Delete("primary");
				Database.Rename("dzz","primary");

				ReplaceInfoDB(Info);

				DBW.PrimaryDbAvailable = true;
				DBW.SecondaryDbAvailable = false;

				AddFoldersIndexed();
			}

			GC.Collect();
		}

		void AddMail(DatabaseWrapper DBW, FileInfoDB Info, string mailpath,
						MailDescriptor message)
		{
			InfoEntry s_InfoE;	
			int newf=0;

			// A message with no ID, or an empty ID, cannot be keyed in the FileInfoDB, so it is
			// ignored.
			if (message == null) return;
			if (message.ID == null) return;
			if (message.ID.Length == 0) return;

			if (Info.Contains(message.ID)) 
			{
				s_InfoE = Info.Get(message.ID);

				if (s_InfoE.bSrcExists == false)
				{
					//it exists now, so it is no longer counted as deleted.
					s_InfoE.dtWhen = message.Date;
					// Removes the sub-second part of the time. For example, 12:00:05.750 loses 750
					// ms of ticks and becomes 12:00:05.000.
					s_InfoE.dtWhen = s_InfoE.dtWhen.AddTicks(0 - (s_InfoE.dtWhen.Ticks % TimeSpan.TicksPerSecond));	// drop ms
					Info.iFilesDeleted--;
					s_InfoE.bSrcExists = true;
					s_InfoE.lLength = message.Length;

					if(!s_InfoE.Abandoned && s_InfoE.Mode < Mode) 
					{
						newf = 1;
					}
				}
			}
			else
			{
				//create new iNum
				Info.iLastN--;

				s_InfoE = Info.Add(DBW,mailpath, message.ID, message.Hint, "Untitled", Info.iLastN);
			
				if (s_InfoE != null)
				{
					s_InfoE.bSrcExists = true;
					Info.iFilesDeleted--;
					s_InfoE.dtWhen = s_InfoE.dtWhen.AddTicks(0 - (s_InfoE.dtWhen.Ticks % TimeSpan.TicksPerSecond));	// drop ms
					s_InfoE.lLength = message.Length;

					newf = 1;
				}
			}

			if (s_InfoE != null  && s_InfoE.bSrcExists)
			{
				Info.TotalCount++;
				s_InfoE.bSupportedContent = true;

				if (message.Subject != null && message.Subject.Length > 0)
				{
					s_InfoE.sTitle = message.Subject;
				}

				s_InfoE.dtWhen = message.Date;
			}
		}

		int GetMail(DatabaseWrapper DBW, FileInfoDB Info, string mailpath, MailFolder mfolder,int level,int foldernum)
		{
			int newf=0;
			MailFolder subfolder;

			MailDescriptor scan;

			// filter entries from the current folder.
			while ((scan = mfolder.NextMailDescriptor()) != null)
			{
				AddMail(DBW, Info, mailpath,scan);
			}

			// recursively process mail subfolders
			while ((subfolder = mfolder.NextMailFolder()) != null)
			{
				newf += GetMail(DBW,Info, mailpath, subfolder, level+1,foldernum);
			}
			return newf;
		}

		int GetMail(DatabaseWrapper DBW, FileInfoDB Info,string mailpath,int level,int foldernum)
		{
			int newf=0;

			MailFile mfile = null;
			// Any failure while opening or reading the mail file is swallowed. The finally block
			// still closes the file if it was opened.
			try
			{
				mfile = MailFile.Open(mailpath);
				MailFolder mfolder;

				MailDescriptor scan;

				// filter out elements right at the mail file level
				while ((scan = mfile.NextMailDescriptor()) != null)
				{
					AddMail(DBW, Info, mailpath,scan);
				}

				// recursively process all mail sub-folders
				while ((mfolder = mfile.NextMailFolder()) != null)
				{
					newf += GetMail(DBW,Info, mailpath, mfolder, level+1,foldernum);
				}
			}
			catch (Exception)
			{
			}
			finally
			{
				if (mfile != null) mfile.Close();
			}

			return newf;
		}

		/// <summary>
		/// Recursive scan of one directory. Each supported file is matched against the FileInfoDB:
		/// known entries are marked as existing again, changed entries are demoted, and unknown
		/// ones are added. The method returns how many entries need work, or 0 on cancel.
		/// </summary>
		int GetDirs(DatabaseWrapper DBW, FileInfoDB Info, string s_CurrentDir,int level,int dirnum,int foldernum)
		{
			DirectoryInfo dirInf;						// each current directory
			FileSystemInfo[] infoArray;		// for the files in that directory
			FileSystemInfo[] dirs;		// for the subdirectories
			string fn;						// each file name
			InfoEntry s_InfoE;			// single info structure

			FileInfo fi,fib;					// the file's info
			int newf=0;
			DateTime st;
			int dircnt=0;

			show_scanning_status(s_CurrentDir.Replace(@"\","/"));

			dirInf = new DirectoryInfo(s_CurrentDir);
			try
			{
				Drives.NetworkAccessPause(s_CurrentDir);

				fib = new System.IO.FileInfo(s_CurrentDir);
				// System directories are skipped unless the path is a drive root such as C:\,
				// which this pattern matches exactly. Temporary directories are always skipped.
				if (System.Text.RegularExpressions.Regex.IsMatch(s_CurrentDir,@"^[a-zA-Z]:\\$")==false && (fib.Attributes & System.IO.FileAttributes.System) == System.IO.FileAttributes.System)
				{
					return 0;
				}
				if ((fib.Attributes & System.IO.FileAttributes.Temporary) == System.IO.FileAttributes.Temporary)
				{
					return 0;
				}

				infoArray	= dirInf.GetFiles();
				dirs = dirInf.GetDirectories();

				foreach (FileSystemInfo _FSys in infoArray)
				{
					Folders[foldernum].TotalFiles++;

					PauseCheck();
					if (Constants.CancelBuild) {return 0;}

					string sextlower;
	  
					// Removes everything up to the last dot, so "Report.final.DOC" gives "doc". A
					// name with no dot comes through whole, lowercased.
					sextlower = Regex.Replace(_FSys.Name, @"^.*\.", "").ToLower();
					if (Info.hsExtensions.Contains(sextlower) || (!noText && textFS.IsMatch(_FSys.Name)))
					{
						// Names starting with ~ or #, and files ending in .il (the extension
						// WriteIdxFile writes) or .efs, are never listed.
						if (System.Text.RegularExpressions.Regex.IsMatch(_FSys.Name,@"^~")==false && 
							System.Text.RegularExpressions.Regex.IsMatch(_FSys.Name,@"^#")==false &&
							System.Text.RegularExpressions.Regex.IsMatch(_FSys.Name,@"\.il$")==false &&
							System.Text.RegularExpressions.Regex.IsMatch(_FSys.Name,@"\.efs$")==false)
						{
							Folders[foldernum].SupportedFiles++;

							fn = s_CurrentDir+@"\"+_FSys.Name;
							fi = new FileInfo(fn);

							if (Info.Contains(fn))
							{
								s_InfoE = Info.Get(fn);

								if (!s_InfoE.bIndexed)
								{
									// An entry that was never indexed is reset to depth None, so
									// the build treats it as not yet started.
									s_InfoE.Mode = IndexMode.None;
								}

								// bSrcExists is still false when this is the first sighting of the
								// entry in the current scan. A repeat visit in the same scan
								// changes nothing.
								if (s_InfoE.bSrcExists == false)
								{
									st = _FSys.LastWriteTime;
									st = st.AddTicks(0 - (st.Ticks % TimeSpan.TicksPerSecond));	// drop ms

									// A file whose truncated write time differs from the stored
									// one, and that was already indexed, is demoted so that it is
									// indexed again.
									if (st != s_InfoE.dtWhen && s_InfoE.bIndexed)
									{
										//demote										
										Info.Demote(s_InfoE);

										if (s_InfoE != null)
										{
											s_InfoE.bSrcExists = true;
											s_InfoE.dtWhen = st;
											s_InfoE.lLength = fi.Length;
											s_InfoE.sTitle = "Untitled";
											newf++;
										}
									}
									else
									{
										//it exists now, so it is no longer counted as deleted.
										Info.iFilesDeleted--;
										s_InfoE.bSrcExists = true;
										s_InfoE.dtWhen = st;
										s_InfoE.lLength = fi.Length;

										if(!s_InfoE.Abandoned && s_InfoE.Mode < Mode) 
										{
											newf++;
										}
									}
								}
							}
							else
							{
								//create new iNum
								Info.iLastN--;
								s_InfoE = Info.Add(DBW, fn, "Untitled", Info.iLastN);

								if (s_InfoE != null)
								{
									s_InfoE.bSrcExists = true;
									Info.iFilesDeleted--;
									s_InfoE.dtWhen = _FSys.LastWriteTime;
									s_InfoE.lLength = fi.Length;
									
									newf++;
								}
							}

							if (s_InfoE != null && s_InfoE.bSrcExists)
							{
								Info.TotalCount++;
		
								s_InfoE.iFolderNum = foldernum;

								Folders[foldernum].ListedFiles++;

								s_InfoE.bSupportedContent = Constants.regSupportedContent.IsMatch(_FSys.Name) || textFS.IsMatch(_FSys.Name);

								// An entry counts as indexed once its own depth has reached the
								// builder's Mode.
								if (s_InfoE.Mode >= Mode)
								{
									Info.IndexedTotalCount++;
									Folders[foldernum].IndexedFiles++;
								}

								if (s_InfoE.Abandoned)
								{
									Folders[foldernum].AbandonedFiles++;
								}
							}
						}
					}
				}

				foreach (FileSystemInfo din in dirs)
				{
					// A drive root already ends in a backslash, so "C:\" plus "Docs" gives
					// "C:\Docs", while "C:\Docs" gets a separator before "Sub".
					if (Regex.IsMatch(s_CurrentDir,@":\\$")) 
					{
						newf+= GetDirs(DBW, Info, s_CurrentDir+din.Name,level+1,dircnt,foldernum);
					}
					else
					{
						newf+= GetDirs(DBW, Info, s_CurrentDir+@"\"+din.Name,level+1,dircnt,foldernum);
					}
					dircnt++;
				}
			}
			catch
			{}

			PauseCheck();
			if (Constants.CancelBuild) {return 0;}

			return newf;
		}

		/// <summary>
		/// Entries on drives that are now offline, and under one of the configured folders, are
		/// kept as existing and counted. This stops the files of a disconnected drive from being
		/// treated as deleted.
		/// </summary>
		void ScanForOffLineDrives(DatabaseWrapper DBW, FileInfoDB Info)
		{
			InfoEntry s_InfoE;
			FolderData fd;

			for(int n=0;n<Info.iLast;n++)
			{
				s_InfoE = Info.Get(n);

				if (s_InfoE != null)
				{
					s_InfoE.bOnLine = Drives.OnLine(s_InfoE.sPath);

					if (!s_InfoE.bOnLine && Folders.Contain(s_InfoE.sPath)==true)
					{//If the drive for a file has gone offline, keep the file listed.
						s_InfoE.bSrcExists = true;
						Info.TotalCount++;

						fd = Folders.GetFolderData(s_InfoE.sPath);
						if (fd != null)
						{
							fd.TotalFiles++;

							Info.iFilesDeleted--;
							
							if (s_InfoE.bSupportedContent)
							{
								fd.SupportedFiles++;
							}

							if (s_InfoE.bIndexed)
							{
								fd.IndexedFiles++;
							}
						}
					}
				}
			}
		}

		public int GetDirs(DatabaseWrapper DBW, FileInfoDB Info)
		{
			int newf=0;
			int folderCount=0;
			
			noText = !Info.hsExtensions.Contains("txt");
			textFS = new FileSel();

			//mark everything deleted until found for real
			Info.iFilesDeleted = Info.iRecordsRead;
			
			Folders.Scanning = true;

			Drives = new LogicalDrives();
			for(int ddd=0;ddd<Folders.Count;ddd++)
			{
				if(Drives.OnLine(Folders[ddd].Pathname))
				{
					Folders[ddd].OnLine = true;

					newf += GetDirs(DBW,Info,Folders[ddd].Pathname,0,folderCount,ddd);
				}
				else
				{
					Folders[ddd].OnLine = false;
					folderCount++;
				}
			}

			ScanForOffLineDrives(DBW,Info);

			Folders.Scanning = false;

			// The result is the number of entries needing work plus the size of the deleted count,
			// so a scan that only finds deletions still reports work.
			return newf + Math.Abs(Info.FilesDeleted);
		}

		/// <summary>
		/// Collects up to `number` file numbers from get_next_file_num, starting after start-1, and
		/// merges the per-file indexes d1..dN into `target`. `next` receives the file number to
		/// resume from, or 0 when the files ran out. The return value is the last merge result, 1
		/// for a single file, or 0 when nothing was built or the build was cancelled.
		/// </summary>
		int build_index_batch(DatabaseWrapper DBW, FileInfoDB Info, int start, int number, bool do_all,
			string target, out int next, out ArrayList new_files)
		{
			int idxcount = 0;
			int last_num, file_num;
			IndexWriter iw;
			int n, n2, merged, total;
			int result = 0;
			int filecount = 0;

			next = 0;
			new_files = new ArrayList();
			Constants.sApplicationData = IndexDirPath;

			// Once either indexed count reaches DEFAULT_WIDTH, nothing more is built, and next
			// stays 0, which ends DoBuild's loop.
			if (Info.IndexedTotalCount >= Constants.DEFAULT_WIDTH)
			{
				return 0;
			}

			if (Info.TrueIndexedTotalCount >= Constants.DEFAULT_WIDTH)
			{
				return 0;
			}

			Info.BatchCount = number;
			Info.BatchProgress = 0;
			show_indexing_status(Info,Info.BatchProgress);

			last_num = start - 1;
			while (true)
			{
				// The index number handed over is idxcount+1, matching the d1..dN names that the
				// merge below reads.
				file_num = get_next_file_num(DBW,Info,last_num,idxcount+1,do_all,out result);
				if (file_num == 0)
				{
					// Running out of files sets last_num to -1, so next works out to 0 at the end.
					last_num = -1;
					break;
				}

				Info.BatchProgress++;
				show_indexing_status(Info,Info.BatchProgress);

				new_files.Add(file_num);
				idxcount++;
				filecount++;
				last_num = file_num;

				if (filecount >= number)
				{
					break;
				}

				PauseCheck();
				if (Constants.CancelBuild)
				{
					return 0;
				}
			}

			if (new_files.Count == 0)
			{
				return 0;
			}

			// A single index needs no merge and is renamed straight to the target. next stays 0 on
			// this path.
			if (idxcount == 1)
			{
				Database.Delete(target);
				Database.Rename("d1",target);
				GC.Collect();
				Info.IndexedTotalCount += Info.BatchProgress;
				return 1;
			}

			Info.Merging = true;
			CurrentTask = "Merging indices for the current batch.";

			int progress = 1;
			// Pairwise rounds. With five indexes, round one merges d1+d2 into d1 and d3+d4 into
			// d2, then renames the odd d5 to d3. Round two leaves d1 and d2, and round three
			// leaves d1. Each output slot number is at or below a slot already deleted in the same
			// round, so no rename overwrites a live index.
			while (idxcount > 1)
			{
				merged = 0;
				total = idxcount;

				for (n=1;n<total;n+=2)
				{
					merged++;
					n2 = n+1;
					idxcount--;

					iw = new IndexWriter();
					iw.Open(IndexDirPath,"dzz");

					result = iw.Merge(Info,IndexDirPath,"d"+n.ToString(),"d"+n2.ToString(),false,false,null);

					iw.Close();
					iw = null;

					GC.Collect();

					Database.Delete("d"+n.ToString());
					Database.Delete("d"+n2.ToString());
					Database.Rename("dzz","d"+merged.ToString());

					PauseCheck();
					if (Constants.CancelBuild)
					{
						return 0;
					}

					show_indexing_status(Info,progress);
					progress++;
				}

				if ((total&1) == 1)
				{
					merged++;
					Database.Rename("d"+total.ToString(),"d"+merged.ToString());
				}
			}

			Info.IndexedTotalCount += Info.BatchProgress;
			show_indexing_status(Info,Info.BatchProgress);

			Database.Delete(target);
			Database.Rename("d1",target);

			int notes_result;
			Notes.Check(out notes_result);

			// When Notes reports big-endian, the status bar and menu are set to busy, and
			// Thread.Abort raises ThreadAbortException on this thread, so the build ends here
			// instead of returning to DoBuild.
			if (Notes.isBigEndian)
			{
				GUI.FHStatusBarInfo fhsbi = new GUI.FHStatusBarInfo();

				fhsbi.Mode = GUI.FHStatusBarMode.Thinking;

				if (UpdateStatusBar!=null)
				{
					UpdateStatusBar.Invoke(this,fhsbi);
				}

				if (UpdateIndexingMenu!=null)
				{
					UpdateIndexingMenu.Invoke(this,GUI.IndexingMode.Busy);
				}

				next = 0;
				Thread.CurrentThread.Abort();
				FHMain.EBS.G.ToolTips_Enable();
			}
			else
			{
				// Resumes after the last file taken, so the next batch does not repeat it.
				next = last_num + 1;
			}

			return result;
		}

		/// <summary>
		/// Opens the merged index named `name` as a destination database, copies the file records
		/// and text store into it and builds its hash lookup. A cancel skips those steps, but the
		/// reader is still closed.
		/// </summary>
		void morph_index_to_db(FileInfoDB Info,string name)
		{
			CurrentTask = "Generating lookup table.";

			Database db=new Database(name,tw);		// destination database
			DatabaseReader dbr = new DatabaseReader();

			dbr.OpenIndexText(db);

			if (!Constants.CancelBuild) 
			{
				db.CopyInfo(Info,Efs);

				db.GenerateHash(dbr,UpdateStatusBar);
				db.CloseHashWriter(UpdateStatusBar);

				db.CloseDatabaseWriter(Info);
			}

			db = null;

			dbr.Close();
			GC.Collect();
		}

		/// <summary>
		/// Returns true only when the file still exists and has supported content. Text is
		/// extracted into the store only for entries not yet indexed, then create_idx_file builds
		/// index d{idxnum}. Abandoned entries return false with an empty status.
		/// </summary>
		bool add_index(DatabaseWrapper DBW,
			FileInfoDB Info,InfoEntry s_InfoE,int idxnum,out string status,
			out int termcount)

		//adds a specific entry in the index
		{
			termcount=0;

			status = "";
			if (s_InfoE.Abandoned == true)
			{
				return false;
			}

			status = "Preparing to index file: "+s_InfoE.sPath+".";

			FileInfo info;
			bool newf=false;

			info = new FileInfo(s_InfoE.sPath);

			if (info.Exists == true)
			{		
				s_InfoE.bSrcExists = true;

				if (s_InfoE.bSupportedContent)
				{
					if (s_InfoE.bIndexed==false)
					{
						Drives.NetworkAccessPause(s_InfoE.sPath);

						Filter f = new Filter(Efs);

						f.CreateTxt2File(DBW,Info,this,s_InfoE,IndexDirPath,out status);
					}

					status = "Indexing " + s_InfoE.sPath;
					show_indexing_status(Info,Info.BatchProgress);

					termcount = create_idx_file(Info,s_InfoE,idxnum,Mode);

					newf=true;
				}
				// The title is tidied whenever the file exists, even when its content is not
				// indexed.
				FixTitle(s_InfoE);
			}

			return newf;
		}

		/// <summary>
		/// Reads the extracted text of one entry from the store in 4 KB chunks and counts words and
		/// phrases of two to four words in a hashtable. The table is written to d{idxnum}, or
		/// spilled to numbered parts and merged when it grows too large. Returns the count of terms
		/// written, or 0 when there is no text, the entry is already deep enough, or the build was
		/// cancelled.
		/// </summary>
		int create_idx_file(FileInfoDB Info, InfoEntry s_InfoE, int idxnum, IndexMode mode)
		// creates an index file.
		{
			EfsFileInfo src;
			byte[] file_array = new byte[4096];

			string sz;
			int pos;
			int sLen,w_pos,n,n2;

			string[] sa, sa2;
			string s1,s2,s3,s4;
			Hashtable ht;
			int wide;

			int[] innerarr = new int[3];

			src = new EfsFileInfo(Efs,s_InfoE.iNum);
			if (!src.Exists) 
			{
				return 0;
			}
			if (src.Length <= 0)
			{
				return 0;
			}

			int myword_count;		// count of words read from the file
			int net_word_count=0;
			
			int ewinc;
			int len;
			int lft;

			myword_count=0;
			w_pos=0;
			lft=0;

			s4 = "";
			s3 = "";
			s2 = "";
			s1 = "";

			ht = new Hashtable();

			EfsStreamReader src_stream = new EfsStreamReader(Efs);
			src_stream.Open(src);

			wide = 1;
			pos = 0;

			// An entry already at or past the requested depth is not indexed again. The stream
			// opened above is closed before returning.
			if (s_InfoE.Mode >= mode)
			{
				src_stream.Close();
				return 0;
			}

			IndexMode newmode;

			newmode = Mode;

			bool apply_cut=false;
			bool do_trigger=false;
			bool trigger_tripped=false;
			long lWordStart=0;
			long lWordLimit=0;
			long lWordTrigger=0;
			string first_text="";

			switch (newmode)
			{
				case IndexMode.Sample:
					// Large files are sampled in windows of SAMPLE_SIZE bytes, spread evenly over
					// the rest of the file. For example, a length of 1,000,000 with a sample size
					// of 10,000 and a count of 10 gives a step of 99,000. Smaller files are read
					// whole with the frequency cut and recorded as IncrCut.
					if (src_stream.Length > Constants.SAMPLE_THRESHOLD)
					{
						do_trigger = true;
						apply_cut = true;
						lWordStart = 0;
						lWordLimit = Constants.SAMPLE_SIZE;
						lWordTrigger = (src_stream.Length - lWordLimit)/Constants.SAMPLE_COUNT;
					}
					else
					{
						do_trigger = false;
						apply_cut = true;
						newmode = IndexMode.IncrCut;
					}
					break;
				case IndexMode.IncrCut:
					do_trigger = false;
					apply_cut = true;
					break;
				case IndexMode.None:
					break;
				case IndexMode.Full:
					break;
			}

			while((len = src_stream.Read(file_array, 0, 4096)) > 0)
			{
				PauseCheck();
				if (Constants.CancelBuild) 
				{
					src_stream.Close();
					return 0;
				}

				sLen = 0;
				// Trims the chunk back to its last whitespace and later rewinds the stream by that
				// many bytes, so no word is split between chunks. A chunk ending "...the quic"
				// loses 4 bytes, and the next read starts at "quic".
				while (!char.IsWhiteSpace(Convert.ToChar(file_array[len-1])))
				{
					sLen++;
					len--;
					if (len == 0)
					{
						break;
					}
				}

				// A chunk with no whitespace at all shrinks to nothing and is skipped without a
				// rewind.
				if (len <= 0)
				{
					pos = (int)src_stream.Position;
				}
				else
				{
					int pos2 = 0;
					// After a jump to a new sample window, the first chunk starts mid-word, so its
					// leading partial word is skipped.
					if (trigger_tripped)
					{
						while (!char.IsWhiteSpace(Convert.ToChar(file_array[pos2])))
						{
							pos2++;
							len--;
							if (len == 0)
							{
								break;
							}
						}
					}

					src_stream.Position = src_stream.Position-sLen;

					sz = PdfTools.StandardFonts.GetWinString(file_array, pos2, len);

					// The first decoded text, up to 80 characters and cut back to its last space,
					// is kept as a fallback title.
					if (first_text.Length == 0)
					{
						first_text = sz.Substring(0,Math.Min(80,sz.Length));

						int lastSpace;

						if ((lastSpace = first_text.LastIndexOf(" "))>0)
						{
							first_text = first_text.Substring(0,lastSpace);
						}
					}

					sz=sz.ToLower();
					sz=Regex.Replace(sz,"-+","-");	// condense dashes to single dash
					sz=Regex.Replace(sz,"\"'"," ");		// remove any double quotes and single quotes
					sz=Regex.Replace(sz,@" +"," ");

					sa = Regex.Split(sz,@"\W");		// break it into words
					foreach (string sa1 in sa)
					{
						// When the table passes MAX_IDX_HASH_SIZE entries, it is written to part
						// file {wide}.il and cleared. w_pos then restarts, which later keeps
						// IncrCut from being promoted to Full.
						if (ht.Count > Constants.MAX_IDX_HASH_SIZE)
						{
							net_word_count = WriteIdxFile(s_InfoE, "", wide, ht, apply_cut, w_pos/4);
							wide++;
							ht.Clear();
							w_pos = 0;
						}

						sa2 = Regex.Split(sa1,"-");		// split each word apart at dashes
						foreach(string sa2a in sa2)	// for each word of the dashed words
						{
							string sa2a2;
							
							sa2a2 = Regex.Replace(sa2a,"__+","_");		// condense underscores

							bool bInvalidWord,bInvalidWord2;

							// Tokens made only of letters, digits and underscores pass the first
							// test, and all-underscore tokens fail. Tokens containing digits are
							// counted as single terms but reset the phrase window. Other tokens,
							// including the empty strings that adjacent separators produce, are
							// dropped and also reset it.
							bInvalidWord2 = !Regex.IsMatch(sa2a2,@"^[a-zA-Z0-9_]+$");
							bInvalidWord2 = bInvalidWord2 || Regex.IsMatch(sa2a2,@"^_+$");
							bInvalidWord = bInvalidWord2 || !Regex.IsMatch(sa2a2,@"^[a-zA-Z_]+$");

							if (bInvalidWord || bInvalidWord2)
							{
								lft=0;
								s1="";s2="";s3="";s4="";
							}

							if (!bInvalidWord2)
							{
								if (!bInvalidWord)
								{
									if (lft < Constants.MAX_PHRASE)
									{
										lft++;
									}

									// Sliding window of the last four valid words. After "quick
									// brown fox" is read, it records "fox", "brown fox" and "quick
									// brown fox".
									s1 = s2;
									s2 = s3;
									s3 = s4;

									s4 = sa2a2;
								}

								myword_count++;
								w_pos++;

								// Flag 1 forces a term to be written regardless of frequency. That
								// applies to terms seen within the first ALWAYS_INDEX_DEPTH words,
								// or to any term while sampling.
								if (myword_count<=Constants.ALWAYS_INDEX_DEPTH || do_trigger)
								{//write all words before 4000
									ewinc=1;
								}
								else
								{//write only good words after 4000
									ewinc=0;
								}

								if (!hsSkipWords.Contains(sa2a2))
								{
									if (ht.Contains(sa2a2))
									{
										innerarr = (int[])ht[sa2a2];
										innerarr[0]++;
									}
									else
									{
										// Each entry holds its count, the stream position held in
										// pos when it was first seen, and the always-write flag.
										innerarr = new int[3];
										innerarr[0] = 1;
										innerarr[1] = pos;
										innerarr[2] = ewinc;
										ht[sa2a2] = innerarr;
									}
								}

								if (lft > 1)
								{
									if(ht.Contains(s3+" "+s4))
									{
										innerarr = (int[])ht[s3+" "+s4];
										innerarr[0]++;
									}
									else
									{
										innerarr = new int[3];
										innerarr[0] = 1;
										innerarr[1] = pos;
										innerarr[2] = ewinc;
										ht[s3+" "+s4] = innerarr;
									}
								}

								if (lft > 2)
								{
									if(ht.Contains(s2+" "+s3+" "+s4))
									{
										innerarr = (int[])ht[s2+" "+s3+" "+s4];
										innerarr[0]++;
									}
									else
									{
										innerarr = new int[3];
										innerarr[0] = 1;
										innerarr[1] = pos;
										innerarr[2] = ewinc;
										ht[s2+" "+s3+" "+s4] = innerarr;
									}
								}

								if (lft > 3)
								{
									if(ht.Contains(s1+" "+s2+" "+s3+" "+s4))
									{
										innerarr = (int[])ht[s1+" "+s2+" "+s3+" "+s4];
										innerarr[0]++;
									}
									else
									{
										innerarr = new int[3];
										innerarr[0] = 1;
										innerarr[1] = pos;
										innerarr[2] = ewinc;
										ht[s1+" "+s2+" "+s3+" "+s4] = innerarr;
									}
								}
							}
						}//end foreach
					}

					pos = (int)src_stream.Position;
						
					// Once the read position passes the end of the current sample window, the
					// stream jumps ahead by one step. Sampling stops when the next window would
					// start past the end of the file.
					if (do_trigger)
					{
						if (pos > lWordLimit)
						{
							lWordStart += lWordTrigger;

							if (lWordStart >= src_stream.Length)
							{
								break;
							}

							lWordLimit = lWordStart + Constants.SAMPLE_SIZE;
							src_stream.Position = lWordStart;
							trigger_tripped = true;
						}
						else
						{
							trigger_tripped = false;
						}
					}
				}
			} // end while

			src_stream.Close();

			s_InfoE.lWordCount = myword_count;

			// Equal counts mean no spill reset w_pos, so the whole file went into one table, and
			// the entry is recorded as fully indexed.
			if (newmode == IndexMode.IncrCut && w_pos == myword_count)
			{
				newmode = IndexMode.Full;
			}

			if (wide==1)
			{
				if (ht.Count>0)
				{
					net_word_count = WriteIdxFile(s_InfoE, "d", idxnum, ht,true,myword_count);
				}
			}
			else
			{
				net_word_count = WriteIdxFile(s_InfoE, "", wide, ht,true,w_pos);

				bool by_me;
				int merged, total;
				
				// Merges the part files pairwise in the same way as build_index_batch. When only
				// two parts are left, the merge writes directly to d{idxnum}.
				while (wide>1)
				{
					merged = 0;
					total = wide;

					for (n=1;n<total;n+=2)
					{
						merged++;
						n2 = n+1;
						wide--;

						IndexWriter iw = new IndexWriter();

						by_me = total == 2;
						if (by_me)
						{
							iw.Open(IndexDirPath,"d"+idxnum);
						}
						else
						{
							iw.Open(IndexDirPath,"dzz");
						}

						net_word_count = iw.Merge(Info,IndexDirPath,n.ToString(),n2.ToString(),by_me,false,null);

						iw.Close();
						iw = null;

						GC.Collect();

						Database.Delete(n.ToString());
						Database.Delete(n2.ToString());

						if (!by_me)
						{
							Database.Rename("dzz",merged.ToString());
						}
						PauseCheck();
						if (Constants.CancelBuild) 
						{
							return 0;
						}
					}
					if ((total&1) == 1)
					{
						merged++;
						Database.Rename(total.ToString(),merged.ToString());
					}
				}
			}

			s_InfoE.Mode = newmode;

			// Only a placeholder title is replaced by the first text, with quotes removed and
			// whitespace collapsed.
			if (s_InfoE.sTitle == "Untitled" && first_text.Length > 0 && !Regex.IsMatch(first_text,@"^\s*$"))
			{
				s_InfoE.sTitle = Regex.Replace(first_text,"\"","");
				s_InfoE.sTitle = Regex.Replace(s_InfoE.sTitle,@"[\s]+"," ");
			}

			return net_word_count;
		}

		/// <summary>
		/// Writes the terms of `ht` in sorted order to {prefix}{idxnum}.il, in binary entries or "K
		/// term"/"R num count position" lines depending on the writer's format. With `filter` set,
		/// terms without the always-write flag are kept only when their count divided by wc exceeds
		/// the word or phrase cutoff. Returns the number of terms written.
		/// </summary>
		int WriteIdxFile(InfoEntry e, string prefix, int idxnum, Hashtable ht, bool filter, int wc)
		{
			int[] ia=new int[3];
			float wordc,frac;
			IndexEntry newrec;
			byte[] bytes = new byte[1024];
			int pointer;
			int written;

			FileInfo f = new FileInfo(this.IndexDirPath+@"\"+prefix+idxnum+".il");

			wordc = wc;

			if (f.Exists==true)
			{
				// Any existing file with the same name is removed before the writer opens it.
				f.Delete();
			}
		
			IndexWriter iy = new IndexWriter();

			iy.Open(Constants.sApplicationData,prefix+idxnum);

			ICollection terms;
			ArrayList al;

			terms = ht.Keys;
			al = new ArrayList();

			foreach(string et in terms)
			{
				PauseCheck();
				if (Constants.CancelBuild) 
				{
					// On cancel, the partly written file is closed and deleted, and 0 is returned.
					iy.Close();
					try
					{
						f.Delete();
					}
					catch
					{}
					return 0;
				}

				al.Add(et);
			}

			al.Sort();
			written=0;

			foreach(string et2 in al)
			{
				PauseCheck();
				if (Constants.CancelBuild) 
				{
					iy.Close();
					try
					{
						f.Delete();
					}
					catch
					{}
					return 0;
				}

				ia = (int[])ht[et2];

				if (iy.EncodedIndex==true)
				{
					if (ia[2]==1)
					{
						written++;
						iy.WriteLine(et2);

						newrec = new IndexEntry(e.iNum,ia[0],ia[1]);
						pointer = newrec.Encode(bytes,0);

						iy.Write(bytes,0,pointer);
					}
					else if (filter == true)
					{
						// A phrase is any term containing a space. For example, a count of 3 with
						// wc 1000 gives 0.003. With wc 0, the float division gives infinity, so
						// every such term passes.
						frac = ia[0]/wordc;

						if (et2.IndexOf(' ') < 0 ? frac > Constants.INDEX_CUTOFF_WORD : frac > Constants.INDEX_CUTOFF_PHRASE)
						{
							written++;
							iy.WriteLine(et2);

							newrec = new IndexEntry(e.iNum,ia[0],ia[1]);
							pointer = newrec.Encode(bytes,0);

							iy.Write(bytes,0,pointer);
						}
					}
					else
					{
						written++;
						iy.WriteLine(et2);

						newrec = new IndexEntry(e.iNum,ia[0],ia[1]);
						pointer = newrec.Encode(bytes,0);

						iy.Write(bytes,0,pointer);
					}
				}
				else
				{
					if (ia[2]==1)
					{
						written++;
						iy.WriteLine("K "+et2);
						iy.WriteLine("R "+e.iNum+" "+ia[0]+" "+ia[1]);
					}
					else if (filter == true)
					{
						frac = ia[0]/wordc;

						if (et2.IndexOf(' ') < 0 ? frac > Constants.INDEX_CUTOFF_WORD : frac > Constants.INDEX_CUTOFF_PHRASE)
						{
							written++;
							iy.WriteLine("K "+et2);
							iy.WriteLine("R "+e.iNum+" "+ia[0]+" "+ia[1]);
						}
					}
					else
					{
						written++;
						iy.WriteLine("K "+et2);
						iy.WriteLine("R "+e.iNum+" "+ia[0]+" "+ia[1]);
					}
				}
			}

			iy.IndexTermCount = written;
			iy.Close();

			return written;
		}

		/// <summary>
		/// Collapses runs of spaces and tabs. An empty title, a single space, or one starting with
		/// "untitled" in any case becomes the bracketed path, for example "[C:\docs\a.txt]".
		/// </summary>
		public static void FixTitle(InfoEntry s_InfoE)
		{
			s_InfoE.sTitle = Regex.Replace(s_InfoE.sTitle, @"[ \t]+"," ");

			if (s_InfoE.sTitle == " " ||
				s_InfoE.sTitle == "" || 
				Regex.IsMatch(s_InfoE.sTitle,"^untitled",RegexOptions.IgnoreCase))
			{
				s_InfoE.sTitle = "["+s_InfoE.sPath+"]";
			}
		}

		void build_skip_words()
		{
			hsSkipWords = new Hashtable();
		}

		/// <summary>
		/// While paused, it blocks the calling build thread and polls every 1.5 seconds, updating
		/// the status bar and menu on entry and exit. A cancel returns at once, leaving CurrentTask
		/// as "Paused." and the menu as paused.
		/// </summary>
		void PauseCheck()
		{
			if (PauseBuild)
			{
				string savedTask;
				savedTask = CurrentTask;
				CurrentTask = "Paused.";

				GUI.FHStatusBarInfo fsbi = new GUI.FHStatusBarInfo();

				fsbi.Mode = GUI.FHStatusBarMode.Paused;
				
				if (UpdateStatusBar!=null)
				{
					UpdateStatusBar.Invoke(this,fsbi);
				}

				if (UpdateIndexingMenu!=null)
				{
					UpdateIndexingMenu.Invoke(this,GUI.IndexingMode.Paused);
				}

				while(PauseBuild)
				{
					if (Constants.CancelBuild)
					{
						return;
					}

					Thread.Sleep(1500);
				}

				if (UpdateIndexingMenu != null)
				{
					UpdateIndexingMenu.Invoke(this,GUI.IndexingMode.Indexing);
				}

				CurrentTask = savedTask;
			}
		}
	}
}
