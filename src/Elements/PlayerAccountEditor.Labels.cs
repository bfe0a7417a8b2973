/*
 * Supplies display text for the account editor. It holds a fixed table that maps issue-kind keys
 * to short labels, and a helper that turns Unix millisecond timestamps into UTC text, returning an
 * empty string for zero or negative input.
 */
using System;
using System.Collections.Generic;
using System.Windows.Controls;

namespace QuabeVio.MissionControl.Elements;
public partial class PlayerAccountEditor : UserControl
{
    /// <summary>
    /// The default comparer makes key matches case-sensitive. Indexing with a key not listed here
    /// throws KeyNotFoundException, so callers need TryGetValue or a fallback.
    /// </summary>
    private static readonly Dictionary<string, string> IssueKindLabels = new()
    {
        ["bad_disconnect"] = "Disconnect",
        ["dodged_match_pre_lobby"] = "Dodge, pre-lobby",
        ["dodged_match_lobby"] = "Dodge, lobby",
        ["dodged_match_loading"] = "Dodge, loading",
        ["left_during_rehost"] = "Left during rehost",
        ["mid_game_disconnect"] = "Mid-game disconnect",
        ["timed_out"] = "Timed out",
        ["internal_server_error"] = "Server error",
        ["end_of_the_world_client_error"] = "Client crash",
        ["major_database_action"] = "Major database action",
    };

    /// <summary>
    /// Renders a millisecond timestamp as a UTC "yyyy-MM-dd HH:mm" string.
    /// </summary>
    internal static string FormatDateTime(long ms) => ms <= 0
        ? string.Empty
        : DateTimeOffset.FromUnixTimeMilliseconds(ms).UtcDateTime.ToString("yyyy-MM-dd HH:mm");
}
