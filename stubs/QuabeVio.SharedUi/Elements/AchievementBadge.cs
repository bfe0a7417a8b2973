// Stand-in for QuabeVio.SharedUi's achievement badge: a disc in the tier's colour with the icon key's initial.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace QuabeVio.SharedUi.Elements;

public class AchievementBadge : UserControl
{
    /// <summary>tier 1 bronze, 2 silver, 3 gold, 4 and up platinum, anything else grey; locked badges are faded.</summary>
    public AchievementBadge(string iconKey, int tier, int size, string tooltip, bool locked)
    {
        var colour = tier switch
        {
            1 => Color.FromRgb(0xCD, 0x7F, 0x32),
            2 => Color.FromRgb(0xC0, 0xC4, 0xC8),
            3 => Color.FromRgb(0xE5, 0xB1, 0x4D),
            >= 4 => Color.FromRgb(0x7F, 0xD4, 0xE8),
            _ => Color.FromRgb(0x70, 0x76, 0x7C)
        };
        var grid = new Grid { Width = size, Height = size };
        grid.Children.Add(new Ellipse { Fill = new SolidColorBrush(colour) });
        grid.Children.Add(new TextBlock
        {
            Text = string.IsNullOrEmpty(iconKey) ? "?" : iconKey.Substring(0, 1).ToUpperInvariant(),
            FontSize = Math.Max(8, size * 0.45), FontWeight = FontWeights.Bold, Foreground = Brushes.Black,
            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center
        });
        Content = grid;
        ToolTip = tooltip;
        Opacity = locked ? 0.35 : 1;
    }
}
