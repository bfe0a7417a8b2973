// Stand-in for QuabeVio.SharedUi's string editor: a text box, or a picker once Options are set.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace QuabeVio.SharedUi.Elements;

public class StringTypeEditor : UserControl
{
    public enum InputType { Text, Option }

    private readonly TextBlock _caption = new() { Foreground = Theme.MutedTextBrush, Margin = new Thickness(0, 0, 0, 3), Visibility = Visibility.Collapsed };
    private readonly TextBox _box = Theme.MakeTextBox();
    private readonly TextBlock _hint;
    private readonly Grid _boxWithHint;
    private readonly ComboBox _picker = new() { DisplayMemberPath = "Value", Visibility = Visibility.Collapsed, Padding = new Thickness(6, 4, 6, 4), Foreground = System.Windows.Media.Brushes.Black };
    private List<KeyValuePair<string, string>> _options = new();
    private string _value = "";
    // True while code writes the inner controls, so their change events are not taken for user edits.
    private bool _writing;

    /// <summary>Raised on every user edit, and when code sets a different FieldValue; never when Options are set.</summary>
    public event EventHandler<string>? OnFieldValueChanged;
    /// <summary>Key presses in the text box.</summary>
    public event KeyEventHandler? OnKey;

    public StringTypeEditor()
    {
        _boxWithHint = Theme.WithHint(_box, out _hint);
        var stack = new StackPanel();
        stack.Children.Add(_caption);
        stack.Children.Add(_boxWithHint);
        stack.Children.Add(_picker);
        Content = stack;

        _box.TextChanged += (_, _) =>
        {
            if (_writing) return;
            _value = _box.Text ?? "";
            OnFieldValueChanged?.Invoke(this, _value);
        };
        _box.KeyDown += (_, e) => OnKey?.Invoke(this, e);
        _picker.SelectionChanged += (_, _) =>
        {
            if (_writing || _picker.SelectedItem is not KeyValuePair<string, string> picked) return;
            _value = picked.Key;
            OnFieldValueChanged?.Invoke(this, _value);
        };
    }

    /// <summary>The text, or with Options the selected key. Never null; a null set reads back as "".</summary>
    public string FieldValue
    {
        get => _value;
        set
        {
            var next = value ?? "";
            bool changed = next != _value;
            _value = next;
            ShowValue();
            if (changed) OnFieldValueChanged?.Invoke(this, _value);
        }
    }

    /// <summary>Key → label. Setting it turns the editor into a picker and raises nothing.</summary>
    public List<KeyValuePair<string, string>> Options
    {
        get => _options;
        set
        {
            _options = value ?? new();
            _writing = true;
            _picker.ItemsSource = _options.ToList();
            _writing = false;
            InputMode = InputType.Option;
            ShowValue();
        }
    }

    public InputType InputMode
    {
        get => _picker.Visibility == Visibility.Visible ? InputType.Option : InputType.Text;
        set
        {
            _picker.Visibility = value == InputType.Option ? Visibility.Visible : Visibility.Collapsed;
            _boxWithHint.Visibility = value == InputType.Option ? Visibility.Collapsed : Visibility.Visible;
        }
    }

    public bool IsReadOnly
    {
        get => _box.IsReadOnly;
        set
        {
            _box.IsReadOnly = value;
            _box.Opacity = value ? 0.6 : 1;
            _picker.IsEnabled = !value;
        }
    }

    /// <summary>The XAML name of IsReadOnly.</summary>
    public bool ReadOnly
    {
        get => IsReadOnly;
        set => IsReadOnly = value;
    }

    /// <summary>Caption above the field; hidden while empty.</summary>
    public string FieldName
    {
        get => _caption.Text;
        set
        {
            _caption.Text = value ?? "";
            _caption.Visibility = string.IsNullOrEmpty(value) ? Visibility.Collapsed : Visibility.Visible;
        }
    }

    /// <summary>Grey hint shown while the text box is empty.</summary>
    public string Placeholder
    {
        get => _hint.Text;
        set => _hint.Text = value ?? "";
    }

    public string PlaceholderText
    {
        get => Placeholder;
        set => Placeholder = value;
    }

    /// <summary>Maximum length of the text (0 = no limit).</summary>
    public int Max
    {
        get => _box.MaxLength;
        set => _box.MaxLength = Math.Max(0, value);
    }

    private void ShowValue()
    {
        _writing = true;
        if (_box.Text != _value) _box.Text = _value;
        _picker.SelectedIndex = _options.FindIndex(x => x.Key == _value);
        _writing = false;
    }
}
