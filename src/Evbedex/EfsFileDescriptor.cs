/*
 * Holds one file descriptor record and converts it to and from its 25-byte stored form. The layout
 * is a 4-byte number at offset 0, an 8-byte position at 4, an 8-byte length at 12, one flag byte
 * at 20 and a 4-byte next-file value at 21, all big-endian through EfsUtil. A descriptor is Valid
 * only when its position is above zero. Flag bits record whether the file exists and whether the
 * next value points at a table.
 */
using System;

namespace Evbedex
{
	public class EfsFileDescriptor
	{
		public const byte EXISTS = 0x01;
		public const byte NEXTISTABLE = 0x02;

		/// <summary>
		/// Equals the field widths 4+8+8+1+4; GetBytes and the byte-array constructor both rely on
		/// this layout.
		/// </summary>
		public const int SIZE = 25;
		public const bool DESCRIPTOR_POSITION = false;
		public const bool NEXT_FILE = true;
		public const bool NONE = false;
		public const int INVALID = -1;

		int number;
		long position;
		long length;
		byte flags;
		int nextFile;

		public EfsFileDescriptor (int Number, long Position, long Length, byte Flags, int NextFile)
		{
			number = Number;
			position = Position;
			length = Length;
			flags = Flags;
			nextFile = NextFile;
		}

		//Converts a file descriptor block into an EFD object.
		public EfsFileDescriptor (byte[] EFDBytes, int Offset)
		{
			number = 0; position = 0; length = 0; flags = 0; nextFile = 0;
			// Reads SIZE bytes from Offset onward, so Offset + 25 must not pass the end of the
			// array.
			number = EfsUtil.BATI(EFDBytes, Offset);
			position = EfsUtil.BATL(EFDBytes, 4 + Offset);
			length = EfsUtil.BATL(EFDBytes, 12 + Offset);
			flags = EFDBytes[20+Offset];
			nextFile = EfsUtil.BATI(EFDBytes, 21+Offset);
		}

		public EfsFileDescriptor (EfsFileDescriptor efd)
		{
			number = efd.number;
			position = efd.position;
			length = efd.length;
			flags = efd.flags;
			nextFile = efd.nextFile;
		}

		public EfsFileDescriptor()
		{
			number = 0;
			position = 0;
			length = 0;
			flags = 0;
			nextFile = 0;
		}

		//Converts the file descriptor contents back into a byte array.
		public byte[] GetBytes()
		{
			byte[] bytes = new byte[SIZE];

			EfsUtil.ITBA(number, bytes, 0);
			EfsUtil.LTBA(position, bytes, 4);
			EfsUtil.LTBA(length, bytes, 12);
			bytes[20] = flags;
			EfsUtil.ITBA(nextFile, bytes, 21);

			return bytes;
		}

		//Retrieves an array of random bytes for an unused file descriptor.
		public static byte[] GetRandBytes()
		{
			byte[] retval = new byte[SIZE];

			// Random bytes fill every field, then the position is replaced by a negated random
			// long, so with non-negative random parts the position is zero or below and Valid
			// reports false.
			Efs.RandomNumbers.NextBytes(retval);
			EfsUtil.LTBA(EfsUtil.RNL(),retval, 4);
			return retval;
		}

		//properties

		public int NextFile
		{
			get
			{
				// A descriptor without a positive position reports INVALID (-1) instead of its
				// stored link.
				if(this.Valid) return nextFile;
				else return INVALID;
			}

			set
			{
				nextFile = value;
			}
		}

		public int Number
		{
			get { return number; }
		}

		public long Position
		{
			get { return position; }
			set { position = value; }
		}

		public long Length
		{
			get { return length; }
		}

		public byte Flags
		{
			get { return flags; }
		}
		
		public bool Deleted
		{
			get 
			{
				if((flags & EXISTS) == EXISTS)
					return false;
				else return true;
			}
			set
			{
				if(value == false)
					flags |= EXISTS;
				else flags &= unchecked((byte)~EXISTS);
			}
		}

		public bool NextIsTable
		{
			get 
			{
				if((NEXTISTABLE & flags) == NEXTISTABLE)
					return true;
				else return false;
			}

			set
			{
				if(value == true)
					flags |= NEXTISTABLE;
				else flags &= unchecked((byte)~NEXTISTABLE);
			}
		}

		public bool Valid
		{
			get { return position > 0; }
		}

		// Gets the number of blocks/chunks this file has
		public long Blocks
		{
			get
			{
				// Ceiling division: with a block size of 512, a length of 1000 gives 1 + 1 = 2
				// blocks, 1024 gives exactly 2, and 0 gives 0.
				if(length % Efs.STORAGE_BLOCK != 0)
					return length / Efs.STORAGE_BLOCK + 1;
				else return length / Efs.STORAGE_BLOCK;
			}
		}

		// Gets the number of bytes taken up by this file's blocks
		public long AllocatedSize
		{
			get
			{
				return Blocks * Efs.STORAGE_BLOCK;
			}
		}
		 
	}
}
