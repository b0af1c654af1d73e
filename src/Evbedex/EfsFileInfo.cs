/*
 * Snapshots one file's number, length, location and existence flag. The source is a given
 * descriptor, a lookup by number, or a fresh unallocated entry with the next free number. Fields
 * are copied at construction, so later changes to the descriptor are not reflected here.
 */
using System;

namespace Evbedex
{
	public class EfsFileInfo
	{
		private Efs m_Efs;
		private int m_Num;
		private long m_Length;
		private bool m_Exists;
		private long m_Location;
		private EfsFileDescriptor m_Efd;

		public EfsFileInfo(Efs efs, EfsFileDescriptor efd)
		{
			m_Efs = efs;
			m_Num = efd.Number;
			m_Length = efd.Length;
			m_Location = efd.Position;
			m_Exists = (efd.Flags & EfsFileDescriptor.EXISTS) == EfsFileDescriptor.EXISTS;
			m_Efd = efd;
		}

		public EfsFileInfo(Efs efs, int FileNum)
		{
			m_Efs = efs;
			long bl;
			m_Efd = this.Efs.Lookup(FileNum, out bl);
			

			if(m_Efd != null)
			{
				// A descriptor that is not Valid may hold filler bytes, so the requested number is
				// kept instead of its stored one.
				if(m_Efd.Valid==false)
					m_Num = FileNum;
				else m_Num = m_Efd.Number;


				m_Length = m_Efd.Length;
				m_Location = m_Efd.Position;
				m_Exists = (m_Efd.Flags & EfsFileDescriptor.EXISTS) == EfsFileDescriptor.EXISTS;
			}
			else
			{
				m_Num = FileNum;
				m_Length = 0;
				m_Location = 0;
				m_Exists = false;
			}
		}

		public EfsFileInfo(Efs efs)
		{
			m_Efs = efs;
			m_Num = efs.GetNextFreeNumber();
			m_Length = 0;
			// Location -1 with no descriptor marks an entry without storage, so Allocated reports
			// false.
			m_Location = -1;
			m_Exists = false;
		}

		public void Delete()
		{
		}
		
		//public properties
		public Efs Efs
		{
			get { return m_Efs; }
		}

		public int Num
		{
			get { return m_Num;}
		}

		public long Length
		{
			// TrueLength includes the resource fork header at the start of the data; this reports
			// only the bytes after it.
			get { return m_Length - Efs.RESOURCE_FORK_SIZE; }
		}

		/* Includes the header bytes in the length. */
		public long TrueLength
		{
			get { return m_Length; }
			set { m_Length = value; }
		}

		public bool Exists
		{
			get { return m_Exists; }
		}

		public long Location
		{
			get { return m_Location; }
		}

		public bool Allocated
		{
			get { return m_Exists || m_Location > 0; }
		}

		public EfsFileDescriptor FileDescriptor
		{
			get { return m_Efd; }
		}

		public bool Readable
		{
			get 
			{
				// Readable only if the file exists and is not the one Efs is currently writing.
				if(m_Efs.WritingFile != m_Num && m_Exists)
					return true;
					return false;
			}
		}
	}
}
