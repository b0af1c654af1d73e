using System;

namespace Evbedex
{
	public class EfsUtil
	{
		public static void LTBA(long Value, byte[] Array, int Offset)
		{
			for(int x=0;x<8;x++)
				Array[7-x+Offset] = (byte)((Value & ((long)0xff<<(x<<3)))>>(x<<3));
		}

		public static long BATL(byte[] Value, int Offset)
		{
			long retval=0;
			for(int x=0;x<8;x++)
				retval |= (long)Value[7-x+Offset]<<(x<<3);
			return retval;
		}
		
		//converts an integer into a big-endian byte array.
		public static void ITBA(int Value, byte[] Array, int Offset)
		{
			for(int x=0;x<4;x++)
				Array[3-x+Offset] = (byte)((Value & (0xff<<(x<<3)))>>(x<<3));
		}

		//converts a big-endian byte array back into an integer.
		public static int BATI(byte[] Value, int Offset)
		{
			int retval=0;
			for(int x=0;x<4;x++)
				retval |= Value[3-x+Offset]<<(x<<3);
			return retval;
		}

		//returns the negated value of a long built from two random numbers
		public static long RNL()
		{
			long retval = Efs.RandomNumbers.Next();
			retval |= (long)Efs.RandomNumbers.Next()<<32;
			return (-retval);
		}

		public static long RL()
		{
			long retval = Efs.RandomNumbers.Next();
			retval |= (long)Efs.RandomNumbers.Next()<<32;
			return (retval);
		}
	}
}
