/*
 * Posts a title and description as JSON to the backend's Trello card endpoint, authenticated by
 * account uuid and password headers, and returns the new card's short url.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using QuabeVio.HttpInstruments;
using QuabeVio.Shared.Data.Accounts;
using Newtonsoft.Json;

namespace QuabeVio.MissionControl.Logic
{
    public static class TrelloApi
    {
        /// <summary>Files a Trello card through the backend and returns its short url, or null when that fails.</summary>
        public static async Task<string?> CreateCard(PlayerAuthenticationInfo authInfo, string title, string description)
        {
            try
            {
                var body = JsonConvert.SerializeObject(new { title, description });
                var response = await HttpMarshal.PostString("https://arena-host.example/api/trello-cards", body, new Dictionary<string, string>
                {
                    { "AuthAccountUuid", authInfo.AccountUuid },
                    { "AuthAccountPassword", authInfo.AccountPassword },
                });
                // An empty reply or one that is not a JSON object returns null, as does any
                // exception below.
                if (string.IsNullOrEmpty(response) || !response.StartsWith("{"))
                    return null;
                return JsonConvert.DeserializeObject<TrelloCardResponse>(response)?.ShortUrl;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Only shortUrl is read by CreateCard.
        /// </summary>
        private class TrelloCardResponse
        {
            [JsonProperty("shortUrl")]
            public string? ShortUrl;

            [JsonProperty("id")]
            public string? Id;
        }
    }
}
