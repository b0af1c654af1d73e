namespace Evbedex
{
    using System;
    using System.Collections;
    using System.IO;
    using System.Text;

    /// <summary>
    /// Reads an Outlook Express .dbx file. A folder file yields MailFolder objects and a message
    /// file yields MailDescriptor objects; the other iterator returns null.
    /// </summary>
    public class OutlookExpressMailFile : MailFile
    {
        #region constructor & public methods

        public OutlookExpressMailFile (string fileName): base()
        {
            validFile = false;
			
            // these array lists store folder and mail descriptor objects
            this.mailDescriptors = new ArrayList ();
            this.mailDescIndex = 0;
            this.mailFolders = new ArrayList ();
            this.mailFoldersIndex = 0;
			
            this.fileType = 0;
            this.treePointer = 0;
            this.treeEntries = 0;
            this.fileName = fileName;
            this.tree = null;

            // The file is opened here only to check its header. The tree is read on the first Next
            // call.
            ReadDbxFile (fileName);
        }

        #endregion

        #region class methods overriden from abstract classes

        /// <summary>
        /// Filter mailbox messages by extracting the relevant message into an output file
        /// </summary>
        /// <param name="id">Message id for the message to extract from the mailbox</param>
        /// <param name="hint">Hint containing additional information like the message position in the mailbox</param>
        /// <param name="txt2Name">Name of the output file which will contain the extracted message</param>
        /// <returns>True if the message extraction was successful, otherwise false</returns>
        public override bool Filter (string id, string hint, string txt2Name)
        {
            if (!validFile)
                return false;

            uint msgPosition = 0;
            try {
                // The hint is the decimal block position that ReadMailDescriptors stores as each
                // descriptor's hint.
                msgPosition = uint.Parse (hint);
            }
            catch {
                // could not extract message position from the given hint parameter
                // something went wrong and we abort
                return false;
            }

            // The actual size of the message to extract
            int actualMsgLength = 0;
            // Storing the number bytes read from the mailbox file at one time
            int lenRead = 0;
            //Buffer sizeof the buffer used to store the message data
            int bufSize = 528;
            // Buffer to store message data as they are read from the mailbox file
            byte [] buff = new byte [bufSize];
            // Mailbox file to use when reading message data
            using (FileStream mbox = new FileStream (fileName, FileMode.Open, FileAccess.Read))
            // Stream to use when writing the message to output file
            using (StreamWriter outputStream = new StreamWriter (txt2Name, false, System.Text.Encoding.Default)) {
			
                // Every message data in the mailbox file contains a 16 bytes header marker
                // followed by a 16 bytes message header, each of them can span several read iterations
                // sequence: header marker, actual message length, message id are the first 16 bytes of data
                // sequence: message header of length GetUint(4) (security?), Actual Msg Start Offset, Msg Content are the 16 bytes after the first sequence

                if (msgPosition > mbox.Length)
                    return false;

                // Each block holds its own file position at 0, the data length at 8, the next
                // block's position at 12 and the data from 16. A next position of 0 ends the
                // chain.
                while (msgPosition > 0) {
                    // move to the position on the mail box file to read the next set bytes
                    mbox.Seek (msgPosition, SeekOrigin.Begin);
				
                    lenRead = mbox.Read (buff, 0, bufSize);

                    // A block that does not start with its own position ends extraction with
                    // false. The output file may already hold earlier blocks.
                    if (msgPosition != OutlookExpressMailFile.GetUint (buff, 0))
                        return false; // Not sure why this will ever happen !?

                    if (lenRead <= 0)
                        return false; // No message data to process!?

                    // length of the message to be extracted (GetUint(8))
                    actualMsgLength = (int)OutlookExpressMailFile.GetUint (buff, 8);
                    // write msg info to outputstream as string
                    outputStream.Write (System.Text.Encoding.Default.GetString (buff, 16, actualMsgLength));

                    // if the next 4 bytes contains a value > 0 the actual message has to be read along several read iterations till end of message
                    msgPosition = OutlookExpressMailFile.GetUint (buff, 12);
                }
            }

            return true;
        }

        /// <summary>
        /// Clean up after Mailbox processing is complete
        /// </summary>
        public override void Close ()
        {
            // reset our data lists
            this.mailDescriptors.Clear ();
            // The tree stays non-null with emptied lists, so later Next calls return null instead
            // of reading the file again.
            this.mailDescIndex = 0;
            this.mailFolders.Clear ();
            this.mailFoldersIndex = 0;
			
            // clear the tree
            if (tree != null)
                this.tree.Clear ();
        }

        /// <summary>
        /// Returns the next folder object extracted from the mailbox folder file
        /// </summary>
        /// <returns>null if there are no more folders, else MailFolder object is returned</returns>
        public override MailFolder NextMailFolder ()
        {
            // The tree and folder list are built once, on the first call. Later calls only advance
            // mailFoldersIndex.
            if ((this.fileType != FOLDERDB) || (!validFile))
                return null;

            // check if we have already extracted the folders
            if (this.tree == null) {
                // check the necessary folder info was read from the mailbox file
                if ((this.treePointer == 0) || (this.treeEntries == 0))
                    return null;

                // The finally block closes the stream when DbxTree throws on a malformed node. The
                // exception still reaches the caller, and if the constructor threw, tree stays
                // null so the next call tries again.
                FileStream fs = new FileStream (fileName, FileMode.Open, FileAccess.Read);
				
                try {
                    // read the message id list into a tree
                    this.tree = new DbxTree (fs, treePointer, treeEntries);
                    // extract folders from the tree created above
                    this.ReadFolders (fs);
                }
                finally {
                    fs.Close ();
                }
            }

            // find out if we have any folders
            if (mailFoldersIndex < mailFolders.Count)
                return (MailFolder)mailFolders [mailFoldersIndex++];
            else
                return null;
        }


        /// <summary>
        /// Returns the next mail descriptor extracted from the mailbox folder file
        /// </summary>
        /// <returns>null if there are no more mail descriptors, else MailDescriptor object is returned</returns>
        public override MailDescriptor NextMailDescriptor ()
        {
            if ((this.fileType != MESSAGEDB) || (!validFile))
                return null;

            // check if we have already extracted mail descriptor from the file
            if (this.tree == null) {

                // check the necessary folder info was read from the mailbox file
                if ((this.treePointer == 0) || (this.treeEntries == 0))
                    return null;

                // This uses the same one-time build as NextMailFolder, with the message list
                // instead.
                FileStream fs = new FileStream (fileName, FileMode.Open, FileAccess.Read);
				
                try {
                    // read the message id list into a tree
                    this.tree = new DbxTree (fs, treePointer, treeEntries);

                    // extract mail descriptors from the tree created above
                    this.ReadMailDescriptors (fs);
                }
                finally {
                    fs.Close ();
                }
            }

            if (mailDescIndex < mailDescriptors.Count)
                return (MailDescriptor)mailDescriptors [mailDescIndex++];
            else
                return null;
        }

        #endregion

        #region private methods for the OutlookExpressMailFile class

        /// <summary>
        /// Opens a dbx mailbox file a validates its header content
        /// </summary>
        private void ReadDbxFile (string fileName)
        {
            FileStream fs = new FileStream (fileName, FileMode.Open, FileAccess.Read);
            // While validFile is false, Filter returns false and both Next methods return null.
            validFile = ReadHeader (fs);
            fs.Close ();
        }

        /// <summary>
        /// Validate the 4K header in the Outlook Express mailbox file and extract folder information
        /// </summary>
        /// <param name="fs">Mailbox file stream</param>
        /// <returns>True if the header is valid, else returns false</returns>
        private bool ReadHeader (FileStream fs)
        {
            // The header is 4096 bytes, and every multi-byte field in it is read little-endian
            // through GetUint.
            byte [] buff = new byte [4096];
			
            fs.Seek (0, SeekOrigin.Begin);
            fs.Read (buff, 0, 4096);
			
            // first 4 bytes is a marker - we check for this
            if (OutlookExpressMailFile.GetUint (buff, 0) != DBX_MAGIC)
                return false;
			
            // next 4 bytes documents the file type
            this.fileType = OutlookExpressMailFile.GetUint (buff, 4);
            // Any other type code marks the file invalid even when the magic matched.
            if ((this.fileType != MESSAGEDB) && (this.fileType != FOLDERDB))
                return false;
			
            // get the number of entries in the tree/folder
            this.treeEntries = OutlookExpressMailFile.GetUint (buff, 196);
            // get a pointer to the tree
            this.treePointer = OutlookExpressMailFile.GetUint (buff, 228);

            return true;
        }

        /// <summary>
        /// Extracts mail descriptors from the given mailbox file
        /// </summary>
        /// <param name="fs">Mailbox file stream</param>
        private void ReadMailDescriptors (FileStream fs)
        {
            // get the number of entries in the tree
            int treeEntries = this.tree.Count;
			
            // Each tree value is the file position of one message record.
            uint treeValue = 0;
            // loop thru the tree and extract relevant mail descriptors
            for (int i = 0; i < treeEntries; i++) {
                // // retrieve the pointer to the mail descriptor stored in the tree
                treeValue = this.tree.GetValue (i);
                // retrieve the mail descriptor data from the given pointer
                MsgIndexedInfo [] msgInfo = this.GetMsgIndexedInfo (fs, treeValue);

                // create the mail descriptor from the values extracted in the "GetMsgIndexedInfo" method
                // we use temporary variables as we don't know the order in which the data is stored
                // in the 'info' array
                string subject = "";
                // Fields missing from a record keep these defaults. Unfilled array slots have null
                // Data and are skipped.
                string id = "";
                uint msgLength = 0;
                uint msgPointer = 0;
                long msgGmt = 0;
                foreach (MsgIndexedInfo info in msgInfo) {
                    if (info.Data != null) {
                        switch ((int)info.Index) {
                            case (int)MSG_INFO_IDX.Date:
                                msgGmt = (long)info.Data;
                                break;
                            case (int)MSG_INFO_IDX.Length:
                                msgLength = (uint)info.Data;
                                break;
                            case (int)MSG_INFO_IDX.MessageID:
                                id = (string)info.Data;
                                break;
                            case (int)MSG_INFO_IDX.MessagePtr:
                                msgPointer = (uint)info.Data;
                                break;
                            case (int)MSG_INFO_IDX.Subject:
                                subject = (string)info.Data;
                                break;
                        }
                    }
                }

                // The message pointer becomes the hint as a decimal string, which Filter parses
                // back into the first block position.
                OutlookExpressMailDescriptor md = new OutlookExpressMailDescriptor (msgGmt, msgPointer.ToString (), (int)msgLength, id, subject);
                this.mailDescriptors.Add (md);
            }
        }

        /// <summary>
        /// Extract mail descriptors from the given mailbox file
        /// </summary>
        /// <param name="fs">Mailbox file stream</param>
        /// <param name="pointer">File position from which to extract the actual indexed data</param>
        private MsgIndexedInfo [] GetMsgIndexedInfo (FileStream fs, uint pointer)
        {
            // Byte 10 holds the entry count, 4-byte entries start at 12, and the data area follows
            // the entry table. With 5 entries the data area starts at 12 + 5*4 = 32.
            byte [] buffer = new byte [16384];
            // Only supported types take a slot. A record with more than five of them makes
            // SetMsgIndexInfo index past the array.
            MsgIndexedInfo [] info = new MsgIndexedInfo [5];
            int infoIndex = 0;
            int infoPointer = 12;
            byte infoIndexType = 0;
            byte infoCount = 0;
            bool isNull = false;
            uint infoDataIndex = 0;
            int offset = 0;

            // move the file pointer
            fs.Seek (pointer, SeekOrigin.Begin);
            // read a 16kb block into the buffer
            fs.Read (buffer, 0, 16384);

            // get the number of index info for this message
            infoCount = buffer [10];
            // calculate the offset from the given pointer
            offset = 12 + (int)(infoCount << 2);

            // now extract the message header data from the given 16kb data
            for (int i = 0; i < infoCount; i++) {
                // extract message info index
                infoIndexType = buffer [infoPointer];
                // is the next 4 bytes part of the current info index
                isNull = Convert.ToBoolean (infoIndexType & 0x80);
                // When the high bit is set, the 24-bit field is the value itself. Otherwise it is
                // an offset into the data area.
                infoIndexType &= 0x007F;

                // read the next 4 bytes as UINT
                infoDataIndex = OutlookExpressMailFile.GetUint (buffer, infoPointer + 1);
                // strip off any reserved bit
                infoDataIndex &= 0x00FFFFFF;

                if (!isNull)
                    this.SetMsgIndexInfo (info, ref infoIndex, infoIndexType, 0, buffer, offset + (int)infoDataIndex);
                else
                    // if isNull is true, infoDataIndex contains the data value
                    this.SetMsgIndexInfo (info, ref infoIndex, infoIndexType, infoDataIndex, null, -1);

                // Each entry is one type byte and a three-byte value.
                infoPointer += 4;
            }

            return info;
        }

        /// <summary>
        /// Store message header information into MsgInfoRecord[] array structure.
        /// </summary>
        /// <param name="ii">Msg info index</param>
        /// <param name="iiIndex">Indexing counter</param>
        /// <param name="infoIndex">Message index value</param>
        /// <param name="dataValue">Process index value (value)</param>
        /// <param name="data">Data source</param>
        /// <param name="dataOffset">Offset into the data source</param>
        private void SetMsgIndexInfo (MsgIndexedInfo [] ii, ref int iiIndex, int infoIndex, uint dataValue, byte [] data, int dataOffset)
        {
            MsgIndexedInfo info = new MsgIndexedInfo ();
            // map infoIndex to our ENUM
            MSG_INFO_IDX index = this.ConvertMsgInfoIndex (infoIndex);

            // Unsupported types are dropped without using a slot or advancing iiIndex.
            if (index == MSG_INFO_IDX.Unsupported)
                return;

            if (data == null) {
                // An inline value is stored as a boxed uint whatever the field type.
                info.Data = dataValue;
            }
            else {
                switch ((int)index) {
                    // In the data area, Date is an 8-byte little-endian integer, Length and
                    // MessagePtr are 4-byte, and strings end with a zero byte.
                    case (int)MSG_INFO_IDX.Date:
                        info.Data = OutlookExpressMailFile.GetLong (data, dataOffset);
                        break;
                    case (int)MSG_INFO_IDX.Length:
                        info.Data = OutlookExpressMailFile.GetUint (data, dataOffset);
                        break;
                    case (int)MSG_INFO_IDX.MessageID:
                    case (int)MSG_INFO_IDX.Subject:
                        info.Data = OutlookExpressMailFile.GetString (data, dataOffset);
                        break;
                    case (int)MSG_INFO_IDX.MessagePtr:
                        info.Data = OutlookExpressMailFile.GetUint (data, dataOffset);
                        break;
                }
            }

            info.Index = index;
            ii [iiIndex++] = info;
        }

        private MSG_INFO_IDX ConvertMsgInfoIndex (int infoIndex)
        {
            MSG_INFO_IDX msgInfoIdx;
            // Type codes are masked to 7 bits, so a code read from the file never equals
            // Unsupported (0xFF).
            if (Enum.IsDefined (typeof (MSG_INFO_IDX), infoIndex))
                msgInfoIdx = (MSG_INFO_IDX)infoIndex;
            else
                msgInfoIdx = MSG_INFO_IDX.Unsupported;

            return msgInfoIdx;
        }


        /// <summary>
        /// Extracts folder information from the given mailbox file
        /// </summary>
        /// <param name="fs">Mailbox file stream</param>
        private void ReadFolders (FileStream fs)
        {
            // get the number of entries in the tree
            int treeEntries = this.tree.Count;
			
            uint treeValue = 0;
            // loop thru the tree and extract relevant folders
            for (int i = 0; i < treeEntries; i++) {
                // // retrieve the pointer to the folder stored in the tree
                treeValue = this.tree.GetValue (i);
                // retrieve the folder data from the given pointer
                FolderIndexedInfo [] folderInfo = this.GetFolderIndexedInfo (fs, treeValue);

                // create the folder from the values extracted in the "GetFolderIndexedInfo" method
                // we use temporary variables as we don't know the order in which the data is stored
                // in the 'info' array
                string folderName = "";
                string fileName = "";
                foreach (FolderIndexedInfo info in folderInfo) {
                    if (info.Data != null) {
                        switch ((int)info.Index) {
                            case (int)FOLDER_INFO_IDX.FolderName:
                                folderName = (string)info.Data;
                                break;
                            case (int)FOLDER_INFO_IDX.FileName:
                                fileName = (string)info.Data;
                                break;
                        }
                    }
                }

                OutlookExpressMailFolder folder = new OutlookExpressMailFolder (folderName, fileName);
                this.mailFolders.Add (folder);
            }

        }

        /// <summary>
        /// Extract folder information from the given mailbox file
        /// </summary>
        /// <param name="fs">Mailbox file stream</param>
        /// <param name="pointer">File position from which to extract the actual indexed data</param>
        private FolderIndexedInfo [] GetFolderIndexedInfo (FileStream fs, uint pointer)
        {
            byte [] buffer = new byte [16384];
            // There are two slots, one per supported folder field, in the same record layout as
            // messages. A third supported entry overflows the array.
            FolderIndexedInfo [] info = new FolderIndexedInfo [2];
            int infoIndex = 0;
            int infoPointer = 12;
            byte infoIndexType = 0;
            byte infoCount = 0;
            bool isNull = false;
            uint infoDataIndex = 0;
            int offset = 0;

            // move the file pointer
            fs.Seek (pointer, SeekOrigin.Begin);
            // read a 16kb block into the buffer
            fs.Read (buffer, 0, 16384);

            // get the number of indexed info for this folder
            infoCount = buffer [10];
            // calculate the offset from the given pointer
            offset = 12 + (int)(infoCount << 2);

            // now extract the folder information from the given 16kb data
            for (int i = 0; i < infoCount; i++) {
                // extract message info index
                infoIndexType = buffer [infoPointer];
                // is the next 4 bytes part of the current info index
                isNull = Convert.ToBoolean (infoIndexType & 0x80);
                // The high bit has the same meaning as in message records: set means an inline
                // value, clear means a data-area offset.
                infoIndexType &= 0x007F;

                // read the next 4 bytes as UINT
                infoDataIndex = OutlookExpressMailFile.GetUint (buffer, infoPointer + 1);
                // strip off any reserved bit
                infoDataIndex &= 0x00FFFFFF;

                if (!isNull)
                    this.SetFolderIndexInfo (info, ref infoIndex, infoIndexType, 0, buffer, offset + (int)infoDataIndex);
                else
                    // if isNull is true, infoDataIndex contains the data value
                    this.SetFolderIndexInfo (info, ref infoIndex, infoIndexType, infoDataIndex, null, -1);

                infoPointer += 4;
            }

            return info;
        }

        /// <summary>
        /// Store folder information into FolderIndexedInfo[] array structure.
        /// </summary>
        /// <param name="ii">Folder info index</param>
        /// <param name="iiIndex">Indexing counter</param>
        /// <param name="infoIndex">Mail folder index value</param>
        /// <param name="dataValue">Process index value (value)</param>
        /// <param name="data">Data source</param>
        /// <param name="dataOffset">Offset into the data source</param>
        private void SetFolderIndexInfo (FolderIndexedInfo [] ii, ref int iiIndex, int infoIndex, uint dataValue, byte [] data, int dataOffset)
        {
            FolderIndexedInfo info = new FolderIndexedInfo ();
            // map infoIndex to our ENUM
            FOLDER_INFO_IDX index = this.ConvertFolderInfoIndex (infoIndex);

            if (index == FOLDER_INFO_IDX.Unsupported)
                return;

            if (data == null) {
                info.Data = dataValue;
            }
            else {
                // Every data-area folder field is read as a zero-terminated string.
                info.Data = OutlookExpressMailFile.GetString (data, dataOffset);
            }

            info.Index = index;
            ii [iiIndex++] = info;
        }

        /// <summary>
        /// Maps the given FolderInfoIndex value to a FOLDER_INFO_IDX ENUM value
        /// </summary>
        /// <param name="infoIndex">Index value to map into FOLDER_INFO_IDX</param>
        /// <returns>FOLDER_INFO_IDX value</returns>
        private FOLDER_INFO_IDX ConvertFolderInfoIndex (int infoIndex)
        {
            FOLDER_INFO_IDX folderInfoIdx;
            if (Enum.IsDefined (typeof (FOLDER_INFO_IDX), infoIndex))
                folderInfoIdx = (FOLDER_INFO_IDX)infoIndex;
            else
                folderInfoIdx = FOLDER_INFO_IDX.Unsupported;

            return folderInfoIdx;
        }

        #endregion

        #region static helper methods

        /// <summary>
        /// Get unsigned integer from an array of bytes
        /// </summary>
        /// <param name="buff">byte array</param>
        /// <param name="offset">Dta offset in the byte array</param>
        /// <returns>unsigned integer value</returns>
        public static uint GetUint (byte [] buff, int offset)
        {
            // Little-endian: bytes 01 02 03 04 give 0x04030201. offset + 3 must lie inside buff.
            uint ret = (uint)buff [offset + 3] << 24;
            ret |= (uint)buff [offset + 2] << 16;
            ret |= (uint)buff [offset + 1] << 8;
            ret |= buff [offset];

            return ret;
        }

        /// <summary>
        /// Get long integer from an array of bytes
        /// </summary>
        /// <param name="buff">byte array</param>
        /// <param name="offset">Dta offset in the byte array</param>
        /// <returns>long integer value</returns>
        public static long GetLong (byte [] buff, int offset)
        {
            // Little-endian 64-bit, so byte 7 carries the sign bit of the result.
            long ret = (long)buff [offset + 7] << 56;
            ret |= (long)buff [offset + 6] << 48;
            ret |= (long)buff [offset + 5] << 40;
            ret |= (long)buff [offset + 4] << 32;
            ret |= (long)buff [offset + 3] << 24;
            ret |= (long)buff [offset + 2] << 16;
            ret |= (long)buff [offset + 1] << 8;
            ret |= buff [offset];
			
            return ret;
        }

        /// <summary>
        /// Get a string from an array of bytes
        /// </summary>
        /// <param name="buff">byte array</param>
        /// <param name="offset">Dta offset in the byte array</param>
        /// <returns>string value</returns>
        public static string GetString (byte [] buff, int offset)
        {
            string ret = "";

            // Stops at the first zero byte or the buffer end. Each byte becomes the char with the
            // same code (0 to 255), with no code page applied.
            for (int i = offset; i < buff.Length; i++) {
                if (buff [i] == 0)
                    break;

                ret = ret + (char)buff [i];
            }

            return ret;
        }

        #endregion

        #region private enums & constants for the OutlookExpressMailFile class

        /// <summary>
        /// These are entry type codes as stored in a record, after the flag bit is masked off.
        /// </summary>
        private enum MSG_INFO_IDX
        {
            Date = 2,
            MessagePtr = 4,
            MessageID = 7,
            Subject = 8,
            Length = 17,
            Unsupported = 0xFF
        }

        private enum FOLDER_INFO_IDX
        {
            FolderName = 2,
            FileName = 3,
            Unsupported = 0xFF
        }

        /// <summary>
        /// The "first 4 bytes" constant to check for a valid Outlook Express mailbox file
        /// </summary>
        private const uint DBX_MAGIC = 0xFE12ADCF;

        /// <summary>
        /// Outlook Express mail messages
        /// </summary>
        private const uint MESSAGEDB = 0x6F74FDC5;

        /// <summary>
        /// Outlook Express mail folders
        /// </summary>
        private const uint FOLDERDB = 0x6F74FDC6;

        #endregion

        #region private data members of the OutlookExpressMailFile class

        private struct MsgIndexedInfo
        {
            public MSG_INFO_IDX Index;
            public object Data;
        }

        private struct FolderIndexedInfo
        {
            public FOLDER_INFO_IDX Index;
            public object Data;
        }

        /// <summary>
        /// Message header information
        /// </summary>
        private uint fileType;
        /// <summary>
        /// Position in the mailbox file to from which to read the message ids
        /// </summary>
        private uint treePointer;
        /// <summary>
        /// Number of message id's in located at "treePointer"
        /// </summary>
        private uint treeEntries;
        /// <summary>
        /// A temporary tree for the message ids
        /// </summary>
        private DbxTree tree;
        /// <summary>
        /// List data structure used to store mail descriptors retrieved from the mailbox file
        /// </summary>
        private ArrayList mailDescriptors;
        /// <summary>
        /// Indexing counter for the mailDescriptors list
        /// </summary>
        private int mailDescIndex;
        /// <summary>
        /// List data structure used to store mail folders retrieved from the mailbox file
        /// </summary>
        private ArrayList mailFolders;
        /// <summary>
        /// Indexing counter for the mailFolders list
        /// </summary>
        private int mailFoldersIndex;
        /// <summary>
        /// Name of the mailbox file
        /// </summary>
        private string fileName;
        /// <summary>
        /// Indicates if we have a valid Outlook Express mailbox file
        /// </summary>
        private bool validFile;

        #endregion

        #region private class for the OutlookExpressMailFile class

        /// <summary>
        /// Flattens the tree into a list of record positions, in order: a node's first child
        /// subtree, then for each entry its value followed by that entry's child subtree.
        /// </summary>
        private class DbxTree
        {
            #region constructor & public methods

            public DbxTree (FileStream fs, uint address, uint numValues)
            {
                // numValues only presizes the list. Count reflects the values actually found.
                this.values = new ArrayList ((int)numValues);
                // The root must name 0 as its parent.
                this.ReadValues (fs, 0, address);
            }

            /// <summary>
            /// Cound of values in the inner ArrayList
            /// </summary>
            public int Count
            {
                get
                {
                    return this.values.Count;
                }
            }


            /// <summary>
            /// Returns an object from the inner ArrayList at the given index
            /// </summary>
            /// <param name="index">ArrayList index</param>
            /// <returns>The retrieved value as unsigned 32 bit integer</returns>
            public uint GetValue (int index)
            {
                return (uint)this.values [index];
            }

            /// <summary>
            /// Clears the ArrayList
            /// </summary>
            public void Clear ()
            {
                this.values.Clear ();
            }

            #endregion

            #region private methods

            /// <summary>
            /// Reads tree values from the given stream and address 
            /// </summary>
            /// <param name="fs">File stream</param>
            /// <param name="parent">Parent address</param>
            /// <param name="address">Address in the given stream to read from</param>
            private void ReadValues (FileStream fs, uint parent, uint address)
            {
                byte [] buff = new byte [TREE_NODE_SIZE];
                uint child = 0;
                uint value = 0;
				
                fs.Seek (address, SeekOrigin.Begin);
                fs.Read (buff, 0, TREE_NODE_SIZE);
				
                // find child nodes
                uint child0 = OutlookExpressMailFile.GetUint (buff, 8);
                // number of tree entries
                byte entryCount = buff [17];
                int i;
				
                // Every node must start with its own file position and name its parent at offset
                // 12. Otherwise reading stops with an exception.
                if (OutlookExpressMailFile.GetUint (buff, 0) != address)
                    throw new Exception ("Unexpected object marker in Outlook Express tree: " + address + " vs. " + OutlookExpressMailFile.GetUint (buff, 0));
				
                if (OutlookExpressMailFile.GetUint (buff, 12) != parent)
                    throw new Exception ("Bad parent value in Outlook Express tree: " + parent);
				
                // 51 entries of 12 bytes after the 24-byte header fill the node: 24 + 51*12 = 636.
                if (entryCount > 51)
                    throw new Exception ("Invalid number of entries in Outlook Express tree: " + entryCount);

                if (child0 > 0)
                    this.ReadValues (fs, address, child0);

                for (i = 0; i < entryCount; i++) {
                    // Each entry is 12 bytes, with the value at +0 and the child position at +4.
                    // Zero values are not kept.
                    value = OutlookExpressMailFile.GetUint (buff, TREE_NODE_HEADER_SIZE + (i * 12));
                    if (value > 0)
                        values.Add (value);

                    child = OutlookExpressMailFile.GetUint (buff, TREE_NODE_HEADER_SIZE + (i * 12) + 4);
                    if (child > 0)
                        this.ReadValues (fs, address, child);
                }
            }

            #endregion

            private ArrayList values;

            /// <summary>
            /// Tree node size
            /// </summary>
            private const int TREE_NODE_SIZE = 636;
            private const int TREE_NODE_HEADER_SIZE = 24;
        }
        #endregion
    }

}
