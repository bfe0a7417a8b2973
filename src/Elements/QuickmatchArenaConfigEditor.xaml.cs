/*
 * Edits a quickmatch arena's configuration, held as a JSON string: ranking, smurf warning,
 * timeouts, tips shown to players, clan wars and an ordered list of gamemodes, each in its own
 * QuickmatchGamemodeEditor. SetFieldValue parses the JSON into the controls, and GetFieldValue
 * rebuilds it from them and serializes it. Adding a gamemode wires its remove, move-up,
 * ladder-wipe and season-schedule events and starts loading its season schedule from the ladders
 * API. Buttons also wipe every ladder of the arena, restart it, or open a queue dump, each through
 * LaddersApi or ManagementApi with the current user's auth info.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Shapes;
using QuabeVio.Shared.API;
using QuabeVio.Shared.Data.Arenas.Quickmatch;
using QuabeVio.Shared.Loading;
using QuabeVio.Shared.Loading.Indexing;
using QuabeVio.Shared.Loading.Indexing.Models;
using QuabeVio.MissionControl.Logic;
using Newtonsoft.Json;
using QuabeVio.WorkshopKit.Data;
using QuabeVio.SharedUi.Elements;
using QuabeVio.SharedUi.Elements.BuiltInPopups;

namespace QuabeVio.MissionControl.Elements
{
    /// <summary>
    /// Interaction logic for QuickmatchArenaConfigEditor.xaml
    /// </summary>
    public partial class QuickmatchArenaConfigEditor : ArenaClassConfigEditor
    {
        public QuickmatchArenaConfigEditor()
        {
            InitializeComponent();

            // The option keys "true" and "false" are the strings compared and assigned in
            // GetFieldValue and SetFieldValue.
            isCompetetive.Options = new Dictionary<string, string>() { { "true", "Competetive ranked" }, { "false", "Not ranked" } }.ToList();
            noSmurfs.Options = new Dictionary<string, string>() { { "false", "Off" }, { "true", "On, warn and report" } }.ToList();
        }

        public override string GetFieldValue()
        {
            var gamemodes = new List<QuickmatchGamemode>();
            // Ids are reassigned from panel order on every read, so moving a gamemode up changes
            // its id: the third editor in the panel serializes with id 2.
            int id = 0;
            foreach (var gamemode in this.gamemodes.Children.OfType<QuickmatchGamemodeEditor>().Select(x => x.FieldValue))
            {
                gamemodes.Add(gamemode.WithNewId(id));
                id++;
            }
            // Tips come from the text box one per line: text is split on newlines, a trailing
            // carriage return is stripped and empty lines are dropped, so "a\r\n\r\nb" yields
            // ["a", "b"].
            return JsonConvert.SerializeObject(
                new QuickmatchArenaConfig(
                    isCompetetive.FieldValue == "true",
                    timeouts.FieldValue,
                    gamemodes,
                    tipsAndRules.Text.Split('\n').Select(x => x.Trim('\r')).Where(x => x != "").ToList(),
                    tipsAndRulesCycleInterval.FieldValue
                )
                {
                    NoSmurfs = noSmurfs.FieldValue == "true",
                    ClanWars = clanWars.GetValue()
                });
        }

        public override object SetFieldValue(string fieldValue)
        {
            // A string of two characters or fewer, such as "" or "{}", gives a default config
            // instead of being parsed.
            QuickmatchArenaConfig value = fieldValue.Length <= 2 ? new QuickmatchArenaConfig() : JsonConvert.DeserializeObject<QuickmatchArenaConfig>(fieldValue);
            // Tips are joined with plain newlines, which GetFieldValue splits again.
            tipsAndRules.Text = string.Join("\n", value.TipsAndRules);
            tipsAndRulesCycleInterval.FieldValue = value.TipsAndRulesCycleInterval;
            timeouts.FieldValue = value.Timeouts;
            isCompetetive.FieldValue = value.IsCompetetitive ? "true" : "false";
            noSmurfs.FieldValue = value.NoSmurfs ? "true" : "false";
            clanWars.SetValue(value.ClanWars);
            // Gamemode editors are rebuilt from scratch, and each AddGamemode call also starts its
            // own season-schedule request.
            gamemodes.Children.Clear();
            foreach (var gamemode in value.Gamemodes)
            {
                AddGamemode(gamemode);
            }
            return value;
        }

        /// <summary>
        /// Forwards the clan wars editor's date check unchanged, null included.
        /// </summary>
        public string? ClanWarsDateProblem()
        {
            return clanWars.DateProblem();
        }

        public void ExpandClanWars()
        {
            clanWars.IsExpanded = true;
        }

        /// <summary>
        /// Existing gamemode editors get the new patch here; editors added later take the Patch
        /// property instead, in AddGamemode.
        /// </summary>
        public override void SetPatch(ObtenoWorkshopEntry patch)
        {
            clanWars.SetPatch(patch, ArenaId);
            foreach (var gamemode in gamemodes.Children.OfType<QuickmatchGamemodeEditor>())
            {
                gamemode.Patch = patch;
            }
        }

        private void AddGamemode(QuickmatchGamemode gamemode)
        {
            var gamemodeEditor = new QuickmatchGamemodeEditor()
            {
                Patch = Patch,
                FieldValue = gamemode, 
            };
            gamemodeEditor.OnRemove += (sender, args) =>
            {
                // Removal is refused while only one gamemode editor remains, so this button cannot
                // empty the list.
                if (gamemodes.Children.OfType<QuickmatchGamemodeEditor>().Count() != 1)
                {
                    gamemodes.Children.Remove(gamemodeEditor);
                }
            };
            gamemodeEditor.OnMoveUp += (sender, args) =>
            {
                // The index counts all children of the panel. At index 0 the editor is already
                // first and nothing moves; otherwise it is taken out and reinserted one slot
                // higher, for example from 2 to 1.
                var index = gamemodes.Children.IndexOf(gamemodeEditor);
                if (index != 0)
                {
                    gamemodes.Children.Remove(gamemodeEditor);
                    gamemodes.Children.Insert(index - 1, gamemodeEditor);
                }
            };
            gamemodeEditor.OnWipeLadder += (sender, args) =>
            {
                PopupVisualizer.ShowPopup(new ConfirmPopup("WIPE LADDERS", "You are about to wipe the ladder for this gamemode. Only this gamemode's ladder will be wiped. Are you sure?", "CONFIRM", "CANCEL", false),
                async (results) =>
                {
                    // The gamemode's name is read when the confirm callback runs, so it is the
                    // name currently in the editor. An empty string from the API means success,
                    // and any other text is shown as the error.
                    string result = await LaddersApi.WipeLadder(AuthManager.CurentUser.AuthInfo(), ArenaId, gamemodeEditor.FieldValue.Name);
                    if (result == "")
                    {
                        PopupVisualizer.ShowPopup(new MessagePopup("LADDERS WIPED SUCCESSFULY", "The ladder for this gamemode has now been wiped!", false));
                    }
                    else
                    {
                        PopupVisualizer.ShowPopup(new MessagePopup("ERROR WIPING LADDER", "An error occurred while wiping the ladder: " + result, false));
                    }
                });
            };
            gamemodeEditor.OnSetSeasonConfig += async (sender, args) =>
            {
                var mode = gamemodeEditor.SeasonMode;
                var cfg = gamemodeEditor.SeasonConfigValue;
                // For the two date-based modes, a config whose Mode is "none" is treated as an
                // invalid date entry, and nothing is sent.
                if (mode == "date" || mode == "recurring")
                {
                    if (cfg.Mode == "none")
                    {
                        PopupVisualizer.ShowPopup(new MessagePopup("INVALID DATE", "Enter the next wipe date as YYYY-MM-DD (a valid calendar date).", false));
                        return;
                    }
                }
                var result = await LaddersApi.SetSeasonConfig(AuthManager.CurentUser.AuthInfo(), ArenaId, gamemodeEditor.FieldValue.Name, cfg);
                if (result == "")
                {
                    // The config is stored back on the editor only after the server accepts it,
                    // and a "bad_request" reply gets its own explanation.
                    gamemodeEditor.SeasonConfigValue = cfg;
                    PopupVisualizer.ShowPopup(new MessagePopup("SEASON UPDATED",
                        cfg.Mode == "none" ? "This gamemode's ladder no longer has a scheduled wipe." : "Season schedule saved, " + cfg.DescribeForPlayer() + ".", false));
                }
                else
                {
                    PopupVisualizer.ShowPopup(new MessagePopup("ERROR SETTING SEASON", result == "bad_request" ? "The date must be a valid future date (and months must be >= 1 for a recurring season)." : "Couldn't save the season schedule: " + result, false));
                }
            };

            // load this ladder's current season schedule into the editor
            LoadSeasonConfigInto(gamemodeEditor, gamemode.Name);
            // The editor is added right away; the season request started above is not awaited, so
            // its result arrives later.
            this.gamemodes.Children.Add(gamemodeEditor);
        }

        /// <summary>
        /// Any failure, or a null reply, leaves the editor with LadderSeasonConfig.None instead of
        /// an exception, since the caller does not await this task.
        /// </summary>
        private async Task LoadSeasonConfigInto(QuickmatchGamemodeEditor editor, string gamemodeName)
        {
            try
            {
                var cfg = await LaddersApi.GetSeasonConfig(AuthManager.CurentUser.AuthInfo(), ArenaId, gamemodeName);
                editor.SeasonConfigValue = cfg ?? Shared.Data.Ladders.LadderSeasonConfig.None;
            }
            catch
            {
                editor.SeasonConfigValue = Shared.Data.Ladders.LadderSeasonConfig.None;
            }
        }

        private void OnAddGamemode(object sender, EventArgs e)
        {
            AddGamemode(new QuickmatchGamemode());
        }

        private void OnWipeLadder(object sender, RoutedEventArgs e)
        {
            PopupVisualizer.ShowPopup(new ConfirmPopup("WIPE LADDERS", "You are about to wipe all the ladders associated with this arena. Are you sure?", "CONFIRM", "CANCEL", false),
            async (results) =>
            {
                // An empty gamemode name requests the arena-wide wipe, unlike the per-gamemode
                // wipe wired in AddGamemode.
                string result = await LaddersApi.WipeLadder(AuthManager.CurentUser.AuthInfo(), ArenaId, "");
                if (result == "")
                {
                    PopupVisualizer.ShowPopup(new MessagePopup("LADDERS WIPED SUCCESSFULY", "All ladders associated with this arena have now been wiped!", false));
                }
                else
                {
                    PopupVisualizer.ShowPopup(new MessagePopup("ERROR WIPING LADDER", "An error occurred while wiping the ladder: " + result, false));
                }
            });
        }

        private void OnRestartArena(object sender, RoutedEventArgs e)
        {
            PopupVisualizer.ShowPopup(new ConfirmPopup("RESTART ARENA", "You are about to restart this arena. All active sessions will be aborted. Are you sure?", "CONFIRM", "CANCEL", false),
            async (results) =>
            {
                // The success popup is shown once the restart call completes.
                await ManagementApi.RestartArena(AuthManager.CurentUser.AuthInfo(), ArenaId);
                PopupVisualizer.ShowPopup(new MessagePopup("ARENA RESTARTED", "The arena was successfuly restarted!", false));
            });
        }

        /// <summary>
        /// The queue text is written to a new temp file named by a GUID and opened through the
        /// shell, so the system's default program for .txt files shows it. Because the catch
        /// handles every exception, the loading popup is dismissed after success and after a
        /// reported error alike.
        /// </summary>
        private async void OnInspectQueue(object sender, RoutedEventArgs e)
        {
            var loading = new LoadingPopup();
            PopupVisualizer.ShowPopup(loading);
            try
            {
                var log = await ManagementApi.InspectQueue(AuthManager.CurentUser.AuthInfo(), ArenaId);
                var tempFile = System.IO.Path.Combine(System.IO.Path.GetTempPath(), Guid.NewGuid().ToString() + ".txt");
                System.IO.File.WriteAllText(tempFile, log);
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo() { FileName = tempFile, UseShellExecute = true });
            }
            catch (Exception ex) { AdminUi.Error("The queue could not be inspected.", ex); }
            loading.Dismiss();
        }
    }
}
