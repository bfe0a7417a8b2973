/*
 * Dialog for writing a warning that shows the target's earlier warnings from the same report, then
 * hands the trimmed text back through Submit. Configure sets it up for one named player and loads
 * that history at once. ConfigureForGame fills a picker with the report's players, and each pick
 * reloads the history for that player. A history reply that arrives after the selection has
 * changed is dropped.
 */
using QuabeVio.MissionControl.Logic;
using QuabeVio.Shared.API;
using QuabeVio.Shared.Data.AdminMessages;
using QuabeVio.SharedUi.Elements;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace QuabeVio.MissionControl.Elements.Popups;

/// Step 2 write-up. Shows this user's earlier notices from the same report,
/// then takes the new message. Empty input keeps the dialog open.
public partial class WarnPlayerPopup : PopupBody
{
    private string _reportId = "";
    /// <summary>
    /// Id and name pairs in picker order; picker items are added from this list in the same order,
    /// so SelectedIndex indexes it directly.
    /// </summary>
    private List<(string id, string name)> _players = new();

    public WarnPlayerPopup()
    {
        InitializeComponent();
        // Hides the error row as soon as the admin types anything non-blank.
        warningInput.TextChanged += (a, b) =>
        {
            if (!string.IsNullOrWhiteSpace(warningInput.Text))
                errorRow.Visibility = Visibility.Collapsed;
        };
    }

    /// The user being warned, picked from the report's people.
    public string SelectedTarget
    {
        get
        {
            int i = targetPicker.SelectedIndex;
            // Returns empty when nothing is picked (index -1), which is also the state in the
            // single-player Configure path.
            return (i >= 0 && i < _players.Count) ? _players[i].id : "";
        }
    }

    public void ConfigureForGame(List<(string id, string name)> players, string reportId, int reportCount)
    {
        _players = players;
        _reportId = reportId;
        titleText.Text = "WARN A PLAYER FROM THIS GAME";
        targetRow.Visibility = Visibility.Visible;
        foreach (var (id, name) in players) targetPicker.Items.Add(name);
        historyText.Text = "Choose the player first. Their earlier warnings show here.";
        sendButton.Content = reportCount > 1
            ? "SEND WARNING AND CLOSE " + reportCount + " REPORTS"
            : "SEND WARNING AND CLOSE REPORT";
        helpText.Text += reportCount > 1
            ? " Each reporter is told a warning was given, never what it says."
            : " The reporter is told a warning was given, never what it says.";
        // With exactly one player, preselect them so the admin does not have to pick.
        if (players.Count == 1) targetPicker.SelectedIndex = 0;
    }

    private void OnTargetChanged(object sender, SelectionChangedEventArgs e)
    {
        if (SelectedTarget == "") return;
        errorRow.Visibility = Visibility.Collapsed;
        historyText.Text = "Checking earlier warnings...";
        LoadHistory(_reportId, SelectedTarget);
    }

    public void Configure(string playerName, string reportId, int reportCount)
    {
        titleText.Text = "WARN " + (playerName ?? "").ToUpperInvariant();
        sendButton.Content = reportCount > 1
            ? "SEND WARNING AND CLOSE " + reportCount + " REPORTS"
            : "SEND WARNING AND CLOSE REPORT";
        helpText.Text += reportCount > 1
            ? " Each reporter is told a warning was given, never what it says."
            : " The reporter is told a warning was given, never what it says.";
        // There is no picker here, so target stays empty and matches SelectedTarget, which lets
        // the result through.
        LoadHistory(reportId);
    }

    private async void LoadHistory(string reportId, string target = "")
    {
        List<AdminMessage>? prior = null;
        try
        {
            // Any failure is swallowed and leaves prior null, which is shown below as a load
            // error.
            prior = await ReportsApi.PlayerWarnings(AuthManager.CurentUser.AuthInfo(), reportId, target);
        }
        catch { }
        // UI updates go through the Dispatcher, and the selection is read again here so that a
        // reply for a player who is no longer picked is discarded.
        Dispatcher.Invoke(() =>
        {
            if (target != SelectedTarget) return;   // the admin moved on
            if (prior == null) { historyText.Text = "Could not load earlier warnings."; return; }
            if (prior.Count == 0) { historyText.Text = "No earlier warnings. This is the first one."; return; }
            // The first entry is treated as the latest. Date is Unix milliseconds shown in local
            // time, and a positive AcknowledgedDate counts as seen.
            var last = prior[0];
            string d = DateTimeOffset.FromUnixTimeMilliseconds(last.Date).LocalDateTime.ToString("yyyy-MM-dd HH:mm");
            string seen = last.AcknowledgedDate > 0 ? "seen" : "not seen yet";
            historyText.Text = prior.Count + (prior.Count == 1 ? " earlier warning" : " earlier warnings")
                         + ". Last one " + d + ", " + seen + ": \"" + Trim(last.Body, 140) + "\"";
        });
    }

    private static string Trim(string s, int max)
    {
        // Line breaks become spaces so the quote stays on one line; a 200-character body yields
        // its first 140 characters plus "...".
        s = (s ?? "").Replace("\r", " ").Replace("\n", " ").Trim();
        return s.Length <= max ? s : s.Substring(0, max) + "...";
    }

    private void OnSendClicked(object sender, RoutedEventArgs e)
    {
        string text = (warningInput.Text ?? "").Trim();
        // The target check applies only in game mode, where the picker row is shown. It runs
        // first, so empty text with no player chosen reports the missing player.
        if (targetRow.Visibility == Visibility.Visible && SelectedTarget == "")
        {
            errorRow.Text = "Choose which player gets the warning."; errorRow.Visibility = Visibility.Visible; return;
        }
        if (text.Length == 0)
        {
            errorRow.Text = "Write the warning first."; errorRow.Visibility = Visibility.Visible; return;
        }
        Submit(text);
    }

    private void OnCancelClicked(object sender, RoutedEventArgs e) => Dismiss();
}
