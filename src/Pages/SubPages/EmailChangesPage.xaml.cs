/*
 * Runs an admin page that lists email-change requests for one chosen view, shows the selected
 * request's details, and lets the admin reveal the full addresses, approve or deny. The list loads
 * once on the first Loaded event, again when the view dropdown changes, and again after every
 * decision. The list control's callbacks all read _rows by position, so each reload replaces _rows
 * first and then refreshes the control so the positions match. Selecting an entry calls Show,
 * while reveal and the decision handlers read the selected row through Current.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using QuabeVio.MissionControl.Logic;
using QuabeVio.Shared.API;
using QuabeVio.Shared.Data.Accounts;

namespace QuabeVio.MissionControl.Pages.SubPages {
    public partial class EmailChangesPage : UserControl {
        /// <summary>
        /// Makes sure a repeated Loaded event does not reload the list again. It also tells
        /// OnViewChanged whether a reload is allowed yet.
        /// </summary>
        private bool _loaded;
        private List<EmailChangeAdminRow> _rows = new List<EmailChangeAdminRow>();
        /// <summary>
        /// View key sent to AdminList. It starts as "waiting" and is then replaced by the Tag of
        /// the item picked in the view dropdown.
        /// </summary>
        private string _view = "waiting";

        public EmailChangesPage( ) {
            InitializeComponent();

            // Every callback reads _rows by position, and the filter accepts all entries, so an
            // entry's index is always its row's index.
            this.requests.GetEntryCount = () => this._rows.Count;
            this.requests.EmptyText = "Nothing here. New requests show up once the player has opened the link we sent to the new address.";
            this.requests.FilterEntry = ( _ ) => true;

            this.requests.RenderEntry = ( entry ) => {
                var row = this._rows[ entry.Index ];
                entry.Title = $"{( string.IsNullOrEmpty( row.DisplayName ) ? "(unknown player)" : row.DisplayName )} · {row.NewEmailMasked}";
                // Highlights the rows that are in awaiting_review and so need a decision.
                entry.Marked = row.State == "awaiting_review";
            };

            this.requests.SelectedEntryChanged = () => {
                // An index of -1 or one past the end, for example after a reload, hides the
                // details panel and does not index _rows.
                if( this.requests.SelectedEntryIndex < 0 || this.requests.SelectedEntryIndex >= this._rows.Count ) {
                    this.info.Visibility = Visibility.Collapsed;
                    return;
                }
                this.Show( this._rows[ this.requests.SelectedEntryIndex ] );
                this.info.Visibility = Visibility.Visible;
            };

            this.Loaded += ( s, e ) => {
                if( this._loaded ) { return; }
                this._loaded = true;
                this.OnReload( s, e );
            };
        }

        private async void OnReload( object sender, RoutedEventArgs e ) {
            // Not awaited, so the badge refresh runs alongside the list load.
            MissionControlPage.RefreshActionBadgesAsync();
            AdminUi.SetBusy( this.refresh, true );
            try {
                this.info.Visibility = Visibility.Collapsed;
                // Clears the selection before _rows is replaced, so no old index points into the
                // new list.
                this.requests.SelectedEntryIndex = -1;

                var list = await EmailChangeApi.AdminList( AuthManager.CurentUser.AuthInfo(), this._view );
                if( list is null ) {
                    AdminUi.Toast( "Could not load email changes. Try reload.", AdminUi.ToastKind.Error );
                }
                // When the load fails, the toast is shown and the list is emptied, so EmptyText
                // appears instead of stale rows.
                this._rows = list?.Rows ?? new List<EmailChangeAdminRow>();
                this.requests.UpdateVirtualizer( true, false, true );
                this.requests.FilterUpdated();
            }
            finally {
                AdminUi.SetBusy( this.refresh, false );
            }
        }

        private void OnViewChanged( object sender, SelectionChangedEventArgs e ) {
            var tag = ( this.viewFilter?.SelectedItem as ComboBoxItem )?.Tag as string;
            // A missing tag or the current view does nothing, which avoids a duplicate reload.
            // Before the first load, only _view is updated, and the Loaded handler then loads that
            // view.
            if( tag is null || tag == this._view ) { return; }
            this._view = tag;
            if( this._loaded ) { this.OnReload( sender, e ); }
        }

        /// <summary>
        /// Null when nothing valid is selected. Every action handler stops on null.
        /// </summary>
        private EmailChangeAdminRow Current =>
            this.requests.SelectedEntryIndex >= 0 && this.requests.SelectedEntryIndex < this._rows.Count
                ? this._rows[ this.requests.SelectedEntryIndex ]
                : null;

        /// <summary>
        /// Without full, the masked addresses are shown. OnReveal passes the unmasked pair and
        /// redraws the same row.
        /// </summary>
        private void Show( EmailChangeAdminRow r, ( string Old, string New )? full = null ) {
            this.playerName.Text = string.IsNullOrEmpty( r.DisplayName ) ? "(unknown player)" : r.DisplayName;

            // Mode refines awaiting_review and pending_confirmation. Any state not listed is shown
            // as its raw string. In the grace_period case, Replace strips the "on " that When
            // adds, so the text reads "until" followed by the timestamp.
            this.stateText.Text = r.State switch {
                "awaiting_review" when r.Mode == "grace" => $"Lost the old address. Confirmed the new one {When( r.ConfirmedAtMs )}, and the old address had 7 days to object and did not. Check this is really the owner.",
                "awaiting_review" => $"Confirmed the new address {When( r.ConfirmedAtMs )}. Waiting for a decision.",
                "pending_confirmation" when r.Mode == "both" => "Waiting for both addresses to open their links. It goes through on its own once they do.",
                "pending_confirmation" => "Has not opened the link we sent yet. Nothing to decide until they do.",
                "grace_period" => $"Lost the old address. Waiting period runs until {When( r.GraceEndsAtMs ).Replace( "on ", "" )}, then it comes here.",
                "approved" => string.IsNullOrEmpty( r.DecidedByName ) && r.Mode == "both" ? "Confirmed by both addresses, no review needed." : "Approved.",
                "denied" => "Turned down.",
                "disputed" => "Stopped: the old address said it did not ask for this.",
                _ => r.State,
            };

            this.fromText.Text = full?.Old ?? r.OldEmailMasked;
            this.toText.Text = full?.New ?? r.NewEmailMasked;
            this.metaText.Text = $"Asked {When( r.RequestedAtMs )} from the {( r.Surface == "arena" ? "Arena" : "website" )}"
                + ( string.IsNullOrEmpty( r.MostPlayedArena ) ? "" : $" · plays mostly {r.MostPlayedArena}" );

            // The reveal button appears only while the addresses are still masked and the admin
            // may decide this row.
            this.revealButton.Visibility = ( full is null && r.MayDecide ) ? Visibility.Visible : Visibility.Collapsed;
            this.decisionPanel.Visibility = r.MayDecide ? Visibility.Visible : Visibility.Collapsed;
            this.noteBox.Text = "";

            // These three states are final.
            var done = r.State == "approved" || r.State == "denied" || r.State == "disputed";
            // The decided line also appears for awaiting_review rows that this admin may not
            // decide, and it uses the explanation text below.
            this.decidedText.Visibility = ( done || ( r.State == "awaiting_review" && !r.MayDecide ) ) ? Visibility.Visible : Visibility.Collapsed;
            this.decidedText.Text = done
                ? $"{(r.State == "approved" ? "Approved" : r.State == "disputed" ? "Stopped by the old address" : "Turned down")}"
                  + (string.IsNullOrEmpty( r.DecidedByName ) ? "" : $" by {r.DecidedByName}") + $" {When( r.DecidedAtMs )}"
                  + ( string.IsNullOrWhiteSpace( r.DecisionNote ) ? "." : $": {r.DecisionNote}" )
                : "You cannot decide this one: it is your own account, or the player outranks you.";
        }

        /// <summary>
        /// A value of zero or below yields "", so the sentences that use it simply leave out the
        /// time. For example, 0 gives "Asked  from the website".
        /// </summary>
        private static string When( long ms ) => ms > 0
            ? "on " + DateTimeOffset.FromUnixTimeMilliseconds( ms ).LocalDateTime.ToString( "yyyy-MM-dd HH:mm" )
            : "";

        private async void OnReveal( object sender, RoutedEventArgs e ) {
            var r = this.Current;
            if( r is null ) { return; }

            // The button stays busy only for the duration of the request.
            AdminUi.SetBusy( this.revealButton, true );
            var full = await EmailChangeApi.AdminReveal( AuthManager.CurentUser.AuthInfo(), r.Id );
            AdminUi.SetBusy( this.revealButton, false );

            if( full is null ) {
                AdminUi.Toast( "Could not show the addresses.", AdminUi.ToastKind.Error );
                return;
            }
            // The selection may have changed while this was loading.
            if( !ReferenceEquals( this.Current, r ) ) { return; }
            // Shows the same row again, now with the unmasked addresses. This also clears the note
            // box.
            this.Show( r, full );
        }

        private void OnApprove( object sender, RoutedEventArgs e ) {
            var r = this.Current;
            if( r is null ) { return; }
            // The note is read at click time, so changes typed while the confirmation dialog is
            // open are not sent.
            var note = this.noteBox.Text.Trim();

            // The dialog text uses toText, which holds the unmasked address if the addresses were
            // revealed. The decision runs only from the confirmation callback.
            AdminUi.Confirm(
                "Approve email change",
                $"Change the sign-in address of {( string.IsNullOrEmpty( r.DisplayName ) ? "this player" : r.DisplayName )} to {this.toText.Text}? Both addresses get an email.",
                async () => await this.Decide( r, () => EmailChangeApi.AdminApprove( AuthManager.CurentUser.AuthInfo(), r.Id, note ),
                    "Approved. The player signs in with the new address from now on." ),
                "APPROVE"
            );
        }

        /// <summary>
        /// Denying has no confirmation step and calls Decide directly.
        /// </summary>
        private async void OnDeny( object sender, RoutedEventArgs e ) {
            var r = this.Current;
            if( r is null ) { return; }
            var note = this.noteBox.Text.Trim();
            await this.Decide( r, () => EmailChangeApi.AdminDeny( AuthManager.CurentUser.AuthInfo(), r.Id, note ),
                "Turned down. The player has been told." );
        }

        /// <summary>
        /// call returns a status string, and only "ok" counts as success. An empty string is
        /// reported as an unreachable server, and any code not listed is reported as the request no
        /// longer existing.
        /// </summary>
        private async Task Decide( EmailChangeAdminRow r, Func<Task<string>> call, string success ) {
            AdminUi.SetBusy( this.decisionPanel, true );
            var code = await call();
            AdminUi.SetBusy( this.decisionPanel, false );

            if( code == "ok" ) {
                AdminUi.Toast( success, AdminUi.ToastKind.Success );
            }
            else {
                AdminUi.Toast( code switch {
                    "not_waiting" => "That request was already decided or withdrawn.",
                    "unauthorized" => "You cannot decide this one: it is your own account, the player outranks you, or they are outside your arenas.",
                    "email_already_in_use" => "Nothing changed: another account now uses that address. Turn it down with a note.",
                    "no_account" => "Nothing changed: the account no longer exists.",
                    "" => "Could not reach the server. Nothing changed.",
                    _ => "That request no longer exists.",
                }, AdminUi.ToastKind.Error );
            }

            // Reloads after both success and failure, so the row shows its state from the server.
            // The reload also clears the selection.
            this.OnReload( this, new RoutedEventArgs() );
        }
    }
}
