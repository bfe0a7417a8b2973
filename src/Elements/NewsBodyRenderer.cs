/*
 * Render splits the body into lines and gives each line the first block form whose check succeeds.
 * It then adds one element per line to a vertical StackPanel. Text inside a block goes through
 * Inlines, which splits it on InlineMarkup and recurses through Wrap, so bold, italic, colour and
 * links can be nested. Links with an absolute URL open through the shell, and pictures load
 * through RemoteImage.
 */
using System.Diagnostics;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using QuabeVio.SharedUi.Helpers;

namespace QuabeVio.MissionControl.Elements;

/// <summary>
/// Draws a body written in the news editor's markup (news posts, arena rule books). Per line: "#", "##", "###" headings,
/// "- " and "1. " list items, "> " quotes, "---" dividers, and "![alt](url)" or "[video](url)" alone on a line. Inside a
/// line: **bold**, *italic*, [color=#hex]…[/color] and [text](url) links.
/// </summary>
public static class NewsBodyRenderer
{
    /// <summary>
    /// "**" is tried before "*", so "**a**" becomes bold and not an italic "*a*" wrapped in stars.
    /// The lazy groups stop at the first closing mark. Colours accept only 3, 4, 6 or 8 hex digits.
    /// The last alternative takes an optional "!", so an image token inside a line becomes a link
    /// whose text is the alt text.
    /// </summary>
    static readonly Regex InlineMarkup = new(@"\*\*(.+?)\*\*|\*(.+?)\*|\[color=(#(?:[0-9A-Fa-f]{3,4}|[0-9A-Fa-f]{6}|[0-9A-Fa-f]{8}))\](.+?)\[/color\]|!?\[([^\]]*)\]\(([^)\s]+)\)");
    /// <summary>
    /// At most three "#" and a space: "#### x" and "#x" do not match and fall through to plain
    /// text.
    /// </summary>
    static readonly Regex Heading = new(@"^(#{1,3}) (.*)$");
    static readonly Regex NumberedItem = new(@"^(\d+)\. (.*)$");
    /// <summary>
    /// The token must fill the whole trimmed line; with anything before or after it, the line is
    /// drawn as text and the inline pattern turns it into a link.
    /// </summary>
    static readonly Regex Media = new(@"^(!?)\[([^\]]*)\]\(([^)\s]+)\)$");

    public static UIElement Render(string body)
    {
        var panel = new StackPanel();
        // A null body renders as one empty line. TrimEnd also strips the '\r' left by "\r\n"
        // endings, and a line of only spaces becomes "", which is drawn as a spacer.
        foreach (string line in (body ?? "").Split('\n').Select(x => x.TrimEnd()))
        {
            Match heading = Heading.Match(line), numbered = NumberedItem.Match(line), media = Media.Match(line.Trim());
            // The checks run in this order, so "---" is a divider before anything else and "- "
            // bullets are tested before numbered items.
            if (line.Trim() == "---")
                panel.Children.Add(new Separator { Margin = new Thickness(0, 8, 0, 8) });
            else if (heading.Success)
                panel.Children.Add(Text(heading.Groups[2].Value, new[] { 22, 18, 15 }[heading.Groups[1].Length - 1], FontWeights.Bold, new Thickness(0, 8, 0, 4)));
            else if (media.Success && media.Groups[1].Value == "!")
                panel.Children.Add(Picture(media.Groups[3].Value, media.Groups[2].Value));
            else if (media.Success && media.Groups[2].Value == "video")
                panel.Children.Add(Text("▶ [Watch the video](" + media.Groups[3].Value + ")"));
            else if (line.StartsWith("- "))
                panel.Children.Add(Text("•  " + line.Substring(2), margin: new Thickness(12, 1, 0, 1)));
            else if (numbered.Success)
                panel.Children.Add(Text(numbered.Groups[1].Value + ".  " + numbered.Groups[2].Value, margin: new Thickness(12, 1, 0, 1)));
            else if (line.StartsWith("> "))
            {
                var quote = new Border { BorderThickness = new Thickness(3, 0, 0, 0), Padding = new Thickness(10, 2, 0, 2), Margin = new Thickness(0, 4, 0, 4), Child = Text(line.Substring(2)) };
                ((TextBlock)quote.Child).FontStyle = FontStyles.Italic;
                quote.SetResourceReference(Border.BorderBrushProperty, "AccentBrush");
                panel.Children.Add(quote);
            }
            else
                panel.Children.Add(line == "" ? new Border { Height = 8 } : Text(line));
        }
        return panel;
    }

    static TextBlock Text(string markup, double size = 14, FontWeight? weight = null, Thickness? margin = null)
    {
        var block = new TextBlock { TextWrapping = TextWrapping.Wrap, FontSize = size, FontWeight = weight ?? FontWeights.Normal, Margin = margin ?? new Thickness(0, 1, 0, 1) };
        block.Inlines.AddRange(Inlines(markup));
        return block;
    }

    static IEnumerable<Inline> Inlines(string text)
    {
        int at = 0;
        foreach (Match m in InlineMarkup.Matches(text))
        {
            if (m.Index > at) yield return new Run(text.Substring(at, m.Index - at));
            // Groups 1 to 4 belong to the bold, italic and colour alternatives, so a match that
            // fills none of them is the link form, with text in group 5 and URL in group 6.
            yield return m.Groups[1].Success ? Wrap(new Bold(), m.Groups[1].Value)
                : m.Groups[2].Success ? Wrap(new Italic(), m.Groups[2].Value)
                : m.Groups[3].Success ? Wrap(new Span { Foreground = (Brush)new BrushConverter().ConvertFromString(m.Groups[3].Value)! }, m.Groups[4].Value)
                : Link(m.Groups[5].Value, m.Groups[6].Value);
            // at marks the end of the last match; the text between matches, and after the last
            // one, is emitted as plain Runs.
            at = m.Index + m.Length;
        }
        if (at < text.Length) yield return new Run(text.Substring(at));
    }

    static Span Wrap(Span span, string inner)
    {
        // The inner text is parsed again, so "**[x](u)**" gives a bold link.
        span.Inlines.AddRange(Inlines(inner));
        return span;
    }

    static Inline Link(string text, string url)
    {
        var link = new Hyperlink(new Run(text)) { ToolTip = url };
        // A URL that is not absolute still shows as a link with its URL as tooltip, but clicking
        // it does nothing.
        if (Uri.TryCreate(url, UriKind.Absolute, out var uri))
        {
            link.NavigateUri = uri;
            // UseShellExecute lets the operating system open the address with its default handler.
            link.RequestNavigate += (_, e) => Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true });
        }
        return link;
    }

    static UIElement Picture(string url, string alt)
    {
        // An empty alt gives no tooltip.
        var image = new Image { MaxHeight = 360, Stretch = Stretch.Uniform, HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 6, 0, 6), ToolTip = alt == "" ? null : alt };
        RemoteImage.SetSource(image, url);
        return image;
    }
}
