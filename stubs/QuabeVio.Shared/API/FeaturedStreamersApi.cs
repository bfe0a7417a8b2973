// Stand-in for the backend's featured streamer endpoints, answered from the in-process store.
using QuabeVio.Shared.Data.Accounts;
using QuabeVio.Shared.Data.Streamers;

namespace QuabeVio.Shared.API;

public static class FeaturedStreamersApi
{
    private static List<FeaturedStreamer> Streamers => Store.Table<FeaturedStreamer>("featured_streamers");

    public static Task<Dictionary<string, FeaturedStreamer>> Get(PlayerAuthenticationInfo auth) =>
        Store.Run(auth, new Dictionary<string, FeaturedStreamer>(), caller => Streamers.ToDictionary(s => s.Id));

    /// <summary>Stores the streamer under its Id (a new one when Id is ""); null when refused.</summary>
    public static Task<FeaturedStreamer?> Set(PlayerAuthenticationInfo auth, FeaturedStreamer streamer) =>
        Store.Run<FeaturedStreamer?>(auth, null, caller =>
        {
            streamer = Store.Copy(streamer);
            if (string.IsNullOrEmpty(streamer.Id)) streamer.Id = Store.NewId();
            int index = Streamers.FindIndex(s => s.Id == streamer.Id);
            if (index >= 0) Streamers[index] = streamer;
            else Streamers.Add(streamer);
            return streamer;
        });

    public static Task Delete(PlayerAuthenticationInfo auth, string id) =>
        Store.Run(auth, 0, caller => Streamers.RemoveAll(s => s.Id == id));
}
