/*
 * Wraps one System.Numerics.BigInteger and adds constructors from a long, a radix string and a
 * byte array, along with modular power, masking to int or long, hex output, right shift,
 * subtraction and equality. Every operation works on the inner values and returns a new wrapper,
 * so an instance never changes after it is built.
 */
using System;

namespace Evbedex
{
	/// <summary>
	/// The big integer arithmetic of the registration check (Notes), handed on to
	/// System.Numerics.BigInteger.  Byte arrays are big-endian and unsigned; hex strings are
	/// upper case without leading zeros.
	/// </summary>
	public class BigInteger
	{
		System.Numerics.BigInteger value;

		BigInteger(System.Numerics.BigInteger v)
		{
			value = v;
		}

		public BigInteger(long v)
		{
			value = v;
		}

		public BigInteger(BigInteger bi)
		{
			value = bi.value;
		}

		public BigInteger(string s, int radix)
		{
			value = System.Numerics.BigInteger.Zero;
			foreach (char c in s.ToUpper())
			{
				// Any character outside 0-9 and A-Z gets radix as its digit, so the check below
				// rejects it. For example, "1F" in radix 16 gives 1, then 1*16+15 = 31. An empty
				// string gives zero.
				int digit = c >= '0' && c <= '9' ? c - '0' : c >= 'A' && c <= 'Z' ? c - 'A' + 10 : radix;
				if (digit >= radix)
				{
					throw new FormatException("Invalid digit '" + c + "' for radix " + radix + ".");
				}
				value = value * radix + digit;
			}
		}

		public BigInteger(byte[] data)
		{
			// The array is one byte longer than data and its last byte stays zero, so the
			// little-endian two's complement reading is never negative: {0xFF} becomes
			// {0xFF,0x00}, which is 255, not -1.
			byte[] le = new byte[data.Length + 1];
			for (int i = 0; i < data.Length; i++)
			{
				le[i] = data[data.Length - 1 - i];
			}
			value = new System.Numerics.BigInteger(le);
		}

		public BigInteger modPow(BigInteger exp, BigInteger n)
		{
			return new BigInteger(System.Numerics.BigInteger.ModPow(value, exp.value, n.value));
		}

		public int IntValue()
		{
			// Keeps only the low 32 bits and reinterprets them as signed, so 2^32+5 gives 5 and
			// 0x80000000 gives int.MinValue.
			return (int)(uint)(value & uint.MaxValue);
		}

		public long LongValue()
		{
			return (long)(ulong)(value & ulong.MaxValue);
		}

		public string ToHexString()
		{
			// "X" can put a leading 0 on a positive value (255 gives "0FF"). Trimming removes it,
			// and zero, trimmed to "", is restored as "0".
			string s = value.ToString("X").TrimStart('0');
			return s == "" ? "0" : s;
		}

		public static BigInteger operator >>(BigInteger bi, int shift)
		{
			return new BigInteger(bi.value >> shift);
		}

		public static BigInteger operator -(BigInteger a, BigInteger b)
		{
			return new BigInteger(a.value - b.value);
		}

		public static bool operator ==(BigInteger a, BigInteger b)
		{
			return a.value == b.value;
		}

		public static bool operator !=(BigInteger a, BigInteger b)
		{
			return a.value != b.value;
		}

		public static explicit operator BigInteger(int v)
		{
			return new BigInteger(v);
		}
	}
}
