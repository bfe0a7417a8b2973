// Stand-in for QuabeVio.Shared's clan media review record: an emblem, badge or banner a clan uploaded, waiting for a moderator.
namespace QuabeVio.Shared.Data.Clans;

public class ClanMediaReview
{
    public string Id { get; set; } = "";
    // emblem, badge, banner or banner_mobile.
    public string Kind { get; set; } = "";
    public string R2Path { get; set; } = "";
    public string ClanTag { get; set; } = "";
    public string ClanName { get; set; } = "";
    public string UploaderName { get; set; } = "";
    public long UploadedAtMs { get; set; }
    public long FileSizeBytes { get; set; }
}
