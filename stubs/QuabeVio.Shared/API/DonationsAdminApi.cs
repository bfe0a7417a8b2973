// Stand-in for the backend's donor subscription endpoints the player page uses: the subscription, granting months of
// tier 2 (no payment is taken) and clearing the cosmetic picks. Other areas add their endpoints to this partial class.
using QuabeVio.Shared.Data;
using QuabeVio.Shared.Data.Accounts;
using QuabeVio.Shared.Data.Donations;

namespace QuabeVio.Shared.API;

public static partial class DonationsAdminApi
{
    public const int MaxGrantMonths = 120;

    private static List<DonorSubscription> Subscriptions => Store.Table<DonorSubscription>("donor_subscriptions");

    /// <summary>The player's subscription; null when they never donated.</summary>
    public static Task<DonorSubscription?> GetSubscription(PlayerAuthenticationInfo auth, string uuid) =>
        Store.Run<DonorSubscription?>(auth, null, caller =>
        {
            int index = Subscriptions.FindIndex(s => s.Uuid == uuid);
            return index < 0 ? null : Subscriptions[index];
        });

    /// <summary>Extends tier 2 by the months (30 days each) from its end, or from now once it has run out.</summary>
    public static Task<bool> Grant(PlayerAuthenticationInfo auth, string uuid, int months, int amountCents, bool anonymous) =>
        Store.Run(auth, false, caller =>
        {
            if (months <= 0 || months > MaxGrantMonths || amountCents < 0 || !AccountsApi.Exists(uuid)) return false;
            Extend(uuid, months, amountCents, anonymous);
            return true;
        });

    /// <summary>A donation credited to the player (a negative amount takes a refunded one back): a month of tier 2 per €5.</summary>
    internal static void Credit(string uuid, int amountCents)
    {
        if (AccountsApi.Exists(uuid)) Extend(uuid, amountCents / 500, amountCents);
    }

    /// <summary>
    /// Moves the end of tier 2 by the months (added ones count from now once it has run out; taken ones shorten it while
    /// it runs) and the running total by the amount; the tier follows: 2 while tier 2 runs, 1 for an earlier donor.
    /// </summary>
    private static void Extend(string uuid, int months, int amountCents, bool? anonymous = null)
    {
        int index = Subscriptions.FindIndex(s => s.Uuid == uuid);
        var subscription = index < 0 ? new DonorSubscription { Uuid = uuid } : Subscriptions[index];
        var now = Store.Now;
        if (months > 0)
            subscription.Tier2UntilMs = Math.Max(now, subscription.Tier2UntilMs) + months * 30 * UnixMs.Day;
        else if (subscription.Tier2UntilMs > now)
            subscription.Tier2UntilMs += months * 30 * UnixMs.Day;
        subscription.CumulativeAmountCents = Math.Max(0, subscription.CumulativeAmountCents + amountCents);
        subscription.Tier = subscription.Tier2UntilMs > now ? 2 : subscription.CumulativeAmountCents > 0 ? 1 : 0;
        subscription.IsAnonymous = anonymous ?? subscription.IsAnonymous;
        if (index < 0) Subscriptions.Add(subscription);
        else Subscriptions[index] = subscription;
    }

    /// <summary>Clears the colour, accent and background picks.</summary>
    public static Task<bool> ResetPicks(PlayerAuthenticationInfo auth, string uuid) =>
        Store.Run(auth, false, caller =>
        {
            int index = Subscriptions.FindIndex(s => s.Uuid == uuid);
            if (index < 0) return false;
            var subscription = Subscriptions[index];
            subscription.ColorHex = "";
            subscription.AccentHex = "";
            subscription.BackgroundHex = "";
            Subscriptions[index] = subscription;
            return true;
        });
}
