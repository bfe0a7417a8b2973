// Stand-in for the part QuabeVio.SharedUi's HTabs and VTabs share: a row or column of clickable TextBlock headers.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace QuabeVio.SharedUi.Elements;

public abstract class TabsBase : UserControl
{
    private readonly bool _vertical;
    private readonly StackPanel _panel;
    private int _selected;

    /// <summary>The headers, in order; each Tag is the caller's.</summary>
    public List<TextBlock> Tabs { get; private set; } = new();

    /// <summary>The selected header's index; starts at 0, -1 only after SetTabs with no headers. Setting it moves the highlight and raises no TabChanged.</summary>
    public int Selected { get => _selected; set { _selected = value; Restyle(); } }

    /// <summary>Raised when a click picks another header, and after SetTabs.</summary>
    public event EventHandler? TabChanged;

    protected TabsBase(bool vertical)
    {
        _vertical = vertical;
        _panel = new StackPanel { Orientation = vertical ? Orientation.Vertical : Orientation.Horizontal };
        Content = vertical ? new ScrollViewer { Content = _panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto } : _panel;
        // Headers given as XAML children (or added to Tabs from code) are drawn once the control is ready.
        Loaded += (_, _) => { if (_panel.Children.Count != Tabs.Count) Draw(); };
    }

    protected override void OnInitialized(EventArgs e)
    {
        base.OnInitialized(e);
        Draw();
    }

    /// <summary>Replaces the headers. The selection stays where it was when still in range, otherwise goes to the first header; TabChanged follows.</summary>
    public void SetTabs(List<TextBlock> tabs)
    {
        Tabs = new List<TextBlock>(tabs ?? new());
        if (_selected < 0 || _selected >= Tabs.Count) _selected = Tabs.Count > 0 ? 0 : -1;
        Draw();
        if (_selected >= 0) TabChanged?.Invoke(this, EventArgs.Empty);
    }

    private void Draw()
    {
        foreach (Border old in _panel.Children) old.Child = null;
        _panel.Children.Clear();
        for (int i = 0; i < Tabs.Count; i++)
        {
            int index = i;
            var header = new Border
            {
                Child = Tabs[i], Background = Brushes.Transparent, Cursor = System.Windows.Input.Cursors.Hand,
                Padding = _vertical ? new Thickness(12, 8, 12, 8) : new Thickness(14, 8, 14, 8)
            };
            header.MouseLeftButtonUp += (_, _) =>
            {
                if (index == _selected) return;
                _selected = index;
                Restyle();
                TabChanged?.Invoke(this, EventArgs.Empty);
            };
            _panel.Children.Add(header);
        }
        Restyle();
    }

    private void Restyle()
    {
        for (int i = 0; i < _panel.Children.Count; i++)
        {
            var header = (Border)_panel.Children[i];
            bool on = i == _selected;
            header.Opacity = on ? 1 : 0.6;
            header.BorderBrush = on ? Theme.AccentBrush : Brushes.Transparent;
            header.BorderThickness = _vertical ? new Thickness(3, 0, 0, 0) : new Thickness(0, 0, 0, 2);
            if (_vertical) header.Background = on ? Theme.HoverBrush : Brushes.Transparent;
        }
    }
}
