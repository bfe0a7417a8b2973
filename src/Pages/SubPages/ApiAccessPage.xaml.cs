/*
 * Code-behind for an admin page with three tabs: bearer API tokens, a read-only catalogue of the
 * server's API endpoints, and OAuth applications. On load it fetches tokens and then endpoints,
 * while the OAuth tab builds its controls in code the first time it is selected and refetches its
 * list on every selection. One form serves both creating and editing a token; a non-empty
 * _editingId puts it in edit mode, BeginEdit sets it and ResetForm clears it. Every server call
 * goes through ApiAccessApi with the current user's auth info, and each successful change reloads
 * the affected list from the server.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using QuabeVio.MissionControl.Logic;
using QuabeVio.SharedUi.Elements;
using QuabeVio.SharedUi.Elements.BuiltInPopups;
using QuabeVio.Shared.API;
using QuabeVio.Shared.Data.Api;
using QuabeVio.SharedUi;

namespace QuabeVio.MissionControl.Pages.SubPages;

/// <summary>
/// API access: the bearer tokens that let other software read the Foundation.
///
/// Revoking a token stops it working within 15 seconds.
///
/// The token value is shown once, in the box the server hands back at creation,
/// and never stored.
/// </summary>
public partial class ApiAccessPage
{
    /// <summary>
    /// The scope checkboxes are built right after InitializeComponent because scopesPanel only
    /// exists from then on. BeginEdit, ResetForm and OnCreate all walk _scopeBoxes, so it has to be
    /// filled before any of them runs.
    /// </summary>
    public ApiAccessPage()
    {
        InitializeComponent();
        BuildScopeBoxes();
    }

    /// <summary>
    /// Endpoints from the last successful ReloadEndpoints. RenderEndpoints filters this cached
    /// list, so typing in the filter box never calls the server. Until the first load it stays
    /// empty and the summary reads "no data".
    /// </summary>
    private List<ApiEndpointInfo> _endpoints = new();
    /// <summary>
    /// One checkbox per entry of ApiTokenScopes.All, in that order. Each Tag holds the scope string
    /// that OnCreate collects and BeginEdit matches against.
    /// </summary>
    private readonly List<CheckBox> _scopeBoxes = new();

    // Editing an existing token rather than creating a new one.
    private string _editingId = "";
    /// <summary>
    /// Expiry of the token being edited, in unix milliseconds, where 0 means no expiry. OnCreate
    /// sends it back unchanged when the days field still holds the text BeginEdit put there.
    /// </summary>
    private long _editingExpiresAtMs;
    /// <summary>
    /// The days text BeginEdit wrote into expiresInput, kept so OnCreate can tell whether the user
    /// touched the field. Example: a token with 10.7 days left shows "10". Saving without editing
    /// it keeps the exact old timestamp instead of recomputing now + 10 days, which would move the
    /// expiry 0.7 days earlier.
    /// </summary>
    private string _editingExpiresShown = "";

    /// <summary>
    /// Clears both the panel and the list first, so a second call rebuilds the rows rather than
    /// adding duplicates.
    /// </summary>
    private void BuildScopeBoxes()
    {
        scopesPanel.Children.Clear();
        _scopeBoxes.Clear();
        foreach (var scope in ApiTokenScopes.All)
        {
            var cb = new CheckBox { Tag = scope, Width = 20, Height = 20, VerticalAlignment = VerticalAlignment.Center };
            var label = new TextBlock
            {
                Text = scope, Foreground = Brushes.White, FontSize = 12,
                Margin = new Thickness(8, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center,
                Cursor = System.Windows.Input.Cursors.Hand
            };
            // Clicking the label toggles its box. A null IsChecked counts as unchecked, so the
            // first click checks it.
            label.MouseLeftButtonUp += (_, _) => { cb.IsChecked = !(cb.IsChecked ?? false); };
            var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 18, 6) };
            row.Children.Add(cb);
            row.Children.Add(label);
            _scopeBoxes.Add(cb);
            scopesPanel.Children.Add(row);
        }
    }

    /// <summary>
    /// The handler is async void because WPF calls it as an event handler. ReloadAll awaits the
    /// tokens before starting the endpoints, so the two requests run one after the other.
    /// </summary>
    private async void OnLoad(object sender, RoutedEventArgs e)
    {
        await ReloadAll();
    }

    private async Task ReloadAll()
    {
        await ReloadTokens();
        await ReloadEndpoints();
    }

    /// <summary>
    /// Tab index 0 is tokens, 1 is endpoints and 2 is OAuth. Only the OAuth tab refetches when
    /// selected. The task is discarded, so its errors have to be handled inside ReloadOAuth, which
    /// does so.
    /// </summary>
    private void OnTabChanged(object? sender, EventArgs e)
    {
        tokensFrame.Visibility = tabs.Selected == 0 ? Visibility.Visible : Visibility.Collapsed;
        endpointsFrame.Visibility = tabs.Selected == 1 ? Visibility.Visible : Visibility.Collapsed;
        oauthFrame.Visibility = tabs.Selected == 2 ? Visibility.Visible : Visibility.Collapsed;
        if (tabs.Selected == 2) _ = ReloadOAuth();
    }

    // OAuth applications: third-party software that signs players in with their
    // Arena account.
    private TextBlock? _oauthSecretTitle;
    private TextBox? _oauthSecretBox;
    private Border? _oauthSecret;
    private StringTypeEditor? _oauthName;
    private StringTypeEditor? _oauthRedirects;
    private LabeledCheckbox? _oauthPublic;
    /// <summary>
    /// _oauthList also serves as the "already built" marker that BuildOAuthFrame checks. All of
    /// these stay null until the OAuth tab is first shown.
    /// </summary>
    private StackPanel? _oauthList;

    /// <summary>
    /// Builds the OAuth tab's content in code inside oauthHost, top to bottom: intro text, the
    /// hidden secret panel, the register form, then the list that ReloadOAuth fills. The fields it
    /// assigns are what OnRegisterOAuth and ReloadOAuth later dereference with "!".
    /// </summary>
    private void BuildOAuthFrame()
    {
        // ReloadOAuth calls this on every reload, so this guard is what makes repeated calls build
        // the controls only once.
        if (_oauthList is not null) return;

        var muted = (Brush)FindResource("MutedTextBrush");
        oauthHost.Children.Add(new TextBlock
        {
            Text = "Applications that may sign players in with their Arena account. The player sees the name on the consent screen. Redirect URIs must match exactly what the app sends; separate several with a space. A public app (a phone or desktop app that cannot keep a secret) gets no secret and must use PKCE.",
            Foreground = muted, FontSize = 13, TextWrapping = TextWrapping.Wrap, MaxWidth = 900,
            HorizontalAlignment = HorizontalAlignment.Left,
            Margin = new Thickness(0, 0, 0, 14)
        });

        // The secret box, shown once, at top, before the register form.
        _oauthSecretTitle = new TextBlock
        {
            Foreground = new SolidColorBrush(Color.FromRgb(229, 177, 77)),
            FontSize = 14, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 6)
        };
        _oauthSecretBox = new TextBox
        {
            IsReadOnly = true, FontFamily = new FontFamily("Consolas"), FontSize = 13,
            Padding = new Thickness(10), TextWrapping = TextWrapping.Wrap, Height = 76
        };
        var copySecret = new Button
        {
            Content = "COPY", Padding = new Thickness(18, 6, 18, 6), FontSize = 12,
            FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 10, 8, 0)
        };
        copySecret.SetResourceReference(FrameworkElement.StyleProperty, "MiniButton");
        copySecret.Click += (_, _) =>
        {
            // Clipboard failures are swallowed, so when copying fails no toast appears at all.
            try { Clipboard.SetText(_oauthSecretBox!.Text); AdminUi.Toast("Copied.", AdminUi.ToastKind.Success); } catch { }
        };
        var dismissSecret = new Button
        {
            Content = "DISMISS", Padding = new Thickness(18, 6, 18, 6), FontSize = 12,
            FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 10, 0, 0)
        };
        dismissSecret.SetResourceReference(FrameworkElement.StyleProperty, "MiniButton");
        // Dismiss empties the box as well as hiding the panel, so the secret text does not stay in
        // the control once it is out of view.
        dismissSecret.Click += (_, _) => { _oauthSecret!.Visibility = Visibility.Collapsed; _oauthSecretBox!.Text = ""; };

        var secretStack = new StackPanel();
        secretStack.Children.Add(_oauthSecretTitle);
        secretStack.Children.Add(new TextBlock
        {
            Text = "Copy it now. The secret is stored as a hash, so this is the only time it can be shown. If it is lost, revoke the app and register it again.",
            Foreground = muted, FontSize = 12, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 10)
        });
        secretStack.Children.Add(_oauthSecretBox);
        var secretRow = new StackPanel { Orientation = Orientation.Horizontal };
        secretRow.Children.Add(copySecret);
        secretRow.Children.Add(dismissSecret);
        secretStack.Children.Add(secretRow);

        // Starts collapsed; OnRegisterOAuth fills it and makes it visible after a successful
        // registration.
        _oauthSecret = new Border
        {
            Background = new SolidColorBrush(Color.FromArgb(34, 229, 177, 77)),
            BorderBrush = new SolidColorBrush(Color.FromArgb(112, 229, 177, 77)),
            BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(6),
            Padding = new Thickness(18, 14, 18, 14), Margin = new Thickness(0, 0, 0, 16),
            Visibility = Visibility.Collapsed, HorizontalAlignment = HorizontalAlignment.Left,
            MaxWidth = 900, Child = secretStack
        };
        oauthHost.Children.Add(_oauthSecret);

        // The register form, each editor pinned to a readable width.
        oauthHost.Children.Add(new TextBlock
        {
            Text = "REGISTER AN APPLICATION", Foreground = muted, FontSize = 12,
            FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 8)
        });
        _oauthName = new StringTypeEditor
        {
            Width = 420, HorizontalAlignment = HorizontalAlignment.Left,
            PlaceholderText = "Name the player will recognise"
        };
        _oauthRedirects = new StringTypeEditor
        {
            Width = 620, HorizontalAlignment = HorizontalAlignment.Left,
            PlaceholderText = "https://example.com/callback  (separate several with a space)"
        };
        _oauthPublic = new LabeledCheckbox
        {
            Title = "Public app (no secret, PKCE)",
            Margin = new Thickness(0, 8, 0, 0)
        };
        oauthHost.Children.Add(_oauthName);
        oauthHost.Children.Add(new Border { Height = 8 });
        oauthHost.Children.Add(_oauthRedirects);
        oauthHost.Children.Add(_oauthPublic);

        var reg = new Button
        {
            Content = "REGISTER", Padding = new Thickness(26, 8, 26, 8), FontSize = 14,
            HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 12, 0, 18)
        };
        reg.SetResourceReference(FrameworkElement.StyleProperty, "AccentButton");
        reg.Click += OnRegisterOAuth;
        oauthHost.Children.Add(reg);

        oauthHost.Children.Add(new TextBlock
        {
            Text = "REGISTERED APPLICATIONS", Foreground = muted, FontSize = 12,
            FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 8)
        });
        _oauthList = new StackPanel { HorizontalAlignment = HorizontalAlignment.Left, MaxWidth = 1100 };
        oauthHost.Children.Add(_oauthList);
    }

    /// <summary>
    /// Makes sure the controls exist, then fetches the clients. The list is cleared only after the
    /// fetch succeeds, so a failed load shows an error and leaves the previous rows on screen.
    /// </summary>
    private async Task ReloadOAuth()
    {
        BuildOAuthFrame();
        List<AdminOAuthClient> clients;
        try
        {
            clients = await ApiAccessApi.GetOAuthClients(AuthManager.CurentUser.AuthInfo());
        }
        catch (Exception ex)
        {
            AdminUi.Error("The applications could not be loaded.", ex);
            return;
        }

        _oauthList!.Children.Clear();
        if (clients.Count == 0)
        {
            _oauthList.Children.Add(new TextBlock
            {
                Text = "No applications registered yet.", Opacity = 0.6, FontSize = 13
            });
            return;
        }

        // Active apps come before revoked ones because false sorts before true. Within each group
        // the newest registration comes first.
        foreach (var c in clients.OrderBy(x => x.Revoked).ThenByDescending(x => x.CreatedAtMs))
        {
            var row = new Grid { Margin = new Thickness(0, 0, 0, 8) };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var info = new StackPanel();
            info.Children.Add(new TextBlock
            {
                Text = c.Name + (c.Revoked ? "  (revoked)" : "") +
                       (c.IsPublic ? "  · public" : "  · confidential"),
                FontSize = 14, FontWeight = FontWeights.SemiBold, Foreground = Brushes.White,
                Opacity = c.Revoked ? 0.5 : 1
            });
            // Example: ActiveTokens 1 gives "1 active token" and 0 gives "0 active tokens". The
            // creation time is shown as a local-time date only.
            info.Children.Add(new TextBlock
            {
                Text = c.ClientId + "  ·  " + c.ActiveTokens + " active token" +
                       (c.ActiveTokens == 1 ? "" : "s") +
                       "  ·  registered " + DateTimeOffset.FromUnixTimeMilliseconds(c.CreatedAtMs).LocalDateTime.ToString("yyyy-MM-dd"),
                FontSize = 12, Opacity = 0.6, Foreground = Brushes.White
            });
            info.Children.Add(new TextBlock
            {
                Text = string.Join("   ", c.RedirectUris),
                FontSize = 12, Opacity = 0.6, Foreground = Brushes.White, TextWrapping = TextWrapping.Wrap
            });
            row.Children.Add(info);

            // Revoked apps get no button, so column 1 of their row stays empty.
            if (!c.Revoked)
            {
                var revoke = new Button
                {
                    Content = "REVOKE", Padding = new Thickness(14, 6, 14, 6), FontSize = 12,
                    FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Top
                };
                revoke.SetResourceReference(FrameworkElement.StyleProperty, "DestructiveMiniButton");
                // Id and name are copied into locals for the confirm callback, which runs only
                // after the user accepts the dialog.
                var id = c.ClientId;
                var name = c.Name;
                revoke.Click += (_, _) => AdminUi.Confirm(
                    "REVOKE APPLICATION",
                    "Revoke " + name + "? Its access tokens stop working immediately and players can no longer sign in with it.",
                    async () =>
                    {
                        // Only the exact string "ok" counts as success; any other reply is shown
                        // as the reason. The list reloads either way, so it always shows the
                        // server's current state.
                        var res = await ApiAccessApi.RevokeOAuthClient(AuthManager.CurentUser.AuthInfo(), id);
                        if (res == "ok") AdminUi.Toast("Application revoked.", AdminUi.ToastKind.Success);
                        else AdminUi.Error("Not revoked (" + res + ").");
                        await ReloadOAuth();
                    }, "REVOKE");
                Grid.SetColumn(revoke, 1);
                row.Children.Add(revoke);
            }

            _oauthList.Children.Add(new Border
            {
                BorderBrush = new SolidColorBrush(Color.FromArgb(46, 255, 255, 255)),
                BorderThickness = new Thickness(0, 0, 0, 1),
                Padding = new Thickness(0, 6, 0, 8),
                Child = row
            });
        }
    }

    private async void OnRegisterOAuth(object sender, RoutedEventArgs e)
    {
        var name = (_oauthName!.FieldValue ?? "").Trim();
        var redirects = (_oauthRedirects!.FieldValue ?? "")
            .Split(new[] { ' ', '\n', '\r', '\t', ',' }, StringSplitOptions.RemoveEmptyEntries).ToList();

        AdminOAuthClientCreated created;
        try
        {
            created = await ApiAccessApi.CreateOAuthClient(AuthManager.CurentUser.AuthInfo(), name, redirects, _oauthPublic!.IsChecked);
        }
        catch (Exception ex)
        {
            AdminUi.Error("The application was not registered.", ex);
            return;
        }

        // A registration counts as failed if the server returns an error text or no client id,
        // even when the call itself did not throw.
        if (!string.IsNullOrEmpty(created.Error) || string.IsNullOrEmpty(created.ClientId))
        {
            PopupVisualizer.ShowPopup(new MessagePopup("NOT REGISTERED",
                string.IsNullOrEmpty(created.Error) ? "The server did not register it." : created.Error, true));
            return;
        }

        // Shown once. The client_id is fine to keep; the secret is the thing that
        // must be copied now.
        _oauthSecretTitle!.Text = "APPLICATION REGISTERED: " + name;
        // An empty secret is read as a public client, so the box shows the PKCE note in place of a
        // secret.
        _oauthSecretBox!.Text =
            "Client id: " + created.ClientId +
            (string.IsNullOrEmpty(created.ClientSecret)
                ? "\nPublic app: no secret, it must use PKCE."
                : "\nClient secret: " + created.ClientSecret);
        _oauthSecret!.Visibility = Visibility.Visible;

        // The form is cleared only after a successful registration, so a failed attempt keeps the
        // input for another try.
        _oauthName.FieldValue = "";
        _oauthRedirects.FieldValue = "";
        _oauthPublic.IsChecked = false;

        await ReloadOAuth();
    }

    /// <summary>
    /// Refresh reloads only the token list, not the endpoints.
    /// </summary>
    private async void OnRefresh(object sender, RoutedEventArgs e) => await ReloadTokens();

    /// <summary>
    /// Rebuilds every token row from the server's reply and shows the empty-state text when there
    /// are none. On failure the existing rows stay and a popup reports the error. The updates go
    /// through Dispatcher.Invoke so the controls are touched on the UI thread.
    /// </summary>
    private async Task ReloadTokens()
    {
        try
        {
            var tokens = await ApiAccessApi.GetTokens(AuthManager.CurentUser.AuthInfo(), true);
            Dispatcher.Invoke(() =>
            {
                tokensList.Children.Clear();
                tokensEmpty.Visibility = tokens.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
                foreach (var t in tokens)
                    tokensList.Children.Add(BuildTokenRow(t));
            });
        }
        catch (Exception ex)
        {
            Dispatcher.Invoke(() => PopupVisualizer.ShowPopup(
                new MessagePopup("LOAD FAILED", ex.Message, false)));
        }
    }

    /// <summary>
    /// Turns a unix-millisecond timestamp into coarse relative text, truncating toward zero. Zero
    /// or negative input means "never". Example: 90 minutes ago gives d = 5,400,000, which is under
    /// one day, so 5,400,000 / 3,600,000 = "1h ago". Anything under a minute, including a future
    /// timestamp whose d is negative, reads "just now".
    /// </summary>
    private static string Ago(long ms)
    {
        if (ms <= 0) return "never";
        var d = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - ms;
        if (d < 60_000) return "just now";
        if (d < 3_600_000) return (d / 60_000) + "m ago";
        if (d < 86_400_000) return (d / 3_600_000) + "h ago";
        return (d / 86_400_000) + "d ago";
    }

    /// <summary>
    /// Builds the card for one token: name with a status badge, a line with prefix, scopes, rate
    /// limit, call count and last use, a line with creator and expiry, and on the right the action
    /// buttons.
    /// </summary>
    private FrameworkElement BuildTokenRow(ApiTokenInfo t)
    {
        var outer = new Border
        {
            Background = (Brush)FindResource("Surface2Brush"),
            BorderBrush = (Brush)FindResource("CardBorderBrush"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(6),
            Padding = new Thickness(16, 12, 16, 12),
            Margin = new Thickness(0, 0, 0, 8)
        };

        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var left = new StackPanel();
        var nameRow = new StackPanel { Orientation = Orientation.Horizontal };
        nameRow.Children.Add(new TextBlock
        {
            Text = t.Name, Foreground = Brushes.White, FontSize = 14,
            FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center
        });
        // Revoked takes precedence over expired, so a token that is both is shown as REVOKED.
        var status = t.IsRevoked ? "REVOKED" : t.IsExpired ? "EXPIRED" : "ACTIVE";
        var statusBrush = t.IsRevoked ? "#FFE08585" : t.IsExpired ? "#FFC9A227" : "#FF6FD49D";
        nameRow.Children.Add(new Border
        {
            Background = new SolidColorBrush(Color.FromArgb(34, 255, 255, 255)),
            CornerRadius = new CornerRadius(4),
            Padding = new Thickness(8, 2, 8, 2),
            Margin = new Thickness(10, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
            Child = new TextBlock
            {
                Text = status, FontSize = 10, FontWeight = FontWeights.SemiBold,
                Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString(statusBrush))
            }
        });
        left.Children.Add(nameRow);

        // An empty scope list is shown as "no scopes" rather than a blank gap.
        left.Children.Add(new TextBlock
        {
            Text = t.TokenPrefix + "...   " + (t.Scopes.Count > 0 ? string.Join(", ", t.Scopes) : "no scopes") +
                   "   ·   " + t.RateLimitPerMin + "/min   ·   " + t.CallCount + " calls   ·   last used " + Ago(t.LastUsedAtMs),
            Foreground = (Brush)FindResource("MutedTextBrush"),
            FontSize = 12,
            Margin = new Thickness(0, 4, 0, 0),
            TextWrapping = TextWrapping.Wrap
        });

        // A missing creator name reads "unknown". The expiry date is shown only when ExpiresAtMs
        // is positive.
        left.Children.Add(new TextBlock
        {
            Text = "created by " + (string.IsNullOrEmpty(t.CreatedByDisplayName) ? "unknown" : t.CreatedByDisplayName) +
                   " " + Ago(t.CreatedAtMs) +
                   (t.ExpiresAtMs > 0 ? "   ·   expires " + DateTimeOffset.FromUnixTimeMilliseconds(t.ExpiresAtMs).ToLocalTime().ToString("yyyy-MM-dd") : ""),
            Foreground = (Brush)FindResource("SubtleTextBrush"),
            FontSize = 11,
            Margin = new Thickness(0, 3, 0, 0)
        });

        Grid.SetColumn(left, 0);
        grid.Children.Add(left);

        // Edit and revoke are offered only for tokens the server reports as IsActive.
        if (t.IsActive)
        {
            var right = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            var edit = new Button
            {
                Style = (Style)FindResource("MiniButton"), Content = "EDIT",
                Padding = new Thickness(16, 6, 16, 6), FontSize = 11, Margin = new Thickness(0, 0, 8, 0),
                VerticalAlignment = VerticalAlignment.Center
            };
            var captured = t;
            // Edit loads this row's snapshot of the token into the form; later server-side changes
            // show up only after a reload.
            edit.Click += (_, _) => BeginEdit(captured);
            right.Children.Add(edit);
            var revoke = new Button
            {
                Style = (Style)FindResource("DestructiveMiniButton"), Content = "REVOKE",
                Padding = new Thickness(16, 6, 16, 6), FontSize = 11,
                VerticalAlignment = VerticalAlignment.Center
            };
            var id = t.Id;
            var name = t.Name;
            revoke.Click += (_, _) => AdminUi.Confirm(
                "REVOKE TOKEN",
                "Revoke '" + name + "'? Anything using it stops working within 15 seconds. This cannot be undone.",
                async () =>
                {
                    // Success is the exact string "ok"; anything else is shown in a popup. The
                    // list reloads in both cases.
                    var result = await ApiAccessApi.RevokeToken(AuthManager.CurentUser.AuthInfo(), id);
                    Dispatcher.Invoke(() =>
                    {
                        if (result == "ok")
                            AdminUi.Toast("'" + name + "' revoked. It stops working within 15 seconds.", AdminUi.ToastKind.Success);
                        else
                            PopupVisualizer.ShowPopup(new MessagePopup("REVOKE FAILED", result, false));
                    });
                    await ReloadTokens();
                }, "REVOKE");
            right.Children.Add(revoke);
            Grid.SetColumn(right, 1);
            grid.Children.Add(right);
        }

        outer.Child = grid;
        return outer;
    }

    /// <summary>
    /// Switches the shared form to edit mode for this token: it sets _editingId and the saved
    /// expiry, relabels the title and button, shows the hint and cancel button, and fills name,
    /// rate and scope boxes from the token. OnCreate then sends an update instead of a create until
    /// ResetForm runs.
    /// </summary>
    private void BeginEdit(ApiTokenInfo t)
    {
        _editingId = t.Id;
        _editingExpiresAtMs = t.ExpiresAtMs;
        formTitle.Text = "EDIT TOKEN";
        editHint.Text = "Editing '" + t.Name + "' (" + t.TokenPrefix + "...). " +
            "The secret does not change, so the integration keeps working and does not need redeploying. Changes are live on its next request.";
        editHint.Visibility = Visibility.Visible;
        createButton.Content = "SAVE CHANGES";
        cancelEditButton.Visibility = Visibility.Visible;

        nameInput.Text = t.Name;
        rateInput.Text = t.RateLimitPerMin.ToString();
        foreach (var cb in _scopeBoxes)
            cb.IsChecked = t.Scopes.Contains((string)cb.Tag);

        // Shown as days from now, same as the create field, since a person does
        // not think in unix milliseconds.
        expiresLabel.Text = "EXPIRES IN (DAYS FROM NOW, 0 = NEVER)";
        // daysLeft is in milliseconds and is truncated to whole days. Example: 2.5 days left shows
        // "2". A token with no expiry, or one already past it, shows "0".
        var daysLeft = t.ExpiresAtMs > 0 ? t.ExpiresAtMs - DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() : 0;
        _editingExpiresShown = (daysLeft > 0 ? daysLeft / 86_400_000 : 0).ToString();
        expiresInput.Text = _editingExpiresShown;

        createResult.Text = "";
    }

    private void OnCancelEdit(object sender, RoutedEventArgs e) => ResetForm();

    /// <summary>
    /// Returns the form to create mode and its defaults: no edit id, rate 600, expiry 0 (never),
    /// all scopes unchecked, labels back to their create wording.
    /// </summary>
    private void ResetForm()
    {
        _editingId = "";
        _editingExpiresAtMs = 0;
        _editingExpiresShown = "";
        formTitle.Text = "CREATE A TOKEN";
        editHint.Text = "";
        editHint.Visibility = Visibility.Collapsed;
        createButton.Content = "CREATE TOKEN";
        cancelEditButton.Visibility = Visibility.Collapsed;
        nameInput.Text = "";
        rateInput.Text = 600.ToString();
        expiresLabel.Text = "EXPIRES AFTER (DAYS, 0 = NEVER)";
        expiresInput.Text = "0";
        foreach (var cb in _scopeBoxes)
            cb.IsChecked = false;
        createResult.Text = "";
    }

    /// <summary>
    /// Handles both create and save. A name is required. A rate that is not a number or is zero or
    /// less falls back to 600, so "abc" or "-5" both send 600. The days field becomes now + d days
    /// in unix milliseconds, and anything not a positive integer becomes 0, meaning never.
    /// </summary>
    private async void OnCreate(object sender, RoutedEventArgs e)
    {
        var name = (nameInput.Text ?? "").Trim();
        if (string.IsNullOrEmpty(name))
        {
            createResult.Text = "Give it a name, so a future admin knows what revoking it would break.";
            return;
        }

        var scopes = _scopeBoxes.Where(c => c.IsChecked == true).Select(c => (string)c.Tag).ToList();
        if (!int.TryParse((rateInput.Text ?? "").Trim(), out var rate) || rate <= 0)
            rate = 600;

        var editing = !string.IsNullOrEmpty(_editingId);

        long exp;
        var expDays = (expiresInput.Text ?? "").Trim();
        // In edit mode an untouched days field keeps the token's original timestamp; see
        // _editingExpiresShown.
        if (editing && expDays == _editingExpiresShown)
            exp = _editingExpiresAtMs;
        else
            exp = int.TryParse(expDays, out var d) && d > 0
                ? DateTimeOffset.UtcNow.AddDays(d).ToUnixTimeMilliseconds()
                : 0L;

        // The button is made unclickable and dimmed while the request runs. Each path's finally
        // block restores it, whether the request succeeds, fails or throws.
        createButton.IsHitTestVisible = false;
        createButton.Opacity = 0.4;
        createResult.Text = editing ? "Saving..." : "Creating...";

        if (editing)
        {
            try
            {
                var result = await ApiAccessApi.UpdateToken(AuthManager.CurentUser.AuthInfo(), _editingId, name, scopes, rate, exp);
                if (result == "ok")
                {
                    // The form is reset before reloading, so a successful save also leaves edit
                    // mode.
                    Dispatcher.Invoke(ResetForm);
                    await ReloadTokens();
                }
                else
                {
                    Dispatcher.Invoke(() => createResult.Text = "Save failed: " + result);
                }
            }
            catch (Exception ex)
            {
                Dispatcher.Invoke(() => createResult.Text = "Network error: " + ex.Message);
            }
            finally
            {
                Dispatcher.Invoke(() => { createButton.IsHitTestVisible = true; createButton.Opacity = 1; });
            }
            // Returns here so the create path below never runs after an edit.
            return;
        }

        try
        {
            var created = await ApiAccessApi.CreateToken(AuthManager.CurentUser.AuthInfo(), name, scopes, rate, exp);
            Dispatcher.Invoke(() =>
            {
                // A null reply or one without a secret is treated as a failed create.
                if (created is null || string.IsNullOrEmpty(created.Secret))
                {
                    createResult.Text = "Create failed. Check you still have the EditServers permission.";
                    return;
                }

                // Clear the form now, otherwise the same name gets submitted twice
                // if the user clicks again after reading the secret.
                createResult.Text = "";
                secretTitle.Text = "TOKEN CREATED: " + name.ToUpperInvariant();
                secretBox.Text = created.Secret;
                secretPanel.Visibility = Visibility.Visible;
                copyHint.Text = "";
                // Only the name and scopes are cleared. The rate and expiry fields keep their
                // values for the next token.
                nameInput.Text = "";
                foreach (var cb in _scopeBoxes)
                    cb.IsChecked = false;
            });
            // The list reloads only after the secret panel is filled, so the new token appears in
            // the list while its secret is still on screen.
            await ReloadTokens();
        }
        catch (Exception ex)
        {
            Dispatcher.Invoke(() => createResult.Text = "Network error: " + ex.Message);
        }
        finally
        {
            Dispatcher.Invoke(() =>
            {
                createButton.IsHitTestVisible = true;
                createButton.Opacity = 1;
            });
        }
    }

    /// <summary>
    /// If the clipboard cannot be set, the hint shows the exception message and asks the user to
    /// copy by hand.
    /// </summary>
    private void OnCopySecret(object sender, RoutedEventArgs e)
    {
        try
        {
            Clipboard.SetText(secretBox.Text ?? "");
            copyHint.Text = "Copied. This is the only copy that will ever exist.";
        }
        catch (Exception ex)
        {
            copyHint.Text = "Could not copy: " + ex.Message + " (select the text and copy manually)";
        }
    }

    private void OnDismissSecret(object sender, RoutedEventArgs e)
    {
        // The value was never stored anywhere on this page; dropping the reference
        // is all "forgetting" it means here.
        secretBox.Text = "";
        secretPanel.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// Replaces the cached endpoint list only when the fetch succeeds; on failure the old list
    /// stays and a popup reports the error.
    /// </summary>
    private async Task ReloadEndpoints()
    {
        try
        {
            _endpoints = await ApiAccessApi.GetEndpoints(AuthManager.CurentUser.AuthInfo());
            Dispatcher.Invoke(RenderEndpoints);
        }
        catch (Exception ex)
        {
            Dispatcher.Invoke(() => PopupVisualizer.ShowPopup(
                new MessagePopup("LOAD FAILED", ex.Message, false)));
        }
    }


    /// <summary>
    /// Re-filters the cached list on each keystroke without refetching.
    /// </summary>
    private void OnFilterChanged(object sender, TextChangedEventArgs e) => RenderEndpoints();

    // Colours per tier: how an integrator tells at a glance whether a route works
    // for their kind of caller.
    private static (Color bg, Color fg) TierColours(string tier) => tier switch
    {
        "Public" => (Color.FromArgb(40, 255, 180, 60), (Color)ColorConverter.ConvertFromString("#FFFFD28B")),
        "Token" => (Color.FromArgb(40, 90, 150, 240), (Color)ColorConverter.ConvertFromString("#FF93B9F5")),
        "Player" => (Color.FromArgb(40, 120, 120, 140), (Color)ColorConverter.ConvertFromString("#FFB9B9C8")),
        "Admin" => (Color.FromArgb(36, 60, 160, 100), (Color)ColorConverter.ConvertFromString("#FF6FD49D")),
        "Infra" => (Color.FromArgb(36, 190, 110, 220), (Color)ColorConverter.ConvertFromString("#FFD6A8E8")),
        _ => (Color.FromArgb(51, 224, 133, 133), (Color)ColorConverter.ConvertFromString("#FFE08585"))
    };

    /// <summary>
    /// Builds one endpoint row. The first four columns have fixed widths so rows line up like a
    /// table, and the note takes the rest. The fourth column shows Permission when set and
    /// otherwise Scope.
    /// </summary>
    private FrameworkElement EndpointRow(ApiEndpointInfo e)
    {
        var grid = new Grid { Margin = new Thickness(0, 0, 0, 4) };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(70) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(80) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(340) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(150) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        // Tiers other than the five named ones get the fallback red colours from TierColours.
        var (bg, fg) = TierColours(e.Tier);
        var tier = new Border
        {
            Background = new SolidColorBrush(bg),
            CornerRadius = new CornerRadius(4),
            Padding = new Thickness(6, 1, 6, 1),
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Center,
            Child = new TextBlock
            {
                Text = e.Tier, FontSize = 10, FontWeight = FontWeights.SemiBold,
                Foreground = new SolidColorBrush(fg)
            }
        };
        Grid.SetColumn(tier, 0);
        grid.Children.Add(tier);

        var verb = new TextBlock
        {
            Text = e.Verb, FontSize = 11, Foreground = (Brush)FindResource("SubtleTextBrush"),
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(verb, 1);
        grid.Children.Add(verb);

        var url = new TextBlock
        {
            Text = e.Url, FontFamily = new FontFamily("Consolas"), FontSize = 12,
            Foreground = Brushes.White, VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        Grid.SetColumn(url, 2);
        grid.Children.Add(url);

        var who = new TextBlock
        {
            Text = string.IsNullOrEmpty(e.Permission) ? (e.Scope ?? "") : e.Permission,
            FontSize = 11, Foreground = (Brush)FindResource("MutedTextBrush"),
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(who, 3);
        grid.Children.Add(who);

        var note = new TextBlock
        {
            Text = e.Note ?? "", FontSize = 11, Foreground = (Brush)FindResource("SubtleTextBrush"),
            VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis
        };
        Grid.SetColumn(note, 4);
        grid.Children.Add(note);

        return grid;
    }

    /// <summary>
    /// Matches the lowercased filter as a substring of url, tier, permission or scope; verb and
    /// note are not searched. Results are sorted by url, then verb. The summary counts over the
    /// full list, not just the matches. Example: 40 endpoints, 7 matching "admin" gives "7 of 40
    /// shown", followed by per-tier totals for all 40. Endpoints outside the five listed tiers
    /// count toward the 40 but appear in no tier total.
    /// </summary>
    private void RenderEndpoints()
    {
        var filter = (endpointFilter.Text ?? "").Trim().ToLowerInvariant();
        var shown = _endpoints
            .Where(r => filter.Length == 0 ||
                        r.Url.ToLowerInvariant().Contains(filter) ||
                        r.Tier.ToLowerInvariant().Contains(filter) ||
                        (r.Permission ?? "").ToLowerInvariant().Contains(filter) ||
                        (r.Scope ?? "").ToLowerInvariant().Contains(filter))
            .OrderBy(r => r.Url).ThenBy(r => r.Verb)
            .ToList();

        endpointSummary.Text = _endpoints.Count == 0
            ? "no data"
            : $"{shown.Count} of {_endpoints.Count} shown   ·   " +
              string.Join("   ", new[] { "Public", "Token", "Player", "Admin", "Infra" }
                  .Select(t => $"{_endpoints.Count(r => r.Tier == t)} {t.ToLowerInvariant()}"));

        endpointsList.Children.Clear();
        foreach (var e in shown)
            endpointsList.Children.Add(EndpointRow(e));
    }
}
