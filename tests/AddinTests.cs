/*
 * Drives the QualeLix add-in end to end through the example program and the stub Outlook. Each
 * test gets a fresh temp directory with an Alsalor folder holding the IPC library and its account,
 * contacts and running files. Setup also clears Alsalor's machine key and turns the add-in's
 * crypting setting off. Most tests then run a list of user steps and check the printed output, the
 * mail's attachments and their contents, and the log the Alsalor folder collects. The Run helper
 * keeps the returned mail in a field so Attachments and Contents can inspect it afterwards. Other
 * tests start the stub Outlook directly to check registration, the restored toggle and which mail
 * the item events follow.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using AddinExpress.MSO;
using Microsoft.Win32;
using QualeLixExample;
using Xunit;
using Outlook = Microsoft.Office.Interop.Outlook;

// the add-in's settings, the registry and the temp directory are shared by all tests
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace QualeLix.Tests
{
    public class AddinTests : IDisposable
    {
        const string Press = "press:Encrypt Attachments";
        const string NotInstalled = "message: Error getting Alsalor-Path from Registry";

        /// <summary>
        /// xUnit builds one instance per test and disposes it afterwards, so the GUID gives each
        /// test its own tree, which Dispose deletes whole.
        /// </summary>
        readonly string dir = Path.Combine(Path.GetTempPath(), "qualelix-tests-" + Guid.NewGuid().ToString("N"));
        readonly string alsalor;
        readonly string install;
        Outlook.MailItem mail;

        // Alsalor in a directory of its own, not yet installed: running, a normal account, two contacts
        public AddinTests()
        {
            alsalor = Path.Combine(dir, "alsalor");
            // Passing install makes Program.Run write the Executable value pointing into this
            // folder. Tests that leave it out run with Alsalor not installed.
            install = "alsalor:" + alsalor;
            Directory.CreateDirectory(alsalor);
            // The IPC library comes from an alsalor folder in the test output directory. It is
            // copied so each test has its own folder next to its own account, contacts and running
            // files.
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "alsalor", "EvberaIPC.dll"), Path.Combine(alsalor, "EvberaIPC.dll"));
            File.WriteAllText(Path.Combine(alsalor, "account"), "1");
            File.WriteAllText(Path.Combine(alsalor, "contacts"), "bob@example.com\nann@example.com\n");
            File.WriteAllText(Path.Combine(alsalor, "running"), "");
            File.WriteAllText(PathOf("a.pdf"), "first attachment");
            File.WriteAllText(PathOf("b.txt"), "second attachment");
            File.WriteAllText(PathOf("logo.png"), "image");
            // Program.Run writes Alsalor's key under HKEY_LOCAL_MACHINE, so a key left by an
            // earlier test is removed here. Passing false means no error when the key is absent.
            Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\Alsalor", false);
            // The crypting setting outlives a module, as the later IsCryptingWanted check on a new
            // module shows. Each test therefore starts with it off, and tests that want it on set
            // it before Run.
            new AddinModule().SetCryptingWanted(false);
        }

        public void Dispose()
        {
            Directory.Delete(dir, true);
        }

        string PathOf(string name)
        {
            return Path.Combine(dir, name);
        }

        string Log
        {
            // An empty log means the test's steps never made the Alsalor folder write a log file.
            get { return File.Exists(Path.Combine(alsalor, "log")) ? File.ReadAllText(Path.Combine(alsalor, "log")) : ""; }
        }

        // runs the example: Outlook with the add-in and a compose mail, then the user's steps
        string Run(params string[] args)
        {
            StringWriter output = new StringWriter();
            mail = Program.Run(args, output);
            return output.ToString();
        }

        string[] Attachments()
        {
            // Outlook collections are indexed from 1, so the range starts at 1 and covers Count
            // items.
            return Enumerable.Range(1, mail.Attachments.Count).Select(i => mail.Attachments[i].FileName).ToArray();
        }

        string Contents(int index)
        {
            // Contents saves the attachment at a 1-based index to one shared path and reads it
            // back, so each call overwrites the previous save.
            mail.Attachments[index].SaveAsFile(PathOf("saved"));
            return File.ReadAllText(PathOf("saved"));
        }

        static int Count(string text, string part)
        {
            // Splitting on part gives one more piece than there are occurrences. For example, "a x
            // b x" split on "x" gives three pieces, so the count is 2.
            return text.Split(new[] { part }, StringSplitOptions.None).Length - 1;
        }

        [Fact]
        public void RibbonButtonsAreInEnglishOrInGermanFor1031()
        {
            CultureInfo culture = Thread.CurrentThread.CurrentCulture;
            AddinModule english, german;
            try
            {
                // The captions are fixed when a module is built, so the culture is switched only
                // around the two constructors. The finally block restores it so a failure cannot
                // leave later tests in German.
                Thread.CurrentThread.CurrentCulture = new CultureInfo("en-US");
                english = new AddinModule();
                Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");
                german = new AddinModule();
            }
            finally
            {
                Thread.CurrentThread.CurrentCulture = culture;
            }
            // Each button is read as "caption | screen tip" in container order, so the expected
            // arrays also fix the order of the two buttons.
            Func<AddinModule, string[]> buttons = module => module.GetContainer().Components.OfType<ADXRibbonButton>().Select(b => b.Caption + " | " + b.ScreenTip).ToArray();
            Assert.Equal(new[] { "Encrypt Attachments | Automatic encryption of attached files", "Info | Information about Alsalor" }, buttons(english));
            Assert.Equal(new[] { "Anhänge verschlüsseln | Automatisches Verschlüsseln der angehängten Dateien", "Info | Alsalor Information" }, buttons(german));
        }

        [Fact]
        public void OutlookLoadsTheAddinOnlyWhileItIsRegistered()
        {
            AddinModule.AddinRegister(typeof(AddinModule));
            // The key name is the ProgId that ADXRegister derives from the type, and LoadBehavior
            // 3 is the value the stub Outlook needs before it loads the add-in.
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(ADXAddinModule.OutlookAddinsKey + @"\QualeLix.AddinModule"))
            {
                Assert.Equal(3, key.GetValue("LoadBehavior"));
            }
            Outlook.Application outlook = new Outlook.Application();
            outlook.Start();
            // OnConnection sets CurrentInstance, so after Start it refers to this Outlook only if
            // the add-in was loaded.
            Assert.Same(outlook, AddinModule.CurrentInstance.OutlookApp);
            outlook.Quit();

            AddinModule.AddinUnregister(typeof(AddinModule));
            Assert.Null(Registry.CurrentUser.OpenSubKey(ADXAddinModule.OutlookAddinsKey + @"\QualeLix.AddinModule"));
            outlook = new Outlook.Application();
            outlook.Start();
            // After unregistering, Start loads nothing, and CurrentInstance still holds the module
            // from the earlier Outlook. That is why this checks NotSame rather than Null.
            Assert.NotSame(outlook, AddinModule.CurrentInstance.OutlookApp);
            outlook.Quit();
        }

        [Fact]
        public void StartupRestoresTheToggleAsTheUserLeftIt()
        {
            // Run registers the add-in and the user presses the toggle once. A second Outlook
            // started afterwards loads the add-in again and must show the button pressed.
            Run(install, Press);
            Outlook.Application outlook = new Outlook.Application();
            outlook.Start();
            Assert.True(AddinModule.CurrentInstance.adxRibbonButton_EncryptAttachments.Pressed);
            outlook.Quit();
        }

        [Fact]
        public void ItemEventsFollowTheOpenedOrSingleSelectedMailUntilTheLastExplorerCloses()
        {
            AddinModule.AddinRegister(typeof(AddinModule));
            Outlook.Application outlook = new Outlook.Application();
            outlook.Start();
            // The field is private, so reflection reads the item events object the loaded module
            // actually uses.
            ADXOutlookItemEvents events = (ADXOutlookItemEvents)typeof(AddinModule).GetField("outlookItemEvents", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(AddinModule.CurrentInstance);
            Outlook.MailItem opened = outlook.CreateMail(), selected = outlook.CreateMail();

            // A window opened and closed again leaves nothing followed. A window that stays open
            // is followed, and a send closes that window, which drops the item again.
            opened.Display().Close();
            Assert.Null(events.ItemObj);
            opened.Display();
            Assert.Same(opened, events.ItemObj);
            opened.Send();
            Assert.Null(events.ItemObj);

            // With two mails selected neither is followed, and with one selected that one is.
            outlook.ActiveExplorer().Select(selected, opened);
            Assert.Null(events.ItemObj);
            outlook.ActiveExplorer().Select(selected);
            Assert.Same(selected, events.ItemObj);

            // Once the last explorer has closed, opening another mail no longer changes the
            // followed item. Only Quit releases it.
            outlook.ActiveExplorer().Close();
            outlook.CreateMail().Display();
            Assert.Same(selected, events.ItemObj);
            outlook.Quit();
            Assert.Null(events.ItemObj);
        }

        [Fact]
        public void SendWithTheToggleReleasedLeavesTheMailAsItIs()
        {
            // With the toggle released, the mail goes out with its file unchanged and Alsalor is
            // asked nothing, so the log stays empty.
            Run(install, "to:bob@example.com", "attach:" + PathOf("a.pdf"), "send");
            Assert.True(mail.Sent);
            Assert.Equal(new[] { "a.pdf" }, Attachments());
            Assert.Equal("first attachment", Contents(1));
            Assert.Equal("", Log);
        }

        [Fact]
        public void TheToggleEncryptsTheAttachmentsAndDecryptsThemBackButKeepsEmbeddedImages()
        {
            // a second attachment with the same name keeps its own contents
            Directory.CreateDirectory(PathOf("copy"));
            // This second file has the same name as the first but different contents, so the round
            // trip must not mix the two up.
            File.WriteAllText(PathOf(Path.Combine("copy", "a.pdf")), "third attachment");
            // The attachments are added as a.pdf, b.txt, logo.png, then the copied a.pdf. After
            // the first press the expected order is logo.png, a.pdf.cfog, b.txt.cfog, a.pdf.cfog:
            // the image stays put and the three converted files follow it. The second press
            // restores the names in that order.
            string output = Run(install, "to:bob@example.com", "attach:" + PathOf("a.pdf"), "attach:" + PathOf("b.txt"), "embed:" + PathOf("logo.png"), "attach:" + PathOf(Path.Combine("copy", "a.pdf")), Press, Press);
            // Each press prints its argument followed by the attachment names. The last line comes
            // from Run's final check, since no send step was given.
            Assert.Equal(new[]
            {
                Press + ": logo.png a.pdf.cfog b.txt.cfog a.pdf.cfog",
                Press + ": logo.png a.pdf b.txt a.pdf",
                "not sent",
            }, output.Trim().Split('\n'));
            // After the round trip each file, including both named a.pdf, holds its own original
            // text again.
            Assert.Equal(new[] { "image", "first attachment", "second attachment", "third attachment" }, new[] { Contents(1), Contents(2), Contents(3), Contents(4) });
        }

        [Fact]
        public void SendWithTheTogglePressedEncryptsForAllRecipients()
        {
            Run(install, "to:bob@example.com", "to:ann@example.com", "attach:" + PathOf("a.pdf"), Press, "send");
            Assert.True(mail.Sent);
            Assert.Equal(new[] { "a.pdf.cfog" }, Attachments());
            // The converted file must begin with a CFOG line, then the recipients in the order
            // they were added, then an empty line.
            Assert.StartsWith("CFOG\nbob@example.com\nann@example.com\n\n", Contents(1));
        }

        [Fact]
        public void InfoStartsAlsalorWhenItIsNotRunningAndAsksForItsAboutWindow()
        {
            // Without the running file, Alsalor counts as not running, so pressing Info has to
            // start it. No message box may appear, and the log holds only the about request.
            File.Delete(Path.Combine(alsalor, "running"));
            string output = Run(install, "press:Info");
            Assert.DoesNotContain("message:", output);
            Assert.Equal("Show About\n", Log);
        }

        [Fact]
        public void ALegacyAccountIsRefusedOnPressAndOnSend()
        {
            // Writing 2 instead of 1 to the account file gives the legacy account this test is
            // about. The press shows the refusal once, leaves the toggle released and leaves the
            // attachment as it was.
            File.WriteAllText(Path.Combine(alsalor, "account"), "2");
            string output = Run(install, "to:bob@example.com", "attach:" + PathOf("a.pdf"), Press);
            Assert.Equal(1, Count(output, "message: Your current Alsalor ID cannot be used"));
            Assert.False(AddinModule.CurrentInstance.adxRibbonButton_EncryptAttachments.Pressed);
            Assert.Equal(new[] { "a.pdf" }, Attachments());

            // The setting is then forced on, so the send meets the same refusal once and is
            // cancelled.
            new AddinModule().SetCryptingWanted(true);
            output = Run(install, "to:bob@example.com", "attach:" + PathOf("a.pdf"), "send");
            Assert.Equal(1, Count(output, "message: Your current Alsalor ID cannot be used"));
            Assert.False(mail.Sent);
        }

        [Fact]
        public void ARecipientWithoutAnAlsalorAccountFailsTheConversionAndTheSend()
        {
            string output = Run(install, "to:bob@example.com", "to:eve@example.com", "attach:" + PathOf("a.pdf"), Press, "send");
            Assert.Equal(1, Count(output, "message: Error encrypting attachment for the given Email address"));
            Assert.Equal(new[] { "a.pdf" }, Attachments());
            Assert.False(mail.Sent);
        }

        [Fact]
        public void AMailWithOnlyEmbeddedImagesIsNotConverted()
        {
            // A mail whose only attachment is an embedded image is left unconverted, and no
            // encryption request reaches the log.
            Run(install, "to:bob@example.com", "embed:" + PathOf("logo.png"), Press);
            Assert.Equal(new[] { "logo.png" }, Attachments());
            Assert.DoesNotContain("Enc", Log);
        }

        [Fact]
        public void AMailWithoutRecipientsIsSentWithoutConversion()
        {
            // Even with the setting on, a mail with no recipients is sent unconverted.
            new AddinModule().SetCryptingWanted(true);
            Run(install, "attach:" + PathOf("a.pdf"), "send");
            Assert.True(mail.Sent);
            Assert.Equal(new[] { "a.pdf" }, Attachments());
            Assert.DoesNotContain("Enc", Log);
        }

        [Fact]
        public void WithoutAlsalorPressingTheToggleShowsOneErrorAndKeepsTheSetting()
        {
            // With no install argument, Alsalor's registry value is missing. The press shows
            // exactly one message, the not-installed error, and the stored setting stays off.
            string output = Run("to:bob@example.com", "attach:" + PathOf("a.pdf"), Press);
            Assert.Equal(1, Count(output, "message:"));
            Assert.Contains(NotInstalled, output);
            Assert.False(new AddinModule().IsCryptingWanted());
            Assert.Equal(new[] { "a.pdf" }, Attachments());
        }

        [Fact]
        public void WithoutAlsalorASendWithTheTogglePressedIsCancelled()
        {
            // With the setting on and Alsalor not installed, the send shows the not-installed
            // error and is cancelled.
            new AddinModule().SetCryptingWanted(true);
            string output = Run("to:bob@example.com", "attach:" + PathOf("a.pdf"), "send");
            Assert.Contains(NotInstalled, output);
            Assert.False(mail.Sent);
        }
    }
}
