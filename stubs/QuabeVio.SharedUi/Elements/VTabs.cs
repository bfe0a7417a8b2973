// Stand-in for QuabeVio.SharedUi's vertical tabs; headers come through SetTabs.
namespace QuabeVio.SharedUi.Elements;

public class VTabs : TabsBase
{
    public VTabs() : base(true) { }
}
