/*
 * Fills and drives the activity and administration sections of the player account editor. These
 * cover promoting the player's Twitch channel to featured streamers, admin messages and warnings,
 * the match timeline, dodges, the social graph, the Discord handle and play locations. The async
 * loaders fetch from the APIs, then render through Dispatcher.Invoke. The admin extras and play
 * locations loaders first check that the editor still shows the account they asked about, so a
 * late reply cannot overwrite a newer player. Collapsible sections all go through ToggleSection
 * with their body and toggle control. The fields _matchesUuid and _discordHandle carry state
 * between handlers.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using QuabeVio.MissionControl.Database;
using QuabeVio.MissionControl.Logic;
using QuabeVio.Shared;
using QuabeVio.Shared.API;
using QuabeVio.Shared.Data.Accounts;
using QuabeVio.Shared.Data.AdminMessages;
using QuabeVio.Shared.Data.Moderation;
using QuabeVio.SharedUi.Elements;
using QuabeVio.SharedUi.Elements.BuiltInPopups;

namespace QuabeVio.MissionControl.Elements;

public partial class PlayerAccountEditor : UserControl
{
   /// <summary>
   /// The list is reloaded before the duplicate check so the check does not rely on an earlier
   /// read. The channel is lowercased so the check and the saved entry use the same form.
   /// </summary>
   private async void OnAddAsFeaturedStreamer(object sender, RoutedEventArgs e)
   {
      var account = FieldValue;
      // A null channel and a whitespace-only one both end up empty, so both show the "no channel"
      // popup.
      var channel = (twitchChannel.FieldValue ?? "").Trim();
      if (string.IsNullOrEmpty(channel))
      {
         PopupVisualizer.ShowPopup(new MessagePopup("NO TWITCH CHANNEL",
            "This player hasn't set a Twitch channel yet. Set one first, then try again."));
         return;
      }

      channel = channel.ToLowerInvariant();

      var loading = new LoadingPopup();
      PopupVisualizer.ShowPopup(loading);
      await FeaturedStreamersDatabase.Reload();

      // Stored channels are trimmed and compared case-insensitively, so " Foo " matches "foo".
      // When nothing matches, FirstOrDefault returns a default value with no Id, which the next
      // check treats as "not featured".
      var existing = FeaturedStreamersDatabase.Streamers.FirstOrDefault(s =>
         string.Equals((s.TwitchChannel ?? "").Trim(), channel, StringComparison.OrdinalIgnoreCase));
      if (!string.IsNullOrEmpty(existing.Id))
      {
         loading.Dismiss();
         PopupVisualizer.ShowPopup(new MessagePopup("ALREADY FEATURED",
            existing.DisplayName + " (twitch.tv/" + existing.TwitchChannel + ") is already on the Featured Streamers list."));
         return;
      }

      // An empty Id marks the entry as new. A null result from Save is treated as failure.
      var draft = new Shared.Data.Streamers.FeaturedStreamer
      {
         Id = "",
         DisplayName = account.DisplayName ?? "",
         TwitchChannel = channel,
         Game = "",
         Note = ""
      };
      var added = await FeaturedStreamersDatabase.Save(draft);
      loading.Dismiss();

      if (added != null)
         PopupVisualizer.ShowPopup(new MessagePopup("ADDED TO FEATURED",
            added.Value.DisplayName + " (twitch.tv/" + added.Value.TwitchChannel + ") is now a Featured Streamer."));
      else
         PopupVisualizer.ShowPopup(new MessagePopup("ADD FAILED", "Couldn't add the streamer. Check the server logs."));
   }


   /// <summary>
   /// Fetches every admin message and filters by recipient on the client. Warnings and other
   /// messages are then split into two separately sorted lists.
   /// </summary>
   public async void RefreshAdminMessages()
   {
      // Read before the await so the filter uses the account that was shown when the refresh
      // started.
      var targetUuid = FieldValue.Uuid;
      var all = await AdminMessagesApi.GetMessages(AuthManager.CurentUser.AuthInfo());

      var messages = all;
      // Runs on the UI thread because the list panels and text blocks are touched after the await.
      Dispatcher.Invoke(() =>
      {
         adminMessagesList.Children.Clear();

         var forTarget = messages.Values.Where(m => m.ToPlayerAccountUuid == targetUuid).ToList();

         var warnings = forTarget.Where(m => m.IsWarning)
            .OrderByDescending(m => m.Date).ToList();
         warningsList.Children.Clear();
         // An AcknowledgedDate of 0 means not yet seen. For example, three warnings with one
         // unacknowledged give "WARNINGS (3)" and "1 not seen yet".
         var unseen = warnings.Count(m => m.AcknowledgedDate == 0);
         warningsHeader.Text = "WARNINGS (" + warnings.Count + ")";
         warningsSummary.Text = warnings.Count == 0
            ? "This player has never been warned. Warn a player from one of their reports."
            : unseen > 0
               ? unseen + " not seen yet: the player gets the popup the next time the Arena is open and no game is running."
               : "The player has seen every warning.";
         foreach (var warning in warnings)
            warningsList.Children.Add(BuildAdminMessageRow(warning));

         // Sorted by AdminMessageStatusRank first, then newest first within each rank.
         var messagesToPlayer = forTarget.Where(m => !m.IsWarning)
            .OrderBy(m => AdminMessageStatusRank(m))
            .ThenByDescending(m => m.Date)
            .ToList();
         adminMessagesEmpty.Visibility = messagesToPlayer.Count == 0 ? Visibility.Visible : Visibility.Collapsed;

         foreach (var message in messagesToPlayer)
            adminMessagesList.Children.Add(BuildAdminMessageRow(message));
      });
   }

   /// <summary>Lower sorts first: open blocking notices, acknowledged blocking ones, released ones, then unread and read notices.</summary>
   private static int AdminMessageStatusRank(AdminMessage m)
   {
      // For example, a blocking message that is acknowledged but not released ranks 1. A released
      // blocking message ranks 2 whatever its acknowledgement. An unacknowledged non-blocking
      // message ranks 3.
      if (m.IsBlocking)
      {
         if (!m.AdminReleased && m.AcknowledgedDate == 0) return 0;
         return m.AdminReleased ? 2 : 1;
      }
      return m.AcknowledgedDate != 0 ? 4 : 3;
   }

   /// <summary>
   /// Ranks a penalty text by case-insensitive substring, and the first match wins, so "Banned
   /// after suspension" ranks 0. Null or unmatched text ranks 4.
   /// </summary>
   private static int PenaltyCategoryRank(string? penalty)
   {
      var lowered = penalty?.ToLowerInvariant() ?? "";
      if (lowered.Contains("banned")) return 0;
      if (lowered.Contains("suspended")) return 1;
      if (lowered.Contains("timed out")) return 2;
      if (lowered.Contains("pardoned")) return 3;
      return 4;
   }


   private void OnToggleAchievements(object sender, RoutedEventArgs e)
      => ToggleSection(achievementsBody, toggleAchievements);


   /// <summary>
   /// Shows this player's matches in the timeline, either the incidents or all of them.
   /// </summary>
   private void LoadMatchTimeline(string targetUuid, bool all)
   {
      // Remembered so the incidents and all buttons can reload the same player. The inactive
      // filter button is dimmed.
      _matchesUuid = targetUuid;
      matchTimelineHost.Children.Clear();
      matchesIncidentsButton.Opacity = all ? 0.55 : 1.0;
      matchesAllButton.Opacity = all ? 1.0 : 0.55;
      // Each call replaces the panel. The lambda captures targetUuid and all, so every reload of
      // this panel queries with the same filter.
      var panel = new MatchTimelinePanel(
         () => MatchesApi.GetForPlayer(AuthManager.CurentUser.AuthInfo(), targetUuid, all), false, null);
      matchTimelineHost.Children.Add(panel);
      panel.Reload();
   }

   private void OnMatchesIncidents(object sender, RoutedEventArgs e)
   {
      // An empty _matchesUuid means no timeline has been loaded yet, so the button does nothing.
      if (_matchesUuid != "") LoadMatchTimeline(_matchesUuid, false);
   }

   private void OnMatchesAll(object sender, RoutedEventArgs e)
   {
      if (_matchesUuid != "") LoadMatchTimeline(_matchesUuid, true);
   }

   private void OnToggleClanWars(object sender, RoutedEventArgs e)
      => ToggleSection(clanWarsBody, toggleClanWars);


   // -- Administration: dodges, social graph, Discord handle --------------------------------

   /// <summary>
   /// Loads the admin-only sections: linked providers, match dodges and the social graph.
   /// </summary>
   private async void RefreshAdminExtras(string? targetUuid)
   {
      // Placeholders are reset before the await so the previous account's data is not shown while
      // loading.
      linkedProvidersLabel.Text = "Loading...";
      matchDodgesSummary.Text = "Loading...";
      matchDodgesRecent.Visibility = Visibility.Collapsed;
      socialGraphBody.Children.Clear();
      socialGraphHeader.Text = "SOCIAL GRAPH";
      discordHandleInput.FieldValue = _discordHandle;

      AdminPlayerExtras? extras = null;
      // Any exception is swallowed and leaves extras null, which shows "Could not load." in both
      // sections.
      try { extras = await AccountsApi.GetAdminExtras(AuthManager.CurentUser.AuthInfo(), targetUuid); }
      catch { }

      Dispatcher.Invoke(() =>
      {
         // Drops the result if the editor has switched to another account during the request.
         if (uuid.FieldValue != targetUuid) return;

         if (extras == null)
         {
            linkedProvidersLabel.Text = "Could not load.";
            matchDodgesSummary.Text = "Could not load.";
            return;
         }

         linkedProvidersLabel.Text = "Google: " + (extras.LinkedGoogle ? "yes" : "no")
                                   + "    Discord: " + (extras.LinkedDiscord ? "yes" : "no");

         RenderMatchDodges(extras);
         RenderSocialGraph(extras);
      });
   }

   private void RenderMatchDodges(AdminPlayerExtras e)
   {
      // The same summary block is reused across accounts, so the dimmed opacity set here is
      // restored to 1 on the other path.
      if (e.DodgeTotal == 0)
      {
         matchDodgesSummary.Text = "No dodges recorded. Counts accepting a quick match and then leaving before the game started, quick match and clan war forfeits, and older in-game leaves. Not declines on the accept screen, and not dodges an admin ruled accidental.";
         matchDodgesSummary.Opacity = 0.6;
         return;
      }

      matchDodgesSummary.Opacity = 1;
      // For example, a total of 3 with 2 left at game start, 1 in-game, no clan wars and a last
      // time gives "3 deliberate dodges · 2 left at game start, 1 in-game · last" plus the local
      // date and time. The clan war and "last" parts appear only when their values are above 0.
      matchDodgesSummary.Text = e.DodgeTotal + " deliberate dodge" + (e.DodgeTotal == 1 ? "" : "s")
                              + " · " + e.DodgeAcceptedThenLeft + " left at game start, "
                              + e.DodgeInGame + " in-game"
                              + (e.DodgeClanWar > 0 ? ", " + e.DodgeClanWar + " clan war" + (e.DodgeClanWar == 1 ? "" : "s") : "")
                              + (e.DodgeLastMs > 0 ? " · last " + DateTimeOffset.FromUnixTimeMilliseconds(e.DodgeLastMs).LocalDateTime.ToString("yyyy-MM-dd HH:mm") : "");

      // With no recent entries the line stays collapsed, as set by RefreshAdminExtras. Any kind
      // other than "in_game" or "clan_war" is labelled "game start".
      if (e.RecentDodges.Count > 0)
      {
         matchDodgesRecent.Text = "Recent: " + string.Join(" · ", e.RecentDodges.Select(d =>
            (d.Kind == "in_game" ? "in-game" : d.Kind == "clan_war" ? "clan war" : "game start") + " "
            + DateTimeOffset.FromUnixTimeMilliseconds(d.AtMs).LocalDateTime.ToString("yyyy-MM-dd")));
         matchDodgesRecent.Visibility = Visibility.Visible;
      }
   }

   private void RenderSocialGraph(AdminPlayerExtras e)
   {
      socialGraphBody.Children.Clear();
      // The total only decides whether to show the empty message. The header counts friends alone.
      var total = e.Friends.Count + e.OutgoingFriendRequests.Count + e.IncomingFriendRequests.Count + e.Blocking.Count;
      socialGraphHeader.Text = "SOCIAL GRAPH (" + e.Friends.Count + " FRIEND" + (e.Friends.Count == 1 ? "" : "S") + ")";

      if (total == 0)
      {
         socialGraphBody.Children.Add(new TextBlock
         {
            Text = "No friends, requests or blocks.",
            Opacity = 0.5,
            FontStyle = FontStyles.Italic,
            FontSize = 13
         });
         return;
      }

      // Once any group has entries, all four groups are drawn, and empty ones show "None".
      AddSocialGroup("FRIENDS", e.Friends);
      AddSocialGroup("OUTGOING FRIEND REQUESTS", e.OutgoingFriendRequests);
      AddSocialGroup("INCOMING FRIEND REQUESTS", e.IncomingFriendRequests);
      AddSocialGroup("BLOCKING", e.Blocking);
   }

   private void AddSocialGroup(string label, List<AdminPlayerLink> people)
   {
      socialGraphBody.Children.Add(new TextBlock
      {
         Text = label + " (" + people.Count + ")",
         FontSize = 11,
         Opacity = 0.6,
         Margin = new Thickness(0, 6, 0, 4)
      });

      if (people.Count == 0)
      {
         socialGraphBody.Children.Add(new TextBlock
         {
            Text = "None",
            Opacity = 0.5,
            FontStyle = FontStyles.Italic,
            FontSize = 12
         });
         return;
      }

      var flow = new WrapPanel();
      // Shows at most 40 people. For example, 45 people give 40 entries plus "...and 5 more".
      foreach (var person in people.Take(40))
      {
         var account = AccountDatabase.ByUuid(person.Uuid);
         // An account with no Uuid counts as not found locally, so it gets a plain display name
         // instead of a clickable label.
         if (!string.IsNullOrEmpty(account.Uuid))
         {
            flow.Children.Add(new MiniPlayerLabel
            {
               Player = account.PublicInfo(),
               Margin = new Thickness(0, 0, 10, 5),
               OnShouldShowPlayerProfile = OnPlayerShouldShowProfile
            });
         }
         else
         {
            flow.Children.Add(new TextBlock
            {
               Text = person.DisplayName,
               FontSize = 13,
               Opacity = 0.8,
               Margin = new Thickness(0, 0, 14, 5),
               VerticalAlignment = VerticalAlignment.Center
            });
         }
      }
      socialGraphBody.Children.Add(flow);

      if (people.Count > 40)
      {
         socialGraphBody.Children.Add(new TextBlock
         {
            Text = "...and " + (people.Count - 40) + " more",
            FontSize = 11,
            Opacity = 0.6
         });
      }
   }

   private void OnToggleSocialGraph(object sender, RoutedEventArgs e)
      => ToggleSection(socialGraphBody, toggleSocialGraph);

   private async void OnSaveDiscordHandle(object sender, RoutedEventArgs e)
   {
      // Captured before the await so the later check can tell whether the editor still shows this
      // account.
      var targetUuid = uuid.FieldValue;
      var handle = (discordHandleInput.FieldValue ?? "").Trim();

      // Disabled during the request. The finally block re-enables it whether the save succeeds, is
      // refused or throws.
      AdminUi.SetEnabled(saveDiscordHandle, false);
      try
      {
         var result = await AccountsApi.SetDiscordHandle(AuthManager.CurentUser.AuthInfo(), targetUuid, handle);
         // Only the literal "ok" counts as success. Any other reply is shown inside the error
         // message.
         if (result == "ok")
         {
            // The cached handle is cut to 64 characters, so a 70-character handle keeps its first
            // 64. It is stored only if the same account is still shown.
            if (uuid.FieldValue == targetUuid)
               _discordHandle = handle.Length > 64 ? handle[..64] : handle;
            AdminUi.Toast("Discord handle saved.", AdminUi.ToastKind.Success);
         }
         else
         {
            AdminUi.Error("The Discord handle was not saved (" + result + ").", null);
         }
      }
      catch (Exception exception)
      {
         AdminUi.Error("The Discord handle was not saved.", exception);
      }
      finally
      {
         AdminUi.SetEnabled(saveDiscordHandle, true);
      }
   }

   private void OnToggleNameHistory(object sender, RoutedEventArgs e)
      => ToggleSection(nameHistoryBody, toggleNameHistory);


   private void OnToggleAdminMessages(object sender, RoutedEventArgs e)
      => ToggleSection(adminMessagesBody, toggleAdminMessages);

   private void OnToggleAltAccounts(object sender, RoutedEventArgs e)
      => ToggleSection(altAccounts, toggleAltAccounts);

   private void OnTogglePlayLocations(object sender, RoutedEventArgs e)
      => ToggleSection(playLocationsBody, togglePlayLocations);

   /// <summary>Where this player's account is played from on this platform.</summary>
   private async Task RenderPlayLocationsAsync(string accountUuid)
   {
      // The loading placeholder is replaced once the request finishes, whether it succeeded or
      // not.
      playLocationsList.Children.Clear();
      playLocationsList.Children.Add(new TextBlock
      {
         Text = "Loading...", FontSize = 13, Opacity = 0.5, FontStyle = FontStyles.Italic
      });

      PlayLocations? loc = null;
      try
      {
         loc = await Shared.API.ManagementApi.GetPlayLocations(
            QuabeVio.MissionControl.Logic.AuthManager.CurentUser.AuthInfo(), accountUuid);
      }
      catch { /* the panel says the load failed, which is the useful answer */ }

      Dispatcher.Invoke(() =>
      {
         if (FieldValue.Uuid != accountUuid) return; // they switched account while it loaded
         playLocationsList.Children.Clear();

         if (loc == null)
         {
            playLocationsList.Children.Add(new TextBlock
            {
               Text = "Could not load where this player plays.",
               FontSize = 13, Opacity = 0.6, FontStyle = FontStyles.Italic
            });
            return;
         }

         AddPlayLocationGroup("DEVICES", loc.Devices, false, loc.LinkWindowDays);
         AddPlayLocationGroup("IP ADDRESSES", loc.Ips, true, loc.LinkWindowDays);

         var note = "";
         // A CountingSinceMs of 0 leaves out the counting-start sentence, so the note mentions
         // only IP retention. The date is formatted in UTC with the invariant culture.
         if (loc.CountingSinceMs > 0)
            note = "Days are counted from " + DateTimeOffset.FromUnixTimeMilliseconds(loc.CountingSinceMs)
               .UtcDateTime.ToString("d MMM yyyy", System.Globalization.CultureInfo.InvariantCulture)
               + ". Anything older only shows the last day it was seen. ";
         note += "IP days are deleted after " + loc.IpRetentionDays + " days, like the addresses themselves.";

         playLocationsList.Children.Add(new TextBlock
         {
            Text = note,
            FontSize = 11,
            Opacity = 0.45,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 6, 0, 0)
         });
      });
   }

   /// <summary>
   /// One header, then the first five rows. The rest sit behind a toggle.
   /// </summary>
   private void AddPlayLocationGroup(string title, List<PlayLocation> rows, bool isIp, int linkWindowDays)
   {
      playLocationsList.Children.Add(new TextBlock
      {
         Text = title + "  " + rows.Count,
         FontSize = 13, FontWeight = FontWeights.SemiBold,
         Margin = new Thickness(0, 6, 0, 4)
      });

      if (rows.Count == 0)
      {
         playLocationsList.Children.Add(new TextBlock
         {
            Text = isIp ? "No addresses on record." : "No devices on record.",
            FontSize = 13, Opacity = 0.5, FontStyle = FontStyles.Italic
         });
         return;
      }

      // Never below 1, even when every row has 0 days.
      var maxDays = Math.Max(1, rows.Max(r => r.Days));

      var more = new StackPanel { Visibility = Visibility.Collapsed };
      for (var i = 0; i < rows.Count; i++)
      {
         // The highlight flag is set only for the first row, only when the group has more than one
         // row and that row has days. Rows keep the order they arrived in.
         var rowControl = BuildPlayLocationRow(
            rows[i], i == 0 && rows.Count > 1 && rows[0].Days > 0, isIp, maxDays, linkWindowDays);
         // For example, 8 rows show 5 directly and put 3 in the collapsed panel behind "Show 3
         // more".
         if (i < 5) playLocationsList.Children.Add(rowControl);
         else more.Children.Add(rowControl);
      }

      if (more.Children.Count > 0)
      {
         var toggle = new TextBlock
         {
            Text = "Show " + more.Children.Count + " more",
            FontSize = 12, FontWeight = FontWeights.SemiBold,
            Cursor = Cursors.Hand,
            HorizontalAlignment = HorizontalAlignment.Left,
            Margin = new Thickness(0, 2, 0, 4)
         };
         // The count is captured so the toggle can restore its "Show N more" text after
         // collapsing.
         var hidden = more.Children.Count;
         toggle.MouseLeftButtonUp += (_, _) =>
         {
            var expanded = more.Visibility == Visibility.Visible;
            more.Visibility = expanded ? Visibility.Collapsed : Visibility.Visible;
            toggle.Text = expanded ? "Show " + hidden + " more" : "Show fewer";
         };
         playLocationsList.Children.Add(toggle);
         playLocationsList.Children.Add(more);
      }
   }

}
