/*
 * Drives an admin page with four tabs: a donation journal, a pending queue of donor emotes and
 * clan media, the approved emotes, and a crypto deposit ledger. Each loader fetches from a server
 * API, then switches to the UI thread through Dispatcher.Invoke to store the result and call its
 * render method. The journal and emote tabs keep cached lists that filters and row actions patch
 * in place before redrawing. The crypto tab instead redraws straight from each fetched snapshot.
 * Pending link claims are drawn at the top of the journal panel, and the rowsCount label and
 * refreshButton are shared by several tabs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using QuabeVio.MissionControl.Database;
using QuabeVio.MissionControl.Logic;
using QuabeVio.Shared.API;
using QuabeVio.Shared.Data.Accounts;
using QuabeVio.Shared.Data.Donations;
using QuabeVio.SharedUi.Elements;
using QuabeVio.SharedUi.Elements.BuiltInPopups;
using System.Windows.Controls.Primitives;

namespace QuabeVio.MissionControl.Pages.SubPages;

public partial class DonationsPage : UserControl
{
    public DonationsPage()
    {
        InitializeComponent();
        // Toggling any of the three journal filters only re-runs Render over the cached _allRows,
        // so the change shows at once with no server call.
        hideRefunded.IsCheckedChanged += (_, _) => Render();
        hideTest.IsCheckedChanged += (_, _) => Render();
        hideManualGrant.IsCheckedChanged += (_, _) => Render();
    }

    /// <summary>
    /// OnLoad always fills the journal. The refresh button goes through ReloadActiveTab and so
    /// reloads whichever tab is selected.
    /// </summary>
    private async void OnLoad(object sender, RoutedEventArgs e) => await Reload();
    private async void OnReload(object sender, RoutedEventArgs e) => await ReloadActiveTab();

    // The journal is the landing tab; each other tab has its own rows panel and loader.
    private void OnSectionTabChanged(object? sender, EventArgs e)
    {
        // Tab indices map 0 to the journal, 1 to the pending emote and media queue, 2 to the
        // approved emotes and 3 to the crypto ledger; only the matching panel stays visible.
        int section = sectionTabs.Selected;
        rows.Visibility = section == 0 ? Visibility.Visible : Visibility.Collapsed;
        emoteRows.Visibility = section == 1 ? Visibility.Visible : Visibility.Collapsed;
        approvedEmoteRows.Visibility = section == 2 ? Visibility.Visible : Visibility.Collapsed;
        cryptoRows.Visibility = section == 3 ? Visibility.Visible : Visibility.Collapsed;
        // The journal's own filters mean nothing on the three other tabs.
        logFilters.Visibility = section == 0 ? Visibility.Visible : Visibility.Collapsed;
        // The handler cannot await, so the task is discarded; each loader catches its own fetch
        // failure and reports it.
        _ = ReloadActiveTab();
    }

    private async Task ReloadActiveTab()
    {
        // An index outside 0 to 3 matches no case, so nothing reloads.
        switch (sectionTabs.Selected)
        {
            case 0:
                await Reload();
                break;
            case 1:
                await ReloadEmotes();
                break;
            case 2:
                await ReloadApprovedEmotes();
                break;
            case 3:
                await ReloadCrypto();
                break;
        }
    }

    /// <summary>
    /// Disables the refresh button while the log and then the claims are fetched. The finally
    /// re-enables it on both the success path and the early return in the catch.
    /// </summary>
    private async Task Reload()
    {
        // Not awaited, so the action badges refresh alongside the log fetch instead of delaying
        // it.
        MissionControlPage.RefreshActionBadgesAsync();
        AdminUi.SetEnabled(refreshButton, false);
        try
        {
            List<Donation>? rows;
            try
            {
                rows = await DonationsAdminApi.GetRecent(AuthManager.CurentUser.AuthInfo());
                // Claims are fetched like the rows, and must land before Render draws both lists.
                await ReloadClaims();
                Dispatcher.Invoke(() =>
                {
                    // A null answer becomes an empty list, so Render and the refund and anon
                    // patches never meet a null _allRows.
                    _allRows = rows ?? new();
                    Render();
                });
            }
            catch (Exception ex)
            {
                // Only GetRecent can fail here, because ReloadClaims swallows its own errors. The
                // previously drawn rows and claims stay unchanged.
                Dispatcher.Invoke(() => PopupVisualizer.ShowPopup(new MessagePopup(
                    "DONATIONS LOAD FAILED",
                    "Couldn't load donations log: " + ex.Message,
                    isGood: false)));
                return;
            }
        }
        finally
        {
            Dispatcher.Invoke(() => AdminUi.SetEnabled(refreshButton, true));
        }
    }

    private async Task ReloadClaims()
    {
        // Any failure leaves an empty claims list, so RenderClaims draws nothing and the log still
        // shows.
        try { _claims = await DonationLinksApi.AdminClaims(AuthManager.CurentUser.AuthInfo()); }
        catch { _claims = new List<AdminDonationClaim>(); }
    }

    /// <summary>
    /// Rebuilds the whole journal panel on each call: it filters the cache, updates the count,
    /// draws the claims block and then one card per remaining donation.
    /// </summary>
    private void Render()
    {
        rows.Children.Clear();

        // The Where clauses stack lazily and run once at ToList. A refunded test row is hidden if
        // either of its two boxes is checked.
        IEnumerable<Donation> q = _allRows;
        if (hideRefunded.IsChecked)       q = q.Where(d => !d.Refunded);
        if (hideTest.IsChecked)           q = q.Where(d => !IsTestRow(d));
        // Rows are hidden by an exact match on the source text, so a null source is kept.
        if (hideManualGrant.IsChecked)    q = q.Where(d => d.Source != "manual_grant");

        var filtered = q.ToList();
        // The count covers only the donations that pass the filters; claims drawn above them are
        // not included.
        rowsCount.Text = filtered.Count.ToString();

        // Donation link claims sit above everything in the log: a player is waiting on these.
        RenderClaims();

        foreach (var d in filtered)
            rows.Children.Add(BuildRow(d));
    }

    // Served separately from the log and filled in by Reload next to it.
    private List<AdminDonationClaim> _claims = new();
    /// <summary>
    /// Unfiltered result of the last journal load. Render filters it on every draw, and a refund or
    /// anon toggle patches one entry here so the panel can redraw without refetching.
    /// </summary>
    private List<Donation> _allRows = new();
    /// <summary>
    /// Pending donor emotes for tab 1.
    /// </summary>
    private List<DonorEmote> _emoteRows = new();
    /// <summary>
    /// Pending clan media, drawn in the same tab 1 panel ahead of the emotes and pruned by that
    /// row's approve and reject buttons.
    /// </summary>
    private List<QuabeVio.Shared.Data.Clans.ClanMediaReview> _mediaRows = new();
    /// <summary>
    /// Approved emotes for tab 2, pruned locally when one is rejected.
    /// </summary>
    private List<DonorEmote> _approvedEmoteRows = new();

    // Pending link requests, each with its candidate donations and one button per candidate that links and credits.
    private void RenderClaims()
    {
        // With no claims there is no heading and no spacer, so the log starts at the top.
        if (_claims.Count == 0) return;
        rows.Children.Add(new TextBlock
        {
            Text = $"PLAYERS ASKING TO LINK A DONATION · {_claims.Count}",
            Foreground = (Brush)FindResource("AccentBrush"),
            FontSize = 12,
            FontWeight = FontWeights.SemiBold,
            Margin = new Thickness(0, 0, 0, 8),
        });
        foreach (var c in _claims) rows.Children.Add(BuildClaim(c));
        // An empty fixed-height Border acts as a gap between the last claim and the first
        // donation.
        rows.Children.Add(new Border { Height = 14 });
    }

    // One pending claim. The decline reason and its popup are built per panel because a shared
    // closure would act on whichever button was pressed last.
    private FrameworkElement BuildClaim(AdminDonationClaim c)
    {
        // The request carries what the player typed; the candidates list holds the donations that
        // can be linked to it.
        var req = c.Request;
        var panel = new StackPanel();
        panel.Children.Add(new TextBlock
        {
            Text = $"{c.PlayerName}   asked {DateTimeOffset.FromUnixTimeMilliseconds(req.CreatedAtMs).LocalDateTime:d MMM HH:mm}",
            Foreground = Brushes.White,
            FontSize = 14,
            FontWeight = FontWeights.SemiBold,
        });
        // Blank fields are dropped before joining. An Email and a Note with an empty Amount and
        // PaidOn give "Email: …   ·   Note: …" and no empty labels.
        var details = string.Join("   ·   ", new[]
        {
            ("Email", req.Email), ("Amount", req.Amount), ("When", req.PaidOn), ("Note", req.Note),
        }.Where(x => !string.IsNullOrWhiteSpace(x.Item2)).Select(x => $"{x.Item1}: {x.Item2}"));
        panel.Children.Add(new TextBlock
        {
            Text = details,
            Foreground = (Brush)FindResource("MutedTextBrush"),
            FontSize = 12,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 4, 0, 8),
        });

        // With no candidates, the card shows this hint and then only the decline button.
        if (c.Candidates.Count == 0)
        {
            panel.Children.Add(new TextBlock
            {
                Text = "No unlinked donation looks like this one. Check the log below, or decline with a reason.",
                Foreground = (Brush)FindResource("MutedTextBrush"),
                FontSize = 12,
                FontStyle = FontStyles.Italic,
                Margin = new Thickness(0, 0, 0, 6),
            });
        }

        foreach (var d in c.Candidates)
        {
            // These per-row copies of the request id and the donation id are what AdminLink
            // receives when this row's button is confirmed.
            var captured = req.Id;
            var donationId = d.Id;
            var row = new Grid { Margin = new Thickness(0, 0, 0, 4) };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(90) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            // The cents are converted through decimal, so 2500 cents shows as "€25.00" and 1999 as
            // "€19.99", with no float rounding.
            row.Children.Add(new TextBlock
            {
                Text = $"€{((decimal)d.AmountCents / 100):F2}",
                Foreground = Brushes.White,
                FontWeight = FontWeights.SemiBold,
                VerticalAlignment = VerticalAlignment.Center,
            });
            // A missing donor name shows as "(no name)". The message is quoted and appended only
            // when present, and the whole line is trimmed with an ellipsis to fit its column.
            var cell = new TextBlock
            {
                Text = $"{(string.IsNullOrEmpty(d.DonorName) ? "(no name)" : d.DonorName)}  ·  {d.DonorEmail}  ·  {DateTimeOffset.FromUnixTimeMilliseconds(d.CreatedAtMs).LocalDateTime:d MMM yyyy}" +
                       (string.IsNullOrEmpty(d.DonorMessage) ? "" : $"  ·  \"{d.DonorMessage}\""),
                Foreground = (Brush)FindResource("MutedTextBrush"),
                FontSize = 12,
                VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis,
            };
            Grid.SetColumn(cell, 1);
            row.Children.Add(cell);
            // The label names the player who asked, upper-cased, so each claim's buttons show
            // whose account gets the credit.
            var link = MiniButton($"LINK TO {c.PlayerName.ToUpperInvariant()}");
            link.Click += (_, _) => AdminUi.Confirm("LINK DONATION", $"Link this donation to {c.PlayerName} and credit it? They get a notification.", async () =>
            {
                string msg;
                try { msg = await DonationLinksApi.AdminLink(AuthManager.CurentUser.AuthInfo(), captured, donationId); }
                catch (Exception ex) { msg = "The server did not answer: " + ex.Message; }
                // Whatever text the server sends is shown, or a fallback when it is empty. Reload
                // then refetches the log and claims, so the claim leaves the panel once the server
                // stops listing it.
                Dispatcher.Invoke(() => AdminUi.Toast(string.IsNullOrEmpty(msg) ? "No answer from the server." : msg, AdminUi.ToastKind.Success));
                await Reload();
            }, "LINK");
            Grid.SetColumn(link, 2);
            row.Children.Add(link);
            panel.Children.Add(row);
        }

        var decline = MiniButton("DECLINE");
        decline.HorizontalAlignment = HorizontalAlignment.Left;
        // A copy of the request id that the decline popup's callback sends to AdminDecline.
        var declineId = req.Id;
        decline.Click += (_, _) => PopupVisualizer.ShowPopup(new TextInputPopup(
            "DECLINE REQUEST",
            $"Write the reason {c.PlayerName} will see, for example: no donation with these details.",
            "REASON", "CONFIRM", "CANCEL"),
            async result =>
            {
                // A null result means the popup was cancelled, so nothing is sent.
                if (result == null) return;
                // An empty or blank reason sends nothing and only shows this reminder, so a
                // decline always reaches the player with text.
                if (result.Length == 0 || string.IsNullOrWhiteSpace(result[0]))
                {
                    Dispatcher.Invoke(() => AdminUi.Toast($"Nothing was declined. Write the reason {c.PlayerName} will see, then press CONFIRM.", AdminUi.ToastKind.Success));
                    return;
                }
                string msg;
                // The reason is trimmed before sending. The result is shown the same way as a link
                // result, and the tab then reloads.
                try { msg = await DonationLinksApi.AdminDecline(AuthManager.CurentUser.AuthInfo(), declineId, result[0].Trim()); }
                catch (Exception ex) { msg = "The server did not answer: " + ex.Message; }
                Dispatcher.Invoke(() => AdminUi.Toast(string.IsNullOrEmpty(msg) ? "No answer from the server." : msg, AdminUi.ToastKind.Success));
                await Reload();
            });
        panel.Children.Add(decline);

        // The claim card gets its own border colour and the surface brush, so it stands apart from
        // the donation cards below it.
        return new Border
        {
            Background = (Brush)FindResource("SurfaceBrush"),
            BorderBrush = new SolidColorBrush(Color.FromArgb(0x73, 0xD4, 0xA5, 0x74)),
            BorderThickness = new Thickness(1),
            CornerRadius = new System.Windows.CornerRadius(6),
            Padding = new Thickness(14, 10, 14, 10),
            Margin = new Thickness(0, 0, 0, 8),
            Child = panel,
        };
    }

    /// <summary>
    /// Asks for confirmation and then makes one server call. The journal is not reloaded
    /// afterwards, so the row looks the same until the next refresh.
    /// </summary>
    private void OnMailDonor(Donation d)
    {
        AdminUi.Confirm("EMAIL THE DONOR", $"Send {d.DonorEmail} a link to claim this donation? It is sent once per donation.", async () =>
        {
            string msg;
            try { msg = await DonationLinksApi.AdminMailDonor(AuthManager.CurentUser.AuthInfo(), d.Id); }
            catch (Exception ex) { msg = "The server did not answer: " + ex.Message; }
            Dispatcher.Invoke(() => AdminUi.Toast(string.IsNullOrEmpty(msg) ? "No answer from the server." : msg, AdminUi.ToastKind.Success));
        }, "SEND");
    }

    /// <summary>
    /// An exact substring search of the raw payload text. A null or empty payload is never a test
    /// row, and the key has to appear written exactly in this form.
    /// </summary>
    private static bool IsTestRow(Donation d) =>
        !string.IsNullOrEmpty(d.RawPayloadJson) && d.RawPayloadJson.Contains("\"is_test\":true");

    /// <summary>
    /// Builds one journal card in a seven-column grid. The tags, the ASSIGN and EMAIL DONOR buttons
    /// and the REFUND button each appear only when the donation's state allows them.
    /// </summary>
    private FrameworkElement BuildRow(Donation d)
    {
        // Refunded rows get their own background opacity and border colour, so they stand out even
        // with no filter on.
        var border = new Border
        {
            Background = new SolidColorBrush(Color.FromArgb(d.Refunded ? (byte)0x14 : (byte)0x19, 0xFF, 0xFF, 0xFF)),
            BorderBrush = d.Refunded
                ? new SolidColorBrush((Color)ColorConverter.ConvertFromString("#33F95B5B"))
                : new SolidColorBrush((Color)ColorConverter.ConvertFromString("#33FFFFFF")),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(6),
            Padding = new Thickness(14, 10, 14, 10),
            Margin = new Thickness(0, 0, 0, 6),
        };
        // Columns: DATE | SOURCE | AMOUNT | TAGS | DONOR | ACTIONS
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(170) });    // date
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(120) });    // source
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(140) });    // amount
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });        // tags column
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) }); // donor - fills
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });        // any action button
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });        // refund button

        // The matched time is shown when one is set, otherwise the created time. With both at 0
        // the cell shows "-".
        var ts = d.MatchedAtMs > 0 ? d.MatchedAtMs : d.CreatedAtMs;
        var dateStr = ts > 0
            ? DateTimeOffset.FromUnixTimeMilliseconds(ts).ToLocalTime().ToString("yyyy-MM-dd HH:mm")
            : "-";
        grid.Children.Add(MakeCell(dateStr, 0));
        grid.Children.Add(MakeCell(d.Source ?? "-", 1));

        // Cents divide as decimal: 1999 with a null currency shows "19.99 EUR".
        var amountTxt = $"{(decimal)d.AmountCents / 100:F2} {d.Currency ?? "EUR"}";
        var amountCell = MakeCell(amountTxt, 2);
        amountCell.FontWeight = FontWeights.SemiBold;
        grid.Children.Add(amountCell);

        var tags = new StackPanel { Orientation = Orientation.Horizontal };
        Grid.SetColumn(tags, 3);
        // Tags appear in a fixed order: REFUNDED, TEST, RECURRING, ANON. A row can carry several
        // at once.
        if (d.Refunded) tags.Children.Add(MakeTag("REFUNDED", "#FFC57777", "#33F95B5B"));
        if (IsTestRow(d)) tags.Children.Add(MakeTag("TEST", "#FFD4A574", "#33D4A574"));
        if (d.IsRecurring) tags.Children.Add(MakeTag("RECURRING", "#FFA0CFFF", "#33A0CFFF"));
        if (d.IsAnonymous) tags.Children.Add(MakeTag("ANON", "#FFAAAAAA", "#33AAAAAA"));
        grid.Children.Add(tags);

        // Anonymity hides even a known name. An anonymous row with no UserUuid and a message reads
        // "(anonymous) - unattributed  /  message".
        var donor = d.IsAnonymous ? "(anonymous)" : (string.IsNullOrEmpty(d.DonorName) ? "(no name)" : d.DonorName);
        var unattrSuffix = string.IsNullOrEmpty(d.UserUuid) ? " - unattributed" : "";
        var msgSuffix = string.IsNullOrEmpty(d.DonorMessage) ? "" : "  /  " + d.DonorMessage;
        var donorCell = MakeCell(donor + unattrSuffix + msgSuffix, 4);
        donorCell.TextTrimming = TextTrimming.CharacterEllipsis;
        donorCell.Margin = new Thickness(12, 0, 12, 0);
        grid.Children.Add(donorCell);

        var anonBtn = new Button
        {
            Style = (Style)FindResource("MiniButton"),
            Content = d.IsAnonymous ? "MAKE PUBLIC" : "MAKE ANON",
            Padding = new Thickness(10, 0, 10, 0),
            Height = 28,
            FontSize = 12,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 6, 0),
        };
        // The handler keeps this exact Donation, and DoToggleAnon flips the flag relative to the
        // value it had when the row was drawn.
        anonBtn.Click += async (_, _) => await DoToggleAnon(d);

        var actionBtns = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };

        // Assign-to-player for unattributed donations. Hidden for crypto_* rows,
        // which are assigned on the Crypto tab instead.
        var canAssign = string.IsNullOrEmpty(d.UserUuid)
            && !(d.Source ?? "").StartsWith("crypto_");
        if (canAssign)
        {
            var assignBtn = new Button
            {
                Style = (Style)FindResource("MiniButton"),
                Content = "ASSIGN",
                Padding = new Thickness(10, 0, 10, 0),
                Height = 28,
                FontSize = 12,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 6, 0),
            };
            assignBtn.Click += (_, _) => OnAssignDonation(d);
            actionBtns.Children.Add(assignBtn);

            // A real, unrefunded donation with a known donor address can be mailed a claim link.
            if (!d.Refunded && !string.IsNullOrEmpty(d.DonorEmail) && !IsTestRow(d))
            {
                // This button sits inside the canAssign block, so it only appears on rows that can
                // also be assigned.
                var mailBtn = new Button
                {
                    Style = (Style)FindResource("MiniButton"),
                    Content = "EMAIL DONOR",
                    Padding = new Thickness(10, 0, 10, 0),
                    Height = 28,
                    FontSize = 12,
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(0, 0, 6, 0),
                    ToolTip = "Mail the donor a link that puts this donation on whichever account opens it. Sent once per donation.",
                };
                mailBtn.Click += (_, _) => OnMailDonor(d);
                actionBtns.Children.Add(mailBtn);
            }
        }

        // The anon toggle is always the last button in the action stack, after any ASSIGN and
        // EMAIL DONOR buttons.
        actionBtns.Children.Add(anonBtn);
        Grid.SetColumn(actionBtns, 5);
        grid.Children.Add(actionBtns);

        // A refunded row gets no REFUND button. Its auto-width column then takes up no space.
        if (!d.Refunded)
        {
            var refundBtn = new Button
            {
                Style = (Style)FindResource("MiniButton"),
                Content = "REFUND",
                Padding = new Thickness(10, 0, 10, 0),
                Height = 28,
                FontSize = 12,
                VerticalAlignment = VerticalAlignment.Center,
            };
            Grid.SetColumn(refundBtn, 6);
            refundBtn.Click += async (_, _) => await DoRefund(d);
            grid.Children.Add(refundBtn);
        }

        border.Child = grid;
        return border;
    }


    // ── crypto ledger ────────────────────────────────────────────────────────
    //
    // A deposit at status "held" waits for an admin to release or reject it; an "unmatched"
    // or "unclaimed" one can be assigned to a player by hand.

    private string _cryptoStatus = "";

    /// <summary>
    /// Shows a loading line, then fetches the snapshot for the current status filter. On failure
    /// the error is shown and snap stays null, and RenderCrypto turns null into the "Not available"
    /// text.
    /// </summary>
    private async Task ReloadCrypto()
    {
        cryptoRows.Children.Clear();
        cryptoRows.Children.Add(new TextBlock { Text = "Loading...", Opacity = 0.6, FontSize = 13 });
        AdminCryptoSnapshot? snap = null;
        try { snap = await DonationsAdminApi.GetCrypto(AuthManager.CurentUser.AuthInfo(), _cryptoStatus); }
        catch (Exception ex) { AdminUi.Error("The crypto tab could not load.", ex); }
        // The rendering is sent to the UI thread, because the await may have resumed elsewhere.
        Dispatcher.Invoke(() => RenderCrypto(snap));
    }

    /// <summary>
    /// Clears the panel and draws, in order, the counters, the watcher lines, any scan gaps, the
    /// lookup form, the status filter and the deposit cards. Every button captures the values it
    /// needs, so no shared state beyond _cryptoStatus is read on click.
    /// </summary>
    private void RenderCrypto(AdminCryptoSnapshot? s)
    {
        cryptoRows.Children.Clear();
        if (s == null)
        {
            cryptoRows.Children.Add(new TextBlock
            {
                Text = "Not available. The crypto tab needs Edit Accounts and general admin.",
                Opacity = 0.6,
                FontSize = 13,
            });
            return;
        }
        var muted = (Brush)FindResource("MutedTextBrush");

        // Counters. One wrap panel so they stack on a narrow window.
        Border Stat(string label, string value, string note)
        {
            // Each counter is a 230-wide card: the label upper-cased and small, the value large,
            // and the server's note wrapped beneath.
            var t = new StackPanel();
            t.Children.Add(new TextBlock { Text = label.ToUpperInvariant(), FontSize = 10, FontWeight = FontWeights.Bold, Foreground = muted });
            t.Children.Add(new TextBlock { Text = value, FontSize = 22, FontWeight = FontWeights.SemiBold, Foreground = Brushes.White, Margin = new Thickness(0, 4, 0, 2) });
            t.Children.Add(new TextBlock { Text = note, FontSize = 11, Foreground = muted, TextWrapping = TextWrapping.Wrap });
            return new Border
            {
                Background = new SolidColorBrush(Color.FromArgb(0x19, 0xFF, 0xFF, 0xFF)),
                CornerRadius = new CornerRadius(6),
                Padding = new Thickness(14, 10, 14, 10),
                Margin = new Thickness(0, 0, 10, 10),
                Width = 230,
                Child = t,
            };
        }
        var stats = new WrapPanel();
        stats.Children.Add(Stat("Keys", s.KeysValue, s.KeysNote));
        stats.Children.Add(Stat("Deposit sets", s.DepositSets.ToString(), s.SetsNote));
        // This counter's note is fixed text; only the number comes from the server.
        stats.Children.Add(Stat("Waiting on an admin", s.WaitingOnAdmin.ToString(), "held + unmatched"));
        stats.Children.Add(Stat("Sanctions list", s.SanctionsValue, s.SanctionsNote));
        cryptoRows.Children.Add(stats);

        // Watchers. Green for "ok", red for "error", muted otherwise.
        var watchers = new StackPanel { Margin = new Thickness(0, 4, 0, 12) };
        watchers.Children.Add(new TextBlock { Text = "WATCHER", FontSize = 11, FontWeight = FontWeights.Bold, Foreground = muted, Margin = new Thickness(0, 0, 0, 4) });
        // One line per watcher with three columns: chain name, state and detail.
        foreach (var w in s.Watchers)
        {
            var line = new Grid();
            line.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(90) });
            line.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(70) });
            line.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            var state = new TextBlock
            {
                Text = w.State,
                FontSize = 12,
                Foreground = w.State == "ok" ? new SolidColorBrush(Color.FromRgb(0x8A, 0xD7, 0x8F))
                           : w.State == "error" ? new SolidColorBrush(Color.FromRgb(0xFF, 0x8C, 0x8C))
                           : muted,
            };
            var detail = new TextBlock { Text = w.Detail, FontSize = 12, Foreground = muted, TextWrapping = TextWrapping.Wrap };
            Grid.SetColumn(state, 1);
            Grid.SetColumn(detail, 2);
            line.Children.Add(new TextBlock { Text = w.Chain, FontSize = 12, FontWeight = FontWeights.SemiBold, Foreground = Brushes.White });
            line.Children.Add(state);
            line.Children.Add(detail);
            watchers.Children.Add(line);
        }
        cryptoRows.Children.Add(watchers);

        // Scan gaps, each with a button that marks it handled.
        if (s.Gaps.Count > 0)
        {
            var gaps = new StackPanel { Margin = new Thickness(0, 0, 0, 12) };
            gaps.Children.Add(new TextBlock { Text = "SCAN GAPS", FontSize = 11, FontWeight = FontWeights.Bold, Foreground = new SolidColorBrush(Color.FromRgb(0xFF, 0x8C, 0x8C)) });
            gaps.Children.Add(new TextBlock
            {
                Text = "These block ranges could not be read. A donation made inside one is not credited until someone looks up its transaction below. Donors can do that themselves on /me/donate.",
                FontSize = 12, Foreground = muted, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 2, 0, 6),
            });
            foreach (var g in s.Gaps)
            {
                // The gap id is copied for this row's button, so each MARK HANDLED sends its own
                // gap.
                var gid = g.Id;
                var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 2, 0, 2) };
                var resolve = MiniButton("MARK HANDLED");
                resolve.Margin = new Thickness(12, 0, 0, 0);
                resolve.Click += async (_, _) => await RunCrypto(new { action = "crypto_resolve_gap", id = gid });
                row.Children.Add(new TextBlock { Text = g.Text, FontSize = 12, Foreground = Brushes.White, VerticalAlignment = VerticalAlignment.Center, Width = 420 });
                row.Children.Add(resolve);
                gaps.Children.Add(row);
            }
            cryptoRows.Children.Add(gaps);
        }

        // The lookup form: a network and a transaction id.
        var form = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 12) };
        var network = new ComboBox { Width = 180, Margin = new Thickness(0, 0, 8, 0) };
        // Each item shows the network name and keeps the network id in Tag, and the id is what
        // gets sent. The first network is preselected when the list is not empty.
        foreach (var n in s.Networks) network.Items.Add(new ComboBoxItem { Content = n.Name, Tag = n.Id });
        if (network.Items.Count > 0) network.SelectedIndex = 0;
        var tx = new TextBox { Width = 420, Margin = new Thickness(0, 0, 8, 0), ToolTip = "Transaction id" };
        var look = MiniButton("LOOK UP");
        // The network and the text are read when the button is clicked, not when the form is
        // built. With no selection the network is sent as an empty string, and the transaction id
        // is trimmed.
        look.Click += async (_, _) => await RunCrypto(new
        {
            action = "crypto_lookup",
            network = (network.SelectedItem as ComboBoxItem)?.Tag as string ?? "",
            transaction = tx.Text.Trim(),
        });
        form.Children.Add(network);
        form.Children.Add(tx);
        form.Children.Add(look);
        cryptoRows.Children.Add(form);

        // Status filter. The counts are the server's.
        var filter = new WrapPanel { Margin = new Thickness(0, 0, 0, 10) };
        foreach (var (st, label) in new[] { ("", "ALL"), ("held", "HELD"), ("unmatched", "UNMATCHED"), ("unclaimed", "UNCLAIMED"), ("new", "NEW"), ("credited", "CREDITED"), ("rejected", "REJECTED") })
        {
            // The ALL button sums every server count, and the others look up their own key with 0
            // as the fallback. Counts of held 2 and new 3 give ALL (5), HELD (2) and UNMATCHED
            // (0).
            var count = st.Length == 0
                ? s.Counts.Values.Sum()
                : (s.Counts.TryGetValue(st, out var n) ? n : 0);
            var b = MiniButton($"{label} ({count})");
            // The button for the active filter is tinted, so the current status is visible.
            if (st == _cryptoStatus) b.Foreground = new SolidColorBrush(Color.FromRgb(0xD4, 0xA5, 0x74));
            var captured = st;
            // The chosen status is stored before the reload. Later reloads, including the one
            // after each RunCrypto action, keep the same filter.
            b.Click += async (_, _) => { _cryptoStatus = captured; await ReloadCrypto(); };
            filter.Children.Add(b);
        }
        cryptoRows.Children.Add(filter);

        if (s.Deposits.Count == 0)
            cryptoRows.Children.Add(new TextBlock { Text = $"No crypto deposits{(_cryptoStatus.Length > 0 ? " with status " + _cryptoStatus : "")}.", Opacity = 0.6, FontSize = 13 });

        foreach (var d in s.Deposits)
        {
            // The deposit id is copied for the card's handlers; each action object sends it as its
            // id property.
            var id = d.Id;
            var card = new StackPanel();
            var head = new WrapPanel();
            head.Children.Add(new TextBlock { Text = d.Amount, FontWeight = FontWeights.SemiBold, FontSize = 13, Foreground = Brushes.White, Margin = new Thickness(0, 0, 14, 0), MinWidth = 140 });
            head.Children.Add(new TextBlock { Text = d.Eur, FontSize = 13, Foreground = Brushes.White, Margin = new Thickness(0, 0, 14, 0) });
            head.Children.Add(MakeTag(d.Status.ToUpperInvariant(), "#FFD4A574", "#33D4A574"));
            head.Children.Add(new TextBlock { Text = d.ChainName, FontSize = 13, Foreground = muted, Margin = new Thickness(10, 0, 14, 0) });
            head.Children.Add(new TextBlock { Text = d.Owner, FontSize = 13, Foreground = Brushes.White });
            card.Children.Add(head);
            card.Children.Add(new TextBlock { Text = d.Detail, FontSize = 11, Foreground = muted, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 0) });

            var actions = new WrapPanel { Margin = new Thickness(0, 6, 0, 0) };
            // The OPEN TX button appears only when the deposit has an explorer link. Any error
            // while handing the link to the shell is swallowed, so nothing is shown if it fails.
            if (!string.IsNullOrEmpty(d.ExplorerUrl))
            {
                var open = MiniButton("OPEN TX");
                var url = d.ExplorerUrl;
                open.Click += (_, _) => { try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url) { UseShellExecute = true }); } catch { } };
                actions.Children.Add(open);
            }
            // A held deposit can be released only through a confirmation, but REJECT sends at once
            // with no confirm step.
            if (d.Status == "held")
            {
                var release = MiniButton("RELEASE AND CREDIT");
                release.Click += (_, _) => AdminUi.Confirm("RELEASE DEPOSIT", "Credit this deposit even though the sender is on the sanctions list?",
                    async () => await RunCrypto(new { action = "crypto_release", id }), "RELEASE");
                var reject = MiniButton("REJECT");
                // complyingWith carries the status the card was drawn with, so the request states
                // which state the admin acted on.
                reject.Click += async (_, _) => await RunCrypto(new { action = "crypto_reject", id, complyingWith = "held" });
                actions.Children.Add(release);
                actions.Children.Add(reject);
            }
            else if (d.Status == "unmatched" || d.Status == "unclaimed")
            {
                var assign = MiniButton("ASSIGN AND CREDIT");
                assign.Click += (_, _) => PopupVisualizer.ShowPopup(new TextInputPopup(
                    "ASSIGN DEPOSIT",
                    d.Status == "unclaimed"
                        ? "This deposit is waiting for its claim code. Assign it only if it will never be claimed. Paste the player's uuid."
                        : "Paste the uuid of the player this deposit belongs to.",
                    "UUID", "CONFIRM", "CANCEL"),
                    async result =>
                    {
                        // A cancelled popup, or one that returns no entries, sends nothing.
                        if (result == null || result.Length == 0) return;
                        // A null first entry becomes an empty string before trimming, so the uuid
                        // field is always a string.
                        await RunCrypto(new { action = "crypto_assign", id, uuid = (result[0] ?? "").Trim() });
                    });
                actions.Children.Add(assign);
                // Only unmatched deposits can also be rejected; an unclaimed one offers assignment
                // alone.
                if (d.Status == "unmatched")
                {
                    var reject = MiniButton("REJECT");
                    reject.Click += async (_, _) => await RunCrypto(new { action = "crypto_reject", id, complyingWith = "unmatched" });
                    actions.Children.Add(reject);
                }
            }
            card.Children.Add(actions);

            cryptoRows.Children.Add(new Border
            {
                Background = new SolidColorBrush(Color.FromArgb(0x19, 0xFF, 0xFF, 0xFF)),
                BorderBrush = new SolidColorBrush(Color.FromArgb(0x33, 0xFF, 0xFF, 0xFF)),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(6),
                Padding = new Thickness(14, 10, 14, 10),
                Margin = new Thickness(0, 0, 0, 6),
                Child = card,
            });
        }
    }

    // Every crypto action answers with a message, which is always shown before the tab reloads.
    private async Task RunCrypto(object request)
    {
        string msg;
        // A thrown error is turned into message text, so a failed call still ends in a popup and a
        // reload.
        try { msg = await DonationsAdminApi.CryptoAction(AuthManager.CurentUser.AuthInfo(), request); }
        catch (Exception ex) { msg = "The server did not answer: " + ex.Message; }
        Dispatcher.Invoke(() => PopupVisualizer.ShowPopup(new MessagePopup(
            "CRYPTO",
            string.IsNullOrEmpty(msg) ? "Done." : msg,
            isGood: true)));
        // The reload keeps _cryptoStatus, so the admin stays on the same filter after every
        // action.
        await ReloadCrypto();
    }

    // A small action button in the page's MiniButton style.
    private Button MiniButton(string text)
    {
        var b = new Button
        {
            Content = text,
            Padding = new Thickness(10, 0, 10, 0),
            Height = 28,
            FontSize = 12,
            Margin = new Thickness(0, 0, 6, 6),
        };
        // SetResourceReference resolves the style once the button is in the visual tree and
        // follows later resource changes. The FindResource calls elsewhere look the key up once
        // and throw when it is missing.
        b.SetResourceReference(Button.StyleProperty, "MiniButton");
        return b;
    }

    /// <summary>
    /// Asks for a player uuid, then assigns the donation to that player.
    /// </summary>
    private void OnAssignDonation(Donation d)
    {
        PopupVisualizer.ShowPopup(new TextInputPopup(
            "ASSIGN DONATION",
            "Paste the uuid of the player who made this donation. It is linked to them and credited like a donation made before they registered.",
            "UUID", "CONFIRM", "CANCEL"),
            async result =>
            {
                // A cancelled popup or a blank uuid ends the flow silently.
                if (result == null || result.Length == 0 || string.IsNullOrWhiteSpace(result[0])) return;
                // Only the exact answer "ok" counts as success, and a success reloads the journal.
                // Any other answer shows the fixed hint text below rather than the server's reply.
                if (await DonationsAdminApi.AssignDonation(AuthManager.CurentUser.AuthInfo(), d.Id, result[0].Trim()) == "ok")
                {
                    AdminUi.Toast("Donation assigned and credited.", AdminUi.ToastKind.Success);
                    await Reload();
                }
                else
                    AdminUi.Error("Not assigned. Check the uuid belongs to a player, and that the donation is not a crypto one (those are assigned on the Crypto tab).", null);
            });
    }

    /// <summary>
    /// Sends the inverse of the row's current flag. On "ok" it patches the cached entry and
    /// redraws, so the new button label follows without a refetch.
    /// </summary>
    private async Task DoToggleAnon(Donation d)
    {
        var target = !d.IsAnonymous;
        var result = await DonationsAdminApi.SetAnonymous(
            AuthManager.CurentUser.AuthInfo(), d.Id, target);
        Dispatcher.Invoke(() =>
        {
            if (result == "ok")
            {
                // Patch in place: bump the anon flag and re-render the rows.
                int i = _allRows.FindIndex(x => x.Id == d.Id);
                if (i >= 0)
                {
                    var copy = _allRows[i];
                    copy.IsAnonymous = target;
                    // Writing the element back keeps _allRows updated whether Donation is a class
                    // or a struct.
                    _allRows[i] = copy;
                }
                Render();
            }
            else
            {
                PopupVisualizer.ShowPopup(new MessagePopup(
                    "ANON TOGGLE FAILED",
                    "Server returned: " + result,
                    isGood: false));
            }
        });
    }

    /// <summary>
    /// A white 13-pt text cell already placed in the given grid column; callers add it to the grid
    /// and may change weight, trimming or margin.
    /// </summary>
    private static TextBlock MakeCell(string text, int column)
    {
        var cell = new TextBlock
        {
            Text = text,
            Foreground = new SolidColorBrush(Colors.White),
            FontSize = 13,
            VerticalAlignment = VerticalAlignment.Center,
        };
        Grid.SetColumn(cell, column);
        return cell;
    }

    /// <summary>
    /// Both colours are #AARRGGBB strings parsed by ColorConverter on every call. The tag
    /// background is the same faint fill for every tag.
    /// </summary>
    private static FrameworkElement MakeTag(string text, string foregroundHex, string borderHex) => new Border
    {
        Background = new SolidColorBrush(Color.FromArgb(0x14, 0xFF, 0xFF, 0xFF)),
        BorderBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(borderHex)),
        BorderThickness = new Thickness(1),
        CornerRadius = new CornerRadius(3),
        Padding = new Thickness(6, 1, 6, 1),
        Margin = new Thickness(0, 0, 4, 0),
        VerticalAlignment = VerticalAlignment.Center,
        Child = new TextBlock
        {
            Text = text,
            Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString(foregroundHex)),
            FontSize = 10,
            FontWeight = FontWeights.SemiBold,
        },
    };

    /// <summary>
    /// The warning works out its figures from the cents. At 1250 cents, integer division by 500
    /// gives 2 months, and the amount shows as 12.50 EUR.
    /// </summary>
    private async Task DoRefund(Donation d)
    {
        PopupVisualizer.ShowPopup(new ConfirmPopup(
            "REFUND DONATION",
            $"Mark this donation refunded? The donor's tier-2 will shrink by {d.AmountCents / 500} month(s) and their cumulative will drop by {((decimal)d.AmountCents / 100):F2} EUR. This is irreversible (no undo).",
            "REFUND", "CANCEL"),
            async submitted =>
            {
                // The confirm popup returns its choice as text; only a first entry that parses as
                // true goes on to the refund.
                if (submitted.Length == 0 || !bool.Parse(submitted[0])) return;
                var result = await DonationsAdminApi.Refund(
                    AuthManager.CurentUser.AuthInfo(), d.Id);
                Dispatcher.Invoke(() =>
                {
                    if (result == "ok")
                    {
                        // Only the Refunded flag is patched locally. Render then drops the REFUND
                        // button and applies the refunded look and the hide-refunded filter.
                        int i = _allRows.FindIndex(x => x.Id == d.Id);
                        if (i >= 0)
                        {
                            var copy = _allRows[i];
                            copy.Refunded = true;
                            _allRows[i] = copy;
                        }
                        Render();
                    }
                    else
                    {
                        PopupVisualizer.ShowPopup(new MessagePopup(
                            "REFUND FAILED",
                            "Server returned: " + result,
                            isGood: false));
                    }
                });
            });
    }

    /// <summary>
    /// Fetches the emote queue and then the clan media queue, one after the other. The media fetch
    /// runs only after the emote fetch succeeds, and a failure in either keeps both old lists.
    /// </summary>
    private async Task ReloadEmotes()
    {
        AdminUi.SetEnabled(refreshButton, false);
        try
        {
            List<DonorEmote>? rows;
            // Clan media (badges, emblems) is reviewed in the same queue.
            List<QuabeVio.Shared.Data.Clans.ClanMediaReview>? media;
            try
            {
                rows = await DonorEmoteApi.GetPendingQueue(
                    AuthManager.CurentUser.AuthInfo());
                media = await QuabeVio.Shared.API.ClansApi.AdminMediaQueue(AuthManager.CurentUser.AuthInfo());
            }
            catch (Exception ex)
            {
                Dispatcher.Invoke(() => PopupVisualizer.ShowPopup(new MessagePopup(
                    "EMOTE QUEUE LOAD FAILED",
                    "Couldn't load emote queue: " + ex.Message,
                    isGood: false)));
                return;
            }
            Dispatcher.Invoke(() =>
            {
                _emoteRows = rows ?? new();
                // Both lists are swapped in on the UI thread together, so RenderEmotes never draws
                // one new list beside one old one.
                _mediaRows = media ?? new();
                RenderEmotes();
            });
        }
        finally
        {
            Dispatcher.Invoke(() => AdminUi.SetEnabled(refreshButton, true));
        }
    }

    /// <summary>
    /// Clears the queue panel and draws the media rows first, then the emotes. The empty notice
    /// appears only when both lists are empty.
    /// </summary>
    private void RenderEmotes()
    {
        emoteRows.Children.Clear();
        // The shared count label shows emotes and media together on this tab.
        rowsCount.Text = (_emoteRows.Count + _mediaRows.Count).ToString();
        foreach (var m in _mediaRows) emoteRows.Children.Add(BuildMediaRow(m));
        if (_emoteRows.Count == 0 && _mediaRows.Count == 0)
        {
            emoteRows.Children.Add(new TextBlock
            {
                Text = "No pending emotes.",
                Foreground = (Brush)FindResource("MutedTextBrush"),
                FontSize = 13,
                Margin = new Thickness(0, 16, 0, 0),
                HorizontalAlignment = HorizontalAlignment.Center,
            });
            return;
        }
        foreach (var e in _emoteRows)
        {
            emoteRows.Children.Add(BuildEmoteRow(e));
        }
    }

    /// <summary>
    /// Builds a pending emote card with preview, shortcode and metadata, plus approve, reject and
    /// ban buttons.
    /// </summary>
    private FrameworkElement BuildEmoteRow(DonorEmote row)
    {
        var border = new Border
        {
            Background = new SolidColorBrush(Color.FromArgb(0x19, 0xFF, 0xFF, 0xFF)),
            BorderBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#33FFFFFF")),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(6),
            Padding = new Thickness(14, 10, 14, 10),
            Margin = new Thickness(0, 0, 0, 6),
        };
        // Columns: PREVIEW | INFO (stretch) | ACTIONS
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        // Preview — large enough to read an emote; row height follows it.
        try
        {
            // The preview path is appended to a fixed base; a path that yields an invalid Uri
            // throws inside this try.
            var src = new Uri(
                "https://files.example/" + row.R2Path,
                UriKind.Absolute);
            var img = new Image
            {
                Width = 64, Height = 64,
                Stretch = Stretch.Uniform,
                VerticalAlignment = VerticalAlignment.Center,
                Source = new System.Windows.Media.Imaging.BitmapImage(src)
            };
            Grid.SetColumn(img, 0);
            grid.Children.Add(img);
        }
        catch
        {
            // Host unreachable or path wrong — skip the preview, leave
            // the row showing the shortcode + meta text below.
        }

        var info = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(14, 0, 14, 0) };
        info.Children.Add(new TextBlock
        {
            Text = ":" + row.Shortcode + ":",
            Foreground = Brushes.White,
            FontSize = 14,
            FontWeight = FontWeights.SemiBold
        });
        var whenStr = row.UploadedAtMs > 0
            ? DateTimeOffset.FromUnixTimeMilliseconds(row.UploadedAtMs).ToLocalTime().ToString("yyyy-MM-dd HH:mm")
            : "-";
        // Floating division keeps one decimal, so 1536 bytes shows as "1.5 KB".
        var sizeKb = (row.FileSizeBytes / 1024.0).ToString("F1");
        info.Children.Add(new TextBlock
        {
            Text = "uploaded " + whenStr + "    " + sizeKb + " KB    user " + ResolveUserLabel(row.UserUuid),
            Foreground = (Brush)FindResource("MutedTextBrush"),
            FontSize = 11,
            Margin = new Thickness(0, 4, 0, 0)
        });
        // Only rows with a clan id get the extra clan line.
        if (!string.IsNullOrEmpty(row.ClanId))
        {
            // Clan emote: every member of the clan can use it.
            info.Children.Add(new TextBlock
            {
                Text = "CLAN EMOTE  ·  every member of the clan can use it",
                Foreground = new SolidColorBrush(Color.FromRgb(0xD4, 0xA5, 0x74)),
                FontSize = 11,
                FontWeight = FontWeights.SemiBold,
                Margin = new Thickness(0, 4, 0, 0)
            });
        }
        Grid.SetColumn(info, 1);
        grid.Children.Add(info);

        var actions = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            VerticalAlignment = VerticalAlignment.Center,
        };
        // Null uploader or shortcode values become empty strings before the handlers capture them.
        var capturedId = row.Id;
        var capturedUser = row.UserUuid ?? "";
        var capturedShortcode = row.Shortcode ?? "";
        var approve = new Button
        {
            Style = (Style)FindResource("MiniButton"),
            Content = "APPROVE",
            Padding = new Thickness(10, 0, 10, 0),
            Height = 28,
            FontSize = 12
        };
        approve.Click += async (_, _) => await DoApproveEmote(capturedId);
        var reject = new Button
        {
            Style = (Style)FindResource("MiniButton"),
            Content = "REJECT",
            Padding = new Thickness(10, 0, 10, 0),
            Height = 28,
            FontSize = 12,
            Margin = new Thickness(6, 0, 0, 0)
        };
        reject.Click += async (_, _) => await DoRejectEmote(capturedId, capturedShortcode);
        var ban = new Button
        {
            Style = (Style)FindResource("MiniButton"),
            Content = "BAN UPLOADER",
            Padding = new Thickness(10, 0, 10, 0),
            Height = 28,
            FontSize = 12,
            Margin = new Thickness(6, 0, 0, 0)
        };
        // The ban acts on the uploader's uuid, not on this emote, so it reaches every emote of
        // theirs.
        ban.Click += async (_, _) => await DoBanUploader(capturedUser);
        actions.Children.Add(approve);
        actions.Children.Add(reject);
        actions.Children.Add(ban);
        Grid.SetColumn(actions, 2);
        grid.Children.Add(actions);

        border.Child = grid;
        return border;
    }

    /// <summary>
    /// Same pattern as ReloadEmotes, for approved emotes alone. The refresh button is disabled
    /// while loading and restored in the finally.
    /// </summary>
    private async Task ReloadApprovedEmotes()
    {
        AdminUi.SetEnabled(refreshButton, false);
        try
        {
            List<DonorEmote>? rows;
            try
            {
                rows = await DonorEmoteApi.GetApproved(
                    AuthManager.CurentUser.AuthInfo());
            }
            catch (Exception ex)
            {
                Dispatcher.Invoke(() => PopupVisualizer.ShowPopup(new MessagePopup(
                    "APPROVED EMOTES LOAD FAILED",
                    "Couldn't load approved emotes: " + ex.Message,
                    isGood: false)));
                return;
            }
            Dispatcher.Invoke(() =>
            {
                _approvedEmoteRows = rows ?? new();
                RenderApprovedEmotes();
            });
        }
        finally
        {
            Dispatcher.Invoke(() => AdminUi.SetEnabled(refreshButton, true));
        }
    }

    private void RenderApprovedEmotes()
    {
        approvedEmoteRows.Children.Clear();
        // The shared count label now shows the approved total.
        rowsCount.Text = _approvedEmoteRows.Count.ToString();
        if (_approvedEmoteRows.Count == 0)
        {
            approvedEmoteRows.Children.Add(new TextBlock
            {
                Text = "No approved emotes.",
                Foreground = (Brush)FindResource("MutedTextBrush"),
                FontSize = 13,
                Margin = new Thickness(0, 16, 0, 0),
                HorizontalAlignment = HorizontalAlignment.Center,
            });
            return;
        }
        foreach (var e in _approvedEmoteRows)
        {
            approvedEmoteRows.Children.Add(BuildApprovedEmoteRow(e));
        }
    }

    /// <summary>
    /// The same card layout as a pending emote, but without the clan line and with REJECT as the
    /// only action.
    /// </summary>
    private FrameworkElement BuildApprovedEmoteRow(DonorEmote row)
    {
        var border = new Border
        {
            Background = new SolidColorBrush(Color.FromArgb(0x19, 0xFF, 0xFF, 0xFF)),
            BorderBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#33FFFFFF")),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(6),
            Padding = new Thickness(14, 10, 14, 10),
            Margin = new Thickness(0, 0, 0, 6),
        };
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        try
        {
            var src = new Uri(
                "https://files.example/" + row.R2Path,
                UriKind.Absolute);
            var img = new Image
            {
                Width = 64, 
                Height = 64,
                Stretch = Stretch.Uniform,
                VerticalAlignment = VerticalAlignment.Center,
                Source = new System.Windows.Media.Imaging.BitmapImage(src)
            };
            Grid.SetColumn(img, 0);
            grid.Children.Add(img);
        }
        catch
        {
            // No preview; the text row still shows.
        }

        var info = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(14, 0, 14, 0) };
        info.Children.Add(new TextBlock
        {
            Text = ":" + row.Shortcode + ":",
            Foreground = Brushes.White,
            FontSize = 14,
            FontWeight = FontWeights.SemiBold
        });
        var whenStr = row.UploadedAtMs > 0
            ? DateTimeOffset.FromUnixTimeMilliseconds(row.UploadedAtMs).ToLocalTime().ToString("yyyy-MM-dd HH:mm")
            : "-";
        var sizeKb = (row.FileSizeBytes / 1024.0).ToString("F1");
        info.Children.Add(new TextBlock
        {
            Text = "uploaded " + whenStr + "    " + sizeKb + " KB    user " + ResolveUserLabel(row.UserUuid),
            Foreground = (Brush)FindResource("MutedTextBrush"),
            FontSize = 11,
            Margin = new Thickness(0, 4, 0, 0)
        });
        Grid.SetColumn(info, 1);
        grid.Children.Add(info);

        var actions = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            VerticalAlignment = VerticalAlignment.Center,
        };
        var capturedId = row.Id;
        var capturedShortcode = row.Shortcode ?? "";
        var reject = new Button
        {
            Style = (Style)FindResource("MiniButton"),
            Content = "REJECT",
            Padding = new Thickness(10, 0, 10, 0),
            Height = 28,
            FontSize = 12
        };
        reject.Click += async (_, _) => await DoRejectApprovedEmote(capturedId, capturedShortcode);
        actions.Children.Add(reject);
        Grid.SetColumn(actions, 2);
        grid.Children.Add(actions);

        border.Child = grid;
        return border;
    }

    /// <summary>
    /// Turns a uuid into display text: an empty uuid gives "?", and an account with an empty
    /// display name falls back to the raw uuid.
    /// </summary>
    private static string ResolveUserLabel(string userUuid)
    {
        if (string.IsNullOrEmpty(userUuid)) return "?";
        PlayerAccount account = AccountDatabase.ByUuid(userUuid);
        return !string.IsNullOrEmpty(account.DisplayName) ? account.DisplayName : userUuid;
    }

    /// <summary>
    /// Returns a completed task as soon as the popup opens. The server call and the local removal
    /// run later in the popup callback.
    /// </summary>
    private Task DoRejectApprovedEmote(string emoteId, string shortcode)
    {
        PopupVisualizer.ShowPopup(new TextInputPopup(
            "REJECT EMOTE :" + shortcode + ":",
            "Reason (shown to the donor). This was previously approved, be specific.",
            "Reason", "CONFIRM", "CANCEL"),
            async submitted =>
            {
                // Unlike the claim decline, a blank reason closes silently with no message.
                if (submitted.Length == 0 || string.IsNullOrWhiteSpace(submitted[0])) return;
                string status;
                try { status = await DonorEmoteApi.Reject(AuthManager.CurentUser.AuthInfo(), emoteId, submitted[0].Trim()); }
                catch (Exception ex) { status = "unreachable: " + ex.Message; }
                Dispatcher.Invoke(() =>
                {
                    if (status == "ok")
                    {
                        // On "ok" the emote is removed from the cached list and the panel is
                        // redrawn, with no refetch.
                        _approvedEmoteRows.RemoveAll(x => x.Id == emoteId);
                        RenderApprovedEmotes();
                    }
                    else
                    {
                        PopupVisualizer.ShowPopup(new MessagePopup(
                            "REJECT FAILED", "Server returned: " + status, isGood: false));
                    }
                });
            });
        return Task.CompletedTask;
    }

    /// A pending clan badge, emblem or banner. A GIF only shows its first frame here, so it gets
    /// an OPEN button that plays it in the browser before approving.
    private FrameworkElement BuildMediaRow(QuabeVio.Shared.Data.Clans.ClanMediaReview m)
    {
        var border = new Border
        {
            Background = new SolidColorBrush(Color.FromArgb(0x19, 0xD4, 0xA5, 0x74)),
            BorderBrush = new SolidColorBrush(Color.FromArgb(0x66, 0xD4, 0xA5, 0x74)),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(6),
            Padding = new Thickness(14, 10, 14, 10),
            Margin = new Thickness(0, 0, 0, 6),
        };
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        try
        {
            var src = new Uri("https://files.example/" + m.R2Path, UriKind.Absolute);
            // Emblems are drawn at 64 by 64, banner_mobile at 120 by 60, and any other kind at 240
            // by 60.
            var img = new Image
            {
                // Emblems are shown square, badges and banners wide; all are cropped to fill.
                Width = m.Kind == "emblem" ? 64 : m.Kind == "banner_mobile" ? 120 : 240,
                Height = m.Kind == "emblem" ? 64 : 60,
                Stretch = Stretch.UniformToFill,
                VerticalAlignment = VerticalAlignment.Center,
                Source = new System.Windows.Media.Imaging.BitmapImage(src),
            };
            Grid.SetColumn(img, 0);
            grid.Children.Add(img);
        }
        catch { /* host unreachable, leave the title row only */ }

        var info = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(14, 0, 14, 0) };
        // GIF detection only checks the file extension, ignoring case.
        bool gif = m.R2Path.EndsWith(".gif", StringComparison.OrdinalIgnoreCase);
        // Underscores become spaces, so the kind "banner_mobile" reads "CLAN BANNER MOBILE".
        info.Children.Add(new TextBlock
        {
            Text = $"CLAN {m.Kind.Replace('_', ' ').ToUpperInvariant()}{(gif ? " (ANIMATED GIF)" : "")}  ·  [{m.ClanTag}] {m.ClanName}",
            Foreground = Brushes.White, FontSize = 14, FontWeight = FontWeights.SemiBold,
        });
        // Integer division floors the size, so 1536 bytes shows as "1 KB", not the one decimal
        // used on emote rows.
        info.Children.Add(new TextBlock
        {
            Text = $"uploaded {DateTimeOffset.FromUnixTimeMilliseconds(m.UploadedAtMs).ToLocalTime():yyyy-MM-dd HH:mm}    {m.FileSizeBytes / 1024} KB    by {m.UploaderName}",
            Foreground = (Brush)FindResource("MutedTextBrush"), FontSize = 11, Margin = new Thickness(0, 4, 0, 0),
        });
        Grid.SetColumn(info, 1);
        grid.Children.Add(info);

        var actions = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        // The media id is copied once for both the approve and reject handlers.
        var id = m.Id;
        var approve = new Button
        {
            Style = (Style)FindResource("MiniButton"), Content = "APPROVE",
            Padding = new Thickness(10, 0, 10, 0), Height = 28, FontSize = 12,
        };
        approve.Click += async (_, _) =>
        {
            var r = await QuabeVio.Shared.API.ClansApi.AdminModerateMedia(
                AuthManager.CurentUser.AuthInfo(), id, true, "");
            Dispatcher.Invoke(() =>
            {
                // On success the item is pruned from _mediaRows and the whole queue tab is
                // redrawn; on failure the server's error text is shown.
                if (r.Ok) { _mediaRows.RemoveAll(x => x.Id == id); RenderEmotes(); }
                else PopupVisualizer.ShowPopup(new MessagePopup("APPROVE FAILED", "Server returned: " + r.Error, isGood: false));
            });
        };
        var reject = new Button
        {
            Style = (Style)FindResource("MiniButton"), Content = "REJECT",
            Padding = new Thickness(10, 0, 10, 0), Height = 28, FontSize = 12,
            Margin = new Thickness(6, 0, 0, 0),
        };
        reject.Click += (_, _) => PopupVisualizer.ShowPopup(new TextInputPopup(
            $"REJECT CLAN {m.Kind.ToUpperInvariant()}", "Reason (shown to the clan's officers):", "Reason",
            "CONFIRM", "CANCEL"), async submitted =>
        {
            // A blank reason cancels silently; otherwise the trimmed reason is sent with the
            // reject decision.
            if (submitted.Length == 0 || string.IsNullOrWhiteSpace(submitted[0])) return;
            var r = await QuabeVio.Shared.API.ClansApi.AdminModerateMedia(
                AuthManager.CurentUser.AuthInfo(), id, false, submitted[0].Trim());
            Dispatcher.Invoke(() =>
            {
                if (r.Ok) { _mediaRows.RemoveAll(x => x.Id == id); RenderEmotes(); }
                else PopupVisualizer.ShowPopup(new MessagePopup("REJECT FAILED", "Server returned: " + r.Error, isGood: false));
            });
        });
        if (gif)
        {
            // The preview shows a single frame, so play the real file in the browser.
            var url = "https://files.example/" + m.R2Path;
            var open = new Button
            {
                Style = (Style)FindResource("MiniButton"), Content = "OPEN",
                Padding = new Thickness(10, 0, 10, 0), Height = 28, FontSize = 12,
                Margin = new Thickness(0, 0, 6, 0), ToolTip = "Play every frame in the browser",
            };
            open.Click += (_, _) => { try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url) { UseShellExecute = true }); } catch { } };
            actions.Children.Add(open);
        }
        // For a GIF, OPEN is added before APPROVE, so it sits first in the row.
        actions.Children.Add(approve);
        actions.Children.Add(reject);
        Grid.SetColumn(actions, 2);
        grid.Children.Add(actions);
        border.Child = grid;
        return border;
    }

    /// <summary>
    /// Approves with an empty note. Only "ok" prunes the local row; anything else is shown as the
    /// server's reply.
    /// </summary>
    private async Task DoApproveEmote(string emoteId)
    {
        string status = await DonorEmoteApi.Approve(
            AuthManager.CurentUser.AuthInfo(), emoteId, "");
        Dispatcher.Invoke(() =>
        {
            if (status == "ok")
            {
                _emoteRows.RemoveAll(x => x.Id == emoteId);
                RenderEmotes();
                // Clear the left-rail count too rather than wait for the next refresh.
                MissionControlPage.RefreshActionBadgesAsync();
            }
            else
            {
                PopupVisualizer.ShowPopup(new MessagePopup(
                    "APPROVE FAILED", "Server returned: " + status, isGood: false));
            }
        });
    }

    /// <summary>
    /// Returns at once; the rejection runs in the popup callback. A thrown error is turned into
    /// text starting "unreachable:" and shown as a failure.
    /// </summary>
    private Task DoRejectEmote(string emoteId, string shortcode)
    {
        PopupVisualizer.ShowPopup(new TextInputPopup(
            "REJECT EMOTE :" + shortcode + ":",
            "Reason (shown to the donor):",
            "Reason", "CONFIRM", "CANCEL"),
            async submitted =>
            {
                if (submitted.Length == 0 || string.IsNullOrWhiteSpace(submitted[0])) return;
                string status;
                try
                {
                    status = await DonorEmoteApi.Reject(
                        AuthManager.CurentUser.AuthInfo(), emoteId, submitted[0].Trim());
                }
                catch (Exception ex) { status = "unreachable: " + ex.Message; }
                Dispatcher.Invoke(() =>
                {
                    if (status == "ok")
                    {
                        _emoteRows.RemoveAll(x => x.Id == emoteId);
                        RenderEmotes();
                        // The action badges are refreshed here as after an approval, since the
                        // pending count has dropped.
                        MissionControlPage.RefreshActionBadgesAsync();
                    }
                    else
                    {
                        PopupVisualizer.ShowPopup(new MessagePopup(
                            "REJECT FAILED", "Server returned: " + status, isGood: false));
                    }
                });
            });
        return Task.CompletedTask;
    }

    /// <summary>
    /// Confirms first, then asks the server to ban the uploader. The result is checked by its
    /// prefix rather than for "ok".
    /// </summary>
    private Task DoBanUploader(string userUuid)
    {
        PopupVisualizer.ShowPopup(new ConfirmPopup(
            "BAN UPLOADER",
            "Mark every emote belonging to this user as banned. Future uploads from them "
            + "will still need to be manually rejected. Continue?",
            "BAN", "CANCEL"),
            async submitted =>
            {
                // Only a first entry that parses as true goes on to the ban.
                if (submitted.Length == 0 || !bool.Parse(submitted[0])) return;
                string status;
                try
                {
                    status = await DonorEmoteApi.BanUploader(
                        AuthManager.CurentUser.AuthInfo(), userUuid);
                }
                catch (Exception ex) { status = "unreachable: " + ex.Message; }
                Dispatcher.Invoke(() =>
                {
                    // Any reply starting with "banned:" counts as success and drops every queued
                    // emote from that uploader. Any other reply, including an "unreachable:"
                    // message, shows as a failure.
                    if (status.StartsWith("banned:"))
                    {
                        // Drop the banned uploader's other pending rows too.
                        _emoteRows.RemoveAll(x => x.UserUuid == userUuid);
                        RenderEmotes();
                    }
                    else
                    {
                        PopupVisualizer.ShowPopup(new MessagePopup(
                            "BAN FAILED", "Server returned: " + status, isGood: false));
                    }
                });
            });
        return Task.CompletedTask;
    }
}
