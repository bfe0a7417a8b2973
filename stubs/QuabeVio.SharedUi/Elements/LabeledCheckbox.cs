// Stand-in for QuabeVio.SharedUi's labelled check box.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace QuabeVio.SharedUi.Elements;

public class LabeledCheckbox : UserControl
{
    private readonly CheckBox _box = new() { VerticalContentAlignment = VerticalAlignment.Center };
    private readonly TextBlock _title = new() { Margin = new Thickness(4, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };

    /// <summary>Raised whenever IsChecked changes, by a click or from code.</summary>
    public event EventHandler? IsCheckedChanged;

    public LabeledCheckbox()
    {
        // The label keeps this control's (inherited, light) text colour rather than the check box's own.
        _title.SetBinding(TextBlock.ForegroundProperty, new Binding(nameof(Foreground)) { Source = this });
        _box.Content = _title;
        _box.Checked += (_, _) => IsCheckedChanged?.Invoke(this, EventArgs.Empty);
        _box.Unchecked += (_, _) => IsCheckedChanged?.Invoke(this, EventArgs.Empty);
        Content = _box;
    }

    public string Title
    {
        get => _title.Text;
        set => _title.Text = value ?? "";
    }

    public bool IsChecked
    {
        get => _box.IsChecked == true;
        set => _box.IsChecked = value;
    }
}
