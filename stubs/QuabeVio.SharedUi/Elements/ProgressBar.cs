// Stand-in for QuabeVio.SharedUi's progress bar: a standard bar (0..100) with a caption drawn over it.
using System.Windows;
using System.Windows.Controls;

namespace QuabeVio.SharedUi.Elements;

public class ProgressBar : UserControl
{
    private readonly System.Windows.Controls.ProgressBar _bar = new()
    {
        Minimum = 0, Maximum = 100, Height = 22, Background = Theme.InputBrush,
        Foreground = Theme.AccentBrush, BorderBrush = Theme.LineBrush
    };
    private readonly TextBlock _caption = new()
    {
        HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
        Foreground = Theme.TextBrush, FontSize = 12
    };

    public ProgressBar()
    {
        var grid = new Grid();
        grid.Children.Add(_bar);
        grid.Children.Add(_caption);
        Content = grid;
    }

    /// <summary>0..100. Setting it shows the percentage as the caption until ProgressText is set again.</summary>
    public double Progress
    {
        get => _bar.Value;
        set
        {
            _bar.Value = Math.Clamp(value, 0, 100);
            _caption.Text = Math.Round(_bar.Value) + "%";
        }
    }

    /// <summary>The caption over the bar.</summary>
    public string ProgressText
    {
        get => _caption.Text;
        set => _caption.Text = value ?? "";
    }
}
