// Stand-in for QuabeVio.SharedUi's comment thread view: a conversation's messages with a composer under them.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using QuabeVio.SharedUi.Helpers;

namespace QuabeVio.SharedUi.Elements.Chat;

public class CommentThreadView : UserControl
{
    public class Options
    {
        /// <summary>Makes a picture address absolute.</summary>
        public Func<string, string> ResolveUrl { get; set; } = url => url;
        /// <summary>The avatar address of an author uuid; no avatars while unset.</summary>
        public Func<string, string>? AvatarUrl { get; set; }
        public string PlaceholderKey { get; set; } = "thread.writeMessage";
        public string EmptyKey { get; set; } = "thread.emptyConversation";
        /// <summary>Shown instead of the composer while the thread is read-only.</summary>
        public string ReadOnlyText { get; set; } = "";
        /// <summary>Reload interval while shown; 0 loads once each time the view is shown.</summary>
        public int PollSeconds { get; set; }
        public double ComposerMinHeight { get; set; } = 40;
    }

    // The texts behind the option keys; an unknown key is shown as it is.
    private static readonly Dictionary<string, string> Texts = new()
    {
        ["thread.writeMessage"] = "Write a message…",
        ["thread.emptyConversation"] = "No messages yet.",
    };

    private readonly ICommentThreadSource _source;
    private readonly Options _options;
    private readonly ScrollViewer _scroll = new() { VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
    private readonly StackPanel _messages = new() { Margin = new Thickness(0, 0, 6, 0) };
    private readonly TextBlock _status = new() { Foreground = Theme.MutedTextBrush, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 0) };
    private readonly TextBox _input;
    private readonly Button _send = Theme.MakeButton("SEND", Theme.AccentBrush);
    private readonly Grid _composer = new() { Margin = new Thickness(0, 8, 0, 0) };
    private readonly DispatcherTimer _poll = new();
    private string _shown = "";
    private bool _loading;

    /// <summary>Raised with the thread after every load and poll.</summary>
    public event Action<CommentThread>? ThreadLoaded;

    public CommentThreadView(ICommentThreadSource source, Options options)
    {
        _source = source;
        _options = options ?? new Options();

        _input = Theme.MakeTextBox(true);
        _input.MinHeight = _options.ComposerMinHeight;
        var hinted = Theme.WithHint(_input, out var hint);
        hint.Text = Text(_options.PlaceholderKey);
        _composer.ColumnDefinitions.Add(new ColumnDefinition());
        _composer.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        _send.Margin = new Thickness(8, 0, 0, 0);
        _send.VerticalAlignment = VerticalAlignment.Bottom;
        _send.Click += async (_, _) => await Send();
        Grid.SetColumn(_send, 1);
        _composer.Children.Add(hinted);
        _composer.Children.Add(_send);

        _scroll.Content = _messages;
        var grid = new Grid();
        grid.RowDefinitions.Add(new RowDefinition());
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        Grid.SetRow(_composer, 1);
        Grid.SetRow(_status, 2);
        grid.Children.Add(_scroll);
        grid.Children.Add(_composer);
        grid.Children.Add(_status);
        Content = grid;

        _poll.Tick += async (_, _) => await Reload();
        Loaded += async (_, _) =>
        {
            if (_options.PollSeconds > 0)
            {
                _poll.Interval = TimeSpan.FromSeconds(_options.PollSeconds);
                _poll.Start();
            }
            await Reload();
        };
        Unloaded += (_, _) => _poll.Stop();
    }

    private static string Text(string key) => Texts.TryGetValue(key ?? "", out var text) ? text : key ?? "";

    private async Task Reload()
    {
        if (_loading) return;
        _loading = true;
        try
        {
            var thread = await _source.Load() ?? new CommentThread();
            Show(thread);
            ThreadLoaded?.Invoke(thread);
        }
        catch (Exception ex)
        {
            _status.Text = "The conversation could not be loaded: " + ex.Message;
        }
        finally
        {
            _loading = false;
        }
    }

    private void Show(CommentThread thread)
    {
        _composer.Visibility = thread.ReadOnly ? Visibility.Collapsed : Visibility.Visible;
        _status.Text = thread.ReadOnly ? _options.ReadOnlyText : "";

        // Redrawn only when the messages changed, so a poll does not reload every avatar.
        var last = thread.Messages.LastOrDefault();
        string shown = thread.Messages.Count + "|" + last?.AtMs + "|" + last?.Text;
        if (shown == _shown) return;
        bool atEnd = _shown == "" || _scroll.VerticalOffset >= _scroll.ScrollableHeight - 4;
        _shown = shown;

        _messages.Children.Clear();
        if (thread.Messages.Count == 0)
            _messages.Children.Add(new TextBlock { Text = Text(_options.EmptyKey), Foreground = Theme.MutedTextBrush, Margin = new Thickness(0, 8, 0, 0) });
        foreach (var message in thread.Messages) _messages.Children.Add(MessageRow(message));
        if (atEnd) _scroll.ScrollToEnd();
    }

    private FrameworkElement MessageRow(CommentThreadMessage message)
    {
        var row = new Grid { Margin = new Thickness(0, 0, 0, 10) };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.ColumnDefinitions.Add(new ColumnDefinition());
        if (_options.AvatarUrl != null)
        {
            var avatar = new Image { Width = 30, Height = 30, Margin = new Thickness(0, 2, 10, 0), VerticalAlignment = VerticalAlignment.Top };
            RemoteImage.SetSource(avatar, _options.ResolveUrl(_options.AvatarUrl(message.AuthorUuid)));
            row.Children.Add(avatar);
        }
        var header = new ChatMessageHeader
        {
            SenderPlayer = new() { DisplayName = message.AuthorName, Uuid = message.AuthorUuid },
            Date = message.AtMs
        };
        var body = new StackPanel();
        body.Children.Add(header);
        var text = new TextBlock { TextWrapping = TextWrapping.Wrap };
        EmoteRenderer.RenderInto(text, message.Text, message.AuthorUuid);
        body.Children.Add(text);
        if (!string.IsNullOrEmpty(message.ImageUrl))
        {
            var picture = new Image { MaxHeight = 240, HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 4, 0, 0) };
            RemoteImage.SetSource(picture, _options.ResolveUrl(message.ImageUrl));
            body.Children.Add(picture);
        }
        Grid.SetColumn(body, 1);
        row.Children.Add(body);
        return row;
    }

    private async Task Send()
    {
        var text = (_input.Text ?? "").Trim();
        if (text.Length == 0) return;
        _send.IsEnabled = false;
        try
        {
            var result = await _source.Post(text);
            if (result == "ok")
            {
                _input.Text = "";
                _shown = "";
                await Reload();
            }
            else _status.Text = "Not sent: " + result;
        }
        catch (Exception ex)
        {
            _status.Text = "Not sent: " + ex.Message;
        }
        finally
        {
            _send.IsEnabled = true;
        }
    }
}
