using QuabeVio.MissionControl.Database;
using QuabeVio.MissionControl.Elements;
using QuabeVio.MissionControl.Reflection;
using QuabeVio.Shared.Data.Arenas;
using QuabeVio.Shared.Data.Arenas.Quickmatch;
using QuabeVio.Shared.Data.Games;
using QuabeVio.SharedUi.Elements;
using QuabeVio.SharedUi.Elements.BuiltInPopups;
using QuabeVio.SharedUi.Elements.Tabs;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace QuabeVio.MissionControl.Pages.SubPages
{
    public partial class ArenasPage : UserControl
    {
        bool _editorReady;
        bool _refreshQueued;
        string _openArenaId = "";

        // One unsaved-changes model, shared by every tab.
        // ArenaDatabase.Arenas and .ArenaCategories hold the "saved" snapshot our edits apply to. _openedAs is the same shape, per arena: what was on disk when this instance opened the arena, set on first open and cleared on save. ServerArenas/ServerCategories are what the server has right now.
        static Dictionary<string, string> _openedAs => ArenaDatabase.OpenedAs;

        public ArenasPage()
        {
            InitializeComponent();
            ReflectionManager.Ensure();

            foreach (ArenaCategory arenaCategory in ArenaDatabase.ArenaCategories.Values) AddCategory(arenaCategory);

            // Only a "*" edit permission allows creating categories. Without it the button stays
            // visible but dimmed and ignores clicks.
            createArenaCategoryButton.Opacity = Logic.AuthManager.CurentUser.ArenaEditPermissions.Contains("*") ? 1 : .4;
            createArenaCategoryButton.IsHitTestVisible = Logic.AuthManager.CurentUser.ArenaEditPermissions.Contains("*");

            // Editing happens on controls inside the editor, so without this the save bar would only ever update when the selection changes.
            AddHandler(TextBoxBase.TextChangedEvent, new RoutedEventHandler(OnAnyEdit), true);
            AddHandler(ToggleButton.CheckedEvent, new RoutedEventHandler(OnAnyEdit), true);
            AddHandler(ToggleButton.UncheckedEvent, new RoutedEventHandler(OnAnyEdit), true);
            AddHandler(Selector.SelectionChangedEvent, new RoutedEventHandler(OnAnyEdit), true);
            AddHandler(ButtonBase.ClickEvent, new RoutedEventHandler(OnAnyEdit), true);
            // Mouse-up and key-up are also caught, so edits that raise none of the events above
            // still refresh the bar. The handled-events flag makes these fire even when an inner
            // control already handled the event.
            AddHandler(UIElement.PreviewMouseUpEvent, new RoutedEventHandler(OnAnyEdit), true);
            AddHandler(UIElement.KeyUpEvent, new RoutedEventHandler(OnAnyEdit), true);

            RefreshSaveBar();
        }

        void OnArenaEditorReady(object sender, bool freshLoad)
        {
            _editorReady = true;
            // The baseline is written only on a fresh load and only if none exists yet, so
            // reopening an arena keeps the first snapshot taken in this instance. Edits made
            // before switching away still count as edits when it is opened again.
            if (freshLoad && !_openedAs.ContainsKey(_openArenaId)) _openedAs[_openArenaId] = JsonConvert.SerializeObject(arenaInfoEditor.FieldValue);
            QueueRefresh();
        }

        void OnAnyEdit(object sender, RoutedEventArgs e) => QueueRefresh();

        // Redraw once, at background priority, after the edit has landed.
        void QueueRefresh()
        {
            // Many routed events fire per keystroke or click; this collapses them into a single
            // pending redraw.
            if (_refreshQueued) return;
            _refreshQueued = true;
            Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, (Action)(() =>
            {
                // The flag is cleared before the redraw, so an edit raised during the redraw
                // queues one more pass instead of being dropped.
                _refreshQueued = false;
                RefreshSaveBar();
            }));
        }

        // What the list would look like if saved now: the local list, with whatever is open applied on top.
        List<ArenaInfo> CurrentArenas()
        {
            List<ArenaInfo> list = new List<ArenaInfo>(ArenaDatabase.Arenas);
            // FieldValue is only trusted once the editor has reported ready for the arena
            // currently open. Until then it may still hold the previously opened arena.
            if (_editorReady && options.Visibility == Visibility.Visible)
            {
                int open = list.FindIndex(x => x.Id == _openArenaId);
                if (open >= 0) list[open] = arenaInfoEditor.FieldValue;
            }
            return list;
        }

        // Categories are the same list everywhere, so this reads the headers instead of asking an editor.
        Dictionary<string, ArenaCategory> CurrentCategories()
        {
            return arenaCategories.Children.OfType<CategoryHeader>()
                .Select(x => x.GetData<ArenaCategory>())
                .ToDictionary(x => x.Id, x => x);
        }

        // True when this arena differs from what it was opened as. The raw string from load time is kept for the compare.
        bool ArenaEdited(ArenaInfo current)
        {
            string now = JsonConvert.SerializeObject(current);
            if (_openedAs.TryGetValue(current.Id, out string loadedAs)) return now != loadedAs;

            // Not opened here, so it counts as edited when it is new or differs from the server.
            ArenaInfo wasOnServer = ArenaDatabase.ServerArenas.FirstOrDefault(x => x.Id == current.Id);
            // An id mismatch means no server arena carries this id, so the arena is new and always
            // counts as edited.
            return wasOnServer.Id != current.Id || now != JsonConvert.SerializeObject(wasOnServer);
        }

        // What would happen on save, for the bar AND for the restart confirmation.
        (bool edited, bool restart, List<string> messages) DescribeChanges()
        {
            List<ArenaInfo> current = CurrentArenas();
            List<string> restartLines = new List<string>();
            List<string> liveLines = new List<string>();

            // A deletion is always destructive.
            HashSet<string> currentIds = new HashSet<string>(current.Select(x => x.Id));
            foreach (ArenaInfo gone in ArenaDatabase.ServerArenas.Where(x => !currentIds.Contains(x.Id)))
            {
                restartLines.Add((string.IsNullOrEmpty(gone.Name) ? "An arena" : gone.Name) + " is deleted. Players inside go back to the arena list and running games end.");
            }

            foreach (ArenaInfo arena in current)
            {
                if (!ArenaEdited(arena)) continue;

                ArenaInfo wasOnServer = ArenaDatabase.ServerArenas.FirstOrDefault(x => x.Id == arena.Id);
                if (wasOnServer.Id != arena.Id)
                {
                    liveLines.Add((string.IsNullOrEmpty(arena.Name) ? "A new arena" : arena.Name) + " is created.");
                    continue;
                }

                ArenaChangeImpact impact = ArenaChangeImpact.Compare(wasOnServer, arena);
                if (!impact.Changed) continue;

                if (impact.NeedsRestart)
                {
                    restartLines.Add(impact.Summary(arena.Name));
                    continue;
                }

                // Live-safe against what the server has. The line describes the change against what
                // this arena was opened as, when that shows a change, so it names what was edited here.
                ArenaChangeImpact toOpen = _openedAs.TryGetValue(arena.Id, out string openedAs) ? ArenaChangeImpact.Compare(JsonConvert.DeserializeObject<ArenaInfo>(openedAs), arena) : impact;
                // Prefer the compare against the opened-as baseline when it shows a change. If the
                // edits here cancelled out but the arena still differs from the server, fall back
                // to the server compare so the line is not empty.
                liveLines.Add((toOpen.Changed ? toOpen : impact).Summary(arena.Name));
            }

            // Reordering alone is live-safe. Only ids on both sides are compared, so adds and deletes do not count as a reorder.
            HashSet<string> savedIds = new HashSet<string>(ArenaDatabase.ServerArenas.Select(x => x.Id));
            // Both sequences are filtered to ids present on both sides. Example: server A,B,C and
            // current B,A,D compare as B,A against A,B, so this is a reorder; server A,B,C and
            // current A,C compare as A,C against A,C, so it is not.
            bool orderChanged = !current.Select(x => x.Id).Where(savedIds.Contains).SequenceEqual(ArenaDatabase.ServerArenas.Select(x => x.Id).Where(currentIds.Contains));
            if (orderChanged) liveLines.Add("Arena order changed. Nobody is kicked.");

            if (JsonConvert.SerializeObject(CurrentCategories()) != JsonConvert.SerializeObject(ArenaDatabase.ServerCategories))
            {
                // Categories are cosmetic, so a change to them is live-safe.
                liveLines.Add("Arena categories changed. Nobody is kicked.");
            }

            List<string> all = restartLines.Concat(liveLines).ToList();
            return (all.Count > 0, restartLines.Count > 0, all);
        }

        void RefreshSaveBar()
        {
            (bool edited, bool restart, List<string> messages) = DescribeChanges();

            saveBar.Visibility = edited ? Visibility.Visible : Visibility.Collapsed;
            if (!edited) return;

            // One headline instead of a confirmation box, because a setting that applies live should not look like something is about to break.
            saveBarTitle.Text = restart ? "Unsaved changes · saving restarts an arena" : "Unsaved changes · applied live, nobody is kicked";
            saveBarRail.SetResourceReference(Border.BackgroundProperty, restart ? "GoldBrush" : "MossBrush");

            // The reasons under the headline, capped so a sweeping edit does not push the buttons off the screen.
            const int max = 3;
            saveBarImpact.Text = string.Join("\n", messages.Take(max)) + (messages.Count > max ? "\n...and " + (messages.Count - max) + " more." : "");
        }

        // Close without saving. Anything already written back to a category header is thrown away.
        void OnDiscard(object sender, RoutedEventArgs e)
        {
            PopupVisualizer.ShowPopup(new ConfirmPopup("DISCARD CHANGES", "Throw away every unsaved arena change and go back to what the server has?", "CONFIRM", "CANCEL"), _ =>
            {
                ArenaDatabase.DiscardLocalChanges();
                // All baselines are dropped along with the local edits, so nothing still compares
                // against discarded state.
                _openedAs.Clear();
                _openArenaId = "";
                _editorReady = false;
                options.Visibility = Visibility.Hidden;
                categoryOptions.Visibility = Visibility.Hidden;

                // Headers hold their own copy of each category, so they are rebuilt from the
                // restored data.
                arenaCategories.Children.Clear();
                foreach (ArenaCategory arenaCategory in ArenaDatabase.ArenaCategories.Values) AddCategory(arenaCategory);
                RefreshSaveBar();
            });
        }

        void OnUnload(object sender, RoutedEventArgs e)
        {
            // Put whatever is open back into the list when the tab closes, so switching tabs
            // never throws edits away.
            foreach (VirtualList list in arenaCategories.Children.OfType<VirtualList>().Where(x => x.SelectedEntryIndex != -1))
            {
                // SelectedEntryIndex indexes the whole Arenas list, not the category's filtered
                // view, because every list counts all arenas and only filters what it shows.
                ArenaDatabase.Arenas[list.SelectedEntryIndex] = arenaInfoEditor.FieldValue;
            }
        }

        void AddCategory(ArenaCategory category)
        {
            // Arenas outside the user's settings scope are listed but disabled.
            List<string> settingsScope = Logic.AuthManager.CurentUser.ArenaSettingsEditableScope();
            bool settingsWildcard = settingsScope.Contains("*");
            bool fullWildcard = Logic.AuthManager.CurentUser.ArenaEditPermissions.Contains("*");

            VirtualList categoryList = new VirtualList();
            categoryList.GetEntryCount = () => ArenaDatabase.Arenas.Count;
            // Put the open arena back into the list before it lets go, or what you typed is lost.
            categoryList.SelectedEntryChanging = () => ArenaDatabase.Arenas[categoryList.SelectedEntryIndex] = arenaInfoEditor.FieldValue;
            categoryList.SelectedEntryChanged = () =>
            {
                // An index past the end can happen after arenas were removed, so both panels are
                // hidden instead of indexing out of range.
                if (categoryList.SelectedEntryIndex >= ArenaDatabase.Arenas.Count)
                {
                    categoryOptions.Visibility = Visibility.Hidden;
                    options.Visibility = Visibility.Hidden;
                    return;
                }

                // Only one list across all categories keeps a selection, so the flush on unload
                // and save writes the editor back to exactly one slot.
                foreach (VirtualList list in arenaCategories.Children.OfType<VirtualList>().Where(x => x != categoryList)) list.SelectedEntryIndex = -1;
                foreach (CategoryHeader header in arenaCategories.Children.OfType<CategoryHeader>()) header.IsEditing = false;

                ArenaInfo selected = ArenaDatabase.Arenas[categoryList.SelectedEntryIndex];
                _openArenaId = selected.Id;
                // Cleared so CurrentArenas ignores the editor until it reports ready with the new
                // arena.
                _editorReady = false;
                arenaInfoEditor.FieldValue = selected;
                categoryOptions.Visibility = Visibility.Hidden;
                options.Visibility = Visibility.Visible;
            };
            categoryList.FilterEntry = entryIndex => ArenaDatabase.Arenas[entryIndex].CategoryId == category.Id;
            categoryList.RenderEntry = entry =>
            {
                entry.Title = ArenaDatabase.Arenas[entry.Index].Name;
                // Arenas outside the settings scope are listed but cannot be selected or edited.
                entry.Enabled = settingsWildcard || settingsScope.Contains(ArenaDatabase.Arenas[entry.Index].Id);

                if (fullWildcard)
                {
                    entry.OnRemoved = () =>
                    {
                        foreach (VirtualList list in arenaCategories.Children.OfType<VirtualList>().Where(x => x != categoryList)) list.SelectedEntryIndex = -1;

                        ArenaDatabase.Arenas.RemoveAt(entry.Index);

                        foreach (VirtualList list in arenaCategories.Children.OfType<VirtualList>().Where(x => x != categoryList)) list.UpdateVirtualizer(true, false, true);

                        categoryOptions.Visibility = Visibility.Hidden;
                        options.Visibility = Visibility.Hidden;
                    };
                    entry.OnMovedUp = () =>
                    {
                        foreach (VirtualList list in arenaCategories.Children.OfType<VirtualList>().Where(x => x != categoryList)) list.SelectedEntryIndex = -1;

                        ArenaInfo removing = ArenaDatabase.Arenas[entry.Index];
                        // moveTo is the previous arena of the same category. Inserting at its
                        // index puts this one just before it. Example: category arenas at 2 and 5,
                        // moving up the one at 5 removes it and inserts it at 2, pushing the other
                        // to 3. With no earlier one it goes to the top of the list.
                        int moveTo = ArenaDatabase.Arenas.GetRange(0, entry.Index).FindLastIndex(x => x.CategoryId == category.Id);

                        ArenaDatabase.Arenas.RemoveAt(entry.Index);
                        ArenaDatabase.Arenas.Insert(moveTo != -1 ? moveTo : 0, removing);

                        foreach (VirtualList list in arenaCategories.Children.OfType<VirtualList>().Where(x => x != categoryList)) list.UpdateVirtualizer(true, false, true);

                        if (!arenaCategories.Children.OfType<VirtualList>().Any(x => x.SelectedEntryIndex != -1)) options.Visibility = Visibility.Hidden;
                    };
                }
            };

            CategoryHeader categoryHeader = new CategoryHeader();
            categoryHeader.Margin = new Thickness(0, 0, 5, 5);
            categoryHeader.Opacity = fullWildcard ? 1 : .4;
            // Without a "*" edit permission the header is dimmed and takes no clicks, so
            // categories cannot be added to, edited or removed.
            categoryHeader.IsHitTestVisible = fullWildcard;
            categoryHeader.TitleSelector<ArenaCategory>(arenaCategory => arenaCategory.Name);
            categoryHeader.Data = category;
            categoryHeader.OnAdd += (_, __) =>
            {
                // New arenas land inside their own category, at the end of it, instead of at the bottom of the whole list mixed into somebody else's.
                // The open arena goes back into the list and the editor closes first, so no selection still points at a slot the insertion moves.
                foreach (VirtualList list in arenaCategories.Children.OfType<VirtualList>()) list.SelectedEntryIndex = -1;
                options.Visibility = Visibility.Hidden;
                int lastInCategory = ArenaDatabase.Arenas.FindLastIndex(x => x.CategoryId == category.Id);
                // Example: this category's last arena at index 4 puts the new one at 5. An empty
                // category appends at the end.
                ArenaDatabase.Arenas.Insert(lastInCategory == -1 ? ArenaDatabase.Arenas.Count : lastInCategory + 1, new ArenaInfo { CategoryId = category.Id });
                foreach (VirtualList list in arenaCategories.Children.OfType<VirtualList>()) list.UpdateVirtualizer(true, false, true);
            };
            categoryHeader.OnRemove += (_, __) =>
            {
                foreach (VirtualList list in arenaCategories.Children.OfType<VirtualList>().Where(x => x != categoryList)) list.SelectedEntryIndex = -1;

                arenaCategories.Children.Remove(categoryHeader);
                arenaCategories.Children.Remove(categoryList);
                // Deleting a category also deletes every arena in it, which DescribeChanges
                // reports as a restart.
                ArenaDatabase.Arenas.RemoveAll(x => x.CategoryId == category.Id);
                ArenaDatabase.ArenaCategories.Remove(category.Id);

                foreach (VirtualList list in arenaCategories.Children.OfType<VirtualList>().Where(x => x != categoryList)) list.UpdateVirtualizer(true, false, true);

                categoryOptions.Visibility = Visibility.Hidden;
                options.Visibility = Visibility.Hidden;
            };
            categoryHeader.OnEdit += (_, __) =>
            {
                foreach (VirtualList list in arenaCategories.Children.OfType<VirtualList>()) list.SelectedEntryIndex = -1;
                foreach (CategoryHeader header in arenaCategories.Children.OfType<CategoryHeader>()) header.IsEditing = false;

                categoryHeader.IsEditing = true;
                arenaCategoryEditor.FieldValue = categoryHeader.GetData<ArenaCategory>();
                categoryOptions.Visibility = Visibility.Visible;
                options.Visibility = Visibility.Hidden;
            };

            arenaCategories.Children.Add(categoryHeader);
            arenaCategories.Children.Add(categoryList);
        }

        void OnCreateNewArenaCategory(object sender, RoutedEventArgs e)
        {
            ArenaCategory category = new ArenaCategory();
            ArenaDatabase.ArenaCategories.Add(category.Id, category);

            AddCategory(category);
        }

        void OnArenaCategoryEditorFieldValueChanged(object sender, EventArgs e)
        {
            if (!arenaCategories.Children.OfType<CategoryHeader>().Any(x => x.IsEditing)) return;
            // The edited value is written back onto the header, because CurrentCategories and
            // OnSave read categories only from the headers.
            arenaCategories.Children.OfType<CategoryHeader>().First(x => x.IsEditing).Data = arenaCategoryEditor.FieldValue;
        }

        // Problems that would make a save go wrong, found without sending anything.
        static List<string> CollectArenaValidationErrors()
        {
            List<string> errors = new List<string>();

            foreach (ArenaInfo arena in ArenaDatabase.Arenas)
            {
                // Only quickmatch arenas carry a config with gamemodes to check.
                if (arena.Class != "QuickmatchArena") continue;

                string label = string.IsNullOrEmpty(arena.Name) ? "(unnamed arena)" : arena.Name;

                if (string.IsNullOrEmpty(arena.PatchId)) errors.Add(label + ": no patch selected");

                QuickmatchArenaConfig config;
                try { config = JsonConvert.DeserializeObject<QuickmatchArenaConfig>(arena.Config ?? ""); }
                catch (Exception configError) { errors.Add(label + ": config is malformed (" + configError.Message + ")"); continue; }
                // An empty config reads as no config, which, like "{}", has nothing to check.
                if (config == null) continue;

                // Clan wars needs at least one team size, plus whatever each size gets wrong on its own.
                if (config.ClanWars != null && config.ClanWars.Enabled)
                {
                    if (config.ClanWars.TeamSizes == null || config.ClanWars.TeamSizes.Count == 0) errors.Add(label + " / Clan wars: tick at least one team size");
                    foreach (string problem in ClanWarsConfigEditor.SizeProblems(arena.Id, config.ClanWars)) errors.Add(label + " / " + problem);
                }

                if (config.Gamemodes != null)
                {
                    // Index by name first, since a ladder target may be defined after the gamemode that points at it.
                    Dictionary<string, QuickmatchGamemode> byName = new Dictionary<string, QuickmatchGamemode>();
                    // A duplicate name keeps the gamemode defined later.
                    foreach (QuickmatchGamemode g in config.Gamemodes) if (!string.IsNullOrEmpty(g.Name)) byName[g.Name] = g;

                    foreach (QuickmatchGamemode mode in config.Gamemodes)
                    {
                        string modeName = string.IsNullOrEmpty(mode.Name) ? "(unnamed gamemode)" : mode.Name;
                        string modeLabel = label + " / " + modeName;

                        if (mode.FreeForAll)
                        {
                            int countsWithMaps = 0;
                            if (mode.FfaPerCount != null)
                            {
                                foreach (FfaPerCountConfig count in mode.FfaPerCount) if (count.MapPool != null && count.MapPool.Count > 0) countsWithMaps++;
                            }
                            // An FFA gamemode needs at least one player count that has a non-empty
                            // map pool; counts without maps do not count.
                            if (countsWithMaps == 0) errors.Add(modeLabel + ": FFA has no enabled player count with at least one map. Tick a count and add at least one map.");
                        }
                        else if (mode.MapPool == null || mode.MapPool.Count == 0)
                        {
                            errors.Add(modeLabel + ": map pool is empty. Tick at least one map.");
                        }

                        // Balanced matching needs both search offsets at 10 or more.
                        if (mode.MatchingMode == "balanced")
                        {
                            // Both offsets are checked only when the matching mode is "balanced".
                            if (mode.BalancedMatchingModeMinSearchOffset < 10) errors.Add(modeLabel + $": balanced matching min search offset is {mode.BalancedMatchingModeMinSearchOffset}; must be ≥ 10.");
                            if (mode.BalancedMatchingModeMaxSearchOffset < 10) errors.Add(modeLabel + $": balanced matching max search offset is {mode.BalancedMatchingModeMaxSearchOffset}; must be ≥ 10.");
                        }

                        // A ladder target must be another gamemode of this arena, with the same player count and FFA setting, and no ladder target of its own.
                        if (!string.IsNullOrEmpty(mode.LadderTarget))
                        {
                            // A self-target skips the remaining ladder checks for this gamemode,
                            // since they would compare it with itself.
                            if (mode.LadderTarget == mode.Name) { errors.Add(modeLabel + ": LadderTarget cannot be the gamemode's own name."); continue; }
                            QuickmatchGamemode target;
                            // An unknown target also skips the remaining ladder checks, since
                            // there is nothing to compare.
                            if (!byName.TryGetValue(mode.LadderTarget, out target)) { errors.Add(modeLabel + ": LadderTarget '" + mode.LadderTarget + "' is not a gamemode in this arena."); continue; }
                            if (target.PlayersNeeded != mode.PlayersNeeded) errors.Add($"{modeLabel}: LadderTarget '{mode.LadderTarget}' has {target.PlayersNeeded} players, but this gamemode has {mode.PlayersNeeded}. Player counts must match.");
                            if (target.FreeForAll != mode.FreeForAll) errors.Add($"{modeLabel}: LadderTarget '{mode.LadderTarget}' is FFA={target.FreeForAll}, but this gamemode is FFA={mode.FreeForAll}. Both must match.");
                            // The target may not point further, so ladder chains are never longer
                            // than one step.
                            if (!string.IsNullOrEmpty(target.LadderTarget)) errors.Add($"{modeLabel}: LadderTarget '{mode.LadderTarget}' itself has a LadderTarget. Chained targets aren't supported, point this directly at '{target.LadderTarget}' instead.");
                        }
                    }
                }
            }

            return errors;
        }

        void OnSave(object sender, RoutedEventArgs e)
        {
            // Flush the open arena into the list first, so validation and the change list see what
            // is on screen.
            foreach (VirtualList list in arenaCategories.Children.OfType<VirtualList>().Where(x => x.SelectedEntryIndex != -1))
            {
                ArenaDatabase.Arenas[list.SelectedEntryIndex] = arenaInfoEditor.FieldValue;
            }

            // Categories are rebuilt from the headers, which also drops categories whose header
            // was removed.
            ArenaDatabase.ArenaCategories = arenaCategories.Children.OfType<CategoryHeader>()
                .Select(x => x.GetData<ArenaCategory>())
                .ToDictionary(x => x.Id, x => x);

            List<string> validation = CollectArenaValidationErrors();
            string liveLoadProblem = arenaInfoEditor.OpenEditorProblem();
            // An empty string means the open editor reported no problem.
            if (liveLoadProblem != "") validation.Add((string.IsNullOrEmpty(arenaInfoEditor.FieldValue.Name) ? "(this arena)" : arenaInfoEditor.FieldValue.Name) + " / " + liveLoadProblem);
            if (validation.Count > 0)
            {
                // Clan wars problems open the panel itself, so the message can point at the real control.
                string openName = string.IsNullOrEmpty(arenaInfoEditor.FieldValue.Name) ? "(unnamed arena)" : arenaInfoEditor.FieldValue.Name;
                // The open arena is matched by its display label prefix, so only its own clan wars
                // problems expand the panel.
                if (validation.Any(x => x.Contains("Clan wars") && (x.StartsWith(openName + " ") || x.StartsWith("(this arena)")))) arenaInfoEditor.ExpandClanWars();

                string message = "Fix these before saving:\n\n" + "  • " + string.Join("\n  • ", validation);
                PopupVisualizer.ShowPopup(new MessagePopup("WRONG CONFIGURATION", message, false));
                return;
            }

            // Same list the bar and the confirmation use, nothing separate.
            (_, bool restart, List<string> reasons) = DescribeChanges();

            // Only a restart gets a confirmation. A live-safe save is the normal outcome, so asking first just trains the user to click through.
            if (restart)
            {
                PopupVisualizer.ShowPopup(new ConfirmPopup("THIS RESTARTS AN ARENA", string.Join("\n\n", reasons) + "\n\nSave anyway?", "CONFIRM", "CANCEL"), async _ => await SaveNow(true));
                return;
            }

            _ = SaveNow(false);
        }

        async Task SaveNow(bool restart)
        {
            // Write only the arenas edited here, on top of what the server has now,
            // and warn when one of them was also changed somewhere else.
            HashSet<string> touched = new HashSet<string>(CurrentArenas().Where(ArenaEdited).Select(x => x.Id));
            // Kept to detect afterwards whether the merge added, removed or reordered arenas.
            List<string> idsBefore = ArenaDatabase.Arenas.Select(x => x.Id).ToList();

            LoadingPopup readingPopup = new LoadingPopup();
            PopupVisualizer.ShowPopup(readingPopup);

            List<ArenaInfo> merged;
            List<string> elsewhere;
            try
            {
                (merged, elsewhere) = await ArenaDatabase.MergeWithServer(touched);
            }
            catch (Exception readError)
            {
                readingPopup.Dismiss();
                PopupVisualizer.ShowPopup(new MessagePopup("SAVE FAILED", "Could not read the current arenas from the server, so nothing was saved.\n\n" + readError.Message));
                return;
            }
            readingPopup.Dismiss();

            if (elsewhere.Count > 0)
            {
                PopupVisualizer.ShowPopup(new ConfirmPopup(
                    "CHANGED SOMEWHERE ELSE",
                    string.Join(", ", elsewhere) + (elsewhere.Count == 1 ? " was" : " were") + " also changed on the website or by another admin after you opened Mission Control. Saving puts your version over that change.\n\nSave anyway?",
                    "CONFIRM",
                    "CANCEL"),
                    async _ =>
                    {
                        LoadingPopup again = new LoadingPopup();
                        PopupVisualizer.ShowPopup(again);
                        List<ArenaInfo> reMerged;
                        try
                        {
                            // The server is read again because it may have changed while the
                            // confirmation was open. The conflict list is not checked a second
                            // time; the user already agreed to overwrite.
                            reMerged = (await ArenaDatabase.MergeWithServer(touched)).Item1;
                        }
                        catch (Exception reReadError)
                        {
                            again.Dismiss();
                            PopupVisualizer.ShowPopup(new MessagePopup("SAVE FAILED", "Could not read the current arenas from the server, so nothing was saved.\n\n" + reReadError.Message));
                            return;
                        }
                        again.Dismiss();

                        await PostMerged(reMerged, idsBefore, touched, restart);
                    });
                return;
            }

            await PostMerged(merged, idsBefore, touched, restart);
        }

        async Task PostMerged(List<ArenaInfo> merged, List<string> idsBefore, ISet<string> touched, bool restart)
        {
            LoadingPopup loadingPopup = new LoadingPopup();
            PopupVisualizer.ShowPopup(loadingPopup);

            try
            {
                await ArenaDatabase.SaveLocalChanges(merged);
            }
            catch (Exception error)
            {
                loadingPopup.Dismiss();
                PopupVisualizer.ShowPopup(new MessagePopup("SAVE FAILED", "The server did not accept the save. Reopen this tab to see what is stored now.\n\n" + error.Message));
                return;
            }

            loadingPopup.Dismiss();

            // What the server accepted becomes the new "saved" snapshot.
            ArenaDatabase.MarkSaved();

            // Any difference in ids or order means the merge brought in changes from elsewhere, so
            // the page is rebuilt rather than patched.
            bool listChanged = !ArenaDatabase.Arenas.Select(x => x.Id).SequenceEqual(idsBefore);

            if (listChanged)
            {
                // Reload from what is now saved, so the list reflects reality.
                _openedAs.Clear();
                _openArenaId = "";
                _editorReady = false;
                options.Visibility = Visibility.Hidden;
                categoryOptions.Visibility = Visibility.Hidden;

                arenaCategories.Children.Clear();
                foreach (ArenaCategory arenaCategory in ArenaDatabase.ArenaCategories.Values) AddCategory(arenaCategory);
                RefreshSaveBar();
                Logic.AdminUi.Toast("Saved. The list now also shows arena changes made elsewhere.", Logic.AdminUi.ToastKind.Success);
                return;
            }

            // When the open arena was not edited here but differs from what is saved now, show the saved version,
            // so the next save does not write the old one back over the change made elsewhere.
            int openPosition = ArenaDatabase.Arenas.FindIndex(x => x.Id == _openArenaId);
            bool openArenaTouched = touched.Contains(_openArenaId);
            // The open arena was left untouched by this save but the saved copy differs, so the
            // saved copy replaces what the editor shows.
            if (_editorReady && options.Visibility == Visibility.Visible && !openArenaTouched && openPosition >= 0 && JsonConvert.SerializeObject(ArenaDatabase.Arenas[openPosition]) != JsonConvert.SerializeObject(arenaInfoEditor.FieldValue))
            {
                // Clearing the baseline lets the next fresh load record the saved version as the
                // new one.
                _openedAs.Clear();
                _editorReady = false;
                arenaInfoEditor.FieldValue = ArenaDatabase.Arenas[openPosition];
                RefreshSaveBar();
                Logic.AdminUi.Toast(restart ? "Saved. The arenas listed are restarting." : "Saved and applied live. Nobody was kicked.", Logic.AdminUi.ToastKind.Success);
                return;
            }

            _openedAs.Clear();
            // The open arena's current value becomes its new baseline, so the bar is empty right
            // after a save.
            if (_editorReady && options.Visibility == Visibility.Visible) _openedAs[_openArenaId] = JsonConvert.SerializeObject(arenaInfoEditor.FieldValue);
            RefreshSaveBar();
            Logic.AdminUi.Toast(restart ? "Saved. The arenas listed are restarting." : "Saved and applied live. Nobody was kicked.", Logic.AdminUi.ToastKind.Success);
        }
    }
}
