// Stand-in for Outlook (Microsoft.Office.Interop.Outlook): the application that the add-in asks
// for its windows, and the host that loads the add-ins registered for Outlook, opens and closes
// windows, sends items and quits.
using System;
using System.Collections.Generic;
using System.Reflection;
using Microsoft.Win32;

namespace Microsoft.Office.Interop.Outlook
{
    public delegate void ApplicationEvents_11_ItemSendEventHandler(object Item, ref bool Cancel);

    public interface _Application
    {
        Explorers Explorers { get; }

        Inspector ActiveInspector();
    }

    public class Application : _Application
    {
        private readonly List<object> addins = new List<object>();
        // the open windows, the active one last
        private readonly List<Inspector> inspectors = new List<Inspector>();
        private readonly List<Explorer> explorers = new List<Explorer>();

        public string Version
        {
            get { return "16.0.0.0"; }
        }

        public event ApplicationEvents_11_ItemSendEventHandler ItemSend;

        /// <summary>
        /// Outlook's Application raises none of these five window events. In Outlook, each
        /// Inspector raises Activate and Close, and each Explorer raises Activate, Close and
        /// SelectionChange.
        /// </summary>
        public event Action<Inspector> InspectorActivate;

        public event Action<Inspector> InspectorClose;

        public event Action<Explorer> ExplorerActivate;

        public event Action<Explorer> ExplorerClose;

        public event Action<Explorer> ExplorerSelectionChange;

        public Explorers Explorers
        {
            // Outlook's Explorers collection can also be indexed and enumerated. This stub's holds
            // only the count at the moment the property is read.
            get { return new Explorers(explorers.Count); }
        }

        public Inspector ActiveInspector()
        {
            return inspectors.Count > 0 ? inspectors[inspectors.Count - 1] : null;
        }

        public Explorer ActiveExplorer()
        {
            return explorers.Count > 0 ? explorers[explorers.Count - 1] : null;
        }

        // loads the add-ins registered for Outlook, opens the main window and tells the add-ins
        // that startup is complete
        public void Start()
        {
            // Outlook reads registered add-ins from both HKEY_CURRENT_USER and HKEY_LOCAL_MACHINE
            // and loads them through COM. This stub reads only the current user's key, loads only
            // those with LoadBehavior 3, and creates each one from its CodeBase and Class values.
            using (RegistryKey registered = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Office\Outlook\Addins"))
            {
                foreach (string progId in registered == null ? new string[0] : registered.GetSubKeyNames())
                {
                    using (RegistryKey addin = registered.OpenSubKey(progId))
                    {
                        if ((int)addin.GetValue("LoadBehavior", 0) == 3)
                        {
                            addins.Add(Assembly.LoadFrom((string)addin.GetValue("CodeBase")).CreateInstance((string)addin.GetValue("Class")));
                        }
                    }
                }
            }
            foreach (Extensibility.IDTExtensibility2 addin in addins)
            {
                addin.OnConnection(this);
            }
            Explorer explorer = new Explorer(this);
            explorers.Add(explorer);
            ExplorerActivate?.Invoke(explorer);
            foreach (Extensibility.IDTExtensibility2 addin in addins)
            {
                addin.OnStartupComplete();
            }
        }

        public MailItem CreateMail()
        {
            return new MailItem(this);
        }

        public void Quit()
        {
            // Office also calls OnDisconnection when it shuts down. This stub calls only
            // OnBeginShutdown and leaves its open windows in the lists.
            foreach (Extensibility.IDTExtensibility2 addin in addins)
            {
                addin.OnBeginShutdown();
            }
            addins.Clear();
        }

        internal void Activate(Inspector inspector)
        {
            inspectors.Remove(inspector);
            inspectors.Add(inspector);
            InspectorActivate?.Invoke(inspector);
        }

        internal void Close(Inspector inspector)
        {
            if (inspectors.Remove(inspector))
            {
                InspectorClose?.Invoke(inspector);
            }
        }

        internal void Close(Explorer explorer)
        {
            explorers.Remove(explorer);
            ExplorerClose?.Invoke(explorer);
        }

        internal void SelectionChange(Explorer explorer)
        {
            ExplorerSelectionChange?.Invoke(explorer);
        }

        // the add-ins may cancel the send
        internal bool Send(MailItem mail)
        {
            bool cancel = false;
            ItemSend?.Invoke(mail, ref cancel);
            return !cancel;
        }

        internal bool Press(string caption)
        {
            foreach (object addin in addins)
            {
                Microsoft.Office.Core.IRibbonExtensibility ribbon = addin as Microsoft.Office.Core.IRibbonExtensibility;
                if (ribbon != null && ribbon.OnAction(caption))
                {
                    return true;
                }
            }
            return false;
        }
    }
}
