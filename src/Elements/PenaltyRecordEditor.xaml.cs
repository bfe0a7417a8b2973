/*
 * Shows one account penalty record: assigning FieldValue writes its date, penalty text and
 * optional admin note into the named text elements.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using QuabeVio.Shared.Data.Accounts;

namespace QuabeVio.MissionControl.Elements;

public partial class PenaltyRecordEditor : UserControl
{
    private PlayerAccountPenaltyRecord _fieldValue;

    public PlayerAccountPenaltyRecord FieldValue
    {
        get => _fieldValue;
        set
        {
            _fieldValue = value;

            // Date holds Unix milliseconds; that UTC moment is converted to the local clock and
            // shown to the minute.
            date.Text = DateTimeOffset
                .FromUnixTimeMilliseconds(value.Date)
                .DateTime
                .ToLocalTime()
                .ToString("yyyy-MM-dd HH:mm");
            
            penalty.Text = value.Penalty;

            // A blank or whitespace-only note hides the line entirely.
            adminNote.Text = string.IsNullOrWhiteSpace(value.AdminComment) ? "" : $"Admin notes: {value.AdminComment.Trim()}";
            adminNote.Visibility = string.IsNullOrWhiteSpace(value.AdminComment) ? Visibility.Collapsed : Visibility.Visible;
        }
    }
    
    public PenaltyRecordEditor()
    {
        InitializeComponent();
    }
}
