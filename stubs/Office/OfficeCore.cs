// Stand-in for Office's ribbon interfaces (Microsoft.Office.Core, office.dll),
// which only an installed Office provides. Only the members the add-in and
// stubs/OutlookHost use.
namespace Microsoft.Office.Core
{
    public interface IRibbonExtensibility
    {
        string GetCustomUI(string RibbonID);
    }

    public interface IRibbonUI
    {
        void Invalidate();
    }

    public interface IRibbonControl
    {
        string Id { get; }
    }
}
