/*
 * Shows the admin audit log as a read-only table built entirely in code, filtered either by action
 * type or by one subject account. The constructor lays out the header, filter pills and a
 * scrolling card, and the first Loaded event starts a fetch. Reload reads the current filter on
 * the UI thread, fetches rows through AdminAuditApi on a worker task and hands them to Render
 * through the Dispatcher. Pill clicks and subject clicks share the action, subject and subjectName
 * fields: each click sets them, rebuilds the pills so the highlight matches, and reloads.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Input;
using QuabeVio.MissionControl.Elements;
using QuabeVio.MissionControl.Logic;
using QuabeVio.Shared.API;
using QuabeVio.Shared.Data.Accounts;
using QuabeVio.SharedUi.Elements;
using QuabeVio.SharedUi.Elements.BuiltInPopups;

namespace QuabeVio.MissionControl.Pages.SubPages
{
    /// <summary>
    /// Who did what, admin edition. Read-only.
    /// </summary>
    public class AuditPage : UserControl
    {
        /// <summary>
        /// Translucent whites: alpha 46 of 255 is about 18% opacity for row separators, and 153 is
        /// 60% for secondary text.
        /// </summary>
        private static readonly Brush Line = new SolidColorBrush(Color.FromArgb(46, 255, 255, 255));
        private static readonly Brush Muted = new SolidColorBrush(Color.FromArgb(153, 255, 255, 255));
        private static readonly Brush Accent = new SolidColorBrush(Color.FromArgb(255, 212, 165, 116));

        /// <summary>
        /// Each pair is the action value passed to AdminAuditApi.Get and the pill caption. The
        /// empty action means no action filter and is also the field's starting value, so All is
        /// highlighted on first show.
        /// </summary>
        private static readonly (string action, string label)[] Filters =
        {
            ("", "All"),
            ("reveal_email", "Email reveals"),
            ("reveal_ip", "IP reveals"),
            ("account_deletion_requested", "Deletion requested"),
            ("account_anonymised", "Anonymised"),
            ("account_data_exported", "Data exported"),
            ("account_renamed", "Renames"),
            ("login_records_cleared", "Login records cleared"),
        };

        private readonly StackPanel filterRow;
        private readonly TextBlock statusText;
        private readonly StackPanel rowsHost;
        /// <summary>
        /// Set while a fetch is in flight; Reload returns early while it is true, so a second
        /// request is not started on top of the first.
        /// </summary>
        private bool loading;
        /// <summary>
        /// Guards the Loaded handler, since WPF raises Loaded again whenever the control is
        /// re-added to the visual tree.
        /// </summary>
        private bool loadedOnce;
        private string action = "";
        /// <summary>
        /// Raw subject value passed to the API as a filter; subjectName is only the label shown in
        /// the status line. An empty subject means the action filter applies instead.
        /// </summary>
        private string subject = "";
        private string subjectName = "";

        public AuditPage()
        {
            Grid root = new Grid();
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

            StackPanel header = new StackPanel();
            header.Children.Add(new McHeader { Title = "AUDIT LOG" });
            header.Children.Add(new TextBlock
            {
                Text = "Who did what to whom. Written on the action, never on a page view.",
                FontSize = 12,
                Foreground = Muted,
                Margin = new Thickness(0, 4, 0, 0),
                TextWrapping = TextWrapping.Wrap
            });

            filterRow = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Margin = new Thickness(0, 12, 0, 0)
            };
            header.Children.Add(filterRow);

            statusText = new TextBlock
            {
                Text = "Loading...",
                FontSize = 12,
                Foreground = Muted,
                Margin = new Thickness(0, 10, 0, 0),
                TextWrapping = TextWrapping.Wrap
            };
            header.Children.Add(statusText);
            Grid.SetRow(header, 0);
            root.Children.Add(header);

            rowsHost = new StackPanel();
            Border card = new Border
            {
                Margin = new Thickness(0, 14, 0, 0),
                Child = new ScrollViewer
                {
                    Content = rowsHost,
                    VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                    HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                    Padding = new Thickness(14)
                }
            };
            // The style is looked up by resource key, so the card takes the Card style from the
            // application resources.
            card.SetResourceReference(StyleProperty, "Card");
            Grid.SetRow(card, 1);
            root.Children.Add(card);

            Content = root;

            // Pills are built before the first load, so they show the default highlight even if
            // the fetch is slow or fails.
            BuildFilters();
            Loaded += (s, e) =>
            {
                if (loadedOnce) return;
                loadedOnce = true;
                Reload();
            };
        }

        /// <summary>
        /// Rebuilds every pill from scratch, which is how the highlight follows the filter. A pill
        /// is accented only when no subject filter is active and its action equals the field, so
        /// while one account is being viewed no pill is lit.
        /// </summary>
        private void BuildFilters()
        {
            filterRow.Children.Clear();
            foreach ((string action, string label) in Filters)
            {
                // The deconstructed action shadows the field, hence this.action below. The click
                // copies this pill's value into the field, clears any subject filter, redraws the
                // pills and refetches.
                string captured = action;
                Button pill = Pill(label);
                pill.Foreground = subject.Length == 0 && action == this.action ? Accent : Muted;
                pill.Click += (s, e) =>
                {
                    this.action = captured;
                    subject = "";
                    subjectName = "";
                    BuildFilters();
                    Reload();
                };
                filterRow.Children.Add(pill);
            }

            // Refresh refetches with the current filter unchanged and does not rebuild the pills.
            Button refresh = Pill("Refresh");
            refresh.Margin = new Thickness(16, 0, 0, 0);
            refresh.Click += (s, e) => Reload();
            filterRow.Children.Add(refresh);
        }

        /// <summary>
        /// Starts a fetch without blocking the UI thread; failures end up in the status line and a
        /// popup rather than being thrown to the caller.
        /// </summary>
        private void Reload()
        {
            if (loading) return;
            loading = true;
            statusText.Text = "Loading...";

            // The filter values are copied here on the UI thread, so the worker task uses the
            // filter as it was at call time even if a click changes the fields meanwhile.
            string a = action;
            string sub = subject;
            _ = Task.Run(async () =>
            {
                try
                {
                    try
                    {
                        List<AdminAuditRow> rows = await AdminAuditApi.Get(AuthManager.CurentUser.AuthInfo(), a, sub);
                        // Dispatcher.Invoke is synchronous, so Render has finished before the
                        // finally block clears loading.
                        Dispatcher.Invoke(() => Render(rows));
                    }
                    catch (System.Exception ex)
                    {
                        Dispatcher.Invoke(() =>
                        {
                            statusText.Text = "Could not load.";
                            // GetBaseException follows the InnerException chain, so the popup
                            // shows the innermost message.
                            PopupVisualizer.ShowPopup(
                                new MessagePopup("LOAD FAILED", ex.GetBaseException().Message, false),
                                null, null);
                        });
                    }
                }
                finally
                {
                    // Runs on the worker thread whether the fetch succeeded or failed, so a failed
                    // load does not leave later Reload calls returning early.
                    loading = false;
                }
            });
        }

        /// <summary>
        /// Replaces the table contents with one bordered grid per row. Reload calls it on the UI
        /// thread through the Dispatcher.
        /// </summary>
        private void Render(List<AdminAuditRow> rows)
        {
            // Cells trim with an ellipsis at the fixed column widths and repeat the full text as a
            // tooltip, so truncated text can still be read.
            TextBlock Text(string t, Brush fg)
            {
                return new TextBlock
                {
                    Text = t,
                    Foreground = fg,
                    FontSize = 12,
                    TextTrimming = TextTrimming.CharacterEllipsis,
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(0, 0, 10, 0),
                    ToolTip = t
                };
            }

            rowsHost.Children.Clear();
            // With a subject filter, the line names the account and falls back to the raw value
            // when no name is present. Otherwise it reports the count: 37 rows give "37 entries,
            // the most recent 200 at most."
            statusText.Text = subject.Length > 0
                ? $"Everything recorded against {(subjectName.Length > 0 ? subjectName : subject)}. Pick a filter above to go back."
                : $"{rows.Count} entries, the most recent 200 at most.";

            if (rows.Count == 0)
            {
                rowsHost.Children.Add(new TextBlock
                {
                    Text = "Nothing recorded. No admin action matches this filter yet.",
                    Foreground = Muted,
                    FontSize = 13
                });
                return;
            }

            foreach (AdminAuditRow entry in rows)
            {
                Grid row = new Grid { Margin = new Thickness(0, 0, 0, 0) };
                // Each row is its own Grid, so the fixed widths of 130, 160, 190 and 180 pixels
                // keep the columns aligned across rows; the detail column takes the remaining
                // width.
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(130) });
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(160) });
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(190) });
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(180) });
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

                void cell(int col, UIElement el)
                {
                    Grid.SetColumn(el, col);
                    row.Children.Add(el);
                }

                cell(0, Text(
                    System.DateTimeOffset.FromUnixTimeMilliseconds(entry.AtMs).UtcDateTime.ToString("yyyy-MM-dd HH:mm"),
                    Muted));
                cell(1, Text(entry.ActorName, Brushes.White));
                cell(2, Text(entry.Action, Brushes.White));

                // The subject is a filter link, not data to read. Clicking it is
                // how an admin asks what has been done to one account.
                string subjectValue = entry.SubjectValue;
                string subjectLabel = entry.SubjectName;
                TextBlock subjectCell = Text(subjectLabel, Accent);
                subjectCell.Cursor = Cursors.Hand;
                // Replaces the tooltip that Text set, adding the raw subject value next to its
                // label.
                subjectCell.ToolTip = $"Everything recorded against {subjectLabel}  ({subjectValue})";
                subjectCell.MouseLeftButtonUp += (s, e) =>
                {
                    // A row without a subject value does nothing on click. Otherwise the subject
                    // filter replaces the action filter, which resets to All, and the pills are
                    // redrawn with none lit.
                    if (string.IsNullOrEmpty(subjectValue)) return;
                    subject = subjectValue;
                    subjectName = subjectLabel;
                    action = "";
                    BuildFilters();
                    Reload();
                };
                cell(3, subjectCell);
                cell(4, Text(entry.Detail, Muted));

                rowsHost.Children.Add(new Border
                {
                    BorderBrush = Line,
                    BorderThickness = new Thickness(0, 0, 0, 1),
                    Padding = new Thickness(0, 7, 0, 7),
                    Child = row
                });
            }
        }

        private static Button Pill(string text)
        {
            // Shared by the filter pills and Refresh; the MiniButton style is resolved from
            // resources.
            Button button = new Button { Content = text, Margin = new Thickness(0, 0, 6, 0), Padding = new Thickness(12, 5, 12, 5), FontSize = 12 };
            button.SetResourceReference(StyleProperty, "MiniButton");
            return button;
        }
    }
}
