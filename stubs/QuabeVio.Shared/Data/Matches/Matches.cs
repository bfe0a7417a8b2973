// Stand-in for QuabeVio.Shared's match views: the backend's ready-made reading of recorded games (who played, what
// went wrong, dodge cases and their rulings) that the match timeline draws.
namespace QuabeVio.Shared.Data.Matches;

/// <summary>A short coloured label. Tone: ok, warn, danger, info or "" for neutral.</summary>
public class MatchChip
{
    public string Text { get; set; } = "";
    public string Tone { get; set; } = "";

    public MatchChip() { }

    public MatchChip(string text, string tone)
    {
        Text = text;
        Tone = tone;
    }
}

/// <summary>One step of a player's way through a match. Tone: ok, bad or "" for not reached.</summary>
public class MatchStep
{
    public string Label { get; set; } = "";
    public string Value { get; set; } = "";
    public string Tone { get; set; } = "";
    public string Sub { get; set; } = "";
}

public class MatchPlayerRow
{
    public string Name { get; set; } = "";
    public string TeamText { get; set; } = "";
    // The player the view is about, and a second player worth noticing (the reporter).
    public bool IsFocus { get; set; }
    public bool IsHighlight { get; set; }
    public List<MatchStep> Steps { get; set; } = new();
    public List<MatchChip> Happenings { get; set; } = new();
}

public class MatchVerdictPart
{
    public string Who { get; set; } = "";
    public string Text { get; set; } = "";
}

/// <summary>One try at starting the match; a rehost is a second attempt.</summary>
public class MatchAttempt
{
    public string Label { get; set; } = "";
    public List<MatchPlayerRow> Rows { get; set; } = new();
}

public class MatchSignal
{
    public string Who { get; set; } = "";
    public List<MatchChip> Chips { get; set; } = new();
}

/// <summary>Where a dodge ruling stands, and what MatchesApi.Rule needs to make one.</summary>
public class MatchRuling
{
    public MatchChip State { get; set; } = new();
    public string StateText { get; set; } = "";
    public bool CanRule { get; set; }
    public string AccidentalLabel { get; set; } = "";
    public string AccidentalConfirmText { get; set; } = "";
    public string ConfirmLabel { get; set; } = "";
    public string Help { get; set; } = "";
    public string TargetKind { get; set; } = "";
    public string TargetId { get; set; } = "";
}

public class MatchView
{
    // dodge, drop, or "" for a match without an incident.
    public string Incident { get; set; } = "";
    public bool HasIncident { get; set; }
    public string WhenText { get; set; } = "";
    public string ModeLabel { get; set; } = "";
    public string ArenaLabel { get; set; } = "";
    public string ReplayId { get; set; } = "";
    public List<List<MatchPlayerRow>> Teams { get; set; } = new();
    public List<MatchChip> Badges { get; set; } = new();
    public List<MatchVerdictPart> Verdict { get; set; } = new();
    public string VerdictTail { get; set; } = "";
    // ok, or anything else for a warning.
    public string VerdictTone { get; set; } = "ok";
    public List<MatchAttempt> Attempts { get; set; } = new();
    public List<MatchSignal> Signals { get; set; } = new();
    public MatchRuling? Ruling { get; set; }
    public List<string> Log { get; set; } = new();
}

/// <summary>One dodge, as a case to rule on.</summary>
public class DodgeCaseView
{
    public string Tone { get; set; } = "";
    public string WhenText { get; set; } = "";
    public string ModeLabel { get; set; } = "";
    public string ArenaLabel { get; set; } = "";
    public string Label { get; set; } = "";
    public string Why { get; set; } = "";
    public List<List<MatchPlayerRow>> Teams { get; set; } = new();
    public List<string> Facts { get; set; } = new();
    public MatchRuling? Ruling { get; set; }
}

public class MatchListView
{
    public string Subtitle { get; set; } = "";
    // The first two are totals; the rest are shown as chips.
    public List<MatchChip> Rates { get; set; } = new();
    public List<MatchView> Matches { get; set; } = new();
    public string EmptyText { get; set; } = "";
    public int Total { get; set; }
    // Set when the view is about dodge cases.
    public List<DodgeCaseView>? Dodges { get; set; }
    public string Headline { get; set; } = "";
    public string HeadlineHelp { get; set; } = "";
    public string HeadlineTone { get; set; } = "";
}
