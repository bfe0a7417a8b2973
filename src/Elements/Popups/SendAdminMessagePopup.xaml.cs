/*
 * Collects a subject, a body and a blocking choice for an admin message to one recipient, then
 * sends it off the UI thread. A loading popup covers the send. On success the created message's id
 * is submitted as this popup's result. A refusal or a thrown exception shows a failure popup and
 * leaves this form open for another try.
 */
using System.Windows;

using QuabeVio.Shared.API;
using QuabeVio.Shared.Data.AdminMessages;

using QuabeVio.MissionControl.Logic;
using QuabeVio.SharedUi.Elements;
using QuabeVio.SharedUi.Elements.BuiltInPopups;

namespace QuabeVio.MissionControl.Elements.Popups
{
	public partial class SendAdminMessagePopup : PopupBody
	{
		/// <summary>
		/// Setting the id also shows it in the recipient field; set RecipientLabel afterwards to
		/// show a name instead, since both write to the same field.
		/// </summary>
		public string RecipientUuid
		{
			get
			{
				return this._toUuid;
			}
			set
			{
				this._toUuid = value;
				this.recipient.FieldValue = value;
			}
		}
		public string RecipientLabel
		{
			set
			{
				this.recipient.FieldValue = value;
			}
		}
		private string _toUuid = "";

		public SendAdminMessagePopup()
		{
			InitializeComponent();
		}

		private void OnSendClicked(object sender, RoutedEventArgs e)
		{
			this.errorRow.Visibility = Visibility.Hidden;

			string subject = this.subjectInput.FieldValue ?? "";
			string body = this.bodyInput.Text ?? "";

			// Both fields need non-whitespace text; otherwise only the error row appears and
			// nothing is sent.
			if (string.IsNullOrWhiteSpace(subject) || string.IsNullOrWhiteSpace(body))
			{
				this.errorRow.Visibility = Visibility.Visible;
				return;
			}

			AdminMessage msg = new AdminMessage("", 0, "", this._toUuid, subject, body, this.blockingToggle.Selected);

			LoadingPopup loading = new LoadingPopup();
			PopupVisualizer.ShowPopup(loading);

			_ = System.Threading.Tasks.Task.Run(async () =>
			{
				AdminMessage? created;
				// A send that throws is reported like one the server refused.
				try { created = await AdminMessagesApi.SendOrUpdate(AuthManager.CurentUser.AuthInfo(), msg); }
				catch { created = null; }
				// Work moves back to the UI thread because dismissing popups, showing popups and
				// Submit all touch WPF elements.
				this.Dispatcher.Invoke(() =>
				{
					loading.Dismiss();

					if (created == null)
					{
						// The server returned no message, so report the failure.
						PopupVisualizer.ShowPopup(new MessagePopup("FAILED", "The server didn't accept the message. Try again."));
						return;
					}

					Submit(new string[] { created.Value.Id });
				});
			});
		}

		private void OnCancelClicked(object sender, RoutedEventArgs e)
		{
			Dismiss();
		}
	}
}
