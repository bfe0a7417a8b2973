/*
 * Once started, polls for a client update every 10 seconds in the background, and when one is
 * found shows a popup whose callback shuts the application down, then stops polling. The started
 * flag makes repeated starts no-ops, and check errors are ignored until the next poll.
 */
using System.Threading;
using System.Windows;

namespace QuabeVio.MissionControl.Logic
{
    public static class VersionManager
    {
        private static bool _started = false;

        public static void StartVersionManager()
        {
            if (_started)
                return;

            _started = true;

            new Thread(CheckVersion) { IsBackground = true }.Start();
        }

        public static async void CheckVersion()
        {
            while (true)
            {
                try
                {
                    if (await UpdateManager.CheckForUpdates())
                    {
                        // The new thread has no synchronization context, so code after the await
                        // runs off the UI thread and the popup is marshalled through the main
                        // window's dispatcher.
                        MainWindow.Instance.Dispatcher.Invoke(() =>
                        {
                            QuabeVio.SharedUi.Elements.PopupVisualizer.ShowPopup(new SharedUi.Elements.BuiltInPopups.MessagePopup("CLIENT OUT OF DATE", "Your Mission Control client is out of date and needs to be updated now!", true), a => { Application.Current.Shutdown(); }, null);
                        });
                        break;
                    }
                }
                catch
                {
                }
                Thread.Sleep(10000);
            }
        }
    }
}
