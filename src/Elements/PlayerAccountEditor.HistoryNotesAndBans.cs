/*
 * Builds the rows for the player account editor's clan-wars, achievements and name-history panels,
 * loads the name history and admin note, and runs the admin actions on the selected account. Each
 * load captures the target uuid and writes its result only while `uuid.FieldValue` still matches
 * it, so a late reply cannot fill in another account's profile. The IP and device ban handlers
 * draw their target from `_loginRecords`, so they only have something to act on once login records
 * have been loaded. Ban, unban and clear actions go through a popup, show a loading popup, call
 * `ManagementApi` on a background task, and then return errors and the dismissal to the UI thread
 * through `Dispatcher.Invoke`.
 */
using QuabeVio.MissionControl.Database;
using QuabeVio.MissionControl.Elements.Popups;
using QuabeVio.MissionControl.Logic;
using QuabeVio.Shared.API;
using QuabeVio.Shared.Data.Accounts;
using QuabeVio.SharedUi.Elements;
using QuabeVio.SharedUi.Elements.BuiltInPopups;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace QuabeVio.MissionControl.Elements
{
    public partial class PlayerAccountEditor : UserControl
    {
        // clan-wars row with a trailing action button.
        private static FrameworkElement ClanWarsRow(string text, string button, Func<Task> click, Brush fg)
        {
            // The text sits in the star column so it can wrap, and the button keeps its natural
            // width in the auto column on the right.
            var row = new Grid { Margin = new Thickness(0, 2, 0, 2) };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            row.Children.Add(new TextBlock { Text = text, FontSize = 13, TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center });
            // The method is static and cannot call the control's own `FindResource`, so the style
            // is looked up application-wide; `FindResource` throws if the key is missing.
            var btn = new Button { Style = (Style)Application.Current.FindResource("MiniButton"), Content = button, Padding = new Thickness(10, 3, 10, 3), FontSize = 12 };
            // A null brush leaves the foreground that the `MiniButton` style sets.
            if (fg != null)
            {
                btn.Foreground = fg;
            }
            // The button stops taking clicks while the task runs, so repeated clicks cannot start
            // a second call; the finally block turns clicks back on whether `click` finishes or
            // throws.
            btn.Click += async (s, e) =>
            {
                btn.IsHitTestVisible = false;
                try { await click(); }
                finally { btn.IsHitTestVisible = true; }
            };
            // The button goes into the auto column; the text block is left in column 0 by default.
            Grid.SetColumn(btn, 1);
            row.Children.Add(btn);
            return row;
        }

        // backend kind key -> label for the clan-wars tab. Raw key when unknown.
        private static string ClanWarsKind(string kind) => kind switch
        {
            "strike" => "Clan war dodge:",
            "forfeit" => "Forfeited a war:",
            "war_void" => "War voided:",
            "war_corrected" => "War corrected:",
            PenaltyKindBan => "Clan war ban:",
            "autoban" => "Automatic clan war ban:",
            "unban" => "Clan war ban lifted",
            "joined" => "Joined",
            "left" => "Left",
            "kicked" => "Kicked from",
            "promoted" => "Promoted in",
            "demoted" => "Demoted in",
            "leader_transferred" => "Made leader of",
            "founded" => "Founded",
            "disbanded" => "Clan disbanded:",
            _ => kind,
        };

        /// <summary>
        /// Builds one achievement card with a badge, the name and description, and a `GRANT` or
        /// `REVOKE` button. A successful click reloads the whole achievement list for `targetUuid`
        /// instead of flipping this button, so the card is rebuilt from the server's current state.
        /// </summary>
        private FrameworkElement BuildAchievementRow(AchievementsApi.AdminAchievementRow r, string targetUuid)
        {
            var card = new Border
            {
                Background = new SolidColorBrush(Color.FromArgb(34, 255, 255, 255)),
                Padding = new Thickness(10, 6, 10, 6),
                Margin = new Thickness(0, 0, 0, 4)
            };

            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            // The badge is given the inverse of `Earned`, so an unearned row passes true as the
            // last argument.
            var badge = new AchievementBadge(r.IconKey, r.Tier, 26, r.Description, !r.Earned)
            {
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 10, 0)
            };
            Grid.SetColumn(badge, 0);
            grid.Children.Add(badge);

            var info = new StackPanel { Orientation = Orientation.Vertical, VerticalAlignment = VerticalAlignment.Center };
            // The suffixes stack: a hidden achievement that is no longer active shows as its name
            // followed by "  (secret)  (retired)". Unearned rows are drawn at normal weight and
            // 70% opacity.
            info.Children.Add(new TextBlock
            {
                Text = r.Name + (r.IsHidden ? "  (secret)" : "") + (r.IsActive ? "" : "  (retired)"),
                FontSize = 13,
                FontWeight = r.Earned ? FontWeights.Bold : FontWeights.Normal,
                Opacity = r.Earned ? 1.0 : 0.7,
                TextTrimming = TextTrimming.CharacterEllipsis
            });
            info.Children.Add(new TextBlock
            {
                Text = r.Description ?? "",
                FontSize = 11,
                Opacity = 0.5,
                TextWrapping = TextWrapping.Wrap
            });
            Grid.SetColumn(info, 1);
            grid.Children.Add(info);

            // The label is fixed from `Earned` when the row is built and does not change after a
            // click.
            var action = new Button
            {
                Content = r.Earned ? "REVOKE" : "GRANT",
                Style = (Style)FindResource("MiniButton"),
                Padding = new Thickness(8, 0, 8, 0),
                Height = 28,
                FontSize = 12,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(10, 0, 0, 0)
            };
            // These are copied out of the row so the handler acts on the state the button was
            // built with.
            bool wasEarned = r.Earned;
            string achievementId = r.Id;
            action.Click += async (_, _) =>
            {
                // The button stays disabled on success because the reload replaces the whole card;
                // only a failed call turns it back on so the admin can retry.
                AdminUi.SetEnabled(action, false);
                bool ok = wasEarned
                    ? await AchievementsApi.Revoke(AuthManager.CurentUser.AuthInfo(), targetUuid, achievementId)
                    : await AchievementsApi.Grant(AuthManager.CurentUser.AuthInfo(), targetUuid, achievementId);
                if (ok)
                {
                    await LoadAchievementsAsync(targetUuid);
                }
                else
                {
                    AdminUi.SetEnabled(action, true);
                }
            };
            Grid.SetColumn(action, 2);
            grid.Children.Add(action);

            card.Child = grid;
            return card;
        }

        /// <summary>
        /// Renders the current name, bolded, at the top, followed by one row per past name. The
        /// list is cleared before the request so the previous account's names don't stay on screen
        /// while it is in flight.
        /// </summary>
        private async Task LoadNameHistoryAsync(string targetUuid)
        {
            // grab the current name first, it doesn't belong to an entry, so the UI
            // thread has to supply it when the list is rendered
            string currentName = displayName.FieldValue;

            nameHistoryList.Children.Clear();
            nameHistoryEmpty.Visibility = Visibility.Collapsed;

            try
            {
                List<UserNameHistoryEntry> history = await AccountsApi.GetNameHistory(AuthManager.CurentUser.AuthInfo(), targetUuid);
                // Rendering is done on the UI thread because it touches the panel's children.
                Dispatcher.Invoke(() =>
                {
                    // navigation may have moved on while the request was in flight
                    if (uuid.FieldValue != targetUuid)
                    {
                        return;
                    }

                    // Clearing again keeps a second load for the same account from adding its rows
                    // after the first load's rows.
                    nameHistoryList.Children.Clear();
                    nameHistoryEmpty.Visibility = history.Count == 0 ? Visibility.Visible : Visibility.Collapsed;

                    // An empty history shows only the empty label; the current-name row is added
                    // only when at least one past name exists.
                    if (history.Count == 0)
                    {
                        return;
                    }

                    // current name first, as the active entry, every older one below it
                    nameHistoryList.Children.Add(BuildNameHistoryRow(currentName, "current", "", true));

                    foreach (UserNameHistoryEntry h in history)
                    {
                        // timestamps are epoch-ms, shown in the admin's local time
                        string when = h.ChangedAt > 0
                            ? DateTimeOffset.FromUnixTimeMilliseconds(h.ChangedAt).DateTime.ToLocalTime().ToString("yyyy-MM-dd HH:mm")
                            : "date unknown";

                        // Each row shows the old name, then the time and the source label, for
                        // example "date unknown  ·  changed by the player".
                        nameHistoryList.Children.Add(BuildNameHistoryRow(h.OldName, when, NameChangeSourceLabel(h), false));
                    }
                });
            }
            catch
            {
                // lookup fails silently, the profile itself isn't affected
            }
        }

        /// <summary>
        /// Turns an entry's source key into the text shown after the time. An unknown key gives an
        /// empty string, so the row shows the time with no separator.
        /// </summary>
        private static string NameChangeSourceLabel(UserNameHistoryEntry h)
        {
            switch (h.Source)
            {
                case "self":
                    return "changed by the player";
                case "admin":
                {
                    if (string.IsNullOrEmpty(h.ChangedBy))
                    {
                        return "changed by an admin";
                    }
                    // For admin changes, the uuid in `ChangedBy` is looked up in the account
                    // database. A missing `ChangedBy` or an empty display name falls back to the
                    // generic admin label.
                    PlayerAccount admin = AccountDatabase.ByUuid(h.ChangedBy);
                    return string.IsNullOrEmpty(admin.DisplayName) ? "changed by an admin" : "changed by " + admin.DisplayName;
                }
                case "system":
                    return "changed by the server";
                case "backfill":
                    return "recorded before we tracked this";
                default:
                    return "";
            }
        }

        /// <summary>
        /// Builds one name-history card with the name on the left and the time and source on the
        /// right. `bold` marks the current name.
        /// </summary>
        private static FrameworkElement BuildNameHistoryRow(string name, string when, string by, bool bold)
        {
            var card = new Border
            {
                Background = new SolidColorBrush(Color.FromArgb(34, 255, 255, 255)),
                Padding = new Thickness(10, 6, 10, 6),
                Margin = new Thickness(0, 0, 0, 4)
            };

            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var nameBlock = new TextBlock
            {
                Text = string.IsNullOrEmpty(name) ? "(empty)" : name,
                FontSize = 14,
                FontWeight = bold ? FontWeights.Bold : FontWeights.Normal,
                VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            Grid.SetColumn(nameBlock, 0);

            var whenBlock = new TextBlock
            {
                Text = string.IsNullOrEmpty(by) ? when : when + "  ·  " + by,
                FontSize = 12,
                Opacity = 0.6,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(10, 0, 0, 0)
            };
            Grid.SetColumn(whenBlock, 1);

            grid.Children.Add(nameBlock);
            grid.Children.Add(whenBlock);

            card.Child = grid;
            return card;
        }

        /// <summary>
        /// Fills the admin note field and records in `_loadedNoteForUuid` which account the field
        /// now holds. That field is set only when the note is actually applied, and a null note
        /// becomes an empty field.
        /// </summary>
        private async Task LoadAdminNoteAsync(string targetUuid)
        {
            try
            {
                string note = await AccountsApi.GetAdminNote(AuthManager.CurentUser.AuthInfo(), targetUuid);
                // navigation may have moved on while the request was in flight
                Dispatcher.Invoke(() =>
                {
                    if (uuid.FieldValue == targetUuid)
                    {
                        adminNote.FieldValue = note ?? "";
                        _loadedNoteForUuid = targetUuid;
                    }
                });
            }
            catch
            {
                // lookup fails silently, the profile itself isn't affected
            }
        }

        /// <summary>
        /// Saves the note field for the account currently shown and does nothing when no uuid is
        /// set. The save button stays disabled until the call finishes either way.
        /// </summary>
        private async void OnSaveAdminNote(object sender, RoutedEventArgs e)
        {
            string targetUuid = uuid.FieldValue;
            if (string.IsNullOrEmpty(targetUuid))
            {
                return;
            }

            AdminUi.SetEnabled(saveAdminNote, false);
            try
            {
                // A null field value is sent as an empty note.
                await AccountsApi.SetAdminNote(AuthManager.CurentUser.AuthInfo(), targetUuid, adminNote.FieldValue ?? "");
                // `_loadedNoteForUuid` moves to this account only after a successful save.
                _loadedNoteForUuid = targetUuid;
            }
            catch
            {
                // The failure popup replaces the error details; the note text stays in the field
                // so it can be saved again.
                PopupVisualizer.ShowPopup(new MessagePopup("SAVE FAILED", "The admin note could not be saved."));
            }
            finally
            {
                AdminUi.SetEnabled(saveAdminNote, true);
            }
        }

        // the most recently seen IP for this account, empty when no IP has been
        // recorded yet (so a ban button can show a message instead of firing empty)
        private string LastKnownIp()
        {
            // Records with no IP are skipped, and the newest of the rest wins. For example, an IP
            // A seen at time 5, an IP B seen at time 9 and a record at time 12 with no IP give B.
            // With no match, `FirstOrDefault` yields null and this returns "".
            return _loginRecords
                .Where(r => !string.IsNullOrEmpty(r.IpAddress))
                .OrderByDescending(r => r.Date)
                .Select(r => r.IpAddress)
                .FirstOrDefault() ?? "";
        }

        // same as LastKnownIp but for the anonymous device id
        private string LastKnownDevice()
        {
            // The same selection by newest `Date` as `LastKnownIp`, applied to `DeviceId`.
            return _loginRecords
                .Where(r => !string.IsNullOrEmpty(r.DeviceId))
                .OrderByDescending(r => r.Date)
                .Select(r => r.DeviceId)
                .FirstOrDefault() ?? "";
        }

        /// <summary>
        /// Bans the account's most recent IP. The popup gives the reason in `submitted[0]` and the
        /// duration in hours in `submitted[1]`.
        /// </summary>
        private void OnBanIp(object sender, RoutedEventArgs e)
        {
            string ip = LastKnownIp();
            if (string.IsNullOrEmpty(ip))
            {
                PopupVisualizer.ShowPopup(new MessagePopup("NO IP ON RECORD",
                    "This account has no recorded IP yet, they need to log in once on the new server build before an IP-ban target exists."));
                return;
            }

            PopupVisualizer.ShowPopup(new DoubleTextInputPopup("BAN IP",
                    $"Ban IP {ip}.", "Reason", "Duration (hours, or -2 for forever)"),
                submitted =>
                {
                    LoadingPopup loading = new LoadingPopup();
                    PopupVisualizer.ShowPopup(loading);

                    // A duration that isn't a whole number closes the loading popup and shows a
                    // message; nothing is sent.
                    if (!long.TryParse(submitted[1], out long hours))
                    {
                        loading.Dismiss();
                        PopupVisualizer.ShowPopup(new MessagePopup("INVALID DURATION", "Enter a whole number of hours, or -2 for forever."));
                        return;
                    }
                    // -2 is passed through unchanged as the forever value. Any other number
                    // becomes an absolute epoch-ms time: 24 gives the current local time plus 24
                    // hours. The `DateTimeOffset` carries the local offset, so the epoch value is
                    // correct.
                    long bannedUntil = hours == -2 ? -2 : new DateTimeOffset(DateTime.Now.AddHours(hours)).ToUnixTimeMilliseconds();
                    // The request runs off the UI thread. The dismissal sits outside the try, so
                    // the loading popup closes after both success and failure.
                    _ = Task.Run(async () =>
                    {
                        try { await ManagementApi.BanIp(AuthManager.CurentUser.AuthInfo(), ip, bannedUntil, submitted[0]); }
                        catch (Exception ex) { Dispatcher.Invoke(() => AdminUi.Error("The IP ban was not saved.", ex)); }
                        Dispatcher.Invoke(() => loading.Dismiss());
                    });
                });
        }

        private void OnUnbanIp(object sender, RoutedEventArgs e)
        {
            // The IP is resolved before the confirmation, so the unban targets the IP that the
            // popup names.
            string ip = LastKnownIp();
            if (string.IsNullOrEmpty(ip))
            {
                PopupVisualizer.ShowPopup(new MessagePopup("NO IP ON RECORD",
                    "This account has no recorded IP to unban."));
                return;
            }

            // The confirm callback ignores its argument and runs the unban.
            PopupVisualizer.ShowPopup(new ConfirmPopup("UNBAN IP", $"Remove IP ban for {ip}?", "CONFIRM", "CANCEL"),
                _ =>
                {
                    LoadingPopup loading = new LoadingPopup();
                    PopupVisualizer.ShowPopup(loading);

                    Task.Run(async () =>
                    {
                        try { await ManagementApi.UnbanIp(AuthManager.CurentUser.AuthInfo(), ip); }
                        catch (Exception ex) { Dispatcher.Invoke(() => AdminUi.Error("The IP ban was not removed.", ex)); }
                        Dispatcher.Invoke(() => loading.Dismiss());
                    });
                });
        }

        /// <summary>
        /// Mirrors `OnBanIp`, targeting the most recent device id instead of an IP.
        /// </summary>
        private void OnBanDevice(object sender, RoutedEventArgs e)
        {
            string deviceId = LastKnownDevice();
            if (string.IsNullOrEmpty(deviceId))
            {
                PopupVisualizer.ShowPopup(new MessagePopup("NO DEVICE ON RECORD",
                    "This account has no recorded device id yet."));
                return;
            }

            PopupVisualizer.ShowPopup(new DoubleTextInputPopup("BAN DEVICE",
                    $"Ban device {deviceId}.", "Reason", "Duration (hours, or -2 for forever)"),
                submitted =>
                {
                    LoadingPopup loading = new LoadingPopup();
                    PopupVisualizer.ShowPopup(loading);

                    // The duration is parsed and `bannedUntil` is computed exactly as in
                    // `OnBanIp`.
                    if (!long.TryParse(submitted[1], out long hours))
                    {
                        loading.Dismiss();
                        PopupVisualizer.ShowPopup(new MessagePopup("INVALID DURATION", "Enter a whole number of hours, or -2 for forever."));
                        return;
                    }
                    long bannedUntil = hours == -2 ? -2 : new DateTimeOffset(DateTime.Now.AddHours(hours)).ToUnixTimeMilliseconds();
                    _ = Task.Run(async () =>
                    {
                        try { await ManagementApi.BanDevice(AuthManager.CurentUser.AuthInfo(), deviceId, bannedUntil, submitted[0]); }
                        catch (Exception ex) { Dispatcher.Invoke(() => AdminUi.Error("The device ban was not saved.", ex)); }
                        Dispatcher.Invoke(() => loading.Dismiss());
                    });
                });
        }

        /// <summary>
        /// Mirrors `OnUnbanIp` for the most recent device id.
        /// </summary>
        private void OnUnbanDevice(object sender, RoutedEventArgs e)
        {
            string deviceId = LastKnownDevice();
            if (string.IsNullOrEmpty(deviceId))
            {
                PopupVisualizer.ShowPopup(new MessagePopup("NO DEVICE ON RECORD",
                    "This account has no recorded device id to unban."));
                return;
            }

            PopupVisualizer.ShowPopup(new ConfirmPopup("UNBAN DEVICE", $"Remove device ban for {deviceId}?", "CONFIRM", "CANCEL"),
                _ =>
                {
                    LoadingPopup loading = new LoadingPopup();
                    PopupVisualizer.ShowPopup(loading);

                    Task.Run(async () =>
                    {
                        try { await ManagementApi.UnbanDevice(AuthManager.CurentUser.AuthInfo(), deviceId); }
                        catch (Exception ex) { Dispatcher.Invoke(() => AdminUi.Error("The device ban was not removed.", ex)); }
                        Dispatcher.Invoke(() => loading.Dismiss());
                    });
                });
        }

        /// <summary>
        /// Clears only this account's login records.
        /// </summary>
        private void OnClearLoginRecords(object sender, RoutedEventArgs e)
        {
            ClearLoginRecordsConfirmed(false);
        }

        /// <summary>
        /// Also removes the same device ids from accounts linked as alts.
        /// </summary>
        private void OnClearLoginRecordsRelated(object sender, RoutedEventArgs e)
        {
            ClearLoginRecordsConfirmed(true);
        }

        /// <summary>
        /// Shared confirm-then-clear flow for both buttons. `alsoFromRelated` picks the popup
        /// wording and is passed to the server unchanged.
        /// </summary>
        private void ClearLoginRecordsConfirmed(bool alsoFromRelated)
        {
            string title = alsoFromRelated ? "CLEAR LOGIN RECORDS + RELATED" : "CLEAR LOGIN RECORDS";
            string body = alsoFromRelated
                ? $"Wipe {FieldValue.DisplayName}'s login records AND remove the same device-ids from every account currently linked as an alt. This breaks the alt-account graph from both sides."
                : $"Wipe {FieldValue.DisplayName}'s login records. Their alt-account links via device id will be broken from this account's side.";

            PopupVisualizer.ShowPopup(new ConfirmPopup(title, body, "CONFIRM", "CANCEL"),
                _ =>
                {
                    LoadingPopup loading = new LoadingPopup();
                    PopupVisualizer.ShowPopup(loading);

                    // The uuid is captured on the UI thread before the background call, so the
                    // request targets this account even if the editor moves on.
                    string accountUuid = FieldValue.Uuid;

                    // clear the local login record copies straight away so the UI doesn't
                    // keep stale entries while the request is in flight
                    _loginRecords = new List<PlayerAccountLoginRecord>();
                    // With `_loginRecords` emptied, `LastKnownIp` and `LastKnownDevice` now return
                    // "", so the ban buttons show their no-record messages for this account.
                    loginRecordsList.Children.Clear();
                    loginRecordsStack.Visibility = Visibility.Collapsed;
                    playLocationsList.Children.Clear();

                    Task.Run(async () =>
                    {
                        // The request runs in the background; an error is shown on the UI thread,
                        // and the loading popup is dismissed after either outcome.
                        try { await ManagementApi.ClearLoginRecords(AuthManager.CurentUser.AuthInfo(), accountUuid, alsoFromRelated); }
                        catch (Exception ex) { Dispatcher.Invoke(() => AdminUi.Error("The login records were not cleared.", ex)); }
                        Dispatcher.Invoke(() => loading.Dismiss());
                    });
                });
        }

        /// <summary>
        /// Opens the message popup prefilled with the account as recipient, labelled with its
        /// display name and uuid. `RefreshAdminMessages` runs whenever the popup calls back,
        /// whatever its result.
        /// </summary>
        private void OnSendAdminMessage(object sender, RoutedEventArgs e)
        {
            SendAdminMessagePopup popup = new SendAdminMessagePopup
            {
                RecipientUuid = FieldValue.Uuid,
                RecipientLabel = $"{FieldValue.DisplayName}  ({FieldValue.Uuid})"
            };

            PopupVisualizer.ShowPopup(popup, _ => RefreshAdminMessages());
        }
    }
}
