// Stand-in for the backend's campaign create, edit and delete endpoints the custom games page calls. Unlike the other
// campaign endpoints these answer "ok" or the reason instead of throwing, as the page reads them.
using QuabeVio.Shared.Data.Accounts;
using QuabeVio.Shared.Data.Campaigns;

namespace QuabeVio.Shared.API;

public static partial class CampaignsApi
{
    /// <summary>Stores the campaign by Id; null creates a disabled "New campaign" at the end. "ok" or the reason.</summary>
    public static Task<string> SaveCampaign(PlayerAuthenticationInfo auth, CampaignInfo? campaign)
    {
        var copy = Store.Copy(campaign);
        return Store.Run(auth, "unauthorized", caller =>
        {
            if (copy == null)
            {
                Campaigns.Add(new CampaignInfo { Id = "camp-" + Store.NewId(), Name = "New campaign", SortIndex = Campaigns.Select(c => c.SortIndex + 1).DefaultIfEmpty(0).Max() });
                return "ok";
            }
            if (string.IsNullOrWhiteSpace(copy.Id)) return "id_required";
            int index = Campaigns.FindIndex(c => c.Id == copy.Id);
            if (index < 0) Campaigns.Add(copy);
            else Campaigns[index] = copy;
            return "ok";
        });
    }

    /// <summary>Deletes the campaign; progress on it stays stored but no longer counts. "ok" or "campaign_not_found".</summary>
    public static Task<string> DeleteCampaign(PlayerAuthenticationInfo auth, string id) =>
        Store.Run(auth, "unauthorized", caller => Campaigns.RemoveAll(c => c.Id == id) > 0 ? "ok" : "campaign_not_found");
}
