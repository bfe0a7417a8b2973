/*
 * Confirmation dialog for approving a tournament, built from the tournament, organizer and arena
 * names. Approve hands the note back through Submit, and cancel closes it through Dismiss.
 */
using QuabeVio.SharedUi.Elements;
using System.Windows;
using System.Windows.Controls;

namespace QuabeVio.MissionControl.Elements.Popups;

public partial class TournamentApprovePopup : PopupBody
{
    public TournamentApprovePopup(string tournamentName, string organizerName, string arenaName)
    {
        InitializeComponent();
        summary.Text = $"Approve '{tournamentName}' by {organizerName} on {arenaName}? The tournament moves to recruiting. Any note you add is posted as an announcement on the tournament page so the organizer + participants see it.";
    }

    private void OnApproveClicked(object sender, RoutedEventArgs e)
    {
        // The note is optional and is passed untrimmed; null text becomes an empty string.
        Submit(noteInput.Text ?? "");
    }

    private void OnCancelClicked(object sender, RoutedEventArgs e)
    {
        Dismiss();
    }
}
