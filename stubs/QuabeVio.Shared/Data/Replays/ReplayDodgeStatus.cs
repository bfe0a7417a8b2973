// Stand-in for QuabeVio.Shared's dodge wording: how a dodge record (a quick match somebody left before it was played)
// and its ruling read on admin pages.
namespace QuabeVio.Shared.Data.Replays;

public static class ReplayDodgeStatus
{
    /// <summary>The pill for a dodge record; "" for any other replay.</summary>
    public static string AdminPill(ReplayInfo replay)
    {
        if (!replay.IsDodgeRecord()) return "";
        return replay.DodgeRuling switch
        {
            "accidental" => "DODGE · RULED ACCIDENTAL",
            "confirmed" => "DODGE · CONFIRMED",
            _ => "DODGE · NOT RULED",
        };
    }

    /// <summary>What happened and where the ruling stands, in one sentence.</summary>
    public static string AdminSubline(ReplayInfo replay)
    {
        var what = ReasonText(replay.DodgeReason) + ", so the game was never played and the dodger took a loss.";
        return replay.DodgeRuling switch
        {
            "accidental" => what + " An admin ruled it an accident and took the loss back.",
            "confirmed" => what + " An admin confirmed it as a dodge.",
            _ => what + " Nobody has ruled on it yet.",
        };
    }

    /// <summary>The dodge reason the server recorded, as a clause.</summary>
    public static string ReasonText(string reason) => reason switch
    {
        "left_in_lobby" => "The player accepted the match and left the lobby before it started",
        "left_loading" => "The player left while the game was loading",
        "left_in_game" => "The player left in the first minute of the game",
        "not_ready" => "The player accepted the match and never got ready",
        _ => string.IsNullOrEmpty(reason) ? "The player left the match" : "The player left the match (" + reason.Replace('_', ' ') + ")",
    };
}
