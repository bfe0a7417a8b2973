using QuabeVio.SharedUi.Elements;
using System.Windows;
using System.Windows.Controls;

namespace QuabeVio.MissionControl.Elements.Popups;

/// Pops when admin clicks REQUEST MORE INFO (reopen=false) or REOPEN
/// (reopen=true) on a pending tournament. Same dialog, two contexts:
/// - reopen=false: "What do you need to know?" — message is required, since
///   asking for info without a question defeats the point.
/// - reopen=true: "Why reopen?" — message is OPTIONAL. Admin may just want
///   to dismiss the rejection without adding context.
/// The result is the (possibly empty) message text.
public partial class TournamentRequestInfoPopup : PopupBody
{
    private readonly bool _reopen;

    /// <summary>
    /// reopen picks the texts and whether an empty message is accepted; it cannot change after
    /// construction.
    /// </summary>
    public TournamentRequestInfoPopup(string tournamentName, string organizerName, bool reopen = false)
    {
        InitializeComponent();
        _reopen = reopen;
        if (reopen)
        {
            titleText.Text = "REOPEN TOURNAMENT";
            summary.Text = $"Reopen '{tournamentName}' by {organizerName}? It returns to the pending queue for reconsideration. Any note is posted to the review thread.";
            label.Text = "NOTE (optional)";
            hint.Text = "Posted to the private review thread the organizer can read.";
            submitButton.Content = "REOPEN";
        }
        else
        {
            titleText.Text = "REQUEST MORE INFO";
            summary.Text = $"Ask {organizerName} for more details about '{tournamentName}'. They'll see your message in the review thread and can respond + resubmit.";
            label.Text = "WHAT DO YOU NEED TO KNOW?";
            hint.Text = "Required. Posted to the private review thread.";
            submitButton.Content = "SEND REQUEST";
        }
    }

    private void OnSubmitClicked(object sender, RoutedEventArgs e)
    {
        // Trimmed first so a whitespace-only question counts as empty and the submitted text never
        // carries edge spaces.
        var msg = (messageInput.Text ?? "").Trim();
        // For request-more-info, an empty message is misleading — surface it
        // inline rather than letting a no-op fly off to the server.
        if (!_reopen && msg.Length == 0)
        {
            // Reuses the hint line for the error, so the original hint text is lost until the
            // dialog is reopened.
            hint.Text = "A message is required to request info.";
            return;
        }
        Submit(msg);
    }

    private void OnCancelClicked(object sender, RoutedEventArgs e)
    {
        Dismiss();
    }
}
