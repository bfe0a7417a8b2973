/*
 * Shows a reporter's name and feedback text in a popup; accepting submits the reply and context
 * inputs as a two-element array, with null text as empty, and cancelling dismisses with no result.
 */
using System.Windows;

using QuabeVio.SharedUi.Elements;

namespace QuabeVio.MissionControl.Elements.Popups
{
	public partial class FeedbackAcceptPopup : PopupBody
	{
		public FeedbackAcceptPopup(string reporterDisplayName, string feedbackBodyText)
		{
			InitializeComponent();
			reporterField.FieldValue = reporterDisplayName ?? "";
			feedbackBody.Text = feedbackBodyText ?? "";
		}

		private void OnAcceptClicked(object sender, RoutedEventArgs e)
		{
			Submit(new string[] { replyInput.Text ?? "", contextInput.Text ?? "" });
		}

		private void OnCancelClicked(object sender, RoutedEventArgs e)
		{
			Dismiss();
		}
	}
}
