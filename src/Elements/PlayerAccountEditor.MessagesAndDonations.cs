/*
 * Fills the parts of the player account editor that show reports filed against a player, admin
 * messages and the donor subscription panel. Report and message rows are built as plain WPF
 * elements in code, and the release and follow-up actions on a message send through
 * AdminMessagesApi and then call RefreshAdminMessages to redraw. The donor panel follows a
 * fetch-then-render path: RefreshDonorState loads the subscription and hands it to
 * RenderDonorState on the dispatcher. The grant and reset handlers call DonationsAdminApi for the
 * account in FieldValue, report the outcome through ShowDonorActionResult and reload the donor
 * state when the call succeeds.
 */
using QuabeVio.MissionControl.Database;
using QuabeVio.MissionControl.Logic;
using QuabeVio.Shared.API;
using QuabeVio.Shared.Data.Accounts;
using QuabeVio.Shared.Data.AdminMessages;
using QuabeVio.Shared.Data.Donations;
using QuabeVio.Shared.Data.Reports;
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
        /// <summary>
        /// Rebuilds the list from scratch on every call, so calling it again after the reports
        /// change leaves no stale cards behind.
        /// </summary>
        internal void RebuildReportsAgainstSection(string playerUuid)
        {
            // Keeps only player reports whose referenced object is this player. They are sorted by
            // StatusRank first and newest first within each status, so an older open report still
            // comes before a newer dismissed one.
            List<ReportInfo> theirReports = ReportsDatabase.Reports
                .Where(r => r.Type == "player_report" && r.ReferencedObjectId == playerUuid)
                .OrderBy(r => StatusRank(r.Status))
                .ThenByDescending(r => r.Date)
                .ToList();

            reportsAgainst.Children.Clear();

            // Hides the whole section, heading included, when the player has no reports.
            reportsAgainstStack.Visibility = theirReports.Count > 0 ? Visibility.Visible : Visibility.Collapsed;

            foreach (ReportInfo r in theirReports)
                reportsAgainst.Children.Add(ReportSummaryCard.Build(r, false));
        }

        /// <summary>
        /// Lower ranks sort first. Open reports lead, and any status not listed here, including
        /// null, gets 4 and sinks to the bottom.
        /// </summary>
        private static int StatusRank(string status) => status switch
        {
            "open"      => 0,
            "dismissed" => 1,
            "handled"   => 2,
            "retracted" => 3,
            _           => 4,
        };

        /// <summary>
        /// Uses the body's current visibility as the only open/closed state. Anything other than
        /// Visible, Hidden included, counts as closed and is opened.
        /// </summary>
        private static void ToggleSection(FrameworkElement body, System.Windows.Controls.Button toggleButton)
        {
            bool currentlyOpen = body.Visibility == Visibility.Visible;
            body.Visibility = currentlyOpen ? Visibility.Collapsed : Visibility.Visible;
            // The button shows "+" while the section is collapsed and "−" while it is open.
            toggleButton.Content = currentlyOpen ? "+" : "−";
        }

        /// <summary>
        /// Builds one read-only card for an admin message. Action buttons are added only while a
        /// blocking message is still unreleased.
        /// </summary>
        private FrameworkElement BuildAdminMessageRow(AdminMessage m)
        {
            Border card = new Border
            {
                Background = new SolidColorBrush(Color.FromArgb(0x33, 255, 255, 255)),
                Padding = new Thickness(12),
                Margin = new Thickness(0, 0, 0, 8),
            };
            // Warnings are marked with a left-edge bar only, 3 pixels wide. The other three sides
            // have zero thickness.
            if (m.IsWarning)
            {
                card.BorderBrush = new SolidColorBrush(Color.FromRgb(0xE5, 0xB1, 0x4D));
                card.BorderThickness = new Thickness(3, 0, 0, 0);
            }

            StackPanel inner = new StackPanel { Orientation = System.Windows.Controls.Orientation.Vertical };

            // The star column gives the subject all remaining width, and the auto column keeps the
            // status text at its natural width on the right.
            Grid headerGrid = new Grid();
            headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            System.Windows.Controls.TextBlock subjectLabel = new System.Windows.Controls.TextBlock
            {
                Text = string.IsNullOrEmpty(m.Subject) && m.IsWarning ? "Warning" : m.Subject,
                FontSize = 14,
                FontWeight = FontWeights.SemiBold,
            };
            Grid.SetColumn(subjectLabel, 0);
            headerGrid.Children.Add(subjectLabel);

            // An AcknowledgedDate of 0 means the player has not acknowledged the message. For
            // blocking messages a release takes priority over acknowledgement, so a released
            // message reads RELEASED whether or not it was read. Warnings show the acknowledgement
            // time in local time when there is one.
            string statusText = m.IsWarning
                ? (m.AcknowledgedDate != 0L ? "SEEN " + DateTimeOffset.FromUnixTimeMilliseconds(m.AcknowledgedDate).LocalDateTime.ToString("yyyy-MM-dd HH:mm") : "NOT SEEN YET")
                : m.IsBlocking
                    ? (m.AdminReleased ? "RELEASED"
                       : m.AcknowledgedDate != 0L ? "AWAITING RELEASE" : "BLOCKING · UNREAD")
                    : (m.AcknowledgedDate != 0L ? "READ" : "UNREAD");
            System.Windows.Controls.TextBlock statusLabel = new System.Windows.Controls.TextBlock
            {
                Text = statusText,
                FontSize = 11,
                Opacity = 0.7,
                FontWeight = FontWeights.SemiBold,
            };
            Grid.SetColumn(statusLabel, 1);
            headerGrid.Children.Add(statusLabel);

            inner.Children.Add(headerGrid);

            inner.Children.Add(new System.Windows.Controls.TextBlock
            {
                Text = DateTimeOffset.FromUnixTimeMilliseconds(m.Date).LocalDateTime.ToString("yyyy-MM-dd HH:mm"),
                FontSize = 11,
                Opacity = 0.5,
                Margin = new Thickness(0, 2, 0, 0),
            });
            inner.Children.Add(new System.Windows.Controls.TextBlock
            {
                Text = m.Body,
                FontSize = 13,
                Margin = new Thickness(0, 8, 0, 0),
                TextWrapping = TextWrapping.Wrap,
            });

            // The reply is shown only for blocking messages that have been acknowledged and carry
            // a non-empty reply. A reply on a non-blocking message is never displayed.
            if (m.IsBlocking && m.AcknowledgedDate != 0L && !string.IsNullOrEmpty(m.PlayerReply))
            {
                Border replyCard = new Border
                {
                    Background = new SolidColorBrush(Color.FromArgb(0x40, 0x4A, 0x6F, 0xA5)),
                    Padding = new Thickness(8),
                    Margin = new Thickness(0, 8, 0, 0),
                };
                StackPanel replyInner = new StackPanel();
                replyInner.Children.Add(new System.Windows.Controls.TextBlock
                {
                    Text = "PLAYER REPLY",
                    FontSize = 11,
                    FontWeight = FontWeights.SemiBold,
                    Opacity = 0.7,
                });
                replyInner.Children.Add(new System.Windows.Controls.TextBlock
                {
                    Text = m.PlayerReply,
                    FontSize = 13,
                    Margin = new Thickness(0, 4, 0, 0),
                    TextWrapping = TextWrapping.Wrap,
                });
                replyCard.Child = replyInner;
                inner.Children.Add(replyCard);
            }

            if (m.IsBlocking && !m.AdminReleased)
            {
                StackPanel actions = new StackPanel
                {
                    Orientation = System.Windows.Controls.Orientation.Horizontal,
                    Margin = new Thickness(0, 10, 0, 0),
                };

                System.Windows.Controls.Button releaseButton = new System.Windows.Controls.Button
                {
                    Content = "RELEASE BLOCK",
                    Style = (Style)FindResource("MiniButton"),
                    Padding = new Thickness(5, 0, 5, 0),
                    FontSize = 14,
                    Height = 32,
                };
                // The click handlers act on this message object itself, so the release below
                // changes the same instance that was passed in.
                AdminMessage capturedMsg = m;
                releaseButton.Click += async (_, _) =>
                {
                    // The flag is set on the local object before the send, so the updated message
                    // that goes to the server already has it set.
                    capturedMsg.AdminReleased = true;
                    await AdminMessagesApi.SendOrUpdate(AuthManager.CurentUser.AuthInfo(), capturedMsg);
                    RefreshAdminMessages();
                };
                actions.Children.Add(releaseButton);

                // A follow-up is offered only after the player has acknowledged the blocking
                // message.
                if (m.AcknowledgedDate != 0L)
                {
                    System.Windows.Controls.Button followUpButton = new System.Windows.Controls.Button
                    {
                        Content = "REPLY (FOLLOW-UP)",
                        Style = (Style)FindResource("MiniButton"),
                        Padding = new Thickness(5, 0, 5, 0),
                        FontSize = 14,
                        Height = 32,
                        Margin = new Thickness(8, 0, 0, 0),
                    };
                    followUpButton.Click += (_, _) => OnSendFollowUp(capturedMsg);
                    actions.Children.Add(followUpButton);
                }

                inner.Children.Add(actions);
            }

            card.Child = inner;
            return card;
        }

        /// <summary>
        /// Asks for a subject and body, then sends a new blocking message to the same player as the
        /// parent message.
        /// </summary>
        private void OnSendFollowUp(AdminMessage parent)
        {
            PopupVisualizer.ShowPopup(new DoubleTextInputPopup(
                "FOLLOW UP",
                $"Send a follow-up to {FieldValue.DisplayName}. Treated as a fresh blocking message, the player must reply before the original block lifts.",
                "Subject",
                "Body"
            ), result =>
            {
                // A null or short result array means the popup returned no usable input, so
                // nothing is sent.
                if (result == null || result.Length < 2) return;
                // A blank subject falls back to "Re: " plus the parent's subject. A blank body
                // cancels the send entirely, with no message shown to the admin.
                string followSub = string.IsNullOrWhiteSpace(result[0]) ? "Re: " + parent.Subject : result[0];
                string followBody = result[1] ?? "";
                if (string.IsNullOrWhiteSpace(followBody)) return;
                AdminMessage followUp = new AdminMessage(
                    "",
                    0L,
                    AuthManager.CurentUser.Uuid,
                    parent.ToPlayerAccountUuid,
                    followSub,
                    followBody,
                    true
                );
                LoadingPopup loading = new LoadingPopup();
                PopupVisualizer.ShowPopup(loading, null, null);
                // The send runs on a thread-pool task, so every UI change after it goes through
                // Dispatcher.Invoke.
                Task.Run(async () =>
                {
                    try
                    {
                        await AdminMessagesApi.SendOrUpdate(AuthManager.CurentUser.AuthInfo(), followUp);
                    }
                    catch (Exception ex)
                    {
                        // On failure the loading popup is closed and the error is shown. The
                        // return skips the refresh, so the message list stays as it was.
                        Dispatcher.Invoke(() =>
                        {
                            loading.Dismiss();
                            System.Windows.MessageBox.Show("Follow-up send failed: " + ex.Message);
                        });
                        return;
                    }
                    Dispatcher.Invoke(() =>
                    {
                        loading.Dismiss();
                        RefreshAdminMessages();
                    });
                });
            }, null);
        }

        /// <summary>
        /// Fire-and-forget loader for the donor panel. An empty uuid is ignored.
        /// </summary>
        private async void RefreshDonorState(string userUuid)
        {
            if (string.IsNullOrEmpty(userUuid)) return;
            try
            {
                DonorSubscription? sub = await DonationsAdminApi.GetSubscription(
                    QuabeVio.MissionControl.Logic.AuthManager.CurentUser.AuthInfo(), userUuid);
                // A null subscription is rendered as the default value of the struct, so the panel
                // is always redrawn after a successful fetch.
                Dispatcher.Invoke(() => RenderDonorState(sub.GetValueOrDefault()));
            }
            catch
            {
            }
        }

        /// <summary>
        /// Fills every donor label from one subscription value. The tier branches are checked in
        /// order, so an inactive tier 2 subscription lands on the expired branch, not the tier 1
        /// branch.
        /// </summary>
        private void RenderDonorState(DonorSubscription sub)
        {
            // The time is read once, so the active check and the days-left count use the same
            // instant.
            long nowMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            if (sub.IsActiveTier2(nowMs))
            {
                donorTierLabel.Text = "Tier 2 - active";
                donorTierLabel.Foreground = new SolidColorBrush((System.Windows.Media.Color)ColorConverter.ConvertFromString("#FF8AD78F"));
                int left = sub.DaysLeftTier2(nowMs);
                // Uses the singular only for exactly 1, so 0 reads "0 days left".
                donorDaysLabel.Text = left == 1 ? "1 day left" : $"{left} days left";
            }
            else if (sub.Tier == 2)
            {
                donorTierLabel.Text = "Tier 2 - expired";
                donorTierLabel.Foreground = new SolidColorBrush((System.Windows.Media.Color)ColorConverter.ConvertFromString("#FFFFB347"));
                donorDaysLabel.Text = "expired";
            }
            else if (sub.Tier == 1)
            {
                donorTierLabel.Text = "Tier 1 supporter";
                donorTierLabel.Foreground = new SolidColorBrush((System.Windows.Media.Color)ColorConverter.ConvertFromString("#FFFFFFFF"));
                donorDaysLabel.Text = "no cosmetics";
            }
            else
            {
                donorTierLabel.Text = "No donations";
                donorTierLabel.Foreground = new SolidColorBrush((System.Windows.Media.Color)ColorConverter.ConvertFromString("#FFCCCCCC"));
                donorDaysLabel.Text = "";
            }

            // Converts the whole number of cents to euros with two decimals. For example, 12345
            // becomes 123.45 EUR, and 5 becomes 0.05 EUR.
            donorCumulativeLabel.Text = "Lifetime: " + ((decimal)sub.CumulativeAmountCents / 100m).ToString("F2") + " EUR";

            ApplySwatch(donorColorSwatch, donorColorLabel, sub.ColorHex);
            ApplySwatch(donorAccentSwatch, donorAccentLabel, sub.AccentHex);
            ApplySwatch(donorBackgroundSwatch, donorBackgroundLabel, sub.BackgroundHex);

            string? channelId = sub.YouTubeChannelId;
            if (string.IsNullOrEmpty(channelId))
            {
                donorYouTubeLabel.Text = "-";
            }
            else
            {
                donorYouTubeLabel.Text = channelId + (sub.YouTubeChannelVerified ? "  (verified)" : "  (unverified)");
            }
        }

        /// <summary>
        /// Only the seven-character "#RRGGBB" form is accepted. Null, empty, short forms such as
        /// "#FFF" and eight-digit forms with alpha all fall back to the placeholder brush with a
        /// "-" label.
        /// </summary>
        private static void ApplySwatch(Border swatch, System.Windows.Controls.TextBlock label, string hex)
        {
            if (string.IsNullOrEmpty(hex) || hex.Length != 7 || hex[0] != '#')
            {
                swatch.Background = new SolidColorBrush((System.Windows.Media.Color)ColorConverter.ConvertFromString("#33FFFFFF"));
                label.Text = "-";
                return;
            }
            try
            {
                var c = (System.Windows.Media.Color)ColorConverter.ConvertFromString(hex);
                swatch.Background = new SolidColorBrush(c);
                label.Text = hex;
            }
            catch
            {
                swatch.Background = new SolidColorBrush((System.Windows.Media.Color)ColorConverter.ConvertFromString("#33FFFFFF"));
                label.Text = hex;
            }
        }

        /// <summary>
        /// Grants tier 2 months to the account in FieldValue. The button stays disabled while the
        /// request is in flight.
        /// </summary>
        private async void OnGrantMonthsClicked(object sender, RoutedEventArgs e)
        {
            int months = grantMonthsInput.FieldValue;
            // Rejects zero, negative and more-than-120 values before any request is made. The
            // button is not disabled on this path.
            if (months <= 0 || months > 120)
            {
                ShowDonorActionResult("Enter a month count between 1 and 120.", false);
                return;
            }
            bool isAnonymous = grantAnonInput.FieldValue;
            AdminUi.SetEnabled(grantButton, false);
            try
            {
                bool ok = await DonationsAdminApi.Grant(
                    AuthManager.CurentUser.AuthInfo(),
                    FieldValue.Uuid,
                    months,
                    months * 500,
                    isAnonymous);
                Dispatcher.Invoke(() =>
                {
                    if (ok)
                    {
                        // The note only reflects the checkbox state read before the call. The
                        // server's handling of the anonymous flag is not checked here.
                        string anonNote = isAnonymous ? "anonymous" : "public on supporters page";
                        ShowDonorActionResult($"Granted {months} month(s) of tier 2 ({anonNote}).", true);
                        // Reloads the panel so the new expiry and lifetime total appear.
                        RefreshDonorState(FieldValue.Uuid);
                    }
                    else
                    {
                        ShowDonorActionResult("Grant failed. Check the unis log.", false);
                    }
                    // The button is re-enabled on success, on a rejected grant and, in the catch
                    // below, on an exception, so it can never stay disabled after an attempt.
                    AdminUi.SetEnabled(grantButton, true);
                });
            }
            catch (Exception ex)
            {
                Dispatcher.Invoke(() =>
                {
                    ShowDonorActionResult("Grant network error: " + ex.Message, false);
                    AdminUi.SetEnabled(grantButton, true);
                });
            }
        }

        /// <summary>
        /// Asks the server to clear the account's cosmetic picks. Like the grant handler, it
        /// disables its own button until the call completes or fails.
        /// </summary>
        private async void OnResetPicksClicked(object sender, RoutedEventArgs e)
        {
            AdminUi.SetEnabled(resetPicksButton, false);
            try
            {
                bool ok = await DonationsAdminApi.ResetPicks(AuthManager.CurentUser.AuthInfo(), FieldValue.Uuid);
                Dispatcher.Invoke(() =>
                {
                    if (ok)
                    {
                        ShowDonorActionResult("Cosmetic picks cleared.", true);
                        // Reloads the panel so the swatches and labels show the cleared picks.
                        RefreshDonorState(FieldValue.Uuid);
                    }
                    else
                    {
                        ShowDonorActionResult("Reset failed.", false);
                    }
                    AdminUi.SetEnabled(resetPicksButton, true);
                });
            }
            catch (Exception ex)
            {
                Dispatcher.Invoke(() =>
                {
                    ShowDonorActionResult("Reset network error: " + ex.Message, false);
                    AdminUi.SetEnabled(resetPicksButton, true);
                });
            }
        }

        /// <summary>
        /// Shared status line for both donor actions. It is made visible on first use and is never
        /// hidden again here; later calls only replace the text and the success or failure colour.
        /// </summary>
        private void ShowDonorActionResult(string text, bool success)
        {
            donorActionResult.Text = text;
            donorActionResult.Foreground = success
                ? new SolidColorBrush((System.Windows.Media.Color)ColorConverter.ConvertFromString("#FF8AD78F"))
                : new SolidColorBrush((System.Windows.Media.Color)ColorConverter.ConvertFromString("#FFF98282"));
            donorActionResult.Visibility = Visibility.Visible;
        }
    }
}
