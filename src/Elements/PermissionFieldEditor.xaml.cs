/*
 * A clickable row that wraps a checkbox for one permission, identified by PermissionId. Clicking
 * anywhere on the row flips the value unless the control is disabled or the checkbox is read-only.
 * Each value change shows or hides a fill and a rail and bolds the title to mark the checked
 * state.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace QuabeVio.MissionControl.Elements;

public partial class PermissionFieldEditor : UserControl
{
    public string Title
    {
        get => title.Text;
        set => title.Text = value;
    }

    public bool FieldValue
    {
        get => checkbox.FieldValue;
        set
        {
            checkbox.FieldValue = value;
            UpdateCheckedLook();
        }
    }

    public event EventHandler? OnFieldValueChanged;
    
    public string PermissionId { get; set; } = "";
    
    public PermissionFieldEditor()
    {
        InitializeComponent();
        
        UpdateCheckedLook();
    }
    
    private void CheckboxFieldValueChanged(object sender, bool e)
    {
        UpdateCheckedLook();
        OnFieldValueChanged?.Invoke(this, EventArgs.Empty);
    }

    private void OnRowClicked(object sender, MouseButtonEventArgs e)
    {
        if (!IsEnabled || checkbox.IsReadOnly)
        {
           return;
        }

        FieldValue = !FieldValue;
        // Marking the event handled stops it from routing further once the toggle is applied.
        e.Handled = true;
    }

    private void UpdateCheckedLook()
    {
        // Skips styling while any named part is still unassigned, as when the method runs before
        // InitializeComponent has connected them.
        if (checkedFill == null || checkedRail == null || title == null)
        {
            return;
        }

        var isChecked = checkbox.FieldValue;

        checkedFill.Visibility = isChecked ? Visibility.Visible : Visibility.Collapsed;
        checkedRail.Visibility = isChecked ? Visibility.Visible : Visibility.Collapsed;
        title.FontWeight = isChecked ? FontWeights.SemiBold : FontWeights.Normal;
    }
}
