// Stand-in for QuabeVio.Shared's campaign records: co-op campaigns, the players' progress on them and their leaderboards.
namespace QuabeVio.Shared.Data.Campaigns;

public class CampaignInfo
{
    public string Id { get; set; } = "";
    public string? Name { get; set; }
    public bool Enabled { get; set; }
    public int SortIndex { get; set; }
    public List<CampaignMap> Maps { get; set; } = new();
}

public class CampaignMap
{
    public string MapId { get; set; } = "";
    public string? DisplayName { get; set; }
    public int OrderIndex { get; set; }
}

public class CampaignAdminPlayerHit
{
    public string Uuid { get; set; } = "";
    public string DisplayName { get; set; } = "";
}

public class CampaignAdminPlayerProgress
{
    public string DisplayName { get; set; } = "";
    public List<CampaignProgress> Progress { get; set; } = new();
}

/// <summary>A player's progress on one campaign.</summary>
public class CampaignProgress
{
    public string CampaignId { get; set; } = "";
    public int UnlockedMapIndex { get; set; }
    // Keyed by MapId.
    public Dictionary<string, CampaignMapResult> PerMap { get; set; } = new();
}

public class CampaignMapResult
{
    public bool Completed { get; set; }
    // 0 when no time was recorded.
    public long BestTimeMs { get; set; }
}

public class CampaignLeaderboardEntry
{
    public int Rank { get; set; }
    public string Player1Uuid { get; set; } = "";
    public string Player2Uuid { get; set; } = "";
    public string Player1Name { get; set; } = "";
    public string Player2Name { get; set; } = "";
    public long BestTimeMs { get; set; }
}
