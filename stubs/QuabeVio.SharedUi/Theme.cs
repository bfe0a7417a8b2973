// Stand-in for QuabeVio.SharedUi's theme: the dark colours and the flat button the stand-in controls draw with.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace QuabeVio.SharedUi;

public static class Theme
{
    public static readonly Brush TextBrush = Frozen(0xF2, 0xF2, 0xF2);
    public static readonly Brush MutedTextBrush = Frozen(0x9A, 0xA0, 0xA6);
    public static readonly Brush SurfaceBrush = Frozen(0x1C, 0x1F, 0x23);
    public static readonly Brush InputBrush = Frozen(0x26, 0x2A, 0x30);
    public static readonly Brush LineBrush = Frozen(0x3A, 0x40, 0x48);
    public static readonly Brush HoverBrush = Frozen(0x30, 0x35, 0x3C);
    public static readonly Brush AccentBrush = Frozen(0x4F, 0x9C, 0xE8);
    public static readonly Brush DangerBrush = Frozen(0xD9, 0x53, 0x4F);
    public static readonly Brush GoodBrush = Frozen(0x7F, 0xB0, 0x69);
    public static readonly Brush OverlayBrush = Frozen(0x00, 0x00, 0x00, 0xA0);

    private static Brush Frozen(byte r, byte g, byte b, byte a = 0xFF)
    {
        var brush = new SolidColorBrush(Color.FromArgb(a, r, g, b));
        brush.Freeze();
        return brush;
    }

    private static ControlTemplate? _flatButton;

    /// <summary>A button drawn as a plain coloured box with light text, readable whatever the window's styles are.</summary>
    public static Button MakeButton(string text, Brush background)
    {
        if (_flatButton == null)
        {
            var border = new FrameworkElementFactory(typeof(Border));
            border.SetValue(Border.CornerRadiusProperty, new CornerRadius(4));
            border.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(Control.BackgroundProperty));
            border.SetValue(Border.PaddingProperty, new TemplateBindingExtension(Control.PaddingProperty));
            var presenter = new FrameworkElementFactory(typeof(ContentPresenter));
            presenter.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
            border.AppendChild(presenter);
            _flatButton = new ControlTemplate(typeof(Button)) { VisualTree = border };
            _flatButton.Seal();
        }
        var button = new Button
        {
            Content = text, Template = _flatButton, Background = background, Foreground = TextBrush,
            Padding = new Thickness(16, 7, 16, 7), FontWeight = FontWeights.SemiBold, Cursor = System.Windows.Input.Cursors.Hand
        };
        button.MouseEnter += (_, _) => button.Opacity = 0.85;
        button.MouseLeave += (_, _) => button.Opacity = 1;
        return button;
    }

    /// <summary>A single-line or multi-line text box in the dark look.</summary>
    public static TextBox MakeTextBox(bool multiline = false) => new TextBox
    {
        Background = InputBrush, Foreground = TextBrush, CaretBrush = TextBrush, BorderBrush = LineBrush, Padding = new Thickness(6, 4, 6, 4),
        AcceptsReturn = multiline, TextWrapping = multiline ? TextWrapping.Wrap : TextWrapping.NoWrap,
        MinHeight = multiline ? 80 : 0, VerticalScrollBarVisibility = multiline ? ScrollBarVisibility.Auto : ScrollBarVisibility.Hidden
    };

    /// <summary>Puts a grey hint over the box that shows while the box is empty; returns the pair and the hint.</summary>
    public static Grid WithHint(TextBox box, out TextBlock hint)
    {
        var shown = new TextBlock
        {
            Foreground = MutedTextBrush, IsHitTestVisible = false, Margin = new Thickness(9, 5, 9, 0),
            VerticalAlignment = box.AcceptsReturn ? VerticalAlignment.Top : VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis
        };
        box.TextChanged += (_, _) => shown.Visibility = box.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        var grid = new Grid();
        grid.Children.Add(box);
        grid.Children.Add(shown);
        hint = shown;
        return grid;
    }
}
