// Stand-in for QuabeVio.SharedUi's small player label: name, verified mark and country; a click asks for the profile.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using QuabeVio.Shared.Data.Accounts;

namespace QuabeVio.SharedUi.Elements;

public class MiniPlayerLabel : UserControl
{
    private readonly TextBlock _text = new() { VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis };
    private PlayerAccountPublicInfo _player = new();

    /// <summary>Called with this label when it is clicked.</summary>
    public Action<MiniPlayerLabel>? OnShouldShowPlayerProfile { get; set; }

    public MiniPlayerLabel()
    {
        Content = _text;
        Background = Brushes.Transparent;
        Cursor = System.Windows.Input.Cursors.Hand;
        MouseLeftButtonUp += (_, e) =>
        {
            e.Handled = true;
            OnShouldShowPlayerProfile?.Invoke(this);
        };
    }

    public PlayerAccountPublicInfo Player
    {
        get => _player;
        set
        {
            _player = value ?? new();
            _text.Inlines.Clear();
            PlayerText.Append(_text, _player.DisplayName, _player.IsVerified, _player.Country);
        }
    }
}

/// <summary>The name runs the player labels share.</summary>
internal static class PlayerText
{
    public static void Append(TextBlock target, string name, bool verified, string country)
    {
        target.Inlines.Add(new System.Windows.Documents.Run(string.IsNullOrEmpty(name) ? "(unknown)" : name) { FontWeight = FontWeights.SemiBold });
        if (verified) target.Inlines.Add(new System.Windows.Documents.Run(" ✔") { Foreground = Theme.AccentBrush });
        if (!string.IsNullOrEmpty(country)) target.Inlines.Add(new System.Windows.Documents.Run("  " + country) { Foreground = Theme.MutedTextBrush });
    }
}
