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
        // Started by ReplayInfoEditor with a replay handoff: show only the replay runner.
        int runner = Array.IndexOf(e.Args, "--replay-runner");
        if (runner >= 0)
        {
            if (runner + 1 < e.Args.Length && ReplayRunnerWindow.TryRead(e.Args[runner + 1], out var replay, out var viewer))
                new ReplayRunnerWindow(replay, viewer).Show();
            else
                Shutdown();
            return;
        }
        UpdateManager.CleanUpLeftovers();
        new MainWindow().Show();
    }
}
