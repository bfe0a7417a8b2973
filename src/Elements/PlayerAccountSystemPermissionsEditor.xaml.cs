/*
 * Edits the twelve system-permission flags of a player account through one field editor per flag,
 * shown in a collapsible content area. Each read of FieldValue builds a new
 * PlayerAccountSystemPermissions from the current editors, and setting it copies each flag onto
 * its editor. IsCollapsed reads the content's visibility and, when set, changes that visibility
 * together with the control's background.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using QuabeVio.Shared.Data.Accounts;

namespace QuabeVio.MissionControl.Elements
{
    /// <summary>
    /// Interaction logic for PlayerAccountSystemPermissionsEditor.xaml
    /// </summary>
    public partial class PlayerAccountSystemPermissionsEditor : UserControl
    {
        public bool IsCollapsed
        {
            get
            {
                return content.Visibility == Visibility.Collapsed;
            }
            // Collapsed shows an opaque dark grey background and expanded uses white at 10%
            // opacity, so the two states look different even while the content is hidden.
            set
            {
                content.Visibility = value ? Visibility.Collapsed : Visibility.Visible;
                Background = value ? new SolidColorBrush(Color.FromRgb(55, 55, 55)) : new SolidColorBrush(Colors.White) { Opacity = 0.1 };
            }
        }

        public PlayerAccountSystemPermissions FieldValue
        {
            get
            {
                // The constructor arguments are positional, so their order here decides which
                // editor's value lands in which permission; keep it in step with the setter below
                // when adding a flag.
                return new PlayerAccountSystemPermissions(
                    workshopAccess.FieldValue,
                    workshopAdmin.FieldValue,
                    editAccounts.FieldValue,
                    editReplays.FieldValue,
                    editIssues.FieldValue,
                    editReports.FieldValue,
                    editServers.FieldValue,
                    viewStats.FieldValue,
                    editCampaigns.FieldValue,
                    approveTournaments.FieldValue,
                    viewChatLogs.FieldValue,
                    organizeTournaments.FieldValue
                );
            }

            set
            {
                workshopAccess.FieldValue = value.WorkshopAccess;
                workshopAdmin.FieldValue = value.WorkshopAdmin;
                editAccounts.FieldValue = value.EditAccounts;
                editReplays.FieldValue = value.EditReplays;
                editIssues.FieldValue = value.EditIssues;
                editReports.FieldValue = value.EditReports;
                editServers.FieldValue = value.EditServers;
                viewStats.FieldValue = value.ViewStats;
                editCampaigns.FieldValue = value.EditCampaigns;
                approveTournaments.FieldValue = value.ApproveTournaments;
                viewChatLogs.FieldValue = value.ViewChatLogs;
                organizeTournaments.FieldValue = value.OrganizeTournaments;
            }
        }

        public PlayerAccountSystemPermissionsEditor()
        {
            InitializeComponent();
        }

        private void OnCollapseExpand(object sender, RoutedEventArgs e)
        {
            IsCollapsed = !IsCollapsed;
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            // Assigning the current value back runs the setter once, so the background matches
            // whatever visibility the content starts with from the markup.
            IsCollapsed = IsCollapsed;
        }
    }
}
