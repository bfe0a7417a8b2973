using QuabeVio.MissionControl.Pages.SubPages;
using QuabeVio.Shared.Data.Issues;
using System.Windows;
using System.Windows.Controls;

namespace QuabeVio.MissionControl.Elements;

/// <summary>
/// Read-only view of one issue: its id, type, time and the players involved. Nothing saves issues, so FieldValue hands
/// back the issue it was given.
/// </summary>
public class IssueInfoEditor : UserControl
{
    private readonly StackPanel _lines = new();
    private IssueInfo _fieldValue = new();

    public IssueInfoEditor()
    {
        Content = new ScrollViewer { Content = _lines, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
    }

    public IssueInfo FieldValue
    {
        get => _fieldValue;
        set
        {
            _fieldValue = value;
            _lines.Children.Clear();
            Line("ID", value.Id);
            Line("TYPE", value.IssueType);
            // Date holds Unix milliseconds as digits; anything else is shown as it is.
            Line("DATE", long.TryParse(value.Date, out long ms)
                ? DateTimeOffset.FromUnixTimeMilliseconds(ms).LocalDateTime.ToString("yyyy-MM-dd HH:mm:ss")
                : value.Date);
            Line("PLAYERS", value.InvolvedPlayers.Count == 0 ? "None" : string.Join("\n", value.InvolvedPlayers.Select(p =>
                IssuesPage.IdToStr(p.PlayerAccountUuid) + (p.IsIssueSource ? "  (caused it)" : ""))));
        }
    }

    private void Line(string label, string text)
    {
        var heading = new TextBlock { Text = label, FontSize = 11, FontWeight = FontWeights.Bold, Margin = new Thickness(0, 8, 0, 2) };
        heading.SetResourceReference(TextBlock.ForegroundProperty, "SubtleTextBrush");
        _lines.Children.Add(heading);
        _lines.Children.Add(new TextBox { Text = text, IsReadOnly = true, TextWrapping = TextWrapping.Wrap });
    }
}
