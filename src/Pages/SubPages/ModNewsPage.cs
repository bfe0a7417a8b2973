/*
 * Builds a WPF page with two views that share one grid row: a list of the user's mod news posts,
 * and an editor that creates or changes a post. ReloadAsync fetches the owned mods and the posts
 * through NewsApi, then on the UI thread refills the mod dropdown and redraws the list rows. Row
 * buttons load a post into the editor, flip its published flag or delete it, and each action is
 * followed by another reload. Save builds a NewsPost from the editor fields and sends it. Shared
 * state is the fetched _mods and _posts lists plus _editingId, and the mod and version dropdowns
 * are linked, so the order in which they are rebuilt matters.
 */
using QuabeVio.MissionControl.Elements;
using QuabeVio.MissionControl.Logic;
using QuabeVio.Shared.API;
using QuabeVio.Shared.Data.News;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace QuabeVio.MissionControl.Pages.SubPages;

/// <summary>
/// Authors news posts scoped to the mods the signed-in user owns. Changing the
/// selected mod repopulates the version dropdown with that mod's own version
/// strings.
/// </summary>
public class ModNewsPage : UserControl
{
    /// <summary>
    /// Three-row layout: the header, the tab strip, and a star-sized row that the list view and the
    /// editor view share.
    /// </summary>
    private readonly Grid _root;
    /// <summary>
    /// Tab borders keyed by "list" or "edit"; MakeTab fills this dictionary and ShowTab reads it to
    /// highlight the selected tab.
    /// </summary>
    private readonly Dictionary<string, Border> _tabButtons = new();
    private Border _listView, _editView;
    private StackPanel _listHost;
    private TextBlock _listStatus;
    /// <summary>
    /// Results of the last fetch; ReloadAsync replaces both lists as a whole on the UI thread.
    /// </summary>
    private List<OwnedMod> _mods = new();
    private List<NewsPost> _posts = new();

    /// <summary>
    /// Id of the post being edited; empty means Save creates a new post. LoadIntoEditor sets it,
    /// and the new-post tab and a successful save clear it.
    /// </summary>
    private string _editingId = "";
    private ComboBox _editMod;
    private ComboBox _editVersion;
    private TextBox _editTitle, _editSummary, _editBody, _editImageUrl;
    /// <summary>
    /// These are the wrapper panels returned by MakeCheckBox, not the checkboxes themselves; read
    /// and set them only through GetChecked and SetChecked.
    /// </summary>
    private FrameworkElement _editPublished, _editPinned;
    private TextBlock _editHeader, _editStatus;

    public ModNewsPage()
    {
        _root = new Grid();
        _root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        _root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        _root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

        var header = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 12) };
        header.Children.Add(new McHeader { Title = "MOD NEWS", VerticalAlignment = VerticalAlignment.Center });
        var refresh = MakeButton("Refresh", () => ReloadAsync());
        refresh.Margin = new Thickness(18, 0, 0, 0);
        header.Children.Add(refresh);
        Grid.SetRow(header, 0);
        _root.Children.Add(header);

        var tabs = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 14) };
        tabs.Children.Add(MakeTab("My mod news", () => ShowTab("list"), "list"));
        // The Id is cleared before ClearEditor so that a post opened earlier through Edit is not
        // overwritten by the next save.
        tabs.Children.Add(MakeTab("+ New post", () => { _editingId = ""; ClearEditor(); ShowTab("edit"); }, "edit"));
        Grid.SetRow(tabs, 1);
        _root.Children.Add(tabs);

        _listView = BuildListView();
        _editView = BuildEditView();
        Grid.SetRow(_listView, 2);
        // Both views sit in row 2; ShowTab collapses the one not shown, so only one of them takes
        // space.
        Grid.SetRow(_editView, 2);
        _root.Children.Add(_listView);
        _root.Children.Add(_editView);

        // This runs after both views and both tabs exist, because ShowTab touches each of them.
        ShowTab("list");
        Content = _root;

        // Fetches only while both lists are empty, so a load that returned nothing triggers
        // another fetch the next time the page is loaded.
        Loaded += (_, _) => { if (_mods.Count == 0 && _posts.Count == 0) _ = ReloadAsync(); };
    }

    private async Task ReloadAsync()
    {
        _listStatus.Text = "Loading...";
        List<OwnedMod> mods;
        List<NewsPost> posts;
        try
        {
            // A null response counts as an empty list. Mods and posts are fetched one after the
            // other.
            mods = await NewsApi.GetMyMods(AuthManager.CurentUser.AuthInfo()) ?? new List<OwnedMod>();
            posts = await NewsApi.GetMyModNews(AuthManager.CurentUser.AuthInfo()) ?? new List<NewsPost>();
        }
        catch { mods = new List<OwnedMod>(); posts = new List<NewsPost>(); }

        // An exception from either call leaves both lists empty, and the page then shows the
        // no-mods message. The update goes through the Dispatcher so the controls are touched on
        // the UI thread, and the mod dropdown is rebuilt before the list is drawn.
        Dispatcher.Invoke(() =>
        {
            _mods = mods;
            _posts = posts;
            RebuildModCombo();
            RenderList();
        });
    }

    private Border BuildListView()
    {
        _listStatus = new TextBlock
        {
            Text = "Loading...",
            Foreground = new SolidColorBrush(Color.FromArgb(153, 250, 246, 238)),
            FontSize = 12,
            Margin = new Thickness(0, 0, 0, 10),
        };
        _listHost = new StackPanel();

        var grid = new Grid();
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        Grid.SetRow(_listStatus, 0);
        grid.Children.Add(_listStatus);
        // Rows go into _listHost inside the scroll viewer, so a long list scrolls while the status
        // line above it stays in place.
        var scroll = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = _listHost };
        Grid.SetRow(scroll, 1);
        grid.Children.Add(scroll);

        return new Border { Child = grid };
    }

    /// <summary>
    /// Falls back to the raw guid when the mod is not in the fetched list, for example a post on a
    /// mod the user does not own.
    /// </summary>
    private string ModName(string guid) =>
        _mods.FirstOrDefault(m => m.Guid == guid)?.Name ?? guid;

    /// <summary>
    /// Ownership comes from the ViewerOwnsMod flag on each post, not from a lookup in _mods.
    /// </summary>
    private static bool OwnsPost(NewsPost post) => post.ViewerOwnsMod;

    /// <summary>
    /// True for an account that may manage news for every mod, not only its own.
    /// </summary>
    private bool ManagesAllMods => AuthManager.CurentUser.CanManageAllModNews();

    private void RenderList()
    {
        _listHost.Children.Clear();

        // With no mods, the status line explains why and no rows are drawn, even if posts were
        // returned.
        if (_mods.Count == 0)
        {
            _listStatus.Text = ManagesAllMods
                ? "There are no listed workshop mods to post about."
                : "You don't own any workshop mods, so there's nothing to post about. Mod news is scoped to mods you own.";
            return;
        }

        // Example: 5 posts with 2 not owned gives "5 post(s) across your mods. Newest first. 2
        // belong to mods you do not own."; the trailing clause is dropped when every post is
        // owned.
        var notMine = _posts.Count(p => !OwnsPost(p));
        var scopeLabel = ManagesAllMods ? "every mod on the site" : "your mods";
        _listStatus.Text = _posts.Count == 0
            ? (ManagesAllMods
                ? "No mod news yet, for any mod on the site."
                : "No mod news yet. Use \"+ New post\" to announce an update for one of your mods.")
            : $"{_posts.Count} post(s) across {scopeLabel}. Newest first."
              + (notMine > 0 ? $" {notMine} belong to mods you do not own." : "");

        // Rows follow the order of _posts as fetched.
        foreach (var post in _posts)
            _listHost.Children.Add(BuildRow(post));
    }

    private FrameworkElement BuildRow(NewsPost post)
    {
        var row = new Border
        {
            Background = new SolidColorBrush(Color.FromArgb(24, 250, 246, 238)),
            CornerRadius = new CornerRadius(6),
            Padding = new Thickness(14),
            Margin = new Thickness(0, 0, 0, 8),
        };

        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var info = new StackPanel();
        var titleLine = new StackPanel { Orientation = Orientation.Horizontal };
        titleLine.Children.Add(new TextBlock
        {
            Text = string.IsNullOrEmpty(post.Title) ? "(untitled)" : post.Title,
            Foreground = Brushes.White,
            FontSize = 14,
            FontWeight = FontWeights.SemiBold,
            VerticalAlignment = VerticalAlignment.Center,
        });
        // Badges are added left to right after the title: draft, pinned, the version prefixed with
        // "v", then not-your-mod.
        if (!post.Published) titleLine.Children.Add(MakePill("DRAFT", Color.FromRgb(255, 140, 140)));
        if (post.Pinned) titleLine.Children.Add(MakePill("PINNED", Color.FromRgb(212, 165, 116)));
        if (!string.IsNullOrEmpty(post.ModVersion)) titleLine.Children.Add(MakePill("v" + post.ModVersion, Color.FromRgb(111, 168, 198)));
        if (!OwnsPost(post)) titleLine.Children.Add(MakePill("NOT YOUR MOD", Color.FromRgb(224, 160, 48)));
        info.Children.Add(titleLine);
        info.Children.Add(new TextBlock
        {
            Text = $"{ModName(post.ModGuid)}  ·  {FormatDate(post.Date)}",
            Foreground = new SolidColorBrush(Color.FromArgb(153, 250, 246, 238)),
            FontSize = 11,
            Margin = new Thickness(0, 3, 0, 0),
        });
        Grid.SetColumn(info, 0);
        grid.Children.Add(info);

        var actions = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        // Edit loads this post into the editor, which sets _editingId, so Save updates this post
        // instead of creating a new one.
        actions.Children.Add(MakeButton("Edit", () => { LoadIntoEditor(post); ShowTab("edit"); }));
        actions.Children.Add(BorderGap(6));
        actions.Children.Add(MakeButton(post.Published ? "Unpublish" : "Publish", async () =>
        {
            // The post with its Published flag flipped is sent whole through SaveModNews, then the
            // list is fetched again.
            var toggled = post;
            toggled.Published = !post.Published;
            await NewsApi.SaveModNews(AuthManager.CurentUser.AuthInfo(), toggled);
            await ReloadAsync();
        }));
        actions.Children.Add(BorderGap(6));
        // These values are captured when the row is built, and the delete closures below use them.
        var id = post.Id;
        var ownsThis = OwnsPost(post);
        var modLabel = _mods.FirstOrDefault(m => m.Guid == post.ModGuid) is { } ownedMod ? $"'{ownedMod.Name}'" : "a mod you do not own";

        // Deletes by Id and then reloads; the string[] parameter only matches the popup callback's
        // shape and is not read.
        async Task DoDeleteAsync(string[] _)
        {
            await NewsApi.DeleteModNews(AuthManager.CurentUser.AuthInfo(), id);
            await ReloadAsync();
        }

        actions.Children.Add(MakeButton("Delete", async () =>
        {
            // A post on a mod the user does not own goes through a confirmation popup, whose
            // callback runs the delete; an owned post is deleted at once.
            if (!ownsThis)
            {
                SharedUi.Elements.PopupVisualizer.ShowPopup(new
                    SharedUi.Elements.BuiltInPopups.ConfirmPopup(
                        "DELETE SOMEONE ELSE'S POST",
                        $"This post belongs to {modLabel}, which you do not own. You can do this because of your account's workshop rights. Delete it anyway?",
                        "CONFIRM", "CANCEL", false),
                    async result => await DoDeleteAsync(result), null);
            }
            else
            {
                await DoDeleteAsync([]);
            }
        }, danger: true));

        Grid.SetColumn(actions, 1);
        grid.Children.Add(actions);

        row.Child = grid;
        return row;
    }

    private Border BuildEditView()
    {
        var scroll = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        var panel = new StackPanel { Margin = new Thickness(0, 0, 14, 0) };

        _editHeader = new TextBlock
        {
            Text = "New mod news",
            Foreground = Brushes.White,
            FontSize = 17,
            FontWeight = FontWeights.SemiBold,
            Margin = new Thickness(0, 0, 0, 14),
        };
        panel.Children.Add(_editHeader);

        var modVersionRow = TwoColRow();
        // _editMod starts with no items, so no SelectionChanged fires before _editVersion, which
        // the handler reads, is assigned a few lines below.
        _editMod = MakeComboBox(Array.Empty<(string Tag, string Label)>());
        // Every change of mod replaces the version list with that mod's versions and resets it to
        // the general-announcement entry. RebuildModCombo then selects a kept mod's version again.
        _editMod.SelectionChanged += (_, _) => RebuildVersionCombo(SelectedTag(_editMod));
        modVersionRow.Children.Add(LabelledField("Mod (one you own)", _editMod, 0));
        // The version list always starts with the general entry, whose tag is "", and that saves
        // as an empty ModVersion.
        _editVersion = MakeComboBox([("", "(no version, general announcement)")]);
        modVersionRow.Children.Add(LabelledField("Version (optional, pulls its changelog)", _editVersion, 1));
        panel.Children.Add(modVersionRow);

        _editTitle = MakeTextBox();
        panel.Children.Add(LabelledField("Title", _editTitle));

        _editSummary = MakeTextBox();
        // MaxLength caps typed input at 200 characters, matching the field label.
        _editSummary.MaxLength = 200;
        _editSummary.AcceptsReturn = true;
        _editSummary.TextWrapping = TextWrapping.Wrap;
        _editSummary.MinHeight = 64;
        _editSummary.VerticalContentAlignment = VerticalAlignment.Top;
        panel.Children.Add(LabelledField("Summary (card blurb, up to 200 chars)", _editSummary));

        _editImageUrl = MakeTextBox();
        panel.Children.Add(LabelledField("Hero image URL (optional)", _editImageUrl));

        _editBody = MakeTextBox();
        _editBody.AcceptsReturn = true;
        _editBody.TextWrapping = TextWrapping.Wrap;
        _editBody.MinHeight = 220;
        _editBody.VerticalContentAlignment = VerticalAlignment.Top;
        panel.Children.Add(LabelledField("Body (markdown-lite: # heading, **bold**, - lists, [text](url), ![](img))", _editBody));

        var flagsRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 4, 0, 12) };
        _editPublished = MakeCheckBox("Published");
        _editPinned = MakeCheckBox("Pinned");
        flagsRow.Children.Add(_editPublished);
        flagsRow.Children.Add(_editPinned);
        panel.Children.Add(flagsRow);

        var buttons = new StackPanel { Orientation = Orientation.Horizontal };
        buttons.Children.Add(MakeButton("Save", async () => await SaveAsync(), danger: false));
        buttons.Children.Add(BorderGap(8));
        buttons.Children.Add(MakeButton("Cancel", () => ShowTab("list")));
        panel.Children.Add(buttons);

        _editStatus = new TextBlock
        {
            Foreground = new SolidColorBrush(Color.FromArgb(170, 250, 246, 238)),
            FontSize = 12,
            Margin = new Thickness(0, 10, 0, 0),
            TextWrapping = TextWrapping.Wrap,
        };
        panel.Children.Add(_editStatus);

        scroll.Content = panel;
        return new Border { Child = scroll };
    }

    private void RebuildModCombo()
    {
        // Both selections are captured before Items.Clear(), which drops the selection and fires
        // SelectionChanged.
        var keep = SelectedTag(_editMod);
        var keepVersion = SelectedTag(_editVersion);
        // Example: with mod A and version "1.2" selected, a reload that still lists A reselects A,
        // the event resets the versions to the general entry, and the restore below puts "1.2"
        // back if A still lists it. If A is gone, the first mod is picked and its version stays at
        // the general entry.
        _editMod.Items.Clear();
        foreach (var mod in _mods)
            _editMod.Items.Add(new ComboBoxItem { Tag = mod.Guid, Content = mod.Name });
        // Items.Clear() drops the selection, so the mod selected before is picked again. It only
        // defaults to the first mod when none was selected or that mod is gone.
        if (_editMod.Items.Count > 0) SelectComboItem(_editMod, keep);
        // Picking the mod again reset its version, so the version selected before is picked again.
        if (SelectedTag(_editMod) == keep) RebuildVersionCombo(keep, keepVersion);
    }

    /// <summary>
    /// The general entry comes first, then the mod's Versions in listed order; a guid not in _mods,
    /// or a mod with null Versions, yields only the general entry. A keep value that is not found
    /// falls back to the first entry through SelectComboItem.
    /// </summary>
    private void RebuildVersionCombo(string modGuid, string? keep = null)
    {
        _editVersion.Items.Clear();
        _editVersion.Items.Add(new ComboBoxItem { Tag = "", Content = "(no version, general announcement)" });
        var mod = _mods.FirstOrDefault(m => m.Guid == modGuid);
        if (mod?.Versions != null)
            foreach (var v in mod.Versions)
                _editVersion.Items.Add(new ComboBoxItem { Tag = v, Content = v });
        SelectComboItem(_editVersion, keep ?? "");
    }

    private void ClearEditor()
    {
        _editHeader.Text = "New mod news";
        // RebuildModCombo keeps the last selected mod, and the call after it resets the version to
        // the general entry.
        RebuildModCombo();
        RebuildVersionCombo(SelectedTag(_editMod));
        _editTitle.Text = "";
        _editSummary.Text = "";
        _editImageUrl.Text = "";
        _editBody.Text = "";
        // New posts default to published and unpinned.
        SetChecked(_editPublished, true);
        SetChecked(_editPinned, false);
        _editStatus.Text = _mods.Count == 0 ? "You don't own any mods, nothing to post about." : "";
    }

    private void LoadIntoEditor(NewsPost post)
    {
        // Set first so that Save sends this post's Id and updates it.
        _editingId = post.Id;
        _editHeader.Text = "Edit mod news";
        RebuildModCombo();
        // A post for a mod outside the fetched list gets its own entry, so a save keeps its mod.
        if (!_mods.Any(m => m.Guid == post.ModGuid)) _editMod.Items.Add(new ComboBoxItem { Tag = post.ModGuid, Content = ModName(post.ModGuid) });
        // Selecting the post's mod fires SelectionChanged and resets the versions, so the version
        // is set by the explicit rebuild that follows. A version missing from the list falls back
        // to the general entry.
        SelectComboItem(_editMod, post.ModGuid);
        RebuildVersionCombo(post.ModGuid, post.ModVersion);
        // Null text fields are shown as empty strings.
        _editTitle.Text = post.Title ?? "";
        _editSummary.Text = post.Summary ?? "";
        _editImageUrl.Text = post.ImageUrl ?? "";
        _editBody.Text = post.Body ?? "";
        SetChecked(_editPublished, post.Published);
        SetChecked(_editPinned, post.Pinned);
        _editStatus.Text = "";
    }

    private async Task SaveAsync()
    {
        // The checks run in order, mod first and then title; each failure sets the status and
        // returns before any network call.
        var modGuid = SelectedTag(_editMod);
        if (string.IsNullOrEmpty(modGuid))
        {
            _editStatus.Text = "Pick a mod first.";
            return;
        }
        if (string.IsNullOrWhiteSpace(_editTitle.Text))
        {
            _editStatus.Text = "Title is required.";
            return;
        }
        _editStatus.Text = "Saving...";
        // Date is set to the current UTC time in Unix milliseconds on every save, edits included.
        // Title, summary and image URL are trimmed, while the body is kept as typed. Fields with
        // no editor input are sent as empty, false or null.
        var post = new NewsPost
        {
            Id = _editingId ?? "",
            Date = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
            Type = "mod_news",
            Title = _editTitle.Text.Trim(),
            Summary = (_editSummary.Text ?? "").Trim(),
            Body = _editBody.Text ?? "",
            AuthorUuid = "",
            ImageUrl = (_editImageUrl.Text ?? "").Trim(),
            CtaUrl = "",
            CtaLabel = "",
            Pinned = GetChecked(_editPinned),
            Published = GetChecked(_editPublished),
            IsFeatured = false,
            ExpiresAtMs = null,
            ModGuid = modGuid,
            ModVersion = SelectedTag(_editVersion),
            Changelog = "",
        };
        var saved = await NewsApi.SaveModNews(AuthManager.CurentUser.AuthInfo(), post);
        // A null result is treated as a rejection; the editor keeps its fields and _editingId, so
        // the same post can be saved again.
        if (saved != null)
        {
            // Clearing the Id ends editing, and the reload finishes before the list tab is shown.
            _editingId = "";
            await ReloadAsync();
            Dispatcher.Invoke(() => ShowTab("list"));
        }
        else
        {
            Dispatcher.Invoke(() => _editStatus.Text = "Save failed, you can only post for a mod you own (the server rejected it).");
        }
    }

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
        // Fires on mouse press; no release is needed.
        border.MouseLeftButtonDown += (_, _) => onClick();
        border.Child = new TextBlock
        {
            Text = label,
            Foreground = Brushes.White,
            FontSize = 13,
            FontWeight = FontWeights.SemiBold,
        };
        // Registering the key lets ShowTab find and restyle this tab; a second tab with the same
        // key would replace the first in the dictionary.
        _tabButtons[key] = border;
        return border;
    }

    private void ShowTab(string key)
    {
        // An unknown key collapses both views and highlights no tab.
        _listView.Visibility = key == "list" ? Visibility.Visible : Visibility.Collapsed;
        _editView.Visibility = key == "edit" ? Visibility.Visible : Visibility.Collapsed;
        foreach (var (tabKey, tab) in _tabButtons)
        {
            // The selected tab gets a solid accent background with dark text, and the others get a
            // translucent background with white text. The cast relies on MakeTab giving each tab a
            // TextBlock child.
            var selected = tabKey == key;
            tab.Background = selected
                ? new SolidColorBrush(Color.FromRgb(212, 165, 116))
                : new SolidColorBrush(Color.FromArgb(34, 250, 246, 238));
            ((TextBlock)((Border)tab).Child).Foreground = selected
                ? new SolidColorBrush(Color.FromRgb(14, 15, 17))
                : Brushes.White;
        }
    }

    /// <summary>
    /// Returns "" for no selection or a non-string Tag, and callers treat "" as no mod or no
    /// version.
    /// </summary>
    private static string SelectedTag(ComboBox cb) => (cb.SelectedItem as ComboBoxItem)?.Tag as string ?? "";

    private static ComboBox MakeComboBox((string Tag, string Label)[] items)
    {
        var cb = new ComboBox
        {
            Padding = new Thickness(10, 7, 10, 7),
            Background = new SolidColorBrush(Color.FromRgb(20, 22, 26)),
            Foreground = Brushes.White,
        };
        foreach (var (tag, label) in items) cb.Items.Add(new ComboBoxItem { Tag = tag, Content = label });
        // The first item is selected so that a dropdown with entries never starts blank; an empty
        // dropdown stays unselected.
        if (cb.Items.Count > 0) cb.SelectedIndex = 0;
        return cb;
    }

    /// <summary>
    /// Selects the first item whose Tag equals the given tag, otherwise index 0, and leaves an
    /// empty list alone. The cast assumes string tags, which every item built in this class has.
    /// </summary>
    private static void SelectComboItem(ComboBox cb, string tag)
    {
        foreach (var entry in cb.Items)
        {
            if (entry is ComboBoxItem item && (string)item.Tag == tag) { cb.SelectedItem = item; return; }
        }
        if (cb.Items.Count > 0) cb.SelectedIndex = 0;
    }

    private static TextBox MakeTextBox() => new()
    {
        Padding = new Thickness(12, 10, 12, 10),
        MinHeight = 38,
        Background = new SolidColorBrush(Color.FromRgb(20, 22, 26)),
        Foreground = Brushes.White,
        BorderBrush = new SolidColorBrush(Color.FromArgb(51, 250, 246, 238)),
        FontSize = 14,
        VerticalContentAlignment = VerticalAlignment.Center,
    };

    private static FrameworkElement LabelledField(string label, FrameworkElement input, int col = -1)
    {
        var panel = new StackPanel { Margin = new Thickness(0, 0, 0, 8) };
        panel.Children.Add(new TextBlock
        {
            Text = label,
            Foreground = new SolidColorBrush(Color.FromArgb(170, 250, 246, 238)),
            FontSize = 11,
            Margin = new Thickness(0, 0, 0, 4),
        });
        panel.Children.Add(input);
        // col*2 skips TwoColRow's middle spacer column, so 0 maps to column 0 and 1 maps to column
        // 2. The default of -1 leaves the column unset.
        if (col >= 0) Grid.SetColumn(panel, col * 2);
        return panel;
    }

    private static Grid TwoColRow()
    {
        var grid = new Grid { Margin = new Thickness(0, 0, 0, 8) };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        // A 14-pixel spacer between the two star columns, which split the remaining width evenly.
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(14) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        return grid;
    }

    private static FrameworkElement MakeCheckBox(string label)
    {
        var panel = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 24, 0), VerticalAlignment = VerticalAlignment.Center };
        var cb = new CheckBox { VerticalAlignment = VerticalAlignment.Center };
        // The CheckBox is stored in the panel's Tag so that GetChecked and SetChecked can reach it
        // through the wrapper.
        panel.Tag = cb;
        panel.Children.Add(cb);
        var text = new TextBlock
        {
            Text = label,
            Foreground = Brushes.White,
            FontSize = 13,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(8, 0, 0, 0),
            Cursor = Cursors.Hand,
        };
        // Clicking the label toggles the box; a null (indeterminate) state counts as unchecked, so
        // it becomes checked.
        text.MouseLeftButtonUp += (_, _) => cb.IsChecked = !(cb.IsChecked ?? false);
        panel.Children.Add(text);
        return panel;
    }

    /// <summary>
    /// Anything that is not a MakeCheckBox wrapper reads as false, and SetChecked ignores it.
    /// </summary>
    private static bool GetChecked(FrameworkElement wrapper) =>
        wrapper is StackPanel sp && sp.Tag is CheckBox cb && (cb.IsChecked ?? false);

    private static void SetChecked(FrameworkElement wrapper, bool v)
    {
        if (wrapper is StackPanel sp && sp.Tag is CheckBox cb) cb.IsChecked = v;
    }

    /// <summary>
    /// The background uses the pill's color at alpha 51 of 255, about 20%, and the text uses the
    /// same color fully opaque.
    /// </summary>
    private static Border MakePill(string text, Color color) => new()
    {
        Background = new SolidColorBrush(Color.FromArgb(51, color.R, color.G, color.B)),
        CornerRadius = new CornerRadius(3),
        Padding = new Thickness(6, 1, 6, 1),
        Margin = new Thickness(6, 0, 0, 0),
        VerticalAlignment = VerticalAlignment.Center,
        Child = new TextBlock
        {
            Text = text,
            Foreground = new SolidColorBrush(color),
            FontSize = 9,
            FontWeight = FontWeights.Bold,
        },
    };

    private static Border MakeButton(string label, Action onClick, bool danger = false)
    {
        // Danger buttons get a red tint with pink text, and the others a faint white tint. Hover
        // raises the alpha from 51 to 128 for danger buttons and from 20 to 38 for the rest.
        var color = danger ? Color.FromRgb(255, 140, 140) : Color.FromRgb(250, 246, 238);
        var rest = new SolidColorBrush(danger ? Color.FromArgb(51, 213, 85, 64) : Color.FromArgb(20, 255, 255, 255));
        var hover = new SolidColorBrush(danger ? Color.FromArgb(128, 213, 85, 64) : Color.FromArgb(38, 255, 255, 255));
        var border = new Border
        {
            Background = rest,
            CornerRadius = new CornerRadius(6),
            Padding = new Thickness(12, 6, 12, 6),
            Cursor = Cursors.Hand,
        };
        border.MouseEnter += (_, _) => border.Background = hover;
        border.MouseLeave += (_, _) => border.Background = rest;
        // Runs on mouse press, like the tabs.
        border.MouseLeftButtonDown += (_, _) => onClick();
        border.Child = new TextBlock
        {
            Text = label,
            Foreground = new SolidColorBrush(color),
            FontSize = 12,
            FontWeight = FontWeights.SemiBold,
        };
        return border;
    }

    /// <summary>
    /// The async handler is started but not awaited, so the press handler returns at once while the
    /// task runs.
    /// </summary>
    private static Border MakeButton(string label, Func<Task> onClickAsync, bool danger = false) =>
        MakeButton(label, () => _ = onClickAsync(), danger);

    /// <summary>
    /// An empty fixed-width border used as horizontal spacing between buttons.
    /// </summary>
    private static Border BorderGap(double width) => new() { Width = width };

    private static string FormatDate(long ms)
    {
        try
        {
            // Converts Unix milliseconds to a local date; values outside DateTimeOffset's range
            // throw and give "". Example: 0 is 1970-01-01 UTC, which reads 1969-12-31 in a zone
            // west of UTC.
            var dt = DateTimeOffset.FromUnixTimeMilliseconds(ms).ToLocalTime();
            return dt.ToString("yyyy-MM-dd");
        }
        catch { return ""; }
    }
}
