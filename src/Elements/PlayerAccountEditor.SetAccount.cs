/*
 * Fills the account editor's two permission panels, arena settings and application editing, from a
 * PlayerAccount. Each panel starts with an "All" toggle whose id is "*" and which is ticked when
 * the account's list holds "*". That toggle's DataChanged handler clears the panel and, while the
 * toggle is off, lists one toggle per arena or application, pre-ticked from the account's stored
 * ids.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using QuabeVio.Shared.Data.Accounts;

namespace QuabeVio.MissionControl.Elements
{
    /// <summary>
    /// Interaction logic for PlayerAccountEditor.xaml
    /// </summary>
    public partial class PlayerAccountEditor : UserControl
    {
        public PlayerAccountEditor()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Can be called again for another account: the panels are cleared and new "All" toggles
        /// are made, so handlers from the earlier call stay on toggles that are no longer shown.
        /// After it returns, each panel holds only its "All" toggle until that toggle raises
        /// DataChanged.
        /// </summary>
        public void SetAccount(PlayerAccount value)
        {
            // The account's stored arena-settings ids, used only to pre-tick per-arena toggles when
            // the list is rebuilt.
            var settingsScope = value.ArenaSettingsPermissions;
            var allArenaSettingsPermissionEditor = new PermissionFieldEditor() {
                Title = "All arenas",
                FieldValue = value.ArenaSettingsPermissions.Contains("*"),
                PermissionId = "*",
                Margin = new Thickness(0, 0, 0, 5),
                Background = new SolidColorBrush(Color.FromScRgb(0.1f, 1, 1, 1))
            };
            var allAppEditPermissionEditor = new PermissionFieldEditor()
            {
                Title = "All applications",
                FieldValue = value.AppEditPermissions.Contains("*"),
                PermissionId = "*",
                Margin = new Thickness(0, 0, 0, 5),
                Background = new SolidColorBrush(Color.FromScRgb(0.1f, 1, 1, 1))
            };

            arenaSettingsPermissions.Children.Clear();
            arenaSettingsPermissions.Children.Add(allArenaSettingsPermissionEditor);
            allArenaSettingsPermissionEditor.DataChanged += (sender, args) =>
            {
                // A count of one means only the "All" toggle is showing, so the rebuilt list takes
                // its ticks from the account. If per-item toggles were already listed, an empty
                // list is used instead and any rebuilt toggles start unticked.
                var allArenaSettings = arenaSettingsPermissions.Children.Count <= 1;
                var settingsValue = allArenaSettings ? settingsScope : new List<string>();
                arenaSettingsPermissions.Children.Clear();
                arenaSettingsPermissions.Children.Add(allArenaSettingsPermissionEditor);
                // When "All" is ticked the panel keeps only that toggle. Otherwise arenas are
                // listed sorted by game and then by name, both with ordinal case-insensitive
                // comparison, so game "alpha" comes before "Beta".
                if (!allArenaSettingsPermissionEditor.FieldValue)
                    foreach (var arena in Database.ArenaDatabase.Arenas.OrderBy(f => f.Game, StringComparer.OrdinalIgnoreCase).ThenBy(g => g.Name, StringComparer.OrdinalIgnoreCase))
                        arenaSettingsPermissions.Children.Add(new PermissionFieldEditor()
                        {
                            Title = "[" + arena.Game + "] " + arena.Name,
                            FieldValue = settingsValue.Contains(arena.Id),
                            PermissionId = arena.Id,
                            Margin = new Thickness(0, 0, 0, 5),
                            Background = new SolidColorBrush(Color.FromScRgb(0.1f, 1, 1, 1))
                        });
            };

            appEditPermissions.Children.Clear();
            appEditPermissions.Children.Add(allAppEditPermissionEditor);
            allAppEditPermissionEditor.DataChanged += (sender, args) =>
            {
                var allAppPerms = appEditPermissions.Children.Count <= 1;
                var appValue = allAppPerms ? value.AppEditPermissions : new List<string>();
                appEditPermissions.Children.Clear();
                appEditPermissions.Children.Add(allAppEditPermissionEditor);
                // Same rule as the arena panel, but applications keep the order the database
                // returns them in and are titled by name only.
                if (!allAppEditPermissionEditor.FieldValue)
                    foreach (var app in Database.ApplicationDatabase.Applications)
                        appEditPermissions.Children.Add(new PermissionFieldEditor()
                        {
                            Title = app.Name,
                            FieldValue = appValue.Contains(app.Id),
                            PermissionId = app.Id,
                            Margin = new Thickness(0, 0, 0, 5),
                            Background = new SolidColorBrush(Color.FromScRgb(0.1f, 1, 1, 1))
                        });
            };
        }
    }
}
