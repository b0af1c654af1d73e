/*
 * Wraps one table entry, an 8-byte big-endian pointer read and written through EfsUtil. An entry
 * is Valid only with a positive pointer, and GetRandBytes writes a negated random pointer for
 * filler entries.
 */
namespace Evbedex
{
	public class EfsTableEntry
	{
		long pointer;
		
		public EfsTableEntry(long Pointer)
		{
			pointer = Pointer;
		}

		public EfsTableEntry(byte[] ETEBytes, int Offset)
		{
			pointer = EfsUtil.BATL(ETEBytes, Offset);
		}

		public byte[] GetBytes()
		{
			byte[] bytes = new byte[Efs.TABLE_ENTRY_SIZE];
			EfsUtil.LTBA(pointer, bytes, 0);
			return bytes;
		}

		public static byte[] GetRandBytes()
		{
			byte[] Bytes = new byte[Efs.TABLE_ENTRY_SIZE];
			EfsUtil.LTBA(EfsUtil.RNL(), Bytes, 0);
			return Bytes;
		}

		public long Pointer
		{
			get { return pointer; }
		}

		public bool Valid
		{
			get { return pointer > 0; }
		}
	}
}
