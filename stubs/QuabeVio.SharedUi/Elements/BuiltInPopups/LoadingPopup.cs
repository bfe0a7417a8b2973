// Stand-in for QuabeVio.SharedUi's loading popup: a blocking overlay that its owner dismisses.
using System.Windows;

namespace QuabeVio.SharedUi.Elements.BuiltInPopups;

public class LoadingPopup : PopupBody
{
    public LoadingPopup()
    {
        var stack = PopupLayout.Frame(this, "LOADING...", "");
        Width = 320;
        stack.Children.Add(new System.Windows.Controls.ProgressBar
        {
            IsIndeterminate = true, Height = 6, Margin = new Thickness(0, 14, 0, 0),
            Foreground = Theme.AccentBrush, Background = Theme.InputBrush, BorderThickness = new Thickness(0)
        });
    }
}
