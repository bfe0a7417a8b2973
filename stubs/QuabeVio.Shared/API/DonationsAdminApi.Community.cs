// Stand-in for the backend's donation journal and crypto ledger endpoints the donations page uses, answered from the
// in-process store. These are records moderators review: no payment is taken and no refund moves money, the record is marked.
using Newtonsoft.Json.Linq;
using QuabeVio.Shared.Data.Accounts;
using QuabeVio.Shared.Data.Donations;

namespace QuabeVio.Shared.API;

public static partial class DonationsAdminApi
{
    /// <summary>A crypto deposit as the store keeps it: where it was seen, and whether the watcher has read it yet.</summary>
    internal class StoredDeposit : CryptoDeposit
    {
        public string Network { get; set; } = "";
        public string Transaction { get; set; } = "";
        // False while it sits in a block range the watcher could not read; a lookup of its transaction finds it.
        public bool Scanned { get; set; } = true;
    }

    internal static List<Donation> Donations => Store.Table<Donation>("donations");
    private static List<StoredDeposit> Deposits => Store.Table<StoredDeposit>("crypto_deposits");
    private static List<CryptoGap> Gaps => Store.Table<CryptoGap>("crypto_gaps");

    internal static string Euros(int cents) => "€" + (cents / 100m).ToString("F2", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>The journal, newest first.</summary>
    public static Task<List<Donation>> GetRecent(PlayerAuthenticationInfo auth) =>
        Store.Run(auth, new List<Donation>(), caller => Donations.OrderByDescending(d => d.CreatedAtMs).ToList());

    /// <summary>Marks the donation refunded and takes it off the donor's subscription; the money itself is handled with the payment provider.</summary>
    public static Task<string> Refund(PlayerAuthenticationInfo auth, string donationId) =>
        Store.Run(auth, "unauthorized", caller =>
        {
            var donation = Donations.FirstOrDefault(d => d.Id == donationId);
            if (donation == null) return "not_found";
            if (donation.Refunded) return "already_refunded";
            donation.Refunded = true;
            if (donation.UserUuid != "") Credit(donation.UserUuid, -donation.AmountCents);
            return "ok";
        });

    public static Task<string> SetAnonymous(PlayerAuthenticationInfo auth, string donationId, bool anonymous) =>
        Store.Run(auth, "unauthorized", caller =>
        {
            var donation = Donations.FirstOrDefault(d => d.Id == donationId);
            if (donation == null) return "not_found";
            donation.IsAnonymous = anonymous;
            return "ok";
        });

    /// <summary>Puts an unattributed donation on the player's account; crypto donations are assigned on the ledger.</summary>
    public static Task<string> AssignDonation(PlayerAuthenticationInfo auth, string donationId, string uuid) =>
        Store.Run(auth, "unauthorized", caller =>
        {
            var donation = Donations.FirstOrDefault(d => d.Id == donationId);
            if (donation == null) return "not_found";
            if (donation.Source.StartsWith("crypto_")) return "crypto_donation";
            if (donation.UserUuid != "") return "already_assigned";
            if (!AccountsApi.Exists(uuid)) return "no_account";
            donation.UserUuid = uuid;
            donation.MatchedAtMs = Store.Now;
            Credit(uuid, donation.AmountCents);
            return "ok";
        });

    /// <summary>The ledger with deposits of one status ("" for all); null unless the caller edits accounts and is a general admin.</summary>
    public static Task<AdminCryptoSnapshot?> GetCrypto(PlayerAuthenticationInfo auth, string status) =>
        Store.Run<AdminCryptoSnapshot?>(auth, null, caller =>
        {
            if (!caller.SystemPermissions.EditAccounts || caller.GetAdminRank() != AdminRank.Admin) return null;
            var snapshot = Store.Copy(Store.Table<AdminCryptoSnapshot>("crypto_status").FirstOrDefault()) ?? new AdminCryptoSnapshot();
            var seen = Deposits.Where(d => d.Scanned).ToList();
            snapshot.Counts = seen.GroupBy(d => d.Status).ToDictionary(g => g.Key, g => g.Count());
            snapshot.WaitingOnAdmin = seen.Count(d => d.Status is "held" or "unmatched");
            snapshot.Gaps = Gaps;
            snapshot.Deposits = seen.Where(d => status == "" || d.Status == status).Select(d => Store.Copy<CryptoDeposit>(d)).ToList();
            return snapshot;
        });

    /// <summary>Runs one ledger action (see the page's requests) and answers what happened, in words.</summary>
    public static Task<string> CryptoAction(PlayerAuthenticationInfo auth, object request)
    {
        var r = JObject.FromObject(request);
        string Arg(string name) => (string?)r[name] ?? "";
        return Store.Run(auth, "You are not signed in.", caller =>
        {
            if (!caller.SystemPermissions.EditAccounts || caller.GetAdminRank() != AdminRank.Admin)
                return "The crypto ledger needs Edit Accounts and general admin.";
            if (Arg("action") == "crypto_resolve_gap")
                return Gaps.RemoveAll(g => g.Id == Arg("id")) > 0 ? "Gap marked handled." : "That gap is already handled.";
            if (Arg("action") == "crypto_lookup")
            {
                var found = Deposits.FirstOrDefault(d => d.Network == Arg("network") && d.Transaction.Equals(Arg("transaction"), StringComparison.OrdinalIgnoreCase));
                if (found == null) return "No deposit to our addresses in that transaction.";
                if (found.Scanned) return "Already listed, as " + found.Status + ".";
                found.Scanned = true;
                return "Found " + found.Amount + ". It is listed now, as " + found.Status + ".";
            }
            var deposit = Deposits.FirstOrDefault(d => d.Id == Arg("id") && d.Scanned);
            if (deposit == null) return "That deposit is no longer listed.";
            switch (Arg("action"))
            {
                case "crypto_release" when deposit.Status == "held":
                    deposit.Status = "credited";
                    Credit(AccountsApi.UuidOf(deposit.Owner), DonationLinksApi.Cents(deposit.Eur));
                    return "Released and credited to " + deposit.Owner + ".";
                case "crypto_reject" when deposit.Status == Arg("complyingWith"):
                    deposit.Status = "rejected";
                    return "Rejected.";
                case "crypto_assign" when deposit.Status is "unmatched" or "unclaimed":
                    if (!AccountsApi.Exists(Arg("uuid"))) return "No player has that uuid.";
                    deposit.Owner = AccountsApi.DisplayNameOf(Arg("uuid"));
                    deposit.Status = "credited";
                    Credit(Arg("uuid"), DonationLinksApi.Cents(deposit.Eur));
                    return "Assigned to " + deposit.Owner + " and credited.";
                case "crypto_release" or "crypto_reject" or "crypto_assign":
                    return "Nothing changed: the deposit is " + deposit.Status + " now.";
                default:
                    return "Unknown action.";
            }
        });
    }
}
