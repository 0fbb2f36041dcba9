namespace QualeLix
{
    //follows the events of the opened or selected mail item
    public class OutlookItemEventsClass : AddinExpress.MSO.ADXOutlookItemEvents
    {
        public OutlookItemEventsClass(AddinExpress.MSO.ADXAddinModule module)
            : base(module)
        {
        }
    }
}
