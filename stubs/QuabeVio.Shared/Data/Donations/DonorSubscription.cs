// Stand-in for QuabeVio.Shared's donor subscription: a supporter's tier, its paid-up time and cosmetic picks.
namespace QuabeVio.Shared.Data.Donations;

public struct DonorSubscription
{
    public string Uuid { get; set; } = "";
    // 0 none, 1 supporter, 2 supporter with cosmetics.
    public int Tier { get; set; }
    public long Tier2UntilMs { get; set; }
    public long CumulativeAmountCents { get; set; }
    // "#RRGGBB" or "".
    public string ColorHex { get; set; } = "";
    public string AccentHex { get; set; } = "";
    public string BackgroundHex { get; set; } = "";
    public string? YouTubeChannelId { get; set; }
    public bool YouTubeChannelVerified { get; set; }
    // Left off the public supporters page.
    public bool IsAnonymous { get; set; }

    public DonorSubscription() { }

    public bool IsActiveTier2(long nowMs) => Tier == 2 && Tier2UntilMs > nowMs;

    public int DaysLeftTier2(long nowMs) => IsActiveTier2(nowMs) ? (int)Math.Ceiling((Tier2UntilMs - nowMs) / 86400000.0) : 0;
}
