/*
 * Lists the unified server and each active relay as tabs and opens an editor for the selected one,
 * keeping each server's info object in its tab's Tag. The constructor sets a single placeholder
 * tab whose Tag is null. OnLoad and OnRefreshServerOptions fetch the active relays and the unified
 * server's diagnostics, then replace all tabs at once. OnSelectedServerChanged picks the editor
 * from the runtime type of the selected Tag.
 */
using QuabeVio.MissionControl.Elements;
using QuabeVio.MissionControl.Logic;
using QuabeVio.Shared.API;
using QuabeVio.Shared.Data.Servers;
using QuabeVio.SharedUi.Elements;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Controls;

namespace QuabeVio.MissionControl.Pages.SubPages
{
    public partial class ServersPage : UserControl
    {
        public ServersPage()
        {
            InitializeComponent();

            // The null Tag matches neither editor type, so selecting this placeholder leaves the
            // content area as it was.
            servers.SetTabs(new List<System.Windows.Controls.TextBlock>
            {
                new TextBlock { Text = "Unified Server", Tag = null }
            });
        }

        private async void OnLoad(object sender, System.Windows.RoutedEventArgs e)
        {
            var relays = await RelaysApi.GetActiveRelays(AuthManager.CurentUser.AuthInfo());

            // Both awaits finish before any tab changes. Index 0 is always the unified server, and
            // one tab per relay entry follows, labelled as name plus address in parentheses.
            servers.SetTabs([new () { Text = "Unified Server", Tag = await ManagementApi.GetServerDiagnosticsInfo(AuthManager.CurentUser.AuthInfo()) },.. relays.Select(x => new TextBlock { Text = x.Value.ServerName + " (" + x.Value.ServerAddress + ")", Tag = x.Value })]);
        }

        private void OnSelectedServerChanged(object sender, System.EventArgs e)
        {
            var tag = servers.Tabs[servers.Selected].Tag;

            // A Tag of any other type, including the placeholder's null, leaves the current editor
            // in place.
            if (tag is UnifiedServerInfo unified)
                content.Child = new UnifiedServerEditor { ServerDiagnosticInfo = unified };
            else if (servers.Tabs[servers.Selected].Tag is RelayServerInfo relay)
                content.Child = new RelayServerEditor { ServerDiagnosticInfo = relay };
        }

        private async void OnRefreshServerOptions(object sender, System.Windows.RoutedEventArgs e)
        {
            var relays = await RelaysApi.GetActiveRelays(AuthManager.CurentUser.AuthInfo());

            servers.SetTabs([new() { Text = "Unified Server", Tag = await ManagementApi.GetServerDiagnosticsInfo(AuthManager.CurentUser.AuthInfo()) }, .. relays.Select(x => new TextBlock { Text = x.Value.ServerName + " (" + x.Value.ServerAddress + ")", Tag = x.Value })]);
        }
    }
}
