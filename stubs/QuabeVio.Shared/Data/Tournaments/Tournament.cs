// Stand-in for QuabeVio.Shared's tournament records: an organizer's tournament with its settings, roster, review thread and prize pool.
namespace QuabeVio.Shared.Data.Tournaments;

public class Tournament
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string Description { get; set; } = "";
    public string ArenaId { get; set; } = "";
    public string OrganizerUuid { get; set; } = "";
    // OBTENO1, OBTENO2 or RotWK.
    public string Game { get; set; } = "";
    // pending, info_requested, denied, approved, recruiting, seeding, live, draft, cancelled or complete.
    public string Status { get; set; } = "pending";
    // single_elim, double_elim, round_robin, groups, swiss, ffa or rotation.
    public string Format { get; set; } = "single_elim";
    public string TeamFormation { get; set; } = "";
    public string RecruitmentMode { get; set; } = "";
    public string SignupApproval { get; set; } = "";
    public string SeedingMode { get; set; } = "";
    public string? PrizeNotes { get; set; }
    public int TeamSize { get; set; } = 1;
    public int ParticipantCap { get; set; }
    public bool IsClanEvent { get; set; }
    // Unix ms.
    public long CreatedAtMs { get; set; }
    public TournamentMatchSettings? MatchSettings { get; set; }
    public TournamentRoundRules? DefaultRules { get; set; }
    public TournamentRoundRules? GroupStageRules { get; set; }
    // One entry per round; null keeps the default rules for that round.
    public List<TournamentRoundRules?> PerRoundRules { get; set; } = new();
}

public class TournamentMatchSettings
{
    public string? ClanTitle { get; set; }
    // Percent of the pot per place, first place first.
    public List<int> PrizeDistribution { get; set; } = new();
    public string MapSelection { get; set; } = "";
    public string DeciderMapMode_ { get; set; } = "";
    public bool AllowMapRepeat { get; set; }
    public bool AllowRematch { get; set; }
    public string Armies { get; set; } = "";
    public string Colors { get; set; } = "";
    public TournamentRoundRules? LosersBracketRules { get; set; }
    public TournamentRoundRules? LosersFinalRules { get; set; }
    public TournamentRoundRules? GrandFinalRules { get; set; }
    public int GroupSize { get; set; }
    public TournamentSwissSettings? Swiss { get; set; }
    // Empty means no restriction.
    public List<string> AllowedArmies { get; set; } = new();
    public List<string> MapPool { get; set; } = new();
}

public class TournamentRoundRules
{
    public int BoX { get; set; } = 1;
    // 0 means no deadline.
    public int DeadlineDays { get; set; }
    // alternate, behind or fair.
    public string HostRule { get; set; } = "";
    // random or neutral.
    public string DeciderRule { get; set; } = "";
    public string Observers { get; set; } = "";
    // streamer_required, organizer_approval or open.
    public string StartMode { get; set; } = "";
}

public class TournamentSwissSettings
{
    // esports or classic.
    public string Style { get; set; } = "";
    // none, single_elim or double_elim.
    public string Playoff { get; set; } = "";
    public int WinsToAdvance { get; set; }
    public int LossesToEliminate { get; set; }
    public int DecisiveBoX { get; set; }
    public int ClassicRounds { get; set; }
}

public class TournamentMessage
{
    public string AuthorUuid { get; set; } = "";
    public string AuthorName { get; set; } = "";
    public long CreatedAtMs { get; set; }
    public string Body { get; set; } = "";
}

public class TournamentTeam
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
}

public class TournamentParticipant
{
    public string AccountUuid { get; set; } = "";
    // "" while on no team.
    public string TeamId { get; set; } = "";
    // confirmed, reserve ...
    public string Status { get; set; } = "";
}

public class TournamentPrizePool
{
    public int TotalCents { get; set; }
    public string Currency { get; set; } = "EUR";
    public List<TournamentPrizeContribution> Contributions { get; set; } = new();
}

public class TournamentPrizeContribution
{
    public string Id { get; set; } = "";
    public long CreatedAtMs { get; set; }
    public string ContributorName { get; set; } = "";
    public int NetCents { get; set; }
    public string Currency { get; set; } = "EUR";
    // Added by an admin, not paid in.
    public bool IsVirtual { get; set; }
    public string Source { get; set; } = "";
}

public static class TournamentStatus
{
    /// <summary>True while the tournament waits for a reviewer's decision.</summary>
    public static bool IsAwaitingReview(string status) => status is "pending" or "info_requested";
}
