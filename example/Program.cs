// Does Outlook's part, and its user's, for the QualeLix add-in: installs the add-in as its
// installer would, starts Outlook, opens a compose mail, takes the arguments in the order given,
// prints the mail's attachments after each press and send, and quits Outlook.
//   alsalor:DIR    installs Alsalor from DIR, as Alsalor's installer would (the registry value)
//   to:ADDRESS     adds a recipient
//   attach:FILE    adds an attachment
//   embed:FILE     adds an image shown in the HTML body (src="cid:NAME")
//   press:CAPTION  presses the ribbon button with that caption
//   send           sends the mail
using System;
using System.Collections;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using Microsoft.Win32;
using QualeLix;
using Outlook = Microsoft.Office.Interop.Outlook;

namespace QualeLixExample
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            Run(args, Console.Out);
        }

        public static Outlook.MailItem Run(string[] args, TextWriter output)
        {
            AddinModule.AddinRegister(typeof(AddinModule));

            // the user reads each message box and clicks OK; Mono's keeps its text in msgbox_text
            Timer reader = new Timer { Interval = 50 };
            reader.Tick += delegate
            {
                foreach (Form box in new ArrayList(System.Windows.Forms.Application.OpenForms))
                {
                    FieldInfo text = box.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance);
                    output.WriteLine("message: " + (text != null ? text.GetValue(box) : box.Text));
                    box.Close();
                }
            };
            reader.Start();

            Outlook.Application outlook = new Outlook.Application();
            outlook.Start();
            Outlook.MailItem mail = outlook.CreateMail();
            Outlook.Inspector inspector = mail.Display();
            foreach (string arg in args)
            {
                string value = arg.Substring(arg.IndexOf(':') + 1);
                if (arg.StartsWith("alsalor:"))
                {
                    Registry.SetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Alsalor\Capabilities", "Executable", Path.GetFullPath(value).Replace('/', '\\') + @"\Alsalor.exe");
                }
                else if (arg.StartsWith("to:"))
                {
                    mail.Recipients.Add(value);
                }
                else if (arg.StartsWith("attach:") || arg.StartsWith("embed:"))
                {
                    mail.Attachments.Add(value, Outlook.OlAttachmentType.olByValue, Type.Missing, Type.Missing);
                    if (arg.StartsWith("embed:"))
                    {
                        mail.HTMLBody += "<img src=\"cid:" + Path.GetFileName(value) + "\">";
                    }
                }
                else
                {
                    if (arg == "send")
                    {
                        mail.Send();
                    }
                    else if (!inspector.PressRibbonButton(value))
                    {
                        output.WriteLine("no button " + value);
                    }
                    output.Write(arg + ":");
                    for (int i = 1; i <= mail.Attachments.Count; i++)
                    {
                        output.Write(" " + mail.Attachments[i].FileName);
                    }
                    output.WriteLine();
                }
            }
            output.WriteLine(mail.Sent ? "sent" : "not sent");

            outlook.Quit();
            reader.Dispose();
            return mail;
        }
    }
}
