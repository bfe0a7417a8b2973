/*
 * Shows an account's moderation history and runs the moderation actions from the player account
 * editor. AppendModerationSanctionsAsync fetches the account's live server sanctions into
 * _sanctions. It merges them with the account's stored penalty records into one panel.
 * TryGetActiveAppBan, ActiveAppBanGroupIds, IsCurrentlySuspended and ActiveSanctionCount read
 * _sanctions, as do the Suspend, Edit and Pardon handlers, together with the SuspendedUntil field.
 * Pardon lifts each active app-wide ban group, clears any running SuspendedUntil suspension, then
 * re-fetches the history. The handlers that call the server make their control changes inside
 * Dispatcher.Invoke.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using QuabeVio.Shared.API;
using QuabeVio.Shared.Data.Accounts;
using QuabeVio.MissionControl.Elements.Popups;
using QuabeVio.MissionControl.Logic;
using QuabeVio.MissionControl.Pages;
using QuabeVio.Shared.Data.Clans;
using QuabeVio.Shared.Data.Issues;
using QuabeVio.Shared.Data.Static;
using QuabeVio.SharedUi.Elements;
using QuabeVio.SharedUi.Elements.BuiltInPopups;
using QuabeVio.MissionControl.Database;
using QuabeVio.Shared.Data.Moderation;

namespace QuabeVio.MissionControl.Elements
{
    public partial class PlayerAccountEditor : UserControl
    {
        private long DisplayNameChanged = -1;
        /// <summary>
        /// Compared against the current Unix time in milliseconds: -2 counts as a permanent
        /// suspension, and any value later than now counts as a running one.
        /// </summary>
        private long SuspendedUntil = -1;
        private string SuspendedFor = "";
        private long TimeoutUntil = -1;
        private long RegistrationDate = -1;

        private PlayerAccountSettings _settings = new PlayerAccountSettings();
        private List<PlayerAccountLoginRecord> _loginRecords = new List<PlayerAccountLoginRecord>();
        private List<PlayerAccountPenaltyRecord> _penaltyRecords = new List<PlayerAccountPenaltyRecord>();
        /// <summary>
        /// Live sanctions for the shown account. It is replaced only when a fetched history still
        /// matches the shown account, and OnPardon marks lifted entries inactive in place.
        /// </summary>
        private List<ModerationAction> _sanctions = new List<ModerationAction>();
        /// <summary>
        /// Pairs each row's record with its kind label. It is rebuilt from scratch on every fetch
        /// and then drawn by RenderPenaltyRecords.
        /// </summary>
        private readonly List<KeyValuePair<PlayerAccountPenaltyRecord, string>> _penaltyRows = new List<KeyValuePair<PlayerAccountPenaltyRecord, string>>();
        private readonly List<IssueInfo> _playerIssues = new List<IssueInfo>();
        private readonly List<LabeledCheckbox> _issueKindBoxes = new List<LabeledCheckbox>();
        private List<string> _friends = new List<string>();
        private List<string> _blocking = new List<string>();
        private string _aboutMe = "";
        private string _discordHandle = "";
        private string _streamingGame = "";
        private List<string> _favoriteGames = new List<string>();
        /// <summary>
        /// The value the email field goes back to on HIDE, and the text shown with the failure note
        /// when a reveal returns nothing.
        /// </summary>
        private string _maskedEmail = "";
        private string _loadedNoteForUuid = "";
        private string _matchesUuid = "";

        public PlayerAccountEditor()
        {
            InitializeComponent();
            // The penalty filters start with every kind shown (set here, as ticking them in the
            // XAML would run their handler before the other boxes exist).
            penaltyFilterBans.IsChecked = penaltyFilterTimeouts.IsChecked = penaltyFilterLifts.IsChecked = penaltyFilterOther.IsChecked = true;
            // Each country name serves as both the option key and its label.
            country.Options = CountryDatabase.Countries.Select(x => new KeyValuePair<string, string>(x, x)).ToList();
            grantAnonInput.FieldValue = true;
            // Every change saves at once. Changes made while filling the editor are screened out
            // inside the handler.
            isAltImmuneEditor.OnFieldValueChanged += OnAltImmuneToggled;
            // The checkbox title is embedded UI text, so keep it in lockstep
            // with the server's threshold.
            clanCreateWaivedEditor.Title = "May found a clan without " + QuabeVio.Shared.Data.Clans.ClanLimits.GamesToCreate + " ladder games (admin override)";
            // Changes save at once through ClansApi, except while _suppressClanWaiverEvent is set.
            clanCreateWaivedEditor.OnFieldValueChanged += OnClanCreateWaivedToggled;
        }

        private async void OnClanCreateWaivedToggled(object sender, EventArgs e)
        {
            if (_suppressClanWaiverEvent)
            {
                return;
            }
            // The uuid is read before the await, so the save and the report target the account
            // shown at click time even if the editor is refilled meanwhile.
            string targetUuid = uuid.FieldValue;
            var result = await ClansApi.AdminSetCreateWaived(AuthManager.CurentUser.AuthInfo(), targetUuid, clanCreateWaivedEditor.FieldValue);
            ReportClanWars(result, targetUuid);
        }

        /// <summary>
        /// Fills the existing Penalties panel with this account's LIVE server
        /// sanctions - which the account payload no longer carries - and
        /// refreshes the Ban/Edit/Pardon buttons, which follow the live data
        /// too. Rows read the same way legacy ones do, so moderators keep one
        /// place to look. Failures leave whatever is composed in place and
        /// don't crash the panel.
        /// </summary>
        private async System.Threading.Tasks.Task AppendModerationSanctionsAsync(string accountUuid)
        {
            List<ModerationAction> sanctions;
            Dictionary<string, string> arenaNames;
            try
            {
                sanctions = await AccountsApi.GetModerationHistory(AuthManager.CurentUser.AuthInfo(), accountUuid);
                // Ensure the catalogue is loaded BEFORE building labels - without
                // this the arena map is empty on a fresh page load and arena-
                // scoped sanctions fall back to a generic name nobody can act on.
                try { await QuabeVio.MissionControl.Database.ArenaDatabase.EnsureLoaded(); }
                catch { }
                // Orphan arena ids fall back to a generic label, same as elsewhere.
                arenaNames = AdminLabels.ArenaLabelMap();
                // The rows and buttons are rebuilt inside Dispatcher.Invoke so that every control
                // change runs on the UI thread.
                Dispatcher.Invoke(() =>
                {
                    // The shared player dialog can have been repopulated for another
                    // account while the request was in flight.
                    if (FieldValue.Uuid != accountUuid) return;
                    // A null history becomes an empty list, so the helpers below loop without null
                    // checks and sanctions left from an earlier account are dropped.
                    _sanctions = sanctions ?? new List<ModerationAction>();
                    // One instant is taken for the whole rebuild, so every row judges ACTIVE
                    // versus expired against the same time.
                    long now = new System.DateTimeOffset(System.DateTime.Now).ToUnixTimeMilliseconds();
                    // Rebuild from the DB-backed rows, not the current panel contents.
                    _penaltyRows.Clear();
                    // Stored records go in first, before the live sanctions. A null record list is
                    // treated as empty.
                    foreach (PlayerAccountPenaltyRecord rec in FieldValue.PenaltyRecords ?? new List<PlayerAccountPenaltyRecord>())
                        _penaltyRows.Add(new KeyValuePair<PlayerAccountPenaltyRecord, string>(rec, ClassifyLegacyPenalty(rec.Penalty)));
                    // Live sanctions, each with its full reason and who recorded it.
                    foreach (ModerationAction s in _sanctions)
                    {
                        // Lifted takes priority over the time window. Active false reads "lifted"
                        // even inside its window, and Active true past its end reads "expired".
                        string state = !s.Active ? "lifted" : (s.IsActiveAt(now) ? "ACTIVE" : "expired");
                        // Arena ids map through arenaNames. For example, ids ["a1","zz"] with only
                        // a1 known as Docks give "arenas: Docks, Unknown arena". Any scope other
                        // than "arena" reads "whole app".
                        string scope = s.Scope == "arena"
                            ? "arenas: " + string.Join(", ", (s.ArenaIds ?? new List<string>()).Select(id => arenaNames.TryGetValue(id, out string n) ? n : "Unknown arena"))
                            : "whole app";
                        // Underscores in the reason code become spaces, so CHEAT_USE turns into
                        // "CHEAT USE: ". An empty code adds nothing.
                        string coded = string.IsNullOrEmpty(s.ReasonCode) ? "" : s.ReasonCode.Replace('_', ' ') + ": ";
                        // For example, Kind ban, an active state, subject account and app scope
                        // give "[ban / ACTIVE] account (whole app): CHEAT USE: aimbot". A blank
                        // reason text shows "(no reason)".
                        string msg = "[" + s.Kind + " / " + state + "] " + s.SubjectType + " (" + scope + "): "
                                   + coded + (string.IsNullOrEmpty(s.ReasonText) ? "(no reason)" : s.ReasonText);
                        // A sanction is often the outcome of a player report; say so
                        // where moderators review the action, including the case where
                        // it was only derivable from a legacy sanction's scope/window.
                        if (s.SourceReportIds != null && s.SourceReportIds.Count > 0)
                            msg += s.SourceReportsDerived ? "   (probably from a player report)" : "   (from a player report)";
                        // Each live sanction is wrapped as a record of issue time, message and
                        // admin comment so it renders like a stored one. Only the timeout kind
                        // keeps its own label; every other kind is labelled as a ban.
                        _penaltyRows.Add(new KeyValuePair<PlayerAccountPenaltyRecord, string>(new PlayerAccountPenaltyRecord(s.IssuedAt, msg, s.AdminComment ?? ""), s.Kind == PenaltyKindTimeout ? PenaltyKindTimeout : PenaltyKindBan));
                    }
                    RenderPenaltyRecords();
                    // This only ever reveals the stack, so one made visible earlier stays visible
                    // even when no rows exist.
                    if (penaltyRecords.Children.Count > 0) penaltyRecordsStack.Visibility = Visibility.Visible;
                    // Runs after _sanctions is replaced, because the Ban, Edit and Pardon buttons
                    // take their state from it.
                    RefreshSuspendActionState(FieldValue);
                });
            }
            catch
            {
            }
        }

        private async void OnAltImmuneToggled(object sender, EventArgs e)
        {
            // The checkbox PROPERTY is implemented as a checkbox click event,
            // but ApplyData sets it on open / tab click - that must not save.
            if (_suppressAltImmuneEvent)
            {
                return;
            }

            // Both values are read before any await, so the save uses what was on screen at click
            // time.
            string accountUuid = uuid.FieldValue;
            bool isAltImmune = isAltImmuneEditor.FieldValue;
            // The loading popup stays up for the whole save. It is dismissed in the dispatcher
            // block, which runs whether or not the save threw, because the catch only reports.
            LoadingPopup loading = new LoadingPopup();
            PopupVisualizer.ShowPopup(loading, null);

            try
            {
                await ManagementApi.SetAltImmune(AuthManager.CurentUser.AuthInfo(), accountUuid, isAltImmune);
                // The reload refreshes AccountAltAccounts for the redraw below. If SetAltImmune
                // throws, the reload is skipped and the old links are drawn.
                await AccountDatabase.Reload();
            }
            catch (Exception ex) { AdminUi.Error("The alt immunity was not saved.", ex); }

            Dispatcher.Invoke(() =>
            {
                // An account with no entry in the map is drawn as having no alts.
                List<string> altUuids = AccountDatabase.AccountAltAccounts.TryGetValue(accountUuid, out List<string> resolved)
                    ? resolved
                    : new List<string>();
                RenderAltAccounts(accountUuid, altUuids);
                loading.Dismiss();
            });
        }

        /// <summary>
        /// Rebuilds the alt list as one label per current alt, followed by a clickable "Show older
        /// links" text that fetches expired device links only when clicked.
        /// </summary>
        private void RenderAltAccounts(string accountUuid, List<string> altUuids)
        {
            altAccounts.Children.Clear();
            // The empty marker depends only on the given list. The "Show older links" text is
            // added either way.
            altAccountsEmpty.Visibility = altUuids.Count == 0 ? Visibility.Visible : Visibility.Collapsed;

            foreach (string altUuid in altUuids)
            {
                PlayerAccount altAccount = AccountDatabase.ByUuid(altUuid);
                // Alts the local database does not know (empty Uuid) are skipped without a row.
                if (string.IsNullOrEmpty(altAccount.Uuid)) continue;

                MiniPlayerLabel data = new MiniPlayerLabel
                {
                    Player = altAccount.PublicInfo(),
                    Margin = new Thickness(0, 0, 0, 5),
                    OnShouldShowPlayerProfile = OnPlayerShouldShowProfile
                };
                altAccounts.Children.Add(data);
            }

            // Older links, marked inactive after re-login churn. Hidden
            // by default so the editor isn't a history dump; fetched on demand.
            TextBlock showOlder = new TextBlock
            {
                Text = "Show older links",
                FontSize = 12,
                FontWeight = FontWeights.SemiBold,
                Margin = new Thickness(0, 6, 0, 0),
                Cursor = Cursors.Hand,
                HorizontalAlignment = HorizontalAlignment.Left
            };
            // Captured per render by the click handler. It blocks re-entry while a fetch runs,
            // stays set after success so older links load once, and is cleared only on failure so
            // the user can retry.
            bool busy = false;
            showOlder.MouseLeftButtonUp += async (_, __) =>
            {
                if (busy) return;
                busy = true;
                showOlder.Text = "Loading...";

                List<PlayerAccountPublicInfo> expired = new List<PlayerAccountPublicInfo>();
                // Case-insensitive, so a current alt is never listed again among the older links
                // because of uuid casing.
                HashSet<string> live = new HashSet<string>(altUuids, StringComparer.OrdinalIgnoreCase);
                bool failed = false;
                try
                {
                    // Asks for the accounts linked at app-wide scope. The empty string argument is
                    // passed as it stands.
                    BanTargets targets = await ManagementApi.GetBanTargets(
                        AuthManager.CurentUser.AuthInfo(), accountUuid, "",
                        QuabeVio.Shared.Data.Moderation.IdentityLinkScope.App);
                    foreach (BanTargetAccount a in targets.Accounts)
                    {
                        // Keeps only accounts that are not the target itself, are linked by
                        // device, fall outside the window and are not current alts. A device link
                        // still inside the window is dropped even when it is absent from altUuids.
                        if (a.IsTarget || a.LinkType != "device" || a.IsInWindow || live.Contains(a.Uuid)) continue;
                        // Accounts unknown to the local database are skipped, as in the
                        // current-alt loop.
                        PlayerAccount expiredAccount = AccountDatabase.ByUuid(a.Uuid);
                        if (!string.IsNullOrEmpty(expiredAccount.Uuid)) expired.Add(expiredAccount.PublicInfo());
                    }
                }
                catch { failed = true; }

                Dispatcher.Invoke(() =>
                {
                    // A failure turns the text into a retry prompt and clears busy, so the next
                    // click runs the whole fetch again.
                    if (failed)
                    {
                        showOlder.Text = "Could not load older links. Click to retry.";
                        busy = false;
                        return;
                    }
                    // Success leaves busy set, so the rows below are appended only once per
                    // render.
                    showOlder.Text = expired.Count == 0
                        ? "No older links on record"
                        : "Older links (no longer count as linked)";
                    foreach (PlayerAccountPublicInfo data in expired)
                    {
                        // Older links are drawn at 60% opacity beneath the text, apart from the
                        // current alts above it.
                        MiniPlayerLabel row = new MiniPlayerLabel
                        {
                            Player = data,
                            Opacity = 0.6,
                            Margin = new Thickness(0, 0, 0, 5),
                            OnShouldShowPlayerProfile = OnPlayerShouldShowProfile
                        };
                        altAccounts.Children.Add(row);
                    }
                });
            };
            altAccounts.Children.Add(showOlder);
        }

        private void OnPlayerShouldShowProfile(MiniPlayerLabel playerLabel)
        {
            // The Players page is selected by this index, so the label's uuid must be present in
            // AccountDatabase. Otherwise nothing happens.
            int index = AccountDatabase.IndexOfUuid(playerLabel.Player.Uuid);
            if (index == -1) return;

            // Navigation happens only when the main window shows the Mission Control page and its
            // Players page exists.
            if (MainWindow.Instance.content.Child is MissionControlPage && MissionControlPage.PlayersPage != null)
            {
                MissionControlPage.NavigateTo("PLAYERS");
                MissionControlPage.PlayersPage.accounts.SelectedEntryIndex = index;
            }
        }

        /// <summary>
        /// No password is fetched. The field always shows a fixed placeholder in white and the
        /// button stays REVEAL.
        /// </summary>
        private void OnRevealPassword(object sender, RoutedEventArgs e)
        {
            password.Foreground = Brushes.White;
            password.FieldValue = "(not available)";
            revealPassword.Content = "REVEAL";
        }

        private async void OnRevealEmail(object sender, RoutedEventArgs e)
        {
            // The button text holds the toggle state. Anything but REVEAL means the address is
            // showing, so this restores the masked value without a server call.
            if (revealEmail.Content.ToString() != "REVEAL")
            {
                email.FieldValue = _maskedEmail;
                email.Foreground = Brushes.White;
                revealEmail.Content = "REVEAL";
                return;
            }

            // The button is dimmed and unclickable for the request and restored in the dispatcher
            // block.
            revealEmail.IsHitTestVisible = false;
            revealEmail.Opacity = 0.5;

            // The server writes an audit entry for the actual read.
            string revealed = await AccountsApi.RevealEmail(AuthManager.CurentUser.AuthInfo(), uuid.FieldValue);

            Dispatcher.Invoke(() =>
            {
                revealEmail.IsHitTestVisible = true;
                revealEmail.Opacity = 1;
                // A null or empty result counts as failure. The masked value stays with a note and
                // the button stays REVEAL, so the next click tries again.
                if (string.IsNullOrEmpty(revealed))
                {
                    email.FieldValue = _maskedEmail + "  (reveal failed)";
                    email.Foreground = Brushes.White;
                    return;
                }
                email.FieldValue = revealed;
                email.Foreground = Brushes.White;
                revealEmail.Content = "HIDE";
            });
        }

        private void OnSuspend(object sender, RoutedEventArgs e)
        {
            // Opens the suspend popup only when neither the SuspendedUntil field nor an active
            // app-wide account ban marks the account as suspended.
            if (IsCurrentlySuspended())
            {
                return;
            }

            SuspendPlayerPopup popup = new SuspendPlayerPopup();
            // The last known IP and device are handed to the popup. The two trailing nulls are
            // passed as they stand.
            popup.Configure(FieldValue, LastKnownIp(), LastKnownDevice(), null, null);
            PopupVisualizer.ShowPopup(popup, new Action<string[]>(submitData =>
            {
                // Closing the popup without submitting leaves the editor untouched.
                if (!popup.SubmittedResult.HasValue)
                {
                    return;
                }

                SuspendPlayerPopup.Result result = popup.SubmittedResult.Value;
                // FieldValue is replaced with the account the popup returns.
                FieldValue = result.UpdatedAccount;

                // Surface the cache invalidation so mods know a player's
                // ladder state may need recalc right after the suspend.
                if (result.InvalidatedReplayCount > 0)
                {
                    PopupVisualizer.ShowPopup(new MessagePopup(
                        "REPLAYS INVALIDATED",
                        $"Soft-invalidated {result.InvalidatedReplayCount} replays this player participated in. "
                        + "Ladder recalculations have been queued for the affected arenas/gamemodes.",
                        isError: true
                    ));
                }
            }));
        }

        private async void OnDeleteAccount(object sender, RoutedEventArgs e)
        {
            // Does nothing when no account is loaded (empty uuid).
            string targetUuid = uuid.FieldValue;
            if (string.IsNullOrEmpty(targetUuid))
            {
                return;
            }

            // The button is disabled while the deletion status is read and re-enabled before any
            // popup opens.
            deleteAccount.IsHitTestVisible = false;
            deleteAccount.Opacity = 0.5;
            PrivacyStatus status = await AdminPrivacyApi.GetStatusFor(AuthManager.CurentUser.AuthInfo(), targetUuid);

            Dispatcher.Invoke(() =>
            {
                deleteAccount.IsHitTestVisible = true;
                deleteAccount.Opacity = 1;

                if (status == null)
                {
                    // Not "this account cannot be deleted" - that is what the
                    // endpoint rejecting an already-anonymised account would
                    // read as, and could earn it a repeat delete attempt.
                    PopupVisualizer.ShowPopup(new ConfirmPopup("COULDN'T CHECK",
                        "Couldn't read this account's deletion status. Try again in a moment.",
                        "OK", "OK", false));
                    return;
                }

                // Separate states with DIFFERENT exits. Conflating them (a single
                // "cancel or confirm" popup) is how an admin both cancelled a
                // wrong deletion and lost the account another way.
                if (status.anonymisedAtMs > 0)
                {
                    PopupVisualizer.ShowPopup(new ConfirmPopup("ALREADY DELETED",
                        "This account's personal details have already been removed. That cannot be undone.",
                        "OK", "OK", false));
                    return;
                }
                if (status.DeletionPending)
                {
                    // The due time is converted from Unix milliseconds to local time and shown as
                    // yyyy-MM-dd HH:mm.
                    DateTime dueLocal = DateTimeOffset.FromUnixTimeMilliseconds(status.deletionDueAtMs).LocalDateTime;
                    PopupVisualizer.ShowPopup(new ConfirmPopup("DELETION SCHEDULED",
                        "Personal details will be removed on " + dueLocal.ToString("yyyy-MM-dd HH:mm") + ". Nothing has been deleted yet.",
                        "CANCEL DELETION", "CLOSE", red: true),
                    async submitted =>
                    {
                        // The request runs only when a first submitted value parses to true. A
                        // null or empty submission does nothing.
                        if (submitted == null || submitted.Length == 0 || !(bool.Parse(submitted[0])))
                        {
                            return;
                        }
                        await AdminPrivacyApi.CancelDeletionFor(AuthManager.CurentUser.AuthInfo(), targetUuid);
                    });
                    return;
                }

                // Reached only when the account is neither anonymised nor already scheduled.
                PopupVisualizer.ShowPopup(new ConfirmPopup("DELETE THIS ACCOUNT",
                    "Removes the email, password, profile details, avatar and stored addresses after 7 days. Cancellable until then.\n\n"
                    + "The display name, the match history and any bans STAY. This is not a way to remove a sanction.",
                    "DELETE", "CANCEL", red: true),
                async submitted =>
                {
                    if (submitted == null || submitted.Length == 0 || !(bool.Parse(submitted[0])))
                    {
                        return;
                    }
                    // The request's outcome is not inspected here. The status popups above reflect
                    // it on the next click.
                    await AdminPrivacyApi.RequestDeletionFor(AuthManager.CurentUser.AuthInfo(), targetUuid);
                });
            });
        }

        private async void OnPardon(object sender, RoutedEventArgs e)
        {
            // Pardon does nothing unless IsCurrentlySuspended reports a running suspension.
            if (!IsCurrentlySuspended())
            {
                return;
            }

            LoadingPopup loading = new LoadingPopup();
            PopupVisualizer.ShowPopup(loading, null);

            long now = new System.DateTimeOffset(System.DateTime.Now).ToUnixTimeMilliseconds();
            // The stored suspension state is taken before anything changes. -2 is permanent and a
            // future value is still running.
            bool legacySuspended = SuspendedUntil == -2 || SuspendedUntil > now;
            List<string> activeGroupIds = ActiveAppBanGroupIds();
            // Each group is lifted with its own request. A group whose lift throws is skipped and
            // stays active locally, so it still counts as suspended until the re-fetch.
            foreach (string groupId in activeGroupIds)
            {
                try
                {
                    await QuabeVio.Shared.API.ManagementApi.LiftModerationAction(AuthManager.CurentUser.AuthInfo(), groupId);
                }
                catch
                {
                    continue;
                }
                // Every local entry in a lifted group is read, marked inactive and written back
                // into the list. The change then holds for value and reference types alike, and
                // the button refresh sees it before the re-fetch.
                for (int i = 0; i < _sanctions.Count; ++i)
                {
                    if (_sanctions[i].GroupId != groupId) continue;
                    ModerationAction updated = _sanctions[i];
                    updated.Active = false;
                    _sanctions[i] = updated;
                }
            }

            // Only a running SuspendedUntil suspension is cleared, recorded as a pardon by the
            // current admin, and saved.
            if (legacySuspended)
            {
                SuspendedUntil = -1;
                SuspendedFor = "";
                _penaltyRecords.Add(new PlayerAccountPenaltyRecord(
                    now,
                    FieldValue.DisplayName + " was pardoned by " + AuthManager.CurentUser.DisplayName + "."
                ));
                penaltyRecords.Children.Clear();
                foreach (PlayerAccountPenaltyRecord record in FieldValue.PenaltyRecords)
                {
                    penaltyRecords.Children.Add(new PenaltyRecordEditor { FieldValue = record });
                }
                // A failed save is reported, but the local fields stay cleared.
                try { await AccountDatabase.UpdateAccount(FieldValue); }
                catch (Exception ex) { AdminUi.Error("The pardon was not saved.", ex); }
            }

            // Refreshes the buttons from the local changes first. The awaited re-fetch below
            // refreshes them again and keeps the loading popup up until it finishes.
            RefreshSuspendActionState(FieldValue);
            // Redraws the panel with the legacy records and the live sanctions together.
            await AppendModerationSanctionsAsync(FieldValue.Uuid);
            loading.Dismiss();
        }

        private void OnEditBan(object sender, RoutedEventArgs e)
        {
            // Works on the first active app-wide account ban, and only when it has a group id to
            // replace.
            if (!TryGetActiveAppBan(out ModerationAction ban) || string.IsNullOrEmpty(ban.GroupId)) return;
            // Pre-fill what the lift-and-replace flow needs - identity and
            // arena scope are not editable there, only reason / remaining time.
            long now = new System.DateTimeOffset(System.DateTime.Now).ToUnixTimeMilliseconds();
            // Rounded up to whole hours. A ban ending 90 minutes from now gives 2, one already
            // past gives 0, and a permanent ban passes 0.
            long remainingHours = ban.IsPermanent ? 0 : Math.Max(0, (long)Math.Ceiling((ban.ExpiresAt - now) / 3600000.0));
            SuspendPlayerPopup popup = new SuspendPlayerPopup();
            popup.ConfigureForEdit(FieldValue, LastKnownIp(), LastKnownDevice(),
                ban.GroupId, ban.ReasonCode, ban.ReasonText, ban.AdminComment,
                remainingHours, ban.Scope == "arena", ban.ArenaIds ?? new List<string>());
            PopupVisualizer.ShowPopup(popup, new Action<string[]>(submitData =>
            {
                // Refreshes the panel to show the replacement action.
                if (popup.SubmittedResult.HasValue) AppendModerationSanctionsAsync(FieldValue.Uuid);
            }));
        }

        private bool IsCurrentlySuspended()
        {
            long now = new System.DateTimeOffset(System.DateTime.Now).ToUnixTimeMilliseconds();
            // Arena-scoped sanctions and those on other subject types never count here. Only the
            // stored field and app-wide account bans do.
            return SuspendedUntil == -2 || SuspendedUntil > now || TryGetActiveAppBan(out _);
        }

        /// <summary>
        /// Collects the distinct group ids of active app-wide account sanctions. Sanctions with an
        /// empty group id are left out, so OnPardon cannot lift them.
        /// </summary>
        private List<string> ActiveAppBanGroupIds()
        {
            long now = new System.DateTimeOffset(System.DateTime.Now).ToUnixTimeMilliseconds();
            List<string> ids = new List<string>();
            foreach (ModerationAction action in _sanctions)
            {
                // Both checks are needed. Active false means lifted, and IsActiveAt decides
                // whether the time window covers now.
                if (!action.Active || !action.IsActiveAt(now) || action.Scope != "app" || action.SubjectType != "account")
                    continue;
                if (!string.IsNullOrEmpty(action.GroupId) && !ids.Contains(action.GroupId))
                    ids.Add(action.GroupId);
            }
            return ids;
        }

        /// <summary>
        /// Uses the same filter as ActiveAppBanGroupIds and returns the first match in list order.
        /// When nothing matches it returns default with false.
        /// </summary>
        private bool TryGetActiveAppBan(out ModerationAction ban)
        {
            long now = new System.DateTimeOffset(System.DateTime.Now).ToUnixTimeMilliseconds();
            foreach (ModerationAction action in _sanctions)
            {
                if (action.Active && action.IsActiveAt(now) && action.Scope == "app" && action.SubjectType == "account")
                {
                    ban = action;
                    return true;
                }
            }
            ban = default(ModerationAction);
            return false;
        }

        private int ActiveSanctionCount(long nowMs)
        {
            int activeCount = 0;
            // Counts every sanction active at the given time, whatever its scope or subject,
            // unlike the app-ban helpers above.
            foreach (ModerationAction action in _sanctions) if (action.Active && action.IsActiveAt(nowMs)) activeCount++;
            return activeCount;
        }
    }
}
