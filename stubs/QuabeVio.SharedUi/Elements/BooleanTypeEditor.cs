// Stand-in for QuabeVio.SharedUi's bool editor: a check box.
using System.Windows;
using System.Windows.Controls;

namespace QuabeVio.SharedUi.Elements;

public class BooleanTypeEditor : UserControl
{
    private readonly CheckBox _box = new() { VerticalAlignment = VerticalAlignment.Center };

    /// <summary>Raised on every click and on every set from code, even to the same value.</summary>
    public event EventHandler<bool>? OnFieldValueChanged;

    public BooleanTypeEditor()
    {
        Content = _box;
        _box.Click += (_, _) => OnFieldValueChanged?.Invoke(this, FieldValue);
        // The click is this editor's: it does not go on to a clickable row around it.
        MouseLeftButtonUp += (_, e) => e.Handled = true;
    }

    public bool FieldValue
    {
        get => _box.IsChecked == true;
        set
        {
            _box.IsChecked = value;
            OnFieldValueChanged?.Invoke(this, value);
        }
    }

    /// <summary>Read-only takes no clicks or keys; clicks then reach whatever lies around it.</summary>
    public bool IsReadOnly
    {
        get => !_box.IsHitTestVisible;
        set
        {
            _box.IsHitTestVisible = !value;
            _box.Focusable = !value;
            _box.Opacity = value ? 0.5 : 1;
        }
    }
}
