/*
 * Adds an encrypt toggle and an info button to the mail-compose ribbon of Outlook and, while the
 * toggle is pressed, hands a mail's attachments to an external helper process for conversion.
 * Recipients are collected as SMTP addresses and attachments are saved to the temp folder. A
 * null-separated message is then sent through a native library in the helper's install folder, and
 * the one-byte-per-file answer decides which attachments are replaced by converted files. The
 * toggle state is kept in an XML file and restored at startup. An item-events helper is connected
 * to the open or selected mail and disconnected on close, send and shutdown.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.ComponentModel;
using System.Xml.Serialization;
using System.IO;
using System.Reflection;
using System.Globalization;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using AddinExpress.MSO;
using Microsoft.Office.Interop.Outlook;
using System.Security.AccessControl;
using Microsoft.Win32;

namespace QualeLix
{
    /// <summary>
    /// COM-visible add-in module loaded by Outlook. The Guid and ProgId attributes identify it when
    /// AddinRegister and AddinUnregister below are run during COM registration. One instance holds
    /// the ribbon controls, the event component, the persisted toggle flag and the item-events
    /// helper, and all handlers below share them.
    /// </summary>
    [GuidAttribute("0F5D21A4-D59D-4D0F-8373-5BD3C5DF8308"),
    ProgIdAttribute("QualeLix.AddinModule")]
    public class AddinModule : AddinExpress.MSO.ADXAddinModule
    {
        //class for saving all changes until restart
        public class ApplicationSettings
        {
            /// <summary>
            /// The only serialized member. XmlSerializer writes it as an element of the same name.
            /// When the file is missing, or this element is missing from it, the value stays false,
            /// so encryption starts out off.
            /// </summary>
            public bool bEncryptingAttachmentsWanted;
        }

        /// <summary>
        /// The values match the second byte of the answer to the account-type request.
        /// checkAlsalorAccount casts that byte and accepts only NormalAccount (1). A byte outside
        /// 0–2 still casts without error and is treated like any other non-normal type, so
        /// encryption is refused.
        /// </summary>
        private enum AccountUpgradeType : int
        {
            NotVerifiedAccount = 0,
            NormalAccount = 1,
            LegacyAccount = 2,
        }

        #region native methods

        //MAPI, ole32
        internal class MAPI
        {
            /// <summary>
            /// HRESULT success code. It is compared with the results of ResolveName, OpenEntry,
            /// HrGetOneProp and MAPIInitialize, and any other value counts as failure.
            /// </summary>
            public const int S_OK = 0;

            /// <summary>
            /// ORed into a base type, this flag marks a multi-valued property. For example,
            /// PT_MV_TSTRING = 0x1000 | 0x001E = 0x101E, a list of ANSI strings.
            /// </summary>
            public const uint MV_FLAG = 0x1000;
            public const uint PT_UNSPECIFIED = 0x0000;
            public const uint PT_NULL = 0x0001;
            public const uint PT_I2 = 0x0002;
            public const uint PT_LONG = 0x0003;
            public const uint PT_R4 = 0x0004;
            public const uint PT_DOUBLE = 0x0005;
            public const uint PT_CURRENCY = 0x0006;
            public const uint PT_APPTIME = 0x0007;
            public const uint PT_ERROR = 0x000a;
            public const uint PT_BOOLEAN = 0x000b;
            public const uint PT_OBJECT = 0x000d;
            public const uint PT_I8 = 0x0014;
            public const uint PT_STRING8 = 0x001e;
            public const uint PT_UNICODE = 0x001f;
            public const uint PT_SYSTIME = 0x0040;
            public const uint PT_CLSID = 0x0048;
            public const uint PT_BINARY = 0x0102;
            public const uint PT_MV_TSTRING = (MV_FLAG | PT_STRING8);

            /// <summary>
            /// A property tag puts a 16-bit property id in the high word and the type in the low
            /// word. For example, PR_SENDER_NAME = (0x0C1A &lt;&lt; 16) | 0x001E = 0x0C1A001E. The
            /// _W variants differ only in the type half, which is PT_UNICODE instead of PT_STRING8.
            /// </summary>
            public const uint PR_SENDER_ADDRTYPE = ((0x0c1eu << 16) | PT_STRING8);
            public const uint PR_SENDER_EMAIL_ADDRESS = ((0x0c1fu << 16) | PT_STRING8);
            public const uint PR_SENDER_NAME = ((0x0c1au << 16) | PT_STRING8);

            public const uint PR_ADDRTYPE = ((0x3002u << 16) | PT_STRING8);
            public const uint PR_ADDRTYPE_W = ((0x3002u << 16) | PT_UNICODE);

            public const uint PR_EMAIL_ADDRESS = ((0x3003u << 16) | PT_STRING8);
            public const uint PR_EMAIL_ADDRESS_W = ((0x3003u << 16) | PT_UNICODE);

            public const uint PR_DISPLAY_NAME = ((0x3001u << 16) | PT_STRING8);
            public const uint PR_DISPLAY_NAME_W = ((0x3001u << 16) | PT_UNICODE);

            /// <summary>
            /// GetSMTPAddress looks for this tag among the properties that ResolveName returns. Its
            /// binary value packs a byte count and a pointer, and the two are split before
            /// OpenEntry.
            /// </summary>
            public const uint PR_ENTRYID = ((0x0fffu << 16) | PT_BINARY);  // to open contact

            /// <summary>
            /// Multi-valued ANSI list of an address-book entry's addresses. GetSMTPAddress scans it
            /// for the entry that begins with "SMTP:".
            /// </summary>
            public const uint PR_EMS_AB_PROXY_ADDRESSES = ((0x800fu << 16) | PT_MV_TSTRING);

            public const uint PR_SMTP_ADDRESS = ((0x39FEu << 16) | PT_STRING8);
            public const uint PR_SMTP_ADDRESS_W = ((0x39FEu << 16) | PT_UNICODE);

            /// <summary>
            /// Logon flags. GetAddrBook first tries ALLOW_OTHERS | EXTENDED to share a session that
            /// is already open. If no session comes back, it tries NEW_SESSION | EXTENDED |
            /// USE_DEFAULT.
            /// </summary>
            public const uint MAPI_NEW_SESSION = 0x00000002;
            public const uint MAPI_FORCE_DOWNLOAD = 0x00001000;
            public const uint MAPI_LOGON_UI = 0x00000001;
            public const uint MAPI_ALLOW_OTHERS = 0x00000008;
            public const uint MAPI_EXPLICIT_PROFILE = 0x00000010;
            public const uint MAPI_EXTENDED = 0x00000020;
            public const uint MAPI_SERVICE_UI_ALWAYS = 0x00002000;
            public const uint MAPI_NO_MAIL = 0x00008000;
            public const uint MAPI_USE_DEFAULT = 0x00000040;

            /// <summary>
            /// AB_NO_DIALOG is passed to OpenAddressBook. MAPI_DIALOG is passed to ResolveName,
            /// which lets MAPI show its own resolution dialog when a name cannot be resolved
            /// unambiguously.
            /// </summary>
            public const uint AB_NO_DIALOG = 0x00000001;
            public const uint MAPI_DIALOG = 0x00000008;

            public const string IID_IMAPIProp = "00020303-0000-0000-C000-000000000046";

            [DllImport("MAPI32.DLL", EntryPoint = "HrGetOneProp@12", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Winapi)]
            public static extern int HrGetOneProp(IntPtr pmp, uint ulPropTag, out IntPtr ppProp);

            /// <summary>
            /// Frees memory that MAPI allocated. Here that is the property block returned by
            /// HrGetOneProp in GetSMTPAddress.
            /// </summary>
            [DllImport("MAPI32.DLL", EntryPoint = "MAPIFreeBuffer@4", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Winapi)]
            public static extern void MAPIFreeBuffer(IntPtr lpBuffer);

            [DllImport("MAPI32.DLL", EntryPoint = "MAPIInitialize@4", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Winapi)]
            public static extern int MAPIInitialize(IntPtr lpMapiInit);

            /// <summary>
            /// GetAddrBook passes null for the profile name and password, so which session is used
            /// depends only on the flags given.
            /// </summary>
            [DllImport("MAPI32.DLL", EntryPoint = "MAPILogonEx@20", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Winapi)]
            public static extern int MAPILogonEx(uint ulUIParam,
                [MarshalAs(UnmanagedType.LPWStr)] string lpszProfileName,
                [MarshalAs(UnmanagedType.LPWStr)] string lpszPassword, uint flFlags,
                out IntPtr lppSession);

        }

        //SPropValue
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
        public struct SPropValue
        {
            /// <summary>
            /// Mirrors the 16-byte MAPI property value on 32-bit: the tag at offset 0, padding at 4
            /// and an 8-byte value union at 8. GetSMTPAddress reads arrays of these with a 16-byte
            /// stride.
            /// </summary>
            public uint ulPropTag;
            public uint dwAlignPad;
            /// <summary>
            /// For binary and multi-valued properties, the low 32 bits hold a count and the high 32
            /// bits a pointer. GetSMTPAddress splits the value that way with &amp; 0xFFFFFFFF and
            /// &gt;&gt; 32.
            /// </summary>
            public Int64 Value;
        }

        //IAddrBook
        [ComImport]
        [ComVisible(false)]
        [Guid("00020309-0000-0000-C000-000000000046")]
        [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        public interface IAddrBook
        {
            /// <summary>
            /// The methods must stay in the vtable order of IMAPIProp followed by IAddrBook,
            /// because COM calls them by slot and not by name. PreserveSig makes each method return
            /// its HRESULT as an int instead of throwing.
            /// </summary>
            [PreserveSig]
            int GetLastError(int hResult, uint ulFlags, out IntPtr lppMAPIError);
            [PreserveSig]
            int SaveChanges(uint ulFlags);
            [PreserveSig]
            int GetProps(IntPtr lpPropTagArray, uint ulFlags, out uint lpcValues, out IntPtr lppPropArray);
            [PreserveSig]
            int GetPropList(uint ulFlags, out IntPtr lppPropTagArray);
            [PreserveSig]
            int OpenProperty(uint ulPropTag, ref Guid lpiid, uint ulInterfaceOptions,
                uint ulFlags, out IntPtr lppUnk);
            [PreserveSig]
            int SetProps(uint cValues, IntPtr lpPropArray, out IntPtr lppProblems);
            [PreserveSig]
            int DeleteProps(IntPtr lpPropTagArray, out IntPtr lppProblems);
            [PreserveSig]
            int CopyTo(uint ciidExclude, ref Guid rgiidExclude, IntPtr lpExcludeProps, uint ulUIParam,
                IntPtr lpProgress, ref Guid lpInterface, IntPtr lpDestObj, uint ulFlags, out IntPtr lppProblems);
            [PreserveSig]
            int CopyProps(IntPtr lpIncludeProps, uint ulUIParam, IntPtr lpProgress, ref Guid lpInterface,
                IntPtr lpDestObj, uint ulFlags, out IntPtr lppProblems);
            [PreserveSig]
            int GetNamesFromIDs(out IntPtr lppPropTags, ref Guid lpPropSetGuid, uint ulFlags,
                out uint lpcPropNames, out IntPtr lpppPropNames);
            [PreserveSig]
            int GetIDsFromNames(uint cPropNames, ref IntPtr lppPropNames, uint ulFlags, out IntPtr lppPropTags);
            /// <summary>
            /// GetSMTPAddress passes IntPtr.Zero as the interface, so the entry comes back with its
            /// default interface. The raw pointer it returns is released there with
            /// Marshal.Release.
            /// </summary>
            [PreserveSig]
            int OpenEntry(uint cbEntryID, IntPtr lpEntryID, IntPtr lpInterface, uint ulFlags,
                out uint lpulObjType, out IntPtr lppUnk);
            [PreserveSig]
            int CompareEntryIDs(uint cbEntryID1, IntPtr lpEntryID1, uint cbEntryID2, IntPtr lpEntryID2,
                uint ulFlags, out uint lpulResult);
            [PreserveSig]
            int Advise(uint cbEntryID, IntPtr lpEntryID, uint ulEventMask, IntPtr lpAdviseSink,
                out uint lpulConnection);
            [PreserveSig]
            int Unadvise(uint ulConnection);
            [PreserveSig]
            int CreateOneOff([MarshalAs(UnmanagedType.LPWStr)] string lpszName,
                [MarshalAs(UnmanagedType.LPWStr)] string lpszAdrType, [MarshalAs(UnmanagedType.LPWStr)] string lpszAddress,
                uint ulFlags, out uint lpcbEntryID, out IntPtr lppEntryID);
            [PreserveSig]
            int NewEntry(uint ulUIParam, uint ulFlags, uint cbEIDContainer, IntPtr lpEIDContainer,
                uint cbEIDNewEntryTpl, IntPtr lpEIDNewEntryTpl, out uint lpcbEIDNewEntry, out IntPtr lppEIDNewEntry);
            /// <summary>
            /// lpAdrList points to an unmanaged address list that GetSMTPAddress builds by hand. On
            /// success, MAPI may replace the row's property count and array with the resolved
            /// properties, so the caller reads them back afterwards.
            /// </summary>
            [PreserveSig]
            int ResolveName(uint ulUIParam, uint ulFlags, [MarshalAs(UnmanagedType.LPWStr)] string lpszNewEntryTitle, IntPtr lpAdrList);
            [PreserveSig]
            int Address(out uint lpulUIParam, IntPtr lpAdrParms, out IntPtr lppAdrList);
            [PreserveSig]
            int Details(out uint lpulUIParam, IntPtr lpfnDismiss, IntPtr lpvDismissContext, uint cbEntryID,
                IntPtr lpEntryID, IntPtr lpfButtonCallback, IntPtr lpvButtonContext,
                [MarshalAs(UnmanagedType.LPWStr)] string lpszButtonText, uint ulFlags);
            [PreserveSig]
            int RecipOptions(uint ulUIParam, uint ulFlags, IntPtr lpRecip);
            [PreserveSig]
            int QueryDefaultRecipOpt([MarshalAs(UnmanagedType.LPWStr)] string lpszAdrType, uint ulFlags, out uint lpcValues, out IntPtr lppOptions);
            [PreserveSig]
            int GetPAB(out uint lpcbEntryID, out IntPtr lppEntryID);
            [PreserveSig]
            int SetPAB(uint cbEntryID, IntPtr lpEntryID);
            [PreserveSig]
            int GetDefaultDir(out uint lpcbEntryID, out IntPtr lppEntryID);
            [PreserveSig]
            int SetDefaultDir(uint cbEntryID, IntPtr lpEntryID);
            [PreserveSig]
            int GetSearchPath(uint ulFlags, out IntPtr lppSearchPath);
            [PreserveSig]
            int SetSearchPath(uint ulFlags, IntPtr lpSearchPath);
            [PreserveSig]
            int PrepareRecips(uint ulFlags, IntPtr lpSPropTagArray, IntPtr lpRecipList);
        }

        //IMAPISession
        [ComImport]
        [ComVisible(false)]
        [Guid("00020300-0000-0000-C000-000000000046")]
        [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        public interface IMAPISession
        {
            /// <summary>
            /// The same vtable slot-order rule as IAddrBook applies here. In this class only
            /// OpenAddressBook is called on a session.
            /// </summary>
            [PreserveSig]
            int GetLastError(int hResult, uint ulFlags, out IntPtr lppMAPIError);
            [PreserveSig]
            int GetMsgStoresTable(uint ulFlags, out IntPtr lppTable);
            [PreserveSig]
            int OpenMsgStore(uint ulUIParam, uint cbEntryID, IntPtr lpEntryID, ref Guid lpInterface,
                uint ulFlags, out IntPtr lppMDB);
            /// <summary>
            /// GetAddrBook reads the returned pointer, not the HRESULT, to decide whether an
            /// address book was opened.
            /// </summary>
            [PreserveSig]
            int OpenAddressBook(uint ulUIParam, IntPtr lpInterface, uint ulFlags, out IntPtr lppAdrBook);
            [PreserveSig]
            int OpenProfileSection(ref Guid lpUID, ref Guid lpInterface, uint ulFlags, out IntPtr lppProfSect);
            [PreserveSig]
            int GetStatusTable(uint ulFlags, out IntPtr lppTable);
            [PreserveSig]
            int OpenEntry(uint cbEntryID, IntPtr lpEntryID, ref Guid lpInterface, uint ulFlags,
                out uint lpulObjType, out IntPtr lppUnk);
            [PreserveSig]
            int CompareEntryIDs(uint cbEntryID1, IntPtr lpEntryID1, uint cbEntryID2, IntPtr lpEntryID2,
                uint ulFlags, out uint lpulResult);
            [PreserveSig]
            int Advise(uint cbEntryID, IntPtr lpEntryID, uint ulEventMask, IntPtr lpAdviseSink,
                out uint lpulConnection);
            [PreserveSig]
            int Unadvise(uint ulConnection);
            [PreserveSig]
            int MessageOptions(uint ulUIParam, uint ulFlags, [MarshalAs(UnmanagedType.LPWStr)] string lpszAdrType, IntPtr lpMessage);
            [PreserveSig]
            int QueryDefaultMessageOpt([MarshalAs(UnmanagedType.LPWStr)] string lpszAdrType, uint ulFlags, out uint lpcValues, out IntPtr lppOptions);
            [PreserveSig]
            int EnumAdrTypes(uint ulFlags, out uint lpcAdrTypes, out IntPtr lpppszAdrTypes);
            [PreserveSig]
            int QueryIdentity(out uint lpcbEntryID, out IntPtr lppEntryID);
            [PreserveSig]
            int Logoff(uint ulUIParam, uint ulFlags, uint ulReserved);
            [PreserveSig]
            int SetDefaultStore(uint ulFlags, uint cbEntryID, IntPtr lpEntryID);
            [PreserveSig]
            int AdminServices(uint ulFlags, out IntPtr lppServiceAdmin);
            [PreserveSig]
            int ShowForm(uint ulUIParam, IntPtr lpMsgStore, IntPtr lpParentFolder, ref Guid lpInterface,
                uint ulMessageToken, IntPtr lpMessageSent, uint ulFlags, uint ulMessageStatus,
                uint ulMessageFlags, uint ulAccess, [MarshalAs(UnmanagedType.LPWStr)] string lpszMessageClass);
            [PreserveSig]
            int PrepareForm(ref Guid lpInterface, IntPtr lpMessage, out uint lpulMessageToken);
        }
        #endregion

        /// <summary>
        /// Created in AddinModule_AddinStartupComplete, so it is null before startup completes.
        /// Send, inspector-close, explorer-activate and shutdown handlers test it for null.
        /// InspectorActivate and ConnectToSelectedItem rely on their catch blocks instead.
        /// </summary>
        OutlookItemEventsClass outlookItemEvents;
        ADXRibbonBox adxRibbonBox2;
        ADXRibbonTab adxRibbonTab1;
        ADXRibbonGroup adxRibbonGroup1;
        /// <summary>
        /// The Pressed state of this toggle is the "encrypt on" switch that ItemSend,
        /// EncryptOrDecryptAttachments and the startup restore read or set.
        /// </summary>
        public ADXRibbonButton adxRibbonButton_EncryptAttachments;
        private System.Windows.Forms.ImageList imageList1;
        private AddinExpress.MSO.ADXRibbonButton adxRibbonButton_About;
        private AddinExpress.MSO.ADXOutlookAppEvents adxOutlookEvents;
        private AddinExpress.MSO.ADXRibbonBox adxRibbonBox1;
        private System.ComponentModel.IContainer components;
        /// <summary>
        /// Starts true and is set false in adxOutlookEvents_ExplorerClose once no explorer is left.
        /// After that, InspectorActivate stops connecting item events. Nothing in this class sets
        /// it back to true.
        /// </summary>
        private bool canConnect = true;

        /// <summary>
        /// Raised around programmatic changes to the toggle so that OnClick skips saving the
        /// setting and converting attachments. OnClick resets it to false when it finishes
        /// normally.
        /// </summary>
        public bool bDoNotTriggerIpcOnTogglePressedButton = false;

        //language
        System.Globalization.CultureInfo ci = CultureInfo.CurrentCulture;

        #region Add-in Express automatic code

        // Required by Add-in Express - do not modify
        // the methods within this region
        public override System.ComponentModel.IContainer GetContainer()
        {
            // Created lazily, so a container exists even if this is called before
            // InitializeComponent has run.
            if (components == null)
                components = new System.ComponentModel.Container();
            return components;
        }

        [ComRegisterFunctionAttribute()]
        public static void AddinRegister(System.Type t)
        {
            // Called by COM registration, for example during regasm, to write the add-in's
            // registry entries. AddinUnregister below removes them.
            AddinExpress.MSO.ADXAddinModule.ADXRegister(t);
        }

        [ComUnregisterFunctionAttribute()]
        public static void AddinUnregister(System.Type t)
        {
            AddinExpress.MSO.ADXAddinModule.ADXUnregister(t);
        }

        /// <summary>
        /// Adds nothing to the base behaviour. It only forwards to it.
        /// </summary>
        public override void UninstallControls()
        {
            base.UninstallControls();
        }
        #endregion

        /// <summary>
        /// Visual styles are enabled before InitializeComponent, so forms and message boxes created
        /// later by the add-in use them.
        /// </summary>
        public AddinModule()
        {
            System.Windows.Forms.Application.EnableVisualStyles();
            InitializeComponent();
            //Translate:

            //Set strings according to desired language
            string outlookOneClickButtonText = "Info";
            string outlookOneClickScreenTip = "Information about Alsalor";
            string outlookOneClickSuperTip = "Open the Info Form of the Alsalor Application";
            string outlookOneClickButtonText2 = "Encrypt Attachments";
            string outlookOneClickScreenTip2 = "Automatic encryption of attached files";
            string outlookOneClickSuperTip2 = "When pressed, all attached files are encrypted on sending. All receivers can decrypt the files using their Alsalor Account.";

            switch (ci.CompareInfo.LCID)
            {
                case 1031: //German (Germany)
                    outlookOneClickButtonText = "Info";
                    outlookOneClickScreenTip = "Alsalor Information";
                    outlookOneClickSuperTip = "Zeigt Informationen über Alsalor";
                    outlookOneClickButtonText2 = "Anhänge verschlüsseln";
                    outlookOneClickScreenTip2 = "Automatisches Verschlüsseln der angehängten Dateien";
                    outlookOneClickSuperTip2 = "Wenn aktiviert werden alle nicht verschlüsselten, angehängten Dateien beim Senden verschlüsselt. Alle Empfänger können diese verschlüsselten Anhänge wieder entschlüsseln.";
                    break;
                case 3082: //Spanish - Spain (Modern Sort)
                case 1036: //Fench - France
                    break;
            }

            this.adxRibbonButton_About.Caption = outlookOneClickButtonText;
            this.adxRibbonButton_About.ScreenTip = outlookOneClickScreenTip;
            this.adxRibbonButton_About.SuperTip = outlookOneClickSuperTip;

            this.adxRibbonButton_EncryptAttachments.Caption = outlookOneClickButtonText2;
            this.adxRibbonButton_EncryptAttachments.ScreenTip = outlookOneClickScreenTip2;
            this.adxRibbonButton_EncryptAttachments.SuperTip = outlookOneClickSuperTip2;
        }

        /// <summary>
        /// Builds the ribbon tree for the mail-compose ribbon only. The tree is the built-in
        /// new-mail tab (chosen by IdMso), then one group, then two boxes, each holding a large
        /// button. It also wires the click, Outlook and lifecycle handlers. Image indices point
        /// into imageList1: 0 is the file-type picture on the encrypt toggle and 1 the icon on the
        /// info button.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(AddinModule));
            this.adxRibbonTab1 = new AddinExpress.MSO.ADXRibbonTab(this.components);
            this.adxRibbonGroup1 = new AddinExpress.MSO.ADXRibbonGroup(this.components);
            this.adxRibbonBox1 = new AddinExpress.MSO.ADXRibbonBox(this.components);
            this.adxRibbonButton_EncryptAttachments = new AddinExpress.MSO.ADXRibbonButton(this.components);
            this.imageList1 = new System.Windows.Forms.ImageList(this.components);
            this.adxRibbonBox2 = new AddinExpress.MSO.ADXRibbonBox(this.components);
            this.adxRibbonButton_About = new AddinExpress.MSO.ADXRibbonButton(this.components);
            this.adxOutlookEvents = new AddinExpress.MSO.ADXOutlookAppEvents(this.components);
            // 
            // adxRibbonTab1
            // 
            this.adxRibbonTab1.Caption = "adxRibbonTab1";
            this.adxRibbonTab1.Controls.Add(this.adxRibbonGroup1);
            this.adxRibbonTab1.Id = "adxRibbonTab_9274d1a8a9f542e19f010c05d5b5d824";
            this.adxRibbonTab1.IdMso = "TabNewMailMessage";
            this.adxRibbonTab1.Ribbons = AddinExpress.MSO.ADXRibbons.msrOutlookMailCompose;
            // 
            // adxRibbonGroup1
            // 
            this.adxRibbonGroup1.Caption = "Alsalor";
            this.adxRibbonGroup1.Controls.Add(this.adxRibbonBox1);
            this.adxRibbonGroup1.Controls.Add(this.adxRibbonBox2);
            this.adxRibbonGroup1.Id = "adxRibbonGroup_73f89ef4b52442269f4dc6bb79b9f439";
            this.adxRibbonGroup1.ImageTransparentColor = System.Drawing.Color.Transparent;
            this.adxRibbonGroup1.Ribbons = AddinExpress.MSO.ADXRibbons.msrOutlookMailCompose;
            // 
            // adxRibbonBox1
            // 
            this.adxRibbonBox1.Controls.Add(this.adxRibbonButton_EncryptAttachments);
            this.adxRibbonBox1.Id = "adxRibbonBox_fb001d5350b64ede816002d799b22ba2";
            this.adxRibbonBox1.Ribbons = AddinExpress.MSO.ADXRibbons.msrOutlookMailCompose;
            // 
            // adxRibbonButton_EncryptAttachments
            // 
            this.adxRibbonButton_EncryptAttachments.Caption = "Encrypt Attachments";
            this.adxRibbonButton_EncryptAttachments.Description = "Encrypts all attached files when activated";
            this.adxRibbonButton_EncryptAttachments.Id = "adxRibbonButton_981484ec1f514dc4a04be86c5a5992ef";
            this.adxRibbonButton_EncryptAttachments.Image = 0;
            this.adxRibbonButton_EncryptAttachments.ImageList = this.imageList1;
            this.adxRibbonButton_EncryptAttachments.ImageTransparentColor = System.Drawing.Color.Transparent;
            this.adxRibbonButton_EncryptAttachments.Ribbons = AddinExpress.MSO.ADXRibbons.msrOutlookMailCompose;
            this.adxRibbonButton_EncryptAttachments.Size = AddinExpress.MSO.ADXRibbonXControlSize.Large;
            this.adxRibbonButton_EncryptAttachments.ToggleButton = true;
            this.adxRibbonButton_EncryptAttachments.OnClick += new AddinExpress.MSO.ADXRibbonOnAction_EventHandler(this.adxRibbonButton_EncryptAttachments_OnClick);
            // 
            // imageList1
            // 
            this.imageList1.ImageStream = ((System.Windows.Forms.ImageListStreamer)(resources.GetObject("imageList1.ImageStream")));
            this.imageList1.TransparentColor = System.Drawing.Color.Transparent;
            this.imageList1.Images.SetKeyName(0, "filetype48x48.png");
            this.imageList1.Images.SetKeyName(1, "icon48x48.png");
            // 
            // adxRibbonBox2
            // 
            this.adxRibbonBox2.Controls.Add(this.adxRibbonButton_About);
            this.adxRibbonBox2.Id = "adxRibbonBox_6240fbd9132042fba600aa0759bc50e4";
            this.adxRibbonBox2.Ribbons = AddinExpress.MSO.ADXRibbons.msrOutlookMailCompose;
            // 
            // adxRibbonButton_About
            // 
            this.adxRibbonButton_About.Caption = "Info";
            this.adxRibbonButton_About.Description = "Show information about Alsalor";
            this.adxRibbonButton_About.Id = "adxRibbonButton_6c002c8288a446b6a8b00239d63e0870";
            this.adxRibbonButton_About.Image = 1;
            this.adxRibbonButton_About.ImageList = this.imageList1;
            this.adxRibbonButton_About.ImageTransparentColor = System.Drawing.Color.Transparent;
            this.adxRibbonButton_About.Ribbons = AddinExpress.MSO.ADXRibbons.msrOutlookMailCompose;
            this.adxRibbonButton_About.Size = AddinExpress.MSO.ADXRibbonXControlSize.Large;
            this.adxRibbonButton_About.OnClick += new AddinExpress.MSO.ADXRibbonOnAction_EventHandler(this.adxRibbonButton_About_OnClick);
            // 
            // adxOutlookEvents
            // 
            this.adxOutlookEvents.ItemSend += new AddinExpress.MSO.ADXOlItemSend_EventHandler(this.adxOutlookEvents_ItemSend);
            this.adxOutlookEvents.InspectorActivate += new AddinExpress.MSO.ADXOlInspector_EventHandler(this.adxOutlookEvents_InspectorActivate);
            this.adxOutlookEvents.InspectorClose += new AddinExpress.MSO.ADXOlInspector_EventHandler(this.adxOutlookEvents_InspectorClose);
            this.adxOutlookEvents.ExplorerActivate += new AddinExpress.MSO.ADXOlExplorer_EventHandler(this.adxOutlookEvents_ExplorerActivate);
            this.adxOutlookEvents.ExplorerClose += new AddinExpress.MSO.ADXOlExplorer_EventHandler(this.adxOutlookEvents_ExplorerClose);
            this.adxOutlookEvents.ExplorerSelectionChange += new AddinExpress.MSO.ADXOlExplorer_EventHandler(this.adxOutlookEvents_ExplorerSelectionChange);
            // 
            // AddinModule
            // 
            this.AddinName = "QualeLix";
            this.SupportedApps = ((AddinExpress.MSO.ADXOfficeHostApp)(AddinExpress.MSO.ADXOfficeHostApp.ohaOutlook));
            this.AddinStartupComplete += new AddinExpress.MSO.ADXEvents_EventHandler(this.AddinModule_AddinStartupComplete);
            this.AddinBeginShutdown += new AddinExpress.MSO.ADXEvents_EventHandler(this.AddinModule_AddinBeginShutdown);

        }

        //addin operations ---------------------------------------

        //Returns reference to the currently active instance of the module 
        public static AddinModule CurrentInstance
        {
            get
            {
                // The cast uses as, so this is null when the current module instance is not an
                // AddinModule.
                return AddinExpress.MSO.ADXAddinModule.CurrentInstance as AddinModule;
            }
        }

        //Returns reference to the host application - Microsoft Outlook 
        public Microsoft.Office.Interop.Outlook._Application OutlookApp
        {
            get
            {
                // Null when the host is not Outlook. Callers such as GetCurrentMailItem and
                // ExplorerClose dereference it directly.
                return this.HostApplication as Microsoft.Office.Interop.Outlook._Application;
            }
        }

        //Ipc message main function
        public bool SendIpcMessageAndWaitForAnswer(string IpcMessage, ref byte[] IpcAnswer)
        {
            // Sends one command to the helper process and fills IpcAnswer in place with its reply.
            // The helper's folder comes from the registry, and the native IPC library there is
            // loaded only for the length of this call. On a failed send, the helper is started and
            // the send is tried once more. Returns false after showing an error box when the path
            // is missing or both sends fail. Missing exports throw EntryPointNotFoundException,
            // which this method does not catch.
            string strIPCerrorContactingCf = "Error contacting the cf progress";
            string sErrorReadingCfPathFromRegistry = "Error getting Alsalor-Path from Registry";

            switch (ci.CompareInfo.LCID)
            {
                case 1031: //German (Germany)
                    strIPCerrorContactingCf = "Fehler beim Kontaktieren des Alsalor Prozesses";
                    sErrorReadingCfPathFromRegistry = "Fehler beim Lesen des Alsalor Pfades";
                    break;
                case 3082: //Spanish - Spain (Modern Sort)
                case 1036: //Fench - France

                    break;
            }

            //Get the installation path of Alsalor from the Registry
            string sAlsalorPath;
            if (GetAlsalorPath(out sAlsalorPath))
            {
                bool bSuccessCConversionSendIpcMessageW = false;

                //add '\0' at end of IpcMessage
                IpcMessage += '\0';

                // GetUpperBound(0) is the highest index of the array, one less than its length. So
                // the 4-byte answer buffer used by checkAlsalorAccount is passed with a size of 3.
                UInt32 uiIpcAnswerSize = (uint)IpcAnswer.GetUpperBound(0);

                // The using block disposes the library wrapper on every path out of it: the false
                // return below, a thrown exception, or normal completion.
                string sEvberaIpcDllPath = sAlsalorPath + Path.DirectorySeparatorChar + @"EvberaIPC.dll";
                using (UnmanagedLibrary evberaIpcLibrary = new UnmanagedLibrary(sEvberaIpcDllPath))
                {
                    // A null delegate counts as a missing export. It is turned into an
                    // EntryPointNotFoundException before anything is sent.
                    EVBERA_SendIpcMessageDelegate EVBERA_SendIpcMessage = evberaIpcLibrary.GetUnmanagedFunction<EVBERA_SendIpcMessageDelegate>("EVBERA_SendIpcMessage");
                    if (EVBERA_SendIpcMessage == null)
                    {
                        throw new EntryPointNotFoundException("Unable to find an entry point named 'EVBERA_SendIpcMessage'");
                    }

                    EVBERA_AllowAlsalorSetForegroundWindow EVBERA_AllowAlsalorSetForegroundWindow_CF1 = evberaIpcLibrary.GetUnmanagedFunction<EVBERA_AllowAlsalorSetForegroundWindow>("EVBERA_AllowAlsalorSetForegroundWindow");
                    if (EVBERA_AllowAlsalorSetForegroundWindow_CF1 == null)
                    {
                        throw new EntryPointNotFoundException("Unable to find an entry point named 'EVBERA_AllowAlsalorSetForegroundWindow'");
                    }
                    // This must be called before each send, so that the Alsalor process is
                    // allowed to bring its own window to the foreground in response.
                    EVBERA_AllowAlsalorSetForegroundWindow_CF1();

                    // Encoding.Unicode is UTF-16 little-endian, two bytes per character, and the
                    // terminator appended above is encoded too. For example, "Show About" plus
                    // '\0' is 11 characters, or 22 bytes. The byte count is passed, not the
                    // character count.
                    byte[] ba = Encoding.Unicode.GetBytes(IpcMessage);
                    uint strbytelength = (uint)ba.Length;

                    // Native code writes the reply into IpcAnswer. What the bytes mean depends on
                    // the command: a flag byte and a type byte for the account query, or one
                    // result code per file for a conversion.
                    bSuccessCConversionSendIpcMessageW = EVBERA_SendIpcMessage(ba,
                             strbytelength,
                             IpcAnswer,
                             uiIpcAnswerSize);

                    //check if the message sending succeed
                    //if it didn't, start Alsalor and try again
                    //(maybe Alsalor wasn't running)
                    if (!bSuccessCConversionSendIpcMessageW)
                    {
                        //start Alsalor
                        EVBERA_StartAlsaLorProcessDelegate EVBERA_StartAlsaLorProcess = evberaIpcLibrary.GetUnmanagedFunction<EVBERA_StartAlsaLorProcessDelegate>("EVBERA_StartAlsaLorProcess");
                        if (EVBERA_StartAlsaLorProcess == null)
                        {
                            throw new EntryPointNotFoundException("Unable to find an entry point named 'EVBERA_StartAlsaLorProcess'");
                        }

                        //if started, retry
                        if (EVBERA_StartAlsaLorProcess())
                        {
                            // Only one retry follows a successful start. If the start export
                            // returns false, no retry is made and the error box below is shown.
                            EVBERA_AllowAlsalorSetForegroundWindow_CF1();
                            bSuccessCConversionSendIpcMessageW = EVBERA_SendIpcMessage(ba,
                             strbytelength,
                             IpcAnswer,
                             uiIpcAnswerSize);
                        }
                    }

                    //still no success
                    //inform user and return false -> abort conversion
                    if (!bSuccessCConversionSendIpcMessageW)
                    {
                        // Callers treat this false as failure. ItemSend cancels the send, and the
                        // click handler shows its own error box as well, so that path shows two
                        // boxes.
                        MessageBox.Show(strIPCerrorContactingCf, "Alsalor", MessageBoxButtons.OK, MessageBoxIcon.Error);
                        return false;
                    }
                }//evberaIpcLibrary disposed
            }
            //getting Alsalor-Path failed
            else
            {

                // Reached when GetAlsalorPath returns false, that is, when the key is missing or
                // the value holds no usable folder part.
                MessageBox.Show(sErrorReadingCfPathFromRegistry, "Alsalor", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }

            return true;
        }

        /// <summary>
        /// The ref argument is set to null first, so it stays null when no inspector is active or
        /// when the inspector's item is not a MailItem, such as an appointment.
        /// </summary>
        private void GetCurrentMailItem(ref Microsoft.Office.Interop.Outlook.MailItem currentMailItem)
        {
            currentMailItem = null;
            Microsoft.Office.Interop.Outlook.Inspector ins = OutlookApp.ActiveInspector();
            if (ins != null)
            {
                currentMailItem = ins.CurrentItem as Microsoft.Office.Interop.Outlook.MailItem;
            }
        }

        /// <summary>
        /// Asks the helper for the account type and returns whether encryption may be used. If the
        /// IPC call fails, or the type is not normal, the toggle is released and false is returned.
        /// When the answer's first byte is 1, the second byte holds the type. Any other first byte
        /// returns true without checking a type. showUi controls only the upgrade message box.
        /// </summary>
        private bool checkAlsalorAccount(bool showUi)
        {
            string sMessageAlsalorIdCannotBeUsed = "Your current Alsalor ID cannot be used to share fogged files. To upgrade to a \"Alsalor\" account go to the Alsalor preferences dialog and select Account tab. The button \"Convert ID to Account\" upgrades your ID. At the moment all attachments are sent unencrypted!";

            switch (ci.CompareInfo.LCID)
            {
                case 1031: //German (Germany)
                    sMessageAlsalorIdCannotBeUsed = "Ihre derzeitige Alsalor ID kann nicht benutzt werden, um gefoggte Dateien zu verteilen. Aktualisieren Sie dazu einfach auf ein Alsalor Konto, indem Sie in den Einstellungen von Alsalor den Reiter \"Kontodetails\" auswählen und dann den Schalter \"Konvertiere ID\" anklicken. Im Moment werden alle Anhänge unverschlüsselt versendet!";
                    break;
                case 3082: //Spanish - Spain (Modern Sort)
                case 1036: //Fench - France
                    break;
            }

            byte[] IpcAnswer = new byte[4];
            // The command text is sent exactly as written here, so it must match what the helper
            // process expects character for character.
            string myIpcString = "GetUpradeAccountType";

            // If the IPC call itself fails, the toggle is released and false is returned, so
            // callers stop: the account could not be checked.
            if (!SendIpcMessageAndWaitForAnswer(myIpcString, ref IpcAnswer))
            {
                adxRibbonButton_EncryptAttachments.Pressed = false;
                return false;
            }

            //answer code received
            if (IpcAnswer[0] == 1)
            {
                // Example: an answer of {1, 2, …} casts to LegacyAccount, so the toggle is
                // released and false returned. An answer of {1, 1, …} is NormalAccount and passes.
                // An answer of {0, …} skips this block and returns true.
                AccountUpgradeType upgradeType = (AccountUpgradeType)IpcAnswer[1];
                if (upgradeType != AccountUpgradeType.NormalAccount)
                {
                    adxRibbonButton_EncryptAttachments.Pressed = false;
                    if (showUi)
                    {
                        MessageBox.Show(sMessageAlsalorIdCannotBeUsed, "Alsalor", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Runs when the user toggles the encrypt button, and pressed is the new state. Turning it
        /// on first checks the account, and a rejection returns before anything is saved.
        /// Otherwise, unless the suppress flag is set, the state is saved and the open mail's
        /// attachments are converted at once: encrypted when pressed, decrypted when released.
        /// bSend is false here, so the command carries no send marker.
        /// </summary>
        private void adxRibbonButton_EncryptAttachments_OnClick(object sender, AddinExpress.MSO.IRibbonControl control, bool pressed)
        {
            string errorMessage = "Error encrypting attachment for the given Email address, Please contact owner of the address to create a Alsalor Account";

            switch (ci.CompareInfo.LCID)
            {
                case 1031: //German (Germany)
                    errorMessage = "Fehler beim Verschlüsseln. Das Alsalor Konto zu der E-Mail Adresse wurde nicht gefunden. Bitte setzen Sie sich mit dem Empfänger in Verbindung, damit dieser ein Alsalor Konto zu der E-Mail erstellt.";
                    break;
                case 3082: //Spanish - Spain (Modern Sort)
                case 1036: //Fench - France
                    break;
            }

            //is the user allowed to use this functionality?
            if (pressed && !checkAlsalorAccount(true))
                return;

            // True only while code sets Pressed itself, as AddinModule_AddinStartupComplete does.
            // In that case neither the setting nor the mail is touched.
            if (!this.bDoNotTriggerIpcOnTogglePressedButton)
            {
                //save wanted setting
                if (pressed)
                {
                    this.SetCryptingWanted(true);
                }
                else
                {
                    this.SetCryptingWanted(false);
                }

                // AttachmentsFilenames starts empty. GetStringListOfAttachmentsAndSaveAttachments
                // fills it inside EncryptOrDecryptAttachments.
                List<string> Recipients = new List<string>();
                List<string> AttachmentsFilenames = new List<string>();

                Microsoft.Office.Interop.Outlook.MailItem currentMailItem = null;

                GetCurrentMailItem(ref currentMailItem);
                if (currentMailItem != null)
                {
                    GetRecipientsAdresses(currentMailItem, Recipients);

                    // A false result covers a failed IPC call, a file answer code of 2 and a
                    // failed account check. All of them show this same recipient message, after
                    // any box the failing call already showed.
                    if (!EncryptOrDecryptAttachments(currentMailItem, Recipients, AttachmentsFilenames, pressed, false))
                    {
                        //show error message
                        MessageBox.Show(errorMessage, "Alsalor", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }
                }
            }

            // Resets the flag after one click. The early return after a rejected account check
            // skips this line.
            this.bDoNotTriggerIpcOnTogglePressedButton = false;
        }

        /// <summary>
        /// The 3-byte answer is not read and the result is ignored. A failure is reported only by
        /// the box that SendIpcMessageAndWaitForAnswer shows.
        /// </summary>
        private void adxRibbonButton_About_OnClick(object sender, AddinExpress.MSO.IRibbonControl control, bool pressed)
        {
            byte[] IpcAnswer = new byte[3];

            string myIpcString = "Show About";
            SendIpcMessageAndWaitForAnswer(myIpcString, ref IpcAnswer);
        }

        //EVENTS--------------------------------------------------

        private void AddinModule_AddinStartupComplete(object sender, System.EventArgs e)
        {
            //data initialization. CAN ONLY BE USED ON CLICK
            //buttons must work with their states from here on
            this.outlookItemEvents = new OutlookItemEventsClass(this);

            //get fogging activation state for item (attached files)
            byte[] IpcAnswer = new byte[10];

            //is encrypting of attachments wanted?
            bool bSuccess = true;

            // Despite its name, the buffer gets no IPC reply here. Byte 0 simply holds the saved
            // setting as 1 or 0. bSuccess is set to true and never changed, so the branch below
            // always runs.
            IpcAnswer[0] = (IsCryptingWanted() ? (byte)1 : (byte)0);

            //settings retrieved, no ipc necessary
            if (bSuccess)
            {
                //do not trigger ipc ccall (again)
                this.bDoNotTriggerIpcOnTogglePressedButton = true;
                // If setting Pressed raises OnClick, the flag set just before makes the handler
                // skip saving and conversion. The flag is cleared right after, so the next real
                // click is handled normally.
                adxRibbonButton_EncryptAttachments.Pressed = ((IpcAnswer[0] == 1) ? true : false);
                this.bDoNotTriggerIpcOnTogglePressedButton = false;
            }
        }

        //Outlook email managing ---------------
        //Gets all recipients addresses and returns as List of strings
        //SMTP Strings are added without changing them. EX addresses are converted
        public void GetRecipientsAdresses(Microsoft.Office.Interop.Outlook._MailItem mail, List<string> ListRecipients)
        {
            // Recipients are read by 1-based index. The collection, each Recipient and each
            // AddressEntry are released in nested finally blocks, so a COM exception releases what
            // was already acquired. Such an exception still ends the loop and reaches the caller.
            Microsoft.Office.Interop.Outlook.Recipients recipients = mail.Recipients;
            if (recipients != null)
            {
                //looping from 1 because the for-each range loop has been changed and often doesnt work, just loops aprox half the iterations anymore
                try
                {
                    for (int i = 1; i <= recipients.Count; i++)
                    {
                        Microsoft.Office.Interop.Outlook.Recipient recipient = recipients[i];
                        if (recipient != null)
                        {
                            try
                            {
                                Microsoft.Office.Interop.Outlook.AddressEntry entry = recipient.AddressEntry;
                                if (entry != null)
                                {
                                    try
                                    {
                                        string sRecipientAddress = string.Empty;

                                        // "EX" marks an Exchange entry, whose Address is not an
                                        // SMTP address. Hosts of major version 14 or later resolve
                                        // it through GetExchangeUser, and older hosts go through
                                        // raw MAPI. Entries of any other type are added exactly as
                                        // stored.
                                        if (entry.Type == "EX")
                                        {
                                            if (this.HostMajorVersion >= 14)
                                            {
                                                sRecipientAddress = GetSMTPAddressViaOutlookObjectModel(entry);
                                            }
                                            else
                                            {
                                                sRecipientAddress = GetSMTPAddress(entry.Address);
                                            }
                                        }
                                        else
                                        {
                                            sRecipientAddress = entry.Address;
                                        }

                                        // Empty strings from failed resolution are added too. So
                                        // the list has one entry per recipient with an address
                                        // entry, not one per resolved address.
                                        ListRecipients.Add(sRecipientAddress);
                                    }
                                    finally
                                    {
                                        Marshal.ReleaseComObject(entry);
                                    }
                                }
                            }
                            finally
                            {
                                Marshal.ReleaseComObject(recipient);
                            }
                        }
                    }
                }
                finally
                {
                    Marshal.ReleaseComObject(recipients);
                }
            }
        }

        //ApplicationSettings class accessor functions

        public bool IsCryptingWanted()
        {
            // Reads the toggle state from the XML settings file in the user's application-data
            // folder. A missing file gives false. Any exception while opening or deserializing
            // also gives false, and the stream is closed in finally either way.
            ApplicationSettings myApplicationSettings = new ApplicationSettings();
            XmlSerializer xmlSerializer = null;
            FileStream myStreamReader = null;
            try
            {
                xmlSerializer = new XmlSerializer(typeof(ApplicationSettings));
                // The file name is appended with a literal backslash, so the result is a Windows
                // path under UserAppDataPath.
                FileInfo myConfigFile = new FileInfo(System.Windows.Forms.Application.UserAppDataPath + @"\CloudfoggerOutlookAddin.config");
                if (myConfigFile.Exists)
                {
                    myStreamReader = myConfigFile.OpenRead();

                    ApplicationSettings myExsistingApplicationSettings = (ApplicationSettings)xmlSerializer.Deserialize(myStreamReader);
                    myApplicationSettings.bEncryptingAttachmentsWanted = myExsistingApplicationSettings.bEncryptingAttachmentsWanted;
                }
            }
            catch (System.Exception)
            {
                return false;
            }
            finally
            {
                if (myStreamReader != null)
                    myStreamReader.Close();
            }

            return myApplicationSettings.bEncryptingAttachmentsWanted;
        }

        /// <summary>
        /// Writes a new settings object holding only value. It returns false on any exception and
        /// true otherwise. The click handler ignores this result, so a failed save goes unnoticed
        /// until the next startup reads the old value.
        /// </summary>
        public bool SetCryptingWanted(bool value)
        {
            ApplicationSettings myApplicationSettings = new ApplicationSettings();

            myApplicationSettings.bEncryptingAttachmentsWanted = value;

            StreamWriter myStreamWriter = null;
            XmlSerializer xmlSerializer = null;

            try
            {
                xmlSerializer = new XmlSerializer(typeof(ApplicationSettings));
                // The config file is overwritten, not appended to.
                myStreamWriter = new StreamWriter(System.Windows.Forms.Application.UserAppDataPath + @"\CloudfoggerOutlookAddin.config", false);
                xmlSerializer.Serialize(myStreamWriter, myApplicationSettings);
            }
            catch (System.Exception)
            {
                return false;
            }
            finally
            {
                if (myStreamWriter != null)
                    myStreamWriter.Close();
            }

            return true;
        }

        /// <summary>
        /// Reads the Executable value from the helper's registry key under HKLM and keeps only its
        /// folder part. For example, "C:\Tools\x.exe" becomes "C:\Tools" and returns true. It
        /// returns false when the key is missing, or when the last backslash sits at index 0 or 1
        /// or is absent, in which case the out value keeps the raw text.
        /// </summary>
        public static bool GetAlsalorPath(out string AlsalorPath)
        {
            AlsalorPath = "";

            //Key is created at Alsalor startup if not existing
            RegistryKey myRegistryKey;

            myRegistryKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Alsalor\Capabilities");
            if (myRegistryKey == null)
            {
                return false;
            }

            AlsalorPath = (string)myRegistryKey.GetValue("Executable");
            myRegistryKey.Close();

            // The > 1 test accepts a backslash at index 2, so "C:\x.exe" gives "C:" and true.
            if (AlsalorPath.LastIndexOf('\\') > 1)
            {
                AlsalorPath = AlsalorPath.Substring(0, AlsalorPath.LastIndexOf('\\'));
                return true;
            }
            return false;
        }

        //gets the email item
        //saves the attachments in temp dir while remembering their paths
        //if there are attachments, a string of all their paths is returned
        private void GetStringListOfAttachmentsAndSaveAttachments(Microsoft.Office.Interop.Outlook.Attachments mailAttachments, List<string> ListAttachmentsFilenames, Microsoft.Office.Interop.Outlook.MailItem email)
        {
            //only embedded image attachments can be saved in list
            bool bOnlyEmbeddedImageAttachments = true;

            //attachments
            string sAttachmentTempFilesDir = System.IO.Path.GetTempPath();
            // Attachments are read by 1-based index in item order. The list is built in that same
            // order, including embedded images, and RemoveOldAttachmentsAndAddModifiedAttachments
            // relies on that order to match answer codes to attachments.
            for (int a = 1; a <= mailAttachments.Count; a++)
            {
                Microsoft.Office.Interop.Outlook.Attachment currentAttachment = mailAttachments[a];
                //Remember this attachment as non- or ony-embeddedImage-attachment
                //This must be checked at the beginning because attachment type matters for its index!
                if (currentAttachment != null)
                {
                    // This is checked for every attachment. One non-embedded attachment is enough
                    // to keep the list at the end.
                    bool bCurrentAttachmentEmbeddedImage = IsEmbeddedImageAttachment(currentAttachment, email);

                    //Only-embeddedImage-attachmentState must be disabled when finding one single non-embeddedImage-attachment
                    if (!bCurrentAttachmentEmbeddedImage)
                    {
                        bOnlyEmbeddedImageAttachments = false;
                    }

                    //get file name
                    string sAttachmentFileName = System.IO.Path.GetFileName(currentAttachment.FileName);

                        //builds complete attachment path (temp dir + attachment name)
                        //add it to the list
                        sAttachmentFileName = sAttachmentTempFilesDir + sAttachmentFileName;
                        //a name that an earlier attachment already took gets a folder of its own, so neither file is overwritten
                        if (ListAttachmentsFilenames.Exists(delegate(string sListed) { return string.Equals(sListed, sAttachmentFileName, StringComparison.OrdinalIgnoreCase); }))
                        {
                            // Example: two attachments named "a.txt" become temp\a.txt and
                            // temp\<random>\a.txt. The comparison ignores case, so "A.TXT" and
                            // "a.txt" collide as well. Only paths already in the list are
                            // compared, not files already on disk.
                            sAttachmentFileName = System.IO.Path.Combine(System.IO.Directory.CreateDirectory(sAttachmentTempFilesDir + System.IO.Path.GetRandomFileName()).FullName, System.IO.Path.GetFileName(sAttachmentFileName));
                        }
                        // The path is listed before the file is saved. If SaveAsFile throws, the
                        // list already holds that path.
                        ListAttachmentsFilenames.Add(sAttachmentFileName);

                    //save attachemnt to temp dir
                    currentAttachment.SaveAsFile(sAttachmentFileName);

                    Marshal.ReleaseComObject(currentAttachment);
                }
            }

            //only embedded image attachments found?
            //-> not attachment to treat as such, clear the list
            if (bOnlyEmbeddedImageAttachments == true)
            {
                // This also covers mails with no attachments, where the flag stays true and the
                // list is already empty. In both cases EncryptOrDecryptAttachments sees zero files
                // and returns true without contacting the helper.
                ListAttachmentsFilenames.Clear();
            }
        }

        //get string of all filepaths for all attachments for Ipc conversion
        //add flags in front of string
        private string ConstructIpcFileConversionMessage(List<string> ListRecipients, List<string> ListAttachmentsFilenames, bool bModeEncrypt, bool bSend)
        {
            // Example: encrypting with send set, recipients ["a@x", "b@y"] and one file
            // "C:\T\f.doc" give "EncSend_Files" + "a@x\0b@y\0\0" + "C:\T\f.doc\0\0".
            // SendIpcMessageAndWaitForAnswer adds one more '\0'. An empty list still contributes
            // its single closing '\0'. The 1024 capacity is only the starting size.
            StringBuilder ipcMsg = new StringBuilder(1024);

            ipcMsg.Append(bModeEncrypt ? "Enc" : "Dec");

            if (bSend)
                ipcMsg.Append("Send_Files");

            //message structure:
            //long string containing out filepath and one final \0
            //that's the first part (string list)
            for (int i = 0; i < ListRecipients.Count; i++)
            {
                ipcMsg.Append(ListRecipients[i]);
                ipcMsg.Append('\0');
            }
            ipcMsg.Append('\0');

            //that's the second part (string list)
            for (int i = 0; i < ListAttachmentsFilenames.Count; i++)
            {
                ipcMsg.Append(ListAttachmentsFilenames[i]);
                ipcMsg.Append('\0');
            }
            ipcMsg.Append('\0');

            return ipcMsg.ToString();
        }

        /// <summary>
        /// An attachment counts as an embedded image when the HTML body contains src="cid: followed
        /// by its display name. The match is by prefix, so a cid that only begins with the name
        /// also counts. An empty display name, or any exception such as an unreadable HTMLBody,
        /// returns false.
        /// </summary>
        private bool IsEmbeddedImageAttachment(Microsoft.Office.Interop.Outlook.Attachment attachment, Microsoft.Office.Interop.Outlook.MailItem mail)
        {
            if (string.IsNullOrEmpty(attachment.DisplayName))
            {
                return false;
            }
            try
            {
                string _contentLocation = "src=\"cid:" + attachment.DisplayName;

                bool containsImage = mail.HTMLBody.Contains(_contentLocation);
                if (containsImage)
                {
                    return true;
                }
            }
            catch
            { }

            return false;
        }

        //removes all attachments of the current email and adds all encrypted/decrypted Attachments back into the mail
        //ListAttachmentsFilenames must match the state before!
        //updates email
        //embedded image attachments are not treatet as attachents, and the result is saved!
        private bool RemoveOldAttachmentsAndAddModifiedAttachments(Microsoft.Office.Interop.Outlook.MailItem email, ref byte[] IpcAnswer, Microsoft.Office.Interop.Outlook.Attachments mailAttachments, List<string> ListAttachmentsFilenames, bool bModeEncrypt)
        {
            //count of attachments which stay in the mail
            int iCountEmbeddedImages = 0;

            // Walks the answer codes alongside the file list. Code 2 aborts with false. Code 1 or
            // 3 removes the attachment unless it is an embedded image. Any other code, or an
            // embedded image, removes the list entry, shifts the answers left and raises the count
            // of kept attachments. Each Remove moves later attachments down, so the current one is
            // always at 1 + kept. Example: [image, doc] with answers [0, 1] keeps the image,
            // removes attachment 2, and ends with list [doc] and answers [1].
            for (int iIndexIpcAnswer = 0; iIndexIpcAnswer < ListAttachmentsFilenames.Count; iIndexIpcAnswer++)
            {
                //finish loop, recipient not found
                if (IpcAnswer[iIndexIpcAnswer] == 2)
                {
                    // An early false leaves any attachments already removed in this loop out of
                    // the item, and this method does not save it.
                    return false;
                }

                //get index of current attachment
                //Index depends on attachment type! GetStringListOfAttachmentsAndSaveAttachments remembers type
                bool bCurrentAttachmentEmbeddedImage = IsEmbeddedImageAttachment(mailAttachments[1 + iCountEmbeddedImages], email);

                //only remove current attachment, if it was fogged or defogged
                //table order was built up in GetStringListOfAttachmentsAndSaveAttachments, some checks to this point have been equal
                if (IpcAnswer[iIndexIpcAnswer] == 3 ||
                        IpcAnswer[iIndexIpcAnswer] == 1)
                {
                    //only delete current attachment, if it is not an embedded image
                    if (bCurrentAttachmentEmbeddedImage == false)
                    {
                        mailAttachments.Remove(1 + iCountEmbeddedImages);
                        continue;
                    }
                }

                //not fogged nor defogged or embedded image, nothing is done with file
                //so remove file from list to read indexes for mail operations correctly
                ListAttachmentsFilenames.RemoveAt(iIndexIpcAnswer);

                //reorder also the IpcAnswer-List
                for (int l = iIndexIpcAnswer; l < ListAttachmentsFilenames.Count; l++)
                {
                    // Each shift copies answer l+1 into l for the entries still listed. This keeps
                    // IpcAnswer[i] paired with ListAttachmentsFilenames[i] after the RemoveAt
                    // above.
                    IpcAnswer[l] = IpcAnswer[l + 1];
                }

                //correct index, attachment stays in mail
                iCountEmbeddedImages++;

                //reduce list index to see the corrected answer again
                iIndexIpcAnswer--;
            }

            //save email here, embedded images and fonts will be lost afterwards
            email.Save();

            //add changed attachments to email

            //attachment with original name has either been deleted, if it was changed
            //and now it has been renamed to"originalname.cfog"(Encryption)
            //or it has been changed into "originalname"(Decryption)
            for (int i = 0; i < ListAttachmentsFilenames.Count; i++)
            {
                // Re-adds the converted files in list order. When encrypting, code 1 adds the
                // five-character encrypted suffix and code 3 re-adds the original path. When
                // decrypting, both codes drop the last five characters. For example, "C:\T\f.doc"
                // plus the suffix becomes "C:\T\f.doc" again. The helper must already have written
                // a file at that path, because olByValue reads it from disk.
                if (IpcAnswer[i] == 3 ||
                        IpcAnswer[i] == 1)
                {
                    string tmpString = ListAttachmentsFilenames[i];

                    //if file has been encrypted, add .cfog at the end
                    if (IpcAnswer[i] == 1)
                    //"filename.ext" -> new FileName is "filename.ext.cfog"
                    {
                        if (bModeEncrypt == true)
                        {
                            tmpString += ".cfog";
                        }
                    }

                    //if File has been decrypted, remove .cfog from the end
                    if (bModeEncrypt == false)
                    //"filename.ext.cfog" -> new name is "filename.ext"
                    {
                        // This removes five characters with no check that the name is longer than
                        // five or really ends in the suffix.
                        tmpString = tmpString.Remove(tmpString.Length - 5);
                    }

                    mailAttachments.Add(
                        tmpString,
                        Microsoft.Office.Interop.Outlook.OlAttachmentType.olByValue,
                        Type.Missing,
                        Type.Missing);
                }
            }

            //save email here
            email.Save();

            return true;
        }

        //function to send or receive files. "email" must be existing!
        public bool EncryptOrDecryptAttachments(Microsoft.Office.Interop.Outlook.MailItem email, List<string> ListRecipients, List<string> ListAttachmentsFilenames,
                    bool bModeEncrypt, bool bSend)
        {
            // When the toggle is pressed and the mode is encrypt, the account is checked again. On
            // send this is the second check, because ItemSend checked it already.
            if (adxRibbonButton_EncryptAttachments.Pressed)
            {
                if (bModeEncrypt && !this.checkAlsalorAccount(true))
                    return false;
            }

            // The answer needs one byte per listed file. SendIpcMessageAndWaitForAnswer reports
            // this buffer's size as 511.
            byte[] IpcAnswer = new byte[512];

            //save email here, embedded images will be lost afterwards
            email.Save();

            //process all files/attachments
            Microsoft.Office.Interop.Outlook.Attachments mailAttachments = email.Attachments;
            if (mailAttachments != null)
            {
                //write attachments into string
                //remembers file number and length in bytes of each file
                //files will be saved in temp dir
                GetStringListOfAttachmentsAndSaveAttachments(mailAttachments, ListAttachmentsFilenames, email);


                //check if anything is to be converted
                if (ListAttachmentsFilenames.Count < 1)
                {
                    // With nothing to convert, the result is true and no IPC is made, so ItemSend
                    // lets the mail go out unchanged.
                    Marshal.ReleaseComObject(mailAttachments);
                    return true;
                }

                //construct message string
                string myIpcString = ConstructIpcFileConversionMessage(ListRecipients, ListAttachmentsFilenames, bModeEncrypt, bSend);

                //send to alsalor process
                //wait for answer (Just to schedule if answers count match file count)
                //SendIpcMessageAndWaitForAnswer does the UI messaging
                if (!SendIpcMessageAndWaitForAnswer(myIpcString, ref IpcAnswer))
                {
                    // The failure box was already shown. Returning false makes ItemSend cancel the
                    // send.
                    Marshal.ReleaseComObject(mailAttachments);
                    return false;
                }

                //remove original attachments
                //and add modified (encrypted/decrypted) attachments to email
                bool bReturnValue = RemoveOldAttachmentsAndAddModifiedAttachments(email, ref IpcAnswer, mailAttachments, ListAttachmentsFilenames, bModeEncrypt);
                // The Attachments collection is released after the swap, and the swap's result is
                // returned as is.
                Marshal.ReleaseComObject(mailAttachments);

                //email must be sent externaly!
                return (bReturnValue);
            }//mailAttachments

            return true;
        }

        //Events on Outlook-----------------------
        //Called when user hits send
        private void adxOutlookEvents_ItemSend(object sender, AddinExpress.MSO.ADXOlItemSendEventArgs e)
        {
            //is the user allowed to use this functionality?
            if (adxRibbonButton_EncryptAttachments.Pressed && !this.checkAlsalorAccount(true))
            {
                // Cancelling keeps the mail open in its compose window. checkAlsalorAccount has
                // already released the toggle and shown its message.
                e.Cancel = true;
                return;
            }

            //get item to be sent, abort if it is not a Mail-Item
            List<string> ListRecipients = new List<string>();
            List<string> ListAttachmentsFilenames = new List<string>();
            // Items that are not mails, such as meeting requests, are cast to null and sent
            // untouched. Mails are converted only while the toggle is pressed.
            Microsoft.Office.Interop.Outlook.MailItem email = e.Item as Microsoft.Office.Interop.Outlook.MailItem;

            if (email != null && adxRibbonButton_EncryptAttachments.Pressed)
            {
                GetRecipientsAdresses(email, ListRecipients);

                //if no recipients, no encryption needed
                if (ListRecipients.Count > 0)
                {
                    // bSend true adds the send marker to the command. Any false result cancels the
                    // send, leaving the item with whatever attachment state the failed step left.
                    if (!EncryptOrDecryptAttachments(email, ListRecipients, ListAttachmentsFilenames, true, true))
                    {
                        e.Cancel = true;
                    }
                }
            }

            //release email
            if (this.outlookItemEvents != null)
            {
                // The item-events connection is dropped on every send attempt, whether or not the
                // send was cancelled.
                this.outlookItemEvents.RemoveConnection();
            }
        }

        //get SMTP address
        //uses Outlook 14 object model
        private string GetSMTPAddressViaOutlookObjectModel(Microsoft.Office.Interop.Outlook.AddressEntry entry)
        {
            if (entry != null)
            {
                // Calling through InvokeMember needs no compile-time GetExchangeUser member in the
                // referenced interop types. GetRecipientsAdresses calls this only on hosts of
                // major version 14 or later. A null exchange user, as for entries that are not
                // Exchange users, returns Empty.
                object exchUser = entry.GetType().InvokeMember("GetExchangeUser", BindingFlags.InvokeMethod, null, entry, null);
                if (exchUser != null)
                {
                    try
                    {
                        return exchUser.GetType().InvokeMember("PrimarySmtpAddress", BindingFlags.GetProperty, null, exchUser, null).ToString();
                    }
                    finally
                    {
                        Marshal.ReleaseComObject(exchUser);
                    }
                }
            }
            return string.Empty;
        }

        //get SMTP address
        private string GetSMTPAddress(string exchangeAddress)
        {
            // Resolves an Exchange address to SMTP through raw MAPI. It builds a one-row address
            // list with a single display-name property, lets ResolveName fill it in, finds the
            // entry id, opens that entry and reads its proxy-address list. Returns Empty when no
            // address book opens or nothing resolves. If no proxy begins with "SMTP:", the last
            // proxy string scanned is returned.
            string smtpAddress = string.Empty;

            IAddrBook iAddrBook = GetAddrBook();
            if (iAddrBook != null)
            {
                try
                {
                    IntPtr intPtrNamePropValue = IntPtr.Zero;
                    // Both blocks use 32-bit layouts. The property block has the tag at 0, padding
                    // at 4 and the string pointer at 8. The address list has the entry count at 0
                    // and one row at 4: reserved 0, value count at 8 and property pointer at 12.
                    // The writes below produce {1, 0, 1, lpPropArray}.
                    IntPtr lpPropArray = Marshal.AllocHGlobal(16);
                    IntPtr lpAdrList = Marshal.AllocHGlobal(16);

                    // unchecked allows any uint tag to be written as the int that WriteInt32
                    // takes, including tags of 0x80000000 and above.
                    Marshal.WriteInt32(lpPropArray, unchecked((int)MAPI.PR_DISPLAY_NAME));
                    Marshal.WriteInt32(new IntPtr(lpPropArray.ToInt32() + 4), 0);
                    intPtrNamePropValue = Marshal.StringToHGlobalAnsi(exchangeAddress);
                    Marshal.WriteInt64(new IntPtr(lpPropArray.ToInt32() + 8), intPtrNamePropValue.ToInt32());

                    Marshal.WriteInt32(lpAdrList, 1);
                    Marshal.WriteInt32(new IntPtr(lpAdrList.ToInt32() + 4), 0);
                    Marshal.WriteInt32(new IntPtr(lpAdrList.ToInt32() + 8), 1);
                    Marshal.WriteInt32(new IntPtr(lpAdrList.ToInt32() + 12), lpPropArray.ToInt32());

                    try
                    {
                        if (iAddrBook.ResolveName(0, MAPI.MAPI_DIALOG, null, lpAdrList) == MAPI.S_OK)
                        {
                            SPropValue p = new SPropValue();

                            // The count and array are read back from the row, not from
                            // lpPropArray, because ResolveName may have replaced them. Each
                            // property is 16 bytes, so property i starts at aProps + 16 * i.
                            int cValues = Marshal.ReadInt32(new IntPtr(lpAdrList.ToInt32() + 8));
                            IntPtr aProps = new IntPtr(Marshal.ReadInt32(new IntPtr(lpAdrList.ToInt32() + 12)));

                            for (int i = 0; i < cValues; i++)
                            {
                                p = (SPropValue)Marshal.PtrToStructure(new IntPtr(aProps.ToInt32() + (16 * i)), typeof(SPropValue));

                                if (p.ulPropTag == MAPI.PR_ENTRYID)   // Contact found
                                {
                                    IntPtr lpMapiProp = IntPtr.Zero;
                                    IntPtr lpPropValue = IntPtr.Zero;
                                    uint ulObjType = 0;
                                    // Convert PR_ENTRYID Long values 
                                    // into a 32 bit int and an IntPtr
                                    uint lpbEntryID = (uint)(p.Value & 0xFFFFFFFF);
                                    IntPtr lpEntryID = new IntPtr(p.Value >> 32);

                                    // Only the entry from the first PR_ENTRYID found leads to an
                                    // open. The lookups below run only when OpenEntry returns
                                    // S_OK.
                                    if (iAddrBook.OpenEntry(lpbEntryID, lpEntryID, IntPtr.Zero, 0, out ulObjType, out lpMapiProp) == MAPI.S_OK)
                                    {
                                        try
                                        {
                                            if (MAPI.HrGetOneProp(lpMapiProp, MAPI.PR_EMS_AB_PROXY_ADDRESSES, out lpPropValue) == MAPI.S_OK)
                                            {
                                                IntPtr intPtrEmailAddressValue = IntPtr.Zero;
                                                SPropValue smtpProperty = (SPropValue)Marshal.PtrToStructure(lpPropValue, typeof(SPropValue));

                                                // A multi-valued ANSI value holds a count in its low
                                                // half and, in its high half, a pointer to an array
                                                // of 4-byte string pointers. String i is read from
                                                // pszSmtpAddressString + 4 * i.
                                                int dwValues = (int)(smtpProperty.Value & 0xFFFFFFFF);
                                                IntPtr pszSmtpAddressString = new IntPtr(smtpProperty.Value >> 32);

                                                for (int iSMTP = 0; iSMTP < dwValues; iSMTP++)
                                                {
                                                    intPtrEmailAddressValue = new IntPtr(Marshal.ReadInt32(new IntPtr(pszSmtpAddressString.ToInt32() + (4 * iSMTP))));
                                                    smtpAddress = Marshal.PtrToStringAnsi(intPtrEmailAddressValue);

                                                    if (smtpAddress.IndexOf("SMTP:") == 0)
                                                    {
                                                        smtpAddress = smtpAddress.Substring(5, smtpAddress.Length - 5);
                                                        break;
                                                    }
                                                }

                                            }
                                        }
                                        finally
                                        {
                                            if (lpPropValue != IntPtr.Zero)
                                            {
                                                MAPI.MAPIFreeBuffer(lpPropValue);
                                            }

                                            if (lpMapiProp != IntPtr.Zero)
                                            {
                                                Marshal.Release(lpMapiProp);
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                    finally
                    {
                        // Frees the three blocks allocated with AllocHGlobal or
                        // StringToHGlobalAnsi above. This runs whether or not ResolveName
                        // succeeded.
                        Marshal.FreeHGlobal(intPtrNamePropValue);
                        Marshal.FreeHGlobal(lpPropArray);
                        Marshal.FreeHGlobal(lpAdrList);
                    }
                }
                finally
                {
                    // Releases the runtime wrapper that GetAddrBook returned for this call.
                    Marshal.ReleaseComObject(iAddrBook);
                }
            }
            return smtpAddress;
        }

        //get address book
        private IAddrBook GetAddrBook()
        {
            // MAPI is initialized on every call, and an initialization failure throws
            // ApplicationException instead of returning null. The method returns null when logon
            // fails, when the session is not an IMAPISession, or when no address book opens.
            int hr = MAPI.MAPIInitialize(IntPtr.Zero);
            if (hr == MAPI.S_OK)
            {
                IntPtr lpMapiSession = IntPtr.Zero;

                // The HRESULT is ignored. Success is judged only by whether a session pointer came
                // back.
                MAPI.MAPILogonEx(0, null, null, MAPI.MAPI_ALLOW_OTHERS | MAPI.MAPI_EXTENDED, out lpMapiSession);

                if (lpMapiSession == IntPtr.Zero)
                {
                    MAPI.MAPILogonEx(0, null, null, MAPI.MAPI_NEW_SESSION | MAPI.MAPI_EXTENDED | MAPI.MAPI_USE_DEFAULT, out lpMapiSession);
                }

                if (lpMapiSession != IntPtr.Zero)
                {
                    try
                    {
                        // GetObjectForIUnknown gives a wrapper that holds its own reference. So
                        // the raw session pointer, and later the raw address-book pointer, are
                        // released in finally while the wrappers stay usable. The caller releases
                        // the returned address book with ReleaseComObject.
                        object objSession = Marshal.GetObjectForIUnknown(lpMapiSession);

                        if (objSession != null)
                        {
                            try
                            {
                                IMAPISession iSession = objSession as IMAPISession;
                                if (iSession != null)
                                {
                                    IntPtr lpAddrBook = IntPtr.Zero;
                                    iSession.OpenAddressBook(0, IntPtr.Zero, MAPI.AB_NO_DIALOG, out lpAddrBook);
                                    if (lpAddrBook != IntPtr.Zero)
                                    {
                                        try
                                        {
                                            object objAddrBook = Marshal.GetObjectForIUnknown(lpAddrBook);
                                            if (objAddrBook != null)
                                            {
                                                return objAddrBook as IAddrBook;
                                            }
                                        }
                                        finally
                                        {
                                            Marshal.Release(lpAddrBook);
                                        }
                                    }
                                }
                            }
                            finally
                            {
                                Marshal.ReleaseComObject(objSession);
                            }
                        }
                    }
                    finally
                    {
                        Marshal.Release(lpMapiSession);
                    }
                }
            }
            else
                throw new System.ApplicationException("MAPI can not be initialized.");

            return null;
        }

        /// <summary>
        /// Connects item events to the mail shown in a newly activated inspector, but only while
        /// canConnect holds. Every exception is swallowed, including the one from a null
        /// outlookItemEvents before startup, so connecting is simply skipped.
        /// </summary>
        private void adxOutlookEvents_InspectorActivate(object sender, object inspector, string folderName)
        {
            if (this.canConnect)
            {
                try
                {
                    Microsoft.Office.Interop.Outlook._Inspector ins =
                        (Microsoft.Office.Interop.Outlook._Inspector)inspector;
                    object currItem = ins.CurrentItem;
                    if (currItem is Microsoft.Office.Interop.Outlook._MailItem)
                    {
                        this.outlookItemEvents.ConnectTo(currItem, true);
                    }
                }
                catch { }
            }
        }

        /// <summary>
        /// Connects item events only when exactly one item is selected and that item is a mail.
        /// Selection indices are 1-based. The Selection object is always released in finally, and
        /// the selected mail is handed to outlookItemEvents. Any exception is swallowed, so the
        /// connection is skipped.
        /// </summary>
        private void ConnectToSelectedItem(object explorer)
        {
            Microsoft.Office.Interop.Outlook.Selection selection = null;
            try
            {
                Microsoft.Office.Interop.Outlook._Explorer exp = (Microsoft.Office.Interop.Outlook._Explorer)explorer;
                selection = exp.Selection;
                if (selection != null && selection.Count == 1)
                {
                    object obj = selection[1] as Microsoft.Office.Interop.Outlook._MailItem;
                    if (obj != null)
                    {
                        if (obj is Microsoft.Office.Interop.Outlook._MailItem)
                        {
                            this.outlookItemEvents.ConnectTo(obj, true);
                        }
                        else
                        {
                            Marshal.ReleaseComObject(obj);
                        }
                    }
                }
            }
            catch { }
            finally
            {
                if (selection != null)
                {
                    Marshal.ReleaseComObject(selection);
                }
            }
        }

        private void adxOutlookEvents_ExplorerActivate(object sender, object explorer)
        {
            try
            {
                // This handler checks outlookItemEvents for null. The selection-change handler
                // does not, and leaves a null helper to the catch in ConnectToSelectedItem.
                if (explorer != null && this.outlookItemEvents != null)
                {
                    this.ConnectToSelectedItem(explorer);
                }
            }
            catch { }
        }

        private void adxOutlookEvents_ExplorerSelectionChange(object sender, object explorer)
        {
            try
            {
                if (explorer != null)
                {
                    this.ConnectToSelectedItem(explorer);
                }
            }
            catch { }
        }

        /// <summary>
        /// Counts the explorers still open after one closes. A count of zero, or an exception while
        /// reading it (cnt stays 0), turns canConnect off, so later inspector activations are not
        /// connected.
        /// </summary>
        private void adxOutlookEvents_ExplorerClose(object sender, object explorer)
        {
            int cnt = 0;
            Microsoft.Office.Interop.Outlook._Explorers explorers = null;
            try
            {
                explorers = this.OutlookApp.Explorers;
                cnt = explorers.Count;
            }
            catch { }
            finally
            {
                if (explorers != null)
                {
                    Marshal.ReleaseComObject(explorers);
                }
            }

            if (cnt == 0)
            {
                this.canConnect = false;
            }
        }

        private void adxOutlookEvents_InspectorClose(object sender, object inspector, string folderName)
        {
            // The connection is dropped whenever any inspector closes, not only the one that set
            // it up.
            if (this.outlookItemEvents != null)
            {
                this.outlookItemEvents.RemoveConnection();
            }
        }

        private void AddinModule_AddinBeginShutdown(object sender, EventArgs e)
        {
            // Drops the item-events connection before the add-in shuts down. It is skipped if
            // startup never created the helper.
            if (this.outlookItemEvents != null)
            {
                this.outlookItemEvents.RemoveConnection();
            }
        }
    }
}
