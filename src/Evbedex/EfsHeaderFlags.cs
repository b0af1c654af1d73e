/*
 * Header state bits; each member is a distinct bit, so several combine.
 */
namespace Evbedex {
	public enum EfsHeaderFlags {
		Writing = 0x01,
		Compressing = 0x02,
		MovingFile = 0x04,
		MovingTable = 0x08
	}
}
