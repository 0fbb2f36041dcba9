// Stand-in for Outlook (Microsoft.Office.Interop.Outlook): a mail held in memory with its
// recipients, attachments and HTML body.
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using Stubs;

namespace Microsoft.Office.Interop.Outlook
{
    public enum OlAttachmentType
    {
        olByValue = 1,
    }

    public interface _MailItem
    {
        Recipients Recipients { get; }
    }

    public class MailItem : _MailItem
    {
        private readonly Application application;
        private Inspector inspector;

        internal MailItem(Application application)
        {
            this.application = application;
        }

        public Recipients Recipients { get; } = new Recipients();

        public Attachments Attachments { get; } = new Attachments();

        public string HTMLBody { get; set; } = string.Empty;

        public bool Sent { get; private set; }

        // the mail is held in memory: there is nothing more to write
        public void Save()
        {
        }

        // opens the mail in a compose window
        public Inspector Display()
        {
            // Outlook's MailItem.Display returns nothing, and the window is reached through
            // GetInspector. This stub returns the new inspector, and each call opens another
            // window while the mail keeps only the latest.
            inspector = new Inspector(application, this);
            application.Activate(inspector);
            return inspector;
        }

        // a mail that leaves closes its window
        public void Send()
        {
            if (application.Send(this))
            {
                Sent = true;
                inspector?.Close();
            }
        }
    }

    public class Recipients : ComObject
    {
        private readonly List<Recipient> recipients = new List<Recipient>();

        static Recipients()
        {
            ExtensibleClassFactory.RegisterObjectCreationCallback(aggregator => Marshal.GetIUnknownForObject(new object()));
        }

        public int Count
        {
            get { return recipients.Count; }
        }

        public Recipient this[int index]
        {
            get { return recipients[index - 1]; }
        }

        /// <summary>
        /// Outlook resolves a recipient's name against its address books when asked or on send.
        /// This stub uses the given string as the address unchanged.
        /// </summary>
        public Recipient Add(string Name)
        {
            Recipient recipient = new Recipient(new AddressEntry(Name));
            recipients.Add(recipient);
            return recipient;
        }
    }

    public class Recipient : ComObject
    {
        static Recipient()
        {
            ExtensibleClassFactory.RegisterObjectCreationCallback(aggregator => Marshal.GetIUnknownForObject(new object()));
        }

        internal Recipient(AddressEntry entry)
        {
            AddressEntry = entry;
        }

        public AddressEntry AddressEntry { get; private set; }
    }

    // an SMTP address; Exchange entries are not held here
    public class AddressEntry : ComObject
    {
        static AddressEntry()
        {
            ExtensibleClassFactory.RegisterObjectCreationCallback(aggregator => Marshal.GetIUnknownForObject(new object()));
        }

        internal AddressEntry(string address)
        {
            Address = address;
        }

        public string Type
        {
            get { return "SMTP"; }
        }

        public string Address { get; private set; }
    }

    public class Attachments : ComObject
    {
        private readonly List<Attachment> attachments = new List<Attachment>();

        static Attachments()
        {
            ExtensibleClassFactory.RegisterObjectCreationCallback(aggregator => Marshal.GetIUnknownForObject(new object()));
        }

        public int Count
        {
            get { return attachments.Count; }
        }

        public Attachment this[int index]
        {
            get { return attachments[index - 1]; }
        }

        // reads the file into the mail
        public Attachment Add(object Source, object Type, object Position, object DisplayName)
        {
            // Type and Position are ignored here. In Outlook, Type chooses between a copy, a link
            // or an embedded item, and Position places the attachment in a rich text body.
            string fileName = Path.GetFileName((string)Source);
            Attachment attachment = new Attachment(fileName, DisplayName as string ?? fileName, File.ReadAllBytes((string)Source));
            attachments.Add(attachment);
            return attachment;
        }

        public void Remove(int Index)
        {
            attachments.RemoveAt(Index - 1);
        }
    }

    public class Attachment : ComObject
    {
        private readonly byte[] contents;

        static Attachment()
        {
            ExtensibleClassFactory.RegisterObjectCreationCallback(aggregator => Marshal.GetIUnknownForObject(new object()));
        }

        internal Attachment(string fileName, string displayName, byte[] contents)
        {
            FileName = fileName;
            DisplayName = displayName;
            this.contents = contents;
        }

        public string FileName { get; private set; }

        public string DisplayName { get; private set; }

        public void SaveAsFile(string Path)
        {
            File.WriteAllBytes(Path, contents);
        }
    }
}
