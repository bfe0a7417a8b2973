/*
 * Shows one report history action as read-only text: setting FieldValue fills the date, acting
 * player and comment controls.
 */
using System;
using System.Windows.Controls;
using QuabeVio.Shared.Data.Reports;
using QuabeVio.MissionControl.Logic;

namespace QuabeVio.MissionControl.Elements
{
    public partial class ReportHistoryItemEditor : UserControl
    {
        private ReportInfoActionRecord _fieldValue;
        public ReportInfoActionRecord FieldValue
        {
            get => _fieldValue;
            // The value must not be null, because every field is read from it.
            set
            {
                _fieldValue = value;
                // Date is read as Unix milliseconds and shown in local time to the minute; for
                // example, 0 in a UTC zone shows as 1970-01-01 00:00.
                date.Text = DateTimeOffset.FromUnixTimeMilliseconds(value.Date).DateTime.ToLocalTime().ToString("yyyy-MM-dd HH:mm");
                player.Player = AdminLabels.PublicInfoOf(value.ActionTakenByAccountUuid);
                comment.Text = value.ActionComment;
            }
        }

        public ReportHistoryItemEditor()
        {
            InitializeComponent();
        }
    }
}
