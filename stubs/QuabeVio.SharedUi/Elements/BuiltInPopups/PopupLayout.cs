// Stand-in helper for QuabeVio.SharedUi's built-in popups: the title, message and button row they share.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace QuabeVio.SharedUi.Elements.BuiltInPopups;

internal static class PopupLayout
{
    /// <summary>A column with the title (in titleBrush when given) and the message; the caller adds the rest.</summary>
    public static StackPanel Frame(PopupBody popup, string title, string message, Brush? titleBrush = null)
    {
        popup.Width = 460;
        var stack = new StackPanel();
        stack.Children.Add(new TextBlock
        {
            Text = title ?? "", FontSize = 18, FontWeight = FontWeights.Bold, TextWrapping = TextWrapping.Wrap,
            Foreground = titleBrush ?? Theme.TextBrush
        });
        if (!string.IsNullOrEmpty(message))
            stack.Children.Add(new TextBlock { Text = message, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 10, 0, 0), FontSize = 14 });
        popup.Content = stack;
        return stack;
    }

    public static TextBlock Label(string text) =>
        new() { Text = text, FontWeight = FontWeights.SemiBold, Foreground = Theme.MutedTextBrush, Margin = new Thickness(0, 12, 0, 4) };

    /// <summary>Right-aligned buttons at the bottom of the stack.</summary>
    public static void Buttons(StackPanel stack, params Button[] buttons)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 18, 0, 0) };
        foreach (var button in buttons)
        {
            button.Margin = new Thickness(8, 0, 0, 0);
            row.Children.Add(button);
        }
        stack.Children.Add(row);
    }
}
