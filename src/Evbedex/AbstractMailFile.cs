namespace Evbedex
{
    using System;
    using System.IO;

    /// <summary>
    /// Abstract class representing mail boxes
    /// </summary>
    public abstract class MailFile
    {
        /// <summary>
        /// File types
        /// </summary>
        private enum types {Outlook, OutlookExpress, Eudora, Netscape};

        /// <summary>
        /// Type of mbox file
        /// </summary>
        private types type;

        /// <summary>
        /// Constructor for abstract class
        /// </summary>
        public MailFile(){
			
        }

        /// <summary>
        /// Opens a mail box file corresponding to the given path
        /// </summary>
        /// <param name="path">name of the mbox file</param>
        /// <returns>new MailFile if file was opened, else null</returns>
        public static MailFile Open (string path)
        {
            // get MbxType from file extension
            int index = path.LastIndexOf ('.') + 1;
            string ext = path.Substring (index).ToLower ();

            if (ext.Equals ("dbx")) return new OutlookExpressMailFile (path);
            if (ext.Equals ("mbx")) return new eudoraMailFile (path);
			
            return null;
        }

        /// <summary>
        /// Returns MailFolders contained in MailFile.
        /// </summary>
        /// <returns>null if there are no MailFolders, else MailFolder.</returns>
        public abstract MailFolder NextMailFolder();

        /// <summary>
        /// Returns MailDescriptors contained in MailFile.
        /// </summary>
        /// <returns>null if there are no MailDescriptors, else MailDescriptor.</returns>
        public abstract MailDescriptor NextMailDescriptor();

        /// <summary>
        /// Writes the contents of the mail message to the file with the specified name.
        /// </summary>
        /// <param name="ID">the message id</param>
        /// <param name="hint">A hint about where to find this message in this MailFile. It is created when the file is indexed, and later passed back to this method at query time.</param>
        /// <param name="txt2Name">the name of the file to write</param>
        /// <returns>true for success, false for failure</returns>
        public abstract bool Filter (string ID, string hint, string txt2Name);

        /// <summary>
        /// Final cleanup
        /// </summary>
        public abstract void Close ();
		
    }

    /// <summary>
    /// Base class representing folders in mailbox files
    /// </summary>
    public class MailFolder
    {
        /// <summary>
        /// Constructor for MailFolder
        /// </summary>
        public MailFolder()
        {
        }

        /// <summary>
        /// Returns next MailFolder within MailFile.
        /// </summary>
        /// <returns>null if there are no more MailFolders, else MailFolder.</returns>
        public MailFolder NextMailFolder()
        {
            return null;
        }

        /// <summary>
        /// Returns next MailDescriptor within MailFolder.
        /// </summary>
        /// <returns>null if there are no more MailDescriptors, else MailDescriptor.</returns>
        public MailDescriptor NextMailDescriptor()
        {
            return null;
        }
    }
    
    /// <summary>
    /// Abstract class representing a mail message header
    /// </summary>
    public abstract class MailDescriptor
    {
        /// <summary>
        /// Message-ID from the message header
        /// </summary>
        public abstract string ID { get;}

        /// <summary>
        /// A MIME hint helps to locate a MIME message within a larger MailFile
        /// </summary>
        public abstract string Hint { get;}
        
        /// <summary>
        /// Date of this Message; read from the message header
        /// </summary>
        public abstract DateTime Date { get;}
        
        /// <summary>
        /// Length of this message in the complete mail file; in bytes
        /// </summary>
        public abstract int Length { get;}
        
        /// <summary>
        /// Subject, from the message header
        /// </summary>
        public abstract string Subject { get;}

    }
    
}
