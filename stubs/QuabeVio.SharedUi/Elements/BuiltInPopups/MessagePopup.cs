// Stand-in for QuabeVio.SharedUi's message popup: a title, a message and OK, which submits.
namespace QuabeVio.SharedUi.Elements.BuiltInPopups;

public class MessagePopup : PopupBody
{
    /// <summary>Drawn as an error (red title) when isError is true or isGood is false.</summary>
    public MessagePopup(string title, string message, bool isError = false, bool isGood = true)
    {
        var stack = PopupLayout.Frame(this, title, message, isError || !isGood ? Theme.DangerBrush : null);
        var ok = Theme.MakeButton("OK", Theme.AccentBrush);
        ok.Click += (_, _) => Submit();
        PopupLayout.Buttons(stack, ok);
    }
}
