using System;
using System.IO;
using System.Collections;

namespace PdfTools
{
	public class LZWFilterStream : FilterStream
	{
		private class LZWInputStream : Stream
		{
			private class LZWTableEntry
			{
				private byte thisValue;
				private LZWTableEntry prevEntry;

				// sometimes we change the length of this entry
				// by adding a char from next (lookahead for
				// insert into the table) -- so, this cache
				// sometimes needs to be invalidated
				private int cachedLength;
				private byte[] cachedValue;

				public LZWTableEntry()
				{
					thisValue = 0;
					prevEntry = null;
					cachedLength = -1;
					cachedValue = null;
				}

				public LZWTableEntry(byte Value, LZWTableEntry PrevEntry)
				{
					thisValue = Value;
					prevEntry = PrevEntry;
					cachedLength = -1;
					cachedValue = null;
				}

				/// <summary>
				/// The cached array is shared by every read of this entry, so callers must copy it
				/// before changing it, as the next-slot case does.
				/// </summary>
				public byte[] GetValue()
				{
					if (cachedValue == null) {
						cachedValue = new byte[GetLength()];
						cachedValue = GetValue(cachedValue);
					}
					return cachedValue;
				}

				/// <summary>
				/// The prefix chain fills the leading bytes and this entry writes the last one;
				/// recursion depth equals the string length.
				/// </summary>
				private byte[] GetValue(byte[] input)
				{
					if (prevEntry != null)
						input = prevEntry.GetValue(input);
					input[GetLength() - 1] = thisValue;

					return input;
				}

				private int GetLength()
				{
					if (cachedLength < 0) {
						int length = 1;
						if (prevEntry != null)
							length += prevEntry.GetLength();

						cachedLength = length;
					}
					return cachedLength;
				}
			}

			private const int BUFFER_SIZE = 4096;
			private const int CLEAR_TABLE = 256;
			private const int EOD = 257;
			private const int MAX_CODES = 4096;

			private Stream stream;

			private byte[] decodedBuff;
			private int decodedBuffPos;

			private byte[] buff;
			private int buffPos;
			private byte bitBuff;
			private int bitsLeftInBuffer;
			private int buffSize;

			private ArrayList translation;
			private int codeSize;
			private int nextCode;
			private int oldCode;
			private byte character;

			public LZWInputStream(Stream s)
			{
				stream = s;

				buff = new byte[BUFFER_SIZE];
				decodedBuffPos = -1;
				buffPos = 0;
				bitsLeftInBuffer = 0;
				buffSize = -1;

				translation = new ArrayList(BUFFER_SIZE);
				ClearTable();
				return;
			}

			private void ClearTable()
			{
				translation.Clear();

				// preload the 8-bit table
				for (int x = 0; x <= 255; x++) {
					translation.Insert(x, new LZWTableEntry((byte)x, null));
				}
				// Placeholders keep indices 256 and 257 taken so new codes start at 258.
				translation.Insert(CLEAR_TABLE, new LZWTableEntry(0, null));
				translation.Insert(EOD, new LZWTableEntry(0, null));

				nextCode = 258;
				codeSize = 9;
				character = 0;

				oldCode = -1;
			}

			public override int Read(byte[] buff, int offset, int count)
			{
				int ret;
				int x;
				for (x = 0; x < count; x++) {
					ret = ReadByte();

					if (ret < 0)
						break;

					buff[x + offset] = (byte)ret;
				}

				return x;
			}

			public override int ReadByte()
			{
				LZWTableEntry entry, oldEntry;
				int input;

				// don't grab a new code until we're out of the
				// decoded bytes
				if (decodedBuff != null && decodedBuff.Length > decodedBuffPos) {
					return decodedBuff[decodedBuffPos++];
				}

				// bump up the code size when appropriate
				if (nextCode >= 2047) // out of 12-bit code space
					codeSize = 12;
				else if (nextCode >= 1023)  // out of 11-bit code space
					codeSize = 11;
				else if (nextCode >= 511)   // out of 10-bit code space
					codeSize = 10;

				input = GetLZWCode();

				if (input == CLEAR_TABLE) {
					ClearTable();
					// The code after a clear is read at 9 bits because ClearTable resets the
					// width.
					input = GetLZWCode();
				}

				if (input == EOD)
					return -1;

				if (input < 0)
					return -1;

				// a code not yet in the table is only valid when it is
				// the next one to be added and a previous code exists
				if (input > translation.Count || (input == translation.Count && oldCode < 0))
					return -1;

				decodedBuffPos = 0;

				if (input < translation.Count) {
					entry = (LZWTableEntry)translation[input];
					decodedBuff = entry.GetValue();
				}
				else {
					// A code equal to the next table slot is only possible as the previous string
					// plus its own first byte; character still holds that first byte here.
					entry = (LZWTableEntry)translation[oldCode];
					decodedBuff = entry.GetValue();
					byte[] newDecodedBuff = new byte[decodedBuff.Length + 1];
					decodedBuff.CopyTo(newDecodedBuff, 0);
					newDecodedBuff[decodedBuff.Length] = character;
					decodedBuff = newDecodedBuff;
				}

				// This first byte completes the entry for the previous code, and is kept for the
				// next-slot case above.
				character = decodedBuff[0];

				// No entry is added after a clear, since there is no previous code, and the table
				// stops growing at 4096 codes.
				if (oldCode >= 0 && nextCode < MAX_CODES)
				{
					oldEntry = (LZWTableEntry)translation[oldCode];
					translation.Insert(nextCode++, new LZWTableEntry(character, oldEntry));
				}

				oldCode = input;

				return decodedBuff[decodedBuffPos++];
			}

			public override bool CanRead
			{
				get { return true; }
			}
			public override bool CanWrite
			{
				get { return false; }
			}
			public override bool CanSeek
			{
				get { return false; }
			}

			public override void Flush()
			{
			}

			public override long Length
			{
				get { return stream.Length; }
			}
			public override long Position
			{
				get { return stream.Position; }
				set {}
			}

			public override void SetLength(long len)
			{
			}

			public override void Write(byte[] ary, int offset, int count)
			{
			}

			public override long Seek(long pos, SeekOrigin orig)
			{
				// we can't really seek here-- should throw
				// not sure if i want to define an exception
				// though -- be like .NET, just return -1
				return -1;
			}

			private int GetLZWCode()
			{
				int code = 0;

				// grab <codeSize> bits from our input stream,
				// byte my byte
				for (int x = 0; x < codeSize; x++) {
					// get next byte
					if (buffPos >= buffSize) {
						// buffSize starts at -1 so the first call always fills the buffer.
						buffSize = stream.Read(buff, 0, BUFFER_SIZE);
						buffPos = 0;
					}
					if (buffSize <= 0)
						return -1;

					if (bitsLeftInBuffer <= 0) {
						bitBuff = buff[buffPos++];
						bitsLeftInBuffer = 8;
					}

					code <<= 1;
					code |= (bitBuff >> (bitsLeftInBuffer - 1) & 1);
					bitsLeftInBuffer--;
				}

				return code;
			}
		}

		public LZWFilterStream(Stream s) : base(null)
		{
			Input = new LZWInputStream(s);
		}

		public override int PeekByte()
		{
			int ret;
			if (BuffAvail()) {
				ret = BuffPeek();
			}
			else {
				// The peeked byte is put back so the next ReadByte returns it.
				ret = Input.ReadByte();
				BuffInsert(ret);
			}

			return ret;
		}

		public override int ReadByte()
		{
			int ret;
			if (BuffAvail()) {
				ret = BuffRemove();
			}
			else {
				ret = Input.ReadByte();
			}

			return ret;
		}

		public override int Read(byte[] buff, int offset, int count)
		{
			return base.Read(buff, offset, count);
		}
    }
}
