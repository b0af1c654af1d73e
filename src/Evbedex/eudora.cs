/*
 * Reads a Eudora-style mailbox made of a message file (.mbx) and a table of contents (.toc) with
 * the same base name. eudoraMailFile opens both streams and reads the toc header to get the
 * message count. NextMailDescriptor then yields one eudoraMailDescriptor per toc entry, which
 * reads offset, length and send time from its entry and takes the Message-ID from the start of the
 * message. Filter rebuilds a descriptor from an "offset:length" hint, checks the ID, and copies
 * the message bytes to an output file. All descriptors share the two open streams and seek before
 * each read.
 */
namespace Evbedex
{
    using System;
    using System.IO;
    using System.Text;
    using System.Text.RegularExpressions;

    class eudoraMailFile : MailFile
    {
        /// <summary>
        /// The extension is stripped from the given path and both sibling files are opened at once,
        /// so a missing .toc throws here.
        /// </summary>
        public eudoraMailFile (string mailbox)
        {
            // eudora mailbox is actually two files : .mbx and .toc
            mailboxname = mailbox.Substring (0, mailbox.LastIndexOf ('.'));
            currentMsg = 0;
            open ();
        }

        public override bool Filter (string ID, string hint, string txt2Name)
        {
            eudoraMailDescriptor emd = new eudoraMailDescriptor (toc, mbx, hint);
            using (FileStream outputStream = new FileStream (txt2Name, FileMode.Create))
                return emd.Filter (ID, outputStream);
        }
		
        private void open ()
        {
            string tocname = mailboxname + ".toc";
            string mbxname = mailboxname + ".mbx";
			
            mbx = new FileStream (mbxname, FileMode.Open);
            toc = new FileStream (tocname, FileMode.Open);
			
            readHeader ();
        }

        public override void Close ()
        {
            mbx.Close ();
            toc.Close ();
        }

        /// <summary>
        /// Reads the 104-byte toc header, little-endian: 2 version bytes, 6 skipped, a 32-byte
        /// name, Type, 2 skipped, Class, 56 skipped, then the 16-bit message count
        /// (2+6+32+2+2+2+56+2 = 104, matching HdrLen).
        /// </summary>
        private void readHeader ()
        {
            // The reader is left undisposed, because disposing a BinaryReader closes the toc
            // stream that later reads still use.
            BinaryReader reader = new BinaryReader (toc);
			
            Version = reader.ReadInt16 ();
            reader.ReadBytes (6);
            byte [] bname = reader.ReadBytes (32);
            mbxName = Encoding.ASCII.GetString (bname);
            Type = reader.ReadInt16 ();
            reader.ReadBytes (2);
            Class = reader.ReadInt16 ();
            reader.ReadBytes (56);
            MsgCount = reader.ReadInt16 ();
        }
		
        public override MailFolder NextMailFolder ()
        {
            return null;
        }
		
        public override MailDescriptor NextMailDescriptor ()
        {
            if (currentMsg >= MsgCount)
                return null;
			
            // Indexes run from 0 to MsgCount-1, and each descriptor parses its toc entry when it
            // is constructed.
            MailDescriptor md = new eudoraMailDescriptor (toc, mbx, currentMsg);
            currentMsg++;
			
            return md;
        }

        private FileStream mbx;
        private FileStream toc;
        private string mailboxname;
        private int currentMsg;
        private short Version;
        private string mbxName;
        private short Type;
        private short Class;
        private short MsgCount;
    }

    /// <summary>
    /// Eudora mail message header
    /// </summary>
    class eudoraMailDescriptor : MailDescriptor
    {
        private const int BuffSize = 4096;
        /// <summary>
        /// getMsgId accepts a message only if its first 12 bytes equal this literal.
        /// </summary>
        private const string header = "From ???@???";

        public eudoraMailDescriptor (FileStream toc, FileStream mbx)
        {
            this.toc = toc;
            this.mbx = mbx;

            buff = new byte [BuffSize];
        }

        public eudoraMailDescriptor (FileStream toc, FileStream mbx, string hint) :this (toc, mbx)
        {
            this.toc = toc;
            this.mbx = mbx;
			
            // The hint is split at its last colon: "5120:873" gives offset 5120, length 873 and
            // endmsg 5993. It must match the format the Hint property produces.
            string soffset = hint.Substring (0, hint.LastIndexOf (':'));
            offset = Convert.ToInt32 (soffset);
			
            string slength = hint.Substring (hint.LastIndexOf (':') + 1);
            length = Convert.ToInt32 (slength);
			
            endmsg = offset + length;
        }

        public eudoraMailDescriptor (FileStream toc, FileStream mbx, int msg) : this (toc, mbx)
        {
            this.toc = toc;
            this.mbx = mbx;
            parsemsg (msg);
        }

        private const int BlkLen = 218;
        private const int HdrLen = 104;

        private bool parsemsg (int msgnum)
        {  // read from the toc file
            BinaryReader reader = new BinaryReader (toc);
            // Entries are 218 bytes each and follow the 104-byte header, so message 2 starts at
            // 104 + 436 = 540.
            reader.BaseStream.Seek (HdrLen + BlkLen * msgnum, SeekOrigin.Begin);
			
            offset = reader.ReadInt32 ();
            length = reader.ReadInt32 ();
            endmsg = offset + length;
            gmt = reader.ReadUInt32 ();
			
            reader.ReadBytes (6);
			
            getMsgId ();
			
            return true;
        }

        private Regex idregex = new Regex (@"^Message-ID: <(?<id>.*?)>", RegexOptions.IgnoreCase | RegexOptions.Multiline);
		
        private bool getMsgId ()
        {
            return getMsgId (false, null, null);
        }
		
        private bool getMsgId (string expectedID, FileStream txt2)
        {
            return getMsgId (true, expectedID, txt2);
        }
		
        /// <summary>
        /// Reads at most one 4096-byte block from the message start, limited by length, so the
        /// Message-ID line is found only if it lies within that block. Multiline lets ^ match at
        /// each header line. When filtering, a matching block is written out and the stream is left
        /// at its end, which is where Filter goes on copying.
        /// </summary>
        private bool getMsgId (bool infilter, string expectedID, FileStream txt2)
        {
            // the contents of the header can be strapped on to the results of the query
            mbx.Seek (offset, SeekOrigin.Begin);
            int count = Math.Min (BuffSize, length);
            count = mbx.Read (buff, 0, count);
            string linefrom = Encoding.ASCII.GetString (buff, 0, header.Length);
            if (!linefrom.Equals (header))
                return false;
			
            string buffstring = Encoding.ASCII.GetString (buff, 0, count);
            Match m = idregex.Match (buffstring);
            if (m.Success) {
                string sid = m.Groups ["id"].ToString ();
                if (infilter) {
                    if (sid.Equals (expectedID)) {
                        txt2.Write (buff, 0, count);
                        return true;
                    }
                    else
                        return false;
                } else {
                    msgid = sid;
                    return true;
                }
            }
            return false;
        }
		
        public override string ID
        {
            get
            {
                return msgid;
            }
        }
        public override string Hint
        {
            get
            {
                return offset.ToString () + ":" + length.ToString ();
            }
        }
        public override DateTime Date
        {
            get
            {
                // the table of contents gives the time sent in seconds since 1970, GMT
                try {
                    // The send time from the toc is in seconds since 1970 UTC and is shown in
                    // local time. If the conversion throws, today's date is returned instead.
                    return new DateTime (1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddSeconds (gmt).ToLocalTime ();
                }
                catch {
                    return DateTime.Today;
                }
            }
        }
        public override int Length
        {
            get
            {
                return length;
            }
        }
        public override string Subject
        {
            get
            {
                return subject;
            }
        }

        /// <summary>
        /// Copies the rest of the message in chunks of up to 4096 bytes until endmsg. For example,
        /// length 10000 gives 4096 bytes from getMsgId, then 4096 and 1808. Returns false without
        /// writing anything if the ID at the hinted offset differs.
        /// </summary>
        public bool Filter (string expectedID, FileStream txt2)
        {
            if (!getMsgId (expectedID, txt2))
                return false;

            while (mbx.Position < endmsg) {
                int l = Convert.ToInt32 (Math.Min (BuffSize, endmsg - mbx.Position));
                l = mbx.Read (buff, 0, l);
                if (l == 0)
                    break; // the mailbox ends before the table of contents says the message does
                txt2.Write (buff, 0, l);
            }
            return true;
        }

        private FileStream toc;
        private FileStream mbx;
		
        public string msgid;
        public int offset;
        public int length;
        public int endmsg;
        public uint gmt;
        public string date;
        public string subject;
        public string to;
        public string msg;
        private byte [] buff;
    }

}
