using QuabeVio.SharedUi.Elements;
using System.Windows;
using System.Windows.Controls;

namespace QuabeVio.MissionControl.Elements.Popups;

/// Pops when admin clicks DENY on a pending tournament. The entered reason
/// is handed back as the result.
public partial class TournamentDenyPopup : PopupBody
{
    /// <summary>
    /// No check on the reason: an empty reason still denies and is handed back as the result.
    /// </summary>
    public TournamentDenyPopup(string tournamentName, string organizerName, string arenaName)
    {
        InitializeComponent();
        summary.Text = $"Deny '{tournamentName}' by {organizerName} on {arenaName}? The tournament returns to the organizer as a draft with your reason attached.";
    }

    private void OnDenyClicked(object sender, RoutedEventArgs e)
    {
        // Unlike the request-info dialog, the reason is passed untrimmed and may be empty.
        Submit(reasonInput.Text ?? "");
    }

    private void OnCancelClicked(object sender, RoutedEventArgs e)
    {
        Dismiss();
    }
}
