// Stand-in for the outside library ObtenoClient, which starts one of the three games and drives it. The games are host
// programs that can't be had here: a client goes through the steps ReplayRunnerWindow waits for and then reports that
// the game ended, without starting one.
using QuabeVio.ObtenoKit.Logic;

namespace QuabeVio.ObtenoClient.Data
{
    public enum ObtenoClientRoleEnum
    {
        REPLAY,
    }
}

namespace QuabeVio.ObtenoClient.Clients.Abstract
{
    using QuabeVio.ObtenoClient.Data;

    public abstract class ObtenoClient : IDisposable
    {
        public const string ClosedByUser = "Game closed by user";
        // ReplayRunnerWindow minimizes once Continue has returned; the end is reported after that.
        private static readonly TimeSpan EndDelay = TimeSpan.FromSeconds(1.5);

        public ObtenoClientRoleEnum ObtenoClientRole { get; set; }
        public string RequestedUsername { get; set; } = "";
        public string MainOverlayText { get; set; } = "";
        public string RequestedModPath { get; set; } = "";
        public bool ShowInGameTimer { get; set; }
        // Called once when the game ends, with ClosedByUser for a normal end or the reason it stopped.
        public Action<string>? ObtenoGameClosedByUser { get; set; }

        protected abstract string GameName { get; }

        private int _ended;

        private string ReplayPath => ObtenoReplayHelper.GetReplayFilePath(ObtenoRegistryManager.GameNameToInt(GameName));

        /// <summary>Checks what the game would be started with: in replay role, the downloaded replay file.</summary>
        public Task Launch()
        {
            if (ObtenoClientRole == ObtenoClientRoleEnum.REPLAY && !File.Exists(ReplayPath))
                throw new FileNotFoundException("There is no downloaded replay to play.", ReplayPath);
            return Task.CompletedTask;
        }

        /// <summary>Would hand the game over to the player; here it reports that no game was started.</summary>
        public Task Continue()
        {
            var reason = GameName + " is not part of this Mission Control build, so no game was started. The replay file is saved at " + ReplayPath + ".";
            _ = Task.Run(async () =>
            {
                await Task.Delay(EndDelay);
                End(reason);
            });
            return Task.CompletedTask;
        }

        private void End(string reason)
        {
            if (Interlocked.Exchange(ref _ended, 1) == 0)
                ObtenoGameClosedByUser?.Invoke(reason);
        }

        public void Dispose() => End(ClosedByUser);
    }
}

namespace QuabeVio.ObtenoClient.Clients.Obteno1
{
    public class Obteno1Client : Abstract.ObtenoClient
    {
        protected override string GameName => "OBTENO1";
    }
}

namespace QuabeVio.ObtenoClient.Clients.Obteno2
{
    public class Obteno2Client : Abstract.ObtenoClient
    {
        protected override string GameName => "OBTENO2";
    }
}

namespace QuabeVio.ObtenoClient.Clients.Rotwk
{
    public class RotwkClient : Abstract.ObtenoClient
    {
        protected override string GameName => "RotWK";
    }
}
