/*
 * Edits one arena record in a WPF user control, turning its form fields into an ArenaInfo and back
 * through the FieldValue property. Setting FieldValue fills the fields and builds the config
 * editor for the arena's class. When that editor is an ArenaClassConfigEditor, it loads the patch
 * first, then applies the stored config, then raises EditorReady with true. The class, game and
 * patch change handlers rebuild or re-patch that editor from the current FieldValue. The rule book
 * box has a character cap, an outline button while it is empty, and a live preview, all wired once
 * on the first refresh.
 */
using QuabeVio.Shared.Data.Arenas;
using QuabeVio.SharedUi.Elements;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace QuabeVio.MissionControl.Elements
{
    public partial class ArenaInfoEditor : UserControl
    {
        /// <summary>
        /// Kept from the last value set so the getter can hand them back unchanged, since no field
        /// shows them; both stay empty until FieldValue is set.
        /// </summary>
        private string ArenaId = "";
        private string CategoryId = "";

        /// <summary>
        /// Raised with true once a FieldValue set has finished loading, and with false after a
        /// class change has rebuilt the config editor.
        /// </summary>
        public event EventHandler<bool>? EditorReady;

        /// <summary>
        /// Applied as the text box's MaxLength and shown in the counter.
        /// </summary>
        private const int RuleBookMaxLength = 20_000;
        /// <summary>
        /// Written with \n line breaks and converted to Environment.NewLine when inserted.
        /// </summary>
        private const string RuleBookOutline =
            "# General\n- Be respectful in chat and in game.\n- Play every game to the end. Leaving early counts as a loss.\n\n# Game rules\n- Write the rules for this arena here.\n\n# Reporting a player\n- Report from the match report after the game, and say what happened.";
        /// <summary>
        /// RefreshRuleBookPreview calls WireRuleBook on every refresh, so this flag keeps the
        /// handlers from being attached more than once.
        /// </summary>
        private bool _ruleBookWired;

        /// <summary>
        /// Splits on commas, trims each part and drops blank parts, so " a, ,b," gives ["a","b"];
        /// null gives an empty list.
        /// </summary>
        private static List<string> SplitAddonList(string value) =>
            (value ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries).Select(x => x.Trim()).Where(x => x.Length > 0).ToList();

        private void WireRuleBook()
        {
            if (_ruleBookWired) return;
            _ruleBookWired = true;
            ruleBook.MaxLength = RuleBookMaxLength;
            ruleBook.TextChanged += (_, _) => RefreshRuleBookPreview();
            ruleBookOutline.Click += (_, _) =>
            {
                // The outline is only inserted into an empty or whitespace box, so typed text is
                // never overwritten.
                if (!string.IsNullOrWhiteSpace(ruleBook.Text)) return;
                ruleBook.Text = RuleBookOutline.Replace("\n", Environment.NewLine);
                ruleBook.Focus();
                // Puts the caret after the outline so typing carries on at its end.
                ruleBook.CaretIndex = ruleBook.Text.Length;
            };
        }

        /// <summary>
        /// Wires the box on first use, hides the outline button once there is text, updates the
        /// counter and renders the preview with carriage returns stripped.
        /// </summary>
        private void RefreshRuleBookPreview()
        {
            WireRuleBook();
            var text = ruleBook.Text ?? "";
            ruleBookOutline.Visibility = string.IsNullOrWhiteSpace(text)
                ? Visibility.Visible
                : Visibility.Collapsed;
            // Counts the raw box text, so each Environment.NewLine break counts with its \r even
            // though the getter strips those.
            ruleBookCount.Text = $"{text.Length} of {RuleBookMaxLength} characters";
            ruleBookPreview.Content = !string.IsNullOrWhiteSpace(text)
                ? NewsBodyRenderer.Render(text.Replace("\r", ""))
                : new TextBlock { Text = "The preview shows here as you type.", FontStyle = FontStyles.Italic, Opacity = 0.5, Margin = new Thickness(0, 8, 0, 0) };
        }

        public ArenaInfo FieldValue
        {
            get
            {
                // Builds a new ArenaInfo on every read. The config editor must be an
                // ArenaClassConfigEditor here, or the cast throws.
                return new ArenaInfo(
                    ArenaId,
                    @class.FieldValue,
                    name.FieldValue,
                    gamePatch.Game,
                    gamePatch.PatchId,
                    SplitAddonList(mandatoryAddons.FieldValue),
                    SplitAddonList(optionalAddons.FieldValue),
                    accentColor.FieldValue,
                    description.FieldValue,
                    joinMessage.FieldValue,
                    CategoryId,
                    visibility.FieldValue,
                    ((ArenaClassConfigEditor)arenaClassConfigEditor.Child).GetFieldValue()
                )
                {
                    // Stored with \r removed and trimmed, so saved rule books use bare \n breaks.
                    LadderRules = ladderRules.FieldValue,
                    RuleBook = (ruleBook.Text ?? "").Replace("\r", "").Trim()
                };
            }
            set
            {
                ArenaId = value.Id;
                CategoryId = value.CategoryId;

                name.FieldValue = value.Name;
                accentColor.FieldValue = value.AccentColor;
                description.FieldValue = value.Description;
                joinMessage.FieldValue = value.JoinMessage;
                ladderRules.FieldValue = value.LadderRules ?? "";
                // Turns \r\n into \n first so that breaks are not doubled, then turns each \n into
                // Environment.NewLine; "a\r\nb" becomes "a\nb" and then "a\r\nb" again.
                ruleBook.Text = (value.RuleBook ?? "").Replace("\r\n", "\n").Replace("\n", Environment.NewLine);
                // Called directly because on the first set the TextChanged handler is not wired
                // yet; this call wires it and draws the preview.
                RefreshRuleBookPreview();
                visibility.FieldValue = value.Visibility;
                // An empty class falls back to the first option's key, which is "QuickmatchArena"
                // given the constructor's order.
                @class.FieldValue = value.Class == "" ? @class.Options.First().Key : value.Class;

                gamePatch.Game = value.Game;
                gamePatch.PatchId = value.PatchId;

                mandatoryAddons.FieldValue = string.Join(",", value.MandatoryPatchAddons);
                optionalAddons.FieldValue = string.Join(",", value.OptionalPatchAddons);

                thumbnail.ArenaId = value.Id;
                horizontalThumbnail.ArenaId = value.Id;

                // The uppercased class names the section, so "FreeplayArena" gives "FREEPLAYARENA
                // SETTINGS".
                classConfiguratorTitle.Title = @class.FieldValue.ToUpper() + " SETTINGS";
                arenaClassConfigEditor.Child = ArenaClassConfigEditor.MakeEditor(@class.FieldValue);
                var newEditor = arenaClassConfigEditor.Child;
                if (newEditor is ArenaClassConfigEditor configEditor)
                {
                    // Invoke returns once the lambda reaches its first await, so when a download
                    // is awaited the setter returns before the patch is loaded; EditorReady marks
                    // the end.
                    Dispatcher.Invoke(async () =>
                    {
                        // Input to the main window is blocked until the patch and config are in
                        // place.
                        MainWindow.Instance.IsHitTestVisible = false;
                        configEditor.ArenaId = value.Id;
                        // An empty PatchId gets a new blank workshop entry for the arena's game
                        // number; any other id is downloaded.
                        configEditor.setPatch(value.PatchId == "" ? WorkshopKit.Data.ObtenoWorkshopEntry.MakeNew(value.GameNumber(), "", "") : await WorkshopKit.Logic.ObtenoWorkshopDownloadManager.Download(value.PatchId));
                        configEditor.setFieldValue(value.Config);
                        MainWindow.Instance.IsHitTestVisible = true;
                        EditorReady?.Invoke(this, true);
                    });
                }
                else
                    EditorReady?.Invoke(this, true);
            }
        }

        /// <summary>Save blockers from the open class editor, if any.</summary>
        public string OpenEditorProblem() =>
            (arenaClassConfigEditor.Child as QuickmatchArenaConfigEditor)?.ClanWarsDateProblem() ?? "";

        /// <summary>Expands the Clan Wars block of the open class editor, if any.</summary>
        public void ExpandClanWars() =>
            (arenaClassConfigEditor.Child as QuickmatchArenaConfigEditor)?.ExpandClanWars();

        /// <summary>
        /// Class options use each name as both key and label; visibility keys are lowercased, so
        /// "Hidden" has key "hidden" and label "Hidden".
        /// </summary>
        public ArenaInfoEditor()
        {
            InitializeComponent();

            @class.Options = new List<string> { "QuickmatchArena", "FreeplayArena" }.Select(x => new KeyValuePair<string, string>(x, x)).ToList();
            visibility.Options = new List<string> { "Visible", "Disabled", "Hidden" }.Select(x => new KeyValuePair<string, string>(x.ToLower(), x)).ToList();
        }

        /// <summary>
        /// Takes Id, PatchId and game number from FieldValue, each read building a full ArenaInfo.
        /// The new editor starts from an empty config rather than the arena's stored one.
        /// </summary>
        private async void ClassChanged(object? sender, string newClass)
        {
            classConfiguratorTitle.Title = newClass.ToUpper() + " SETTINGS";
            arenaClassConfigEditor.Child = ArenaClassConfigEditor.MakeEditor(newClass);
            var newEditor = arenaClassConfigEditor.Child;
            if (newEditor is ArenaClassConfigEditor configEditor)
            {
                MainWindow.Instance.IsHitTestVisible = false;
                configEditor.ArenaId = FieldValue.Id;
                configEditor.setPatch(FieldValue.PatchId == "" ? WorkshopKit.Data.ObtenoWorkshopEntry.MakeNew(FieldValue.GameNumber(), "", "") : await WorkshopKit.Logic.ObtenoWorkshopDownloadManager.Download(FieldValue.PatchId));
                configEditor.setFieldValue("");
                MainWindow.Instance.IsHitTestVisible = true;
                EditorReady?.Invoke(this, false);
            }
        }

        /// <summary>
        /// Only gives the config editor a blank entry for the new game. Nothing is downloaded, and
        /// the config is left as it is.
        /// </summary>
        private void GameChanged(object? sender, string e)
        {
            if (arenaClassConfigEditor.Child is ArenaClassConfigEditor configEditor)
                configEditor.setPatch(WorkshopKit.Data.ObtenoWorkshopEntry.MakeNew(FieldValue.GameNumber(), "", ""));
        }

        /// <summary>
        /// Reloads the patch the same way the FieldValue setter does, but keeps the current config
        /// and raises no event.
        /// </summary>
        private async void PatchChanged(object? sender, string e)
        {
            if (arenaClassConfigEditor.Child is ArenaClassConfigEditor configEditor)
            {
                MainWindow.Instance.IsHitTestVisible = false;
                configEditor.setPatch(FieldValue.PatchId == "" ? WorkshopKit.Data.ObtenoWorkshopEntry.MakeNew(FieldValue.GameNumber(), "", "") : await WorkshopKit.Logic.ObtenoWorkshopDownloadManager.Download(FieldValue.PatchId));
                MainWindow.Instance.IsHitTestVisible = true;
            }
        }
    }
}
