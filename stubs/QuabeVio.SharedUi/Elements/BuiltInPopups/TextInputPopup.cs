// Stand-in for QuabeVio.SharedUi's text input popup: one field; confirm submits [text].
using System.Windows.Controls;

namespace QuabeVio.SharedUi.Elements.BuiltInPopups;

public class TextInputPopup : PopupBody
{
    private readonly TextBox _input;

    /// <summary>useTextBox gives a multi-line box (with textBoxPlaceholder as its hint) instead of a single line.</summary>
    public TextInputPopup(string title, string message, string fieldLabel, string confirmText, string cancelText,
        bool useTextBox = false, string textBoxPlaceholder = "")
    {
        var stack = PopupLayout.Frame(this, title, message);
        if (!string.IsNullOrEmpty(fieldLabel)) stack.Children.Add(PopupLayout.Label(fieldLabel));
        else stack.Children.Add(new Border { Height = 12 });
        _input = Theme.MakeTextBox(useTextBox);
        stack.Children.Add(Theme.WithHint(_input, out var hint));
        hint.Text = useTextBox ? textBoxPlaceholder ?? "" : "";

        var confirm = Theme.MakeButton(confirmText, Theme.AccentBrush);
        confirm.Click += (_, _) => Submit(_input.Text ?? "");
        var cancel = Theme.MakeButton(cancelText, Theme.HoverBrush);
        cancel.Click += (_, _) => Dismiss();
        PopupLayout.Buttons(stack, cancel, confirm);
    }
}
