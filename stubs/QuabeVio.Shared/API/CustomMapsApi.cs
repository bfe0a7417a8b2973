// Stand-in for the backend's custom map endpoints (the maps, their pictures, what a patch offers to set one up, and the
// leaderboards), answered from the in-process store. Uploaded pictures are kept in the store too.
using QuabeVio.Shared.Data.Accounts;
using QuabeVio.Shared.Data.CustomMaps;
using QuabeVio.WorkshopKit.Data;

namespace QuabeVio.Shared.API;

public static class CustomMapsApi
{
    /// <summary>A team's best time on a scored map.</summary>
    internal class StoredTime
    {
        public string MapId { get; set; } = "";
        public List<string> MemberUuids { get; set; } = new();
        public long BestTimeMs { get; set; }
    }

    /// <summary>A player's record on a versus map.</summary>
    internal class StoredRecord
    {
        public string MapId { get; set; } = "";
        public string Uuid { get; set; } = "";
        public int Wins { get; set; }
        public int Losses { get; set; }
    }

    internal class StoredImage
    {
        public string Path { get; set; } = "";
        public byte[] Content { get; set; } = Array.Empty<byte>();
    }

    private const int MaxImageBytes = 4 * 1024 * 1024;
    private static readonly string[] ImageTypes = { "png", "jpg", "jpeg", "webp" };

    private static List<CustomMap> Maps => Store.Table<CustomMap>("custom_maps");
    private static List<StoredTime> Times => Store.Table<StoredTime>("custom_map_times");
    private static List<StoredRecord> Records => Store.Table<StoredRecord>("custom_map_versus");

    public static Task<Dictionary<string, CustomMap>> GetMaps(PlayerAuthenticationInfo auth) =>
        Store.Run(auth, new Dictionary<string, CustomMap>(), caller => Maps.ToDictionary(m => m.Id));

    /// <summary>Stores each map by Id (a new Id for one without); "" on success, else what is wrong.</summary>
    public static Task<string> SaveMaps(PlayerAuthenticationInfo auth, List<CustomMap> maps)
    {
        var copies = Store.Copy(maps);
        return Store.Run(auth, "You are not signed in.", caller =>
        {
            var unnamed = copies.FirstOrDefault(m => string.IsNullOrWhiteSpace(m.DisplayName));
            if (unnamed != null) return "Every map needs a display name.";
            foreach (var map in copies)
            {
                if (map.Id == "") map.Id = Store.NewId();
                int index = Maps.FindIndex(m => m.Id == map.Id);
                if (index < 0) Maps.Add(map);
                else Maps[index] = map;
            }
            return "";
        });
    }

    /// <summary>Keeps the picture and answers its path, or (null, the reason).</summary>
    public static Task<(string path, string error)> UploadImage(PlayerAuthenticationInfo auth, string ext, byte[] data) =>
        Store.Run<(string, string)>(auth, (null!, "You are not signed in."), caller =>
        {
            if (!ImageTypes.Contains(ext)) return (null!, "Only png, jpg and webp pictures.");
            if (data.Length == 0 || data.Length > MaxImageBytes) return (null!, "A picture must be between 1 byte and 4 MB.");
            var path = "custom-maps/" + Store.NewId() + "." + ext;
            Store.Table<StoredImage>("uploaded_images").Add(new StoredImage { Path = path, Content = data });
            return (path, "");
        });

    /// <summary>The maps the patch ("guid:version") ships and every addon; no patch maps for an unknown patch.</summary>
    public static Task<CustomMapSetupOptions> GetSetupOptions(PlayerAuthenticationInfo auth, string patchKey) =>
        Store.Run(auth, new CustomMapSetupOptions(), caller =>
        {
            var parts = patchKey.Split(':', 2);
            var patch = Store.Table<ObtenoWorkshopEntry>("workshop").Where(e => e.Guid == parts[0] && (parts.Length == 1 || e.Version == parts[1])).LastOrDefault();
            return new CustomMapSetupOptions
            {
                PatchMaps = (patch.Maps ?? new()).Select(m => new CustomMapPatchMap { Id = m.Id, Name = m.Name ?? m.Id }).ToList(),
                Addons = Store.Table<CustomMapAddonOption>("custom_map_addons"),
            };
        });

    /// <summary>The map's team times, fastest first.</summary>
    public static Task<List<CustomMapLeaderboardEntry>> GetLeaderboard(PlayerAuthenticationInfo auth, string mapId) =>
        Store.Run(auth, new List<CustomMapLeaderboardEntry>(), caller => Times.Where(t => t.MapId == mapId).OrderBy(t => t.BestTimeMs)
            .Select((t, i) => new CustomMapLeaderboardEntry
            {
                Rank = i + 1,
                MemberUuids = t.MemberUuids,
                MemberNames = t.MemberUuids.Select(AccountsApi.DisplayNameOf).ToList(),
                BestTimeMs = t.BestTimeMs,
            }).ToList());

    /// <summary>Deletes the time of the team with exactly these members: "ok" or "not_found".</summary>
    public static Task<string> DeleteLeaderboardTeam(PlayerAuthenticationInfo auth, string mapId, List<string> memberUuids) =>
        Store.Run(auth, "unauthorized", caller =>
            Times.RemoveAll(t => t.MapId == mapId && t.MemberUuids.OrderBy(u => u).SequenceEqual(memberUuids.OrderBy(u => u))) > 0 ? "ok" : "not_found");

    /// <summary>The map's win/loss records, most wins first.</summary>
    public static Task<List<CustomMapVersusEntry>> GetVersusRecord(PlayerAuthenticationInfo auth, string mapId) =>
        Store.Run(auth, new List<CustomMapVersusEntry>(), caller => Records.Where(r => r.MapId == mapId).OrderByDescending(r => r.Wins).ThenBy(r => r.Losses)
            .Select((r, i) => new CustomMapVersusEntry { Rank = i + 1, DisplayName = AccountsApi.DisplayNameOf(r.Uuid), Wins = r.Wins, Losses = r.Losses })
            .ToList());
}
