// Stand-in for Add-in Express (AddinExpress.MSO): the base of a class that follows the events of
// one Outlook item. It holds the item it is connected to until the connection is removed.
namespace AddinExpress.MSO
{
    public class ADXOutlookItemEvents
    {
        public ADXOutlookItemEvents(ADXAddinModule module)
        {
        }

        // the item whose events are followed, null while there is none
        public object ItemObj { get; private set; }

        public void ConnectTo(object item, bool eventClassReleasesComObject)
        {
            RemoveConnection();
            ItemObj = item;
        }

        public void RemoveConnection()
        {
            ItemObj = null;
        }
    }
}
