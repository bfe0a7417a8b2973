using QuabeVio.MissionControl.Pages;
using QuabeVio.Shared.Data.Accounts;
using QuabeVio.Shared.Data.Chat;
using QuabeVio.Shared.Data.Reports;
using QuabeVio.MissionControl.Logic;
using QuabeVio.SharedUi.Elements;
using QuabeVio.SharedUi.Elements.BuiltInPopups;
using QuabeVio.SharedUi.Helpers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace QuabeVio.MissionControl.Elements
{
    public partial class ReportInfoEditor : UserControl
    {
        ReportInfo _fieldValue;
        public ReportInfo FieldValue
        {
            get => _fieldValue;
            set
            {
                _fieldValue = value;
                id.FieldValue = value.Id;
                // Date is Unix milliseconds. .DateTime gives the UTC clock value with Kind
                // Unspecified, and ToLocalTime treats Unspecified as UTC, so the admin sees their
                // own local time.
                date.FieldValue = DateTimeOffset.FromUnixTimeMilliseconds(value.Date).DateTime.ToLocalTime().ToString("yyyy-MM-dd HH:mm");
                type.FieldValue = value.Type;
                category.FieldValue = string.IsNullOrEmpty(value.Category) ? "(none)" : value.Category;
                // This is for older records that have no status string. The Resolved flag alone
                // picks between handled and open.
                status.FieldValue = string.IsNullOrEmpty(value.Status) ? (value.Resolved ? "handled" : "open") : value.Status;
                issuingPlayer.Player = ResolvePlayer(value.CreatorAccountUuid);
                // A dodging report shows the matches around it, so the
                // moderator sees them without leaving the report.
                ShowReportMatches(value);

                // The accused player only applies to player
                // reports. For any other type these are invisible.
                if (value.Type == "player_report")
                {
                    accusedPlayerLabel.Visibility = Visibility.Visible;
                    accusedPlayer.Visibility = Visibility.Visible;
                    accusedPlayer.Player = ResolvePlayer(value.ReferencedObjectId);
                }
                else
                {
                    accusedPlayerLabel.Visibility = Visibility.Collapsed;
                    accusedPlayer.Visibility = Visibility.Collapsed;
                }

                // Replay winner-claim: when a replay report
                // has category="winner_claim" the reporter is disputing who
                // won. The claimed winner's UUID is embedded at the top of
                // the comment. We surface the resolved account here so
                // admins can see at a glance who's being claimed without
                // scanning the comment, and strip the prefix from the
                // visible comment text.
                var visibleComment = value.Comment ?? "";
                // The claimed winner is read only on replay reports in the winner_claim category.
                // A comment that carries no uuid keeps its full text and shows no winner label.
                if (value.Type == "replay_report" && value.Category == "winner_claim")
                {
                    var claimedUuid = ExtractClaimedWinnerUuid(visibleComment);
                    if (!string.IsNullOrEmpty(claimedUuid))
                    {
                        claimedWinnerLabel.Visibility = Visibility.Visible;
                        claimedWinner.Visibility = Visibility.Visible;
                        claimedWinner.Player = ResolvePlayer(claimedUuid);
                        visibleComment = StripClaimedWinnerPrefix(visibleComment);
                    }
                    else
                    {
                        claimedWinnerLabel.Visibility = Visibility.Collapsed;
                        claimedWinner.Visibility = Visibility.Collapsed;
                    }
                }
                else
                {
                    claimedWinnerLabel.Visibility = Visibility.Collapsed;
                    claimedWinner.Visibility = Visibility.Collapsed;
                }

                // For a winner claim this is the comment with the uuid prefix removed. The raw
                // comment is still read again by OnShouldShowClaimedWinnerProfile.
                comment.Text = visibleComment;
                // The async loaders below are started but not awaited. Each one checks afterwards
                // that the editor still shows the same report id before it writes to the UI. Keep
                // that check in any new loader, because this setter runs again after every action.
                ShowAppealedBansAsync(value);
                RenderEvidence(value);
                RenderGameChatAsync(value);
                RenderAttachments(value);
                LoadEmbeddedTargetEditors(value);

                // Open is derived two ways. When Status is empty, the Resolved flag decides:
                // Resolved false means open. Otherwise only the exact status "open" counts. For
                // example, Status "" with Resolved false is open, while Status
                // "information_requested" is not open even though Resolved is false.
                var isOpen = string.IsNullOrEmpty(value.Status) ? !value.Resolved : value.Status == "open";
                // A report waiting on the reporter is still actionable from
                // this side: it can be dismissed or handled.
                var awaitingReporter = value.Status == "information_requested";
                // Dismiss and Mark Handled cover both open reports and reports waiting on the
                // reporter. Request Info below uses isOpen alone, so a report already waiting on
                // an answer cannot be asked a second question.
                var actionable = isOpen || awaitingReporter;
                var archived = value.IsArchived;
                // Archived reports cannot be actioned, the only thing left is
                // to restore them. A report mid round trip cannot be asked a
                // second question while the first is unanswered.
                dismissButton.Visibility = actionable && !archived ? Visibility.Visible : Visibility.Collapsed;
                markHandledButton.Visibility = actionable && !archived ? Visibility.Visible : Visibility.Collapsed;
                requestInfoButton.Visibility = isOpen && !archived ? Visibility.Visible : Visibility.Collapsed;
                reopenButton.Content = awaitingReporter ? "BACK TO OPEN" : "REOPEN";
                // Reopen appears for every report that is not open, and that includes
                // information_requested. In that case the label reads BACK TO OPEN, because the
                // report is only being taken off hold, not reopened after a close.
                reopenButton.Visibility = !isOpen && !archived ? Visibility.Visible : Visibility.Collapsed;

                // A featured_appeal can be accepted, which adds the player's
                // Twitch channel. A declined appeal is simply marked handled.
                acceptAppealButton.Visibility = actionable && !archived && value.Type == "featured_appeal"
                    ? Visibility.Visible : Visibility.Collapsed;

                // A ban appeal can be accepted by an admin who may edit
                // accounts and outranks the appellant.
                acceptBanAppealButton.Visibility = actionable && !archived
                    && value.Type == "ban_appeal"
                    && AuthManager.CurentUser.SystemPermissions.EditAccounts
                    && QuabeVio.Shared.Data.Accounts.AdminRanks.OutranksForManagement(
                        AuthManager.CurentUser.GetAdminRank(), AppellantRank(value))
                    ? Visibility.Visible : Visibility.Collapsed;

                // A workshop access request can be
                // accepted, which grants workshop_access to the account in
                // one click so the player can publish to the workshop on
                // their next sign-in.
                acceptWorkshopRequestButton.Visibility = actionable && !archived
                    && QuabeVio.Shared.Data.Reports.ReportQueue.IsWorkshopRequest(value)
                    ? Visibility.Visible : Visibility.Collapsed;

                // Archive is available on player and replay reports, on
                // feedback and on reports without a type, so a report that is
                // noise can be taken out of the queue without closing it.
                var canArchive = value.Type == "player_report"
                              || value.Type == "replay_report"
                              || value.Type == "feedback"
                              || string.IsNullOrEmpty(value.Type);
                archiveButton.Visibility = canArchive ? Visibility.Visible : Visibility.Collapsed;
                // Archive and restore change only IsArchived. The status, and so isOpen, stays the
                // same.
                archiveButton.Content = value.IsArchived ? "RESTORE TO QUEUE" : "ARCHIVE";
                archiveButton.ToolTip = value.IsArchived
                    ? "Put this back in the admin queue. Its status does not change."
                    : "Take this out of the admin queue without closing it. The reporter is not told, " +
                      "and the status stays as it is.";

                // The history is rebuilt in full on every render. The actions list is appended to
                // before each re-assignment of FieldValue, so a new action appears at the bottom
                // straight away.
                history.Children.Clear();
                foreach (var action in value.Actions)
                {
                    history.Children.Add(new ReportHistoryItemEditor() { FieldValue = action });
                }
                RenderInfoRequestState(value);
            }
        }

        // Where an open question stands: the deadline while the reporter has
        // not answered, and the question with the reporter's replies once
        // they have.
        void RenderInfoRequestState(ReportInfo value)
        {
            // This is a local factory for the lines in the "new info" box. strong sets SemiBold,
            // muted sets 0.7 opacity, and bottom is the spacing after the line.
            TextBlock Line(string text, double size, bool strong, bool muted, double bottom)
            {
                var t = new TextBlock
                {
                    Text = text,
                    FontSize = size,
                    TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(0, 0, 0, bottom)
                };
                if (strong) t.FontWeight = FontWeights.SemiBold;
                if (muted) t.Opacity = 0.7;
                return t;
            }

            // A value of 0 or less means no reply deadline is running. The notice appears only on
            // player and replay reports.
            var deadline = ReportQueue.InfoReplyDueMs(value);
            var playerReport = ReportQueue.IsPlayerReport(value) || ReportQueue.IsReplayReport(value);
            infoDeadline.Visibility = deadline > 0 && playerReport ? Visibility.Visible : Visibility.Collapsed;
            if (deadline > 0 && playerReport)
            {
                infoDeadline.Text = "Waiting on the reporter. Closes by itself on " +
                    DateTimeOffset.FromUnixTimeMilliseconds(deadline).LocalDateTime.ToString("yyyy-MM-dd HH:mm") +
                    " if they do not reply.";
            }

            newInfoHost.Children.Clear();
            var answered = ReportQueue.NewInfoFromReporter(value);
            newInfoBox.Visibility = answered != null ? Visibility.Visible : Visibility.Collapsed;
            // When nothing has come back from the reporter, the box is hidden and left empty. It
            // was cleared above, so an earlier report's replies cannot remain.
            if (answered == null) return;

            var (question, replies) = answered.Value;
            var heading = Line("NEW INFO FROM THE REPORTER", 13, true, false, 8);
            heading.SetResourceReference(TextBlock.ForegroundProperty, "GoldBrush");
            newInfoHost.Children.Add(heading);

            var questionText = ReportActionAuthor.BodyOf(question);
            newInfoHost.Children.Add(Line("Admin asked · " +
                DateTimeOffset.FromUnixTimeMilliseconds(question.Date).LocalDateTime.ToString("yyyy-MM-dd HH:mm"),
                12, false, true, 2));
            // An empty question body gets a placeholder, so the heading is never followed by a
            // blank line.
            newInfoHost.Children.Add(Line(questionText.Length > 0 ? questionText : "(no question text was written)",
                13, false, false, 10));

            foreach (var reply in replies)
            {
                newInfoHost.Children.Add(Line("Reporter answered · " +
                    DateTimeOffset.FromUnixTimeMilliseconds(reply.Date).LocalDateTime.ToString("yyyy-MM-dd HH:mm"),
                    12, false, true, 2));
                // Replies go in read-only text boxes so the admin can select and copy what the
                // reporter wrote.
                var box = new TextBox
                {
                    Text = ReportActionAuthor.BodyOf(reply),
                    IsReadOnly = true,
                    TextWrapping = TextWrapping.Wrap,
                    FontSize = 15,
                    Padding = new Thickness(8),
                    Margin = new Thickness(0, 0, 0, 8),
                    HorizontalAlignment = HorizontalAlignment.Stretch,
                };
                newInfoHost.Children.Add(box);
            }
        }

        /// <summary>
        /// This holds the id of the report whose match timeline is already loaded. FieldValue is
        /// reassigned after every action on the same report, so this cache stops the timeline from
        /// being rebuilt and fetched again on each of those renders. It is cleared whenever the
        /// section hides, so opening a dodging report again reloads it.
        /// </summary>
        string _matchesForReport = "";

        public ReportInfoEditor()
        {
            InitializeComponent();
            issuingPlayer.OnShouldShowPlayerProfile = OnShouldShowIssuingPlayerProfile;
            accusedPlayer.OnShouldShowPlayerProfile = OnShouldShowAccusedPlayerProfile;
            claimedWinner.OnShouldShowPlayerProfile = OnShouldShowClaimedWinnerProfile;
        }

        static PlayerAccountPublicInfo ResolvePlayer(string uuid) => AdminLabels.PublicInfoOf(uuid);

        private static string ExtractClaimedWinnerUuid(string comment) => WinnerClaimComment.ExtractUuid(comment);
        private static string StripClaimedWinnerPrefix(string comment) => WinnerClaimComment.StripPrefix(comment);

        private void OnShouldShowIssuingPlayerProfile(MiniPlayerLabel playerLabel)
        {
            JumpToPlayerProfile(FieldValue.CreatorAccountUuid);
        }

        private void OnShouldShowAccusedPlayerProfile(MiniPlayerLabel playerLabel)
        {
            JumpToPlayerProfile(FieldValue.ReferencedObjectId);
        }


        // Player label on a winner-claim replay report points at the CLAIMED
        // winner (useful intel: someone is disputing the recorded result).
        // Click label to jump to the Player Accounts tab and select that
        // account. UUID lives embedded at the top of the comment rather than
        // in ReferencedObjectId (which still points at the replay).
        private void OnShouldShowClaimedWinnerProfile(MiniPlayerLabel playerLabel)
        {
            JumpToPlayerProfile(ExtractClaimedWinnerUuid(FieldValue.Comment));
        }

        // Shared profile-jump used by the three player labels on a report
        // detail (opener / accused / claimed winner). Skips silently when
        // the uuid is blank or the player can't be found in the in-memory
        // accounts list.
        private static void JumpToPlayerProfile(string uuid)
        {
            // A blank uuid does nothing. This covers reports with no creator and winner claims
            // with no readable uuid.
            if (string.IsNullOrEmpty(uuid)) return;
            // The jump only works while the main mission-control page is in view and the Players
            // page exists. Otherwise the click does nothing.
            if (MainWindow.Instance.content.Child is MissionControlPage && MissionControlPage.PlayersPage != null)
            {
                var index = QuabeVio.MissionControl.Database.AccountDatabase.IndexOfUuid(uuid);
                // A uuid that is not in the in-memory account list leaves the current page as it
                // is, and no navigation happens.
                if (index == -1) return;
                MissionControlPage.NavigateTo("PLAYERS");
                MissionControlPage.PlayersPage.accounts.SelectedEntryIndex = index;
            }
        }

        async void LoadEmbeddedTargetEditors(ReportInfo value)
        {
            // Reset the suspend button visibility every time the editor re-renders.
            // Only player reports on a known account get a Suspend button attached;
            // every other path hides it so a stale enabled state can't carry over
            // from a previously-rendered player report.
            suspendPlayerButton.Visibility = Visibility.Collapsed;
            // Same pattern for Warn.
            warnPlayerButton.Visibility = Visibility.Collapsed;

            if (value.Type == "player_report")
            {
                reportedPlayerSection.Visibility = Visibility.Visible;
                reportedReplaySection.Visibility = Visibility.Collapsed;
                // Only an account found in the cache gets the editor. Its full
                // detail is fetched before it is bound.
                var resolved = QuabeVio.MissionControl.Database.AccountDatabase.ByUuid(value.ReferencedObjectId);
                // A missing account comes back with an empty Uuid, not as null, so the empty Uuid
                // is the "not found" test.
                var hasAccount = !string.IsNullOrEmpty(resolved.Uuid);
                reportedPlayerEditor.Visibility = hasAccount ? Visibility.Visible : Visibility.Collapsed;
                // Save and Suspend stay hidden until the full account has loaded.
                savePlayerButton.Visibility = Visibility.Collapsed;
                // Suspend is already collapsed at the top of this method. The only place it is
                // shown is after the full account has loaded, below.
                suspendPlayerButton.Visibility = Visibility.Collapsed;
                reportedPlayerMissingLabel.Visibility = hasAccount ? Visibility.Collapsed : Visibility.Visible;
                if (hasAccount)
                {
                    var full = await QuabeVio.MissionControl.Database.AccountDatabase.EnsureFullDetail(resolved.Uuid);
                    // Guard against the editor having moved to another report while we awaited.
                    if (FieldValue.Id != value.Id) return;
                    reportedPlayerEditor.FieldValue = full;
                    // Warn is only offered while the report is still in the
                    // queue and not archived.
                    savePlayerButton.Visibility = Visibility.Visible;
                    suspendPlayerButton.Visibility = Visibility.Visible;
                    // Save and Suspend show for any loaded account. Warn shows only while the
                    // report is in the queue, because warning ends in closing the report.
                    warnPlayerButton.Visibility = ReportQueue.InQueue(value) && !value.IsArchived
                        ? Visibility.Visible : Visibility.Collapsed;
                }
            }
            else if (value.Type == "replay_report")
            {
                reportedPlayerSection.Visibility = Visibility.Collapsed;
                reportedReplaySection.Visibility = Visibility.Visible;
                // Only a replay found in the cache gets the editor. Its full
                // detail is fetched before it is bound.
                var idx = QuabeVio.MissionControl.Database.ReplayDatabase.Replays.FindIndex(x => x.ReplayId == value.ReferencedObjectId);
                var hasReplay = idx >= 0;
                reportedReplayEditor.Visibility = hasReplay ? Visibility.Visible : Visibility.Collapsed;
                saveReplayButton.Visibility = hasReplay ? Visibility.Visible : Visibility.Collapsed;
                // "Save Replay + Close Report" only makes sense while the
                // report is genuinely open.
                var isOpenReport = string.IsNullOrEmpty(value.Status) ? !value.Resolved : value.Status == "open";
                saveReplayAndCloseButton.Visibility = hasReplay && isOpenReport ? Visibility.Visible : Visibility.Collapsed;
                // A replay counts as finalized as soon as any player is marked winner. The pill
                // uses the cached list copy here, and is drawn again from the full detail once
                // that has loaded.
                var alreadyFinalized = hasReplay && QuabeVio.MissionControl.Database.ReplayDatabase.Replays[idx].Players != null &&
                    QuabeVio.MissionControl.Database.ReplayDatabase.Replays[idx].Players.Any(p => p.IsWinner);
                var alreadyInvalidated = hasReplay && !QuabeVio.MissionControl.Database.ReplayDatabase.Replays[idx].IsValid;
                ApplyReplayStatePill(
                    hasReplay,
                    finalized: alreadyFinalized,
                    invalidated: alreadyInvalidated,
                    replay: hasReplay ? QuabeVio.MissionControl.Database.ReplayDatabase.Replays[idx] : null);
                // The two actions that change a recorded game are only
                // reachable once the report is genuinely open.
                var actionableFrame = hasReplay && isOpenReport;
                finalizeAndCloseButton.Visibility = actionableFrame ? Visibility.Visible : Visibility.Collapsed;
                invalidateAndCloseButton.Visibility = actionableFrame ? Visibility.Visible : Visibility.Collapsed;
                // A replay that is already finalized or invalidated keeps its button visible but
                // disabled, and the tooltip explains why.
                finalizeAndCloseButton.IsEnabled = actionableFrame && !alreadyFinalized;
                invalidateAndCloseButton.IsEnabled = actionableFrame && !alreadyInvalidated;
                finalizeAndCloseButton.ToolTip = alreadyFinalized
                    ? "Replay is already finalized."
                    : alreadyInvalidated
                        ? "Save current edits + close the report. Replay stays invalidated unless you toggle Valid in the replay editor first."
                        : "Save replay edits, mark replay finalized, close the report with a 'replay finalized' note to the reporter (Card 7nRYRGHm)";
                invalidateAndCloseButton.ToolTip = alreadyInvalidated
                    ? "Replay is already invalidated."
                    : "Soft-delete the replay (hidden from players, skipped by ladder), close the report with a 'replay invalidated' note to the reporter (Card 7nRYRGHm)";
                reportedReplayMissingLabel.Visibility = hasReplay ? Visibility.Collapsed : Visibility.Visible;
                // All four stay hidden until the full replay detail has
                // loaded; HydrateAndBindReplayAsync shows them again.
                saveReplayButton.Visibility = Visibility.Collapsed;
                saveReplayAndCloseButton.Visibility = Visibility.Collapsed;
                finalizeAndCloseButton.Visibility = Visibility.Collapsed;
                invalidateAndCloseButton.Visibility = Visibility.Collapsed;
                if (hasReplay)
                {
                    var rid = value.ReferencedObjectId;
                    // This call is not awaited. It has its own report-id guard against a switch
                    // during the load.
                    HydrateAndBindReplayAsync(rid, value.Id, isOpenReport, actionableFrame);
                    // Warn is offered when the game has players who can be warned.
                    warnPlayerButton.Visibility =
                        ReportQueue.InQueue(value)
                        && !value.IsArchived
                        && WarnCandidates(QuabeVio.MissionControl.Database.ReplayDatabase.Replays[idx]).Count > 0
                        ? Visibility.Visible : Visibility.Collapsed;
                }
            }
            else
            {
                reportedPlayerSection.Visibility = Visibility.Collapsed;
                reportedReplaySection.Visibility = Visibility.Collapsed;
            }
        }

        async System.Threading.Tasks.Task ShowAppealedBansAsync(ReportInfo value)
        {
            appealedBanHost.Children.Clear();
            var isBanAppeal = value.Type == "ban_appeal";
            appealedBanLabel.Visibility = isBanAppeal ? Visibility.Visible : Visibility.Collapsed;
            appealedBanHost.Visibility = isBanAppeal ? Visibility.Visible : Visibility.Collapsed;
            if (!isBanAppeal) return;
            appealedBanHost.Children.Add(BanLine("Loading the ban...", 13, 0.7));
            try
            {
                var bans = await QuabeVio.Shared.API.ReportsApi.GetAppealedBans(
                    QuabeVio.MissionControl.Logic.AuthManager.CurentUser.AuthInfo(), value.Id);
                // The id is compared after the await so that an earlier report's bans are not
                // shown under a newer report.
                if (_fieldValue.Id != value.Id) return; // Opened a different report while waiting.
                appealedBanHost.Children.Clear();
                // The heading is plural only when more than one ban comes back.
                appealedBanLabel.Text = bans.Count > 1 ? "BANS BEING APPEALED" : "BAN BEING APPEALED";
                if (bans.Count == 0)
                {
                    appealedBanHost.Children.Add(BanLine(
                        "No ban on record for this player. If they still cannot sign in, check their account for an old-style suspension.",
                        13, 0.85));
                    return;
                }
                foreach (var ban in bans)
                    appealedBanHost.Children.Add(AppealedBanCard(ban));
            }
            catch
            {
                // The same guard applies on failure, so an error from an old request does not
                // replace a newer report's bans.
                if (_fieldValue.Id != value.Id) return;
                appealedBanHost.Children.Clear();
                appealedBanHost.Children.Add(BanLine("Could not load the ban. Reopen the appeal to try again.", 13, 0.85));
            }
        }

        static System.Windows.FrameworkElement AppealedBanCard(QuabeVio.Shared.Data.Moderation.AppealedBan b)
        {
            var s = b.Sanction;
            var panel = new StackPanel();
            // Permanent bans show no expiry. A ban that has expired or been lifted shows only its
            // end date, without the "time left" part.
            var lifetime = s.IsPermanent ? "PERMANENT" : "UNTIL " + LocalTime(s.ExpiresAt) + (b.StillActive ? " (" + TimeLeft(s.ExpiresAt) + ")" : "");
            // A clan-war arena id takes priority over kind and scope. The arena name is used when
            // there is one, and the id otherwise, both in upper case.
            var what = !string.IsNullOrEmpty(b.ClanWarArenaId)
                ? "CLAN WARS BAN IN " + ((string.IsNullOrEmpty(b.ClanWarArenaName) ? b.ClanWarArenaId : b.ClanWarArenaName).ToUpperInvariant())
                : s.Kind == "timeout"
                    ? (s.Scope == "arena" ? "ARENA TIMEOUT" : "MATCHMAKING TIMEOUT")
                    : (s.Scope == "arena" ? "ARENA BAN" : "WHOLE APP");
            panel.Children.Add(new TextBlock
            {
                Text = what + " · " + lifetime + (b.StillActive ? "" : " · NO LONGER ACTIVE"),
                FontSize = 14,
                FontWeight = FontWeights.SemiBold,
                TextWrapping = TextWrapping.Wrap,
                Foreground = new SolidColorBrush(b.StillActive ? Color.FromRgb(0xFF, 0xCB, 0xCB) : Colors.White)
            });
            // Who issued it, and when. Older bans have no name, so we still
            // show the date rather than a gap.
            var issuedLine = s.IssuedBy == "system"
                ? "Issued automatically on " + LocalTime(s.IssuedAt)
                : !string.IsNullOrEmpty(b.IssuedByName)
                    ? "Issued by " + b.IssuedByName + " on " + LocalTime(s.IssuedAt)
                    : "Issued on " + LocalTime(s.IssuedAt) + ". Who issued it was not recorded.";
            panel.Children.Add(BanLine(issuedLine, 13, 0.9));
            if (!b.StillActive)
            {
                panel.Children.Add(BanLine(
                    b.LiftedAt > 0
                        ? "Lifted" + (string.IsNullOrEmpty(b.LiftedByName) ? "" : " by " + b.LiftedByName) + " on " + LocalTime(b.LiftedAt)
                        : "Ran out on " + LocalTime(s.ExpiresAt),
                    13, 0.9));
            }
            panel.Children.Add(BanLine("Reason shown to the player: " + (string.IsNullOrEmpty(s.ReasonText) ? "none given" : s.ReasonText), 13, 1.0, 6));
            if (!string.IsNullOrEmpty(s.AdminComment))
                panel.Children.Add(BanLine("Private note: " + s.AdminComment, 13, 0.85));
            // Null subjects are treated as an empty list. "ip" is reworded for the reader, and
            // other subjects are shown as they are.
            var subjects = (b.Subjects ?? new List<string>()).Select(x => x == "ip" ? "IP address" : x).ToList();
            if (subjects.Count > 0)
                panel.Children.Add(BanLine("Covers: " + string.Join(", ", subjects), 13, 0.85));
            // The flag and the note say what the lift button can and cannot do.
            if (b.ViaSharedIdentity)
            {
                var who = string.IsNullOrEmpty(b.BannedAccountName) ? "another account" : b.BannedAccountName;
                panel.Children.Add(new TextBlock
                {
                    Text = "Not banned on their own account. They are blocked because they share an IP address or device with " + who + ", who was banned.",
                    FontSize = 13,
                    TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(0, 6, 0, 0),
                    Foreground = new SolidColorBrush(Color.FromRgb(0xF0, 0xAD, 0x4E))
                });
            }
            // The note that unban cannot lift this ban is shown only while the shared-identity ban
            // is still in force.
            if (b.ViaSharedIdentity && b.StillActive)
                panel.Children.Add(BanLine(
                    "ACCEPT & UNBAN does not lift this ban: it is on the shared IP address or device, not on their account. Lift it from the banned account.",
                    13, 0.9, 6));
            if (b.OtherActiveBans > 0)
            {
                // "too" is added only when the appealed ban is itself an active ban on their own
                // account, which the unban would also lift.
                var also = b.StillActive && !b.ViaSharedIdentity ? " too" : "";
                panel.Children.Add(BanLine(
                    b.OtherActiveBans == 1
                        ? "They have one other active ban on their account. ACCEPT & UNBAN lifts that one" + also + "."
                        : "They have " + b.OtherActiveBans + " other active bans on their account. ACCEPT & UNBAN lifts those" + also + ".",
                    13, 0.9, 6));
            }
            var sourceIds = s.SourceReportIds ?? new List<string>();
            if (sourceIds.Count > 0)
            {
                // A ban issued directly from a report normally carries that
                // report's id. One that does not is an older ban, so the
                // nearest match is a strong guess rather than a fact, and the
                // label says so.
                var heading = s.SourceReportsDerived
                    ? (sourceIds.Count == 1 ? "PROBABLY ISSUED FROM THIS REPORT (the same admin closed it right after the ban)"
                                            : "PROBABLY ISSUED FROM THESE REPORTS (the same admin closed them right after the ban)")
                    : (sourceIds.Count == 1 ? "ISSUED FROM A PLAYER REPORT" : "ISSUED FROM " + sourceIds.Count + " PLAYER REPORTS");
                panel.Children.Add(new TextBlock
                {
                    Text = heading,
                    FontSize = 12,
                    FontWeight = FontWeights.SemiBold,
                    TextWrapping = TextWrapping.Wrap,
                    Foreground = new SolidColorBrush(Color.FromArgb(255, 0xFF, 0xCB, 0xCB)),
                    Margin = new Thickness(0, 10, 0, 0)
                });
                foreach (var sourceId in sourceIds)
                {
                    var source = QuabeVio.MissionControl.Database.ReportsDatabase.Reports.FirstOrDefault(r => r.Id == sourceId);
                    // A source report that is not in the local cache comes back with an empty Id
                    // and is skipped, so the heading can list more reports than there are cards.
                    if (string.IsNullOrEmpty(source.Id)) continue;
                    var card = ReportSummaryCard.Build(source);
                    card.Margin = new Thickness(0, 8, 0, 0);
                    panel.Children.Add(card);
                }
            }
            var border = new Border() { Child = panel, Padding = new Thickness(12), Margin = new Thickness(0, 0, 0, 8), CornerRadius = new CornerRadius(6), BorderThickness = new Thickness(2) };
            border.Background = new SolidColorBrush(b.StillActive ? Color.FromArgb(0x33, 0xF9, 0x5B, 0x5B) : Color.FromArgb(0x14, 0xFF, 0xFF, 0xFF));
            border.BorderBrush = new SolidColorBrush(b.StillActive ? Color.FromRgb(0xF9, 0x5B, 0x5B) : Color.FromArgb(0x40, 0xFF, 0xFF, 0xFF));
            return border;
        }

        static TextBlock BanLine(string text, double size, double opacity, double top = 2)
        {
            return new TextBlock { Text = text, FontSize = size, Opacity = opacity, Foreground = Brushes.White, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, top, 0, 0) };
        }

        static string LocalTime(long ms) => DateTimeOffset.FromUnixTimeMilliseconds(ms).LocalDateTime.ToString("yyyy-MM-dd HH:mm");

        static string TimeLeft(long untilMs)
        {
            var d = DateTimeOffset.FromUnixTimeMilliseconds(untilMs) - DateTimeOffset.UtcNow;
            // Days are used from 1.5 days upward, and hours from 1.5 hours upward. Math.Round
            // rounds halves to even, so 36 hours gives "2 days left" and 60 hours also gives "2
            // days left". Below 1.5 hours the result is in minutes, with a floor of 1, so a time
            // already past still reads "1 minutes left".
            if (d.TotalDays >= 1.5) return ((int)Math.Round(d.TotalDays)) + " days left";
            if (d.TotalHours >= 1.5) return ((int)Math.Round(d.TotalHours)) + " hours left";
            return Math.Max(1, (int)Math.Round(d.TotalMinutes)) + " minutes left";
        }

        void ShowReportMatches(ReportInfo value)
        {
            // Matches load for player reports in a dodging category. For
            // every other report the section stays collapsed.
            var show = value.Type == "player_report" && ReportCategories.IsDodgingCategory(value.Category ?? "");
            reportMatchesSection.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
            if (!show)
            {
                reportMatchesHost.Children.Clear();
                _matchesForReport = "";
                return;
            }

            // The same report is being shown again, so the existing timeline stays as it is.
            if (_matchesForReport == value.Id) return;
            _matchesForReport = value.Id;
            reportMatchesHost.Children.Clear();
            // When the report was filed by the system reporter, the same timeline is titled as a
            // dodge verdict.
            reportMatchesTitle.Text = SystemReporter.Is(value.CreatorAccountUuid ?? "") ? "DODGE VERDICT" : "MATCHES AROUND THIS REPORT";
            // Capture the id now. The value could be a different report by the
            // time this closure runs, and the timeline must always load for the
            // report whose section this is.
            var reportId = value.Id;
            var timeline = new MatchTimelinePanel(
                () => QuabeVio.Shared.API.MatchesApi.GetForReport(
                    QuabeVio.MissionControl.Logic.AuthManager.CurentUser.AuthInfo(), reportId),
                openIncidents: true);
            reportMatchesHost.Children.Add(timeline);
            timeline.Reload();
        }

        // When a report is about a replay, the moderator
        // shouldn't have to switch tabs to inspect or fix the replay, so the
        // inline editor shows it with the same Save button as the Replays tab.
        // Hydrate the full detail (players included) before binding for the
        // inline editor. The list endpoint doesn't ship players, so editing
        // winners from the inline editor would silently lose players unless
        // we populate them from the detail endpoint first.
        async System.Threading.Tasks.Task HydrateAndBindReplayAsync(string replayId, string reportId, bool isOpenReport, bool actionableFrame)
        {
            // EnsureFullDetail refreshes the cached entry. That is why the index is looked up
            // again afterwards and not reused from the caller.
            await QuabeVio.MissionControl.Database.ReplayDatabase.EnsureFullDetail(replayId);
            // Guard: the user may have expanded a different report while we awaited.
            if (FieldValue.Id != reportId) return;
            var idx = QuabeVio.MissionControl.Database.ReplayDatabase.Replays.FindIndex(x => x.ReplayId == replayId);
            // The replay can drop out of the cache while the detail loads. In that case the editor
            // stays unbound and the buttons stay hidden.
            if (idx < 0) return;
            var replay = QuabeVio.MissionControl.Database.ReplayDatabase.Replays[idx];
            reportedReplayEditor.FieldValue = replay;
            ApplyReplayStatePill(
                           true,
                           finalized: replay.Players != null && replay.Players.Any(p => p.IsWinner),
                           invalidated: !replay.IsValid,
                           // Clan war games show their own state.
                           clanWar: QuabeVio.MissionControl.Database.ReplayDatabase.ClanWarState(replay),
                           replay: replay);
            // A dodge record holds a game somebody is saying never happened,
            // so none of the buttons that would accept the result or close
            // the case belong on it.
            var dodge = replay.IsDodgeRecord();
            // A dodge record never gets Save, Save+Close, Finalize or Invalidate. This overrides
            // the open-report checks passed in.
            saveReplayButton.Visibility = dodge ? Visibility.Collapsed : Visibility.Visible;
            saveReplayAndCloseButton.Visibility = !dodge && isOpenReport ? Visibility.Visible : Visibility.Collapsed;
            finalizeAndCloseButton.Visibility = !dodge && actionableFrame ? Visibility.Visible : Visibility.Collapsed;
            invalidateAndCloseButton.Visibility = !dodge && actionableFrame ? Visibility.Visible : Visibility.Collapsed;
        }

        void ApplyReplayStatePill(bool exists, bool finalized, bool invalidated, string clanWar = "", QuabeVio.Shared.Data.Replays.ReplayInfo? replay = null)
        {
            if (!exists)
            {
                replayStatePill.Visibility = Visibility.Collapsed;
                return;
            }
            replayStatePill.Visibility = Visibility.Visible;
            replayStatePill.BorderThickness = new Thickness(1);
            // The reason a record is on this page wins over a generic one.
            var dodge = replay != null ? QuabeVio.Shared.Data.Replays.ReplayDodgeStatus.AdminPill((QuabeVio.Shared.Data.Replays.ReplayInfo)replay) : "";
            if (dodge != "")
            {
                // replay can only be null here if AdminPill returned text for it. The dodge string
                // is empty whenever replay is null, so .Value is only reached on a value that is
                // present.
                var colour = replay.Value.DodgeRuling == "accidental"
                    ? Color.FromRgb(124, 192, 96)
                    : Color.FromRgb(224, 108, 108);
                replayStatePillText.Text = dodge;
                replayStatePillText.Foreground = new SolidColorBrush(colour);
                // The fill uses alpha 51 (about 20%) and the border uses alpha 102 (about 40%) of
                // the text colour. Every branch below follows the same scheme.
                replayStatePill.Background = new SolidColorBrush(Color.FromArgb(51, colour.R, colour.G, colour.B));
                replayStatePill.BorderBrush = new SolidColorBrush(Color.FromArgb(102, colour.R, colour.G, colour.B));
            }
            else if (clanWar != "")
            {
                // "counts" shows as green, "struck" as red, and any other non-empty value shows as
                // amber "not recorded".
                replayStatePillText.Text = clanWar == "counts" ? "CLAN WAR · COUNTS" : clanWar == "struck" ? "CLAN WAR · STRUCK" : "CLAN WAR · NOT RECORDED";
                var colour = clanWar == "counts" ? Color.FromRgb(124, 192, 96) : clanWar == "struck" ? Color.FromRgb(224, 108, 108) : Color.FromRgb(229, 177, 77);
                replayStatePillText.Foreground = new SolidColorBrush(colour);
                replayStatePill.Background = new SolidColorBrush(Color.FromArgb(51, colour.R, colour.G, colour.B));
                replayStatePill.BorderBrush = new SolidColorBrush(Color.FromArgb(102, colour.R, colour.G, colour.B));
            }
            else if (invalidated)
            {
                replayStatePillText.Text = "INVALIDATED";
                replayStatePillText.Foreground = new SolidColorBrush(Color.FromRgb(224, 108, 108));
                replayStatePill.Background = new SolidColorBrush(Color.FromArgb(51, 224, 108, 108));
                replayStatePill.BorderBrush = new SolidColorBrush(Color.FromArgb(102, 224, 108, 108));
            }
            else if (finalized)
            {
                replayStatePillText.Text = "FINALIZED";
                replayStatePillText.Foreground = new SolidColorBrush(Color.FromRgb(124, 192, 96));
                replayStatePill.Background = new SolidColorBrush(Color.FromArgb(51, 124, 192, 96));
                replayStatePill.BorderBrush = new SolidColorBrush(Color.FromArgb(102, 124, 192, 96));
            }
            else
            {
                replayStatePillText.Text = "PENDING";
                replayStatePillText.Foreground = new SolidColorBrush(Color.FromRgb(229, 177, 77));
                replayStatePill.Background = new SolidColorBrush(Color.FromArgb(51, 229, 177, 77));
                replayStatePill.BorderBrush = new SolidColorBrush(Color.FromArgb(102, 229, 177, 77));
            }
        }

        async void OnSavePlayer(object sender, RoutedEventArgs e)
        {
            var popup = new LoadingPopup();
            PopupVisualizer.ShowPopup(popup);
            try { await QuabeVio.MissionControl.Database.AccountDatabase.UpdateAccount(reportedPlayerEditor.FieldValue); }
            catch (Exception ex) { AdminUi.Error("The player was not saved.", ex); }
            MissionControlPage.PlayersPage?.accounts.UpdateVirtualizer(true, false, true);
            popup.Dismiss();
        }

        async void OnSaveReplay(object sender, RoutedEventArgs e)
        {
            // A tournament game is refused here with its own message rather
            // than failing on save.
            if (reportedReplayEditor.RefuseTournamentGame()) return;

            var popup = new LoadingPopup();
            PopupVisualizer.ShowPopup(popup);
            string error;
            try { error = await QuabeVio.MissionControl.Database.ReplayDatabase.UpdateReplay(reportedReplayEditor.FieldValue); }
            catch (Exception ex) { error = ex.Message; }
            // The replay lists are refreshed even after a refused save, so they show what the
            // server now holds.
            if (error != "")
            {
                PopupVisualizer.ShowPopup(new MessagePopup("NOT CHANGED", error, isError: true));
            }
            MissionControlPage.ReplaysPage?.replays.UpdateVirtualizer(true, false, true);
            MissionControlPage.ReplayReportsPage?.reports.UpdateVirtualizer(true, false, true);
            popup.Dismiss();
        }

        // One-click combined save + close report for
        // replay reports, typically used when the replay turns out to be
        // valid and the result is correct, so the admin doesn't need to save
        // and then come back to close.
        void OnSaveReplayAndCloseReport(object sender, RoutedEventArgs e)
        {
            // A tournament game is refused here with its own message rather
            // than failing on save.
            if (reportedReplayEditor.RefuseTournamentGame()) return;

            PopupVisualizer.ShowPopup(
                new TextInputPopup(
                    "SAVE REPLAY + CLOSE REPORT",
                    "Describe what you did to resolve this report. (visible to the reporter)",
                    "REPLY",
                    "CONFIRM",
                    "CANCEL",
                    useTextBox: true,
                    textBoxPlaceholder: "Describe what you did. The reporter sees this."),
                result =>
                {
                    var loading = new LoadingPopup();
                    PopupVisualizer.ShowPopup(loading);
                    var replayToSave = reportedReplayEditor.FieldValue;
                    // The action, status and Resolved flag are changed on the local copy, and the
                    // result is rendered before the save has run. If the save fails, the editor
                    // still shows the report as handled until it is loaded again.
                    _fieldValue.Actions.Add(new ReportInfoActionRecord(
                        new DateTimeOffset(DateTime.Now).ToUnixTimeMilliseconds(),
                        AuthManager.CurentUser.Uuid,
                        "[handled] " + result[0]));
                    _fieldValue.Status = "handled";
                    _fieldValue.Resolved = true;
                    FieldValue = _fieldValue;
                    // The report is captured on the UI thread before Task.Run, so the background
                    // save writes this exact version.
                    var reportToSave = FieldValue;
                    Task.Run(async () =>
                    {
                        // Ordered and gated: the replay is saved first, and
                        // the report is saved only if that save committed.
                        var error = await RunCloseReportSequence(
                            () => QuabeVio.MissionControl.Database.ReplayDatabase.UpdateReplay(replayToSave),
                            () => QuabeVio.MissionControl.Database.ReportsDatabase.UpdateReport(reportToSave),
                            "save the replay");
                        // Task.Run completes off the UI thread, so every popup and refresh goes
                        // back through the Dispatcher.
                        Dispatcher.Invoke(() =>
                        {
                            loading.Dismiss();
                            if (error != null)
                            {
                                PopupVisualizer.ShowPopup(new MessagePopup("ACTION FAILED", error, isError: true));
                                return;
                            }
                            MissionControlPage.ReplaysPage?.replays.UpdateVirtualizer(true, false, true);
                            MissionControlPage.QueueChanged();
                            // The case offer comes only after both writes have committed. Any
                            // error returns before this point.
                            OfferCloseCase(reportToSave, "follow_replay", result[0]);
                        });
                    });
                },
                null);
        }

        // One-click combined finalize-replay + close
        // report. Saves the replay, then closes the report with the
        // "handled" status and a standard note attached. An optional
        // text input lets the admin add detail for the reporter.
        void OnFinalizeReplayAndCloseReport(object sender, RoutedEventArgs e)
        {
            // A tournament game is refused here with its own message rather
            // than failing on save.
            if (reportedReplayEditor.RefuseTournamentGame()) return;

            PopupVisualizer.ShowPopup(
                new TextInputPopup(
                    "FINALIZE REPLAY + CLOSE REPORT",
                    "Optional note to the reporter explaining what was finalized.",
                    "NOTE",
                    "CONFIRM",
                    "CANCEL",
                    useTextBox: false),
                result =>
                {
                    var loading = new LoadingPopup();
                    PopupVisualizer.ShowPopup(loading);

                    var replayToSave = reportedReplayEditor.FieldValue;
                    // A missing result array or a null first entry both become an empty note, and
                    // the standard sentence is then used alone.
                    var note = (result != null && result.Length > 0 ? result[0] : "") ?? "";
                    var body = string.IsNullOrWhiteSpace(note)
                        ? "[finalized] Replay reviewed and finalized as-is."
                        : "[finalized] Replay reviewed and finalized as-is. " + note;
                    _fieldValue.Actions.Add(new ReportInfoActionRecord(
                        new DateTimeOffset(DateTime.Now).ToUnixTimeMilliseconds(),
                        AuthManager.CurentUser.Uuid,
                        body));
                    _fieldValue.Status = "handled";
                    _fieldValue.Resolved = true;
                    FieldValue = _fieldValue;
                    var reportToSave = FieldValue;
                    Task.Run(async () =>
                    {
                        // Ordered and gated: save the replay first, then save
                        // the report only if that save committed.
                        var error = await RunCloseReportSequence(
                            () => QuabeVio.MissionControl.Database.ReplayDatabase.UpdateReplay(replayToSave),
                            () => QuabeVio.MissionControl.Database.ReportsDatabase.UpdateReport(reportToSave),
                            "finalize the replay");
                        Dispatcher.Invoke(() =>
                        {
                            loading.Dismiss();
                            if (error != null)
                            {
                                PopupVisualizer.ShowPopup(new MessagePopup("ACTION FAILED", error, isError: true));
                                return;
                            }
                            MissionControlPage.ReplaysPage?.replays.UpdateVirtualizer(true, false, true);
                            MissionControlPage.QueueChanged();
                            OfferCloseCase(reportToSave, "follow_replay", note);
                        });
                    });
                },
                null);
        }

        // A replay with broken data can be marked invalid and
        // the report closed in one click. The replay is invalidated through
        // ReplayDatabase.InvalidateReplay before the report is saved.
        void OnInvalidateReplayAndCloseReport(object sender, RoutedEventArgs e)
        {
            PopupVisualizer.ShowPopup(
                new TextInputPopup(
                    "INVALIDATE REPLAY + CLOSE REPORT",
                    "Optional note to the reporter explaining why the replay was invalidated.",
                    "NOTE",
                    "CONFIRM",
                    "CANCEL",
                    useTextBox: false),
                result =>
                {
                    var loading = new LoadingPopup();
                    PopupVisualizer.ShowPopup(loading);
                    // Only the replay id is sent. Invalidation does not save any unsaved edits in
                    // the inline replay editor.
                    var replayId = reportedReplayEditor.FieldValue.ReplayId;
                    var note = (result != null && result.Length > 0 ? result[0] : "") ?? "";
                    var body = string.IsNullOrWhiteSpace(note)
                        ? "[invalidated] Replay invalidated, hidden from players and skipped by ladder."
                        : "[invalidated] Replay invalidated, hidden from players and skipped by ladder. " + note;
                    _fieldValue.Actions.Add(new ReportInfoActionRecord(
                        new DateTimeOffset(DateTime.Now).ToUnixTimeMilliseconds(),
                        AuthManager.CurentUser.Uuid,
                        body));
                    _fieldValue.Status = "handled";
                    _fieldValue.Resolved = true;
                    FieldValue = _fieldValue;
                    var reportToSave = FieldValue;
                    Task.Run(async () =>
                    {
                        // Ordered and gated: invalidate the replay first,
                        // then save the report only if that call succeeded.
                        var error = await RunCloseReportSequence(
                            () => QuabeVio.MissionControl.Database.ReplayDatabase.InvalidateReplay(replayId),
                            () => QuabeVio.MissionControl.Database.ReportsDatabase.UpdateReport(reportToSave),
                            "invalidate the replay");
                        Dispatcher.Invoke(() =>
                        {
                            loading.Dismiss();
                            if (error != null)
                            {
                                PopupVisualizer.ShowPopup(new MessagePopup("ACTION FAILED", error, isError: true));
                                return;
                            }
                            MissionControlPage.ReplaysPage?.replays.UpdateVirtualizer(true, false, true);
                            MissionControlPage.QueueChanged();
                            OfferCloseCase(reportToSave, "follow_replay", note);
                        });
                    });
                },
                null);
        }

        void OnDismiss(object sender, RoutedEventArgs e)
        {
            PromptAndApply("DISMISS REPORT", "Why are you dismissing this report? (visible to the reporter)", "dismissed");
        }

        // Shared body for the close-report combos. The replay step runs
        // first; the report is only saved if it succeeded, and either failure
        // comes back as a message for the admin.
        static async System.Threading.Tasks.Task<string> RunCloseReportSequence(
            System.Func<System.Threading.Tasks.Task<string>> replayStep,
            System.Func<System.Threading.Tasks.Task<bool>> reportStep,
            string replayStepName)
        {
            try
            {
                // An empty string or null from the replay step means success. Any other text is
                // the server's refusal, and the report write is skipped.
                var saveError = await replayStep();
                if (!string.IsNullOrEmpty(saveError))
                {
                    return $"Couldn't {replayStepName}:\n{saveError}\n\nThe report was not closed.";
                }
            }
            catch (Exception ex)
            {
                return $"Couldn't {replayStepName}:\n{ex.Message}\n\nThe report was not closed.";
            }
            try
            {
                if (!await reportStep())
                {
                    return "The replay step succeeded, but couldn't close the report.\n\nReopen the report and close it manually.";
                }
            }
            catch (Exception ex)
            {
                // By this point the replay change has committed and cannot be undone from here, so
                // the message tells the admin to close the report by hand.
                return $"The replay step succeeded, but couldn't close the report:\n{ex.Message}\n\nReopen the report and close it manually.";
            }
            // null is the success signal that the callers test for.
            return null;
        }

        // Featured streamer appeal: Accept adds the player's Twitch channel to
        // Featured Streamers (or notes it is already there) and closes the appeal.
        async void OnAcceptAppeal(object sender, RoutedEventArgs e)
        {
            var report = _fieldValue;
            if (report.Type != "featured_appeal") return;

            var player = QuabeVio.MissionControl.Database.AccountDatabase.ByUuid(report.CreatorAccountUuid ?? "");
            var displayName = !string.IsNullOrEmpty(player.Uuid) ? player.DisplayName : "(unknown)";
            // The channel named in the appeal comes first. The channel on the account is used only
            // when the comment has none and the account exists.
            var channel = ExtractAppealTwitchChannel(report.Comment ?? "");
            if (string.IsNullOrEmpty(channel) && !string.IsNullOrEmpty(player.Uuid))
            {
                channel = (player.TwitchChannel ?? "").Trim();
            }
            // Channels are trimmed and lower-cased before the lookup. The match is also
            // case-insensitive, so "Foo " and "foo" count as the same channel.
            channel = (channel ?? "").Trim().ToLowerInvariant();
            if (string.IsNullOrEmpty(channel))
            {
                PopupVisualizer.ShowPopup(new MessagePopup("NO TWITCH CHANNEL",
                    "Couldn't find a Twitch channel for this player on either the appeal or their account. Set one and retry, or use MARK HANDLED with a manual reason.", isError: false));
                return;
            }

            var popup = new LoadingPopup();
            PopupVisualizer.ShowPopup(popup);

            // The streamer list is reloaded before the duplicate check, so a channel added
            // elsewhere since the last load is not added a second time.
            await QuabeVio.MissionControl.Database.FeaturedStreamersDatabase.Reload();
            var existing = QuabeVio.MissionControl.Database.FeaturedStreamersDatabase.Streamers
                .FirstOrDefault(s => string.Equals((s.TwitchChannel ?? "").Trim(), channel, StringComparison.OrdinalIgnoreCase));

            string actionNote;
            // A default entry with an empty Id means no match was found.
            if (!string.IsNullOrEmpty(existing.Id))
            {
                actionNote = "[handled] Approved, already on Featured Streamers (twitch.tv/" + existing.TwitchChannel + ").";
            }
            else
            {
                var saved = await QuabeVio.MissionControl.Database.FeaturedStreamersDatabase.Save(
                    new QuabeVio.Shared.Data.Streamers.FeaturedStreamer
                    {
                        Id = "",
                        DisplayName = displayName,
                        TwitchChannel = channel,
                        Game = "",
                        Note = "",
                    });
                // A null save result leaves the report untouched and open, because no action has
                // been appended yet.
                if (saved == null)
                {
                    popup.Dismiss();
                    PopupVisualizer.ShowPopup(new MessagePopup("ADD FAILED",
                        "Couldn't add the streamer. The appeal is still open, try again or fall back to MARK HANDLED.", isError: false));
                    return;
                }
                actionNote = "[handled] Approved, added to Featured Streamers (twitch.tv/" + saved.Value.TwitchChannel + ").";
            }

            _fieldValue.Actions.Add(new ReportInfoActionRecord(
                new DateTimeOffset(DateTime.Now).ToUnixTimeMilliseconds(),
                AuthManager.CurentUser.Uuid,
                actionNote));
            _fieldValue.Status = "handled";
            _fieldValue.Resolved = true;
            var savedReport = _fieldValue;

            await QuabeVio.MissionControl.Database.ReportsDatabase.UpdateReport(savedReport);
            Dispatcher.Invoke(() =>
            {
                FieldValue = savedReport;
                MissionControlPage.QueueChanged();
                popup.Dismiss();
            });
        }

        // The rank of whoever is being appealed, read from their account. If the
        // account is somehow gone this is 0 (a plain player).
        static QuabeVio.Shared.Data.Accounts.AdminRank AppellantRank(ReportInfo report)
        {
            var account = QuabeVio.MissionControl.Database.AccountDatabase.ByUuid(report.CreatorAccountUuid ?? "");
            // A missing account is treated as the Standard rank. The outrank check then behaves as
            // it would for a plain player.
            return !string.IsNullOrEmpty(account.Uuid) ? account.GetAdminRank() : QuabeVio.Shared.Data.Accounts.AdminRank.Standard;
        }

        // Accepting asks the server to lift the appellant's sanctions, then
        // records the ruling on the report and marks it handled.
        async void OnAcceptBanAppeal(object sender, RoutedEventArgs e)
        {
            var report = _fieldValue;
            if (report.Type != "ban_appeal") return;
            // The unban goes to the creator of the appeal, who is the banned player, not to the
            // referenced object.
            var uuid = report.CreatorAccountUuid ?? "";
            if (string.IsNullOrEmpty(QuabeVio.MissionControl.Database.AccountDatabase.ByUuid(uuid).Uuid))
            {
                PopupVisualizer.ShowPopup(new MessagePopup("PLAYER NOT FOUND",
                    "Couldn't load the reporter's account. The appeal can still be marked handled with MARK HANDLED.", false));
                return;
            }
            var loading = new LoadingPopup();
            PopupVisualizer.ShowPopup(loading);

            QuabeVio.Shared.Data.Moderation.BanAppealAcceptOutcome outcome;
            try
            {
                outcome = await QuabeVio.Shared.API.ManagementApi.AcceptBanAppeal(
                    QuabeVio.MissionControl.Logic.AuthManager.CurentUser.AuthInfo(), uuid, report.Id ?? "");
            }
            catch (Exception ex)
            {
                Dispatcher.Invoke(() =>
                {
                    loading.Dismiss();
                    PopupVisualizer.ShowPopup(new MessagePopup("COULD NOT REACH THE SERVER",
                        "The appeal was NOT accepted and this player is still suspended. Nothing was changed. " + ex.Message, false));
                });
                return;
            }
            // The server returns what happened; the report record is written
            // here.
            if (!outcome.AccountFound)
            {
                Dispatcher.Invoke(() =>
                {
                    loading.Dismiss();
                    PopupVisualizer.ShowPopup(new MessagePopup("NOTHING WAS LIFTED",
                        !string.IsNullOrEmpty(outcome.ResidualBlock) ? outcome.ResidualBlock :
                            "The server could not act on this account, so the suspension is unchanged and the appeal has been left open. Check the player still exists, then try again.", false));
                });
                return;
            }
            // The note records how many active sanctions the server reported lifting. This can be
            // 0 when nothing was active.
            var note = "[handled] Appeal accepted, " + outcome.RowsLifted + " active sanction(s) lifted.";
            _fieldValue.Actions.Add(new ReportInfoActionRecord(
                new DateTimeOffset(DateTime.Now).ToUnixTimeMilliseconds(),
                AuthManager.CurentUser.Uuid,
                note));
            _fieldValue.Status = "handled";
            _fieldValue.Resolved = true;
            var savedReport = _fieldValue;
            // The report is saved only after the server has confirmed the unban. A failure above
            // leaves the report as it was.
            await QuabeVio.MissionControl.Database.ReportsDatabase.UpdateReport(savedReport);
            Dispatcher.Invoke(() =>
            {
                FieldValue = savedReport;
                MissionControlPage.QueueChanged();
                loading.Dismiss();
                // A ban by IP address or device can still leave them blocked.
                // The server says so, and it is shown here rather than
                // reporting a clean success.
                if (!string.IsNullOrEmpty(outcome.ResidualBlock))
                {
                    PopupVisualizer.ShowPopup(new MessagePopup("STILL BLOCKED",
                        "The appeal is accepted and this player's own ban was lifted, but they still cannot sign in. " +
                        outcome.ResidualBlock, false));
                }
            });
        }

        static string ExtractAppealTwitchChannel(string comment) => FeaturedAppealComment.ExtractTwitchChannel(comment);

        // Account access request. Asks the server to
        // grant workshop access for the account the request names, then
        // marks the request handled.
        async void OnAcceptWorkshopRequest(object sender, RoutedEventArgs e)
        {
            var report = _fieldValue;
            if (!ReportQueue.IsWorkshopRequest(report)) return;

            // Send whichever uuid is still attached to the request.
            var uuid = !string.IsNullOrEmpty(report.ReferencedObjectId)
                ? report.ReferencedObjectId
                : (report.CreatorAccountUuid ?? "");
            if (string.IsNullOrEmpty(uuid))
            {
                PopupVisualizer.ShowPopup(new MessagePopup("NO ACCOUNT ON THIS REQUEST",
                    "This request does not name an account, so nothing could be granted. It has been left open.", false));
                return;
            }

            var loading = new LoadingPopup();
            PopupVisualizer.ShowPopup(loading);

            QuabeVio.Shared.Data.Moderation.WorkshopAccessGrantOutcome outcome;
            try
            {
                outcome = await QuabeVio.Shared.API.ManagementApi.AcceptWorkshopRequest(
                    QuabeVio.MissionControl.Logic.AuthManager.CurentUser.AuthInfo(), uuid, report.Id, "");
            }
            catch (Exception ex)
            {
                Dispatcher.Invoke(() =>
                {
                    loading.Dismiss();
                    PopupVisualizer.ShowPopup(new MessagePopup("COULD NOT REACH THE SERVER",
                        "The request was NOT accepted and nothing was granted. " + ex.Message, false));
                });
                return;
            }

            // A request that is not granted stays open, and no action is appended.
            if (!outcome.Granted)
            {
                Dispatcher.Invoke(() =>
                {
                    loading.Dismiss();
                    PopupVisualizer.ShowPopup(new MessagePopup("NOTHING WAS GRANTED",
                        "This account still has no workshop access, so the request has been left open. " +
                        (string.IsNullOrEmpty(outcome.FailureReason) ? "Check the account still exists, then try again." : outcome.FailureReason), false));
                });
                return;
            }

            _fieldValue.Actions.Add(new ReportInfoActionRecord(
                new DateTimeOffset(DateTime.Now).ToUnixTimeMilliseconds(),
                AuthManager.CurentUser.Uuid,
                "[handled] Approved. Your account can publish to the workshop now, so open Workshop Studio and sign in."));
            _fieldValue.Status = "handled";
            _fieldValue.Resolved = true;
            var savedReport = _fieldValue;

            Dispatcher.Invoke(() =>
            {
                FieldValue = savedReport;
                MissionControlPage.QueueChanged();
                loading.Dismiss();
                // AlreadyHad still counts as a grant. The request closes either way, and the admin
                // is told that nothing changed.
                if (outcome.AlreadyHad)
                {
                    PopupVisualizer.ShowPopup(new MessagePopup("ALREADY HAD ACCESS",
                        "That account already had workshop access, so nothing changed. The request is closed.", false));
                }
            });
        }

        void OnMarkHandled(object sender, RoutedEventArgs e)
        {
            // Feedback does not use the plain reason prompt. Marking it handled goes through the
            // popup that also files a card.
            if (_fieldValue.Type == "feedback")
            {
                ShowAcceptFeedbackPopup();
                return;
            }
            PromptAndApply("MARK REPORT HANDLED", "Describe what action you took. (visible to the reporter)", "handled");
        }

        void ShowAcceptFeedbackPopup()
        {
            var reporterName = ResolvePlayer(_fieldValue.CreatorAccountUuid).DisplayName;
            var body = _fieldValue.Comment ?? "";
            PopupVisualizer.ShowPopup(new QuabeVio.MissionControl.Elements.Popups.FeedbackAcceptPopup(reporterName, body),
                result =>
                {
                    var reply = (result != null && result.Length > 0 ? result[0] : "") ?? "";
                    // The second popup field is optional context for the card. Missing entries
                    // become empty strings.
                    var trelloContext = (result != null && result.Length > 1 ? result[1] : "") ?? "";
                    var loading = new LoadingPopup();
                    PopupVisualizer.ShowPopup(loading);

                    // This is the report the popup was opened for. The writes below go to this
                    // copy, and the Dispatcher callbacks read it through the closure.
                    var savedReport = _fieldValue;
                    Task.Run(async () =>
                    {
                        var title = DeriveTrelloCardTitle(body, trelloContext, reply);
                        var desc = BuildTrelloDescription(reporterName, body, reply, trelloContext);
                        var shortUrl = await QuabeVio.MissionControl.Logic.TrelloApi.CreateCard(
                            QuabeVio.MissionControl.Logic.AuthManager.CurentUser.AuthInfo(),
                            title,
                            desc);

                        var actionBody = string.IsNullOrWhiteSpace(reply) ? "[handled] Accepted." : "[handled] " + reply;
                        // The report is closed even when the card could not be created. The action
                        // text then records that the card failed, not a link.
                        if (!string.IsNullOrEmpty(shortUrl))
                        {
                            actionBody += "\nTrello: " + shortUrl;
                        }
                        else
                        {
                            actionBody += "\n(Trello create failed, check server config / logs.)";
                        }

                        Dispatcher.Invoke(() =>
                        {
                            savedReport.Actions.Add(new ReportInfoActionRecord(
                                new DateTimeOffset(DateTime.Now).ToUnixTimeMilliseconds(),
                                AuthManager.CurentUser.Uuid,
                                actionBody));
                            savedReport.Status = "handled";
                            savedReport.Resolved = true;
                        });
                        try { await QuabeVio.MissionControl.Database.ReportsDatabase.UpdateReport(savedReport); }
                        catch (Exception ex) { Dispatcher.Invoke(() => AdminUi.Error("The report was not saved.", ex)); }

                        Dispatcher.Invoke(() =>
                        {
                            if (_fieldValue.Id == savedReport.Id) FieldValue = savedReport;
                            MissionControlPage.QueueChanged();
                            loading.Dismiss();
                            if (string.IsNullOrEmpty(shortUrl))
                            {
                                PopupVisualizer.ShowPopup(new MessagePopup("TRELLO CREATE FAILED",
                                    "The feedback was marked handled, but the Trello card could not be created. Check that OBTENO_TRELLO_KEY / OBTENO_TRELLO_TOKEN / OBTENO_TRELLO_TODO_LIST_ID are set on the server, then create the card by hand if needed.",
                                    isError: false));
                            }
                        });
                    });
                },
                null);
        }

        static string DeriveTrelloCardTitle(string feedbackBody, string trelloContext, string reply)
        {
            // The title comes from the admin context if there is any, then the reply, then the
            // feedback itself.
            var titleSource = !string.IsNullOrWhiteSpace(trelloContext)
                ? trelloContext
                : !string.IsNullOrWhiteSpace(reply) ? reply : feedbackBody;
            titleSource ??= "";
            // The title is the first line that is not blank, trimmed. If every source is blank, a
            // fixed title is used.
            var firstLine = titleSource.Split('\n').FirstOrDefault(l => !string.IsNullOrWhiteSpace(l))?.Trim() ?? "Player feedback";
            // Long titles are cut to 80 characters in all. For example, a 100-character line
            // becomes its first 77 characters plus "...".
            if (firstLine.Length > 80) firstLine = firstLine[..77] + "...";
            return firstLine;
        }

        static string BuildTrelloDescription(string reporterName, string feedbackBody, string reply, string trelloContext)
        {
            var desc = new System.Text.StringBuilder();
            desc.Append($"**Feedback from {reporterName}:**\n\n{feedbackBody}");
            if (!string.IsNullOrWhiteSpace(reply))
            {
                desc.Append($"\n\n---\n\n**Reply sent to reporter:**\n\n{reply}");
            }
            if (!string.IsNullOrWhiteSpace(trelloContext))
            {
                desc.Append($"\n\n---\n\n**Admin context:**\n\n{trelloContext}");
            }
            else if (string.IsNullOrWhiteSpace(reply))
            {
                desc.Append("\n\n---\n\n_(no admin context provided)_");
            }
            return desc.ToString();
        }

        void OnReopen(object sender, RoutedEventArgs e)
        {
            PromptAndApply("REOPEN REPORT", "Why are you reopening this report?", "open");
        }

        // Archive / restore. A visibility toggle, not a
        // status transition - the report keeps its status and its actions.
        // Once the server accepts, the cached copy is shown again so the
        // button label reflects the new state.
        async void OnToggleArchived(object sender, RoutedEventArgs e)
        {
            var reportId = _fieldValue.Id;
            // A report with no id has nothing to send to the server.
            if (string.IsNullOrEmpty(reportId)) return;
            var next = !_fieldValue.IsArchived;
            var loading = new LoadingPopup();
            PopupVisualizer.ShowPopup(loading);
            // The button flips the current state. The local copy is not changed until the server
            // accepts.
            var okFromServer = await QuabeVio.MissionControl.Database.ReportsDatabase.SetArchived(reportId, next);
            loading.Dismiss();
            if (!okFromServer)
            {
                PopupVisualizer.ShowPopup(new MessagePopup("ACTION FAILED",
                    "The server did not accept the change. Refresh the reports tab and try again.", true));
                return;
            }
            var idx = QuabeVio.MissionControl.Database.ReportsDatabase.Reports.FindIndex(x => x.Id == reportId);
            if (idx >= 0)
            {
                // The editor re-renders from the cached copy, which now carries the new archived
                // flag and the new button label. If the report has left the cache, the old view
                // stays.
                FieldValue = QuabeVio.MissionControl.Database.ReportsDatabase.Reports[idx];
            }
            MissionControlPage.QueueChanged();
        }

        void OnRequestMoreInfo(object sender, RoutedEventArgs e)
        {
            // This does NOT close the report. It is put on hold with the
            // status information_requested, so the reporter's reply lands on
            // the same report.
            PopupVisualizer.ShowPopup(
                new TextInputPopup(
                    "REQUEST MORE INFO",
                    "What additional information do you need from the reporter? (visible to them)",
                    "REQUEST",
                    "CONFIRM",
                    "CANCEL",
                    useTextBox: true,
                    textBoxPlaceholder: "Say what you need from them. They see this, and an empty request tells them nothing."),
                result =>
                {
                    var loading = new LoadingPopup();
                    PopupVisualizer.ShowPopup(loading);
                    // Request Info keeps Resolved false on purpose, so the report stays in the
                    // actionable set while the reporter is asked.
                    _fieldValue.Actions.Add(new ReportInfoActionRecord(
                        new DateTimeOffset(DateTime.Now).ToUnixTimeMilliseconds(),
                        AuthManager.CurentUser.Uuid,
                        "[info requested] " + result[0]));
                    _fieldValue.Status = "information_requested";
                    _fieldValue.Resolved = false;
                    FieldValue = _fieldValue;
                    var fieldValue = FieldValue;
                    Task.Run(async () =>
                    {
                        try { await QuabeVio.MissionControl.Database.ReportsDatabase.UpdateReport(fieldValue); }
                        catch (Exception ex) { Dispatcher.Invoke(() => AdminUi.Error("The report was not saved.", ex)); }
                        Dispatcher.Invoke(() =>
                        {
                            MissionControlPage.QueueChanged();
                            loading.Dismiss();
                        });
                    });
                },
                null);
        }

        void OnSuspendPlayerFromReport(object sender, RoutedEventArgs e)
        {
            // Re-host the Suspend popup from the editor inside this report.
            // Same popup as the Players tab, so one action, one dialog.
            var player = reportedPlayerEditor.FieldValue;
            if (string.IsNullOrEmpty(player.Uuid)) return;

            var recordsDesc = (player.LoginRecords ?? new List<QuabeVio.Shared.Data.Accounts.PlayerAccountLoginRecord>());
            // The IP and device are taken from the newest login record that has one, checked
            // separately. Either can come from a different login, and either is an empty string
            // when none exists.
            var lastIp = recordsDesc.Where(r => !string.IsNullOrEmpty(r.IpAddress)).OrderByDescending(r => r.Date).Select(r => r.IpAddress).FirstOrDefault() ?? "";
            var lastDev = recordsDesc.Where(r => !string.IsNullOrEmpty(r.DeviceId)).OrderByDescending(r => r.Date).Select(r => r.DeviceId).FirstOrDefault() ?? "";

            var anchor = _fieldValue;
            var others = OpenSiblingIds(anchor);
            // A null close text means the report is not in the queue, so no close option is passed
            // to the popup.
            var closeText = ReportQueue.InQueue(anchor)
                ? (others.Count == 0
                    ? "ALSO MARK THIS REPORT HANDLED"
                    : "ALSO MARK THIS AND " + others.Count + " OTHER OPEN REPORT" + (others.Count == 1 ? "" : "S") + " ON THIS PLAYER HANDLED")
                : null;

            var popup = new QuabeVio.MissionControl.Elements.Popups.SuspendPlayerPopup();
            // The anchor report comes first in the id list, followed by the other open reports on
            // the same player.
            popup.Configure(player, lastIp, lastDev, closeText, new List<string> { anchor.Id }.Concat(others).ToList());
            PopupVisualizer.ShowPopup(popup, _ =>
            {
                if (popup.SubmittedResult is { } result)
                {
                    reportedPlayerEditor.FieldValue = result.UpdatedAccount;
                    // Reports are closed only when the admin asked for it and the sanction
                    // returned a group id. The close then links to that sanction.
                    if (result.CloseReports && !string.IsNullOrEmpty(result.SanctionGroupId))
                    {
                        // The popup only sends the sanction; closing the
                        // reports is a separate write, so the penalty stands
                        // whatever happens to the close afterwards.
                        CloseReportsAfterSanction(anchor, others, result.SanctionGroupId);
                    }
                    else if (closeText != null)
                    {
                        // Named rather than left to say "Done", so the admin
                        // sees the report was not closed.
                        QuabeVio.MissionControl.Logic.AdminUi.Toast(
                            "Sanction applied. The report is still open.",
                            QuabeVio.MissionControl.Logic.AdminUi.ToastKind.Info);
                    }
                    else
                    {
                        QuabeVio.MissionControl.Logic.AdminUi.Toast(
                            "Sanction applied.",
                            QuabeVio.MissionControl.Logic.AdminUi.ToastKind.Success);
                    }
                    if (result.InvalidatedReplayCount > 0)
                    {
                        PopupVisualizer.ShowPopup(new MessagePopup("REPLAYS INVALIDATED",
                            $"Soft-invalidated {result.InvalidatedReplayCount} replays this player participated in. Ladder recalculations have been queued for the affected arenas/gamemodes.",
                            isError: true));
                    }
                }
            }, null);
        }

        // The players in a game who a warning can be aimed at. Observers and
        // entries without a real account uuid are left out.
        static List<(string Uuid, string Label)> WarnCandidates(QuabeVio.Shared.Data.Replays.ReplayInfo replay)
        {
            if (replay.Players == null) return new List<(string, string)>();
            // Observers are dropped, and so are entries whose uuid is not a valid GUID, so there
            // is never an empty or placeholder target. Players repeated across entries collapse to
            // their first entry.
            return replay.Players
                .Where(p => !p.IsObserver && Guid.TryParse(p.PlayerAccountUuid, out _))
                .GroupBy(p => p.PlayerAccountUuid)
                .Select(g => g.First())
                .Select(p =>
                {
                    var name = QuabeVio.MissionControl.Database.AccountDatabase.ByUuid(p.PlayerAccountUuid).DisplayName;
                    // The current account name is preferred. If it is missing, the name recorded
                    // in the replay is used, and "(deleted account)" is the last fallback.
                    return (p.PlayerAccountUuid, (string.IsNullOrEmpty(name) ? (string.IsNullOrEmpty(p.DisplayName) ? "(deleted account)" : p.DisplayName) : name) + "  ·  team " + p.Team);
                })
                .ToList();
        }

        // From a report about a player or about a replay: warn the player
        // and close the case, in one write, together with the other open
        // reports about the same thing.
        void OnWarnPlayerFromReport(object sender, RoutedEventArgs e)
        {
            var anchor = _fieldValue;
            // A report that has left the queue cannot be warned from, even if the button is still
            // on screen.
            if (!ReportQueue.InQueue(anchor)) return;
            var isGame = ReportQueue.NormalisedType(anchor) == "replay_report";
            var player = reportedPlayerEditor.FieldValue;

            var popup = new QuabeVio.MissionControl.Elements.Popups.WarnPlayerPopup();
            var others = OpenSiblingIds(anchor);
            // A game can have several human players in it, and the right one
            // to warn is the one who did the thing. Offer the list, rather
            // than warning all of them or nobody.
            if (isGame)
            {
                var replayIndex = QuabeVio.MissionControl.Database.ReplayDatabase.Replays.FindIndex(x => x.ReplayId == anchor.ReferencedObjectId);
                var candidates = replayIndex >= 0 ? WarnCandidates(QuabeVio.MissionControl.Database.ReplayDatabase.Replays[replayIndex]) : new List<(string Uuid, string Label)>();
                // A game with no one who can be warned opens no popup at all.
                if (candidates.Count == 0) return;
                // The count passed is the total number of reports that will close, which is the
                // anchor plus its open siblings.
                popup.ConfigureForGame(candidates, anchor.Id, others.Count + 1);
            }
            else
            {
                if (string.IsNullOrEmpty(player.Uuid)) return;
                popup.Configure(player.DisplayName, anchor.Id, others.Count + 1);
            }

            PopupVisualizer.ShowPopup(popup, delegate(string[] result)
            {
                if (result == null || result.Length == 0 || string.IsNullOrWhiteSpace(result[0])) return;
                var warning = result[0];
                var warnTarget = isGame ? popup.SelectedTarget : "";
                // A game warning with no chosen player is dropped here and never reaches the
                // server.
                if (isGame && warnTarget == "") return;
                // The button is blocked while the write runs, so a second click cannot send a
                // second request.
                warnPlayerButton.IsHitTestVisible = false;
                warnPlayerButton.Opacity = 0.4;
                Task.Run(async () =>
                {
                    (int Closed, string Error) outcome;
                    try
                    {
                        outcome = await QuabeVio.MissionControl.Database.ReportsDatabase.WarnAndClose(
                            anchor.Id, others, warning, warnTarget);
                    }
                    catch
                    {
                        // A thrown call becomes Closed -1 with code "network". That code has no
                        // case of its own in WarnErrorText, so it falls to the default message,
                        // which tells the admin it is safe to retry.
                        outcome = (-1, "network");
                    }
                    Dispatcher.Invoke(() =>
                    {
                        warnPlayerButton.IsHitTestVisible = true;
                        warnPlayerButton.Opacity = 1;
                        MissionControlPage.QueueChanged();
                        // The other reports on this account have closed too,
                        // so their cards must go from their own panels.
                        if (!isGame) reportedPlayerEditor?.RebuildReportsAgainstSection(anchor.ReferencedObjectId);
                        var idx = QuabeVio.MissionControl.Database.ReportsDatabase.Reports.FindIndex(x => x.Id == anchor.Id);
                        // The refreshed copy is bound only if the editor still shows the anchor
                        // report.
                        if (idx >= 0 && _fieldValue.Id == anchor.Id) FieldValue = QuabeVio.MissionControl.Database.ReportsDatabase.Reports[idx];
                        if (outcome.Closed > 0)
                        {
                            QuabeVio.MissionControl.Logic.AdminUi.Toast(
                                "Warning sent. " + (outcome.Closed == 1 ? "The report was" : outcome.Closed + " reports were") + " marked handled.",
                                QuabeVio.MissionControl.Logic.AdminUi.ToastKind.Success);
                            if (!isGame)
                            {
                                // The warning now shows on the player's
                                // account, so refresh that section in place.
                                reportedPlayerEditor?.RefreshAdminMessages();
                            }
                        }
                        else
                        {
                            QuabeVio.MissionControl.Logic.AdminUi.Toast(WarnErrorText(outcome.Error),
                                QuabeVio.MissionControl.Logic.AdminUi.ToastKind.Error);
                        }
                    });
                });
            }, null);
        }

        // What the admin sees when the warning did not close. Each of these
        // tells them what, if anything, was saved, because retrying is the
        // right next step for most of them and the text decides whether they
        // do.
        static string WarnErrorText(string code)
        {
            switch (code)
            {
                case "empty_warning":
                    return "Write the warning first. Nothing was sent.";
                case "warning_too_long":
                    return "The warning is longer than 2000 characters. Nothing was sent.";
                case "already_closed":
                    return "Someone else already closed this report. No warning was sent.";
                case "not_a_player_case":
                    return "Only a report about a player or a game can end in a warning.";
                case "pick_a_player":
                    return "Choose which player from the game gets the warning. Nothing was sent.";
                case "not_in_this_game":
                    return "That player did not play in this game. Nothing was sent.";
                case "not_in_your_scope":
                    return "That player is outside the arenas you manage. Nothing was sent.";
                case "replay_not_found":
                    return "The game for this report is no longer stored. Nothing was sent.";
                case "warning_sent_reports_open":
                    return "The warning was sent, but the report did not close. Warn again to close it: the player will not get it twice.";
                case "report_not_found":
                    return "The report was not found, so no warning was sent.";
                default:
                    return "The server did not answer. Trying again is safe: the player will not get the warning twice.";
            }
        }

        // The other reports about the very same thing, and only while
        // they are still waiting for one. Never a finished one, this is
        // a bulk action and it does not get to reopen or re-close work
        // somebody else already did.
        static List<string> OpenSiblingIds(ReportInfo anchor)
        {
            var type = ReportQueue.NormalisedType(anchor);
            // Without a referenced object there is nothing to match on.
            if (string.IsNullOrEmpty(anchor.ReferencedObjectId)) return new List<string>();
            return QuabeVio.MissionControl.Database.ReportsDatabase.Reports
                .Where(r => r.Id != anchor.Id
                         && ReportQueue.NormalisedType(r) == type
                         && r.ReferencedObjectId == anchor.ReferencedObjectId
                         && ReportQueue.InQueue(r))
                .Select(r => r.Id)
                .ToList();
        }

        // Closes the case after a sanction. The penalty is already recorded
        // on the account, so a report that refuses to close is a question for
        // the admin, not a reason to roll the sanction back.
        void CloseReportsAfterSanction(ReportInfo anchor, List<string> others, string groupId)
        {
            Task.Run(async () =>
            {
                int closed;
                try
                {
                    // "sanctioned", no note and the sanction group id go in one write for the
                    // anchor and all its siblings.
                    closed = await QuabeVio.MissionControl.Database.ReportsDatabase.CloseCase(anchor.Id, "sanctioned", others, "", groupId);
                }
                catch
                {
                    // -1 means the call itself failed, 0 means everything was already closed, and
                    // a positive number is how many reports were closed. The toasts below follow
                    // that split.
                    closed = -1;
                }
                Dispatcher.Invoke(() =>
                {
                    MissionControlPage.QueueChanged();
                    // The other reports on this account have closed too,
                    // so their cards must go from their own panels.
                    reportedPlayerEditor?.RebuildReportsAgainstSection(anchor.ReferencedObjectId);
                    // CloseCase writes the refreshed copies to the cache. Pull
                    // the anchor across if it is what is on screen.
                    var idx = QuabeVio.MissionControl.Database.ReportsDatabase.Reports.FindIndex(x => x.Id == anchor.Id);
                    if (idx >= 0 && _fieldValue.Id == anchor.Id) FieldValue = QuabeVio.MissionControl.Database.ReportsDatabase.Reports[idx];

                    if (closed > 0)
                    {
                        QuabeVio.MissionControl.Logic.AdminUi.Toast(
                            "Sanction applied. " + (closed == 1 ? "The report was" : closed + " reports were") + " marked handled.",
                            QuabeVio.MissionControl.Logic.AdminUi.ToastKind.Success);
                        return;
                    }
                    if (closed == 0)
                    {
                        QuabeVio.MissionControl.Logic.AdminUi.Toast(
                            "Sanction applied. The report was already closed by someone else.",
                            QuabeVio.MissionControl.Logic.AdminUi.ToastKind.Info);
                        return;
                    }
                    QuabeVio.MissionControl.Logic.AdminUi.Toast(
                        "Sanction applied, but the report was not closed. Mark it handled by hand.",
                        QuabeVio.MissionControl.Logic.AdminUi.ToastKind.Error);
                });
            });
        }

        // Called after the anchor has been saved. Offers to close the
        // admin's other reports about the same thing with the same
        // ruling, so the other reporters get a decision too. A
        // confirmation, not a silent batch, since this writes a note to
        // whoever reported and there may be a good reason one was left
        // open.
        void OfferCloseCase(ReportInfo anchor, string verb, string note)
        {
            var type = ReportQueue.NormalisedType(anchor);
            // Only player and replay reports are grouped by the thing they
            // are about.
            if (type != "replay_report"
             && type != "player_report") return;
            if (string.IsNullOrEmpty(anchor.ReferencedObjectId)) return;
            // Following the replay only means something on a replay report;
            // a player report falls back to handled.
            if (verb == "follow_replay" && type != "replay_report")
            {
                // A player report has no replay to follow, so the ruling is passed on as a plain
                // "handled".
                verb = "handled";
            }

            var others = OpenSiblingIds(anchor);
            // With no open siblings there is nothing to ask, so no popup is shown.
            if (others.Count == 0) return;

            var subject = type == "replay_report" ? "game" : "player";
            var count = others.Count == 1 ? "There is 1 other open report on this " + subject + "." : "There are " + others.Count + " other open reports on this " + subject + ".";
            var line = verb == "follow_replay"
                ? " Close them with the same ruling? Each reporter is told what happened to their own report, and a winner claim that named the other side is told it was not upheld."
                : verb == "dismissed" ? " Dismiss them too, with the same note? Each reporter is notified."
                : " Mark them handled too, with the same note? Each reporter is notified.";

            PopupVisualizer.ShowPopup(
                new ConfirmPopup("CLOSE THE OTHER REPORTS?", count + line, "CLOSE ALL", "LEAVE OPEN"),
                result =>
                {
                    var loading = new LoadingPopup();
                    PopupVisualizer.ShowPopup(loading);
                    Task.Run(async () =>
                    {
                        int closed;
                        try
                        {
                            // A null note is sent as an empty string.
                            closed = await QuabeVio.MissionControl.Database.ReportsDatabase.CloseCase(anchor.Id, verb, others, note ?? "");
                        }
                        catch
                        {
                            closed = -1;
                        }
                        Dispatcher.Invoke(() =>
                        {
                            loading.Dismiss();
                            MissionControlPage.QueueChanged();
                            // Refresh the reports section of whichever
                            // editor this case is shown in.
                            if (type == "replay_report") reportedReplayEditor?.RebuildReportsSection(anchor.ReferencedObjectId);
                            else reportedPlayerEditor?.RebuildReportsAgainstSection(anchor.ReferencedObjectId);
                            // A count of 0 means someone else closed the other reports first, so
                            // it is not treated as a failure.
                            if (closed < 0)
                            {
                                PopupVisualizer.ShowPopup(new MessagePopup("NOT CLOSED",
                                    "The server did not close the other reports. They are still open, so close them one by one.", isError: true));
                            }
                        });
                    });
                },
                null);
        }

        // Asks for a reason, records it as an action and saves the new status.
        void PromptAndApply(string title, string body, string newStatus)
        {
            PopupVisualizer.ShowPopup(
                new TextInputPopup(
                    title,
                    body,
                    "REPLY",
                    "CONFIRM",
                    "CANCEL",
                    useTextBox: true,
                    textBoxPlaceholder: "Give a reason. It is the only explanation anyone gets for this."),
                result =>
                {
                    var loading = new LoadingPopup();
                    PopupVisualizer.ShowPopup(loading);
                    _fieldValue.Actions.Add(new ReportInfoActionRecord(
                        new DateTimeOffset(DateTime.Now).ToUnixTimeMilliseconds(),
                        AuthManager.CurentUser.Uuid,
                        "[" + newStatus + "] " + result[0]));
                    _fieldValue.Status = newStatus;
                    // Every status except "open" counts as resolved. This includes
                    // information_requested if it were ever passed here, although only dismissed,
                    // handled and open are passed by this file.
                    _fieldValue.Resolved = newStatus != "open";
                    FieldValue = _fieldValue;
                    var fieldValue = FieldValue;
                    Task.Run(async () =>
                    {
                        // The save result controls the follow-up offer. A failed save still
                        // refreshes the queue but does not offer to close the other reports.
                        bool saved = false;
                        try { saved = await QuabeVio.MissionControl.Database.ReportsDatabase.UpdateReport(fieldValue); }
                        catch (Exception ex) { Dispatcher.Invoke(() => AdminUi.Error("The report was not saved.", ex)); }
                        Dispatcher.Invoke(() =>
                        {
                            MissionControlPage.QueueChanged();
                            loading.Dismiss();
                            // A decision can leave other reports about the
                            // same thing still sitting there, so handling or
                            // dismissing offers to close them as well.
                            if (saved && (newStatus == "handled" || newStatus == "dismissed"))
                            {
                                // Reopening never offers to close the other reports. Only a
                                // decision does.
                                OfferCloseCase(fieldValue, newStatus, result[0]);
                            }
                        });
                    });
                },
                null);
        }

        void RenderEvidence(ReportInfo value)
        {
            evidenceLines.Children.Clear();
            evidencePlain.Visibility = Visibility.Collapsed;
            chatTextToggle.Content = "SHOW AS TEXT";
            // A header and an incident time on a page with nothing under them is
            // worse than not having the block at all, since it reads as a blank
            // section rather than an answer. "Nothing found" is the answer we
            // want the admin to see, so the block stays and says it.
            evidencePlain.Text = value.HasEvidence ? QuabeVio.Shared.Data.Chat.ChatEvidenceText.PlainText(value.Evidence) : "";
            // The plain-text box is sized to the evidence, with one row added, and is capped at
            // 320. For example, 10 lines gives 26 + 17 × 11 = 213. The cap is reached at 17 lines.
            evidencePlain.Height = Math.Min(320, 26 + 17 * ((value.Evidence?.Count ?? 0) + 1));
            evidenceTools.Visibility = value.HasEvidence ? Visibility.Visible : Visibility.Collapsed;
            // The block only hides when there is neither an incident time nor any evidence. An
            // incident time with no chat still shows the block, with its "no chat" line.
            if (!value.HasIncidentTime && !value.HasEvidence)
            {
                evidenceSection.Visibility = Visibility.Collapsed;
                return;
            }
            evidenceSection.Visibility = Visibility.Visible;
            var count = value.Evidence != null ? value.Evidence.Count : 0;
            evidenceHeader.Text = count > 0 ? "CHAT AROUND THE INCIDENT (" + count + ")" : "CHAT AROUND THE INCIDENT";
            if (value.HasIncidentTime)
            {
                // The UTC line is always written. The reporter's zone is added only when
                // FormatInZone can resolve it.
                var utc = DateTimeOffset.FromUnixTimeMilliseconds(value.IncidentAtMs).UtcDateTime.ToString("yyyy-MM-dd HH:mm") + " UTC";
                var local = FormatInZone(value.IncidentAtMs, value.IncidentZone);
                evidenceWhen.Text = "Reported as happening at " + utc + (local.Length > 0 ? ", " + local : "");
            }
            else
            {
                evidenceWhen.Text = "";
            }
            if (count == 0)
            {
                evidenceLines.Children.Add(new TextBlock { Text = "No chat was found in the 30 minutes either side.", Foreground = (System.Windows.Media.Brush)FindResource("MutedTextBrush"), FontSize = 13, TextWrapping = TextWrapping.Wrap });
                return;
            }
            foreach (var line in value.Evidence)
            {
                evidenceLines.Children.Add(BuildEvidenceLine(line));
            }
        }

        // Whatever a reporter attached as screenshots. Rendered straight in
        // the report, so nobody has to chase the reporter for them.
        void RenderAttachments(ReportInfo value)
        {
            attachmentThumbnails.Children.Clear();
            // With no attachments the section is hidden, and the thumbnails cleared above are not
            // left behind.
            if (!value.HasAttachments) { attachmentsSection.Visibility = Visibility.Collapsed; return; }
            attachmentsSection.Visibility = Visibility.Visible;
            attachmentsHeader.Text = value.Attachments.Count == 1 ? "SCREENSHOT" : "SCREENSHOTS (" + value.Attachments.Count + ")";
            foreach (var attachment in value.Attachments)
            {
                var url = QuabeVio.Shared.Data.Reports.ReportAttachmentPaths.UrlFor(attachment);
                // An attachment with no URL is skipped. The header count still includes it.
                if (url.Length == 0) continue;
                var frame = new Border
                {
                    Width = 160,
                    Height = 104,
                    CornerRadius = new System.Windows.CornerRadius(6),
                    Margin = new Thickness(0, 0, 10, 10),
                    Background = new SolidColorBrush(Color.FromArgb(0x60, 0, 0, 0)),
                    BorderThickness = new Thickness(1),
                    BorderBrush = (Brush)FindResource("CardBorderBrush"),
                    ClipToBounds = true,
                    Cursor = System.Windows.Input.Cursors.Hand,
                    ToolTip = "Open full size",
                };
                var image = new System.Windows.Controls.Image { Stretch = System.Windows.Media.Stretch.Uniform };
                RemoteImage.SetSource(image, url);
                frame.Child = image;
                // The URL is copied to a local variable for the click handler, so each thumbnail
                // opens its own image.
                var captured = url;
                frame.MouseLeftButtonUp += (_, _) =>
                {
                    try
                    {
                        // With shell execute, the URL opens in the system's default handler. Any
                        // failure is only written to the console.
                        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(captured) { UseShellExecute = true });
                    }
                    catch (Exception ex)
                    {
                        System.Console.WriteLine("[report-attachment] open failed: " + ex.Message);
                    }
                };
                attachmentThumbnails.Children.Add(frame);
            }
        }

        // Copies the evidence as plain text, retrying while the clipboard is
        // busy and otherwise selecting the text for a manual copy.
        void OnCopyChat(object sender, RoutedEventArgs? e)
        {
            var text = evidencePlain.Text ?? "";
            if (text.Length == 0) return;
            // There are up to four attempts, 60 ms apart, and the UI thread sleeps for each wait.
            // If the clipboard stays busy, the text is selected so the admin can copy it by hand.
            for (int attempt = 0; attempt < 4; attempt++)
            {
                try
                {
                    Clipboard.SetText(text);
                    // The count is taken from the evidence list, not from the text lines, because
                    // one message can span several lines.
                    var lines = _fieldValue.Evidence?.Count ?? 0;
                    QuabeVio.MissionControl.Logic.AdminUi.Toast(
                        "Chat copied, " + lines + (lines == 1 ? " message." : " messages."),
                        QuabeVio.MissionControl.Logic.AdminUi.ToastKind.Success);
                    return;
                }
                catch (System.Runtime.InteropServices.COMException)
                {
                    System.Threading.Thread.Sleep(60);
                }
            }
            ShowChatText(true);
            evidencePlain.Focus();
            evidencePlain.SelectAll();
            QuabeVio.MissionControl.Logic.AdminUi.Toast(
                "The clipboard is busy. The text is selected, press Ctrl+C.",
                QuabeVio.MissionControl.Logic.AdminUi.ToastKind.Error);
        }

        // The in-game chat the relay logged, loaded from the server for
        // replay reports and player reports.
        int _gameChatLines;
        /// <summary>
        /// This is a load counter. Each new load, and each hide, increments it. A request that
        /// comes back with a stale number is dropped, so a slow answer for an earlier report never
        /// fills in the current one.
        /// </summary>
        int _gameChatLoad;
        /// <summary>
        /// This holds the id whose chat is loaded or loading. An empty string means nothing is
        /// cached, so the next render fetches again.
        /// </summary>
        string _gameChatFor = "";

        async System.Threading.Tasks.Task RenderGameChatAsync(ReportInfo value)
        {
            // Handled for player reports too: a reported
            // player's relay log is a strong evidence source, and the
            // endpoint already scopes player reports to the reported
            // player's messages.
            var isReplayReport = value.Type == "replay_report";
            var isPlayer = value.Type == "player_report";
            if ((!isReplayReport && !isPlayer) || string.IsNullOrEmpty(value.Id))
            {
                // The counter is bumped even when the section is hidden. Any fetch still in flight
                // for the previous report then fails the token check when it returns.
                _gameChatLoad++;
                gameChatSection.Visibility = Visibility.Collapsed;
                _gameChatFor = "";
                return;
            }
            // A render of the same report, for example after an action re-assigns FieldValue,
            // keeps the chat that is already loaded.
            if (_gameChatFor == value.Id) return;
            var load = ++_gameChatLoad;
            _gameChatFor = value.Id;
            var reportId = value.Id;

            // Toxic chat and harassment are both about the words themselves, so
            // the log is what the person filing is relying on. For the other
            // categories it is background, not the case, so the section says
            // what it is and collapses when the relay logged nothing.
            var aboutChat = value.Category == "toxic_chat"
                         || (isPlayer && value.Category == "harassment");
            gameChatSection.Visibility = aboutChat ? Visibility.Visible : Visibility.Collapsed;
            gameChatHeader.Text = "IN-GAME CHAT";
            gameChatNote.Text = "Loading...";
            gameChatTools.Visibility = Visibility.Collapsed;
            gameChatLines.Children.Clear();
            ShowGameChatText(false);
            gameChatPlain.Text = "";
            _gameChatLines = 0;

            var view = await QuabeVio.Shared.API.ReportsApi.GetGameChat(
                QuabeVio.MissionControl.Logic.AuthManager.CurentUser.AuthInfo(), reportId);

            // The admin moved to another report while this was loading.
            if (load != _gameChatLoad || FieldValue.Id != reportId) return;

            // The request itself failed. Say so, rather than showing the same
            // text as a game that genuinely had no chat. Deliberately not
            // cached, so reopening the report retries.
            if (view == null)
            {
                gameChatSection.Visibility = Visibility.Visible;
                gameChatNote.Text = "The in-game chat could not be loaded. Reopen the report to try again.";
                // The cache is cleared so that the next render of this report tries the fetch
                // again.
                _gameChatFor = "";
                return;
            }
            var logs = view.Value.Logs ?? new List<QuabeVio.Shared.Data.Chat.GameChatLog>();
            var messageCount = QuabeVio.Shared.Data.Chat.GameChatText.LineCount(logs);
            // Chat that is only background is shown only when there is some. Chat that is the
            // subject of the report stays visible even when it is empty, so the admin sees the
            // "none found" answer.
            gameChatSection.Visibility = (messageCount > 0 || aboutChat) ? Visibility.Visible : Visibility.Collapsed;
            if (messageCount == 0)
            {
                // Empty is an answer, not a gap, so it must look that way.
                gameChatNote.Text = isPlayer
                    ? "No in-game chat was found in the games this player played around the incident."
                    : view.Value.Supported
                        ? "No in-game chat was recorded for this game. Either nobody typed, or it was played before chat was recorded."
                        : "No in-game chat is recorded for this kind of game.";
                return;
            }
            _gameChatLines = messageCount;
            gameChatHeader.Text = "IN-GAME CHAT (" + messageCount + ")";
            gameChatNote.Text = isPlayer
                ? "What was typed in the games this player was in around the incident, as the relay saw it. The reported player is marked. Times in UTC."
                : "What players typed during the game, as the relay saw it. Times in UTC.";
            gameChatTools.Visibility = Visibility.Visible;
            gameChatPlain.Text = QuabeVio.Shared.Data.Chat.GameChatText.PlainText(logs);
            // The box height grows with the messages plus one row per log, and stops at 320. For
            // example, 8 messages in 2 logs gives 26 + 17 × 11 = 213. At 16 or more rows the
            // height stays at 320 and the box scrolls.
            gameChatPlain.Height = Math.Min(320, 26 + 17 * (messageCount + logs.Count + 1));
            // On a player report the reported player's uuid is passed so their lines are marked.
            // On a replay report nothing is marked, and null is passed.
            GameChatRows.Fill(gameChatLines, this, logs, isPlayer ? value.ReferencedObjectId : null, value.CreatorAccountUuid);
        }

        // Same fallback as the evidence copy above.
        void OnCopyGameChat(object sender, RoutedEventArgs e)
        {
            var text = gameChatPlain.Text ?? "";
            if (text.Length == 0) return;
            for (int attempt = 0; attempt < 4; attempt++)
            {
                try
                {
                    Clipboard.SetText(text);
                    QuabeVio.MissionControl.Logic.AdminUi.Toast(
                        "Chat copied, " + _gameChatLines + (_gameChatLines == 1 ? " message." : " messages."),
                        QuabeVio.MissionControl.Logic.AdminUi.ToastKind.Success);
                    return;
                }
                catch (System.Runtime.InteropServices.COMException)
                {
                    System.Threading.Thread.Sleep(60);
                }
            }
            ShowGameChatText(true);
            gameChatPlain.Focus();
            gameChatPlain.SelectAll();
            QuabeVio.MissionControl.Logic.AdminUi.Toast(
                "The clipboard is busy. The text is selected, press Ctrl+C.",
                QuabeVio.MissionControl.Logic.AdminUi.ToastKind.Error);
        }

        void OnToggleGameChatText(object sender, RoutedEventArgs e)
        {
            ShowGameChatText(gameChatPlain.Visibility != Visibility.Visible);
        }

        void ShowGameChatText(bool show)
        {
            gameChatPlain.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
            gameChatTextToggle.Content = show ? "HIDE TEXT" : "SHOW AS TEXT";
        }

        void OnToggleChatText(object sender, RoutedEventArgs e)
        {
            ShowChatText(evidencePlain.Visibility != Visibility.Visible);
        }

        void ShowChatText(bool show)
        {
            evidencePlain.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
            chatTextToggle.Content = show ? "HIDE TEXT" : "SHOW AS TEXT";
        }

        Border BuildEvidenceLine(QuabeVio.Shared.Data.Chat.ChatEvidenceLine line)
        {
            // Two kinds of line wear a marker: the message the report was
            // about, and the reporter's own line (worth knowing, since the
            // person filing a complaint does not always come out clean
            // themselves). Filtered lines are tagged too.
            var isReported = line.Role == "reported";
            var isReporter = line.Role == "reporter";
            Brush accentBrush = isReported ? new SolidColorBrush(Color.FromRgb(0xE5, 0xB1, 0x4D))
                : isReporter ? (Brush)FindResource("MutedTextBrush") : Brushes.Transparent;
            var header = new StackPanel { Orientation = Orientation.Horizontal };
            // Times on evidence lines are in UTC, to match the incident line above them.
            header.Children.Add(Muted(DateTimeOffset.FromUnixTimeMilliseconds(line.AtMs).UtcDateTime.ToString("HH:mm:ss")));
            header.Children.Add(new TextBlock { Text = string.IsNullOrEmpty(line.SenderName) ? "(unknown)" : line.SenderName, FontWeight = FontWeights.Bold, FontSize = 13, Margin = new Thickness(8, 0, 0, 0) });
            if (isReported) header.Children.Add(Tag("reported", new SolidColorBrush(Color.FromRgb(0xE5, 0xB1, 0x4D))));
            else if (isReporter) header.Children.Add(Tag("reporter", (Brush)FindResource("MutedTextBrush")));
            header.Children.Add(Tag("in " + SurfaceLabel(line.Surface), (Brush)FindResource("MutedTextBrush")));
            if (line.Flagged) header.Children.Add(Tag("filtered", new SolidColorBrush(Color.FromRgb(0xFF, 0x8A, 0x8A))));
            var body = new StackPanel();
            body.Children.Add(header);
            body.Children.Add(new TextBlock { Text = line.Body ?? "", FontSize = 14, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 2, 0, 0) });
            var frame = new Border
            {
                BorderThickness = new Thickness(3, 0, 0, 0),
                BorderBrush = accentBrush,
                Background = isReported ? new SolidColorBrush(Color.FromArgb(0x24, 0xE5, 0xB1, 0x4D)) : new SolidColorBrush(Color.FromArgb(0x14, 0xFF, 0xFF, 0xFF)),
                CornerRadius = new System.Windows.CornerRadius(4),
                Padding = new Thickness(8, 5, 8, 5),
                Margin = new Thickness(0, 0, 0, 3),
                Child = body,
            };
            return frame;
        }

        TextBlock Muted(string text) => new TextBlock { Text = text, FontSize = 13, Foreground = (Brush)FindResource("MutedTextBrush") };
        TextBlock Tag(string text, Brush colour) => new TextBlock { Text = text, FontSize = 11, Foreground = colour, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 0, 0) };

        static string SurfaceLabel(string surface) => QuabeVio.Shared.Data.Chat.ChatEvidenceText.SurfaceLabel(surface);

        // The incident time arrives as a moment, so the admin should not have to
        // convert it: the zone the reporter typed is shown beside it. An empty or
        // unrecognised zone gives nothing extra, which is right, since the UTC
        // line above it is always there.
        static string FormatInZone(long atMs, string ianaZone)
        {
            // Zero or a negative time, or a blank zone, returns an empty string, and the caller
            // then shows the UTC text alone.
            if (atMs <= 0 || string.IsNullOrWhiteSpace(ianaZone)) return "";
            try
            {
                // An unknown id throws, and the catch below turns that into an empty string. The
                // zone string is then shown exactly as the reporter typed it.
                var zone = TimeZoneInfo.FindSystemTimeZoneById(ianaZone);
                var local = TimeZoneInfo.ConvertTime(DateTimeOffset.FromUnixTimeMilliseconds(atMs), zone);
                return local.ToString("yyyy-MM-dd HH:mm") + " " + ianaZone;
            }
            catch
            {
                return "";
            }
        }
    }
}
