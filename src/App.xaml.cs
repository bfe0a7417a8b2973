using System.Windows;
using QuabeVio.MissionControl.Logic;

namespace QuabeVio.MissionControl;

public partial class App : Application
{
#if RELEASE
    public static bool IsReleaseBuild => true;
#else
    public static bool IsReleaseBuild => false;
#endif

    private void OnStartup(object sender, StartupEventArgs e)
    {
        UpdateManager.CleanUpLeftovers();
        new MainWindow().Show();
    }
}
