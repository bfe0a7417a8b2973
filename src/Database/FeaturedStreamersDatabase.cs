/*
 * Holds the featured streamers sorted by display name and applies each set or delete made through
 * FeaturedStreamersApi to that list as well.
 */
using QuabeVio.MissionControl.Logic;
using QuabeVio.Shared.API;
using QuabeVio.Shared.Data.Streamers;

namespace QuabeVio.MissionControl.Database
{
    public static class FeaturedStreamersDatabase
    {
        public static List<FeaturedStreamer> Streamers = new List<FeaturedStreamer>();

        public static async Task Reload()
        {
            // A null DisplayName is treated as empty, so such streamers sort first.
            Streamers = (await FeaturedStreamersApi.Get(AuthManager.CurentUser.AuthInfo())).Values.OrderBy(s => s.DisplayName ?? "").ToList();
        }

        public static async Task<FeaturedStreamer?> Save(FeaturedStreamer streamer)
        {
            FeaturedStreamer? saved = await FeaturedStreamersApi.Set(AuthManager.CurentUser.AuthInfo(), streamer);

            // A null result from the API leaves the list unchanged.
            if (saved == null)
                return null;

            int index = Streamers.FindIndex(s => s.Id == saved.Value.Id);

            // A matching id is replaced in place; a new streamer is appended, ignoring the name
            // order, until the next Reload.
            if (index >= 0)
                Streamers[index] = saved.Value;
            else
                Streamers.Add(saved.Value);

            return saved;
        }

        public static async Task Delete(string id)
        {
            await FeaturedStreamersApi.Delete(AuthManager.CurentUser.AuthInfo(), id);
            // Removes locally only once the API call has returned without throwing.
            Streamers.RemoveAll(s => s.Id == id);
        }

        public static void Clear()
        {
            Streamers.Clear();
        }
    }
}
