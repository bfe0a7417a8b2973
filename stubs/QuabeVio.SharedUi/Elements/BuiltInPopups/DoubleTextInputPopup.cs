// Stand-in for QuabeVio.SharedUi's two-field input popup: confirm submits [first, second].
namespace QuabeVio.SharedUi.Elements.BuiltInPopups;

public class DoubleTextInputPopup : PopupBody
{
    public DoubleTextInputPopup(string title, string message, string firstLabel, string secondLabel)
    {
        var stack = PopupLayout.Frame(this, title, message);
        stack.Children.Add(PopupLayout.Label(firstLabel));
        var first = Theme.MakeTextBox();
        stack.Children.Add(first);
        stack.Children.Add(PopupLayout.Label(secondLabel));
        var second = Theme.MakeTextBox();
        stack.Children.Add(second);

        var confirm = Theme.MakeButton("CONFIRM", Theme.AccentBrush);
        confirm.Click += (_, _) => Submit(first.Text ?? "", second.Text ?? "");
        var cancel = Theme.MakeButton("CANCEL", Theme.HoverBrush);
        cancel.Click += (_, _) => Dismiss();
        PopupLayout.Buttons(stack, cancel, confirm);
    }
}
