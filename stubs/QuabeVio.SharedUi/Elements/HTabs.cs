// Stand-in for QuabeVio.SharedUi's horizontal tabs; headers come as XAML children (TextBlocks) or through SetTabs.
using System.Windows.Markup;

namespace QuabeVio.SharedUi.Elements;

[ContentProperty(nameof(Tabs))]
public class HTabs : TabsBase
{
    public HTabs() : base(false) { }
}
