/*
 * Edits one player account inside a WPF control. Assigning FieldValue copies a PlayerAccount into
 * the form, rebuilds the arena, arena-settings and app permission checkbox lists and the penalty
 * and login lists, and starts background loads for notes, history, sanctions and other panels.
 * Reading FieldValue builds a fresh PlayerAccount from the current controls, plus fields the
 * setter kept aside for data the form does not edit. OnSaveChanges reads FieldValue and sends it
 * to AccountDatabase.UpdateAccount. On success it assigns the stored account back, so the editor
 * and the players list show what was saved. The setter has to run before the getter, because
 * fields such as settings, login records and friends are filled by it.
 */
using QuabeVio.MissionControl.Database;
using QuabeVio.MissionControl.Logic;
using QuabeVio.MissionControl.Pages;
using QuabeVio.Shared.Data.Accounts;
using QuabeVio.Shared.Data.Applications;
using QuabeVio.Shared.Data.Arenas;
using QuabeVio.Shared.Utils;
using QuabeVio.SharedUi.Elements;
using QuabeVio.SharedUi.Elements.BuiltInPopups;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace QuabeVio.MissionControl.Elements;

public partial class PlayerAccountEditor : UserControl
{   
    /// <summary>
    /// These values have no input control here. The setter stores them so the getter can pass them
    /// back unchanged.
    /// </summary>
    private bool HasAvatar;
    private int TimeoutStrikes;
    private int HostPriority;
    // Guards so programmatic changes to the toggles don't re-enter their handlers.
    private bool _suppressAltImmuneEvent;
    private bool _suppressClanWaiverEvent;
    // Issuer uuid of the editor's open suspension, if any.
    private string _suspendIssuerUuid;
    private const string PenaltyKindBan = "ban";
    private const string PenaltyKindTimeout = "timeout";
    private const string PenaltyKindLift = "lift";
    private const string PenaltyKindOther = "other";

    public PlayerAccount FieldValue
    {
        get
        {
            // Each permission list holds the PermissionId of every ticked checkbox in its panel.
            // When an All toggle is on, its panel holds only that toggle, so the list comes out as
            // just "*".
            PlayerAccount returnValue = new PlayerAccount(displayName.FieldValue, lastDisplayName.FieldValue, DisplayNameChanged, HasAvatar, uuid.FieldValue, email.FieldValue, password.FieldValue, country.FieldValue, twitchChannel.FieldValue, RegistrationDate, SuspendedUntil, SuspendedFor, TimeoutStrikes, TimeoutUntil, HostPriority,
                arenaEditPermissions.Children.OfType<PermissionFieldEditor>().Where(x => x.FieldValue).Select(x => x.PermissionId).ToList(),
                appEditPermissions.Children.OfType<PermissionFieldEditor>().Where(x => x.FieldValue).Select(x => x.PermissionId).ToList(),
                specialBadges.Children.OfType<PermissionFieldEditor>().Where(x => x.FieldValue).Select(x => x.PermissionId).ToList(),
                systemPermissionsEditor.FieldValue, _settings, _loginRecords, _penaltyRecords, _friends, _blocking, null);
            returnValue.IsTester = isTesterEditor.FieldValue;
            returnValue.AboutMe = _aboutMe;
            returnValue.DiscordHandle = _discordHandle;
            returnValue.StreamingGame = _streamingGame;
            returnValue.FavoriteGames = _favoriteGames;
            returnValue.IsAltImmune = isAltImmuneEditor.FieldValue;
            returnValue.TwitchChannelVerified = twitchChannelVerified.IsChecked;
            // Settings scope only lists arenas not already covered by the edit scope.
            List<string> fullArenas = returnValue.ArenaEditPermissions ?? new List<string>();
            // Settings scope drops arenas already in the edit scope. With edit ["a1"] and settings
            // ticked for a1 and a2, the result is ["a2"]. With edit ["*"] the result is always
            // empty.
            returnValue.ArenaSettingsPermissions = fullArenas.Contains("*")
                ? new List<string>()
                : arenaSettingsPermissions.Children.OfType<PermissionFieldEditor>().Where(x => x.FieldValue && !fullArenas.Contains(x.PermissionId)).Select(x => x.PermissionId).ToList();
            return returnValue;
        }
        set
        {
            // The previous player's sanctions must not drive this player's buttons until the
            // new ones arrive.
            _sanctions = new();
            // This resets the reveal buttons and text colour to the masked state, so a value
            // revealed for the previous player is not carried over. A null email is stored as an
            // empty string.
            password.Foreground = Brushes.White;
            revealPassword.Content = "REVEAL";
            email.Foreground = Brushes.White;
            revealEmail.Content = "REVEAL";
            _maskedEmail = value.Email ?? "";
            displayName.FieldValue = value.DisplayName;
            lastDisplayName.FieldValue = value.LastDisplayName;
            DisplayNameChanged = value.DisplayNameChanged;
            HasAvatar = value.HasAvatar;
            avatar.Source = new BitmapImage(new Uri(AvatarUrl.For(value.Uuid, value.HasAvatar)));
            uuid.FieldValue = value.Uuid;
            email.FieldValue = value.Email;
            password.FieldValue = value.Password;
            country.FieldValue = value.Country;
            twitchChannel.FieldValue = value.TwitchChannel;
            twitchChannelVerified.IsChecked = value.TwitchChannelVerified;
            RegistrationDate = value.RegistrationDate;
            // The registration date is stored as Unix milliseconds and shown in local time as
            // year-month-day hour:minute.
            registrationDate.FieldValue = DateTimeOffset.FromUnixTimeMilliseconds(value.RegistrationDate).LocalDateTime.ToString("yyyy-MM-dd HH:mm");
            // The note is cleared before its background load, so the previous player's note does
            // not show while the new one loads.
            adminNote.FieldValue = "";
            // None of these loads is awaited, because a property setter cannot await. The setter
            // returns while they are still running.
            LoadAdminNoteAsync(value.Uuid);
            LoadNameHistoryAsync(value.Uuid);
            LoadAchievementsAsync(value.Uuid);
            LoadClanWarsAsync(value.Uuid);
            SuspendedUntil = value.SuspendedUntil;
            SuspendedFor = value.SuspendedFor;
            TimeoutStrikes = value.TimeoutStrikes;
            TimeoutUntil = value.TimeoutUntil;
            HostPriority = value.HostPriority;
            RefreshSuspendActionState(value);
            // The remove-timeout button shows only while TimeoutUntil is still in the future. A
            // value equal to now counts as already expired.
            removeTimeout.Visibility = value.TimeoutUntil <= DateTimeOffset.Now.ToUnixTimeMilliseconds()
                ? Visibility.Collapsed
                : Visibility.Visible;
            systemPermissionsEditor.FieldValue = value.SystemPermissions;
            isTesterEditor.FieldValue = value.IsTester;
            _settings = value.Settings;
            _loginRecords = value.LoginRecords;
            _penaltyRecords = value.PenaltyRecords;
            _friends = value.Friends;
            _blocking = value.Blocking;
            _aboutMe = value.AboutMe ?? "";
            _discordHandle = value.DiscordHandle ?? "";
            _streamingGame = value.StreamingGame ?? "";
            _favoriteGames = value.FavoriteGames ?? new List<string>();

            arenaEditPermissions.Children.Clear();
            PermissionFieldEditor allArenaEditPermissionEditor = new()
            {
                Title = "All Arenas",
                PermissionId = "*",
                Margin = new Thickness(0, 0, 0, 5),
                Background = new SolidColorBrush(Color.FromScRgb(0.1f, 1.0f, 1.0f, 1.0f)),
            };
            allArenaEditPermissionEditor.OnFieldValueChanged += (a, b) =>
            {
                // The panel is empty only on this handler's first run after the setter cleared it.
                // Only that run ticks arenas from the account's saved list; later toggles rebuild
                // every arena unticked. Turning All on leaves the panel holding just the toggle
                // itself.
                List<string> perms = arenaEditPermissions.Children.Count == 0
                    ? value.ArenaEditPermissions
                    : [];

                arenaEditPermissions.Children.Clear();
                arenaEditPermissions.Children.Add(allArenaEditPermissionEditor);
                if (!allArenaEditPermissionEditor.FieldValue)
                    foreach (ArenaInfo arena in ArenaDatabase.Arenas.OrderBy(f => f.Game, StringComparer.OrdinalIgnoreCase).ThenBy(g => g.Name, StringComparer.OrdinalIgnoreCase))
                        arenaEditPermissions.Children.Add(new PermissionFieldEditor()
                        {
                            Title = "[" + arena.Game + "] " + arena.Name,
                            FieldValue = perms.Contains(arena.Id),
                            PermissionId = arena.Id,
                            Margin = new Thickness(0, 0, 0, 5),
                            Background = new SolidColorBrush(Color.FromScRgb(0.1f, 1.0f, 1.0f, 1.0f)),
                        });
            };
            // The initial value is assigned after the handler is attached, so the handler sees
            // this first value. "*" in the saved list means all arenas.
            allArenaEditPermissionEditor.FieldValue = value.ArenaEditPermissions.Contains("*");

            // Arena settings (matchmaker preferences).
            List<string> settingsScope = value.ArenaSettingsScope();
            arenaSettingsPermissions.Children.Clear();
            PermissionFieldEditor allArenaSettingsPermissionEditor = new()
            {
                Title = "All Arenas",
                PermissionId = "*",
                Margin = new Thickness(0, 0, 0, 5),
                Background = new SolidColorBrush(Color.FromScRgb(0.1f, 1.0f, 1.0f, 1.0f)),
            };
            allArenaSettingsPermissionEditor.OnFieldValueChanged += (a, b) =>
            {
                List<string> perms = arenaSettingsPermissions.Children.Count == 0
                    ? settingsScope
                    : [];

                arenaSettingsPermissions.Children.Clear();
                arenaSettingsPermissions.Children.Add(allArenaSettingsPermissionEditor);
                if (!allArenaSettingsPermissionEditor.FieldValue)
                    foreach (ArenaInfo arena in ArenaDatabase.Arenas.OrderBy(f => f.Game, StringComparer.OrdinalIgnoreCase).ThenBy(g => g.Name, StringComparer.OrdinalIgnoreCase))
                        arenaSettingsPermissions.Children.Add(new PermissionFieldEditor()
                        {
                            Title = "[" + arena.Game + "] " + arena.Name,
                            FieldValue = perms.Contains(arena.Id),
                            PermissionId = arena.Id,
                            Margin = new Thickness(0, 0, 0, 5),
                            Background = new SolidColorBrush(Color.FromScRgb(0.1f, 1.0f, 1.0f, 1.0f)),
                        });
            };
            allArenaSettingsPermissionEditor.FieldValue = settingsScope.Contains("*");

            appEditPermissions.Children.Clear();
            PermissionFieldEditor allAppEditPermissionEditor = new()
            {
                Title = "All Apps",
                PermissionId = "*",
                Margin = new Thickness(0, 0, 0, 5),
                Background = new SolidColorBrush(Color.FromScRgb(0.1f, 1.0f, 1.0f, 1.0f)),
            };
            allAppEditPermissionEditor.OnFieldValueChanged += (a, b) =>
            {
                List<string> perms = appEditPermissions.Children.Count == 0
                    ? value.AppEditPermissions
                    : [];

                appEditPermissions.Children.Clear();
                appEditPermissions.Children.Add(allAppEditPermissionEditor);
                // Unlike the arena lists, apps are not sorted. They are listed in the order
                // ApplicationDatabase.Applications returns them.
                if (!allAppEditPermissionEditor.FieldValue)
                    foreach (ApplicationInfo app in ApplicationDatabase.Applications)
                        appEditPermissions.Children.Add(new PermissionFieldEditor()
                        {
                            Title = app.Name,
                            FieldValue = perms.Contains(app.Id),
                            PermissionId = app.Id,
                            Margin = new Thickness(0, 0, 0, 5),
                            Background = new SolidColorBrush(Color.FromScRgb(0.1f, 1.0f, 1.0f, 1.0f)),
                        });
            };
            allAppEditPermissionEditor.FieldValue = value.AppEditPermissions.Contains("*");

            // Recorded penalties, newest first.
            penaltyRecordsStack.Visibility = value.PenaltyRecords.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
            // Both the panel and its row list are cleared, so rows from the previous player are
            // not rendered again.
            penaltyRecords.Children.Clear();
            _penaltyRows.Clear();
            // Each record is paired with the kind string that ClassifyLegacyPenalty gives for its
            // penalty text. RenderPenaltyRecords then draws the panel from these pairs.
            foreach (PlayerAccountPenaltyRecord record in value.PenaltyRecords.OrderByDescending(r => r.Date))
                _penaltyRows.Add(new KeyValuePair<PlayerAccountPenaltyRecord, string>(record, ClassifyLegacyPenalty(record.Penalty)));
            RenderPenaltyRecords();

            RebuildReportsAgainstSection(value.Uuid);

            RebuildPlayerIssuesAsync(value.Uuid);

            AppendModerationSanctionsAsync(value.Uuid);

            altAccountsStack.Visibility = Visibility.Visible;
            // The guard is raised only around this assignment, so the change caused by loading an
            // account can be told apart from an admin toggling the box.
            _suppressAltImmuneEvent = true;
            isAltImmuneEditor.FieldValue = value.IsAltImmune;
            _suppressAltImmuneEvent = false;
            RenderAltAccounts(value.Uuid, AccountDatabase.AccountAltAccounts[value.Uuid]);
            RenderPlayLocationsAsync(value.Uuid);

            // Latest ten login records.
            loginRecordsStack.Visibility = value.LoginRecords.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
            loginRecordsList.Children.Clear();
            // Records are sorted newest first and only the first ten are shown, whatever the total
            // count is.
            foreach (PlayerAccountLoginRecord record in value.LoginRecords.OrderByDescending(r => r.Date).Take(10))
            {
                // A date of zero or less is treated as unknown and shown as a dash.
                string dateText = record.Date > 0
                    ? DateTimeOffset.FromUnixTimeMilliseconds(record.Date).LocalDateTime.ToString("yyyy-MM-dd HH:mm")
                    : "—";
                string ipText = string.IsNullOrEmpty(record.IpAddress) ? "—" : record.IpAddress;
                string deviceText = string.IsNullOrEmpty(record.DeviceId) ? "—" : record.DeviceId;
                // Country flag, shown only when the record has a country.
                StackPanel row = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Margin = new Thickness(0, 0, 0, 4)
                };
                if (!string.IsNullOrEmpty(record.CountryIso))
                {
                    // If building the flag image throws, the flag is left out and the text part of
                    // the row is still added.
                    try
                    {
                        row.Children.Add(new Image
                        {
                            Source = new BitmapImage(new Uri("https://flagcdn.com/24x18/" + record.CountryIso + ".png")),
                            Width = 20,
                            Height = 15,
                            Margin = new Thickness(0, 0, 8, 0),
                            VerticalAlignment = VerticalAlignment.Center,
                            ToolTip = record.CountryName
                        });
                    }
                    catch { }
                }
                // For a record with no IP, country or device, the row reads as the date, then "IP:
                // —", then "DEVICE: —".
                row.Children.Add(new TextBlock()
                {
                    Text = dateText + "    IP: " + ipText + (string.IsNullOrEmpty(record.CountryName) ? "" : "  (" + record.CountryName + ")") + "    DEVICE: " + deviceText,
                    FontSize = 14,
                    VerticalAlignment = VerticalAlignment.Center,
                    Foreground = Brushes.White
                });
                loginRecordsList.Children.Add(row);
            }

            // Seed the specialBadges editors from the account's current badges.
            foreach (PermissionFieldEditor editor in specialBadges.Children.OfType<PermissionFieldEditor>())
                editor.FieldValue = value.SpecialBadges.Contains(editor.PermissionId);

            RefreshAdminMessages();
            RefreshAdminExtras(value.Uuid);
            LoadMatchTimeline(value.Uuid, false);
            // Donor panel reset + fetch state for the new account.
            RenderDonorState(default);
            // This fetches the new account's donor state after the panel has been reset to the
            // default state just above.
            RefreshDonorState(value.Uuid);
        }
    }

    /// <summary>Visible (the read-only note shows, Apply Changes greys out) when the user may not edit accounts.</summary>
    public Visibility ReadOnlyVisibility => AuthManager.CurentUser.SystemPermissions.EditAccounts ? Visibility.Collapsed : Visibility.Visible;

    /// <summary>
    /// The loading popup is shown before any work starts. The finally block closes it on success,
    /// on a false result and on an exception.
    /// </summary>
    private async void OnSaveChanges(object sender, RoutedEventArgs e)
    {
        var loadingPopup = new LoadingPopup();
        PopupVisualizer.ShowPopup(loadingPopup);
        try
        {
            var account = FieldValue;
            // If the update returns false, nothing is refreshed and no toast is shown. The editor
            // keeps the admin's unsaved edits.
            if (await AccountDatabase.UpdateAccount(account))
            {
                // The PLAYERS row and this editor show the saved account, as AccountsPage.OnSave does, so a second
                // Apply does not send the LastDisplayName and DisplayNameChanged of before a rename again.
                MissionControlPage.PlayersPage?.accounts.UpdateVirtualizer(true, false, true);
                // Reassigning FieldValue reruns the whole setter. The form and all of its panels
                // are rebuilt and every background load starts again.
                FieldValue = AccountDatabase.ByUuid(account.Uuid);
                // The toast uses the saved display name, or falls back to "Player" when the name
                // is empty.
                AdminUi.Toast((string.IsNullOrEmpty(account.DisplayName) ? "Player" : account.DisplayName) + " saved.",
                    AdminUi.ToastKind.Success);
            }
        }
        finally
        {
            loadingPopup.Dismiss();
        }
    }
}
