// Stand-in for QuabeVio.Shared's featured streamer: a Twitch channel the game lists for players.
namespace QuabeVio.Shared.Data.Streamers;

public struct FeaturedStreamer
{
    // "" until the backend has stored it.
    public string Id { get; set; } = "";
    public string DisplayName { get; set; } = "";
    public string TwitchChannel { get; set; } = "";
    public string Game { get; set; } = "";
    public string Note { get; set; } = "";
    // Listed by the backend itself for a donor, not by a moderator.
    public bool IsAutoFromDonor { get; set; }

    public FeaturedStreamer() { }
}
