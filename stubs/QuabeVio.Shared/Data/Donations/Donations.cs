// Stand-in for QuabeVio.Shared's donation records that moderators review: the donation journal, players' requests to
// link a donation, the crypto ledger and donor emotes. They are records only; nothing here takes or moves money.
namespace QuabeVio.Shared.Data.Donations;

public class Donation
{
    public string Id { get; set; } = "";
    // "manual_grant", "crypto_<chain>", a payment provider's name ...
    public string Source { get; set; } = "";
    public int AmountCents { get; set; }
    public string? Currency { get; set; }
    public long CreatedAtMs { get; set; }
    // When it was put on a player's account; 0 while unattributed.
    public long MatchedAtMs { get; set; }
    public string DonorName { get; set; } = "";
    public string DonorEmail { get; set; } = "";
    public string DonorMessage { get; set; } = "";
    // "" while unattributed.
    public string UserUuid { get; set; } = "";
    public bool IsAnonymous { get; set; }
    public bool IsRecurring { get; set; }
    public bool Refunded { get; set; }
    // The provider's notification as received.
    public string RawPayloadJson { get; set; } = "";
}

/// <summary>A player's request to have a donation put on their account, with the unlinked donations that fit it.</summary>
public class AdminDonationClaim
{
    public string PlayerName { get; set; } = "";
    public DonationClaimRequest Request { get; set; } = new();
    public List<Donation> Candidates { get; set; } = new();
}

public class DonationClaimRequest
{
    public string Id { get; set; } = "";
    public long CreatedAtMs { get; set; }
    // What the player remembers of the payment; any of these may be blank.
    public string Email { get; set; } = "";
    public string Amount { get; set; } = "";
    public string PaidOn { get; set; } = "";
    public string Note { get; set; } = "";
}

public class AdminCryptoSnapshot
{
    public string KeysValue { get; set; } = "";
    public string KeysNote { get; set; } = "";
    public int DepositSets { get; set; }
    public string SetsNote { get; set; } = "";
    public string SanctionsValue { get; set; } = "";
    public string SanctionsNote { get; set; } = "";
    // Held plus unmatched deposits.
    public int WaitingOnAdmin { get; set; }
    public List<CryptoWatcher> Watchers { get; set; } = new();
    public List<CryptoGap> Gaps { get; set; } = new();
    public List<CryptoNetwork> Networks { get; set; } = new();
    // Deposits per status: held, unmatched, unclaimed, new, credited, rejected.
    public Dictionary<string, int> Counts { get; set; } = new();
    public List<CryptoDeposit> Deposits { get; set; } = new();
}

public class CryptoWatcher
{
    public string Chain { get; set; } = "";
    // ok, error or lagging.
    public string State { get; set; } = "";
    public string Detail { get; set; } = "";
}

/// <summary>A block range the watcher could not read.</summary>
public class CryptoGap
{
    public string Id { get; set; } = "";
    public string Text { get; set; } = "";
}

public class CryptoNetwork
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
}

public class CryptoDeposit
{
    public string Id { get; set; } = "";
    // As received, for example "0.0125 BTC".
    public string Amount { get; set; } = "";
    public string Eur { get; set; } = "";
    // held (sender on the sanctions list), unmatched, unclaimed, new, credited or rejected.
    public string Status { get; set; } = "";
    public string ChainName { get; set; } = "";
    public string Owner { get; set; } = "";
    public string Detail { get; set; } = "";
    public string ExplorerUrl { get; set; } = "";
}

public class DonorEmote
{
    public string Id { get; set; } = "";
    public string Shortcode { get; set; } = "";
    // The image's path in the file store.
    public string R2Path { get; set; } = "";
    public string UserUuid { get; set; } = "";
    // "" for a donor's own emote.
    public string ClanId { get; set; } = "";
    public long UploadedAtMs { get; set; }
    public long FileSizeBytes { get; set; }
}
