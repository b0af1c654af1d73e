/*
 * Sequential reader and writer over one stored file, passing absolute offsets to Efs. Each keeps
 * currentPos relative to the file's Location, and the first RESOURCE_FORK_SIZE bytes form a
 * resource fork hidden from Position and Length. Call Open, then read or write, then Close to
 * release the number registered with OpenFile. The writer only creates new files and fills the
 * fork with random bytes on open. ReadResource and WriteResource address the fork directly.
 */
using System;
using System.IO;

namespace Evbedex
{
	public class EfsStreamReader	{
		private Efs efs;
		private EfsFileInfo fInfo;
		private bool streamOpen;
		private long currentPos;

		public EfsStreamReader(Efs EFS)
		{
			this.efs = EFS;
			streamOpen = false;
		}

		public bool Open(int fileNum)
		{
			return Open(new EfsFileInfo(efs, fileNum));
		}

		public bool Open(EfsFileInfo fileInfo)
		{
			EfsFileDescriptor efd = fileInfo.FileDescriptor;

			if(efd == null)
				return false;

			fInfo = new EfsFileInfo(efs, efd);

			if((efd.Flags & EfsFileDescriptor.EXISTS) != EfsFileDescriptor.EXISTS)
				return false;

			currentPos = Efs.RESOURCE_FORK_SIZE;
			efs.OpenFile(fInfo.Num, FileAccess.Read);
			streamOpen = true;
			return true;
		}

		
		public void Close()
		{
			if(fInfo != null)
				efs.CloseFile(fInfo.Num);

			streamOpen = false;
		}
	
		public string ReadLine()
		{
			string s = "";

			if(!streamOpen)
				throw new System.IO.IOException("Attempting to read from a stream which is not open.");

			// Location + TrueLength is the absolute end of the file; the position advances by the
			// count Efs returns.
			currentPos += efs.ReadLine(out s, fInfo.Location + currentPos, fInfo.Location + fInfo.TrueLength);
			return s;
		}

		public int Read(byte[] buff, int offset, int count)
		{
			int r = efs.Read(buff, offset, count, currentPos+fInfo.Location, fInfo.Location+fInfo.TrueLength);
        
			currentPos += (long)r;
			return r;
		}

		public int ReadResource(byte[] buff, int offset, int count, long pos)
		{
			long lastCurrentPos = currentPos;
			// pos counts from the file's start including the fork, and the read stops at the
			// fork's end; the current position is left as it was.
			int r = efs.Read(buff, offset, count, pos+fInfo.Location, fInfo.Location+Efs.RESOURCE_FORK_SIZE);
			currentPos = lastCurrentPos;
			return r;
		}

		public long Position
		{
			get
			{
				return currentPos - Efs.RESOURCE_FORK_SIZE;
			}

			set
			{
				// Accepts 0 to Length inclusive; with a 16-byte fork, setting 10 stores currentPos
				// 26.
				if(value <= fInfo.Length && value >= 0)
					currentPos = value + Efs.RESOURCE_FORK_SIZE;
				else
					throw new System.ArgumentOutOfRangeException("Position", value, "Position value must be between 0 and the length of the file ("
						+fInfo.Length+")");
			}
		}

		public long Length
		{
			get
			{
				return fInfo.Length;
			}
		}
	}

	public class EfsStreamWriter
	{
		private Efs efs;
		private EfsFileInfo fInfo;
		private bool streamOpen;
		private long currentPos;
		private long fdLocation;
		private bool flushDescriptor;

		public EfsStreamWriter(Efs EFS)
		{
			this.efs = EFS;
			fdLocation = -1;
			streamOpen = false;
			flushDescriptor = true;
		}

		public bool Open(int fileNum)
		{
			return Open(new EfsFileInfo(efs, fileNum));
		}

		public bool Open(EfsFileInfo fileInfo)
		{
			EfsFileDescriptor efd = fileInfo.FileDescriptor;

			// Only a missing or not-Valid descriptor can be opened; a valid existing file makes
			// Open return false, so this writer never overwrites one.
			if(efd == null)
				efd = efs.CreateFile(fileInfo.Num, out fdLocation);
			else if(efd.Valid==false)
				efd = efs.CreateFile(fileInfo.Num, out fdLocation);
			else return false;

			fInfo = new EfsFileInfo(efs, efd);
			currentPos = 0;

			efs.OpenFile(fInfo.Num, FileAccess.Write);
			streamOpen = true;

			// The fork is written first through Write, which makes this padding the call that
			// flushes the descriptor.
			byte[] padding = new byte[Efs.RESOURCE_FORK_SIZE];
			
			Efs.RandomNumbers.NextBytes(padding);
			// Raises byte 1 of the fork to 0x20 or above.
			if(padding[1] < 0x20)
				padding[1]+=0x20;
			Write(padding,0,Efs.RESOURCE_FORK_SIZE);

			return true;
		}

		public void Close()
		{
			if(fInfo != null)
				efs.CloseFile(fInfo.Num);

			streamOpen = false;
		}

		public void Write(byte[] buff, int bstart, int blength)
		{
			if(!streamOpen)
			throw new System.IO.IOException("Attempting to write to an EFS stream which is not open.");

			long newLength = fInfo.TrueLength;
			//write the data and update everything.
			int w = efs.Write(fInfo.Num, fInfo.Location, currentPos, ref newLength, buff, bstart, blength, fdLocation, true, flushDescriptor);
			// Only the first Write after construction asks Efs to flush the descriptor.
			flushDescriptor = false;

			fInfo.TrueLength = newLength;
			currentPos += w;
		}

		public void WriteResource(byte[] buff, int bstart, int blength, long pos)
		{
			if(!streamOpen)
			throw new System.IO.IOException("Attempting to write to an EFS stream which is not open.");

			long pCurrentPos = currentPos;
			long newLength = fInfo.TrueLength;

			// Writes at pos with both flags false; the new length and count are discarded, so
			// TrueLength and currentPos stay unchanged.
			efs.Write(fInfo.Num, fInfo.Location, pos, ref newLength, buff, bstart, blength, fdLocation, false, false);
			currentPos = pCurrentPos;
		}

		public void Write(string s)
		{
			if(!streamOpen)
				throw new System.IO.IOException("Attempting to write to an EFS stream which is not open.");

			long newLength = fInfo.TrueLength;
			int w = efs.Write(fInfo.Num, fInfo.Location, currentPos, ref newLength, s, fdLocation);
			
			fInfo.TrueLength = newLength;
			currentPos += w;
		}

		public void WriteLine(string s)
		{
			if(!streamOpen)
				throw new System.IO.IOException("Attempting to write to an EFS stream which is not open.");

			long newLength = fInfo.TrueLength;
			int w = efs.WriteLine(fInfo.Num, fInfo.Location, currentPos, ref newLength, s, fdLocation);

			fInfo.TrueLength = newLength;
			currentPos += w;
		}
	}
}
