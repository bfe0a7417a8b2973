// Stand-in for QuabeVio.SharedUi's selectable card: a bordered box around an Icon that can be selected.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace QuabeVio.SharedUi.Elements;

/// <summary>
/// With AllowMultiselect a click toggles it; without, it acts as a radio button among the sibling Selectables (also
/// without AllowMultiselect) in the same panel. Becoming selected, by a click or by Selected = true from code, raises OnSelected.
/// </summary>
public class Selectable : UserControl
{
    private static readonly Brush SelectedFill = new SolidColorBrush(Color.FromArgb(0x40, 0x4F, 0x9C, 0xE8));
    private readonly Border _frame = new() { BorderThickness = new Thickness(1.5), MinWidth = 24, MinHeight = 24, Background = Brushes.Transparent };
    private readonly ContentControl _icon = new() { Focusable = false, VerticalAlignment = VerticalAlignment.Center };
    private bool _selected;

    public event EventHandler? OnSelected;

    /// <summary>Selected when first shown, unless a sibling already is.</summary>
    public bool SelectDefault { get; set; }
    public bool AllowMultiselect { get; set; }

    public double AccentBorderCornerSize
    {
        get => _frame.CornerRadius.TopLeft;
        set => _frame.CornerRadius = new CornerRadius(value);
    }

    /// <summary>What the card shows (usually a TextBlock).</summary>
    public object? Icon
    {
        get => _icon.Content;
        set => _icon.Content = value;
    }

    public bool Selected
    {
        get => _selected;
        set
        {
            if (value) Select();
            else { _selected = false; Restyle(); }
        }
    }

    public Selectable()
    {
        _frame.Child = _icon;
        Content = _frame;
        Cursor = System.Windows.Input.Cursors.Hand;
        Restyle();
        MouseLeftButtonUp += (_, e) =>
        {
            e.Handled = true;
            if (!_selected) Select();
            else if (AllowMultiselect) Selected = false;
        };
        Loaded += (_, _) =>
        {
            if (SelectDefault && !_selected && !Siblings().Any(x => x._selected)) Select();
        };
    }

    private IEnumerable<Selectable> Siblings() =>
        Parent is Panel panel ? panel.Children.OfType<Selectable>().Where(x => x != this && !x.AllowMultiselect) : Enumerable.Empty<Selectable>();

    private void Select()
    {
        _selected = true;
        if (!AllowMultiselect)
            foreach (var other in Siblings())
            {
                other._selected = false;
                other.Restyle();
            }
        Restyle();
        OnSelected?.Invoke(this, EventArgs.Empty);
    }

    private void Restyle()
    {
        _frame.BorderBrush = _selected ? Theme.AccentBrush : Theme.LineBrush;
        _frame.Background = _selected ? SelectedFill : Brushes.Transparent;
    }
}
