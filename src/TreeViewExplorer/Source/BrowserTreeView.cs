/*
 * View modes for the folder browser and a combinable set of drive kinds.
 */
using System;
using System.IO.IsolatedStorage;
using System.Windows.Forms;
using System.Management;

namespace TreeViewExplorer.Source
{
	#region Type definitions
	
	public enum FolderBrowserViews
	{
		Explorer = 0,
		SingleChecked = 1,
		RecursiveChecked = 2
	}
	
	/// <summary>
	/// These bit values differ from the LogicalDriveType codes, so convert by name rather than by
	/// casting.
	/// </summary>
	[Flags]
	public enum DriveTypes
	{
		NoRootDirectory = 0x00000001,
		RemovableDisk = 0x00000002,
		LocalDisk = 0x00000004,
		NetworkDrive = 0x00000010,
		CompactDisc = 0x00000020,
		RAMDisk = 0x00000040
	}
	#endregion
}
