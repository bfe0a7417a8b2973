// Stand-in for QuabeVio.Shared's issue records: something that went wrong in or around a game, as the backend logged it.
namespace QuabeVio.Shared.Data.Issues;

public class IssueInfo
{
    public string Id { get; set; } = "";
    // Unix ms as digits.
    public string Date { get; set; } = "";
    // bad_disconnect, dodged_match_pre_lobby, timed_out, internal_server_error, major_database_action ...
    public string IssueType { get; set; } = "";
    public List<IssuePlayer> InvolvedPlayers { get; set; } = new();
}

public class IssuePlayer
{
    public string PlayerAccountUuid { get; set; } = "";
    // True for the player who caused it.
    public bool IsIssueSource { get; set; }
}
