// Stand-in for System.Management (WMI), which Mono does not implement. It answers the two Win32_LogicalDisk
// questions the program asks (LogicalDrives and Utilities.GetFreeDiskSpace) from this machine's drives,
// read through System.IO.DriveInfo. Only the members the program calls are here.
using System;
using System.Collections;
using System.IO;
using System.Text.RegularExpressions;

namespace System.Management
{
    /// <summary>
    /// A Win32_LogicalDisk instance: deviceid, drivetype, configmanagererrorcode and freespace of one drive.
    /// </summary>
    public class ManagementObject : IDisposable
    {
        private Hashtable properties = new Hashtable(StringComparer.OrdinalIgnoreCase);
        private string deviceID;

        // path as in win32_logicaldisk.deviceid="C:"
        public ManagementObject(string path)
        {
            deviceID = Regex.Match(path, "deviceid=\"([^\"]*)\"", RegexOptions.IgnoreCase).Groups[1].Value;
        }

        internal ManagementObject(DriveInfo drive)
        {
            Read(drive);
        }

        public void Get()
        {
            Read(new DriveInfo(deviceID.TrimEnd(':')));
        }

        private void Read(DriveInfo drive)
        {
            // WMI names a drive without its trailing separator: C: ; a Unix mount point keeps its own name: /
            properties["DeviceID"] = drive.Name.Length > 1 ? drive.Name.TrimEnd('\\', '/') : drive.Name;
            // System.IO.DriveType numbers its kinds as Win32_LogicalDisk.DriveType does
            properties["DriveType"] = (uint)drive.DriveType;
            // 0: working properly; 24: not present (no medium, not mounted)
            properties["ConfigManagerErrorCode"] = drive.IsReady ? 0u : 24u;
            properties["FreeSpace"] = drive.IsReady ? (object)(ulong)drive.TotalFreeSpace : null;
        }

        public object this[string propertyName]
        {
            get { return properties[propertyName]; }
        }

        public void Dispose()
        {
        }
    }

    public class ManagementObjectCollection : IEnumerable
    {
        internal ArrayList objects = new ArrayList();

        public IEnumerator GetEnumerator()
        {
            return objects.GetEnumerator();
        }
    }

    /// <summary>
    /// Runs a "SELECT * FROM Win32_LogicalDisk WHERE drivetype = N OR ..." query over this machine's drives.
    /// </summary>
    public class ManagementObjectSearcher
    {
        private string query;

        public ManagementObjectSearcher(string queryString)
        {
            query = queryString;
        }

        public ManagementObjectCollection Get()
        {
            ArrayList types = new ArrayList();
            foreach (Match m in Regex.Matches(query, @"drivetype\s*=\s*(\d+)", RegexOptions.IgnoreCase))
                types.Add(uint.Parse(m.Groups[1].Value));
            ManagementObjectCollection result = new ManagementObjectCollection();
            Hashtable seen = new Hashtable();
            foreach (DriveInfo drive in DriveInfo.GetDrives())
            {
                ManagementObject mo = new ManagementObject(drive);
                // a mount point listed twice is one logical disk
                if ((types.Count == 0 || types.Contains(mo["DriveType"])) && !seen.Contains(mo["DeviceID"]))
                {
                    seen.Add(mo["DeviceID"], null);
                    result.objects.Add(mo);
                }
            }
            return result;
        }
    }
}
