// Stand-in for QuabeVio.SharedUi's emote renderer: writes chat text into a TextBlock with its :shortcode: emotes marked out.
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;

namespace QuabeVio.SharedUi.Elements.Chat;

public static class EmoteRenderer
{
    private static readonly Regex Shortcode = new(@":[A-Za-z0-9_]{2,32}:");

    /// <summary>
    /// Replaces target's text with text. The stand-in has no emote pictures (emotes belong to their author, whose uuid
    /// is given), so each :shortcode: is drawn as highlighted text.
    /// </summary>
    public static void RenderInto(TextBlock target, string text, string authorUuid)
    {
        target.Inlines.Clear();
        text ??= "";
        int at = 0;
        foreach (Match match in Shortcode.Matches(text))
        {
            if (match.Index > at) target.Inlines.Add(new Run(text.Substring(at, match.Index - at)));
            target.Inlines.Add(new Run(match.Value) { Foreground = Theme.AccentBrush, FontWeight = FontWeights.SemiBold });
            at = match.Index + match.Length;
        }
        if (at < text.Length) target.Inlines.Add(new Run(text.Substring(at)));
    }
}
