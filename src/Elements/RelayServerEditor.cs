/*
 * Shows a relay server's address, name and connected player count by copying them into the
 * control's text elements whenever the info object is assigned.
 */
using System.Windows.Controls;
using QuabeVio.Shared.Data.Servers;

namespace QuabeVio.MissionControl.Elements;

/// <summary>
/// Interface logic for RelayServerEditor.xaml
/// </summary>
public partial class RelayServerEditor : UserControl
{
    private RelayServerInfo _serverDiagnosticInfo;
    public RelayServerInfo ServerDiagnosticInfo
    {
        get => _serverDiagnosticInfo;
        set
        {
            _serverDiagnosticInfo = value;
            
            // The value must not be null, since its members are read directly, and the texts only
            // refresh on assignment, not when the same object later changes.
            address.Text = value.ServerAddress;
            name.Text = value.ServerName;
            playersOnline.Text = $"{value.PlayersConnected} Players online";
        }
    }
    
    public RelayServerEditor()
    {
        InitializeComponent();
    }
}
