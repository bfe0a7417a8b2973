// Stand-in for the backend's plain HTTP routes (Trello cards, published builds, replay files), answered from the in-process store.
using Newtonsoft.Json;
using QuabeVio.Shared.Data.Accounts;

namespace QuabeVio.Shared.API;

internal static class Backend
{
    /// <summary>A card filed on the team's Trello board.</summary>
    internal class TrelloCard
    {
        public string Id { get; set; } = "";
        public string Title { get; set; } = "";
        public string Description { get; set; } = "";
        public string ShortUrl { get; set; } = "";
    }

    private class CardRequest
    {
        public string? Title { get; set; }
        public string? Description { get; set; }
    }

    /// <summary>The answer to a POST, as the backend words it.</summary>
    public static string Post(string path, string body, Dictionary<string, string> headers)
    {
        if (path != "/api/trello-cards")
            return "not_found";
        var auth = new PlayerAuthenticationInfo
        {
            AccountUuid = headers.GetValueOrDefault("AuthAccountUuid") ?? "",
            AccountPassword = headers.GetValueOrDefault("AuthAccountPassword") ?? "",
        };
        var request = JsonConvert.DeserializeObject<CardRequest>(body) ?? new CardRequest();
        return Store.Run(auth, "unauthorized", caller =>
        {
            var id = Store.NewId().Replace("-", "").Substring(0, 24);
            var card = new TrelloCard { Id = id, Title = request.Title ?? "", Description = request.Description ?? "", ShortUrl = "https://trello.com/c/" + id.Substring(0, 8) };
            Store.Table<TrelloCard>("trello_cards").Add(card);
            return JsonConvert.SerializeObject(new { id = card.Id, shortUrl = card.ShortUrl });
        }).Result;
    }

    /// <summary>The file at a GET path (with its query), or null when there is none.</summary>
    public static byte[]? Get(string pathAndQuery)
    {
        var parts = pathAndQuery.Split('?', 2);
        var path = parts[0];
        const string builds = "/application-builds/";
        if (path == "/api/replays/play")
        {
            // The recording of a game, counted as a download; a game whose upload never finished has none.
            var replayId = (parts.Length > 1 ? parts[1] : "").Split('&').Where(p => p.StartsWith("replayId="))
                .Select(p => Uri.UnescapeDataString(p.Substring("replayId=".Length))).FirstOrDefault() ?? "";
            return Store.Use(() =>
            {
                var content = LocalFiles.ReplayFiles.FirstOrDefault(f => f.Key == replayId)?.Content;
                int index = ReplaysApi.Replays.FindIndex(r => r.ReplayId == replayId);
                if (content != null && index >= 0)
                {
                    var replay = ReplaysApi.Replays[index];
                    replay.Downloads++;
                    ReplaysApi.Replays[index] = replay;
                }
                return content;
            }).Result;
        }
        if (!path.StartsWith(builds))
            return null;
        var published = ApplicationsApi.PublishedPath(path.Substring(builds.Length));
        return Store.Use(() => File.Exists(published) ? File.ReadAllBytes(published) : null).Result;
    }
}
