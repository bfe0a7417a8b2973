// Stand-in for QuabeVio.SharedUi's replay player label: the player with clan, faction and rating change, left aligned.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using QuabeVio.Shared.Data.Accounts;
using QuabeVio.Shared.Data.Replays;

namespace QuabeVio.SharedUi.Elements;

public class ReplayPlayerLabelLeftAligned : UserControl
{
    private readonly TextBlock _text = new() { TextWrapping = TextWrapping.Wrap };
    private PlayerAccountPublicInfo _player = new();
    private ReplayPlayerData _replayPlayer = new();

    /// <summary>Called with this label and its player when it is clicked.</summary>
    public Action<FrameworkElement, PlayerAccountPublicInfo>? OnShouldShowPlayerProfile { get; set; }

    public ReplayPlayerLabelLeftAligned()
    {
        HorizontalAlignment = HorizontalAlignment.Left;
        Content = _text;
        Background = Brushes.Transparent;
        Cursor = System.Windows.Input.Cursors.Hand;
        MouseLeftButtonUp += (_, e) =>
        {
            e.Handled = true;
            OnShouldShowPlayerProfile?.Invoke(this, _player);
        };
    }

    public PlayerAccountPublicInfo Player
    {
        get => _player;
        set { _player = value ?? new(); Show(); }
    }

    public ReplayPlayerData ReplayPlayer
    {
        get => _replayPlayer;
        set { _replayPlayer = value ?? new(); Show(); }
    }

    private void Show()
    {
        _text.Inlines.Clear();
        if (!string.IsNullOrEmpty(_replayPlayer.ClanTag)) _text.Inlines.Add(new Run("[" + _replayPlayer.ClanTag + "] ") { Foreground = Theme.MutedTextBrush });
        // The account's current name; the name recorded in the replay when the account has none.
        string name = string.IsNullOrEmpty(_player.DisplayName) ? _replayPlayer.DisplayName : _player.DisplayName;
        PlayerText.Append(_text, name, _player.IsVerified, _player.Country);
        if (!string.IsNullOrEmpty(_replayPlayer.FactionName)) _text.Inlines.Add(new Run("  ·  " + _replayPlayer.FactionName) { Foreground = Theme.MutedTextBrush });
        if (_replayPlayer.EloBefore >= 0 && _replayPlayer.EloAfter >= 0)
        {
            int delta = _replayPlayer.EloAfter - _replayPlayer.EloBefore;
            _text.Inlines.Add(new Run($"  ·  {_replayPlayer.EloBefore} → {_replayPlayer.EloAfter} ({(delta >= 0 ? "+" : "")}{delta})")
            {
                Foreground = delta > 0 ? Theme.GoodBrush : delta < 0 ? Theme.DangerBrush : Theme.MutedTextBrush
            });
        }
    }
}
