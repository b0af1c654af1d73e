/*
 * Holds Outlook Express message metadata and folder name and file pairs as read-only values; each
 * descriptor fixes its date, hint, length, ID and subject at construction and returns them through
 * MailDescriptor's abstract properties.
 */
namespace Evbedex
{
    using System;

    public class OutlookExpressMailDescriptor : MailDescriptor
    {
        public OutlookExpressMailDescriptor (long date, string hint, int length, string id, string subject)
        {
            // FromFileTime reads the long as 100-nanosecond ticks since 1601 UTC and returns local
            // time; a negative or out-of-range value throws ArgumentOutOfRangeException here, not
            // later in the Date getter.
            this.date = DateTime.FromFileTime (date);
            this.hint = hint;
            this.length = length;
            this.id = id;
            this.subject = subject;
        }

        public override DateTime Date 
        { get { return this.date;} }

        public override string Hint
        { get { return this.hint;} }

        public override int Length
        { get { return this.length;} }

        public override string ID
        { get { return this.id;} }

        public override string Subject
        { get { return this.subject;} }

        private DateTime date;
        private string hint;
        private int length;
        private string id;
        private string subject;
    }

    /// <summary>
    /// Stores only a display name and a file name; the folder and descriptor lookups come from
    /// MailFolder's non-virtual methods.
    /// </summary>
    public class OutlookExpressMailFolder : MailFolder
    {
        public OutlookExpressMailFolder (string Name, string FileName) : base ()
        {
            this.name = Name;
            this.fileName = FileName;
        }

        public string Name
        {
            get
            {
                return this.name;
            }
        }

        public string FileName
        {
            get
            {
                return this.fileName;
            }
        }

        private string name;
        private string fileName;
    }
}
