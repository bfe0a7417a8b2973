using System.Windows;
using QuabeVio.MissionControl.Logic;
using QuabeVio.MissionControl.Pages;

namespace QuabeVio.MissionControl;

public partial class MainWindow : Window
{
    public static MainWindow Instance = null!;

    public MainWindow()
    {
        InitializeComponent();
        Instance = this;
        Loaded += OnLoaded;
    }

    // A release build first brings itself up to date; Update restarts the program when it installs a build.
    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        if (App.IsReleaseBuild && await UpdateManager.CheckForUpdates())
        {
            var page = new UpdatePage();
            content.Child = page;
            await UpdateManager.Update("main", p => Dispatcher.Invoke(() => page.UpdateProgress = p));
        }
        content.Child = new SignInPage();
    }
}
