/*
 * Builds an admin page entirely in code, with four bordered sections: campaigns, player progress,
 * leaderboard times and custom maps. When the page loads, Reload fetches campaigns into
 * _campaigns, which then drives the campaign list, the leaderboard campaign dropdown and the
 * per-campaign blocks of the player progress view; it then fetches custom maps into _customMaps
 * for the map editor. Every action button calls a CustomGamesDatabase or API method and then
 * re-renders its section from freshly loaded data. Each render clears its host panel before
 * refilling it. Dropdown items carry ids in their Tag, and those ids are read back when an action
 * runs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using QuabeVio.MissionControl.Database;
using QuabeVio.MissionControl.Elements;
using QuabeVio.MissionControl.Logic;
using QuabeVio.Shared.API;
using QuabeVio.Shared.Data.Campaigns;
using QuabeVio.Shared.Data.CustomMaps;
using QuabeVio.SharedUi.Elements;
using Newtonsoft.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;

namespace QuabeVio.MissionControl.Pages.SubPages
{
    /// <summary>
    /// A user control that builds its whole visual tree in the constructor. The instance fields
    /// hold the currently loaded data and the current player selection, shared across the sections.
    /// </summary>
    public class CustomGamesPage : UserControl
    {
        /// <summary>
        /// Colours shared by every control the page builds. Because the brushes are static, each
        /// one is created once and shared by all instances of the page.
        /// </summary>
        static readonly Brush Bg = new SolidColorBrush(Color.FromRgb(0x2B, 0x2B, 0x2B));
        static readonly Brush Line = new SolidColorBrush(Color.FromRgb(0x3A, 0x3A, 0x3A));
        static readonly Brush Muted = new SolidColorBrush(Color.FromRgb(0x9A, 0x9A, 0x9A));
        static readonly Brush Win = new SolidColorBrush(Color.FromRgb(0x4C, 0xC7, 0x6A));
        static readonly Brush Danger = new SolidColorBrush(Color.FromRgb(0xFF, 0x8C, 0x8C));
        static readonly Brush Text = Brushes.White;

        /// <summary>
        /// Replaced as a whole on each Reload. Lookups use the campaign Id stored in a dropdown
        /// Tag, so they find an entry only when the dictionary keys equal the campaigns' Ids.
        /// </summary>
        Dictionary<string, CampaignInfo> _campaigns = new Dictionary<string, CampaignInfo>();

        readonly StackPanel _campaignsHost = new StackPanel();
        readonly TextBlock _campaignsStatus = new TextBlock { Foreground = Muted, FontSize = 12 };

        /// <summary>
        /// The placeholder text becomes a tooltip, not text inside the box (see Field).
        /// </summary>
        readonly TextBox _playerSearch = Field("Search player by name");
        readonly StackPanel _playerResults = new StackPanel();
        readonly StackPanel _progressHost = new StackPanel();
        readonly TextBlock _playerStatus = new TextBlock { Foreground = Muted, FontSize = 12 };
        /// <summary>
        /// Empty means no player is selected, and LoadProgress then draws nothing. Clicking a
        /// search result sets the id and the name; only the id is used for loading.
        /// </summary>
        string _selectedUuid = "";
        string _selectedName = "";

        /// <summary>
        /// Choosing a campaign here refills the _lbMap list through PopulateLeaderboardMaps.
        /// </summary>
        readonly ComboBox _lbCampaign = new ComboBox { Margin = new Thickness(0, 0, 8, 0), MinWidth = 160 };
        readonly ComboBox _lbMap = new ComboBox { Margin = new Thickness(0, 0, 8, 0), MinWidth = 200 };
        readonly StackPanel _lbHost = new StackPanel();
        readonly TextBlock _lbStatus = new TextBlock { Foreground = Muted, FontSize = 12 };

        /// <summary>
        /// Holds at most one open campaign JSON editor. Clearing its children closes the editor.
        /// </summary>
        readonly StackPanel _campaignEditHost = new StackPanel();
        string _editingCampaignId = "";

        readonly ComboBox _cmMap = new ComboBox { Margin = new Thickness(0, 0, 8, 0), MinWidth = 260 };
        readonly StackPanel _cmHost = new StackPanel();
        readonly TextBlock _cmStatus = new TextBlock { Foreground = Muted, FontSize = 12 };
        /// <summary>
        /// Keyed by map id. RenderCustomMap looks maps up with the Id stored in the _cmMap item
        /// Tag.
        /// </summary>
        Dictionary<string, Shared.Data.CustomMaps.CustomMap> _customMaps = new Dictionary<string, Shared.Data.CustomMaps.CustomMap>();

        /// <summary>
        /// Only builds the layout here. No data is fetched until the control raises Loaded.
        /// </summary>
        public CustomGamesPage()
        {
            var page = new StackPanel();

            page.Children.Add(new MissionControl.Elements.McHeader { Title = "CUSTOM GAMES", Margin = new Thickness(0, 0, 0, 2) });
            page.Children.Add(new TextBlock { Text = "Co-op campaign management. Award/revoke missions, fix progression, manage leaderboard times.", Foreground = Muted, FontSize = 12, Margin = new Thickness(0, 0, 0, 16) });

            var newCampaign = SmallButton("New campaign", Win);
            newCampaign.HorizontalAlignment = HorizontalAlignment.Left;
            newCampaign.Margin = new Thickness(0, 0, 0, 8);
            newCampaign.Click += OnNewCampaign;
            // The campaign editor host sits under the list, so an opened editor appears below all
            // the campaign rows.
            page.Children.Add(Section("Campaigns", Stack(newCampaign, _campaignsStatus, _campaignsHost, _campaignEditHost)));
            page.Children.Add(Section("Player progress", BuildPlayerSection()));
            page.Children.Add(Section("Leaderboard times", BuildLeaderboardSection()));
            page.Children.Add(Section("Custom maps", BuildCustomMapsSection()));

            Content = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = page };

            // Loaded can fire again whenever the control re-enters the visual tree, and each time
            // the data is fetched afresh.
            Loaded += (_, _) => Reload();
        }

        /// <summary>
        /// Declared async void so that event handlers can call it without awaiting. Exceptions are
        /// caught here, so none escape to the dispatcher. The steps run in order: fetch campaigns,
        /// draw the list, fill the leaderboard campaign dropdown, then load the custom maps. If the
        /// campaign fetch throws, none of the later steps run and the error shows in the campaigns
        /// status line.
        /// </summary>
        async void Reload()
        {
            try
            {
                // A null result is treated as an empty set, so Count and Values work later on.
                _campaigns = await CustomGamesDatabase.GetCampaigns() ?? new Dictionary<string, CampaignInfo>();
                RenderCampaigns();
                // Selecting index 0 in this call raises SelectionChanged, which fills the map
                // dropdown for that campaign.
                PopulateLeaderboardCampaigns();
                await LoadCustomMaps();
            }
            catch (Exception ex)
            {
                _campaignsStatus.Text = "Load failed: " + ex.Message;
            }
        }

        /// <summary>
        /// Rebuilds one row per campaign, ordered by SortIndex. Right-docked children take their
        /// places in the order they are added, so the toggle is rightmost and Edit sits just to its
        /// left, with the info panel filling the rest of the row.
        /// </summary>
        void RenderCampaigns()
        {
            _campaignsHost.Children.Clear();
            _campaignsStatus.Text = _campaigns.Count == 0 ? "No campaigns." : "";
            foreach (var c in _campaigns.Values.OrderBy(x => x.SortIndex))
            {
                var row = new DockPanel { Margin = new Thickness(0, 6, 0, 6) };
                // The label and colour show the current state. A click asks for the opposite
                // state.
                var toggle = SmallButton(c.Enabled ? "Disable" : "Enable", c.Enabled ? Danger : Win);
                toggle.Click += async (_, _) =>
                {
                    // c is the object from this render, so the click sends !c.Enabled as it was at
                    // that time; for example, Enabled true sends SetEnabled(Id, false). Reload
                    // then redraws the rows, so the next click sees the new state.
                    try { await CustomGamesDatabase.SetEnabled(c.Id, !c.Enabled); Reload(); }
                    catch (Exception ex) { _campaignsStatus.Text = "Failed: " + ex.Message; }
                };
                DockPanel.SetDock(toggle, Dock.Right);
                row.Children.Add(toggle);
                var edit = SmallButton("Edit", Text);
                edit.Click += (_, _) => OpenCampaignEditor(c);
                DockPanel.SetDock(edit, Dock.Right);
                row.Children.Add(edit);
                var info = new StackPanel();
                var title = new TextBlock { Foreground = Text, FontSize = 14 };
                // Falls back to the Id when the campaign has no Name.
                title.Inlines.Add(new Run((c.Name ?? c.Id) + "  ") { FontWeight = FontWeights.SemiBold });
                title.Inlines.Add(new Run(c.Enabled ? "ENABLED" : "disabled") { Foreground = c.Enabled ? Win : Muted });
                info.Children.Add(title);
                // Shows a mission count of 0 when Maps is null.
                info.Children.Add(new TextBlock { Text = $"{c.Id} · {c.Maps?.Count ?? 0} missions", Foreground = Muted, FontSize = 11 });
                row.Children.Add(info);
                _campaignsHost.Children.Add(Divider());
                _campaignsHost.Children.Add(row);
            }
        }

        /// <summary>
        /// Replaces any open editor with one showing the whole CampaignInfo as indented Newtonsoft
        /// JSON. Save parses the edited text, checks the Id and sends the result through
        /// CampaignsApi.SaveCampaign. Delete ignores the edited text and removes the campaign by
        /// the Id it had when the editor was opened.
        /// </summary>
        void OpenCampaignEditor(CampaignInfo c)
        {
            _editingCampaignId = c.Id;
            _campaignEditHost.Children.Clear();
            var json = new TextBox
            {
                Text = JsonConvert.SerializeObject(c, Formatting.Indented),
                AcceptsReturn = true,
                AcceptsTab = true,
                TextWrapping = TextWrapping.Wrap,
                FontFamily = new FontFamily("Consolas"),
                FontSize = 12,
                Height = 340,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
                Background = Line,
                Foreground = Text,
                BorderBrush = Line,
                Padding = new Thickness(8)
            };
            _campaignEditHost.Children.Add(new TextBlock { Text = "Editing " + (c.Name ?? c.Id) + ". Keep the Id; maps, factions and spots are in the Maps list.", Foreground = Muted, FontSize = 12, Margin = new Thickness(0, 12, 0, 6) });
            _campaignEditHost.Children.Add(json);
            var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 8, 0, 0) };
            var save = SmallButton("Save", Win);
            save.Click += async (_, _) =>
            {
                CampaignInfo parsed;
                try
                {
                    // A parse error is reported and nothing is sent.
                    parsed = JsonConvert.DeserializeObject<CampaignInfo>(json.Text);
                }
                catch (Exception ex)
                {
                    _campaignsStatus.Text = "Not saved, the JSON does not parse: " + ex.Message;
                    return;
                }
                // The JSON literal null parses to a null object, and an Id that is empty or
                // whitespace is rejected before any request is made.
                if (parsed == null || string.IsNullOrWhiteSpace(parsed.Id))
                {
                    _campaignsStatus.Text = "Not saved, the campaign needs an Id.";
                    return;
                }
                // Sends whatever the text parsed to, so a changed Id in the JSON is sent as it
                // stands.
                string result = await CampaignsApi.SaveCampaign(AuthManager.CurentUser.AuthInfo(), parsed);
                // Success is tested as a prefix, so both "ok" and any text beginning with "ok"
                // count. Any other answer is shown in parentheses.
                _campaignsStatus.Text = result.StartsWith("ok") ? "Saved " + (parsed.Name ?? parsed.Id) + "." : "Not saved (" + result + ").";
                // The editor closes only on success. On failure the edited text stays so it can be
                // corrected.
                if (result.StartsWith("ok"))
                {
                    _campaignEditHost.Children.Clear();
                    Reload();
                }
            };
            var delete = SmallButton("Delete", Danger);
            // The request runs only inside the AdminUi.Confirm callback. Its result counts as
            // success only when it is exactly "ok", unlike the prefix test on save. Either way,
            // the editor closes and the list reloads.
            delete.Click += (_, _) => AdminUi.Confirm("DELETE CAMPAIGN", "Delete " + (c.Name ?? c.Id) + "? Player progress on it stops counting. This cannot be undone.", async () =>
            {
                string result = await CampaignsApi.DeleteCampaign(AuthManager.CurentUser.AuthInfo(), c.Id);
                _campaignsStatus.Text = result == "ok" ? "Deleted." : "Not deleted (" + result + ").";
                _campaignEditHost.Children.Clear();
                Reload();
            }, "DELETE");
            var cancel = SmallButton("Cancel", Muted);
            // Discards the editor without sending anything.
            cancel.Click += (_, _) => _campaignEditHost.Children.Clear();
            row.Children.Add(save);
            row.Children.Add(delete);
            row.Children.Add(cancel);
            _campaignEditHost.Children.Add(row);
        }

        /// <summary>
        /// Sends a null campaign to SaveCampaign. The success text assumes that this creates a
        /// disabled campaign called "New campaign". The list reloads whether or not creation
        /// worked.
        /// </summary>
        async void OnNewCampaign(object sender, RoutedEventArgs e)
        {
            string result = await CampaignsApi.SaveCampaign(AuthManager.CurentUser.AuthInfo(), null);
            _campaignsStatus.Text = result.StartsWith("ok") ? "Created a disabled \"New campaign\". Edit it below." : "Not created (" + result + ").";
            Reload();
        }

        FrameworkElement BuildCustomMapsSection()
        {
            var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 8) };
            row.Children.Add(_cmMap);
            var reload = SmallButton("Reload", Text);
            // Fetches the maps again and keeps the current selection when that map still exists.
            reload.Click += async (_, _) => await LoadCustomMaps();
            row.Children.Add(reload);
            // Every change of selection rebuilds the editor below for the newly chosen map.
            _cmMap.SelectionChanged += (_, _) => RenderCustomMap();
            return Stack(row, _cmStatus, _cmHost);
        }

        /// <summary>
        /// On a failed fetch it returns early, leaving the previous _customMaps and dropdown items
        /// in place.
        /// </summary>
        async Task LoadCustomMaps()
        {
            try
            {
                _customMaps = await CustomMapsApi.GetMaps(AuthManager.CurentUser.AuthInfo());
            }
            catch (Exception ex)
            {
                _cmStatus.Text = "Load failed: " + ex.Message;
                return;
            }
            // The selected id is read before Items.Clear, because clearing the items also drops
            // the selection.
            var keep = (_cmMap.SelectedItem as ComboBoxItem)?.Tag as string ?? "";
            _cmMap.Items.Clear();
            // Sorted by SortIndex, then DisplayName. Disabled maps get an "(off) " prefix, and the
            // Tag carries the map id.
            foreach (var m in _customMaps.Values.OrderBy(m => m.SortIndex).ThenBy(m => m.DisplayName))
                _cmMap.Items.Add(new ComboBoxItem { Content = (m.Enabled ? "" : "(off) ") + m.DisplayName + "  ·  " + m.Game + " " + m.Mode, Tag = m.Id });
            _cmStatus.Text = _customMaps.Count == 0 ? "No custom maps." : "";
            // The new items are different objects, so selecting the one with the same id raises
            // SelectionChanged and rebuilds the editor from the freshly loaded map. When the id is
            // gone, the first map is chosen instead.
            var again = _cmMap.Items.OfType<ComboBoxItem>().FirstOrDefault(i => (string)i.Tag == keep);
            if (again != null) _cmMap.SelectedItem = again;
            else if (_cmMap.Items.Count > 0) _cmMap.SelectedIndex = 0;
        }

        /// <summary>
        /// Builds the edit form for the selected map m. Each local helper adds a labelled cell to
        /// the wrap panel and registers a reader under a key in read. The save button pulls every
        /// value back by its key, writes them into m and sends m. The order of the helper calls
        /// fixes the order of the fields on screen.
        /// </summary>
        void RenderCustomMap()
        {
            _cmHost.Children.Clear();
            var item = _cmMap.SelectedItem as ComboBoxItem;
            // Leaves the editor empty when nothing is selected or the Tag id is missing from
            // _customMaps.
            if (item == null || !_customMaps.TryGetValue((string)item.Tag, out var m)) return;

            // every plain editable field of the map, the save button below reads these back
            var read = new Dictionary<string, Func<string>>();
            // The local helpers capture grid and read, so both must be assigned before the first
            // helper call.
            var grid = new WrapPanel { Margin = new Thickness(0, 4, 0, 0) };
            Field2("name", "Display name", m.DisplayName, 300);
            Field2("author", "Author", m.Author, 240);
            Field2("source", "Source link", m.SourceUrl, 300);
            // When the stored value is not among the options, the first option is shown and then
            // saved. For example, a Game value of "X" would display and save as "OBTENO1".
            Choice("game", "Game", m.Game, "OBTENO1", "OBTENO2", "RotWK");
            Choice("mode", "Mode", m.Mode, "coop", "versus", "ffa");
            Choice("metric", "Win metric", m.WinMetric, "completion", "survival", "versus");
            Choice("faction", "Armies (free: map gives units, random, pick, distinct: each once, fixed: per seat; set details on the admin site)", m.FactionRule, "free", "random", "pick", "distinct", "fixed");
            // Numbers are edited as text and turned back into numbers by Num at save time.
            Field2("players", "Players", m.Players.ToString(), 80);
            Field2("min", "Min players", m.MinPlayers.ToString(), 80);
            Field2("max", "Max players", m.MaxPlayers.ToString(), 80);
            Field2("sort", "Sort index", m.SortIndex.ToString(), 80);
            // upload a picture or keep a manually set path
            ImageField("image", "Tile image", m.ImageUrl);
            ImageField("pic", "Loading picture", m.PicUrl);
            Field2("patch", "Patch guid (repair only)", m.PatchGuid, 300);
            Field2("version", "Patch version", m.PatchVersion, 120);
            // engine map id: a dropdown listing what the patch ships, plus free text
            var engine = ComboSelect("engine", "Engine map id (pick a patch map or type one)", m.EngineMapId, 300);
            // ComboSelect registers no reader, so the engine key is added here. Its Text covers
            // both typed ids and picked items, because FillSetupChoices sets each item's search
            // text to its id.
            read["engine"] = () => engine.Text;
            // the map addon, None when the map ships in the patch; a stored guid shows as is until the list loads
            var addon = ComboSelect("addon", "Addon (None if the map ships in the patch)", "", 300);
            // Not editable, so only a listed item can be picked, and the reader takes its Tag.
            addon.IsEditable = false;
            addon.Items.Add(new ComboBoxItem { Content = "None, the map ships in the patch", Tag = "" });
            if (!string.IsNullOrEmpty(m.AddonGuid))
                addon.Items.Add(new ComboBoxItem { Content = m.AddonGuid, Tag = m.AddonGuid });
            // Index 1 is the raw guid item added just above, when a guid is stored.
            addon.SelectedIndex = string.IsNullOrEmpty(m.AddonGuid) ? 0 : 1;
            // The None item's Tag is an empty string, so saving with it clears AddonGuid.
            read["addon"] = () => (addon.SelectedItem as ComboBoxItem)?.Tag as string ?? "";
            // Not awaited, so the form is usable at once. FillSetupChoices fills the two dropdowns
            // when the options arrive and leaves them alone if the request fails.
            _ = FillSetupChoices(m, engine, addon);
            Field2("description", "Description", m.Description, 620);
            // Added after all the field calls, so the grid already holds every cell in call order.
            _cmHost.Children.Add(grid);
            // These checkbox states are read directly by the save handler.
            var enabled = new LabeledCheckbox { Title = "Enabled (players can queue)", IsChecked = m.Enabled, Margin = new Thickness(0, 0, 18, 0) };
            var scoring = new LabeledCheckbox { Title = "Has scoring (leaderboard)", IsChecked = m.HasScoring };
            var toggles = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 10) };
            toggles.Children.Add(enabled);
            toggles.Children.Add(scoring);
            _cmHost.Children.Add(toggles);
            var save = SmallButton("Save map", Win);
            save.HorizontalAlignment = HorizontalAlignment.Left;
            // Writes every field into m, the object held in _customMaps, before the request is
            // sent, then saves only that one map.
            save.Click += async (_, _) =>
            {
                m.DisplayName = read["name"]().Trim();
                m.Author = read["author"]().Trim();
                m.SourceUrl = read["source"]().Trim();
                m.Game = read["game"]();
                m.Mode = read["mode"]();
                m.WinMetric = read["metric"]();
                m.FactionRule = read["faction"]();
                // Num keeps the previous number when the text does not parse.
                m.Players = Num("players", m.Players);
                m.MinPlayers = Num("min", m.MinPlayers);
                m.MaxPlayers = Num("max", m.MaxPlayers);
                m.SortIndex = Num("sort", m.SortIndex);
                m.ImageUrl = read["image"]().Trim();
                m.PicUrl = read["pic"]().Trim();
                m.PatchGuid = read["patch"]().Trim();
                m.PatchVersion = read["version"]().Trim();
                m.EngineMapId = read["engine"]().Trim();
                // Every text field except Description is trimmed.
                m.AddonGuid = read["addon"]().Trim();
                m.Description = read["description"]();
                m.Enabled = enabled.IsChecked;
                m.HasScoring = scoring.IsChecked;
                try
                {
                    // An empty result string means success. The status is set after
                    // LoadCustomMaps, because that reload writes _cmStatus itself and would
                    // otherwise overwrite the message.
                    string result = await CustomMapsApi.SaveMaps(AuthManager.CurentUser.AuthInfo(), new List<Shared.Data.CustomMaps.CustomMap> { m });
                    await LoadCustomMaps();
                    _cmStatus.Text = result == "" ? "Saved " + m.DisplayName + "." : "Not saved. " + result;
                }
                catch (Exception ex)
                {
                    _cmStatus.Text = "Not saved: " + ex.Message;
                }
            };
            _cmHost.Children.Add(save);
            // Not awaited. The leaderboard block is appended below the save button and filled when
            // the data arrives.
            _ = LoadCustomMapLeaderboard(m);

            // a number field read back, the old value stays when the text is not a number
            int Num(string key, int fallback)
            {
                return int.TryParse(read[key]().Trim(), out var v) ? v : fallback;
            }
            // a plain text field, the read-back closure keeps the key so the save button reads every field by its key
            void Field2(string key, string label, string value, double width = 240)
            {
                var box = new TextBox { Text = value ?? "", Width = width, Background = Line, Foreground = Text, BorderBrush = Line, Padding = new Thickness(6) };
                var cell = new StackPanel { Margin = new Thickness(0, 0, 12, 10) };
                cell.Children.Add(new TextBlock { Text = label, Foreground = Muted, FontSize = 11, Margin = new Thickness(0, 0, 0, 3) });
                cell.Children.Add(box);
                grid.Children.Add(cell);
                // The closure reads the box's text at save time, not the value it had when the
                // form was built.
                read[key] = () => box.Text;
            }
            // same, but also shows the file picker to pick and upload a picture
            void ImageField(string key, string label, string value)
            {
                var box = new TextBox { Text = value ?? "", Width = 300, Background = Line, Foreground = Text, BorderBrush = Line, Padding = new Thickness(6) };
                var pick = SmallButton("Upload", Text);
                var note = new TextBlock { Foreground = Muted, FontSize = 11, Margin = new Thickness(6, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
                pick.Click += async (_, _) =>
                {
                    var dlg = new Microsoft.Win32.OpenFileDialog { Filter = "Images|*.png;*.jpg;*.jpeg;*.webp" };
                    // ShowDialog returns a nullable bool, and only an explicit true continues.
                    if (dlg.ShowDialog() != true) return;
                    var info = new FileInfo(dlg.FileName);
                    // The limit is 4 × 1024 × 1024 = 4,194,304 bytes and is checked from file info
                    // before the file is read.
                    if (info.Length > 4L * 1024 * 1024) { note.Text = "Too large, 4 MB at most."; note.Foreground = Danger; return; }
                    note.Text = "Uploading..."; note.Foreground = Muted;
                    try
                    {
                        var bytes = await File.ReadAllBytesAsync(dlg.FileName);
                        // The extension is sent without its dot and in lower case; for example,
                        // "Shot.PNG" becomes "png".
                        string ext = Path.GetExtension(dlg.FileName).TrimStart('.').ToLowerInvariant();
                        var (path, error) = await CustomMapsApi.UploadImage(AuthManager.CurentUser.AuthInfo(), ext, bytes);
                        // A null path means the upload failed, and an empty error is shown as "no
                        // answer".
                        if (path == null) { note.Text = "Upload failed: " + (error == "" ? "no answer" : error); note.Foreground = Danger; return; }
                        box.Text = path;
                        note.Text = "Uploaded. Save map to keep it."; note.Foreground = Win;
                    }
                    catch (Exception ex)
                    {
                        note.Text = "Upload failed: " + ex.Message; note.Foreground = Danger;
                    }
                };
                var row = new StackPanel { Orientation = Orientation.Horizontal };
                row.Children.Add(box);
                row.Children.Add(pick);
                row.Children.Add(note);
                var cell = new StackPanel { Margin = new Thickness(0, 0, 12, 10) };
                cell.Children.Add(new TextBlock { Text = label, Foreground = Muted, FontSize = 11, Margin = new Thickness(0, 0, 0, 3) });
                cell.Children.Add(row);
                grid.Children.Add(cell);
                read[key] = () => box.Text;
            }
            // A fixed list of string options, with a reader that returns the first option when
            // nothing is selected.
            void Choice(string key, string label, string value, params string[] options)
            {
                var box = new ComboBox { Width = 160 };
                foreach (var o in options) box.Items.Add(o);
                box.SelectedItem = options.Contains(value) ? value : options[0];
                var cell = new StackPanel { Margin = new Thickness(0, 0, 12, 10) };
                cell.Children.Add(new TextBlock { Text = label, Foreground = Muted, FontSize = 11, Margin = new Thickness(0, 0, 0, 3) });
                cell.Children.Add(box);
                grid.Children.Add(cell);
                read[key] = () => box.SelectedItem as string ?? options[0];
            }
            // an editable dropdown, free text still allowed
            ComboBox ComboSelect(string key, string label, string value, double width)
            {
                // Free text is allowed. The caller must register its own reader for the returned
                // box.
                var box = new ComboBox { Width = width, IsEditable = true, Text = value ?? "" };
                var cell = new StackPanel { Margin = new Thickness(0, 0, 12, 10) };
                cell.Children.Add(new TextBlock { Text = label, Foreground = Muted, FontSize = 11, Margin = new Thickness(0, 0, 0, 3) });
                cell.Children.Add(box);
                grid.Children.Add(cell);
                return box;
            }
        }

        // fills the engine map and addon dropdowns from the setup options of the map's patch
        static async Task FillSetupChoices(Shared.Data.CustomMaps.CustomMap m, ComboBox engine, ComboBox addon)
        {
            CustomMapSetupOptions opts;
            try
            {
                opts = await CustomMapsApi.GetSetupOptions(AuthManager.CurentUser.AuthInfo(), m.PatchGuid + ":" + m.PatchVersion);
            }
            catch
            {
                return;
            }
            // The typed or stored text is saved before items are added and restored afterwards, so
            // the engine box keeps showing the map's current id.
            string wanted = engine.Text;
            // populate the engine id dropdown from the patch's maps table
            foreach (var pm in opts.PatchMaps)
            {
                // The label shows only the id when the name equals it, and otherwise shows the
                // name followed by the id.
                var it = new ComboBoxItem { Content = pm.Name == pm.Id ? pm.Id : pm.Name + "  ·  " + pm.Id, Tag = pm.Id };
                // Makes picking this item put the bare id into the editable text, which is what
                // the engine reader saves.
                TextSearch.SetText(it, pm.Id);
                engine.Items.Add(it);
            }
            engine.Text = wanted;
            // this map's patch key, for ranking the addons made for this patch to the top
            string patchKey = m.PatchGuid + ":" + m.PatchVersion;
            string current = m.AddonGuid ?? "";
            // Rebuilds the addon list from scratch, replacing the raw-guid placeholder added by
            // RenderCustomMap.
            addon.Items.Clear();
            addon.Items.Add(new ComboBoxItem { Content = "None, the map ships in the patch", Tag = "" });
            // Ordering by a descending bool puts addons that depend on this patch first, then
            // sorts by Name. Addons for other patches are labelled as such.
            foreach (var pm in opts.Addons.OrderByDescending(Matches).ThenBy(a => a.Name))
                addon.Items.Add(new ComboBoxItem { Content = pm.Name + (Matches(pm) ? "" : " (other patch)") + "  ·  " + pm.Guid, Tag = pm.Guid });
            // A stored guid that is not among the options is kept as an "Unknown addon" item, so
            // the current selection still exists to be saved.
            if (current != "" && !opts.Addons.Any(a => a.Guid == current))
                addon.Items.Add(new ComboBoxItem { Content = "Unknown addon  ·  " + current, Tag = current });
            // Falls back to the None item at index 0 when no Tag equals the stored guid.
            addon.SelectedItem = addon.Items.OfType<ComboBoxItem>().FirstOrDefault(i => (string)i.Tag == current) ?? addon.Items[0];

            // An addon counts as made for this patch when its Dependencies contain the full key or
            // the bare guid. For example, with key "g:2", dependencies of "g:2" or "g" match but
            // "g:1" does not.
            bool Matches(CustomMapAddonOption a) => a.Dependencies.Contains(patchKey) || a.Dependencies.Contains(m.PatchGuid ?? "");
        }

        /// <summary>
        /// Adds the board to _cmHost at once, then fills it. Versus maps show a win/loss record;
        /// other maps show timed entries, each with a delete button.
        /// </summary>
        async Task LoadCustomMapLeaderboard(Shared.Data.CustomMaps.CustomMap m)
        {
            var board = new StackPanel { Margin = new Thickness(0, 14, 0, 0) };
            board.Children.Add(new TextBlock { Text = "LEADERBOARD", Foreground = Muted, FontSize = 11, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 6) });
            _cmHost.Children.Add(board);
            try
            {
                // Only the exact string "versus" takes this branch.
                if (m.WinMetric == "versus")
                {
                    // versus maps have no timed victory, the leaderboard is the win/loss record
                    var record = await CustomMapsApi.GetVersusRecord(AuthManager.CurentUser.AuthInfo(), m.Id);
                    if (record.Count == 0) board.Children.Add(new TextBlock { Text = "No games recorded.", Foreground = Muted, FontSize = 12 });
                    foreach (var r in record)
                        board.Children.Add(new TextBlock { Text = $"{r.Rank}.  {r.DisplayName}   {r.Wins} W / {r.Losses} L", Foreground = Text, FontSize = 13, Margin = new Thickness(0, 2, 0, 2) });
                    return;
                }
                var list = await CustomMapsApi.GetLeaderboard(AuthManager.CurentUser.AuthInfo(), m.Id);
                if (list.Count == 0) board.Children.Add(new TextBlock { Text = "No times recorded.", Foreground = Muted, FontSize = 12 });
                foreach (var e in list)
                {
                    var row = new DockPanel { Margin = new Thickness(0, 2, 0, 2) };
                    var del = SmallButton("Delete", Danger);
                    // The member ids are materialised once per entry, so the delete closure sends
                    // this entry's team.
                    var members = e.MemberUuids.ToList();
                    var names = string.Join(" & ", e.MemberNames);
                    // Deleting by map id and member list runs only after AdminUi.Confirm. The
                    // whole editor is then rebuilt from the stored map object, so field text that
                    // was typed but not saved is replaced.
                    del.Click += (_, _) => AdminUi.Confirm("DELETE TIME", "Delete the time of " + names + "?", async () =>
                    {
                        string result = await CustomMapsApi.DeleteLeaderboardTeam(AuthManager.CurentUser.AuthInfo(), m.Id, members);
                        _cmStatus.Text = result == "ok" ? "Time deleted." : "Not deleted (" + result + ").";
                        RenderCustomMap();
                    }, "DELETE");
                    DockPanel.SetDock(del, Dock.Right);
                    row.Children.Add(del);
                    // FmtTime turns the best time in milliseconds into m:ss.fff.
                    row.Children.Add(new TextBlock { Text = $"{e.Rank}.  {names}   {FmtTime(e.BestTimeMs)}", Foreground = Text, FontSize = 13, VerticalAlignment = VerticalAlignment.Center });
                    board.Children.Add(row);
                }
            }
            catch (Exception ex)
            {
                // Errors are shown inside the board, not in the section status.
                board.Children.Add(new TextBlock { Text = "Could not load: " + ex.Message, Foreground = Danger, FontSize = 12 });
            }
        }

        FrameworkElement BuildPlayerSection()
        {
            var search = SmallButton("Search", Win);
            // The button and the Enter key in the search box both run the same search.
            search.Click += async (_, _) => await DoSearch();
            _playerSearch.KeyDown += async (_, e) => { if (e.Key == System.Windows.Input.Key.Enter) await DoSearch(); };
            var row = new DockPanel { Margin = new Thickness(0, 0, 0, 8) };
            DockPanel.SetDock(search, Dock.Right);
            row.Children.Add(search);
            row.Children.Add(_playerSearch);
            return Stack(row, _playerResults, _playerStatus, _progressHost);
        }

        /// <summary>
        /// Clears earlier results, the progress view and the status before anything else, so an
        /// empty query simply leaves the section blank.
        /// </summary>
        async Task DoSearch()
        {
            _playerResults.Children.Clear();
            _progressHost.Children.Clear();
            _playerStatus.Text = "";
            var q = _playerSearch.Text.Trim();
            if (q.Length == 0) return;
            try
            {
                var hits = await CustomGamesDatabase.SearchPlayers(q);
                if (hits.Count == 0)
                {
                    _playerStatus.Text = "No players match.";
                    return;
                }
                // Shows at most 20 matches, in the order the search returns them.
                foreach (var hit in hits.Take(20))
                {
                    var b = new Button
                    {
                        Content = hit.DisplayName,
                        HorizontalAlignment = HorizontalAlignment.Left,
                        Margin = new Thickness(0, 2, 0, 2),
                        Padding = new Thickness(6, 3, 6, 3),
                        Background = Brushes.Transparent,
                        Foreground = new SolidColorBrush(Color.FromRgb(0xD4, 0xA5, 0x74)),
                        BorderThickness = new Thickness(0),
                        Cursor = System.Windows.Input.Cursors.Hand
                    };
                    // Selecting a hit stores its id and name, then loads that player's progress
                    // below the results.
                    b.Click += async (_, _) =>
                    {
                        _selectedUuid = hit.Uuid;
                        _selectedName = hit.DisplayName;
                        await LoadProgress();
                    };
                    _playerResults.Children.Add(b);
                }
            }
            catch (Exception ex)
            {
                _playerStatus.Text = "Search failed: " + ex.Message;
            }
        }

        /// <summary>
        /// Draws one block for each campaign in _campaigns, in SortIndex order. Progress records
        /// for campaign ids not in _campaigns are not shown. Every action in a block finishes by
        /// calling LoadProgress again, which redraws everything from the stored data.
        /// </summary>
        async Task LoadProgress()
        {
            _progressHost.Children.Clear();
            if (_selectedUuid.Length == 0) return;
            try
            {
                var hit = await CustomGamesDatabase.GetPlayerProgress(_selectedUuid);
                _progressHost.Children.Add(Divider());
                // Shows the uuid as the heading when the display name is empty.
                _progressHost.Children.Add(new TextBlock { Text = hit.DisplayName.Length > 0 ? hit.DisplayName : _selectedUuid, Foreground = Text, FontSize = 15, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 8, 0, 0) });
                _progressHost.Children.Add(new TextBlock { Text = _selectedUuid, Foreground = Muted, FontSize = 11, FontFamily = new FontFamily("Consolas"), Margin = new Thickness(0, 0, 0, 8) });

                foreach (var c in _campaigns.Values.OrderBy(x => x.SortIndex))
                {
                    // p is null when the player has no record for this campaign. The unlock index
                    // then shows 0 and every map shows as not done.
                    var p = hit.Progress.FirstOrDefault(x => x.CampaignId == c.Id);
                    _progressHost.Children.Add(new TextBlock { Text = c.Name ?? c.Id, Foreground = Text, FontSize = 13, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 10, 0, 4) });

                    var idx = new TextBox { Text = (p?.UnlockedMapIndex ?? 0).ToString(), Width = 56, Margin = new Thickness(0, 0, 6, 0), Background = Line, Foreground = Text, BorderBrush = Line };
                    var set = SmallButton("Set unlock", Win);
                    var campForIdx = c;
                    set.Click += async (_, _) =>
                    {
                        // Text that is not an integer is ignored without a message.
                        if (int.TryParse(idx.Text.Trim(), out var v))
                        {
                            try { await CustomGamesDatabase.SetUnlockIndex(_selectedUuid, campForIdx.Id, v); await LoadProgress(); }
                            catch (Exception ex) { _playerStatus.Text = ex.Message; }
                        }
                    };
                    var reset = SmallButton("Reset campaign", Danger);
                    reset.Click += async (_, _) =>
                    {
                        // The reset runs only on Yes.
                        if (MessageBox.Show("Reset ALL progress for " + campForIdx.Name + " for this player?", "Confirm", MessageBoxButton.YesNo) == MessageBoxResult.Yes)
                        {
                            try { await CustomGamesDatabase.ResetProgress(_selectedUuid, campForIdx.Id); await LoadProgress(); }
                            catch (Exception ex) { _playerStatus.Text = ex.Message; }
                        }
                    };
                    var srow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 4) };
                    srow.Children.Add(new TextBlock { Text = "Unlocked index", Foreground = Muted, FontSize = 12, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 6, 0) });
                    srow.Children.Add(idx);
                    srow.Children.Add(set);
                    srow.Children.Add(reset);
                    _progressHost.Children.Add(srow);

                    if (c.Maps != null)
                    {
                        foreach (var m in c.Maps.OrderBy(x => x.OrderIndex))
                        {
                            CampaignMapResult perMap = null;
                            // perMap stays null when there is no progress record or no entry for
                            // this map id.
                            if (p != null) p.PerMap.TryGetValue(m.MapId, out perMap);
                            // A map counts as done only when a result exists and its Completed
                            // flag is set.
                            bool done = perMap != null && perMap.Completed;
                            var mrow = new DockPanel { Margin = new Thickness(0, 3, 0, 3) };
                            var timeBox = new TextBox { Width = 76, Background = Line, Foreground = Text, BorderBrush = Line, Margin = new Thickness(0, 0, 6, 0), ToolTip = "time ms (optional)" };
                            // The button shows the inverse action, and a click sends !done: Award
                            // when not done, Revoke when done.
                            var awardUndo = SmallButton(done ? "Revoke" : "Award", done ? Danger : Win);
                            var campRef = c;
                            var mapRef = m;
                            awardUndo.Click += async (_, _) =>
                            {
                                // The time is optional. An empty or invalid box sends 0, while
                                // "83500", for example, sends 83500 ms.
                                long t = long.TryParse(timeBox.Text.Trim(), out var tv) ? tv : 0;
                                try { await CustomGamesDatabase.AwardCompletion(_selectedUuid, campRef.Id, mapRef.MapId, !done, t); await LoadProgress(); }
                                catch (Exception ex) { _playerStatus.Text = ex.Message; }
                            };
                            var tail = new StackPanel { Orientation = Orientation.Horizontal };
                            tail.Children.Add(timeBox);
                            tail.Children.Add(awardUndo);
                            DockPanel.SetDock(tail, Dock.Right);
                            mrow.Children.Add(tail);
                            var label = new TextBlock { Foreground = Text, FontSize = 12, VerticalAlignment = VerticalAlignment.Center };
                            label.Inlines.Add(new Run($"{m.OrderIndex}. {m.DisplayName ?? m.MapId}  "));
                            // A best time of zero or less prints nothing after "done".
                            label.Inlines.Add(new Run(done ? "done " + (perMap.BestTimeMs > 0 ? FmtTime(perMap.BestTimeMs) : "") : "not done") { Foreground = done ? Win : Muted });
                            mrow.Children.Add(label);
                            _progressHost.Children.Add(Divider());
                            _progressHost.Children.Add(mrow);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                _playerStatus.Text = "Load failed: " + ex.Message;
            }
        }

        FrameworkElement BuildLeaderboardSection()
        {
            // Each campaign change repopulates the mission dropdown for that campaign.
            _lbCampaign.SelectionChanged += (_, _) => PopulateLeaderboardMaps();
            var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 8) };
            var load = SmallButton("Load", Win);
            load.Click += async (_, _) => await LoadLeaderboard();
            row.Children.Add(_lbCampaign);
            row.Children.Add(_lbMap);
            row.Children.Add(load);
            return Stack(row, _lbStatus, _lbHost);
        }

        /// <summary>
        /// Rebuilt on each Reload. Selecting index 0 raises SelectionChanged, which fills the
        /// mission list.
        /// </summary>
        void PopulateLeaderboardCampaigns()
        {
            _lbCampaign.Items.Clear();
            foreach (var c in _campaigns.Values.OrderBy(x => x.SortIndex))
                _lbCampaign.Items.Add(new ComboBoxItem { Content = c.Name ?? c.Id, Tag = c.Id });
            if (_lbCampaign.Items.Count > 0) _lbCampaign.SelectedIndex = 0;
        }

        /// <summary>
        /// Looks the campaign up by its Tag id. A missing campaign or a null Maps leaves the
        /// mission list empty with nothing selected.
        /// </summary>
        void PopulateLeaderboardMaps()
        {
            _lbMap.Items.Clear();
            var sel = _lbCampaign.SelectedItem as ComboBoxItem;
            if (sel != null && _campaigns.TryGetValue((string)sel.Tag, out var c) && c.Maps != null)
            {
                foreach (var m in c.Maps.OrderBy(x => x.OrderIndex))
                    _lbMap.Items.Add(new ComboBoxItem { Content = $"{m.OrderIndex}. " + (m.DisplayName ?? m.MapId), Tag = m.MapId });
            }
            if (_lbMap.Items.Count > 0) _lbMap.SelectedIndex = 0;
        }

        /// <summary>
        /// Reads both ids from the dropdown Tags and returns when either is empty. The per-row
        /// closures capture these ids, so Set and Delete act on the mission that was loaded even if
        /// the dropdowns change afterwards.
        /// </summary>
        async Task LoadLeaderboard()
        {
            _lbHost.Children.Clear();
            _lbStatus.Text = "";
            var campaignId = (_lbCampaign.SelectedItem as ComboBoxItem)?.Tag as string ?? "";
            var mapId = (_lbMap.SelectedItem as ComboBoxItem)?.Tag as string ?? "";
            if (campaignId.Length == 0 || mapId.Length == 0) return;
            try
            {
                var rows = await CustomGamesDatabase.GetLeaderboard(campaignId, mapId);
                if (rows.Count == 0)
                {
                    _lbStatus.Text = "No entries for this mission.";
                    return;
                }
                foreach (var r in rows)
                {
                    // each entry shows both teammates; set and delete address the entry by the player id pair
                    var row = new DockPanel { Margin = new Thickness(0, 3, 0, 3) };
                    var timeBox = new TextBox { Width = 76, Background = Line, Foreground = Text, BorderBrush = Line, Margin = new Thickness(0, 0, 6, 0), ToolTip = "new time ms" };
                    var set = SmallButton("Set", Win);
                    set.Click += async (_, _) =>
                    {
                        // Only a positive whole number of milliseconds is sent. Anything else does
                        // nothing.
                        if (!long.TryParse(timeBox.Text.Trim(), out var t) || t <= 0) return;
                        try { await CustomGamesDatabase.SetLeaderboardTime(campaignId, mapId, r.Player1Uuid, r.Player2Uuid, t, 0); await LoadLeaderboard(); }
                        catch (Exception ex) { _lbStatus.Text = ex.Message; }
                    };
                    var del = SmallButton("Delete", Danger);
                    del.Click += async (_, _) =>
                    {
                        if (MessageBox.Show("Delete this leaderboard entry?", "Confirm", MessageBoxButton.YesNo) == MessageBoxResult.Yes)
                        {
                            // The delete runs only on Yes. The entry is found by the campaign, the
                            // mission and both player ids.
                            try { await CustomGamesDatabase.DeleteLeaderboardEntry(campaignId, mapId, r.Player1Uuid, r.Player2Uuid); await LoadLeaderboard(); }
                            catch (Exception ex) { _lbStatus.Text = ex.Message; }
                        }
                    };
                    var tail = new StackPanel { Orientation = Orientation.Horizontal };
                    tail.Children.Add(timeBox);
                    tail.Children.Add(set);
                    tail.Children.Add(del);
                    DockPanel.SetDock(tail, Dock.Right);
                    row.Children.Add(tail);
                    row.Children.Add(new TextBlock { Text = $"#{r.Rank}  {r.Player1Name} + {r.Player2Name}   {FmtTime(r.BestTimeMs)}", Foreground = Text, FontSize = 12, VerticalAlignment = VerticalAlignment.Center });
                    _lbHost.Children.Add(Divider());
                    _lbHost.Children.Add(row);
                }
            }
            catch (Exception ex)
            {
                _lbStatus.Text = "Load failed: " + ex.Message;
            }
        }

        // helpers

        static StackPanel Stack(params UIElement[] children)
        {
            // Stacks the given elements vertically in the order they are passed.
            var s = new StackPanel();
            foreach (var c in children) s.Children.Add(c);
            return s;
        }

        static Border Section(string title, FrameworkElement content)
        {
            var inner = new StackPanel();
            inner.Children.Add(new TextBlock { Text = title.ToUpper(), Foreground = Muted, FontSize = 12, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 8) });
            inner.Children.Add(content);
            return new Border { Background = Bg, BorderBrush = Line, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(8), Padding = new Thickness(16), Margin = new Thickness(0, 0, 0, 16), Child = inner };
        }

        /// <summary>
        /// A one-pixel rule placed above each list row.
        /// </summary>
        static Border Divider() => new Border { Height = 1, Background = Line, Margin = new Thickness(0, 0, 0, 0) };

        static TextBox Field(string placeholder)
        {
            // The placeholder is only a tooltip; the box itself starts empty.
            return new TextBox { MinWidth = 220, Background = Line, Foreground = Text, BorderBrush = Line, Padding = new Thickness(6), ToolTip = placeholder };
        }

        static Button SmallButton(string label, Brush fg)
        {
            // The left margin of 4 spaces out buttons that sit side by side in a row.
            return new Button { Content = label, Foreground = fg, Background = new SolidColorBrush(Color.FromRgb(0x38,0x38,0x38)), BorderBrush = Line, BorderThickness = new Thickness(1), Padding = new Thickness(8, 4, 8, 4), Margin = new Thickness(4, 0, 0, 0), FontSize = 12, Cursor = System.Windows.Input.Cursors.Hand };
        }

        static string FmtTime(long ms)
        {
            // Zero or negative times print as "-".
            if (ms <= 0) return "-";
            var t = ms / 1000;
            // Formats the time as minutes:seconds.milliseconds, and minutes are never carried into
            // hours. For example, 83500 gives t = 83 and "1:23.500", while 3723045 gives
            // "62:03.045".
            return $"{t / 60}:{t % 60:D2}.{ms % 1000:D3}";
        }
    }
}
