// Stand-in for the backend's donation link endpoints: players asking to have a donation put on their account, and the
// claim link mailed to a donor. Answered from the in-process store; each answer is a sentence the page shows.
using QuabeVio.Shared.Data.Accounts;
using QuabeVio.Shared.Data.AdminMessages;
using QuabeVio.Shared.Data.Donations;

namespace QuabeVio.Shared.API;

public static class DonationLinksApi
{
    /// <summary>A link request as the store keeps it.</summary>
    internal class StoredClaim : DonationClaimRequest
    {
        public string Uuid { get; set; } = "";
        // pending, linked or declined.
        public string Status { get; set; } = "pending";
        public string Reason { get; set; } = "";
    }

    /// <summary>A claim link mailed to a donor; one per donation.</summary>
    internal class ClaimMail
    {
        public string DonationId { get; set; } = "";
        public string To { get; set; } = "";
        public long SentAtMs { get; set; }
    }

    internal static List<StoredClaim> Claims => Store.Table<StoredClaim>("donation_claims");
    private static List<ClaimMail> Mails => Store.Table<ClaimMail>("donation_claim_mails");

    /// <summary>The amount the player wrote ("12.50", "€12,50", "12 EUR"), in cents; -1 when it is not a number.</summary>
    internal static int Cents(string amount)
    {
        var digits = new string(amount.Where(c => char.IsDigit(c) || c is '.' or ',').ToArray()).Replace(',', '.');
        return decimal.TryParse(digits, System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out var euros) ? (int)(euros * 100) : -1;
    }

    /// <summary>Unlinked donations from the address the player named or of the amount they named.</summary>
    private static bool Fits(StoredClaim claim, Donation d) =>
        d.UserUuid == "" && !d.Refunded
        && ((claim.Email != "" && d.DonorEmail.Equals(claim.Email, StringComparison.OrdinalIgnoreCase)) || d.AmountCents == Cents(claim.Amount));

    private static void Notify(PlayerAccount caller, string uuid, string body) =>
        Store.Table<AdminMessage>("admin_messages").Add(new AdminMessage(Store.NewId(), Store.Now, caller.Uuid, uuid, "Your donation", body, false));

    public static Task<List<AdminDonationClaim>> AdminClaims(PlayerAuthenticationInfo auth) =>
        Store.Run(auth, new List<AdminDonationClaim>(), caller => Claims.Where(c => c.Status == "pending").OrderBy(c => c.CreatedAtMs)
            .Select(c => new AdminDonationClaim
            {
                PlayerName = AccountsApi.DisplayNameOf(c.Uuid),
                Request = Store.Copy<DonationClaimRequest>(c),
                Candidates = DonationsAdminApi.Donations.Where(d => Fits(c, d)).OrderByDescending(d => d.CreatedAtMs).ToList(),
            }).ToList());

    /// <summary>Puts the donation on the requesting player's account and tells them.</summary>
    public static Task<string> AdminLink(PlayerAuthenticationInfo auth, string requestId, string donationId) =>
        Store.Run(auth, "You are not signed in.", caller =>
        {
            var claim = Claims.FirstOrDefault(c => c.Id == requestId && c.Status == "pending");
            if (claim == null) return "That request was already handled.";
            var donation = DonationsAdminApi.Donations.FirstOrDefault(d => d.Id == donationId);
            if (donation == null || donation.UserUuid != "") return "That donation is already on an account, nothing was linked.";
            donation.UserUuid = claim.Uuid;
            donation.MatchedAtMs = Store.Now;
            claim.Status = "linked";
            DonationsAdminApi.Credit(claim.Uuid, donation.AmountCents);
            Notify(caller, claim.Uuid, "Your donation of " + DonationsAdminApi.Euros(donation.AmountCents) + " is now linked to your account. Thank you!");
            return "Linked " + DonationsAdminApi.Euros(donation.AmountCents) + " to " + AccountsApi.DisplayNameOf(claim.Uuid) + ". They were notified.";
        });

    /// <summary>Turns the request down; the player is sent the reason.</summary>
    public static Task<string> AdminDecline(PlayerAuthenticationInfo auth, string requestId, string reason) =>
        Store.Run(auth, "You are not signed in.", caller =>
        {
            var claim = Claims.FirstOrDefault(c => c.Id == requestId && c.Status == "pending");
            if (claim == null) return "That request was already handled.";
            claim.Status = "declined";
            claim.Reason = reason;
            Notify(caller, claim.Uuid, "We could not link a donation to your account: " + reason);
            return "Declined. " + AccountsApi.DisplayNameOf(claim.Uuid) + " was told why.";
        });

    /// <summary>Records a claim link mailed to the donor's address, once per donation.</summary>
    public static Task<string> AdminMailDonor(PlayerAuthenticationInfo auth, string donationId) =>
        Store.Run(auth, "You are not signed in.", caller =>
        {
            var donation = DonationsAdminApi.Donations.FirstOrDefault(d => d.Id == donationId);
            if (donation == null) return "That donation no longer exists.";
            if (donation.UserUuid != "") return "That donation is already on an account.";
            if (donation.DonorEmail == "") return "The donation has no donor address.";
            var sent = Mails.FirstOrDefault(m => m.DonationId == donationId);
            if (sent != null) return "A claim link was already sent to " + sent.To + ".";
            Mails.Add(new ClaimMail { DonationId = donationId, To = donation.DonorEmail, SentAtMs = Store.Now });
            return "Claim link sent to " + donation.DonorEmail + ".";
        });
}
