// Stand-in for QuabeVio.SharedUi's confirm popup: confirm submits "True", cancel only dismisses.
namespace QuabeVio.SharedUi.Elements.BuiltInPopups;

public class ConfirmPopup : PopupBody
{
    /// <summary>red draws the confirm button as a destructive action.</summary>
    public ConfirmPopup(string title, string message, string confirmText, string cancelText, bool red = false)
    {
        var stack = PopupLayout.Frame(this, title, message);
        var confirm = Theme.MakeButton(confirmText, red ? Theme.DangerBrush : Theme.AccentBrush);
        confirm.Click += (_, _) => Submit("True");
        var cancel = Theme.MakeButton(cancelText, Theme.HoverBrush);
        cancel.Click += (_, _) => Dismiss();
        PopupLayout.Buttons(stack, cancel, confirm);
    }
}
