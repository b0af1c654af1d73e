/*
 * Bit flags for a file entry; members combine with bitwise OR.
 */
namespace Evbedex {
	public enum EfsFileFlags {
		Exists = 0x1,
		NextIsTable = 0x2
	}
}
