// Stand-in for QuabeVio.SharedUi's chat message header: sender and time over the message text.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using QuabeVio.Shared.Data.Accounts;

namespace QuabeVio.SharedUi.Elements.Chat;

public class ChatMessageHeader : UserControl
{
    private readonly Run _sender = new() { FontWeight = FontWeights.SemiBold };
    private readonly Run _date = new() { Foreground = Theme.MutedTextBrush };
    private readonly TextBlock _message = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 2, 0, 0) };
    private PlayerAccountPublicInfo _senderPlayer = new();
    private long _dateMs;

    public ChatMessageHeader()
    {
        var head = new TextBlock();
        head.Inlines.Add(_sender);
        head.Inlines.Add(new Run("  "));
        head.Inlines.Add(_date);
        var stack = new StackPanel();
        stack.Children.Add(head);
        stack.Children.Add(_message);
        Content = stack;
    }

    public PlayerAccountPublicInfo SenderPlayer
    {
        get => _senderPlayer;
        set
        {
            _senderPlayer = value ?? new();
            _sender.Text = _senderPlayer.DisplayName;
        }
    }

    public string Message
    {
        get => _message.Text;
        set => _message.Text = value ?? "";
    }

    /// <summary>Unix milliseconds, shown in local time; 0 or less shows no time.</summary>
    public long Date
    {
        get => _dateMs;
        set
        {
            _dateMs = value;
            _date.Text = value > 0 ? DateTimeOffset.FromUnixTimeMilliseconds(value).LocalDateTime.ToString("yyyy-MM-dd HH:mm") : "";
        }
    }
}
