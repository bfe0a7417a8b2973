/*
 * A WPF user control, built entirely in code, that lets staff list, write, publish and delete news
 * posts and moderate reader comments through NewsApi. The constructor stacks a header, a tab bar
 * and three views that share the grid's last row, and ShowTab picks which view is visible.
 * ReloadAsync fills _posts and RenderList turns them into cards. An Edit click copies a post into
 * the editor fields through LoadIntoEditor, and SaveAsync reads those fields back into a fresh
 * NewsPost, sends it, reloads and returns to the list. Comments flow through ReloadCommentsAsync
 * into _comments, and RenderComments rebuilds every row whenever the pending delete confirmation
 * in _confirmDeleteCommentId changes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using QuabeVio.MissionControl.Elements;
using QuabeVio.MissionControl.Logic;
using QuabeVio.Shared.API;
using Microsoft.Win32;
using QuabeVio.Shared.Data.News;
using QuabeVio.SharedUi.Elements;
using QuabeVio.SharedUi.Elements.Chat;

namespace QuabeVio.MissionControl.Pages.SubPages;

/// <summary>
/// Permissions are read from AuthManager.CurentUser while the tabs, editor type list and rows are
/// built, so a change in the user's rights shows up only when those parts are rebuilt (rows on each
/// reload, tabs and type list only when the page is constructed).
/// </summary>
public class NewsPage : UserControl
{
    /// <summary>
    /// Three-row layout root: header, tab bar, then the list, editor and comments views stacked in
    /// the same star-sized row.
    /// </summary>
    private readonly Grid _root;
    private readonly StackPanel _tabHost;
    private readonly Border _listView;
    private readonly Border _editView;
    /// <summary>
    /// Receives one card per post from RenderList; it is filled through the out parameter of
    /// BuildListView.
    /// </summary>
    private readonly StackPanel _listHost;
    /// <summary>
    /// Status line above the list: "Loading...", the article count, or the load error text.
    /// </summary>
    private readonly TextBlock _listStatus;

    // Editor widgets, kept as fields so we can read/populate them on save/edit.
    private ComboBox _editType = null!;
    /// <summary>
    /// The editor fields use null! because BuildEditView assigns them rather than the constructor
    /// body itself, so they are unusable until that method has run.
    /// </summary>
    private TextBox _editDate = null!;
    private TextBox _editTitle = null!;
    private TextBox _editSummary = null!;
    private TextBox _editImageUrl = null!;
    private TextBox _editMobileImageUrl = null!;
    private Image _editImagePreview = null!;
    private TextBlock _editImagePlaceholder = null!;
    private TextBox _editCtaUrl = null!;
    private TextBox _editCtaLabel = null!;
    private TextBox _editBody = null!;
    private StackPanel _editBodyPreview = null!;
    /// <summary>
    /// Featured/Pinned/Published are StackPanel wrappers from MakeCheckBox, not CheckBoxes; read
    /// and write them only through GetChecked and SetChecked.
    /// </summary>
    private FrameworkElement _editPinned = null!;
    private FrameworkElement _editPublished = null!;
    private FrameworkElement _editFeatured = null!;
    private TextBox _editExpires = null!;
    /// <summary>
    /// Empty means the editor holds a new post; LoadIntoEditor sets it to the edited post's Id and
    /// SaveAsync sends it as the post Id.
    /// </summary>
    private string _editingId = "";
    private Button _editSaveBtn = null!;
    /// <summary>
    /// Moves in three coarse steps (0, 50, 100) during UploadAndApply rather than tracking transfer
    /// progress.
    /// </summary>
    private System.Windows.Controls.ProgressBar _editUploadProgress = null!;
    private TextBlock _editUploadStatus = null!;
    private TextBlock _editHeader = null!;

    private Border _commentsView = null!;
    /// <summary>
    /// Filled by RenderComments through the out parameter of BuildCommentsView.
    /// </summary>
    private StackPanel _commentsHost = null!;
    private TextBlock _commentsStatus = null!;
    /// <summary>
    /// Replaced wholesale by ReloadCommentsAsync; RenderComments only reads it.
    /// </summary>
    private List<NewsComment> _comments = new();
    // Which comment's two-step delete confirm row is currently visible.
    // Clicking Delete once swaps its row to Confirm-delete / Cancel; confirming
    // actually calls the API.
    private string _confirmDeleteCommentId = "";

    /// <summary>
    /// Replaced by each successful ReloadAsync; an empty list makes the Loaded handler fetch again
    /// on the next visit.
    /// </summary>
    private List<NewsPost> _posts = new();
    /// <summary>
    /// Keyed by the strings passed to MakeTab ("list", "edit_new", "comments") so ShowTab can
    /// restyle each tab when the view changes.
    /// </summary>
    private readonly Dictionary<string, Border> _tabButtons = new();

    public NewsPage()
    {
        _root = new Grid();
        _root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        _root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        _root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

        var header = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 12) };
        header.Children.Add(new McHeader { Title = "NEWS", VerticalAlignment = VerticalAlignment.Center });
        // The discard keeps the click handler synchronous; ReloadAsync reports its own failures in
        // the list status line.
        var refreshBtn = MakeButton("Refresh", () => _ = ReloadAsync());
        refreshBtn.Margin = new Thickness(18, 0, 0, 0);
        header.Children.Add(refreshBtn);
        Grid.SetRow(header, 0);
        _root.Children.Add(header);

        // BuildTabs only stores click lambdas, so it can run before the views exist; the lambdas
        // touch the views only when clicked.
        _tabHost = BuildTabs();
        Grid.SetRow(_tabHost, 1);
        _root.Children.Add(_tabHost);

        // The out parameters let readonly fields be assigned here in the constructor, which a
        // helper that set them directly could not do.
        _listView = BuildListView(out _listHost, out _listStatus);
        _editView = BuildEditView();
        _commentsView = BuildCommentsView(out _commentsHost, out _commentsStatus);
        // All three views occupy row 2 and overlap; only their Visibility decides which one the
        // user sees.
        Grid.SetRow(_listView, 2);
        Grid.SetRow(_editView, 2);
        Grid.SetRow(_commentsView, 2);
        _root.Children.Add(_listView);
        _root.Children.Add(_editView);
        _root.Children.Add(_commentsView);

        // Must come after all three views are assigned, because ShowTab sets the Visibility of
        // each of them.
        ShowTab("list");
        Content = _root;

        Loaded += (_, _) =>
        {
            // Only fetch when we have no data yet, so moving between sidebar
            // pages keeps the list loaded instead of refetching every time.
            if (_posts.Count == 0)
                _ = ReloadAsync();
        };
    }

    // ---------------- Tab bar (list / create / edit) ----------------

    private StackPanel BuildTabs()
    {
        var bar = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 14) };
        // The key given to MakeTab is what ShowTab compares against to highlight the active tab.
        bar.Children.Add(MakeTab("Existing articles", () => ShowTab("list"), "list"));
        bar.Children.Add(MakeTab("+ New article", () =>
        {
            // Reset before ClearEditor so the next save creates a post instead of overwriting the
            // one last edited.
            _editingId = "";
            ClearEditor();
            ShowTab("edit");
        }, "edit_new"));
        // The Comments tab exists only if the user had EditAccounts rights when this page was
        // built; without it the comments view can't be reached.
        if (AuthManager.CurentUser.SystemPermissions.EditAccounts)
        {
            bar.Children.Add(MakeTab("Comments", () =>
            {
                ShowTab("comments");
                // The tab switches first so the view shows "Loading..." while the fetch runs; the
                // reload is not awaited.
                _ = ReloadCommentsAsync();
            }, "comments"));
        }
        return bar;
    }

    /// <summary>
    /// Builds a clickable tab from a Border rather than a Button; the click fires on mouse down.
    /// Registering the same key twice keeps only the later border in _tabButtons.
    /// </summary>
    private Border MakeTab(string label, Action onClick, string key)
    {
        var border = new Border
        {
            Background = new SolidColorBrush(Color.FromArgb(34, 250, 246, 238)),
            CornerRadius = new CornerRadius(6),
            Padding = new Thickness(18, 9, 18, 9),
            Margin = new Thickness(0, 0, 6, 0),
            Cursor = Cursors.Hand,
        };
        border.MouseLeftButtonDown += (_, _) => onClick();
        border.Child = new TextBlock
        {
            Text = label,
            Foreground = Brushes.White,
            FontSize = 13,
            FontWeight = FontWeights.SemiBold
        };
        _tabButtons[key] = border;
        return border;
    }

    /// <summary>
    /// Any key other than "list" or "comments" opens the editor, so "edit" and "edit_new" both show
    /// the same view.
    /// </summary>
    private void ShowTab(string key)
    {
        _listView.Visibility = key == "list" ? Visibility.Visible : Visibility.Collapsed;
        _commentsView.Visibility = key == "comments" ? Visibility.Visible : Visibility.Collapsed;
        _editView.Visibility = (key != "list" && key != "comments") ? Visibility.Visible : Visibility.Collapsed;

        foreach (var kvp in _tabButtons)
        {
            // In editor mode the "+ New article" tab lights up, whether the editor holds a new
            // post or an existing one.
            var isCreateOrEdit = kvp.Key == "edit_new" || kvp.Key == "edit";
            var matches = (key == "list" && kvp.Key == "list")
                || (key == "comments" && kvp.Key == "comments")
                || ((key != "list" && key != "comments") && isCreateOrEdit);
            kvp.Value.Background = matches
                ? new SolidColorBrush(Color.FromRgb(212, 165, 116))
                : new SolidColorBrush(Color.FromArgb(34, 250, 246, 238));
            ((TextBlock)kvp.Value.Child).Foreground = matches
                ? new SolidColorBrush(Color.FromRgb(14, 15, 17))
                : Brushes.White;
        }
    }

    // ---------------- Comments moderation view ----------------

    private Border BuildCommentsView(out StackPanel host, out TextBlock status)
    {
        // The comments view mirrors the list view: a fixed status line above a scrolling panel
        // that RenderComments fills.
        status = new TextBlock
        {
            Text = "Loading...",
            Foreground = new SolidColorBrush(Color.FromArgb(153, 250, 246, 238)),
            FontSize = 12,
            Margin = new Thickness(0, 0, 0, 10)
        };
        host = new StackPanel();

        var grid = new Grid();
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        Grid.SetRow(status, 0);
        grid.Children.Add(status);
        var scroll = new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Content = host
        };
        Grid.SetRow(scroll, 1);
        grid.Children.Add(scroll);

        return new Border { Child = grid };
    }

    /// <summary>
    /// Fetches comments for moderation and re-renders them. A failed fetch is swallowed and shows
    /// up as an empty list, so "No comments yet." can also mean the request failed.
    /// </summary>
    private async Task ReloadCommentsAsync()
    {
        _commentsStatus.Text = "Loading...";
        List<NewsComment> rows;
        try { rows = await NewsApi.GetCommentsForModeration(AuthManager.CurentUser.AuthInfo()); }
        catch { rows = new List<NewsComment>(); }

        // Updates the fields and controls on the control's dispatcher thread, which owns the
        // TextBlocks and the panel being rebuilt.
        Dispatcher.Invoke(() =>
        {
            _comments = rows;
            // Clearing the pending confirmation keeps a Confirm-delete row from reappearing on a
            // comment after a reload.
            _confirmDeleteCommentId = "";
            _commentsStatus.Text = _comments.Count == 0
                ? "No comments yet."
                : $"{_comments.Count} comments (newest first). Hide drops a comment from the public list; Delete removes it permanently.";
            RenderComments();
        });
    }

    /// <summary>
    /// Rebuilds every row from _comments; toggling one comment's delete confirmation re-renders the
    /// whole list so the other rows fall back to a plain Delete button.
    /// </summary>
    private void RenderComments()
    {
        _commentsHost.Children.Clear();
        foreach (var c in _comments)
            _commentsHost.Children.Add(BuildCommentRow(c));
    }

    /// <summary>
    /// Builds one moderation card: author/date/post line, optional reply quote, emote-rendered
    /// body, reaction counts, moderation reason, and the Hide and Delete actions.
    /// </summary>
    private FrameworkElement BuildCommentRow(NewsComment c)
    {
        var card = new Border
        {
            Background = new SolidColorBrush(Color.FromArgb(24, 250, 246, 238)),
            CornerRadius = new CornerRadius(6),
            Padding = new Thickness(14),
            Margin = new Thickness(0, 0, 0, 8),
            Opacity = c.Hidden ? 0.6 : 1
        };
        var panel = new StackPanel();

        // "Unknown" fallback for comments without an author display name.
        var dateStr = "";
        // Out-of-range millisecond values make FromUnixTimeMilliseconds throw; the catch leaves
        // the date blank instead of failing the whole row. A value of 0 would show as "Jan 1,
        // 1970".
        try { dateStr = DateTimeOffset.FromUnixTimeMilliseconds(c.CreatedAt).UtcDateTime.ToString("MMM d, yyyy"); }
        catch { /* ignore */ }
        panel.Children.Add(new TextBlock
        {
            Text = $"{(string.IsNullOrEmpty(c.AuthorDisplayName) ? "Unknown" : c.AuthorDisplayName)}  ·  {dateStr}  ·  on \"{c.PostTitle}\"" + (c.Hidden ? "   [HIDDEN]" : ""),
            Foreground = new SolidColorBrush(Color.FromArgb(187, 250, 246, 238)),
            FontSize = 12,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 5),
        });

        // Reply context: a muted quote block ("Reply to <name>: <snippet>"),
        // so moderators can see WHAT a reply answers without opening the post.
        if (!string.IsNullOrEmpty(c.ParentId))
        {
            var replyContext = new Border
            {
                BorderBrush = new SolidColorBrush(Color.FromArgb(85, 250, 246, 238)),
                BorderThickness = new Thickness(2, 0, 0, 0),
                Padding = new Thickness(8, 2, 0, 2),
                Margin = new Thickness(0, 0, 0, 6),
                Child = new TextBlock
                {
                    Text = "Reply to " + (string.IsNullOrEmpty(c.ParentAuthorName) ? "a comment" : c.ParentAuthorName)
                           + (string.IsNullOrEmpty(c.ParentSnippet) ? "" : ": " + c.ParentSnippet),
                    Foreground = new SolidColorBrush(Color.FromArgb(153, 250, 246, 238)),
                    FontSize = 11.5,
                    FontStyle = FontStyles.Italic,
                    TextWrapping = TextWrapping.Wrap,
                },
            };
            panel.Children.Add(replyContext);
        }

        // Render the body through the shared emote renderer.
        var bodyHost = new TextBlock
        {
            Foreground = Brushes.White,
            FontSize = 13,
            TextWrapping = TextWrapping.Wrap
        };
        // A null body renders as empty text; the author's UserUuid is passed along with the text
        // to the shared renderer.
        EmoteRenderer.RenderInto(bodyHost, c.Body ?? "", c.UserUuid);
        panel.Children.Add(bodyHost);

        // Reactions become one line separated by three spaces, e.g. two reactions with counts 3
        // and 1 give "👍 3   ❤ 1".
        if (c.Reactions != null && c.Reactions.Count > 0)
        {
            panel.Children.Add(new TextBlock
            {
                Text = string.Join("   ", c.Reactions.Select(r => $"{r.Emoji} {r.Count}")),
                Foreground = new SolidColorBrush(Color.FromArgb(153, 250, 246, 238)),
                FontSize = 12,
                Margin = new Thickness(0, 5, 0, 0)
            });
        }

        // A moderation note is shown only on hidden comments; a visible comment's note is not
        // displayed.
        if (c.Hidden && !string.IsNullOrEmpty(c.ModerationNote))
        {
            panel.Children.Add(new TextBlock
            {
                Text = "Reason: " + c.ModerationNote,
                Foreground = new SolidColorBrush(Color.FromArgb(153, 250, 246, 238)),
                FontSize = 11,
                Margin = new Thickness(0, 4, 0, 0),
                TextWrapping = TextWrapping.Wrap
            });
        }

        var actions = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 10, 0, 0) };

        // One button toggles between Hide and Unhide depending on the comment's current state.
        if (c.Hidden)
            actions.Children.Add(MakeButton("Unhide", () => _ = SetHiddenAndReload(c.Id, false)));
        else
            actions.Children.Add(MakeButton("Hide", () => _ = SetHiddenAndReload(c.Id, true)));

        // Only the comment whose Id matches _confirmDeleteCommentId gets the Confirm/Cancel pair;
        // every other row shows plain Delete.
        if (_confirmDeleteCommentId == c.Id)
        {
            var yes = MakeButton("Confirm delete", () => _ = DeleteAndReload(c.Id));
            yes.Margin = new Thickness(8, 0, 0, 0);
            actions.Children.Add(yes);
            var no = MakeButton("Cancel", () =>
            {
                _confirmDeleteCommentId = "";
                RenderComments();
            });
            no.Margin = new Thickness(8, 0, 0, 0);
            actions.Children.Add(no);
        }
        else
        {
            var del = MakeButton("Delete", () =>
            {
                _confirmDeleteCommentId = c.Id;
                RenderComments();
            });
            del.Margin = new Thickness(8, 0, 0, 0);
            actions.Children.Add(del);
        }

        panel.Children.Add(actions);

        card.Child = panel;
        return card;
    }

    /// <summary>
    /// Changes the hidden flag and then re-fetches the list. The reload waits for the API call, so
    /// if HideComment throws, the list is not refreshed.
    /// </summary>
    private async Task SetHiddenAndReload(string id, bool hidden)
    {
        // This editor never asks for a moderation reason; it always sends an empty one.
        await NewsApi.HideComment(AuthManager.CurentUser.AuthInfo(), id, hidden, "");
        // A full re-fetch rather than a local update, so the row order and the hidden state come
        // from the server.
        await ReloadCommentsAsync();
    }

    /// <summary>
    /// Deletes permanently and then re-fetches. If DeleteComment throws, the confirmation state and
    /// the list stay as they were.
    /// </summary>
    private async Task DeleteAndReload(string id)
    {
        await NewsApi.DeleteComment(AuthManager.CurentUser.AuthInfo(), id);
        _confirmDeleteCommentId = "";
        await ReloadCommentsAsync();
    }

    // ---------------- Article list view ----------------

    private Border BuildListView(out StackPanel listHost, out TextBlock status)
    {
        // Status line in an Auto row above a star-sized ScrollViewer, so the count stays in view
        // while the cards scroll.
        status = new TextBlock
        {
            Text = "Loading...",
            Foreground = new SolidColorBrush(Color.FromArgb(153, 250, 246, 238)),
            FontSize = 12,
            Margin = new Thickness(0, 0, 0, 10)
        };
        listHost = new StackPanel();

        var grid = new Grid();
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        Grid.SetRow(status, 0);
        grid.Children.Add(status);
        var scroll = new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Content = listHost
        };
        Grid.SetRow(scroll, 1);
        grid.Children.Add(scroll);

        return new Border { Child = grid };
    }

    /// <summary>
    /// Clears and rebuilds every card from _posts. With no posts it shows a prompt instead of
    /// cards.
    /// </summary>
    private void RenderList()
    {
        _listHost.Children.Clear();
        if (_posts.Count == 0)
        {
            _listHost.Children.Add(new TextBlock
            {
                Text = "No articles yet. Click + New article above to write your first.",
                Foreground = new SolidColorBrush(Color.FromArgb(136, 250, 246, 238)),
                FontSize = 13,
                Margin = new Thickness(0, 20, 0, 0)
            });
            return;
        }
        // Pinned posts come first (true sorts above false when descending), then newest Date
        // first; a pinned old post therefore sits above an unpinned new one.
        foreach (var p in _posts.OrderByDescending(x => x.Pinned).ThenByDescending(x => x.Date))
            _listHost.Children.Add(BuildRow(p));
    }

    /// <summary>
    /// Builds one card with type, Featured, Pinned and Draft pills, date, title and summary, plus
    /// actions chosen by the user's rights and the post type.
    /// </summary>
    private FrameworkElement BuildRow(NewsPost post)
    {
        var card = new Border
        {
            Background = new SolidColorBrush(Color.FromRgb(31, 33, 39)),
            BorderBrush = new SolidColorBrush(Color.FromArgb(68, 250, 246, 238)),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(16, 12, 16, 12),
            Margin = new Thickness(0, 0, 0, 8),
        };

        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var info = new StackPanel();
        var typePill = new StackPanel { Orientation = Orientation.Horizontal };
        // A missing type shows as NEWS; underscores become spaces, so "upcoming_update" reads
        // "UPCOMING UPDATE".
        typePill.Children.Add(MakePill((post.Type ?? "news").ToUpperInvariant().Replace("_", " "),
            Color.FromRgb(212, 165, 116)));
        if (post.IsFeatured)
            typePill.Children.Add(MakePill("Featured", Color.FromRgb(212, 165, 116)));
        if (post.Pinned)
            typePill.Children.Add(MakePill("Pinned", Color.FromRgb(156, 196, 255)));
        if (!post.Published)
            typePill.Children.Add(MakePill("Draft", Color.FromRgb(255, 179, 108)));
        typePill.Children.Add(new TextBlock
        {
            Text = "  " + FormatDate(post.Date),
            Foreground = new SolidColorBrush(Color.FromArgb(136, 250, 246, 238)),
            FontSize = 11,
            VerticalAlignment = VerticalAlignment.Center
        });
        info.Children.Add(typePill);
        info.Children.Add(new TextBlock
        {
            Text = post.Title ?? "(untitled)",
            Foreground = Brushes.White,
            FontSize = 14,
            FontWeight = FontWeights.SemiBold,
            Margin = new Thickness(0, 4, 0, 2)
        });
        if (!string.IsNullOrEmpty(post.Summary))
        {
            info.Children.Add(new TextBlock
            {
                Text = post.Summary,
                Foreground = new SolidColorBrush(Color.FromArgb(170, 250, 246, 238)),
                FontSize = 12,
                TextWrapping = TextWrapping.Wrap,
                TextTrimming = TextTrimming.CharacterEllipsis,
                MaxHeight = 36
            });
        }
        Grid.SetColumn(info, 0);
        grid.Children.Add(info);

        var buttons = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            VerticalAlignment = VerticalAlignment.Center
        };

        // Users who may neither author site news nor this particular post
        // get a view-only row.
        if (!AuthManager.CurentUser.CanAuthorSiteNews()
            && !AuthManager.CurentUser.MayAuthorNewsPost(post.Type, post.AuthorUuid ?? ""))
        {
            buttons.Children.Add(new TextBlock
            {
                Text = "View only",
                Foreground = new SolidColorBrush(Color.FromArgb(136, 250, 246, 238)),
                FontSize = 11,
                VerticalAlignment = VerticalAlignment.Center
            });
            Grid.SetColumn(buttons, 1);
            grid.Children.Add(buttons);
            card.Child = grid;
            return card;
        }

        // Legacy 'mod_news' posts can only be deleted here; Edit and
        // Publish/Unpublish are not offered for them.
        if (string.Equals(post.Type, "mod_news", StringComparison.OrdinalIgnoreCase))
        {
            buttons.Children.Add(MakeButton("Delete", async () =>
            {
                if (MessageBox.Show("Delete this article? This can't be undone.",
                        "Delete article", MessageBoxButton.OKCancel, MessageBoxImage.Warning)
                    != MessageBoxResult.OK) return;
                // A failed delete shows the error box and the list is still reloaded afterwards.
                try { await NewsApi.Delete(AuthManager.CurentUser.AuthInfo(), post.Id); }
                catch (Exception ex) { ShowSaveError(ex); }
                await ReloadAsync();
            }, danger: true));

            Grid.SetColumn(buttons, 1);
            grid.Children.Add(buttons);
            card.Child = grid;
            return card;
        }

        // Edit copies this post into the editor fields and switches to the editor tab.
        buttons.Children.Add(MakeButton("Edit", () => LoadIntoEditor(post)));
        buttons.Children.Add(BorderGap(6));
        var pubToggle = post.Published ? "Unpublish" : "Publish";
        buttons.Children.Add(MakeButton(pubToggle, async () =>
        {
            // Flips Published and sends the whole post through Save, so every other field goes
            // back as it was loaded.
            var updated = post;
            updated.Published = !post.Published;
            try { await NewsApi.Save(AuthManager.CurentUser.AuthInfo(), updated); }
            catch (Exception ex) { ShowSaveError(ex); }
            // Reloads whether or not the save succeeded, so the row shows the server's state.
            await ReloadAsync();
        }));
        buttons.Children.Add(BorderGap(6));
        buttons.Children.Add(MakeButton("Delete", async () =>
        {
            // Deletion needs an OK in a modal warning box; Cancel returns before any API call.
            if (MessageBox.Show("Delete this article? This can't be undone.",
                    "Delete article", MessageBoxButton.OKCancel, MessageBoxImage.Warning)
                != MessageBoxResult.OK) return;
            try { await NewsApi.Delete(AuthManager.CurentUser.AuthInfo(), post.Id); }
            catch (Exception ex) { ShowSaveError(ex); }
            await ReloadAsync();
        }, danger: true));

        Grid.SetColumn(buttons, 1);
        grid.Children.Add(buttons);
        card.Child = grid;
        return card;
    }

    // ---------------- Editor view ----------------

    private Border BuildEditView()
    {
        // Builds the editor once: type and date, title, summary, hero and mobile image fields with
        // upload, CTA, body editor with live preview, flags, expiry and Save/Cancel. Every input
        // is stored in a field so LoadIntoEditor, ClearEditor and SaveAsync can reach it.
        var scroll = new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto
        };
        var root = new StackPanel { Margin = new Thickness(0, 0, 14, 0) };

        _editHeader = new TextBlock
        {
            Text = "New article",
            Foreground = Brushes.White,
            FontSize = 17,
            FontWeight = FontWeights.SemiBold,
            Margin = new Thickness(0, 0, 0, 14)
        };
        root.Children.Add(_editHeader);

        // Row: Type | Date
        var barRow = TwoColRow();
        // Each option is a (tag, label) pair; the tag is what gets saved. The author is passed as
        // null here because no post exists yet.
        _editType = MakeComboBox(new[]
        {
            // Only the types the current user may author are offered.
            ("news", "News (general)"),
            ("event", "Event (tournament / reset)"),
            ("upcoming_update", "Upcoming update (right rail appetiser)"),
        }.Where(t => AuthManager.CurentUser.MayAuthorNewsPost(t.Item1, null)).ToArray());
        // Changing the type can change whether the Featured and Pinned checkboxes are shown.
        _editType.SelectionChanged += (_, _) => UpdatePlacementVisibility();
        barRow.Children.Add(LabelledField("Type", _editType, col: 0));
        _editDate = MakeTextBox();
        // New posts default to today's UTC date in the same yyyy-MM-dd form SaveAsync parses.
        _editDate.Text = DateTime.UtcNow.ToString("yyyy-MM-dd");
        barRow.Children.Add(LabelledField("Date (yyyy-mm-dd)", _editDate, col: 1));
        root.Children.Add(barRow);

        _editTitle = MakeTextBox();
        root.Children.Add(LabelledField("Title", _editTitle));

        _editSummary = MakeTextBox();
        // MaxLength caps typed and pasted input at 200 characters, matching the label.
        _editSummary.MaxLength = 200;
        _editSummary.AcceptsReturn = true;
        _editSummary.TextWrapping = TextWrapping.Wrap;
        _editSummary.MinHeight = 70;            // ~3–4 lines of visible input
        _editSummary.VerticalContentAlignment = VerticalAlignment.Top;
        root.Children.Add(LabelledField("Summary (card blurb, up to 200 chars)", _editSummary));

        // Hero image requirements, shown as a hint line above the field.
        var heroHint = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 6, 0, 4) };
        heroHint.Children.Add(new TextBlock
        {
            Text = "Hero image",
            Foreground = new SolidColorBrush(Color.FromArgb(170, 250, 246, 238)),
            FontSize = 11
        });
        heroHint.Children.Add(new TextBlock
        {
            Text = "  · recommended 1600×900 (16:9), under 8 MB. PNG / JPG / WebP / GIF.",
            Foreground = new SolidColorBrush(Color.FromArgb(102, 250, 246, 238)),
            FontSize = 11
        });
        root.Children.Add(heroHint);

        // Image URL row + preview block + Upload button.
        var imgRow = new Grid { Margin = new Thickness(0, 0, 0, 12) };
        // Columns: 140 px preview, 12 px gap, then the URL field and upload controls taking the
        // rest.
        imgRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(140) });
        imgRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(12) });
        imgRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        // Preview border
        var previewBorder = new Border
        {
            Width = 140,
            Height = 90,
            Background = new SolidColorBrush(Color.FromRgb(20, 22, 26)),
            BorderBrush = new SolidColorBrush(Color.FromArgb(51, 250, 246, 238)),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(6),
            ClipToBounds = true
        };
        var previewGrid = new Grid();
        // UniformToFill plus ClipToBounds on the border crops the image to the 140×90 box instead
        // of letterboxing it.
        _editImagePreview = new Image
        {
            Stretch = Stretch.UniformToFill,
            Visibility = Visibility.Collapsed
        };
        _editImagePlaceholder = new TextBlock
        {
            Text = "No image",
            Foreground = new SolidColorBrush(Color.FromArgb(102, 250, 246, 238)),
            FontSize = 11,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };
        previewGrid.Children.Add(_editImagePreview);
        previewGrid.Children.Add(_editImagePlaceholder);
        previewBorder.Child = previewGrid;
        Grid.SetColumn(previewBorder, 0);
        imgRow.Children.Add(previewBorder);

        // URL input column
        var urlCol = new StackPanel();
        var urlInputRow = new Grid();
        urlInputRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        urlInputRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(8) });
        urlInputRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        _editImageUrl = MakeTextBox();
        // The preview refreshes on every change to the URL text, including text set by an upload
        // or by LoadIntoEditor.
        _editImageUrl.TextChanged += (_, _) => UpdateHeroPreview();
        Grid.SetColumn(_editImageUrl, 0);
        urlInputRow.Children.Add(_editImageUrl);
        var uploadBtn = MakeButton("Upload", async () => await UploadHeroImage());
        Grid.SetColumn(uploadBtn, 2);
        urlInputRow.Children.Add(uploadBtn);
        urlCol.Children.Add(urlInputRow);

        // Upload progress strip and status line below the URL field.
        _editUploadProgress = new System.Windows.Controls.ProgressBar
        {
            Minimum = 0,
            Maximum = 100,
            Value = 0,
            Height = 4,
            Margin = new Thickness(0, 8, 0, 0),
            Visibility = Visibility.Collapsed,
            Foreground = new SolidColorBrush(Color.FromRgb(212, 165, 116)),
            Background = new SolidColorBrush(Color.FromRgb(34, 37, 43)),
            BorderThickness = new Thickness(0),
        };
        urlCol.Children.Add(_editUploadProgress);
        _editUploadStatus = new TextBlock
        {
            Foreground = new SolidColorBrush(Color.FromArgb(153, 250, 246, 238)),
            FontSize = 11,
            Margin = new Thickness(0, 4, 0, 0),
        };
        urlCol.Children.Add(_editUploadStatus);

        Grid.SetColumn(urlCol, 2);
        imgRow.Children.Add(urlCol);
        root.Children.Add(imgRow);

        // Mobile banner, separate, optional. Phones get their own
        // portrait image instead of the 16:9 hero; empty means phones
        // reuse the hero image.
        var mobileHeroHint = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 6, 0, 4) };
        mobileHeroHint.Children.Add(new TextBlock
        {
            Text = "Mobile banner",
            Foreground = new SolidColorBrush(Color.FromArgb(170, 250, 246, 238)),
            FontSize = 11
        });
        mobileHeroHint.Children.Add(new TextBlock
        {
            Text = "  · recommended 1080×1350 (4:5 portrait), under 8 MB. Shown on phones instead of the hero (a 16:9 hero looks tiny/letterboxed on a phone). Empty = reuse the hero image.",
            Foreground = new SolidColorBrush(Color.FromArgb(102, 250, 246, 238)),
            FontSize = 11
        });
        root.Children.Add(mobileHeroHint);

        var mobileImgRow = new Grid { Margin = new Thickness(0, 0, 0, 12) };
        mobileImgRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        mobileImgRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(8) });
        mobileImgRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        // Unlike the hero field, the mobile URL has no preview.
        _editMobileImageUrl = MakeTextBox();
        Grid.SetColumn(_editMobileImageUrl, 0);
        mobileImgRow.Children.Add(_editMobileImageUrl);
        var mobileUploadBtn = MakeButton("Upload", async () => await UploadMobileImage());
        Grid.SetColumn(mobileUploadBtn, 2);
        mobileImgRow.Children.Add(mobileUploadBtn);
        root.Children.Add(mobileImgRow);

        // CTA URL + label row (optional).
        var ctaBarRow = TwoColRow();
        _editCtaUrl = MakeTextBox();
        ctaBarRow.Children.Add(LabelledField("CTA button URL (optional)", _editCtaUrl, col: 0));
        _editCtaLabel = MakeTextBox();
        ctaBarRow.Children.Add(LabelledField("CTA button label", _editCtaLabel, col: 1));
        root.Children.Add(ctaBarRow);

        // Body, editor + live preview side by side.
        root.Children.Add(new TextBlock
        {
            Text = "Body (markdown-lite)",
            Foreground = new SolidColorBrush(Color.FromArgb(170, 250, 246, 238)),
            FontSize = 11,
            Margin = new Thickness(0, 6, 0, 6)
        });
        root.Children.Add(BuildToolbar());
        // Two equal star columns with a 12 px gap put the raw text and its rendered preview side
        // by side.
        var bodyGrid = new Grid { Margin = new Thickness(0, 6, 0, 0), MinHeight = 480 };
        bodyGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        bodyGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(12) });
        bodyGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        _editBody = new TextBox
        {
            AcceptsReturn = true,
            TextWrapping = TextWrapping.Wrap,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Background = new SolidColorBrush(Color.FromRgb(20, 22, 26)),
            Foreground = Brushes.White,
            BorderBrush = new SolidColorBrush(Color.FromArgb(51, 250, 246, 238)),
            Padding = new Thickness(12),
            FontFamily = new FontFamily("Consolas, Monaco, monospace"),
            FontSize = 13,
            MinHeight = 460,
            VerticalAlignment = VerticalAlignment.Stretch,
            VerticalContentAlignment = VerticalAlignment.Top
        };
        // The preview is rebuilt from scratch on every edit of the body text.
        _editBody.TextChanged += (_, _) => RenderBodyPreview();
        Grid.SetColumn(_editBody, 0);
        bodyGrid.Children.Add(_editBody);

        var previewBorder2 = new Border
        {
            Background = new SolidColorBrush(Color.FromRgb(20, 22, 26)),
            BorderBrush = new SolidColorBrush(Color.FromArgb(51, 250, 246, 238)),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(4),
            Padding = new Thickness(16)
        };
        var previewScroll = new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto
        };
        _editBodyPreview = new StackPanel();
        previewScroll.Content = _editBodyPreview;
        previewBorder2.Child = previewScroll;
        Grid.SetColumn(previewBorder2, 2);
        bodyGrid.Children.Add(previewBorder2);
        root.Children.Add(bodyGrid);

        // Bottom row, checkboxes + expires + save button.
        var bottom = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 14, 0, 0) };
        _editPublished = MakeCheckBox("Published");
        _editPinned = MakeCheckBox("Pinned");
        _editFeatured = MakeCheckBox("Featured (hero slot)");
        bottom.Children.Add(_editPublished);
        bottom.Children.Add(_editPinned);
        bottom.Children.Add(_editFeatured);
        // Needs the checkboxes to exist, so it runs here and not where the type picker is created;
        // it sets their starting visibility for the default type.
        UpdatePlacementVisibility();
        _editExpires = MakeTextBox();
        _editExpires.Width = 120;
        _editExpires.VerticalAlignment = VerticalAlignment.Center;
        var expiresWrap = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(20, 0, 0, 0) };
        expiresWrap.Children.Add(new TextBlock
        {
            Text = "Expires (yyyy-mm-dd, optional):",
            Foreground = new SolidColorBrush(Color.FromArgb(170, 250, 246, 238)),
            FontSize = 12,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 6, 0)
        });
        expiresWrap.Children.Add(_editExpires);
        bottom.Children.Add(expiresWrap);
        root.Children.Add(bottom);

        var saveRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 18, 0, 0) };
        _editSaveBtn = new Button
        {
            Content = "SAVE",
            Padding = new Thickness(28, 9, 28, 9),
            FontSize = 13,
        };
        // A resource reference lets the AccentButton style be found from the app's resources at
        // runtime instead of being fixed at build time.
        _editSaveBtn.SetResourceReference(StyleProperty, "AccentButton");
        _editSaveBtn.Click += async (_, _) => await SaveAsync();
        saveRow.Children.Add(_editSaveBtn);
        saveRow.Children.Add(BorderGap(8));
        // Cancel drops any unsaved edits without asking and returns to the list.
        var cancelBtn = MakeButton("Cancel", () =>
        {
            ClearEditor();
            ShowTab("list");
        });
        saveRow.Children.Add(cancelBtn);
        root.Children.Add(saveRow);

        scroll.Content = root;
        return new Border { Child = scroll };
    }

    /// <summary>
    /// Markdown-lite formatting buttons; each one edits _editBody at the caret or selection through
    /// WrapLine, WrapAround or InsertLine.
    /// </summary>
    private StackPanel BuildToolbar()
    {
        var tb = new StackPanel { Orientation = Orientation.Horizontal };
        // Local helper that closes over tb, so each call adds its button straight to the toolbar.
        void Btn(string label, string tip, Action a)
        {
            var b = new Border
            {
                Background = new SolidColorBrush(Color.FromArgb(34, 250, 246, 238)),
                CornerRadius = new CornerRadius(4),
                Padding = new Thickness(10, 4, 10, 4),
                Margin = new Thickness(0, 0, 4, 0),
                Cursor = Cursors.Hand,
                ToolTip = tip
            };
            b.Child = new TextBlock { Text = label, Foreground = Brushes.White, FontSize = 12 };
            b.MouseLeftButtonDown += (_, _) => a();
            tb.Children.Add(b);
        }
        Btn("H1", "Heading 1", () => WrapLine("# "));
        Btn("H2", "Heading 2", () => WrapLine("## "));
        Btn("H3", "Heading 3", () => WrapLine("### "));
        Btn("B", "Bold", () => WrapAround("**", "**"));
        Btn("I", "Italic", () => WrapAround("*", "*"));
        // Inserts a color tag with a default hex value that the author edits in place.
        Btn("🎨", "Color, edit hex inline", () => WrapAround("[color=#D4A574]", "[/color]"));
        Btn("🔗", "Link, edit URL inline", () => WrapAround("[", "](https://...)"));
        // The async lambda becomes a fire-and-forget Action; the toolbar does not wait for the
        // upload.
        Btn("🖼", "Image", async () => await UploadInlineImage());
        Btn("📺", "Video, edit URL inline", () => InsertLine("[video](https://...)"));
        Btn("• List", "Bulleted list", () => WrapLine("- "));
        Btn("1. List", "Numbered list", () => WrapLine("1. "));
        Btn("\" Quote", "Quote", () => WrapLine("> "));
        Btn("―", "Divider", () => InsertLine("---"));
        return tb;
    }

    // Wrap selection (or insert empty pair) with pre/post markers.
    private void WrapAround(string pre, string post)
    {
        // Example: in "hello world" with "world" selected (start 6, length 5), Bold gives "hello
        // **world**" and reselects "world" at 8, length 5. With no selection the placeholder
        // "text" is inserted and selected so typing replaces it.
        var start = _editBody.SelectionStart;
        var len = _editBody.SelectionLength;
        var sel = _editBody.SelectedText;
        var inner = string.IsNullOrEmpty(sel) ? "text" : sel;
        var fresh = _editBody.Text.Substring(0, start) + pre + inner + post + _editBody.Text.Substring(start + len);
        _editBody.Text = fresh;
        _editBody.SelectionStart = start + pre.Length;
        _editBody.SelectionLength = inner.Length;
        _editBody.Focus();
    }

    // Block-level prefix (#, -, etc.) at the start of the current line.
    private void WrapLine(string prefix)
    {
        var caret = _editBody.SelectionStart;
        // Searches backward from the character before the caret; with no newline LastIndexOf gives
        // -1, so lineStart is 0. For "abc\ndef" with the caret at 6, the newline at 3 gives
        // lineStart 4.
        var lineStart = _editBody.Text.LastIndexOf('\n', Math.Max(0, caret - 1)) + 1;
        // Prefixes stack: clicking H2 twice gives "## ## ", and no existing prefix is removed or
        // swapped.
        var fresh = _editBody.Text.Substring(0, lineStart) + prefix + _editBody.Text.Substring(lineStart);
        _editBody.Text = fresh;
        // Shifting the caret by the prefix length keeps it on the same character; in the example
        // it moves from 6 to 9, still before 'f'.
        _editBody.SelectionStart = caret + prefix.Length;
        _editBody.Focus();
    }

    /// <summary>
    /// Puts a block element on its own line and places the caret after it.
    /// </summary>
    private void InsertLine(string text)
    {
        var caret = _editBody.SelectionStart;
        // A newline is prepended only when the caret sits mid-line; at position 0 or right after
        // '\n' none is added.
        var leadingNewline = caret > 0 && _editBody.Text[caret - 1] != '\n' ? "\n" : "";
        var trailingNewline = "\n";
        var fresh = _editBody.Text.Substring(0, caret)
                    + leadingNewline + text + trailingNewline
                    + _editBody.Text.Substring(caret);
        _editBody.Text = fresh;
        // Example: "Intro" with the caret at 5 and "---" gives "Intro\n---\n" and a caret at
        // 5+1+3+1 = 10, the end of the text.
        _editBody.SelectionStart = caret + leadingNewline.Length + text.Length + trailingNewline.Length;
        _editBody.Focus();
    }

    private void RenderBodyPreview()
    {
        _editBodyPreview.Children.Clear();
        // NewsBodyRenderer returns a single element, which replaces the previous preview.
        var rendered = NewsBodyRenderer.Render(_editBody.Text ?? "");
        _editBodyPreview.Children.Add(rendered);
    }

    /// <summary>
    /// Shows the hero image from the URL field, or the "No image" placeholder when the field is
    /// empty or the URL can't be used.
    /// </summary>
    private void UpdateHeroPreview()
    {
        var url = _editImageUrl.Text?.Trim() ?? "";
        if (string.IsNullOrEmpty(url))
        {
            _editImagePreview.Visibility = Visibility.Collapsed;
            _editImagePlaceholder.Visibility = Visibility.Visible;
            return;
        }
        try
        {
            // new Uri throws for relative or malformed text, which falls through to the
            // placeholder; the catch covers only exceptions thrown while building the Uri and
            // BitmapImage.
            _editImagePreview.Source = new BitmapImage(new Uri(url));
            _editImagePreview.Visibility = Visibility.Visible;
            _editImagePlaceholder.Visibility = Visibility.Collapsed;
        }
        catch
        {
            _editImagePreview.Visibility = Visibility.Collapsed;
            _editImagePlaceholder.Visibility = Visibility.Visible;
        }
    }

    /// <summary>
    /// The hero and mobile uploads differ only in the field that receives the returned URL.
    /// </summary>
    private async Task UploadHeroImage()
    {
        var dialog = new OpenFileDialog
        {
            Filter = "Images|*.png;*.jpg;*.jpeg;*.webp;*.gif",
        };
        if (dialog.ShowDialog() != true) return;
        await UploadAndApply(dialog.FileName, url => _editImageUrl.Text = url);
    }

    private async Task UploadMobileImage()
    {
        var dialog = new OpenFileDialog
        {
            Filter = "Images|*.png;*.jpg;*.jpeg;*.webp;*.gif",
        };
        if (dialog.ShowDialog() != true) return;
        await UploadAndApply(dialog.FileName, url => _editMobileImageUrl.Text = url);
    }

    private async Task UploadInlineImage()
    {
        var dialog = new OpenFileDialog
        {
            Filter = "Images|*.png;*.jpg;*.jpeg;*.webp;*.gif",
        };
        if (dialog.ShowDialog() != true) return;
        // Only the file name, not the full path, becomes the image's alt text.
        var fileName = Path.GetFileName(dialog.FileName);
        await UploadAndApply(dialog.FileName,
            url => InsertLine($"![{fileName}]({url})"));
    }

    /// <summary>
    /// Shared upload path: reads the file, sends it with its extension, and hands the returned URL
    /// to applyUrl. Save is disabled for the whole run so a post isn't saved while an image URL is
    /// still pending.
    /// </summary>
    private async Task UploadAndApply(string filePath, Action<string> applyUrl)
    {
        _editSaveBtn.IsEnabled = false;
        _editUploadProgress.Visibility = Visibility.Visible;
        _editUploadProgress.Value = 0;
        _editUploadStatus.Text = "Uploading " + Path.GetFileName(filePath) + "...";
        try
        {
            var bytes = await File.ReadAllBytesAsync(filePath);
            _editUploadProgress.Value = 50;
            // The extension is sent lowercase without the dot, so "Photo.JPG" becomes "jpg"; a
            // file with no extension sends an empty string.
            var ext = (Path.GetExtension(filePath) ?? "").TrimStart('.').ToLowerInvariant();
            var url = await NewsApi.UploadImage(AuthManager.CurentUser.AuthInfo(), ext, bytes);
            _editUploadProgress.Value = 100;
            if (string.IsNullOrEmpty(url))
            {
                _editUploadStatus.Text = "Upload failed, server returned no URL.";
                // On this early return the progress strip and the failure message stay visible;
                // finally still re-enables Save.
                return;
            }
            applyUrl(url);
            _editUploadStatus.Text = "Uploaded ✓";
            // The success message stays for 1.2 seconds before the strip and status are cleared.
            await Task.Delay(1200);
            _editUploadProgress.Visibility = Visibility.Collapsed;
            _editUploadStatus.Text = "";
        }
        catch (Exception ex)
        {
            _editUploadStatus.Text = "Upload failed: " + ex.Message;
        }
        finally
        {
            // Runs on success, failure and early return alike, so Save can't stay disabled after
            // an upload.
            _editSaveBtn.IsEnabled = true;
        }
    }

    /// <summary>
    /// Copies a post into every editor field, records its Id so the save updates it, and switches
    /// to the editor.
    /// </summary>
    private void LoadIntoEditor(NewsPost post)
    {
        _editingId = post.Id ?? "";
        _editHeader.Text = "Edit article";
        // Runs before the type check below so a patch_notes post gets the labelled "Patch notes"
        // entry rather than a raw-tag item.
        ShowPatchNotesType(post.Type == "patch_notes");
        var postType = post.Type ?? "news";
        // A type the user could not pick (filtered out or unknown) is added with its raw tag as
        // the label, so SelectComboItem finds it and saving keeps the original type.
        if (!_editType.Items.OfType<ComboBoxItem>().Any(i => (string?)i.Tag == postType))
            _editType.Items.Add(new ComboBoxItem { Content = postType, Tag = postType });
        SelectComboItem(_editType, postType);
        // Dates are shown as UTC calendar days, the same convention SaveAsync uses when turning
        // them back into milliseconds.
        _editDate.Text = DateTimeOffset.FromUnixTimeMilliseconds(post.Date).UtcDateTime.ToString("yyyy-MM-dd");
        _editTitle.Text = post.Title ?? "";
        _editSummary.Text = post.Summary ?? "";
        _editImageUrl.Text = post.ImageUrl ?? "";
        _editMobileImageUrl.Text = post.MobileImageUrl ?? "";
        _editCtaUrl.Text = post.CtaUrl ?? "";
        _editCtaLabel.Text = post.CtaLabel ?? "";
        _editBody.Text = post.Body ?? "";
        SetChecked(_editPinned, post.Pinned);
        SetChecked(_editPublished, post.Published);
        SetChecked(_editFeatured, post.IsFeatured);
        // No expiry value leaves the field empty, which SaveAsync reads back as no expiry.
        _editExpires.Text = post.ExpiresAtMs.HasValue
            ? DateTimeOffset.FromUnixTimeMilliseconds(post.ExpiresAtMs.Value).UtcDateTime.ToString("yyyy-MM-dd")
            : "";
        UpdateHeroPreview();
        RenderBodyPreview();
        ShowTab("edit");
    }

    /// <summary>
    /// Resets every field to new-post defaults; it does not change the visible tab, so callers call
    /// ShowTab themselves.
    /// </summary>
    private void ClearEditor()
    {
        _editingId = "";
        _editHeader.Text = "New article";
        // Removes the Patch notes entry a previous patch_notes edit may have added.
        ShowPatchNotesType(false);
        // If "news" was filtered out for this user, SelectComboItem falls back to the first
        // offered type.
        SelectComboItem(_editType, "news");
        _editDate.Text = DateTime.UtcNow.ToString("yyyy-MM-dd");
        _editTitle.Text = "";
        _editSummary.Text = "";
        _editImageUrl.Text = "";
        _editMobileImageUrl.Text = "";
        _editCtaUrl.Text = "";
        _editCtaLabel.Text = "";
        _editBody.Text = "";
        SetChecked(_editPinned, false);
        SetChecked(_editPublished, false);
        SetChecked(_editFeatured, false);
        _editExpires.Text = "";
        UpdateHeroPreview();
        RenderBodyPreview();
    }

    /// <summary>
    /// Featured/pinned are shown to users who may author site news, and on
    /// patch_notes posts for everyone.
    /// </summary>
    private void UpdatePlacementVisibility()
    {
        // Guards against calls before the editor controls exist, such as a selection change while
        // the editor is still being built.
        if (_editFeatured == null || _editPinned == null || _editType == null) return;
        // With no selection the type counts as "news".
        var type = (string?)((ComboBoxItem)_editType.SelectedItem)?.Tag ?? "news";
        bool canPlace = AuthManager.CurentUser.CanAuthorSiteNews()
                        || type == "patch_notes";
        // Hiding only changes visibility: a hidden checkbox keeps its checked value, and SaveAsync
        // still reads it.
        _editFeatured.Visibility = canPlace ? Visibility.Visible : Visibility.Collapsed;
        _editPinned.Visibility = canPlace ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Shared by the editor save and the row Publish and Delete actions.
    /// </summary>
    private static void ShowSaveError(Exception ex)
    {
        // A short plain message instead of exposing the raw exception type
        // or a stack trace.
        MessageBox.Show("The server refused this change, or could not be reached.\n\n"
                        + ex.Message, "News", MessageBoxButton.OK, MessageBoxImage.Warning);
    }

    /// <summary>
    /// Builds a NewsPost from the editor fields, checks the title, saves, then reloads and returns
    /// to the list. The editor keeps its content if the save fails.
    /// </summary>
    private async Task SaveAsync()
    {
        // Parsing follows the current culture; text that doesn't parse silently becomes the
        // current UTC time instead of blocking the save.
        DateTime dt = DateTime.TryParse((_editDate.Text ?? "").Trim(), out var d)
            ? d
            : DateTime.UtcNow;
        long? expiresMs = null;
        var expiresStr = (_editExpires.Text ?? "").Trim();
        // Expiry text that doesn't parse is dropped and the post is saved with no expiry, without
        // any warning.
        if (!string.IsNullOrEmpty(expiresStr) && DateTime.TryParse(expiresStr, out var expires))
            expiresMs = new DateTimeOffset(expires, TimeSpan.Zero).ToUnixTimeMilliseconds();

        var post = new NewsPost
        {
            Id = _editingId,
            Date = new DateTimeOffset(dt.Date, TimeSpan.Zero).ToUnixTimeMilliseconds(),
            Type = (string?)((ComboBoxItem)_editType.SelectedItem)?.Tag ?? "news",
            Title = (_editTitle.Text ?? "").Trim(),
            Summary = (_editSummary.Text ?? "").Trim(),
            Body = _editBody.Text ?? "",
            ImageUrl = (_editImageUrl.Text ?? "").Trim(),
            MobileImageUrl = (_editMobileImageUrl.Text ?? "").Trim(),
            CtaUrl = (_editCtaUrl.Text ?? "").Trim(),
            CtaLabel = (_editCtaLabel.Text ?? "").Trim(),
            Pinned = GetChecked(_editPinned),
            Published = GetChecked(_editPublished),
            IsFeatured = GetChecked(_editFeatured),
            ExpiresAtMs = expiresMs
        };
        // The title is checked after the post is built, so an empty title aborts before any
        // request.
        if (string.IsNullOrWhiteSpace(post.Title))
        {
            MessageBox.Show("Title is required.", "Save", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        _editSaveBtn.IsEnabled = false;
        try
        {
            await NewsApi.Save(AuthManager.CurentUser.AuthInfo(), post);
            // The list is reloaded before the editor is cleared, so the new or updated row is
            // already present when the list tab appears.
            await ReloadAsync();
            ClearEditor();
            ShowTab("list");
        }
        catch (Exception ex)
        {
            ShowSaveError(ex);
        }
        finally
        {
            // Re-enabled on success and on failure, so a failed save can be retried.
            _editSaveBtn.IsEnabled = true;
        }
    }

    /// <summary>
    /// Fetches every post visible to this admin. On failure _posts and the rendered cards stay as
    /// they were and only the status line shows the error.
    /// </summary>
    private async Task ReloadAsync()
    {
        _listStatus.Text = "Loading...";
        try
        {
            _posts = await NewsApi.GetAllForAdmin(AuthManager.CurentUser.AuthInfo());
        }
        catch (Exception ex)
        {
            _listStatus.Text = "Failed to load: " + ex.Message;
            return;
        }
        // Singular and plural are handled: 1 gives "1 article", 3 gives "3 articles".
        _listStatus.Text = $"{_posts.Count} article{(_posts.Count == 1 ? "" : "s")} in the system.";
        RenderList();
    }

    // ---------------- Helpers ----------------

    private static Grid TwoColRow()
    {
        // Columns are star, 14 px gap, star; LabelledField places logical columns 0 and 1 in grid
        // columns 0 and 2.
        var g = new Grid { Margin = new Thickness(0, 0, 0, 8) };
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(14) });
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        return g;
    }

    private static FrameworkElement LabelledField(string label, FrameworkElement input, int col = -1)
    {
        var panel = new StackPanel { Margin = new Thickness(0, 0, 0, 8) };
        panel.Children.Add(new TextBlock
        {
            Text = label,
            Foreground = new SolidColorBrush(Color.FromArgb(170, 250, 246, 238)),
            FontSize = 11,
            Margin = new Thickness(0, 0, 0, 4)
        });
        panel.Children.Add(input);
        // The default col of -1 leaves the panel outside any grid column, for fields stacked
        // straight into a StackPanel; col 1 maps to grid column 2, skipping the gap.
        if (col >= 0) Grid.SetColumn(panel, col * 2);
        return panel;
    }

    private static TextBox MakeTextBox()
    {
        return new TextBox
        {
            Padding = new Thickness(12, 10, 12, 10),
            MinHeight = 38,
            Background = new SolidColorBrush(Color.FromRgb(20, 22, 26)),
            Foreground = Brushes.White,
            BorderBrush = new SolidColorBrush(Color.FromArgb(51, 250, 246, 238)),
            FontSize = 14,
            VerticalContentAlignment = VerticalAlignment.Center
        };
    }

    /// <summary>
    /// The tag travels in Tag and the label in Content; SaveAsync, SelectComboItem and
    /// ShowPatchNotesType all read Tag.
    /// </summary>
    private static ComboBox MakeComboBox((string tag, string label)[] items)
    {
        var cb = new ComboBox
        {
            Padding = new Thickness(10, 7, 10, 7),
            Background = new SolidColorBrush(Color.FromRgb(20, 22, 26)),
            Foreground = Brushes.White,
        };
        foreach (var (tag, label) in items)
        {
            cb.Items.Add(new ComboBoxItem { Content = label, Tag = tag });
        }
        // Preselects the first offered option, so the editor starts with a type chosen.
        cb.SelectedIndex = 0;
        return cb;
    }

    /// <summary>
    /// The Patch notes entry only exists in this picker while the post being
    /// edited has that type, so such posts open with the right type shown,
    /// but it never appears for new posts.
    /// </summary>
    private void ShowPatchNotesType(bool show)
    {
        var existing = _editType.Items.OfType<ComboBoxItem>().FirstOrDefault(i => (string?)i.Tag == "patch_notes");
        // A newly added Patch notes entry goes at the end of the list, and calling this twice with
        // the same value changes nothing the second time.
        if (show && existing == null)
            _editType.Items.Add(new ComboBoxItem { Content = "Patch notes", Tag = "patch_notes" });
        else if (!show && existing != null)
            _editType.Items.Remove(existing);
    }

    /// <summary>
    /// Selects the item whose Tag equals tag; the first match wins if tags repeat.
    /// </summary>
    private static void SelectComboItem(ComboBox cb, string tag)
    {
        foreach (var obj in cb.Items)
            if (obj is ComboBoxItem item && (string?)item.Tag == tag) { cb.SelectedItem = item; return; }
        // An unknown or filtered-out tag selects the first offered type; LoadIntoEditor adds a
        // post's own type beforehand so editing keeps it.
        cb.SelectedIndex = 0;
    }

    private static FrameworkElement MakeCheckBox(string label)
    {
        // Stored wrapper panel keeps a reference to the CheckBox so SetChecked/
        // GetChecked can read and write it without re-walking the tree.
        var cb = new CheckBox { VerticalAlignment = VerticalAlignment.Center };
        var panel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Margin = new Thickness(0, 0, 24, 0),
            VerticalAlignment = VerticalAlignment.Center,
            Tag = cb
        };
        panel.Children.Add(cb);
        var lbl = new TextBlock
        {
            Text = label,
            Foreground = Brushes.White,
            FontSize = 13,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(8, 0, 0, 0),
            Cursor = Cursors.Hand
        };
        // The label is a plain TextBlock outside the CheckBox, so this handler makes clicking the
        // text toggle the box; a null state counts as unchecked.
        lbl.MouseLeftButtonUp += (_, _) => cb.IsChecked = !(cb.IsChecked ?? false);
        panel.Children.Add(lbl);
        return panel;
    }

    /// <summary>
    /// Any element not built by MakeCheckBox reads as unchecked instead of throwing.
    /// </summary>
    private static bool GetChecked(FrameworkElement wrapper)
    {
        if (wrapper is StackPanel sp && sp.Tag is CheckBox cb)
            return cb.IsChecked ?? false;
        return false;
    }

    /// <summary>
    /// Silently does nothing for an element not built by MakeCheckBox.
    /// </summary>
    private static void SetChecked(FrameworkElement wrapper, bool v)
    {
        if (wrapper is StackPanel sp && sp.Tag is CheckBox cb)
            cb.IsChecked = v;
    }

    private static Border MakePill(string text, Color color)
    {
        var b = new Border
        {
            Background = new SolidColorBrush(Color.FromArgb(51, color.R, color.G, color.B)),
            CornerRadius = new CornerRadius(3),
            Padding = new Thickness(6, 1, 6, 1),
            Margin = new Thickness(6, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center
        };
        b.Child = new TextBlock
        {
            Text = text,
            Foreground = new SolidColorBrush(color),
            FontSize = 9,
            FontWeight = FontWeights.Bold
        };
        return b;
    }

    /// <summary>
    /// A Border-based button whose action fires on mouse down; danger switches to the red palette
    /// for destructive actions.
    /// </summary>
    private static Border MakeButton(string label, Action onClick, bool danger = false)
    {
        var fg = danger
            ? Color.FromRgb(255, 140, 140)
            : Color.FromRgb(250, 246, 238);
        var restBg = new SolidColorBrush(danger
            ? Color.FromArgb(51, 213, 85, 64)
            : Color.FromArgb(20, 255, 255, 255));
        var hoverBg = new SolidColorBrush(danger
            ? Color.FromArgb(128, 213, 85, 64)
            : Color.FromArgb(38, 255, 255, 255));
        var b = new Border
        {
            Background = restBg,
            CornerRadius = new CornerRadius(6),
            Padding = new Thickness(12, 6, 12, 6),
            Cursor = Cursors.Hand,
        };
        // Swap the Border's own Background directly so the Border doesn't
        // have to resize when the hover state changes (which made the
        // button feel like it bounced).
        b.MouseEnter += (_, _) => b.Background = hoverBg;
        b.MouseLeave += (_, _) => b.Background = restBg;
        b.MouseLeftButtonDown += (_, _) => onClick();
        b.Child = new TextBlock
        {
            Text = label,
            Foreground = new SolidColorBrush(fg),
            FontSize = 12,
            FontWeight = FontWeights.SemiBold
        };
        return b;
    }

    /// <summary>
    /// Lets async handlers be passed directly; the returned task is discarded, so the click does
    /// not wait for it.
    /// </summary>
    private static Border MakeButton(string label, Func<Task> onClickAsync, bool danger = false)
        => MakeButton(label, () => _ = onClickAsync(), danger);

    /// <summary>
    /// Empty fixed-width border used as horizontal spacing between buttons.
    /// </summary>
    private static Border BorderGap(double width) => new Border { Width = width };

    /// <summary>
    /// Formats in local time, unlike the editor and SaveAsync, which use UTC days; near midnight
    /// the list date can therefore differ by a day from the editor date.
    /// </summary>
    private static string FormatDate(long ms)
    {
        try
        {
            return DateTimeOffset.FromUnixTimeMilliseconds(ms).ToLocalTime().ToString("yyyy-MM-dd");
        }
        catch
        {
            // Out-of-range values give an empty date instead of breaking the row.
            return "";
        }
    }
}
