/*
 * Builds the popup that suspends a player account, optionally also reaching IPs and devices, or
 * edits an existing ban in place. The constructor builds the preset and arena cards and wires the
 * scope toggles; Configure or ConfigureForEdit then sets the target and starts an asynchronous
 * load of the selectable account, IP and device rows from ManagementApi. Picking a preset fills
 * the duration, scaled by prior suspensions, and the reason. OnSuspendClicked validates the form,
 * sends an issue or edit call, may soft-invalidate replays, and on success stores SubmittedResult
 * before submitting.
 */
using QuabeVio.Shared.Data.Accounts;
using QuabeVio.Shared.API;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using QuabeVio.SharedUi.Elements;
using QuabeVio.MissionControl.Logic;
using QuabeVio.MissionControl.Database;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace QuabeVio.MissionControl.Elements.Popups
{
    public partial class SuspendPlayerPopup : PopupBody
    {
        /// <summary>
        /// Set by Configure or ConfigureForEdit before LoadBanSelection runs, because the load
        /// reads its Uuid; a successful submit returns this same object as UpdatedAccount.
        /// </summary>
        private PlayerAccount _target;
        /// <summary>
        /// Empty means no recorded IP: OnSuspendClicked then refuses an IP ban, and the quick pick
        /// leaves IP rows unticked and BAN IP off. A null argument is stored as empty.
        /// </summary>
        private string _lastKnownIp = "";
        private string _lastKnownDevice = "";

        // Each selectable row holds the value, its CheckBox, whether it counts as direct and recent,
        // and whether it counts as direct at all (including expired links).
        private readonly List<(string value, CheckBox box, bool ticked, bool tickedWhenAll)> _accountBoxes = new List<(string, CheckBox, bool, bool)>();
        /// <summary>
        /// AddRow stores its direct argument in the third element and directAll, or direct when
        /// that is null, in the fourth; the starting tick goes only into the CheckBox. All three
        /// lists are cleared on each successful load.
        /// </summary>
        private readonly List<(string value, CheckBox box, bool ticked, bool tickedWhenAll)> _ipBoxes = new List<(string, CheckBox, bool, bool)>();
        private readonly List<(string value, CheckBox box, bool ticked, bool tickedWhenAll)> _deviceBoxes = new List<(string, CheckBox, bool, bool)>();
        /// <summary>
        /// Passed only to IssueModerationAction; an edit never sends it. May be null.
        /// </summary>
        private List<string> _sourceReportIds;
        /// <summary>
        /// Becomes true once a load has built the rows and is sent with an edit next to the picked
        /// lists. A failed load leaves it and the existing rows unchanged.
        /// </summary>
        private bool _selectionLoaded;
        /// <summary>
        /// Which links GetBanTargets returns; the link scope button in the loaded list flips it and
        /// reloads with the new value.
        /// </summary>
        private Shared.Data.Moderation.IdentityLinkScope _linkScope;
        /// <summary>
        /// Captured once from the XAML hint on the first load, so status texts such as "Reloading
        /// the list..." are replaced by it after a successful reload.
        /// </summary>
        private string _selectionHintDefault;
        /// <summary>
        /// Group id the last load was made for, empty for a new ban; kept so the link scope button
        /// reloads the same ban with its stored ticks.
        /// </summary>
        private string _groupIdForEdit = "";

        // Earlier suspensions on record, used to scale the preset durations.
        private int _priorSuspensionCount;

        // Suspension categories. Picking one pre-fills the duration (multiplied
        // by the number of prior suspensions plus one) and the reason. The
        // "custom" entry leaves both fields free for manual entry.
        private struct Preset
        {
            /// <summary>
            /// ApplyPreset matches on this key and it is sent as the category; "custom" and
            /// "cheating" are also checked by name elsewhere.
            /// </summary>
            public string Key;
            public string Label;
            /// <summary>
            /// Base hours for a first offence, multiplied by ApplyPreset; CUSTOM has 0 and never
            /// reads it.
            /// </summary>
            public int Hours;
            public string Reason;
            public bool ReplaysCheckboxRelevant; // only "cheating" enables the replay invalidation toggle
        }
        /// <summary>
        /// Card order in presetsPanel follows this array. Keys should be unique, since cards are
        /// indexed by key and ApplyPreset takes the first match.
        /// </summary>
        private static readonly Preset[] Presets = new[]
        {
            new Preset { Key = "anti_cheat", Label = "ANTI-CHEAT",        Hours = 72,  Reason = "You triggered the anti-cheat system." },
            new Preset { Key = "flaming",   Label = "FLAMING / TOXIC",   Hours = 24,  Reason = "Flaming or toxic behavior." },
            new Preset { Key = "offensive", Label = "OFFENSIVE CONTENT", Hours = 24,  Reason = "Offensive content (name, profile picture, or chat)." },
            new Preset { Key = "dodging",   Label = "DODGING",           Hours = 72,  Reason = "Dodging matches." },
            new Preset { Key = "cheating",  Label = "CHEATING",          Hours = 168, Reason = "Cheating.", ReplaysCheckboxRelevant = true },
            new Preset { Key = "custom",    Label = "CUSTOM",            Hours = 0,   Reason = "" },
        };

        /// <summary>
        /// Empty until a preset card is selected; OnSuspendClicked refuses to submit while it is
        /// empty.
        /// </summary>
        private string _selectedPresetKey = "";
        private Dictionary<string, Selectable> _presetSelectables = new Dictionary<string, Selectable>();

        // One card per arena from ArenaDatabase, picked for an arena-scoped suspension.
        private Dictionary<string, Selectable> _arenaSelectables = new Dictionary<string, Selectable>();
        private string _editGroupId = ""; // the ban being edited in edit mode
        private string _presetReasonText = ""; // the auto text of the selected preset, to tell a typed-over reason apart

        /// <summary>
        /// Handed to the caller through SubmittedResult after a successful submit. After an edit
        /// SanctionGroupId stays empty and InvalidatedReplayCount stays zero.
        /// </summary>
        public struct Result
        {
            public PlayerAccount UpdatedAccount;
            public int InvalidatedReplayCount;
            public string SanctionGroupId; // the id the server issued, so a report can be linked to exactly this ban
            public bool CloseReports;      // the admin ticked "close these reports with: ...", so resolve them too
        }

        /// <summary>
        /// Stays null until a submit succeeds; cancelling never sets it.
        /// </summary>
        public Result? SubmittedResult { get; private set; }

        /// <summary>
        /// The cards are built before any Configure call, so both Configure methods can select
        /// presets and arenas by key.
        /// </summary>
        public SuspendPlayerPopup
        ()
        {
            InitializeComponent();
            BuildPresetCards();
            BuildArenaCards();
            WireScopeToggles();
        }

        /// <summary>
        /// Prepares the popup for a new suspension. A non-empty closeReportsText shows the
        /// close-reports row with its toggle already on; otherwise the row keeps its XAML
        /// visibility.
        /// </summary>
        public void Configure
        (PlayerAccount target, string lastKnownIp, string lastKnownDevice,
            string closeReportsText = null, List<string> sourceReportIds = null)
        {
            _sourceReportIds = sourceReportIds;
            if (!string.IsNullOrEmpty(closeReportsText))
            {
                // The label text is only replaced when the toggle's Icon is a TextBlock; the row
                // is shown either way.
                if (closeReportsToggle.Icon is TextBlock closeReportsLabel) closeReportsLabel.Text = closeReportsText;
                closeReportsToggle.Selected = true;
                closeReportsRow.Visibility = Visibility.Visible;
            }

            // Must precede LoadBanSelection, which reads _target.Uuid before its first await.
            _target = target;
            _lastKnownIp = lastKnownIp ?? "";
            _lastKnownDevice = lastKnownDevice ?? "";
            // An empty group id means no stored ban, so rows start ticked by the default rules:
            // the player's own account and latest IP and device. The call returns at its first
            // await and finishes later.
            LoadBanSelection("");
            // Example: two penalty records containing " was suspended by " give 2, so a later
            // preset shows ×3.
            _priorSuspensionCount = CountPriorSuspensions(target);

            title.Text = "SUSPEND " + (target.DisplayName ?? "PLAYER").ToUpper();

            // Resets to no category: the duration stays read-only and empty until ApplyPreset
            // runs, so submitting before choosing fails with "Pick a category."
            _selectedPresetKey = "";
            foreach (var kv in _presetSelectables)
                kv.Value.Selected = false;

            durationHoursInput.IsReadOnly = true;
            durationHoursInput.FieldValue = "";
            multiplierLabel.Text = "";
            reasonInput.Text = "";
            _presetReasonText = "";
            reasonInput.IsReadOnly = false;

            // Replay invalidation starts disabled and unticked; only the cheating preset enables
            // it.
            invalidateReplaysToggle.IsEnabled = false;
            invalidateReplaysToggle.Opacity = 0.4;
            invalidateReplaysToggle.Selected = false;
            invalidateReplaysHint.Text = "Cheating preset only";
        }

        /// <summary>
        /// One multiselect card per arena, labelled by name or by Id when the name is empty, and
        /// keyed by Id so the submit can collect selected ids. A repeated Id adds a second card,
        /// but the dictionary keeps only the last.
        /// </summary>
        private void BuildArenaCards ()
        {
            foreach (var arena in ArenaDatabase.Arenas)
            {
                var card = new Selectable
                {
                    SelectDefault = false,
                    AllowMultiselect = true,
                    Selected = false,
                    AccentBorderCornerSize = 8,
                    Margin = new Thickness(0, 0, 6, 6),
                };
                card.Icon = new TextBlock
                {
                    Text = string.IsNullOrEmpty(arena.Name) ? arena.Id : arena.Name,
                    FontSize = 12,
                    Margin = new Thickness(6, 2, 6, 2)
                };
                _arenaSelectables[arena.Id] = card;
                arenaPanel.Children.Add(card);
            }
        }

        /// <summary>
        /// Each scope toggle calls ApplyScope when selected; SetScope(false) then selects the app
        /// toggle so the popup opens app-scoped.
        /// </summary>
        private void WireScopeToggles ()
        {
            scopeAppToggle.OnSelected += (s, e) => ApplyScope(false);
            scopeArenaToggle.OnSelected += (s, e) => ApplyScope(true);
            SetScope(false);
        }

        private void SetScope (bool arena)
        {
            (arena ? scopeArenaToggle : scopeAppToggle).Selected = true;
        }

        /// <summary>
        /// _scopeArena decides the scope string sent and whether an arena is required; the arena
        /// picker shows only for arena scope. Going back to app scope leaves arena selections as
        /// they were.
        /// </summary>
        private void ApplyScope (bool arena)
        {
            _scopeArena = arena;
            arenaPickerBorder.Visibility = arena ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Selecting a card calls ApplyPreset with that card's key, copied into capturedKey so each
        /// lambda holds its own key.
        /// </summary>
        private void BuildPresetCards ()
        {
            foreach (var preset in Presets)
            {
                var card = new Selectable
                {
                    SelectDefault = false,
                    AllowMultiselect = false,
                    Selected = false,
                    AccentBorderCornerSize = 10,
                    Margin = new Thickness(0, 0, 8, 8),
                };
                card.Icon = new TextBlock
                {
                    Text = preset.Label,
                    FontSize = 13,
                    Margin = new Thickness(8, 4, 8, 4)
                };
                string capturedKey = preset.Key;
                card.OnSelected += (s, e) => ApplyPreset(capturedKey);
                _presetSelectables[preset.Key] = card;
                presetsPanel.Children.Add(card);
            }
        }

        /// <summary>
        /// Selects a preset card by key; an unknown key does nothing. ConfigureForEdit uses it to
        /// show the stored category.
        /// </summary>
        private void SelectPreset (string key)
        {
            if (_presetSelectables.TryGetValue(key, out var card)) card.Selected = true;
        }

        /// <summary>
        /// Runs when a preset card is selected: records the category, fills or unlocks the
        /// duration, refills the reason only when no hand-typed text would be lost, and sets the
        /// replay toggle.
        /// </summary>
        private void ApplyPreset (string key)
        {
            _selectedPresetKey = key;
            // Cannot miss, since every card's key comes from Presets.
            var preset = Presets.First(p => p.Key == key);

            bool isCustom = key == "custom";
            if (isCustom)
            {
                // CUSTOM unlocks and clears the duration, so the admin must type hours before
                // validation passes.
                durationHoursInput.IsReadOnly = false;
                durationHoursInput.FieldValue = "";
                multiplierLabel.Text = "";
            }
            else
            {
                // Example: FLAMING (24 h) with 2 prior suspensions gives newCount 3 and 72 h,
                // shown as "prior suspensions: 2 → ×3 = 72 h (3 d)"; with none it is 24 h as a
                // first offence. Days use integer division.
                int newCount = _priorSuspensionCount + 1;
                int multiplied = preset.Hours * newCount;
                durationHoursInput.IsReadOnly = true;
                durationHoursInput.FieldValue = multiplied.ToString();
                multiplierLabel.Text = _priorSuspensionCount > 0
                    ? $"prior suspensions: {_priorSuspensionCount} → ×{newCount} = {multiplied} h ({multiplied / 24} d)"
                    : $"first offence → {multiplied} h ({multiplied / 24} d)";
            }

            // Fill the reason with the preset text, but only over an empty box or over the
            // previous preset's own text, so the admin never loses anything they typed by hand.
            var typedReason = (reasonInput.Text ?? "").Trim();
            // Example: after FLAMING filled "Flaming or toxic behavior.", picking DODGING replaces
            // it with "Dodging matches."; if the admin had changed the text, it stays. CUSTOM
            // clears only an empty or preset-filled box.
            if (typedReason.Length == 0 || typedReason == _presetReasonText.Trim())
            {
                reasonInput.Text = isCustom ? "" : preset.Reason;
            }
            // Remembered even when the box was not overwritten, so the next switch compares
            // against this preset's text.
            _presetReasonText = isCustom ? "" : preset.Reason;
            // Reason is intentionally writable for every category, so the admin can always put
            // their own wording in front of the player.
            reasonInput.IsReadOnly = false;
            reasonInput.Background = new SolidColorBrush(Color.FromArgb(255, 42, 42, 42));

            // In edit mode the toggle stays disabled even for CHEATING, as the edit path never
            // invalidates replays. Unticking on other presets stops a tick left from CHEATING from
            // counting.
            bool cheatingMode = preset.ReplaysCheckboxRelevant && !_editMode;
            invalidateReplaysToggle.IsEnabled = cheatingMode;
            invalidateReplaysToggle.Opacity = cheatingMode ? 1.0 : 0.4;
            if (!cheatingMode) invalidateReplaysToggle.Selected = false;
            invalidateReplaysHint.Text = cheatingMode
                ? "Soft-invalidates every replay this player participated in"
                : _editMode ? "n/a when editing" : "Cheating preset only";
        }

        /// <summary>
        /// Counts records whose penalty text contains " was suspended by "; null or empty Penalty
        /// entries are skipped, and null PenaltyRecords gives 0.
        /// </summary>
        private static int CountPriorSuspensions
        (PlayerAccount account)
        {
            if (account.PenaltyRecords == null) return 0;
            int count = 0;
            foreach (var r in account.PenaltyRecords)
            {
                if (!string.IsNullOrEmpty(r.Penalty) && r.Penalty.Contains(" was suspended by "))
                    count++;
            }
            return count;
        }

        private void OnCancelClicked (object sender, RoutedEventArgs e)
        {
            Dismiss();
        }

        /// <summary>
        /// Checks run in a fixed order and the first failure shows its message and returns before
        /// any network call: category, duration, reason, IP and device availability, arena choice.
        /// Only then is the loader shown.
        /// </summary>
        private async void OnSuspendClicked (object sender, RoutedEventArgs e)
        {
            errorRow.Visibility = Visibility.Collapsed;

            if (string.IsNullOrEmpty(_selectedPresetKey))
            {
                ShowError("Pick a category.");
                return;
            }
            // Example: "" and "abc" fail to parse and "-5" is negative, so all are rejected; "0"
            // passes and is treated as permanent.
            if (!int.TryParse(durationHoursInput.FieldValue ?? "", out int hours) || hours < 0)
            {
                ShowError("Duration must be 0 (permanent) or a positive number of hours.");
                return;
            }
            // Mandatory reason, applied to every category and to CUSTOM. It is written into the
            // suspension shown to the player.
            var reasonText = (reasonInput.Text ?? "").Trim();
            if (string.IsNullOrEmpty(reasonText))
            {
                ShowError("Write the reason the player will see. It is required.");
                reasonInput.Focus();
                return;
            }

            // The account is always a subject; the IP and the device are added by their own toggles.
            var subjects = new List<string> { "account" };
            if (alsoBanIpToggle.Selected) subjects.Add("ip");
            if (alsoBanDeviceToggle.Selected) subjects.Add("device");
            // Checks the toggles, not the ticked rows: a toggle is refused when no last-known
            // value is recorded.
            if (alsoBanIpToggle.Selected && string.IsNullOrEmpty(_lastKnownIp))
            {
                ShowError("Can't ban IP, this account has no recorded IP yet. Untick IP or wait for a login.");
                return;
            }
            if (alsoBanDeviceToggle.Selected && string.IsNullOrEmpty(_lastKnownDevice))
            {
                ShowError("Can't ban device, this account has no recorded device id yet. Untick DEVICE.");
                return;
            }

            // An arena-scoped suspension needs at least one arena picked, otherwise the server
            // wouldn't know which arena lists to put it on.
            string scope = _scopeArena ? "arena" : "app";
            // Selected arena ids are collected and sent for either scope; only arena scope
            // requires at least one.
            var arenaIds = _arenaSelectables
                .Where(kv => kv.Value.Selected)
                .Select(kv => kv.Key)
                .ToList();
            if (_scopeArena && arenaIds.Count == 0)
            {
                ShowError("Pick at least one arena for an arena-scoped suspension.");
                return;
            }

            // Replays are invalidated only with the cheating category and the toggle ticked; the
            // edit branch never reads this flag.
            bool cheatingMode = _selectedPresetKey == "cheating";
            bool invalidateReplays = invalidateReplaysToggle.Selected && cheatingMode;
            string adminComment = (adminCommentInput.Text ?? "").Trim();

            // The loader blocks the app, so every exit below dismisses it before showing an error
            // or the result.
            var loading = new SharedUi.Elements.BuiltInPopups.LoadingPopup();
            PopupVisualizer.ShowPopup(loading, null, null);

            int invalidatedCount = 0;
            string issuedGroupId = "";
            try
            {
                // _selectionLoaded lets the server tell whether the picked lists come from a
                // loaded list; Picked gives null for a section with no rows.
                if (_editMode)
                {
                    // Edit the selected ban in place on the server. The form was pre-filled from the
                    // ban's current state, so untouched fields keep their values.
                    string editAnswer = await ManagementApi.EditModerationAction(
                        AuthManager.CurentUser.AuthInfo(), _editGroupId,
                        _target.Uuid, subjects, scope, arenaIds,
                        _selectedPresetKey, reasonText, adminComment,
                        hours,
                        _selectionLoaded, Picked(_accountBoxes), Picked(_ipBoxes), Picked(_deviceBoxes));

                    // Read the outcome before tearing the loader down, ok save or error wording.
                    var editVerdict = (editAnswer ?? "").Trim();
                    // Anything other than "ok", ignoring case and surrounding spaces, is a failed
                    // edit; the message depends on whether the answer starts with the
                    // category-and-reason error.
                    if (!string.Equals(editVerdict, "ok", StringComparison.OrdinalIgnoreCase))
                    {
                        Dispatcher.Invoke(() =>
                        {
                            loading.Dismiss();
                            ShowError((editAnswer ?? "").StartsWith("error: category and reason required")
                                ? "The edit was not saved. Pick a category and write the reason the player will see, both are required."
                                : "The edit was not saved. Either the sanction was already lifted, or the edit would have removed every account, IP and device at once, which is refused. Use LIFT if you meant to end it.");
                        });
                        return;
                    }
                }
                else
                {
                    // Issue path: sends category, reason, hours, picked subjects and the report
                    // ids this suspension came from.
                    string answer = await ManagementApi.IssueModerationAction(
                        AuthManager.CurentUser.AuthInfo(), _target.Uuid,
                        subjects, scope, arenaIds,
                        _selectedPresetKey, reasonText, adminComment,
                        "ban", hours,
                        Picked(_accountBoxes), Picked(_ipBoxes), Picked(_deviceBoxes),
                        _sourceReportIds);

                    // The server answers with the number of sanctions it created and their group id;
                    // an empty selection creates none.
                    int created = 0;
                    // An empty or plain-text error answer fails to parse; the JsonException is
                    // swallowed so created stays 0 and the branch below shows the error.
                    try
                    {
                        var jAnswer = JObject.Parse(answer ?? "");
                        issuedGroupId = (string)jAnswer["groupId"] ?? "";
                        created = (int?)jAnswer["created"] ?? 0;
                    }
                    catch (JsonException) { }
                    // Example: {"created": 2, "groupId": "g1"} passes; "created" of 0 or a missing
                    // groupId counts as nothing issued.
                    if (created <= 0 || string.IsNullOrEmpty(issuedGroupId))
                    {
                        Dispatcher.Invoke(() =>
                        {
                            loading.Dismiss();
                            ShowError((answer ?? "").StartsWith("error: category and reason required")
                                ? "Nothing was issued. Pick a category and write the reason the player will see, both are required."
                                : "Nothing was issued. Tick at least one account, IP or device, and check the player still exists.");
                        });
                        return;
                    }

                    // Replays are invalidated only after the ban was confirmed, so a failed issue
                    // never invalidates them. If this call throws, the ban still counts as issued
                    // and no replays are reported as invalidated.
                    if (invalidateReplays)
                    {
                        // Soft-invalidate every replay the player touched. The suspension is already
                        // issued at this point.
                        try
                        {
                            // The returned count becomes InvalidatedReplayCount in the result.
                            int invalidated = await ReplaysApi.InvalidateReplaysByPlayer(
                                AuthManager.CurentUser.AuthInfo(), _target.Uuid);
                            invalidatedCount = invalidated;
                        }
                        catch (Exception)
                        {
                            // The ban stands; the result reports zero invalidated replays.
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Close the blocking loader before showing the error, otherwise the app soft-locks.
                Dispatcher.Invoke(() =>
                {
                    // Any exception from the issue or edit call ends here with its message shown,
                    // and SubmittedResult stays unset.
                    loading.Dismiss();
                    ShowError("Save failed: " + ex.Message);
                });
                return;
            }

            // Reached only after a confirmed issue or an "ok" edit. CloseReports needs the row
            // shown by Configure and its toggle still on; edit mode hides the row, so it is false
            // there.
            Dispatcher.Invoke(() =>
            {
                loading.Dismiss();
                SubmittedResult = new Result
                {
                    UpdatedAccount = _target,
                    InvalidatedReplayCount = invalidatedCount,
                    SanctionGroupId = issuedGroupId,
                    CloseReports = closeReportsRow.Visibility == Visibility.Visible && closeReportsToggle.Selected
                };
                // SubmittedResult is set before Submit, so it is already filled when the "ok" is
                // handled.
                Submit("ok");
            });
        }

        /// <summary>
        /// Written only by ApplyScope; read on submit for the scope string and the arena check.
        /// </summary>
        private bool _scopeArena;
        // EDIT MODE: this popup edits an existing ban on the server instead of issuing a new one.
        // Set by ConfigureForEdit.
        private bool _editMode;

        /// <summary>
        /// OnSuspendClicked collapses this row again at the start of every attempt.
        /// </summary>
        private void ShowError (string text)
        {
            errorRow.Text = text;
            errorRow.Visibility = Visibility.Visible;
        }

        // null when the section has no rows.
        private static List<string> Picked (List<(string value, CheckBox box, bool ticked, bool tickedWhenAll)> rows)
        {
            // Example: three rows with none ticked give an empty list, while a section with no
            // rows, as after a failed first load, gives null, keeping the two cases apart for the
            // server.
            if (rows.Count == 0)
            {
                return null;
            }
            return rows.Where(r => r.box.IsChecked == true).Select(r => r.value).ToList();
        }

        /// <summary>
        /// Fetches the selectable targets, plus the stored subjects when a group id is given, and
        /// rebuilds the whole selection panel. Being async void, callers regain control at the
        /// first await and see no failures; those show in selectionHint instead.
        /// </summary>
        private async void LoadBanSelection (string groupIdForEdit)
        {
           _groupIdForEdit = groupIdForEdit ?? "";
            if (_selectionHintDefault == null) _selectionHintDefault = selectionHint.Text;

            Shared.Data.Moderation.BanTargetOptions options;
            Shared.Data.Moderation.ModerationGroupSubjects current = null;
            try
            {
                options = await ManagementApi.GetBanTargets(
                    AuthManager.CurentUser.AuthInfo(), _target.Uuid, groupIdForEdit ?? "", _linkScope);
                // Only an edit fetches the stored ban, whose subjects decide the starting ticks.
                if (!string.IsNullOrEmpty(groupIdForEdit))
                {
                    current = await ManagementApi.GetModerationGroup(
                        AuthManager.CurentUser.AuthInfo(), groupIdForEdit);
                }
            }
            catch
            {
                // On failure the panel and row lists keep their previous contents and the hint
                // warns the admin.
                Dispatcher.Invoke(() => selectionHint.Text = "Could not load the account / IP / device list. The ban will apply the usual whole-ring rules.");
                return;
            }

            Dispatcher.Invoke(() =>
            {
                if (!string.IsNullOrEmpty(_selectionHintDefault)) selectionHint.Text = _selectionHintDefault;
                // Clearing the panel and all three lists together keeps rows and lists in step
                // when the scope button reloads.
                selectionPanel.Children.Clear();
                _accountBoxes.Clear();
                _ipBoxes.Clear();
                _deviceBoxes.Clear();

                bool hasCurrent = current != null;
                // A positive LinkWindowDays means links are time-limited; the note explains the
                // window, worded by whether expired links are included.
                bool limited = options.LinkWindowDays > 0;

                if (limited)
                {
                    var note = new TextBlock();
                    note.Text = options.IncludesExpiredLinks
                        ? "Showing ALL links on record, including ones older than " + options.LinkWindowDays + " days. Expired links are marked and are never ticked for you."
                        : "Accounts stop counting as linked once they have gone " + options.LinkWindowDays + " days without signing in on the shared machine, so this list is who the ban reaches today.";
                    note.Opacity = 0.6;
                    note.FontSize = 12;
                    note.TextWrapping = TextWrapping.Wrap;
                    note.Margin = new Thickness(0, 0, 0, 6);
                    selectionPanel.Children.Add(note);
                }

                // The switch between recent links only and every link on record.
                var scopeButton = new TextBlock();
                scopeButton.Text = options.IncludesExpiredLinks
                    ? "Back to the last " + options.LinkWindowDays + " days"
                    : "Show older links too";
                scopeButton.FontSize = 12;
                scopeButton.FontWeight = FontWeights.SemiBold;
                scopeButton.Margin = new Thickness(0, 0, 0, 8);
                scopeButton.Cursor = System.Windows.Input.Cursors.Hand;
                scopeButton.HorizontalAlignment = HorizontalAlignment.Left;
                // Per-build guard so repeated clicks start only one reload; each rebuild creates a
                // fresh button and flag.
                bool scopeBusy = false;
                scopeButton.MouseLeftButtonUp += (_, __) =>
                {
                    if (scopeBusy) return;
                    scopeBusy = true;
                    // Flips the scope relative to what this list shows, then reloads for the same
                    // group id so edit mode keeps its stored ticks.
                    _linkScope = options.IncludesExpiredLinks
                        ? Shared.Data.Moderation.IdentityLinkScope.Recent
                        : Shared.Data.Moderation.IdentityLinkScope.All;
                    selectionHint.Text = "Reloading the list...";
                    LoadBanSelection(_groupIdForEdit);
                };
                selectionPanel.Children.Add(scopeButton);

                if (options.RingTruncated)
                {
                    selectionPanel.Children.Add(new TextBlock
                    {
                        Text = "This ring is very large and the list was cut short, so it may be incomplete.",
                        Foreground = new SolidColorBrush(Color.FromRgb(201, 138, 0)),
                        FontSize = 12,
                        TextWrapping = TextWrapping.Wrap,
                        Margin = new Thickness(0, 0, 0, 6)
                    });
                }

                AddQuickPick(options);

                // AddSection runs before the rows exist, but its select links capture the list
                // object, so they act on every row added below.
                AddSection("ACCOUNTS", _accountBoxes, options.DirectAccountCount, options.Accounts.Count,
                    options.DirectAllAccountCount);
                foreach (var a in options.Accounts)
                {
                    // Example: an account with LinkType "device" reads "used this player's
                    // machine"; one with neither link type and Hops 2 reads "2 machines away".
                    string middle = a.IsTarget ? "this player"
                        : a.LinkType == "device" ? "used this player's machine"
                        : a.LinkType == "ip" ? "shared an IP only"
                        : a.Hops + " machines away";
                    // Ticked from the stored set when editing, otherwise only the player themselves.
                    bool tick = hasCurrent ? current.Accounts.Contains(a.Uuid) : a.IsTarget;
                    // Non-direct accounts show in warning colour; direct-and-in-window feeds the
                    // recent picks and direct alone the all-time ones, with out-of-window links
                    // badged as expired.
                    AddRow(_accountBoxes, a.Uuid, string.IsNullOrEmpty(a.DisplayName) ? a.Uuid : a.DisplayName,
                        middle, a.LinkVia, tick, !a.IsDirect, a.IsDirect && a.IsInWindow,
                        a.ActiveSanctionLabel, a.IsDirect, linkExpired: !a.IsInWindow);
                }

                AddSection("IP ADDRESSES", _ipBoxes, options.DirectIpCount, options.Ips.Count);
                foreach (var i in options.Ips)
                {
                    string middle = (i.BelongsToTarget ? "direct  ·  " : "via others  ·  ") + i.SharedByLabel(options.LinkWindowDays > 0);
                    // IPs start ticked when stored on the edited ban, else only the player's
                    // latest one. Rows not belonging to the player or used by 4 or more accounts
                    // show in warning colour.
                    AddRow(_ipBoxes, i.Value, i.Value, middle,
                        i.UsageLabel() + (i.IsLatestForTarget ? "  ·  latest" : ""),
                        hasCurrent ? current.Ips.Contains(i.Value) : i.IsLatestForTarget,
                        !i.BelongsToTarget || i.Accounts >= 4, i.BelongsToTarget, i.ActiveSanctionLabel);
                }

                AddSection("DEVICES", _deviceBoxes, options.DirectDeviceCount, options.Devices.Count);
                foreach (var d in options.Devices)
                {
                    string middle = (d.BelongsToTarget ? "direct  ·  " : "via others  ·  ") + d.SharedByLabel(options.LinkWindowDays > 0);
                    // Same rules as IPs: the latest device is ticked by default, and warning
                    // colour marks devices not the player's or used by 4 or more accounts.
                    AddRow(_deviceBoxes, d.Value, d.Value, middle,
                        d.UsageLabel() + (d.IsLatestForTarget ? "  ·  latest" : ""),
                        hasCurrent ? current.Devices.Contains(d.Value) : d.IsLatestForTarget,
                        !d.BelongsToTarget || d.Accounts >= 4, d.BelongsToTarget, d.ActiveSanctionLabel);
                }

                // Set only after every row exists, so an edit sent before the first load finishes
                // reports the selection as not loaded.
                _selectionLoaded = true;
            });
        }

        // Quick pick buttons: tick what this player used themselves (recent links only, or including
        // the expired ones), untick the rest, and switch the IP / device toggles on to match.
        private void AddQuickPick (Shared.Data.Moderation.BanTargetOptions options)
        {
            // The done line stays collapsed until a quick pick runs, then shows the resulting
            // counts.
            var row = new WrapPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 4, 0, 6) };
            var done = new TextBlock
            {
                FontSize = 12,
                Margin = new Thickness(0, 6, 0, 0),
                Foreground = new SolidColorBrush(Color.FromRgb(205, 234, 205)),
                Visibility = Visibility.Collapsed
            };

            // The click handler is attached by the caller; the button only gets its label, size
            // and MiniButton style here.
            Button quickPickButton(string label, bool includeExpired)
            {
                var button = new Button { Content = label, FontSize = 13, Height = 30, Padding = new Thickness(12, 0, 12, 0), Margin = new Thickness(0, 0, 10, 0) };
                button.SetResourceReference(StyleProperty, "MiniButton");
                return button;
            }

            void applyQuickPick(bool includeExpired)
            { 
                // Accounts follow the recent or the all-time direct flag; IPs and devices only
                // when the account has a recorded one.
                bool ipOk = !string.IsNullOrEmpty(_lastKnownIp);
                // These gate both the row ticks and the toggles, matching the submit check that
                // refuses an IP or device ban without a recorded value.
                bool deviceOk = !string.IsNullOrEmpty(_lastKnownDevice);

                foreach (var x in _accountBoxes)
                {
                    // Example: a direct account whose link left the window has ticked false and
                    // tickedWhenAll true, so only the including-expired button ticks it.
                    x.box.IsChecked = includeExpired ? x.tickedWhenAll : x.ticked;
                }
                foreach (var x in _ipBoxes)
                {
                    x.box.IsChecked = x.ticked && ipOk;
                }
                foreach (var x in _deviceBoxes)
                {
                    x.box.IsChecked = x.ticked && deviceOk;
                }
                // Each toggle turns on only when the value is recorded and at least one direct row
                // exists.
                alsoBanIpToggle.Selected = ipOk && _ipBoxes.Any(r => r.ticked);
                alsoBanDeviceToggle.Selected = deviceOk && _deviceBoxes.Any(r => r.ticked);

                int a = _accountBoxes.Count(r => r.box.IsChecked == true);
                int i = _ipBoxes.Count(r => r.box.IsChecked == true);
                int d = _deviceBoxes.Count(r => r.box.IsChecked == true);
                // Example: 1 account, 2 IPs and no devices read "Selected: 1 account, 2 IPs, 0
                // devices".
                done.Text = "Selected: " + a + (a == 1 ? " account, " : " accounts, ")
                            + i + (i == 1 ? " IP, " : " IPs, ")
                            + d + (d == 1 ? " device" : " devices");
                done.Visibility = Visibility.Visible;
            }

            var quickPick = quickPickButton("SELECT ALL DIRECT", false);
            quickPick.Click += (a, __) => applyQuickPick(false);
            row.Children.Add(quickPick);

            // The second button appears only when some direct accounts fall outside the recent
            // window.
            if (options.DirectAllAccountCount > options.DirectAccountCount)
            {
                // Expired links are left out of the plain button; this one brings them back in.
                var withExpired = quickPickButton("ALL DIRECT, INCLUDING EXPIRED", true);
                withExpired.Click += (a, __) => applyQuickPick(true);
                row.Children.Add(withExpired);
            }

            row.Children.Add(new TextBlock
            {
                Text = "Ticks the " + Plural(options.DirectAccountCount, "account") + ", " + Plural(options.DirectIpCount, "IP") + " and " + Plural(options.DirectDeviceCount, "device") + " this player used themselves, unticks the rest, and switches BAN IP and BAN DEVICE on to match.",
                FontSize = 12,
                Opacity = 0.65,
                TextWrapping = TextWrapping.Wrap,
                MaxWidth = 520,
                VerticalAlignment = VerticalAlignment.Center
            });

            selectionPanel.Children.Add(row);
            // Warning text from the shared helper shows under the buttons; null or empty shows
            // nothing.
            var sharedWarning = Shared.Data.Moderation.BanTargetOptionsText.SharedDirectWarning(options);
            if (!string.IsNullOrEmpty(sharedWarning))
            {
                selectionPanel.Children.Add(new TextBlock
                {
                    Text = sharedWarning,
                    FontSize = 12,
                    TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(0, 0, 0, 4),
                    Foreground = new SolidColorBrush(Color.FromRgb(224, 165, 38))
                });
            }
            selectionPanel.Children.Add(done);
        }

        /// <summary>
        /// Example: Plural(1, "IP") gives "1 IP" and Plural(0, "device") gives "0 devices".
        /// </summary>
        private static string Plural (int n, string noun)
        {
            return n + " " + noun + (n == 1 ? "" : "s");
        }

        /// <summary>
        /// Heading with counts and select links: direct recent, direct all time only when
        /// directAllCount exceeds directCount, everything and none. The default -1 keeps the
        /// all-time link off for sections that pass no such count.
        /// </summary>
        private void AddSection(string title, List<(string value, CheckBox box, bool direct, bool directAll)> rows,
            int directCount, int totalCount, int directAllCount = -1)
        {
            var heading = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 10, 0, 4) };
            heading.Children.Add(new TextBlock { Text = title, FontSize = 13, FontWeight = FontWeights.SemiBold });
            heading.Children.Add(new TextBlock { Text = directCount + " direct of " + totalCount, FontSize = 12, Opacity = 0.55, Margin = new Thickness(10, 0, 0, 0) });

            bool withExpired = directAllCount > directCount;
            var selectDirect = new TextBlock
            {
                Text = "direct, recent (" + directCount + ")",
                FontSize = 12,
                FontWeight = FontWeights.SemiBold,
                Margin = new Thickness(14, 0, 0, 0),
                Cursor = System.Windows.Input.Cursors.Hand
            };
            // Sets each box to the row's direct flag, so non-direct rows are unticked rather than
            // left as they were.
            selectDirect.MouseLeftButtonUp += (_, __) => { foreach (var x in rows) x.box.IsChecked = x.direct; };
            heading.Children.Add(selectDirect);
            if (withExpired)
            {
                var selectDirectAll = new TextBlock
                {
                    Text = "direct, all time (" + directAllCount + ")",
                    FontSize = 12,
                    Opacity = 0.75,
                    Margin = new Thickness(10, 0, 0, 0),
                    Cursor = System.Windows.Input.Cursors.Hand
                };
                selectDirectAll.MouseLeftButtonUp += (_, __) => { foreach (var x in rows) x.box.IsChecked = x.directAll; };
                heading.Children.Add(selectDirectAll);
            }
            var selectAll = new TextBlock { Text = "everything", FontSize = 12, Opacity = 0.75, Margin = new Thickness(10, 0, 0, 0), Cursor = System.Windows.Input.Cursors.Hand };
            selectAll.MouseLeftButtonUp += (_, __) => { foreach (var x in rows) x.box.IsChecked = true; };
            var selectNone = new TextBlock { Text = "none", FontSize = 12, Opacity = 0.75, Margin = new Thickness(10, 0, 0, 0), Cursor = System.Windows.Input.Cursors.Hand };
            selectNone.MouseLeftButtonUp += (_, __) => { foreach (var x in rows) x.box.IsChecked = false; };
            heading.Children.Add(selectAll);
            heading.Children.Add(selectNone);
            selectionPanel.Children.Add(heading);
        }

        /// <summary>
        /// Adds one line to selectionPanel and records it in rows. warn only colours the middle
        /// text, alreadySanctioned adds an "already ..." badge, and directAll defaults to direct.
        /// </summary>
        private void AddRow(List<(string value, CheckBox box, bool ticked, bool tickedWhenAll)> rows, string value, string label, string middle, string trailing, bool ticked, bool warn, bool direct, string alreadySanctioned = "", bool? directAll = null, bool linkExpired = false)
        {
            var line = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 2, 0, 2) };
            var box = new CheckBox { IsChecked = ticked, VerticalAlignment = VerticalAlignment.Center };
            line.Children.Add(box);
            line.Children.Add(new TextBlock { Text = label, FontSize = 12, Width = 240, Margin = new Thickness(8, 0, 0, 0), TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center });
            line.Children.Add(new TextBlock { Text = middle, FontSize = 12, Width = 170, VerticalAlignment = VerticalAlignment.Center, Foreground = warn ? new SolidColorBrush(Color.FromRgb(201, 138, 0)) : new SolidColorBrush(Color.FromRgb(170, 170, 170)) });
            line.Children.Add(new TextBlock { Text = trailing, FontSize = 12, Opacity = 0.55, VerticalAlignment = VerticalAlignment.Center });
            if (linkExpired)
            {
                // The link is outside the recent window, so it is marked as expired.
                line.Children.Add(new Border
                {
                    Background = new SolidColorBrush(Color.FromRgb(58, 42, 77)),
                    CornerRadius = new CornerRadius(4),
                    Padding = new Thickness(6, 1, 6, 1),
                    Margin = new Thickness(10, 0, 0, 0),
                    VerticalAlignment = VerticalAlignment.Center,
                    Child = new TextBlock
                    {
                        Text = "link expired",
                        FontSize = 11,
                        FontWeight = FontWeights.SemiBold,
                        Foreground = new SolidColorBrush(Color.FromRgb(220, 208, 234))
                    }
                });
            }
            if (!string.IsNullOrEmpty(alreadySanctioned))
            {
                line.Children.Add(new Border
                {
                    Background = new SolidColorBrush(Color.FromRgb(90, 31, 31)),
                    CornerRadius = new CornerRadius(4),
                    Padding = new Thickness(6, 1, 6, 1),
                    Margin = new Thickness(10, 0, 0, 0),
                    VerticalAlignment = VerticalAlignment.Center,
                    Child = new TextBlock
                    {
                        Text = "already " + alreadySanctioned,
                        FontSize = 11,
                        FontWeight = FontWeights.SemiBold,
                        Foreground = new SolidColorBrush(Color.FromRgb(243, 204, 204))
                    }
                });
            }
            selectionPanel.Children.Add(line);
            // Picked returns the value, not the label, so accounts are sent by Uuid even when a
            // display name is shown.
            rows.Add((value, box, direct, directAll ?? direct));
        }

        // EDIT MODE: edit the selected ban in place. Pre-fills every control from the ban's
        // current state; on submit the changes are sent to the server as an edit of that ban.
        public void ConfigureForEdit
        (PlayerAccount target, string lastKnownIp, string lastKnownDevice,
            string groupId, string reasonCode, string reasonText, string adminComment,
            long remainingHours, bool scopeArena, List<string> arenaIds)
        {
            // Target first, since LoadBanSelection reads its Uuid; the group id makes the load
            // fetch the stored subjects for the starting ticks.
            _target = target;
            _lastKnownIp = lastKnownIp ?? "";
            _lastKnownDevice = lastKnownDevice ?? "";
            // Load the account, IP and device lists for this ban, ticked from its current subjects.
            LoadBanSelection(groupId);

            _priorSuspensionCount = CountPriorSuspensions(target);
            
            // Edit mode is on before the preset card is selected, so any ApplyPreset run from that
            // selection keeps the replay toggle disabled.
            _editMode = true;
            _editGroupId = groupId ?? "";
            // Editing never closes reports.
            closeReportsRow.Visibility = Visibility.Collapsed;


            title.Text = "EDIT BAN " + (target.DisplayName ?? "PLAYER").ToUpper();
            submitButton.Content = "SAVE CHANGES";

            // Example: a stored code matching no preset selects the CUSTOM card, yet
            // _selectedPresetKey keeps the stored code so the edit sends it back; only an empty
            // code becomes "custom".
            string presetKey = Presets.Any(p => p.Key == reasonCode) ? reasonCode : "custom";
            SelectPreset(presetKey);
            _selectedPresetKey = string.IsNullOrEmpty(reasonCode) ? "custom" : reasonCode;
            // Written after the card selection so the stored reason and the values below replace
            // anything a preset filled in.
            reasonInput.IsReadOnly = false;
            reasonInput.Text = reasonText ?? "";
            reasonInput.Background = new SolidColorBrush(Color.FromArgb(255, 42, 42, 42));

            durationHoursInput.IsReadOnly = false;
            // Remaining hours of zero or less show as 0, and the duration stays editable whatever
            // the category.
            durationHoursInput.FieldValue = (remainingHours <= 0 ? 0 : remainingHours).ToString();
            multiplierLabel.Text = "editing existing ban";

            adminCommentInput.Text = adminComment ?? "";

            // The IP and device toggles start off; the admin can switch them on while editing.
            alsoBanIpToggle.Selected = false;
            alsoBanDeviceToggle.Selected = false;

            // Restores the stored scope and ticks exactly the stored arenas; null arenaIds unticks
            // them all.
            SetScope(scopeArena);
            foreach (var kv in _arenaSelectables)
                kv.Value.Selected = arenaIds != null && arenaIds.Contains(kv.Key);

            invalidateReplaysToggle.IsEnabled = false;
            invalidateReplaysToggle.Opacity = 0.4;
            invalidateReplaysToggle.Selected = false;
            invalidateReplaysHint.Text = "n/a when editing";
        }
    }
}
