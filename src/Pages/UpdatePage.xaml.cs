/*
 * Wraps an update screen whose UpdateProgress property reads and writes the progress bar directly.
 */
using System.Windows;
using System.Windows.Controls;

namespace QuabeVio.MissionControl.Pages;

public partial class UpdatePage : UserControl
{
    public double UpdateProgress
    {
        get => update_progressBar.Progress;
        set => update_progressBar.Progress = value;
    }

    public UpdatePage()
    {
        InitializeComponent();
    }
}
