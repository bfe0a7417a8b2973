// Stand-in for QuabeVio.SharedUi's colour editor: a hex text box with a swatch of the colour.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace QuabeVio.SharedUi.Elements;

public class ColorEditor : UserControl
{
    private readonly TextBox _box = Theme.MakeTextBox();
    private readonly Border _swatch = new() { Width = 26, Margin = new Thickness(0, 0, 6, 0), CornerRadius = new CornerRadius(3), BorderThickness = new Thickness(1), BorderBrush = Theme.LineBrush };

    public ColorEditor()
    {
        _box.TextChanged += (_, _) => _swatch.Background = Parse(_box.Text);
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        Grid.SetColumn(_box, 1);
        grid.Children.Add(_swatch);
        grid.Children.Add(_box);
        Content = grid;
    }

    /// <summary>The colour as typed, for example "#E5B14D"; never null.</summary>
    public string FieldValue
    {
        get => _box.Text ?? "";
        set => _box.Text = value ?? "";
    }

    private static Brush? Parse(string text)
    {
        text = (text ?? "").Trim();
        foreach (var candidate in new[] { text, "#" + text })
        {
            try
            {
                if (ColorConverter.ConvertFromString(candidate) is Color color) return new SolidColorBrush(color);
            }
            catch { }
        }
        return null;
    }
}
