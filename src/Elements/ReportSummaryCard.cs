/*
 * Builds a WPF summary card for one report and offers helpers that jump to a report or check
 * whether an object still has open reports. Build stacks the pieces of the card in order: a header
 * row, the local creation time, a shortened comment, an optional latest-ruling block, and an OPEN
 * REPORT button. The header holds the name from ResolveReporterName plus the category, and a pill
 * from MakeStatusPill. The button's click goes through JumpToReport to OpenReport, which only acts
 * while the main window shows a MissionControlPage. OpenReport then picks the replay or regular
 * reports tab and focuses the report there. HasOpenReportsFor scans ReportsDatabase on its own and
 * does not touch the card.
 */
using QuabeVio.MissionControl.Database;
using QuabeVio.MissionControl.Pages;
using QuabeVio.Shared.Data.Accounts;
using QuabeVio.Shared.Data.Reports;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace QuabeVio.MissionControl.Elements
{
    /// <summary>
    /// Compact summary card for a report, with an OPEN REPORT button that jumps to it.
    /// </summary>
    public static class ReportSummaryCard
    {
        /// <param name="showRuling">Show the latest ruling on the card.</param>
        public static FrameworkElement Build(ReportInfo r, bool showRuling = false)
        {
            var card = new Border()
            {
                Background = new SolidColorBrush(Color.FromArgb(0x33, 0xFF, 0xFF, 0xFF)),
                BorderThickness = new Thickness(1),
                BorderBrush = new SolidColorBrush(Color.FromArgb(0x22, 0xFF, 0xFF, 0xFF)),
                CornerRadius = new CornerRadius(3),
                Padding = new Thickness(10),
                Margin = new Thickness(0, 0, 0, 6)
            };

            var inner = new StackPanel() { Orientation = Orientation.Vertical };

            // The star column gives the title all the width the pill leaves, so long titles end in
            // an ellipsis. The auto column keeps the pill at its natural size on the right.
            var headerRow = new Grid();
            headerRow.ColumnDefinitions.Add(new ColumnDefinition() { Width = new GridLength(1, GridUnitType.Star) });
            headerRow.ColumnDefinitions.Add(new ColumnDefinition() { Width = GridLength.Auto });

            // Unknown accounts fall back to showing the raw uuid, so the title never comes out
            // blank.
            string reporter = ResolveReporterName(r.CreatorAccountUuid);
            // The separator is added only with a category, e.g. category "Chat" gives "Reported by
            // <name> · Chat", while a null or empty category adds nothing.
            string categoryStr = string.IsNullOrEmpty(r.Category) ? "" : " · " + r.Category;
            var titleText = new TextBlock()
            {
                Text = "Reported by " + reporter + categoryStr,
                FontSize = 13,
                FontWeight = FontWeights.SemiBold,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            Grid.SetColumn(titleText, 0);
            headerRow.Children.Add(titleText);

            var statusPill = MakeStatusPill(r.Status);
            Grid.SetColumn(statusPill, 1);
            headerRow.Children.Add(statusPill);

            inner.Children.Add(headerRow);

            // r.Date is read as Unix milliseconds and shown in the machine's local time zone.
            inner.Children.Add(new TextBlock()
            {
                Text = System.DateTimeOffset.FromUnixTimeMilliseconds(r.Date).LocalDateTime.ToString("yyyy-MM-dd HH:mm"),
                FontSize = 11,
                Opacity = 0.55,
                Margin = new Thickness(0, 2, 0, 0)
            });

            // A null comment becomes empty. A comment over 240 characters keeps its first 240 plus
            // an ellipsis, so a 300-character comment shows 241 characters.
            string comment = r.Comment ?? "";
            if (comment.Length > 240) comment = comment.Substring(0, 240) + "…";
            // An empty comment adds no text block at all, rather than an empty gap.
            if (!string.IsNullOrEmpty(comment))
            {
                inner.Children.Add(new TextBlock()
                {
                    Text = comment,
                    FontSize = 13,
                    Margin = new Thickness(0, 6, 0, 0),
                    TextWrapping = TextWrapping.Wrap
                });
            }

            // Outcome of the closing ruling, for histories where the card is all that is shown.
            ReportInfoActionRecord? ruling = showRuling ? ReportLinks.LastRuling(r) : null;
            // The ruling is null when showRuling is false or when LastRuling finds none. In either
            // case the outcome lines are skipped.
            if (ruling != null)
            {
                string reason = ReportLinks.RulingText(ruling.Value);
                // A ruling with no acting account is looked up as an empty string, so
                // ResolveReporterName always receives a non-null value.
                string rulingBy = ResolveReporterName(ruling.Value.ActionTakenByAccountUuid ?? "");
                inner.Children.Add(new TextBlock()
                {
                    Text = "Outcome: " + (reason.Length > 0 ? reason : ReportLinks.StatusLabel(r)),
                    FontSize = 13,
                    Margin = new Thickness(0, 6, 0, 0),
                    TextWrapping = TextWrapping.Wrap,
                    Foreground = new SolidColorBrush(Color.FromArgb(0xFF, 0x9f, 0xd0, 0x89))
                });
                inner.Children.Add(new TextBlock()
                {
                    Text = rulingBy + " · " + System.DateTimeOffset.FromUnixTimeMilliseconds(ruling.Value.Date).LocalDateTime.ToString("yyyy-MM-dd HH:mm"),
                    FontSize = 11,
                    Opacity = 0.55,
                    Margin = new Thickness(0, 2, 0, 0)
                });
            }

            // action bar: OPEN REPORT

            var openRepBtn = new Button()
            {
                Style = (Style)Application.Current.FindResource("MiniButton"),
                Content = "OPEN REPORT",
                HorizontalAlignment = HorizontalAlignment.Left,
                Padding = new Thickness(8, 0, 8, 0),
                FontSize = 12,
                Height = 28,
                Margin = new Thickness(0, 8, 0, 0)
            };
            string capturedReportId = r.Id;
            // The handler captures only the id string and ignores OpenReport's result, so a failed
            // jump does nothing visible.
            openRepBtn.Click += (_, __) => JumpToReport(capturedReportId);
            inner.Children.Add(openRepBtn);

            card.Child = inner;
            return card;
        }

        /// <summary>
        /// Resolves a display name in three steps. "server" or any id SystemReporter recognises
        /// maps to the server's display name. Otherwise an account whose Uuid is empty counts as
        /// not found, and the uuid itself is returned.
        /// </summary>
        private static string ResolveReporterName(string uuid)
        {
            if (uuid == "server" || SystemReporter.Is(uuid))
            {
                return PlayerAccountPublicInfo.Server.DisplayName;
            }
            var acc = AccountDatabase.ByUuid(uuid);
            if (!string.IsNullOrEmpty(acc.Uuid))
            {
                return acc.DisplayName;
            }
            return uuid;
        }

        /// <summary>
        /// A null or empty status is treated as "open". The four known statuses get fixed colours,
        /// and any other value gets grey with its upper-cased text, e.g. "escalated" shows
        /// "ESCALATED". Each background is the text colour's hue at alpha 0x40.
        /// </summary>
        public static Border MakeStatusPill(string status)
        {
            string norm = string.IsNullOrEmpty(status) ? "open" : status;
            var (bg, fg, label) = norm switch
            {
                "open" => (Color.FromArgb(0x40, 0xe5, 0xb5, 0x7f), Color.FromArgb(0xff, 0xe5, 0xb5, 0x7f), "OPEN"),
                "dismissed" => (Color.FromArgb(0x40, 0x80, 0x80, 0x80), Color.FromArgb(0xff, 0xC0, 0xC0, 0xC0), "DISMISSED"),
                "handled" => (Color.FromArgb(0x40, 0x7f, 0xb0, 0x69), Color.FromArgb(0xff, 0x9f, 0xd0, 0x89), "HANDLED"),
                "retracted" => (Color.FromArgb(0x40, 0x60, 0x60, 0x60), Color.FromArgb(0xff, 0x90, 0x90, 0x90), "RETRACTED"),
                _ => (Color.FromArgb(0x40, 0x80, 0x80, 0x80), Color.FromArgb(0xff, 0xC0, 0xC0, 0xC0), norm.ToUpper()),
            };
            var pill = new Border()
            {
                Background = new SolidColorBrush(bg),
                Padding = new Thickness(7, 2, 7, 2),
                CornerRadius = new CornerRadius(3),
                VerticalAlignment = VerticalAlignment.Center
            };
            pill.Child = new TextBlock() { Text = label, Foreground = new SolidColorBrush(fg), FontSize = 10, FontWeight = FontWeights.Bold };
            return pill;
        }

        private static void JumpToReport(string reportId)
        {
            OpenReport(reportId);
        }

        /// <summary>
        /// Returns false when the current page is not a MissionControlPage, when no report has the
        /// id, or when the target sub-page is null. That null check runs after NavigateTo, so a
        /// false result can still leave the tab switched.
        /// </summary>
        public static bool OpenReport(string reportId)
        {
            var current = MainWindow.Instance.content.Child;
            if (!(current is MissionControlPage)) return false;
            var idx = ReportsDatabase.Reports.FindIndex(x => x.Id == reportId);
            if (idx < 0) return false;
            var rep = ReportsDatabase.Reports[idx];
            bool isReplay = ReportQueue.IsReplayReport(rep);
            MissionControlPage.NavigateTo(isReplay ? "REPLAY REPORTS" : "REPORTS");
            if (isReplay)
            {
                if (MissionControlPage.ReplayReportsPage == null) return false;
                MissionControlPage.ReplayReportsPage.FocusReport(reportId);
            }
            else
            {
                if (MissionControlPage.ReportsPage == null) return false;
                MissionControlPage.ReportsPage.FocusReport(reportId);
            }
            return true;
        }

        /// <summary>
        /// True when any non-archived report against this object is still open.
        /// </summary>
        public static bool HasOpenReportsFor(string referencedObjectId, string type)
        {
            // Returns true at the first report that matches both type and object id, is not
            // archived and is not closed to the reporter per ReportQueue. An empty database or no
            // match gives false.
            foreach (var rep in ReportsDatabase.Reports)
            {
                if (rep.Type != type || rep.ReferencedObjectId != referencedObjectId
                    || rep.IsArchived || ReportQueue.IsClosedToReporter(rep))
                    continue;
                return true;
            }
            return false;
        }
    }
}
