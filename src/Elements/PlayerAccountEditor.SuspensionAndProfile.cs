/*
 * Drives the suspension status panel, the timeout and avatar actions, the achievements list and
 * the clan war record for the account open in the editor. RefreshSuspendActionState chooses
 * between the legacy suspension fields on the account and an active app ban, then sets the buttons
 * and status texts. It passes the matching sanctions to RenderSanctionSources, which looks up
 * their linked reports in the loaded reports database. The issuer name, achievements and clan
 * record load asynchronously, and each loader compares the uuid it started with against the
 * current one before it changes the UI, so results for an account no longer shown are dropped.
 * Timeout and avatar actions set editor properties and then send the whole FieldValue through
 * AccountDatabase.UpdateAccount.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using QuabeVio.Shared.API;
using QuabeVio.Shared.Data;
using QuabeVio.Shared.Data.Accounts;
using QuabeVio.Shared.Data.Clans;
using QuabeVio.Shared.Data.Moderation;
using QuabeVio.Shared.Localization;
using QuabeVio.Shared.Utils;
using QuabeVio.MissionControl.Logic;
using QuabeVio.MissionControl.Database;
using QuabeVio.SharedUi.Elements;
using QuabeVio.SharedUi.Elements.BuiltInPopups;

namespace QuabeVio.MissionControl.Elements;

public partial class PlayerAccountEditor
{
    private void RefreshSuspendActionState(PlayerAccount account)
    {
        // Unix milliseconds, the same unit as SuspendedUntil and ExpiresAt, so these values can be
        // compared directly.
        var now = DateTimeOffset.Now.ToUnixTimeMilliseconds();

        // -2 marks a permanent suspension, and any other value counts only while it is still in
        // the future. For example, SuspendedUntil = now + 60000 is suspended, while now - 1, 0 or
        // -1 is not.
        var isSuspended = account.SuspendedUntil == -2L || account.SuspendedUntil > now;
        // The ban is only read when this returns true, or when isSuspended is false and
        // hasAnyAction is true, which implies the same thing.
        var hasBan = TryGetActiveAppBan(out var ban);
        var hasAnyAction = isSuspended || hasBan;
        // This count is independent of the two checks above, so it can be nonzero even when both
        // are false; that case is handled below.
        var active = ActiveSanctionCount(now);

        // exactly one of the two buttons is relevant at a time
        AdminUi.SetEnabled(suspend, !hasAnyAction);
        AdminUi.SetEnabled(pardon, hasAnyAction);
        // Opacity mirrors the enabled state, so the inactive button of the pair looks dimmed.
        suspend.Opacity = hasAnyAction ? 0.4 : 1.0;
        pardon.Opacity = hasAnyAction ? 1.0 : 0.4;

        // a scoped app ban can be modified without removing it first
        AdminUi.SetEnabled(editBan, hasBan);
        editBan.Opacity = hasBan ? 1.0 : 0.4;

        // There is neither a legacy suspension nor an app ban.
        if (!hasAnyAction)
        {
            if (active > 0)
            {
                // e.g. an IP ban: the player is listed everywhere as affected, but there is no
                // per-player ban record to show, so summarize the active sanctions instead
                suspendStatusReason.Text = $"{active} active sanction(s) on this player (ip / device / arena scope), check the penalty records below before sanctioning again.";
                suspendStatusUntil.Text = "";
                suspendStatusBy.Text = "";
                // A null _sanctions counts as empty, and only sanctions still active at this same
                // instant are listed.
                RenderSanctionSources((_sanctions ?? []).Where(a => a.IsActiveAt(now)));
                suspendStatusBlock.Visibility = Visibility.Visible;
                return;
            }

            // With nothing active at all, the whole status panel is hidden.
            suspendStatusBlock.Visibility = Visibility.Collapsed;
            return;
        }

        long untilMs;
        string reasonText;
        string issuedByDisplay;

        // When both a legacy suspension and a ban exist, the legacy fields take priority for the
        // texts.
        if (isSuspended)
        {
            // legacy v1 flag (e.g. set by the old API code)
            untilMs = account.SuspendedUntil;
            reasonText = string.IsNullOrEmpty(account.SuspendedFor) ? "(no reason recorded)" : account.SuspendedFor;
            // The legacy fields store no issuer id, so the name is read back out of the penalty
            // record text.
            issuedByDisplay = ParseSuspendingAdmin(account) ?? "—";
        }
        else
        {
            // v2 ban record backing this suspend
            untilMs = ban.IsPermanent ? -2L : ban.ExpiresAt;
            reasonText = string.IsNullOrEmpty(ban.ReasonText) ? "(no reason recorded)" : ban.ReasonText;
            if (ban.IssuedBy == "system")
            {
                issuedByDisplay = "system";
            }
            else if (!string.IsNullOrEmpty(ban.IssuedBy))
            {
                // This placeholder stays until ResolveSuspendIssuerAsync replaces it. The task is
                // discarded, so this refresh stays synchronous.
                issuedByDisplay = "...";
                _ = ResolveSuspendIssuerAsync(ban.IssuedBy);
            }
            else
            {
                var parsedAdmin = ParseSuspendingAdmin(account);
                issuedByDisplay = string.IsNullOrEmpty(parsedAdmin) ? "—" : parsedAdmin;
            }
        }

        // With -2 the text is "Until FOREVER" and has no remaining part. Otherwise it shows the
        // local date and time, followed by, for example, " (1d 3h left)".
        var untilText = untilMs == -2L
            ? "FOREVER"
            : DateTimeOffset.FromUnixTimeMilliseconds(untilMs).LocalDateTime.ToString("yyyy-MM-dd HH:mm");
        var remaining = untilMs == -2L ? "" : " (" + FormatRemaining(untilMs) + ")";

        // The count includes the sanction already shown, so 3 active sanctions add "+2 more".
        if (active > 1)
        {
            reasonText += $"   (+{active - 1} more active sanction(s), see penalty records)";
        }

        suspendStatusReason.Text = reasonText;
        suspendStatusUntil.Text = "Until " + untilText + remaining;
        suspendStatusBy.Text = "By " + issuedByDisplay;

        // the ban record that backs this suspend, and its full case (a ban plus the timeouts
        // given for the same reason under the same group id)
        IEnumerable<ModerationAction> cards;
        // Sharing a group id pulls in the whole case. The filter is not limited to active rows, so
        // expired timeouts in the same group are listed as well.
        if (!isSuspended && !string.IsNullOrEmpty(ban.GroupId))
        {
            cards = (_sanctions ?? []).Where(a => a.GroupId == ban.GroupId);
        }
        else
        {
            // A legacy suspension with no ban yields an empty list, which hides the reports
            // section.
            cards = hasBan ? [ban] : [];
        }

        RenderSanctionSources(cards);

        suspendStatusBlock.Visibility = Visibility.Visible;
    }

    private void RenderSanctionSources(IEnumerable<ModerationAction> rows)
    {
        // the reports behind this sanction (case rows only, a sanction does not always come from a report)
        suspendSourceReports.Children.Clear();
        // Materialized once because the rows are enumerated twice below.
        var rowList = rows.ToList();
        // A null SourceReportIds counts as none. Distinct shows a report once even when it is
        // linked from a ban and from a timeout in the same group.
        var reportIds = rowList.SelectMany(a => a.SourceReportIds ?? []).Distinct().ToList();
        if (reportIds.Count == 0)
        {
            suspendSourceReports.Visibility = Visibility.Collapsed;
            return;
        }

        // when every linked report was only derived (not recorded directly), say so
        var derived = rowList.Where(a => a.SourceReportIds != null && a.SourceReportIds.Count > 0).All(a => a.SourceReportsDerived);

        suspendSourceReports.Children.Add(new TextBlock
        {
            Text = derived
                ? (reportIds.Count == 1
                    ? "PROBABLY ISSUED FROM THIS REPORT (the same admin closed it right after the ban)"
                    : "PROBABLY ISSUED FROM THESE REPORTS (the same admin closed them right after the ban)")
                : (reportIds.Count == 1 ? "ISSUED FROM A PLAYER REPORT" : $"ISSUED FROM {reportIds.Count} PLAYER REPORTS"),
            FontSize = 12,
            FontWeight = FontWeights.SemiBold,
            Foreground = new SolidColorBrush(Color.FromArgb(255, 0xFF, 0xCB, 0xCB)),
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 6)
        });

        foreach (var reportId in reportIds)
        {
            // Reports are found only in the copy already loaded into this program's reports
            // database. The empty-Id check is what separates a found report from one that is not
            // loaded.
            var report = Database.ReportsDatabase.Reports.FirstOrDefault(r => r.Id == reportId);
            if (!string.IsNullOrEmpty(report.Id))
            {
                suspendSourceReports.Children.Add(ReportSummaryCard.Build(report, false));
            }
            else
            {
                // For a report that is not loaded, the text gives the admin site path instead of a
                // card.
                suspendSourceReports.Children.Add(new TextBlock
                {
                    Text = $"Report {reportId} is not loaded in Mission Control. Open it on the admin site: /reports?id={reportId}",
                    FontSize = 12,
                    Opacity = 0.85,
                    Foreground = Brushes.White,
                    TextWrapping = TextWrapping.Wrap
                });
            }
        }

        suspendSourceReports.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Returns the time left until untilMs, truncated rather than rounded. For example, 93,600,000
    /// ms (26h) gives "1d 2h left", 5,400,000 ms gives "1h 30m left", and any time already past
    /// gives "0m left".
    /// </summary>
    private static string FormatRemaining(long untilMs)
    {
        var now = DateTimeOffset.Now.ToUnixTimeMilliseconds();
        var remaining = untilMs - now;
        if (remaining <= 0) return "0m left";
        var span = TimeSpan.FromMilliseconds(remaining);
        if (span.TotalDays >= 1) return $"{(int)span.TotalDays}d {span.Hours}h left";
        if (span.TotalHours >= 1) return $"{(int)span.TotalHours}h {span.Minutes}m left";
        return $"{(int)span.TotalMinutes}m left";
    }

    /// <summary>
    /// Reason text format is: "{uuid} was suspended by {suspendingAdminDisplayName} for {reason}"
    /// </summary>
    private static string ParseSuspendingAdmin(PlayerAccount account)
    {
        // Callers turn a null result into "—".
        if (account.PenaltyRecords == null) return null;
        // Records are checked newest first, so the most recent matching suspension supplies the
        // name.
        foreach (var record in account.PenaltyRecords.OrderByDescending(x => x.Date))
        {
            if (string.IsNullOrEmpty(record.Penalty)) continue;
            const string marker = " was suspended by ";
            var idx = record.Penalty.IndexOf(marker, StringComparison.Ordinal);
            // Records missing either marker are skipped instead of ending the search.
            if (idx < 0) continue;
            var after = idx + marker.Length;
            var forIdx = record.Penalty.IndexOf(" for ", after, StringComparison.Ordinal);
            if (forIdx < 0) continue;
            // Takes the text between the marker and the first " for " after it. For example, "x
            // was suspended by Mod for spam" yields "Mod".
            return record.Penalty.Substring(after, forIdx - after);
        }
        return null;
    }

    private async Task ResolveSuspendIssuerAsync(string uuid)
    {
        // Remembers the most recently requested uuid. A later call overwrites it, so an earlier
        // lookup that finishes afterwards does not write its result.
        _suspendIssuerUuid = uuid;
        // The raw uuid is used when the lookup throws or returns no display name.
        var name = uuid;
        try
        {
            // The lookup uses the signed-in admin's credentials.
            var acct = await AccountsApi.GetAccountByUuid(AuthManager.CurentUser.AuthInfo(), uuid);
            if (acct.HasValue && !string.IsNullOrEmpty(acct.Value.DisplayName)) name = acct.Value.DisplayName;
        }
        catch
        {
            // fall back to the raw uuid
        }
        // only apply if the user has not switched accounts in the meantime
        if (_suspendIssuerUuid == uuid)
        {
            suspendStatusBy.Text = "By " + name;
        }
    }

    private void OnRemoveTimeout(object sender, System.Windows.RoutedEventArgs e)
    {
        // DoRemoveTimeout runs only after the admin confirms.
        AdminUi.Confirm("REMOVE TIMEOUT", "Lift this player's matchmaking timeout and reset their strikes?", DoRemoveTimeout, "REMOVE");
    }

    private async void DoRemoveTimeout()
    {
        // async void, so every failure of the save must be caught inside this method.
        var loading = new LoadingPopup();
        PopupVisualizer.ShowPopup(loading);

        // The button is hidden before the save starts.
        removeTimeout.Visibility = Visibility.Collapsed;
        TimeoutStrikes = 0;
        // -1 clears the timeout. This is a different value from the -2 used above to mark a
        // permanent suspension.
        TimeoutUntil = -1L;

        try
        {
            var res = await AccountDatabase.UpdateAccount(FieldValue);
            // A false result shows neither a toast nor an error.
            if (res) AdminUi.Toast("Timeout removed.", AdminUi.ToastKind.Success);
        }
        catch (Exception ex)
        {
            AdminUi.Error("The timeout could not be removed.", ex);
        }
        finally
        {
            loading.Dismiss();
        }
    }

    private void OnAvatarEnter(object sender, System.Windows.Input.MouseEventArgs e)
    {
        avatarHover.Visibility = Visibility.Visible;
    }

    private void OnAvatarLeave(object sender, System.Windows.Input.MouseEventArgs e)
    {
        // Hidden, unlike Collapsed, keeps the overlay's layout space, so nothing around the avatar
        // moves.
        avatarHover.Visibility = Visibility.Hidden;
    }

    private async void OnAvatarClicked(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        var ofd = new Microsoft.Win32.OpenFileDialog();
        // Only .png files can be picked.
        ofd.Filter = "Image Files (.png)|*.png";
        ofd.Multiselect = false;

        var res = ofd.ShowDialog();
        if (res == true)
        {
            var loading = new LoadingPopup();
            PopupVisualizer.ShowPopup(loading);
            try
            {
                // Uploads with the edited account's own auth info, not the admin's, and ignores
                // upload progress.
                await AccountsApi.UploadAccountAvatar(FieldValue.AuthInfo(), ofd.FileName, (i) => { });

                // force refresh the avatar
                var bitmapImage = new BitmapImage();
                bitmapImage.BeginInit();
                // OnLoad together with IgnoreImageCache makes WPF fetch the same URL again instead
                // of reusing the old cached image. The properties take effect only between
                // BeginInit and EndInit.
                bitmapImage.CacheOption = BitmapCacheOption.OnLoad;
                bitmapImage.CreateOptions = BitmapCreateOptions.IgnoreImageCache;
                bitmapImage.UriSource = new Uri(AvatarUrl.For(uuid.FieldValue, true));
                bitmapImage.EndInit();

                avatar.Source = bitmapImage;
                // HasAvatar is set before the account is saved, so the saved data includes it.
                HasAvatar = true;
                await AccountDatabase.UpdateAccount(FieldValue);
            }
            catch (Exception ex)
            {
                AdminUi.Error("The avatar could not be uploaded.", ex);
            }
            finally
            {
                loading.Dismiss();
            }
        }
    }

    private void OnRemoveAvatar(object sender, System.Windows.RoutedEventArgs e)
    {
        AdminUi.Confirm("REMOVE AVATAR", "Remove this player's avatar? They can upload a new one.", async () =>
        {
            // Only the flag is changed and saved here; the image on screen is left as it is.
            HasAvatar = false;
            var loading = new LoadingPopup();
            PopupVisualizer.ShowPopup(loading);
            try
            {
                var res = await AccountDatabase.UpdateAccount(FieldValue);
                if (res) AdminUi.Toast("Avatar removed.", AdminUi.ToastKind.Success);
            }
            catch (Exception ex)
            {
                AdminUi.Error("The avatar could not be removed.", ex);
            }
            finally
            {
                loading.Dismiss();
            }
        }, "REMOVE");
    }

    // ---------------- achievements ----------------

    private async Task LoadAchievementsAsync(string targetUuid)
    {
        // Cleared at once, so rows from the previous account are not shown while the request is in
        // flight.
        achievementsList.Children.Clear();
        achievementsEmpty.Visibility = Visibility.Collapsed;

        List<AchievementsApi.AdminAchievementRow> rows;
        try
        {
            rows = await AchievementsApi.GetAdminForPlayer(AuthManager.CurentUser.AuthInfo(), targetUuid);
        }
        catch
        {
            // A failed request leaves the list empty and the empty-state text hidden.
            return;
        }

        // Moves back to the UI thread and drops the result if the editor has switched to another
        // player.
        Dispatcher.Invoke(() =>
        {
            if (uuid.FieldValue != targetUuid) return;

            // Cleared again in case another load added rows while this one was waiting.
            achievementsList.Children.Clear();
            achievementsEmpty.Visibility = rows.Count == 0 ? Visibility.Visible : Visibility.Collapsed;

            string currentFamily = "";
            foreach (var row in rows)
            {
                // A header is added whenever the family changes between consecutive rows. For
                // example, families A, A, B, A produce the headers A, B, A.
                if (row.Family != currentFamily)
                {
                    currentFamily = row.Family;
                    achievementsList.Children.Add(new TextBlock
                    {
                        Text = (row.Family ?? "").ToUpperInvariant(),
                        FontSize = 11,
                        Opacity = 0.5,
                        Margin = new Thickness(0, 8, 0, 4)
                    });
                }

                achievementsList.Children.Add(BuildAchievementRow(row, targetUuid));
            }
        });
    }

    // ---------------- clans and the clan war records ----------------

    private async Task LoadClanWarsAsync(string targetUuid)
    {
        clanWarsList.Children.Clear();

        var auth = AuthManager.CurentUser.AuthInfo();

        ClanWarPlayerRecord rec;
        List<ClansApi.SeasonArena> arenas;
        try
        {
            rec = await ClansApi.AdminPlayerRecord(auth, targetUuid);
            // Both requests must succeed; if either one throws, the list is left empty.
            arenas = await ClansApi.AdminSeasonArenas(auth);
        }
        catch
        {
            return;
        }

        Dispatcher.Invoke(() =>
        {
            if (uuid.FieldValue != targetUuid) return;
            clanWarsList.Children.Clear();

            // The waiver editor is shown only when the record loaded and the player is in no clan.
            clanCreateWaivedEditor.Visibility = (rec == null || rec.Clan != null) ? Visibility.Collapsed : Visibility.Visible;

            if (rec == null)
            {
                clanWarsList.Children.Add(ClanWarsLine("Could not load the clan wars record.", 0.5));
                return;
            }

            // The flag is true only while the loaded value is assigned to the editor.
            _suppressClanWaiverEvent = true;
            clanCreateWaivedEditor.FieldValue = rec.CreateWaived;
            _suppressClanWaiverEvent = false;

            // Split(' ')[0] keeps only the text before the first space of the formatted join time.
            clanWarsList.Children.Add(ClanWarsLine(rec.Clan != null ? $"[{rec.Clan.Tag}] {rec.Clan.Name}  ·  {rec.Role} since {FormatDateTime(rec.JoinedAtMs).Split(' ')[0]}" : "Not in a clan.", rec.Clan != null ? 1.0 : 0.5));

            if (rec.ActiveBans.Count == 0)
            {
                clanWarsList.Children.Add(ClanWarsLine("No clan war ban.", 0.7));
            }

            foreach (var b in rec.ActiveBans)
            {
                // Copied into a local, so each LIFT button keeps its own arena id.
                var arenaId = b.ArenaId;
                clanWarsList.Children.Add(ClanWarsRow(
                    $"BANNED from clan wars in {b.ArenaName} until {FormatDateTime(b.UntilMs)}" + (string.IsNullOrEmpty(b.Text) ? "" : "  ·  " + b.Text),
                    "LIFT",
                    async () =>
                    {
                        // Lifting a ban calls AdminBan with 0 hours and an empty reason.
                        var r = await ClansApi.AdminBan(auth, arenaId, targetUuid, 0, "");
                        ReportClanWars(r, targetUuid);
                    },
                    new SolidColorBrush(Color.FromRgb(224, 139, 99))));
            }

            clanWarsList.Children.Add(ClanWarsLine($"Clan war dodges (strikes) in the last {rec.StrikeWindowDays} days: {rec.StrikesInWindow} of {rec.StrikesForBan} (reaching {rec.StrikesForBan} is an automatic clan war ban)", 0.7));

            // give a clan war ban (operators only)
            if (arenas.Count > 0)
            {
                clanWarsList.Children.Add(ClanWarsRow("", "BAN FROM CLAN WARS", () =>
                {
                    var list = string.Join(", ", arenas.Select(a => a.Name));

                    // This callback only opens the input popup and returns at once; the ban itself
                    // is sent from the popup's reply.
                    PopupVisualizer.ShowPopup(new TextInputPopup("BAN FROM CLAN WARS",
                        "Write: hours | reason" + (arenas.Count > 1 ? $" | arena (one of: {list})" : "") + ". The player sees the reason.",
                        "", "CONFIRM", "CANCEL", true), async data =>
                    {
                        // The input is split on '|' and each part trimmed. For example, "24 |
                        // cheating | East" becomes ["24", "cheating", "East"].
                        var parts = (data?.Length > 0 ? data[0] : "").Split('|').Select(x => x.Trim()).ToArray();

                        // Hours must parse as a positive integer.
                        if (parts.Length < 1 || !int.TryParse(parts[0], out var hours) || hours <= 0)
                        {
                            PopupVisualizer.ShowPopup(new MessagePopup("NOT DONE", "Write: hours | reason", false));
                            return;
                        }

                        if (parts.Length < 2 || parts[1] == "")
                        {
                            PopupVisualizer.ShowPopup(new MessagePopup("NOT DONE", "A reason is required, the player sees it. Write: hours | reason", false));
                            return;
                        }

                        // With a single arena, any third part is ignored. Otherwise the arena name
                        // must match exactly, ignoring case.
                        var arena = arenas.Count == 1 ? arenas[0] : arenas.FirstOrDefault(a => parts.Length > 2 && string.Equals(a.Name, parts[2], StringComparison.OrdinalIgnoreCase));
                        if (arena == null)
                        {
                            PopupVisualizer.ShowPopup(new MessagePopup("NOT DONE", $"Name one of these arenas after a second bar: {list}", false));
                            return;
                        }

                        var r = await ClansApi.AdminBan(auth, arena.Id, targetUuid, hours, parts.Length > 1 ? parts[1] : "");
                        ReportClanWars(r, targetUuid);
                    });

                    return Task.CompletedTask;
                }, new SolidColorBrush(Color.FromRgb(0xFF, 0x8C, 0x8C))));
            }

            if (rec.Medals.Count > 0)
            {
                clanWarsList.Children.Add(new TextBlock { Text = "MEDALS", FontSize = 11, Opacity = 0.5, Margin = new Thickness(0, 8, 0, 4) });
                foreach (var m in rec.Medals)
                {
                    // Copied into locals so each REVOKE button keeps its own medal.
                    var badge = m.Badge;
                    var source = m.Source;
                    clanWarsList.Children.Add(ClanWarsRow(m.Text + "  ·  " + m.ArenaName, "REVOKE", async () =>
                    {
                        // false revokes the medal given by this badge and source.
                        var r = await ClansApi.AdminSetMedal(auth, targetUuid, badge, source, false);
                        ReportClanWars(r, targetUuid);
                    }, new SolidColorBrush(Color.FromRgb(0xFF, 0x8C, 0x8C))));
                }
            }

            clanWarsList.Children.Add(new TextBlock { Text = "RECORD", FontSize = 11, Opacity = 0.5, Margin = new Thickness(0, 8, 0, 4) });

            if (rec.Entries.Count == 0)
            {
                clanWarsList.Children.Add(ClanWarsLine("Nothing on record.", 0.5));
            }

            // At most the first 40 entries are listed.
            foreach (var e in rec.Entries.Take(40))
            {
                // An end time is appended only when UntilMs is positive.
                clanWarsList.Children.Add(ClanWarsLine(
                    FormatDateTime(e.AtMs) + "  ·  " + ClanWarsKind(e.Kind) + " " + e.Text + (e.UntilMs > 0 ? " until " + FormatDateTime(e.UntilMs) : "")
                        + (string.IsNullOrEmpty(e.ArenaName) ? "" : "  ·  " + e.ArenaName)
                        + (string.IsNullOrEmpty(e.ActorName) ? "" : "  ·  by " + e.ActorName),
                    0.85));
            }
        });
    }

    /// <summary>
    /// Shows the failure and then reloads the record whether or not the call succeeded, so the list
    /// reflects the server's state.
    /// </summary>
    private void ReportClanWars(ClansApi.ClanResult r, string targetUuid)
    {
        Dispatcher.Invoke(() =>
        {
            // Only the part of the error before the first '|' is passed to the localizer.
            if (!r.Ok) PopupVisualizer.ShowPopup(new MessagePopup("NOT DONE", Loc.T(r.Error.Split('|')[0]), false));
        });
        _ = LoadClanWarsAsync(targetUuid);
    }

    private static TextBlock ClanWarsLine(string text, double opacity) =>
        new TextBlock
        {
            Text = text,
            FontSize = 13,
            Opacity = opacity,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 2, 0, 2)
        };
}
