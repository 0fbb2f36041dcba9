// Stand-in for Add-in Express (AddinExpress.MSO): the events of Outlook's application, inspectors
// and explorers, as a component of the module.
using System;
using System.ComponentModel;
using Microsoft.Office.Interop.Outlook;

namespace AddinExpress.MSO
{
    public delegate void ADXOlItemSend_EventHandler(object sender, ADXOlItemSendEventArgs e);

    public delegate void ADXOlInspector_EventHandler(object sender, object inspector, string folderName);

    public delegate void ADXOlExplorer_EventHandler(object sender, object explorer);

    public class ADXOlItemSendEventArgs : EventArgs
    {
        public ADXOlItemSendEventArgs(object item)
        {
            Item = item;
        }

        public object Item { get; private set; }

        public bool Cancel { get; set; }
    }

    public class ADXOutlookAppEvents : Component
    {
        public ADXOutlookAppEvents(IContainer container)
        {
            container.Add(this);
        }

        public event ADXOlItemSend_EventHandler ItemSend;

        public event ADXOlInspector_EventHandler InspectorActivate;

        public event ADXOlInspector_EventHandler InspectorClose;

        public event ADXOlExplorer_EventHandler ExplorerActivate;

        public event ADXOlExplorer_EventHandler ExplorerClose;

        public event ADXOlExplorer_EventHandler ExplorerSelectionChange;

        internal void ConnectTo(Application outlook)
        {
            outlook.ItemSend += delegate (object item, ref bool cancel)
            {
                ADXOlItemSendEventArgs e = new ADXOlItemSendEventArgs(item);
                ItemSend?.Invoke(this, e);
                cancel = e.Cancel;
            };
            // folderName is always empty in this stub, whereas Add-in Express passes the name of
            // the item's folder
            outlook.InspectorActivate += inspector => InspectorActivate?.Invoke(this, inspector, string.Empty);
            outlook.InspectorClose += inspector => InspectorClose?.Invoke(this, inspector, string.Empty);
            outlook.ExplorerActivate += explorer => ExplorerActivate?.Invoke(this, explorer);
            outlook.ExplorerClose += explorer => ExplorerClose?.Invoke(this, explorer);
            outlook.ExplorerSelectionChange += explorer => ExplorerSelectionChange?.Invoke(this, explorer);
        }
    }
}
