/*
 * Drive kinds numbered 0 to 6, matching the Windows logical disk DriveType codes.
 */
namespace Evbedex {
	public enum LogicalDriveType {
		Unknown = 0,
		NoRootDirectory = 1,
		RemovableDisk = 2,
		LocalDisk = 3,
		NetworkDrive = 4,
		CompactDisc = 5,
		RAMDisk = 6
	}
}
