// Stand-in for QuabeVio.Shared's tournament layout rules: which tournaments run a Swiss or group stage, and how.
namespace QuabeVio.Shared.Data.Tournaments;

public static class TournamentSwiss
{
    public static bool IsSwiss(Tournament t) => t.Format == "swiss";

    /// <summary>A Swiss 2v2 where each round pairs a tier 1 with a tier 2 player anew.</summary>
    public static bool IsRotating(Tournament t) => IsSwiss(t) && t.TeamFormation == "rotating";

    /// <summary>A copy with every missing value set: esports style, 3 wins through, 3 losses out, single elimination playoff.</summary>
    public static TournamentSwissSettings Normalise(TournamentSwissSettings? s) => new()
    {
        Style = string.IsNullOrEmpty(s?.Style) ? "esports" : s.Style,
        Playoff = string.IsNullOrEmpty(s?.Playoff) ? "single_elim" : s.Playoff,
        WinsToAdvance = s?.WinsToAdvance > 0 ? s.WinsToAdvance : 3,
        LossesToEliminate = s?.LossesToEliminate > 0 ? s.LossesToEliminate : 3,
        DecisiveBoX = Math.Max(0, s?.DecisiveBoX ?? 0),
        ClassicRounds = Math.Max(0, s?.ClassicRounds ?? 0),
    };
}

public static class TournamentGroupLayout
{
    public static bool HasGroupStage(Tournament t) => t.Format == "groups";

    /// <summary>Groups of GroupSize; 0 lets the field decide.</summary>
    public static bool IsFixedSize(TournamentMatchSettings s) => s.GroupSize > 0;

    /// <summary>The top half of each group (at least one) goes through; two when the field decides the size.</summary>
    public static int Advancers(TournamentMatchSettings s) => IsFixedSize(s) ? Math.Max(2, s.GroupSize) / 2 : 2;
}
