namespace Evbedex
{
	using System;
	
	public class FolderData
		{
			public string Pathname;
			public int TotalFiles;
			public int SupportedFiles;
			public int ListedFiles;
			
			public int IndexedFiles;
			public int AbandonedFiles;
			
			public bool OnLine;
		
			public FolderData()
			{
			}
			
			public bool Contains(string s)
			{
				// Chcek if indexed file belongs to the folder: its path goes on from the folder's at a separator.
				string folder = this.Pathname.ToLower().TrimEnd('\\', '/');
				s = s.ToLower();
				// Folder "C:\Docs\" matches "c:\docs" and "c:\docs\a.txt" but not
				// "c:\docsx\a.txt".
				return s.StartsWith(folder) && (s.Length == folder.Length || s[folder.Length] == '\\' || s[folder.Length] == '/');
			}
		}
		
		public class Folders
		{
			/// <summary>
			/// Slots start null; fill every one before calling Contain or GetFolderData, which
			/// dereference each slot.
			/// </summary>
			public FolderData[] folderData;
			
			private bool scanning;
				
			//
			// Constructor.
			//
			public Folders(int i)
			{
				// Creates an empty dataset.
				this.folderData = new FolderData[i];
				
				// Allows for data collection on files.
				this.scanning = true;
			}	
				
			//
			// Properties.
			//
			public int Count
			{
				get {
					return this.folderData.Length;
				}
			}
			
			public FolderData this[int i]
			{
				get {
					return this.folderData[i];
				}
				set {
					this.folderData[i] = value;
				}
			}
			
			public bool Scanning
			{
				get {
					return this.scanning;
				}
				set {
					this.scanning = value;
				}
			}
	
			//
			// Methods.
			//
			public bool Contain(string path)
			{
				// Check all data sets.
				for(int i=0; i < this.Count; i++)
				{
					// Check the file.
					if (this.folderData[i].Contains(path))
						return true;
				}
				
				return false;
			}
			
			/// <summary>
			/// The first match in array order wins, so an earlier parent folder hides a nested one
			/// listed later; null when none matches.
			/// </summary>
			public FolderData GetFolderData(string path)
			{
				for(int i=0; i < this.Count; i++)
				{
					if (this.folderData[i].Contains(path))
						return this.folderData[i];
				}
				
				return null;
			}
		}
		
		public class BuildNumber
		{
			public static string Build = "181";
		}
}   
