// Stand-in for QuabeVio.SharedUi's integer editor: a text box that holds the last whole number typed.
using System.Windows.Controls;

namespace QuabeVio.SharedUi.Elements;

public class Int32TypeEditor : UserControl
{
    private readonly TextBox _box = Theme.MakeTextBox();
    private int _value;

    public Int32TypeEditor()
    {
        _box.Text = "0";
        // Text that is not a whole number keeps the previous value and marks the box red.
        _box.TextChanged += (_, _) =>
        {
            bool ok = int.TryParse(_box.Text.Trim(), out var parsed);
            if (ok) _value = parsed;
            _box.BorderBrush = ok ? Theme.LineBrush : Theme.DangerBrush;
        };
        Content = _box;
    }

    public int FieldValue
    {
        get => _value;
        set
        {
            _value = value;
            _box.Text = value.ToString();
        }
    }
}
