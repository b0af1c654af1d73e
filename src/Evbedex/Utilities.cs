/*
 * Helpers for sizes and disk space, plus a lock-protected counter. Byte counts are formatted with
 * K, M or G suffixes. Free space is read through WMI's Win32_LogicalDisk, and the files in the
 * application data folder named in the current user's registry are summed.
 */
using System;
using System.Management;
using System.IO;

namespace Evbedex
{
	public class Utilities
	{
		public Utilities()
		{
		}

        public static string GetKMGString(long i)
        {
            double tmp;
            char c;

            // The thresholds are strict, so exactly 1048576 prints as 1024K and 1572864 as 1.5M. K
            // values get no decimals; M and G values get one.
            if (i > 1073741824) //G
            {
                tmp = (double)i / (double)1073741824;
                c = 'G';
            }
            else if (i > 1048576) //M
            {
                tmp = (double)i / (double)1048576;
                c = 'M';
            }
            else //K
            {
                tmp = (double)i / (double)(1024);
                c = 'K';
            }

            string format;
            
            if (c == 'K')
            {
                format = "{0:f0}" + c;
            }
            else
            {
                format = "{0:f1}" + c;
            }

            return String.Format(format, tmp);
        }

		public static UInt64 GetFreeDiskSpace(char drive)
		{
            // Asks WMI for the Win32_LogicalDisk instance whose DeviceID is the drive letter
            // followed by a colon, and reads its FreeSpace property.
            ManagementObject lDisk = new ManagementObject("win32_logicaldisk.deviceid=\"" + drive + ":\"");
            lDisk.Get();
            UInt64 freespace;
            freespace = (UInt64)lDisk["FreeSpace"];
            lDisk.Dispose();
            return freespace;
		}

        public static bool SufficientDiskSpace(char drive, UInt64 totalSize)
        {
            UInt64 freespace = GetFreeDiskSpace(drive);
            // Requires free space of at least 1.5 times the request and at least 50,000,000 bytes:
            // a 100,000,000-byte request needs 150,000,000 bytes free.
            if (freespace < totalSize * 1.5 || freespace < 50 * 1000 * 1000) // 50 MB number pulled out of thin air
            {
                return false;
            }
            else
            {
                return true;
            }
        }

        // returns the size of all files residing in the directory specified in the registry
        public static UInt64 GetApplicationDataUsage()
        {
            Microsoft.Win32.RegistryKey RegKey = Microsoft.Win32.Registry.CurrentUser.OpenSubKey("Software\\MidaDor\\MidaDorSearch");
            DirectoryInfo di = new DirectoryInfo((string)RegKey.GetValue("ApplicationData") + @"\");
            RegKey.Close();

            UInt64 size = 0;

            // Only files directly in the folder are counted, not subfolders. A file whose length
            // cannot be read is skipped.
            FileInfo[] info = di.GetFiles();
            foreach (FileInfo i in info)
            {
                try{size += (ulong)i.Length;}
                catch{}
            }
            return size;
        }
    }

    /// <summary>
    /// Simple thread-safe atomic counter class.
    /// </summary>
    public class AtomicCounter
    {
        private int count;

        public AtomicCounter()
        {
            count = 0;
        }

        public int Count { get { return count; } }

        public int Inc()
        {
            return Inc(1);
        }

        /// <summary>
        /// The add and the read-back happen under one lock, so the returned value includes this
        /// call's change even while other threads update the counter.
        /// </summary>
        public int Inc(int i)
        {
            lock (this)
            {
                count += i;
                return count;
            }
        }

        public int Dec()
        {
            return Dec(1);
        }

        public int Dec(int i)
        {
            lock (this)
            {
                count -= i;
                return count;
            }
        }
    }
}
