/*
 * Runs an admin page that lists the tournaments in TournamentApprovalDatabase.Queue and shows the
 * selected one in a detail panel. The list control reads the queue through delegates set in the
 * constructor, so a row index is a position in Queue, and the selected index is the state that
 * every render and action reads. Selecting a row paints the cached row at once. It then starts
 * separate async loads for the review thread, prize pool, participants and a fresh copy of the
 * row, and each load checks that the same tournament id is still selected before it paints.
 * Approve, deny, request info and reopen each open a popup, call the server and then go through
 * AfterMutation, which recounts and repaints the list and the detail.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using QuabeVio.SharedUi.Elements;
using QuabeVio.SharedUi.Elements.BuiltInPopups;
using QuabeVio.SharedUi.Elements.Tabs;
using QuabeVio.MissionControl.Database;
using QuabeVio.MissionControl.Logic;
using QuabeVio.Shared.Data.Accounts;
using QuabeVio.Shared.Data.Tournaments;

namespace QuabeVio.MissionControl.Pages.SubPages;

/// <summary>Platform-admin tournament moderation: review organizer-proposed tournaments (pending /
/// info_requested / denied), approve, deny, request more info, or reopen. The page shows the list on
/// the left and the detail on the right; every mutation re-renders everything.</summary>
public partial class TournamentApprovalPage : UserControl
{
    /// <summary>
    /// Set on the first Loaded event so that only the first one triggers a reload; WPF can raise
    /// Loaded again when the control re-enters the visual tree, and those later events do nothing
    /// here.
    /// </summary>
    bool initialLoadDone = false;

    public TournamentApprovalPage()
    {
        InitializeComponent();

        AdminUi.Placeholder(search, "Search tournaments");
        pending.EmptyText = "No tournaments waiting for approval.";

        Loaded += OnPageLoaded;

        // The list control sizes itself from Queue.Count and hands back plain indexes into Queue,
        // so any code that swaps an element must keep it at the same position, as
        // RefreshSelectedFromServer does.
        pending.GetEntryCount = () => TournamentApprovalDatabase.Queue.Count;
        pending.SelectedEntryChanged = () =>
        {
            // An out-of-range index, such as the -1 that OnReload sets before reloading, hides the
            // detail panel instead of indexing into Queue.
            if (pending.SelectedEntryIndex < 0 || pending.SelectedEntryIndex >= TournamentApprovalDatabase.Queue.Count)
            {
                info.Visibility = Visibility.Collapsed;
                return;
            }
            // The cached row is painted first, then a fresh copy is requested; that copy
            // re-renders only if it arrives while the same row is still selected.
            RenderSelected();
            info.Visibility = Visibility.Visible;
            RefreshSelectedFromServer();
        };
        pending.FilterEntry = (entryIndex) =>
        {
            // Case-insensitive substring match on name, description or arena label; an empty
            // search keeps every row. Example: the search "cup" matches a tournament named "Winter
            // CUP".
            string q = (search.Text ?? "").ToLowerInvariant();
            if (q.Length == 0) return true;
            Tournament t = TournamentApprovalDatabase.Queue[entryIndex];
            return (t.Name ?? "").ToLowerInvariant().Contains(q)
                || (t.Description ?? "").ToLowerInvariant().Contains(q)
                || (AdminLabels.ArenaNameOf(t.ArenaId) ?? "").ToLowerInvariant().Contains(q);
        };
        pending.RenderEntry = (entry) =>
        {
            Tournament t = TournamentApprovalDatabase.Queue[entry.Index];
            string organizer = AdminLabels.DisplayNameOf(t.OrganizerUuid);
            // The row title reads like "[PENDING] Spring Open · organizer name on arena name",
            // with the prefix taken from StatusPrefix.
            entry.Title = $"[{StatusPrefix(t)}] {t.Name} · {organizer} on {AdminLabels.ArenaNameOf(t.ArenaId)}";
            // Marked flags only the rows that TournamentStatus.IsAwaitingReview accepts, the same
            // rule that feeds the pendingCount figure.
            entry.Marked = TournamentStatus.IsAwaitingReview(t.Status);
        };
    }

    void OnPageLoaded(object sender, RoutedEventArgs e)
    {
        if (initialLoadDone) return;
        initialLoadDone = true;
        OnReload(sender, e);
    }

    async void OnReload(object sender, RoutedEventArgs e)
    {
        // The loading popup covers the whole reload, and the finally block dismisses it even if
        // one of the awaited loads throws.
        LoadingPopup loadingPopup = new LoadingPopup();
        PopupVisualizer.ShowPopup(loadingPopup, null, null);

        try
        {
            // Clearing the selection before the queue is reloaded keeps the detail panel and
            // selection handlers from reading an index into a list that is about to change.
            info.Visibility = Visibility.Collapsed;
            pending.SelectedEntryIndex = -1;

            // Accounts are awaited before the queue and the label step, because BorrowLabelsAsync
            // decides what to fetch based on AccountDatabase.CanLoad.
            await AccountDatabase.EnsureLoaded();
            await TournamentApprovalDatabase.Reload();

            // Organizer uuids outside the loaded overview need a one-off name borrow.
            await BorrowLabelsAsync();

            // Counts only the rows awaiting review, not the whole queue, which can also hold
            // denied or approved rows.
            pendingCount.Text = TournamentApprovalDatabase.Queue.Count(t => TournamentStatus.IsAwaitingReview(t.Status)).ToString();
            pending.UpdateVirtualizer();
        }
        finally
        {
            loadingPopup.Dismiss();
        }
    }

    /// <summary>
    /// Fetches labels from the server only when local data is missing: organizer names when
    /// AccountDatabase.CanLoad() is false, and arena names when ArenaDatabase holds no arenas. Each
    /// lookup sends the distinct non-empty ids once, and an empty id list skips the call. Failures
    /// are swallowed so the list still renders with whatever AdminLabels returns for unknown ids.
    /// </summary>
    async System.Threading.Tasks.Task BorrowLabelsAsync()
    {
        List<Tournament> ts = TournamentApprovalDatabase.Queue;
        if (!AccountDatabase.CanLoad())
        {
            try
            {
                // Example: three tournaments with organizer ids A, A and empty give the id list
                // [A].
                List<string> ids = ts.Select(t => t.OrganizerUuid).Where(u => !string.IsNullOrEmpty(u)).Distinct().ToList();
                if (ids.Count > 0) AdminLabels.RememberNames(await QuabeVio.Shared.API.TournamentsApi.GetNames(AuthManager.CurentUser.AuthInfo(), ids));
            }
            catch { }
        }

        if (ArenaDatabase.Arenas.Count == 0)
        {
            try
            {
                List<string> ids = ts.Select(t => t.ArenaId).Where(a => !string.IsNullOrEmpty(a)).Distinct().ToList();
                if (ids.Count > 0) AdminLabels.RememberArenaNames(await QuabeVio.Shared.API.TournamentsApi.GetArenaNames(AuthManager.CurentUser.AuthInfo(), ids));
            }
            catch { }
        }
    }

    /// <summary>
    /// Re-runs FilterEntry over the rows on every keystroke in the search box.
    /// </summary>
    void OnSearchFilterChanged(object sender, TextChangedEventArgs e) => pending.FilterUpdated();

    // Re-fetch the SELECTED row and swap it in.
    // Stale clicks and failed calls leave the list as it is.
    async void RefreshSelectedFromServer()
    {
        // Index and id are captured before the await so the reply can be matched against the
        // selection afterwards.
        int idx = pending.SelectedEntryIndex;
        if (idx < 0 || idx >= TournamentApprovalDatabase.Queue.Count) return;
        string id = TournamentApprovalDatabase.Queue[idx].Id;

        Tournament? fresh;
        // A thrown call, a null reply or a reply without an id keeps the cached row unchanged.
        try { fresh = await TournamentApprovalDatabase.GetFresh(id); }
        catch { return; }
        if (fresh == null || string.IsNullOrEmpty(fresh.Id)) return;
        // The swap happens only if the same index is still selected and still holds the same id.
        // Example: the user clicks row 2 and then row 5; when row 2's reply arrives,
        // SelectedEntryIndex is 5, so the reply is dropped rather than written over another
        // tournament.
        if (pending.SelectedEntryIndex != idx || idx >= TournamentApprovalDatabase.Queue.Count
            || TournamentApprovalDatabase.Queue[idx].Id != id) return;
        // The fresh copy is written in place at the same index, so the list control's positions
        // stay valid.
        TournamentApprovalDatabase.Queue[idx] = fresh;
        RenderSelected();
    }

    void RenderSelected()
    {
        // Assumes SelectedEntryIndex points into Queue; the selection handler and
        // RefreshSelectedFromServer check the range before calling.
        Tournament sel = TournamentApprovalDatabase.Queue[pending.SelectedEntryIndex];
        title.Text = sel.Name ?? "";
        statusField.Text = StatusPrefix(sel);
        organizerField.Text = AdminLabels.DisplayNameOf(sel.OrganizerUuid);
        // The arena label is followed by the game in parentheses.
        arenaField.Text = AdminLabels.ArenaNameOf(sel.ArenaId) + " (" + sel.Game + ")";
        formatField.Text = FormatLabel(sel.Format);
        // The first matching case wins, in this order: rotation format, Swiss rotation, free for
        // all, clan event, team size above 1, otherwise 1v1. Example: format "single_elim",
        // TeamSize 3, not a clan event, formation "random" gives "3v3, teams of 3
        // (organizer-randomized)". The clan title is appended only when it is non-blank.
        teamField.Text = sel.Format == "rotation" ? "2v2, a new partner every round"
            : TournamentSwiss.IsRotating(sel) ? "2v2, tier 1 + tier 2, a new partner every round (solo sign-up)"
            : sel.Format == "ffa" ? "Free for all"
            : sel.IsClanEvent ? $"{sel.TeamSize}v{sel.TeamSize}, clans enter, one team each" + (string.IsNullOrWhiteSpace(sel.MatchSettings?.ClanTitle) ? "" : " (title: " + sel.MatchSettings!.ClanTitle + ")")
            : sel.TeamSize > 1 ? $"{sel.TeamSize}v{sel.TeamSize}, teams of {sel.TeamSize} ({FormationLabel(sel.TeamFormation)})" : "1v1";
        // A cap of zero or less shows a dash. Example: RecruitmentMode "open", SignupApproval
        // "auto", cap 32 gives "Open sign-up · sign-ups auto-accept · cap 32".
        recruitField.Text = $"{RecruitLabel(sel.RecruitmentMode)} · sign-ups {SignupLabel(sel.SignupApproval)} · cap {(sel.ParticipantCap > 0 ? sel.ParticipantCap.ToString() : "—")}";
        seedField.Text = SeedLabel(sel.SeedingMode);
        // Missing default rules or match settings fall back to new objects, so the summary prints
        // their default values instead of dereferencing null.
        TournamentRoundRules dr = sel.DefaultRules ?? new TournamentRoundRules();
        TournamentMatchSettings mset = sel.MatchSettings ?? new TournamentMatchSettings();
        // Example: BoX 3 with DeadlineDays 0 gives "Default: Bo3 · deadline unlimited · ...". The
        // per-round and per-stage lines from PerRoundSummary follow, each on its own line.
        rulesField.Text = $"Default: Bo{dr.BoX} · deadline {(dr.DeadlineDays > 0 ? dr.DeadlineDays + "d" : "unlimited")} · host {HostLabel(dr.HostRule)} · decider {DeciderLabel(dr.DeciderRule)} · observers {dr.Observers} · start {StartLabel(dr.StartMode)}"
            + $"\nMaps: {MapSelLabel(mset.MapSelection)}, decider {mset.DeciderMapMode_}, {(mset.AllowMapRepeat ? "repeats ok" : "no repeats")} · Armies: {mset.Armies} · Colours: {mset.Colors} · rematch {(mset.AllowRematch ? "on" : "off")}"
            + PerRoundSummary(sel, mset);
        description.Text = string.IsNullOrWhiteSpace(sel.Description) ? "(no description)" : sel.Description;
        prizeNotesField.Text = string.IsNullOrWhiteSpace(sel.PrizeNotes) ? "None" : sel.PrizeNotes!.Trim();
        // CreatedAtMs holds Unix milliseconds and is shown in local time; zero or negative shows a
        // dash.
        submittedField.Text = sel.CreatedAtMs > 0 ? DateTimeOffset.FromUnixTimeMilliseconds(sel.CreatedAtMs).ToLocalTime().ToString("yyyy-MM-dd HH:mm") : "—";

        // Action buttons depend on the current status.
        bool actionable = sel.Status == "pending" || sel.Status == "info_requested";
        // Approve is enabled for pending, info_requested and denied; deny and request info only
        // for the first two; reopen is visible only for denied. The click handlers repeat these
        // checks against the cached status.
        AdminUi.SetEnabled(approveButton, actionable || sel.Status == "denied");
        AdminUi.SetEnabled(denyButton, actionable);
        AdminUi.SetEnabled(requestInfoButton, actionable);
        reopenButton.Visibility = sel.Status == "denied" ? Visibility.Visible : Visibility.Collapsed;

        // Each of these starts an async load and returns at its first await, so RenderSelected
        // finishes before their content arrives.
        RenderReviewThread(sel);
        RenderPrize(sel);
        RenderSubs(sel);
    }

    // ============ Participants — sub / replace / reserve bench ============

    async void RenderSubs(Tournament t)
    {
        // Builds the participants panel: a substitution form (team, leaving player, reason) with
        // "sub in from reserves" and "replace by name" actions, followed by the reserve bench with
        // remove and add controls. Teams and participants load first and names after; after each
        // await, the selection is checked against t.Id so that a stale load paints nothing. Every
        // successful action calls RenderSubs again, which rebuilds the whole panel from fresh
        // server data.
        System.Windows.Media.Brush muted = (System.Windows.Media.Brush)Application.Current.FindResource("MutedTextBrush");
        subsHost.Children.Clear();
        subsHost.Children.Add(new TextBlock { Text = "Loading...", FontSize = 12, Foreground = muted });
        List<TournamentTeam>? teams;
        List<TournamentParticipant>? parts;
        try
        {
            teams = await TournamentApprovalDatabase.GetTeams(t.Id);
            parts = await TournamentApprovalDatabase.GetParticipants(t.Id);
        }
        catch
        {
            subsHost.Children.Clear();
            subsHost.Children.Add(new TextBlock { Text = "Couldn't load participants.", FontSize = 12, Foreground = muted });
            return;
        }
        // Stale check: a newer selection has taken over this panel, so this load paints nothing.
        if (pending.SelectedEntryIndex < 0 || pending.SelectedEntryIndex >= TournamentApprovalDatabase.Queue.Count
            || TournamentApprovalDatabase.Queue[pending.SelectedEntryIndex].Id != t.Id) return;
        // Null replies are treated as empty lists, so an empty tournament still shows the bench
        // section.
        if (teams == null) teams = new List<TournamentTeam>();
        if (parts == null) parts = new List<TournamentParticipant>();
        List<string> ids = parts.Select(p => p.AccountUuid).Distinct().ToList();
        Dictionary<string, string> names;
        // If the name lookup fails, an empty map is used, so every entry falls back to the Player-
        // label.
        try { names = await TournamentApprovalDatabase.GetNames(t.Id, ids); }
        catch { names = new Dictionary<string, string>(); }
        if (pending.SelectedEntryIndex < 0 || pending.SelectedEntryIndex >= TournamentApprovalDatabase.Queue.Count
            || TournamentApprovalDatabase.Queue[pending.SelectedEntryIndex].Id != t.Id) return;

        // The fallback label uses the first six characters of the id. Example: id "abcdef123"
        // gives "Player-abcdef"; an id of four characters is used whole.
        string Name(string id) => names.TryGetValue(id, out string? n) && !string.IsNullOrEmpty(n)
            ? n
            : "Player-" + (id.Length >= 6 ? id.Substring(0, 6) : id);

        subsHost.Children.Clear();
        // Participants with status "reserve" form the bench; this list feeds both the sub-in
        // picker and the bench rows.
        List<TournamentParticipant> reserves = parts.Where(p => p.Status == "reserve").ToList();

        // Without teams there is nothing to substitute into, so the form is skipped, but the bench
        // below is still built.
        if (teams.Count == 0)
        {
            subsHost.Children.Add(new TextBlock { Text = "No teams yet, the organizer seeds the bracket first. You can still build the reserve bench below.", FontSize = 12, Foreground = muted, TextWrapping = TextWrapping.Wrap });
        }
        else
        {
            ComboBox teamPick = new ComboBox { Margin = new Thickness(0, 0, 0, 6), MinWidth = 240 };
            foreach (TournamentTeam tm in teams)
            {
                // An unnamed team is labelled with the name of its first participant found; a team
                // with no participants gets Name(""), which is the bare "Player-" fallback.
                teamPick.Items.Add(new ComboBoxItem { Content = string.IsNullOrEmpty(tm.Name) ? Name(parts.FirstOrDefault(p => p.TeamId == tm.Id)?.AccountUuid ?? "") : tm.Name, Tag = tm.Id });
            }
            ComboBox outPick = new ComboBox { Margin = new Thickness(0, 0, 0, 6), MinWidth = 240 };
            // The leaving-player list is rebuilt on each team change and lists only that team's
            // participants whose status is "confirmed"; switching teams drops any earlier choice.
            teamPick.SelectionChanged += (_, __) =>
            {
                outPick.Items.Clear();
                string? tid = (teamPick.SelectedItem as ComboBoxItem)?.Tag as string;
                foreach (TournamentParticipant p in parts.Where(p => p.TeamId == tid && p.Status == "confirmed"))
                {
                    outPick.Items.Add(new ComboBoxItem { Content = Name(p.AccountUuid), Tag = p.AccountUuid });
                }
            };
            TextBox reasonBox = new TextBox { Margin = new Thickness(0, 0, 0, 6), MinWidth = 240, VerticalContentAlignment = VerticalAlignment.Center, ToolTip = "Reason (optional)" };
            subsHost.Children.Add(subLabel("Team")); subsHost.Children.Add(teamPick);
            subsHost.Children.Add(subLabel("Player leaving")); subsHost.Children.Add(outPick);
            subsHost.Children.Add(subLabel("Reason (optional)")); subsHost.Children.Add(reasonBox);

            // The reserve picker and its button appear only when the bench has at least one
            // player.
            if (reserves.Count > 0)
            {
                ComboBox resPick = new ComboBox { Margin = new Thickness(0, 0, 0, 6), MinWidth = 240 };
                foreach (TournamentParticipant r in reserves)
                {
                    resPick.Items.Add(new ComboBoxItem { Content = Name(r.AccountUuid), Tag = r.AccountUuid });
                }
                subsHost.Children.Add(subLabel("Sub in from reserves"));
                subsHost.Children.Add(resPick);
                Button subBtn = new Button { Style = (Style)Application.Current.FindResource("NormalButton"), Content = "SUB IN FROM RESERVES", Padding = new Thickness(14, 6, 14, 6), Margin = new Thickness(0, 0, 0, 8), HorizontalAlignment = HorizontalAlignment.Left };
                subBtn.Click += async (_, __) =>
                {
                    string? tid = (teamPick.SelectedItem as ComboBoxItem)?.Tag as string;
                    string? outU = (outPick.SelectedItem as ComboBoxItem)?.Tag as string;
                    string? resU = (resPick.SelectedItem as ComboBoxItem)?.Tag as string;
                    // All three picks are required; if any is missing, a popup is shown and
                    // nothing is sent.
                    if (string.IsNullOrEmpty(tid) || string.IsNullOrEmpty(outU) || string.IsNullOrEmpty(resU)) { PopupVisualizer.ShowPopup(new MessagePopup("PICK TEAM, LEAVING & RESERVE", "Choose the team, the player leaving, and a reserve."), null, null); return; }
                    // The reason is trimmed, and an empty box is sent as an empty string.
                    await RunSub(t, () => TournamentApprovalDatabase.SubFromReserve(t.Id, tid, outU, resU, (reasonBox.Text ?? "").Trim()));
                };
                subsHost.Children.Add(subBtn);
            }

            subsHost.Children.Add(subLabel("Or bring in a player (search name)"));
            TextBox nameBox = new TextBox { Margin = new Thickness(0, 0, 0, 6), MinWidth = 240, VerticalContentAlignment = VerticalAlignment.Center };
            subsHost.Children.Add(nameBox);
            // These remember the last suggestion picked. They are used only while the box text
            // still equals that display name, so editing the text after a pick falls back to
            // exact-name resolution.
            string? pickedIn = null, pickedInName = null;
            Elements.AccountSuggest.Attach(nameBox, () => nameBox.Text, (a) => { pickedIn = a.Uuid; pickedInName = a.DisplayName; nameBox.Text = a.DisplayName; nameBox.CaretIndex = nameBox.Text.Length; });
            Button repBtn = new Button { Style = (Style)Application.Current.FindResource("NormalButton"), Content = "REPLACE", Padding = new Thickness(14, 6, 14, 6), Margin = new Thickness(0, 0, 0, 8), HorizontalAlignment = HorizontalAlignment.Left };
            repBtn.Click += async (_, __) =>
            {
                string? tid = (teamPick.SelectedItem as ComboBoxItem)?.Tag as string;
                string? outU = (outPick.SelectedItem as ComboBoxItem)?.Tag as string;
                string q = (nameBox.Text ?? "").Trim();
                if (string.IsNullOrEmpty(tid) || string.IsNullOrEmpty(outU) || q.Length == 0) { PopupVisualizer.ShowPopup(new MessagePopup("PICK TEAM, LEAVING & INCOMING", "Choose the team, the player leaving, and type the incoming player's name."), null, null); return; }
                // Example: picking "Sam" from the suggestions and leaving the text alone uses the
                // remembered uuid; typing "Sam" by hand goes through ResolveExactPlayer.
                string? inU = q == pickedInName ? pickedIn : await ResolveExactPlayer(q);
                // A null result means ResolveExactPlayer has already shown a popup explaining why.
                if (string.IsNullOrEmpty(inU)) return;
                await RunSub(t, () => TournamentApprovalDatabase.Replace(t.Id, tid, outU, inU, (reasonBox.Text ?? "").Trim()));
            };
            subsHost.Children.Add(repBtn);
        }

        // The reserve bench: everyone on it can be subbed in above, removed here, or added by name.
        subsHost.Children.Add(new TextBlock { Text = "RESERVE BENCH", FontSize = 11, FontWeight = FontWeights.Bold, Foreground = (System.Windows.Media.Brush)Application.Current.FindResource("SubtleTextBrush"), Margin = new Thickness(0, 12, 0, 6) });
        if (reserves.Count == 0)
        {
            subsHost.Children.Add(new TextBlock { Text = "No reserves yet.", FontSize = 12, Foreground = muted });
        }
        foreach (TournamentParticipant s in reserves)
        {
            // Each Remove button acts on the uuid of its own row.
            string u = s.AccountUuid;
            Grid row = new Grid { Margin = new Thickness(0, 0, 0, 4) };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            TextBlock nameText = new TextBlock { Text = Name(u), FontSize = 12, Foreground = System.Windows.Media.Brushes.White, VerticalAlignment = VerticalAlignment.Center };
            Grid.SetColumn(nameText, 0); row.Children.Add(nameText);
            Button btn = new Button { Style = (Style)Application.Current.FindResource("MiniButton"), Content = "Remove", Padding = new Thickness(10, 4, 10, 4), Margin = new Thickness(10, 0, 0, 0), VerticalContentAlignment = VerticalAlignment.Center };
            btn.Click += async (_, __) =>
            {
                string? res;
                // An exception shows its message; after that, success means a reply that starts
                // with "{".
                try { res = await TournamentApprovalDatabase.RemoveReserve(t.Id, u); }
                catch (Exception ex) { PopupVisualizer.ShowPopup(new MessagePopup("ACTION FAILED", ex.Message), null, null); return; }
                // A null or empty reply shows a generic rejection; any other text is shown as
                // given. Example: the reply "not allowed" shows "Rejected: not allowed".
                if (res == null || !res.StartsWith("{"))
                {
                    PopupVisualizer.ShowPopup(new MessagePopup("ACTION FAILED", string.IsNullOrEmpty(res) ? "The server rejected the removal." : "Rejected: " + res), null, null);
                    return;
                }
                // On success the whole panel is rebuilt from the server rather than only this row
                // being removed.
                RenderSubs(t);
            };
            Grid.SetColumn(btn, 1); row.Children.Add(btn);
            subsHost.Children.Add(row);
        }

        TextBox resAdd = new TextBox { Margin = new Thickness(0, 6, 0, 6), MinWidth = 240, VerticalContentAlignment = VerticalAlignment.Center, ToolTip = "Search a player to bench" };
        subsHost.Children.Add(resAdd);
        string? pickedRes = null; string? pickedResName = null;
        Elements.AccountSuggest.Attach(resAdd, () => resAdd.Text, (a) => { pickedRes = a.Uuid; pickedResName = a.DisplayName; resAdd.Text = a.DisplayName; resAdd.CaretIndex = resAdd.Text.Length; });
        Button addRes = new Button { Style = (Style)Application.Current.FindResource("NormalButton"), Content = "ADD RESERVE", Padding = new Thickness(14, 6, 14, 6), HorizontalAlignment = HorizontalAlignment.Left };
        addRes.Click += async (_, __) =>
        {
            string q = (resAdd.Text ?? "").Trim();
            // Blank input does nothing and shows no popup.
            if (q.Length == 0) return;
            string? uuid;
            // As with the replace box, the remembered uuid is used only while the text still
            // equals the picked name.
            uuid = q == pickedResName ? pickedRes : await ResolveExactPlayer(q);
            if (string.IsNullOrEmpty(uuid)) return;
            await RunSub(t, () => TournamentApprovalDatabase.AddReserve(t.Id, uuid));
        };
        subsHost.Children.Add(addRes);
    }

    /// Resolve a typed player name to a uuid, asking for a pick from the list when it is missing or ambiguous.
    static async System.Threading.Tasks.Task<string?> ResolveExactPlayer(string q)
    {
        // Local accounts are checked first, comparing trimmed display names without regard to
        // case: one match returns its uuid, and several show a pick-from-list popup. Only when no
        // local account matches is the StatsApi search called; a null result there is shown as a
        // busy search. Every failing path shows a popup and returns null.
        List<PlayerAccount> matches = AccountDatabase.Accounts.Where(a => string.Equals((a.DisplayName ?? "").Trim(), q, StringComparison.OrdinalIgnoreCase)).ToList();
        if (matches.Count == 0)
        {
            List<Dictionary<string, string>>? rows = await QuabeVio.Shared.API.StatsApi.TrySearchPlayers(AuthManager.CurentUser.AuthInfo(), q);
            if (rows == null) { PopupVisualizer.ShowPopup(new MessagePopup("SEARCH BUSY", "The player search is busy. Wait a few seconds and try again."), null, null); return null; }
            // Search results are filtered again for an exact trimmed, case-insensitive name,
            // because the search can return partial matches.
            List<Dictionary<string, string>> exact = rows.Where(r => r.TryGetValue("displayName", out string? dn) && string.Equals((dn ?? "").Trim(), q, StringComparison.OrdinalIgnoreCase)).ToList();
            string? fromApi;
            // Example: searching "Sam" returns rows for "sam" and "Samuel"; only "sam" matches
            // exactly, so its uuid is returned. Two rows both named "Sam" fall through to the
            // ambiguity popup.
            if (exact.Count == 1 && exact[0].TryGetValue("uuid", out fromApi)) { return fromApi; }
            PopupVisualizer.ShowPopup(new MessagePopup("NO PLAYER FOUND", exact.Count > 1 ? "More than one player is called \"" + q + "\". Pick the right one from the list." : "No player is called \"" + q + "\". Pick a name from the list."), null, null);
            return null;
        }
        if (matches.Count > 1)
        {
            PopupVisualizer.ShowPopup(new MessagePopup("PICK FROM THE LIST", "More than one player is called \"" + q + "\". Pick the right one from the list."), null, null);
            return null;
        }
        return matches[0].Uuid;
    }

    /// <summary>
    /// Runs one participant mutation with the same success rule as reserve removal: the reply must
    /// start with "{". An exception shows its message, and any other reply is shown as a rejection.
    /// Only on success is the panel rebuilt; RenderSubs is not awaited, so RunSub returns before
    /// that reload finishes.
    /// </summary>
    async System.Threading.Tasks.Task RunSub(Tournament t, Func<System.Threading.Tasks.Task<string?>> action)
    {
        string? res;
        try { res = await action(); }
        catch (Exception ex) { PopupVisualizer.ShowPopup(new MessagePopup("ACTION FAILED", ex.Message), null, null); return; }
        if (res == null || !res.StartsWith("{"))
        {
            PopupVisualizer.ShowPopup(new MessagePopup("ACTION FAILED", string.IsNullOrEmpty(res) ? "The server rejected the request." : "Rejected: " + res), null, null);
            return;
        }
        RenderSubs(t);
    }

    // ============ The prize pool — contributions, split, top-ups ============

    // Pot and contributions come out of one GetPrizePool fetch; a late response must not repaint a
    // different selection.
    async void RenderPrize(Tournament t)
    {
        // Fields and rows are reset before the fetch so the previous tournament's pool is never
        // shown while this one loads.
        prizeTotalField.Text = "Loading...";
        topUpAmount.Text = "";
        prizeContributionsHost.Children.Clear();

        // The split input shows the saved distribution, if any.
        List<int> pcts = t.MatchSettings?.PrizeDistribution ?? new List<int>();
        // The saved split is shown comma-joined. Example: [50, 30, 20] shows "50,30,20", which
        // OnSavePrizeSplit parses back to the same list.
        splitInput.Text = pcts.Count > 0 ? string.Join(",", pcts) : "";

        TournamentPrizePool pool;
        // On a failed fetch the total shows a dash and the contribution list stays empty.
        try { pool = await TournamentApprovalDatabase.GetPrizePool(t.Id); }
        catch
        {
            prizeTotalField.Text = "—";
            return;
        }

        // Stale check against the current selection, as in the other async renderers.
        if (pending.SelectedEntryIndex < 0 || pending.SelectedEntryIndex >= TournamentApprovalDatabase.Queue.Count
            || TournamentApprovalDatabase.Queue[pending.SelectedEntryIndex].Id != t.Id) return;

        prizeTotalField.Text = FormatMoney(pool.TotalCents, pool.Currency);
        prizeContributionsHost.Children.Clear();
        if (pool.Contributions == null || pool.Contributions.Count == 0)
        {
            prizeContributionsHost.Children.Add(new TextBlock
            {
                Text = "No contributions yet.",
                FontSize = 12,
                Foreground = (System.Windows.Media.Brush)Application.Current.FindResource("MutedTextBrush")
            });
            return;
        }

        foreach (TournamentPrizeContribution c in pool.Contributions)
        {
            Grid row = new Grid { Margin = new Thickness(0, 0, 0, 6) };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            string date = c.CreatedAtMs > 0 ? DateTimeOffset.FromUnixTimeMilliseconds(c.CreatedAtMs).ToLocalTime().ToString("yyyy-MM-dd") : "";
            // Example row: "Contributor  ·  €25.00  ·  admin"; virtual contributions show "admin"
            // in place of their source, and the date part is left out when CreatedAtMs is zero.
            string line = $"{c.ContributorName}  ·  {FormatMoney(c.NetCents, c.Currency)}  ·  {(c.IsVirtual ? "admin" : c.Source)}" + (string.IsNullOrEmpty(date) ? "" : "  ·  " + date);
            TextBlock label = new TextBlock
            {
                Text = line,
                FontSize = 12,
                Foreground = (System.Windows.Media.Brush)Application.Current.FindResource("MutedTextBrush"),
                VerticalAlignment = VerticalAlignment.Center,
                TextWrapping = TextWrapping.Wrap
            };
            Grid.SetColumn(label, 0);
            row.Children.Add(label);

            // The Tag carries the contribution id, which OnRemoveContribution reads back; that
            // handler takes the tournament from the current selection rather than capturing t.
            Button removeBtn = new Button { Style = (Style)Application.Current.FindResource("MiniButton"), Content = "Remove", Padding = new Thickness(10, 4, 10, 4), Margin = new Thickness(10, 0, 0, 0), VerticalContentAlignment = VerticalAlignment.Center, Tag = c.Id };
            removeBtn.Click += OnRemoveContribution;
            Grid.SetColumn(removeBtn, 1);
            row.Children.Add(removeBtn);

            prizeContributionsHost.Children.Add(row);
        }
    }

    async void OnSavePrizeSplit(object sender, RoutedEventArgs e)
    {
        if (pending.SelectedEntryIndex < 0 || pending.SelectedEntryIndex >= TournamentApprovalDatabase.Queue.Count) return;
        Tournament t = TournamentApprovalDatabase.Queue[pending.SelectedEntryIndex];

        List<int> pcts = new List<int>();
        // Separators are comma, space or slash, and a trailing % is stripped; non-numbers and
        // values of zero or less are dropped without notice. Example: "50%, 30 / 20" gives [50,
        // 30, 20], sum 100, accepted; "60,50" sums to 110 and is rejected. Sums under 100 and an
        // empty list are both sent.
        foreach (string raw in (splitInput.Text ?? "").Split(new[] { ',', ' ', '/' }, StringSplitOptions.RemoveEmptyEntries))
        {
            if (int.TryParse(raw.Trim().TrimEnd('%'), out int p) && p > 0) pcts.Add(p);
        }
        if (pcts.Sum() > 100)
        {
            PopupVisualizer.ShowPopup(new MessagePopup("INVALID SPLIT", "The percentages add up to more than 100%."), null, null);
            return;
        }

        // The button stays disabled while the save runs, and the finally block re-enables it on
        // every path, including the rejection return.
        AdminUi.SetEnabled(splitButton, false);
        try
        {
            if (!await TournamentApprovalDatabase.SetPrizeDistribution(t.Id, pcts))
            {
                PopupVisualizer.ShowPopup(new MessagePopup("COULDN'T SAVE", "The server rejected the prize split (you may not administer this arena)."), null, null);
                return;
            }
            // Reflect the confirmed split in the cached Tournament for the detail card.
            if (t.MatchSettings == null) t.MatchSettings = new TournamentMatchSettings();
            // The cached Tournament taken from Queue is updated only after the server confirms, so
            // the next render of the detail shows the saved split.
            t.MatchSettings.PrizeDistribution = pcts;
        }
        finally
        {
            AdminUi.SetEnabled(splitButton, true);
        }
    }

    async void OnRemoveContribution(object sender, RoutedEventArgs e)
    {
        if (pending.SelectedEntryIndex < 0 || pending.SelectedEntryIndex >= TournamentApprovalDatabase.Queue.Count) return;
        Tournament t = TournamentApprovalDatabase.Queue[pending.SelectedEntryIndex];
        // A button without a string Tag gives an empty id, and the handler returns without calling
        // the server.
        string contributionId = (sender as Button)?.Tag as string ?? "";
        if (string.IsNullOrEmpty(contributionId)) return;

        if (!await TournamentApprovalDatabase.RemovePrizeContribution(t.Id, contributionId))
        {
            PopupVisualizer.ShowPopup(new MessagePopup("COULDN'T REMOVE", "The server rejected the removal (you may not administer this arena)."), null, null);
            return;
        }
        // After a confirmed removal the pool is fetched again rather than the row being dropped
        // locally.
        RenderPrize(t);
    }

    async void OnTopUpPrize(object sender, RoutedEventArgs e)
    {
        if (pending.SelectedEntryIndex < 0 || pending.SelectedEntryIndex >= TournamentApprovalDatabase.Queue.Count) return;
        Tournament t = TournamentApprovalDatabase.Queue[pending.SelectedEntryIndex];

        // Commas become dots before an invariant-culture parse, so "12,50" and "12.50" both give
        // 12.5; unparseable, zero and negative amounts are rejected with a popup.
        if (!double.TryParse((topUpAmount.Text ?? "").Trim().Replace(",", "."), NumberStyles.Any, CultureInfo.InvariantCulture, out double eur) || eur <= 0)
        {
            PopupVisualizer.ShowPopup(new MessagePopup("INVALID AMOUNT", "Enter a positive amount in euros, e.g. 25 or 12.50."), null, null);
            return;
        }
        // Euros are converted to whole cents. Example: 12.5 gives 1250 and 25 gives 2500.
        int cents = (int)Math.Round(eur * 100);

        AdminUi.SetEnabled(topUpButton, false);
        try
        {
            if (!await TournamentApprovalDatabase.TopUpPrize(t.Id, cents))
            {
                PopupVisualizer.ShowPopup(new MessagePopup("TOP-UP FAILED", "The server rejected the top-up. You can only top up tournaments on arenas you administer."), null, null);
                return;
            }
            // On success the pool is fetched again so the total and rows include the top-up.
            RenderPrize(t);
        }
        finally
        {
            AdminUi.SetEnabled(topUpButton, true);
        }
    }

    static string FormatMoney(int cents, string currency)
    {
        // A null currency is treated as EUR. EUR, USD and GBP get symbols; other codes are
        // prefixed with the code and a space. Example: 1250 with "usd" gives "$12.50", and 500
        // with "CHF" gives "CHF 5.00". Invariant culture keeps a dot as the decimal mark.
        string code = (currency ?? "EUR").ToUpperInvariant();
        string symbol = code == "EUR" ? "€" : code == "USD" ? "$" : code == "GBP" ? "£" : code + " ";
        return symbol + (cents / 100.0).ToString("0.00", CultureInfo.InvariantCulture);
    }

    async void RenderReviewThread(Tournament t)
    {
        // A placeholder is shown while the thread loads; the same stale-selection check as the
        // other renderers guards the repaint.
        reviewThreadHost.Children.Clear();
        reviewThreadHost.Children.Add(new TextBlock { Text = "Loading...", FontSize = 12, Foreground = (System.Windows.Media.Brush)Application.Current.FindResource("MutedTextBrush") });

        List<TournamentMessage> messages = await TournamentApprovalDatabase.LoadReviewThread(t.Id);

        // A newer click supersedes this response and repaints its own selection.
        if (pending.SelectedEntryIndex < 0 || pending.SelectedEntryIndex >= TournamentApprovalDatabase.Queue.Count || TournamentApprovalDatabase.Queue[pending.SelectedEntryIndex].Id != t.Id) return;

        reviewThreadHost.Children.Clear();
        if (messages.Count == 0)
        {
            reviewThreadHost.Children.Add(new TextBlock { Text = "No review messages.", FontSize = 12, Foreground = (System.Windows.Media.Brush)Application.Current.FindResource("MutedTextBrush") });
            return;
        }

        foreach (TournamentMessage msg in messages)
        {
            StackPanel block = new StackPanel { Margin = new Thickness(0, 0, 0, 10) };

            // A non-empty AuthorName wins; otherwise the label comes from AdminLabels for
            // AuthorUuid.
            string author = string.IsNullOrEmpty(msg.AuthorName) ? AdminLabels.DisplayNameOf(msg.AuthorUuid) : msg.AuthorName;
            // Without a timestamp the time part is empty, leaving the header as the author name
            // followed by the separator.
            string when = msg.CreatedAtMs > 0 ? DateTimeOffset.FromUnixTimeMilliseconds(msg.CreatedAtMs).ToLocalTime().ToString("yyyy-MM-dd HH:mm") : "";
            block.Children.Add(new TextBlock
            {
                Text = author + "  ·  " + when,
                FontSize = 11,
                FontWeight = FontWeights.SemiBold,
                Foreground = (System.Windows.Media.Brush)Application.Current.FindResource("SubtleTextBrush")
            });
            block.Children.Add(new TextBlock
            {
                Text = msg.Body,
                FontSize = 13,
                Foreground = (System.Windows.Media.Brush)Application.Current.FindResource("MutedTextBrush"),
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 2, 0, 0)
            });

            reviewThreadHost.Children.Add(block);
        }
    }

    /// <summary>
    /// Approved, recruiting and seeding all display as APPROVED. Unknown statuses are shown
    /// upper-cased and null as empty. Example: "archived" shows "ARCHIVED".
    /// </summary>
    static string StatusPrefix(Tournament t) => t.Status switch
    {
        "pending" => "PENDING",
        "info_requested" => "ℹ INFO REQUESTED",
        "denied" => "✗ DENIED",
        "approved" => "✓ APPROVED",
        "recruiting" => "✓ APPROVED",
        "seeding" => "✓ APPROVED",
        "live" => "LIVE",
        "draft" => "DRAFT",
        "cancelled" => "CANCELLED",
        "complete" => "COMPLETE",
        _ => (t.Status ?? "").ToUpperInvariant()
    };

    Tournament? Selected()
    {
        // Returns null when no row in range is selected; the action handlers stop there.
        if (pending.SelectedEntryIndex < 0 || pending.SelectedEntryIndex >= TournamentApprovalDatabase.Queue.Count) return null;
        return TournamentApprovalDatabase.Queue[pending.SelectedEntryIndex];
    }

    void OnApprove(object sender, RoutedEventArgs e)
    {
        Tournament? t = Selected();
        if (t == null) return;
        // Only a pending, info-requested or denied tournament can be approved.
        if (t.Status != "pending" && t.Status != "info_requested" && t.Status != "denied")
        {
            // The check uses the cached status, which may be out of date; the server reply
            // decides, and a rejection shows the failure popup.
            PopupVisualizer.ShowPopup(new MessagePopup("CAN'T APPROVE", "This tournament isn't in a reviewable state. Press refresh."), null, null);
            return;
        }

        // The popup's first result element is the optional note; a null or empty result array
        // gives an empty note, and the approval is still sent.
        PopupVisualizer.ShowPopup(new Elements.Popups.TournamentApprovePopup(t.Name ?? "", AdminLabels.DisplayNameOf(t.OrganizerUuid), AdminLabels.ArenaNameOf(t.ArenaId)), async (result) =>
        {
            string note = result != null && result.Length > 0 ? result[0] : "";
            LoadingPopup loadingPopup = new LoadingPopup();
            PopupVisualizer.ShowPopup(loadingPopup, null, null);
            // A null reply means the server refused. The returned object is not written into Queue
            // here; AfterMutation repaints from whatever Queue holds.
            Tournament? updated = await TournamentApprovalDatabase.Approve(t.Id, note);
            loadingPopup.Dismiss();
            if (updated == null)
            {
                PopupVisualizer.ShowPopup(new MessagePopup("APPROVE FAILED", "The server rejected the approval. You may not have edit rights on this arena, or it's no longer in a reviewable state."), null, null);
                return;
            }
            AfterMutation();
        }, null);
    }

    void OnDeny(object sender, RoutedEventArgs e)
    {
        Tournament? t = Selected();
        if (t == null) return;
        // Unlike approve, deny is allowed only from pending or info_requested.
        if (t.Status != "pending" && t.Status != "info_requested")
        {
            PopupVisualizer.ShowPopup(new MessagePopup("CAN'T DENY", "Only a pending / info-requested tournament can be denied. Press refresh."), null, null);
            return;
        }

        PopupVisualizer.ShowPopup(new Elements.Popups.TournamentDenyPopup(t.Name ?? "", AdminLabels.DisplayNameOf(t.OrganizerUuid), AdminLabels.ArenaNameOf(t.ArenaId)), async (result) =>
        {
            string reason = result != null && result.Length > 0 ? result[0] : "";
            LoadingPopup loadingPopup = new LoadingPopup();
            PopupVisualizer.ShowPopup(loadingPopup, null, null);
            // The reason may be empty; it is sent as given.
            Tournament? updated = await TournamentApprovalDatabase.Deny(t.Id, reason);
            loadingPopup.Dismiss();
            if (updated == null)
            {
                PopupVisualizer.ShowPopup(new MessagePopup("DENY FAILED", "The server rejected the denial. You may not have edit rights on this arena, or it's no longer pending."), null, null);
                return;
            }
            AfterMutation();
        }, null);
    }

    void OnRequestInfo(object sender, RoutedEventArgs e)
    {
        Tournament? t = Selected();
        if (t == null) return;
        if (t.Status != "pending" && t.Status != "info_requested")
        {
            PopupVisualizer.ShowPopup(new MessagePopup("CAN'T REQUEST INFO", "Only a pending / info-requested tournament can have info requested. Press refresh."), null, null);
            return;
        }

        // The same popup type serves request info and reopen; this call passes false and OnReopen
        // passes true.
        PopupVisualizer.ShowPopup(new Elements.Popups.TournamentRequestInfoPopup(t.Name ?? "", AdminLabels.DisplayNameOf(t.OrganizerUuid), false), async (result) =>
        {
            string detail = result != null && result.Length > 0 ? result[0] : "";
            // A blank detail sends nothing, so info is never requested without text.
            if (string.IsNullOrWhiteSpace(detail)) return;

            LoadingPopup loadingPopup = new LoadingPopup();
            PopupVisualizer.ShowPopup(loadingPopup, null, null);
            Tournament? updated = await TournamentApprovalDatabase.RequestInfo(t.Id, detail);
            loadingPopup.Dismiss();
            if (updated == null)
            {
                PopupVisualizer.ShowPopup(new MessagePopup("REQUEST FAILED", "The server rejected the request. You may not have edit rights, or it's no longer pending."), null, null);
                return;
            }
            AfterMutation();
        }, null);
    }

    void OnReopen(object sender, RoutedEventArgs e)
    {
        Tournament? t = Selected();
        if (t == null) return;
        if (t.Status != "denied")
        {
            PopupVisualizer.ShowPopup(new MessagePopup("CAN'T REOPEN", "Only a denied tournament can be reopened. Press refresh."), null, null);
            return;
        }

        PopupVisualizer.ShowPopup(new Elements.Popups.TournamentRequestInfoPopup(t.Name ?? "", AdminLabels.DisplayNameOf(t.OrganizerUuid), true), async (result) =>
        {
            // Unlike request info, the reopen note may be empty and is still sent.
            string note = result != null && result.Length > 0 ? result[0] : "";

            LoadingPopup loadingPopup = new LoadingPopup();
            PopupVisualizer.ShowPopup(loadingPopup, null, null);
            Tournament? updated = await TournamentApprovalDatabase.Reopen(t.Id, note);
            loadingPopup.Dismiss();
            if (updated == null)
            {
                PopupVisualizer.ShowPopup(new MessagePopup("REOPEN FAILED", "The server rejected the reopen. You may not have edit rights, or it's not denied anymore."), null, null);
                return;
            }
            AfterMutation();
        }, null);
    }

    /// <summary>
    /// Recounts the reviewable rows, refreshes the list rows and repaints the detail with its
    /// buttons. It assumes the selection made before the action is still in range.
    /// </summary>
    void AfterMutation()
    {
        pendingCount.Text = TournamentApprovalDatabase.Queue.Count(t => TournamentStatus.IsAwaitingReview(t.Status)).ToString();
        pending.UpdateVirtualizer();
        RenderSelected(); // refresh the detail card + buttons so the status flips immediately
        info.Visibility = Visibility.Visible;
    }

    // Rule overrides per round and stage, plus the group / Swiss layout and pool restrictions.
    static string PerRoundSummary(Tournament t, TournamentMatchSettings m)
    {
        // Formats a rules object the same way as the default-rules line; null gives an empty
        // string. Every appended line starts with a newline so it sits under the default text.
        // Rounds are numbered from 1, and null entries are skipped without renumbering: [r, null,
        // r] prints Round 1 and Round 3.
        string One(TournamentRoundRules x) => x == null ? "" : $"Bo{x.BoX} · deadline {(x.DeadlineDays > 0 ? x.DeadlineDays + "d" : "unlimited")} · host {HostLabel(x.HostRule)} · decider {DeciderLabel(x.DeciderRule)} · observers {x.Observers} · start {StartLabel(x.StartMode)}";
        System.Text.StringBuilder sb = new System.Text.StringBuilder();
        if (t.PerRoundRules != null)
        {
            for (int i = 0; i < t.PerRoundRules.Count; i++)
            {
                if (t.PerRoundRules[i] != null) sb.Append($"\nRound {i + 1}: {One(t.PerRoundRules[i])}");
            }
        }
        // The stage is labelled "Swiss stage" for Swiss tournaments and "Group stage" otherwise.
        if (t.GroupStageRules != null) sb.Append($"\n{(TournamentSwiss.IsSwiss(t) ? "Swiss stage" : "Group stage")}: {One(t.GroupStageRules)}");
        if (m.LosersBracketRules != null) sb.Append($"\nLosers bracket: {One(m.LosersBracketRules)}");
        if (m.LosersFinalRules != null) sb.Append($"\nLosers final: {One(m.LosersFinalRules)}");
        if (m.GrandFinalRules != null) sb.Append($"\nGrand final: {One(m.GrandFinalRules)}");
        if (TournamentGroupLayout.HasGroupStage(t))
        {
            // The group size shown is at least 2. Example: a GroupSize of 0 reads "groups of 2".
            sb.Append(TournamentGroupLayout.IsFixedSize(m)
                ? $"\nGroup stage first: groups of {Math.Max(2, m.GroupSize)}, top {TournamentGroupLayout.Advancers(m)} go through"
                : $"\nGroup stage first: best fit for the field, top {TournamentGroupLayout.Advancers(m)} go through");
        }
        if (TournamentSwiss.IsSwiss(t))
        {
            // The settings are passed through TournamentSwiss.Normalise before they are read.
            TournamentSwissSettings swiss = TournamentSwiss.Normalise(m.Swiss);
            // Example: esports style, 3 wins, 3 losses, DecisiveBoX 3, playoff "single_elim" gives
            // "Swiss: 3 wins go through, 3 losses go out, Bo3 when ..., then a single elimination
            // playoff". Any playoff value other than "none" or "double_elim" reads as single
            // elimination. In classic style, ClassicRounds 0 reads "automatic round count".
            sb.Append(swiss.Style == "esports"
                ? $"\nSwiss: {swiss.WinsToAdvance} wins go through, {swiss.LossesToEliminate} losses go out"
                    + (swiss.DecisiveBoX > 0 ? $", Bo{swiss.DecisiveBoX} when a match sends someone through or out" : "")
                    + (swiss.Playoff == "none" ? ", no playoff (the table decides)" : swiss.Playoff == "double_elim" ? ", then a double elimination playoff" : ", then a single elimination playoff")
                : "\nSwiss: classic, " + (swiss.ClassicRounds > 0 ? swiss.ClassicRounds + " rounds" : "automatic round count") + ", the table decides");
        }
        // Only the counts of allowed armies and pool maps are shown, not their contents.
        if (m.AllowedArmies != null && m.AllowedArmies.Count > 0) sb.Append($"\nArmies restricted to {m.AllowedArmies.Count} faction(s)");
        if (m.MapPool != null && m.MapPool.Count > 0) sb.Append($"\nMap pool: {m.MapPool.Count} map(s)");
        return sb.ToString();
    }

    /// <summary>
    /// Any other mode, null included, reads as "open".
    /// </summary>
    static string StartLabel(string mode) => mode switch
    {
        "streamer_required" => "caster required",
        "organizer_approval" => "organizer releases",
        _ => "open"
    };

    /// <summary>
    /// This and the following label helpers map known codes to text and pass unknown codes through
    /// unchanged, with null shown as empty.
    /// </summary>
    static string FormatLabel(string s) => s switch
    {
        "single_elim" => "Single elimination",
        "double_elim" => "Double elimination",
        "round_robin" => "Round-robin",
        "groups" => "Groups → single-elim playoff",
        "swiss" => "Swiss",
        "ffa" => "Free for all tables",
        "rotation" => "2v2, rotating partners (solo sign-up)",
        _ => s ?? ""
    };

    static string FormationLabel(string s) => s switch
    {
        "preformed" => "captain-formed",
        "random" => "organizer-randomized",
        "clan" => "clans enter, one team each",
        _ => s ?? ""
    };

    static string RecruitLabel(string s) => s switch
    {
        "invite" => "Invite-only",
        "open" => "Open sign-up",
        "hybrid" => "Hybrid (invites + sign-ups)",
        _ => s ?? ""
    };

    static string SignupLabel(string s) => s switch
    {
        "auto" => "auto-accept",
        "organizer" => "organizer approves",
        _ => s ?? ""
    };

    static string SeedLabel(string s) => s switch
    {
        "random" => "Random seeding",
        "manual" => "Organizer-set seeds",
        _ => s ?? ""
    };

    static string MapSelLabel(string s) => s switch
    {
        "random" => "random from pool",
        "offhost" => "off-host picks",
        "host" => "host picks",
        "fixed" => "single fixed map",
        _ => s ?? ""
    };

    static string HostLabel(string s) => s switch
    {
        "alternate" => "alternates",
        "behind" => "trailing player",
        "fair" => "alternates, nobody out on fewer hosts",
        _ => s ?? ""
    };

    static string DeciderLabel(string s) => s switch
    {
        "random" => "random",
        "neutral" => "neutral host",
        _ => s ?? ""
    };

    // Field label inside the substitution panel.
    internal static TextBlock subLabel(string txt) => new TextBlock { Text = txt, FontSize = 11, Foreground = (System.Windows.Media.Brush)Application.Current.FindResource("SubtleTextBrush"), Margin = new Thickness(0, 6, 0, 2) };
}
