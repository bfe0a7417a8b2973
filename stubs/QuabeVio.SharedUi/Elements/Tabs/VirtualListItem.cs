// Stand-in for QuabeVio.SharedUi's list row description: what a page's RenderEntry fills in for one entry.
namespace QuabeVio.SharedUi.Elements.Tabs;

public class VirtualListItem
{
    internal VirtualListItem(int index) => Index = index;

    /// <summary>The entry's index in the page's data list.</summary>
    public int Index { get; }
    public string Title { get; set; } = "";
    /// <summary>Highlighted (an accent mark and bold title).</summary>
    public bool Marked { get; set; }
    /// <summary>False: listed, dimmed, not selectable.</summary>
    public bool Enabled { get; set; } = true;
    public object? ToolTip { get; set; }
    /// <summary>When set, the row shows a remove control that runs it.</summary>
    public Action? OnRemoved { get; set; }
    /// <summary>When set, the row shows a move-up control that runs it.</summary>
    public Action? OnMovedUp { get; set; }
}
