namespace Evbedex
{
    using System;
    using System.IO;
    using System.Collections;

    using System.Management;

    /// <summary>
    /// Classifies logical drives according to type and provides methods for querying their availablity.
    /// </summary>
    public class LogicalDrives {
        private Hashtable table;

        public LogicalDrives () {
            table = new Hashtable ();

            // populates logical drives table
            ManagementObjectSearcher searcher = new ManagementObjectSearcher( "SELECT * FROM Win32_LogicalDisk WHERE drivetype = 0 OR drivetype = 1 OR drivetype = 3 OR drivetype = 4 OR drivetype = 5 OR drivetype = 6");
            // Type 2 is not queried, so those drives never enter the table: Lookup gives null for
            // them and OnLine reports them offline.
            ManagementObjectCollection moc = searcher.Get();
            LogicalDriveInfo ldi;
            foreach(ManagementObject mo in moc) {
                // Convert.ToUInt32 turns a null property into 0, so a drive without an error code
                // counts as online.
                ldi = new LogicalDriveInfo((string) mo["deviceid"], Convert.ToUInt32(mo["drivetype"]), Convert.ToUInt32(mo["configmanagererrorcode"]));
                // Hashtable.Add throws if WMI returns the same device ID twice.
                table.Add (ldi.DeviceID, ldi);
            }
        }

        /// <summary>
        /// Returns information about the logical drive associated with the given path.
        /// </summary>
        /// <param name="path">Valid UNC or non-UNC path.</param>
        /// <returns>Instance of LogicalDriveInfo, if any, otherwise null.</returns>
        public LogicalDriveInfo Lookup (string path) {
            // UNC paths ("\\server\share") match neither branch and give null, so they are
            // reported offline and never paused.
            if (System.Text.RegularExpressions.Regex.IsMatch (path, "^[A-Za-z]:")){
                // nonUNC path here
                string deviceID = path.Substring (0, 2).ToUpper ();     // WMI names drives in capitals: C:
                if (table.Contains (deviceID)) {
                    // For "/", the Hashtable indexer gives null when there is no such key, so
                    // Lookup stays null instead of throwing.
                    return (LogicalDriveInfo) table [deviceID];
                }
                return null;
            }
            else if (path.StartsWith ("/")) return (LogicalDriveInfo) table ["/"];
            else return null;
        }

        /// <summary>
        /// Indicates whether the drive associated with the given path is online.
        /// </summary>
        /// <param name="path">Valid UNC or non-UNC path.</param>
        /// <returns>true if the drive is online, otherwise false.</returns>
        public bool OnLine (string path) {
            LogicalDriveInfo ldi = Lookup (path);
            if (ldi == null) return false;
            else return ldi.OnLine;
        }

        /// <summary>
        /// Delays access according to drive type
        /// </summary>
        /// <param name="path">Path to be checked</param>
        public void NetworkAccessPause(string path)
        {
            LogicalDriveInfo ldi = this.Lookup(path);
            if (ldi == null)
            {
                return;
            }

            // Only network drives pause, and only for a positive delay; zero or a negative value
            // means no pause.
            if (ldi.DriveType == LogicalDriveType.NetworkDrive && FHMain.IndexNetworkAccessDelayMsec > 0)
            {
                System.Threading.Thread.Sleep(FHMain.IndexNetworkAccessDelayMsec);
            }
        }

    }


    /// <summary>
    /// Describes a logical drive.
    /// </summary>
    public class LogicalDriveInfo {
        private string deviceID;
        private LogicalDriveType driveType;
        private bool onLine;
        private uint errorCode;

        public LogicalDriveInfo (string deviceid, uint drivetype, uint errorcode) {
            deviceID = deviceid;
            // The cast does not check that the number is a defined member of LogicalDriveType.
            driveType = (LogicalDriveType) drivetype;
            errorCode = errorcode;
            onLine = (errorCode == 0);
        }


        /// <summary>
        /// Reads the logical drive device ID, e.g. C:
        /// </summary>
        public string DeviceID {
            get {return deviceID;}
        }

        /// <summary>
        /// Reads the drive's type: local, remote, removeable, etc.
        /// </summary>
        public LogicalDriveType DriveType {
            get {return driveType;}
        }

        /// <summary>
        /// Reads true if the logical drive is online, else false.
        /// </summary>
        public bool OnLine {
            get {return onLine;}
        }
    }

}
