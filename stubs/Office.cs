// Stand-in for what Office calls on each COM add-in it loads: the connection interface, and the
// callback of a pressed ribbon control. Add-in Express implements both for its module.
namespace Extensibility
{
    public interface IDTExtensibility2
    {
        void OnConnection(object Application);
        void OnStartupComplete();
        void OnBeginShutdown();
    }
}

namespace Microsoft.Office.Core
{
    public interface IRibbonExtensibility
    {
        // the control of the add-in with this caption was pressed; false if the add-in has none
        bool OnAction(string caption);
    }
}
