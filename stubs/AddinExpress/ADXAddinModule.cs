// Stand-in for Add-in Express (AddinExpress.MSO): the add-in module base, with the members that
// QualeLix calls and the host side that connects a module to Outlook, raises its events and
// presses its ribbon controls.
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace AddinExpress.MSO
{
    [Flags]
    public enum ADXOfficeHostApp
    {
        ohaOutlook = 1,
    }

    public delegate void ADXEvents_EventHandler(object sender, EventArgs e);

    public class ADXAddinModule : Component, Extensibility.IDTExtensibility2, Microsoft.Office.Core.IRibbonExtensibility
    {
        // where Outlook looks for the add-ins it loads
        public const string OutlookAddinsKey = @"Software\Microsoft\Office\Outlook\Addins";

        public static ADXAddinModule CurrentInstance { get; private set; }

        public object HostApplication { get; private set; }

        public int HostMajorVersion { get; private set; }

        public string AddinName { get; set; }

        public ADXOfficeHostApp SupportedApps { get; set; }

        public event ADXEvents_EventHandler AddinStartupComplete;

        public event ADXEvents_EventHandler AddinBeginShutdown;

        public virtual IContainer GetContainer()
        {
            return null;
        }

        public virtual void UninstallControls()
        {
        }

        // records the add-in for Outlook under its ProgId: the class to load and where it lies
        public static void ADXRegister(Type t)
        {
            // Office finds a COM add-in through the COM registration of its ProgId and reads
            // LoadBehavior, FriendlyName and Description from this key. This stub registers no COM
            // class and instead stores the class name and assembly path here.
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(OutlookAddinsKey + "\\" + Marshal.GenerateProgIdForType(t)))
            {
                key.SetValue("LoadBehavior", 3);
                key.SetValue("Class", t.FullName);
                key.SetValue("CodeBase", t.Assembly.Location);
            }
        }

        public static void ADXUnregister(Type t)
        {
            Registry.CurrentUser.DeleteSubKeyTree(OutlookAddinsKey + "\\" + Marshal.GenerateProgIdForType(t), false);
        }

        public void OnConnection(object Application)
        {
            Microsoft.Office.Interop.Outlook.Application outlook = (Microsoft.Office.Interop.Outlook.Application)Application;
            HostApplication = outlook;
            HostMajorVersion = int.Parse(outlook.Version.Split('.')[0]);
            CurrentInstance = this;
            foreach (IComponent component in GetContainer().Components)
            {
                (component as ADXOutlookAppEvents)?.ConnectTo(outlook);
            }
        }

        public void OnStartupComplete()
        {
            AddinStartupComplete?.Invoke(this, EventArgs.Empty);
        }

        public void OnBeginShutdown()
        {
            AddinBeginShutdown?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Office routes ribbon callbacks by control Id. This stub takes the first button in the
        /// container whose caption matches.
        /// </summary>
        public bool OnAction(string caption)
        {
            foreach (IComponent component in GetContainer().Components)
            {
                ADXRibbonButton button = component as ADXRibbonButton;
                if (button != null && button.Caption == caption)
                {
                    button.Press();
                    return true;
                }
            }
            return false;
        }
    }
}
