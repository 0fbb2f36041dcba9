// Stand-in for Outlook (Microsoft.Office.Interop.Outlook): the compose window (inspector), the
// main window (explorer) with its selection, and the count of main windows.
using System.Runtime.InteropServices;
using Stubs;

namespace Microsoft.Office.Interop.Outlook
{
    public interface _Inspector
    {
        object CurrentItem { get; }
    }

    public class Inspector : _Inspector
    {
        private readonly Application application;

        internal Inspector(Application application, object item)
        {
            this.application = application;
            CurrentItem = item;
        }

        public object CurrentItem { get; private set; }

        public void Close()
        {
            // Outlook's Inspector.Close takes a save mode (save, discard or prompt). This stub
            // takes none and only removes the window.
            application.Close(this);
        }

        // the user presses the ribbon control with this caption; false if no add-in has one
        public bool PressRibbonButton(string caption)
        {
            return application.Press(caption);
        }
    }

    public interface _Explorer
    {
        Selection Selection { get; }
    }

    public class Explorer : _Explorer
    {
        private readonly Application application;
        private object[] selected = new object[0];

        internal Explorer(Application application)
        {
            this.application = application;
        }

        public Selection Selection
        {
            get { return new Selection(selected); }
        }

        // the user selects these items
        public void Select(params object[] items)
        {
            // Outlook's Explorer changes its selection through AddToSelection and ClearSelection.
            // Here Select replaces the whole selection and raises SelectionChange even when the
            // items are unchanged.
            selected = items;
            application.SelectionChange(this);
        }

        public void Close()
        {
            application.Close(this);
        }
    }

    public interface _Explorers
    {
        int Count { get; }
    }

    public class Explorers : ComObject, _Explorers
    {
        static Explorers()
        {
            ExtensibleClassFactory.RegisterObjectCreationCallback(aggregator => Marshal.GetIUnknownForObject(new object()));
        }

        internal Explorers(int count)
        {
            Count = count;
        }

        public int Count { get; private set; }
    }

    public class Selection : ComObject
    {
        private readonly object[] items;

        static Selection()
        {
            ExtensibleClassFactory.RegisterObjectCreationCallback(aggregator => Marshal.GetIUnknownForObject(new object()));
        }

        internal Selection(object[] items)
        {
            this.items = items;
        }

        public int Count
        {
            get { return items.Length; }
        }

        public object this[int index]
        {
            get { return items[index - 1]; }
        }
    }
}
