using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;
using QuabeVio.Shared.Data.Arenas;

namespace QuabeVio.MissionControl.Database
{
    /// <summary>
    /// What changed between two versions of one arena, and whether saving it restarts the arena. The class config is
    /// compared as parsed JSON, so a config written back with other spacing or property order counts as unchanged.
    /// </summary>
    public class ArenaChangeImpact
    {
        // Players are in a game set up from these, so a change only takes effect on a restart. The rest is read live.
        static readonly string[] RestartFields = { "Class", "Game", "PatchId", "MandatoryPatchAddons", "OptionalPatchAddons", "Config" };

        readonly List<string> _fields;

        ArenaChangeImpact(List<string> fields) => _fields = fields;

        public bool Changed => _fields.Count > 0;

        public bool NeedsRestart => _fields.Any(RestartFields.Contains);

        public static ArenaChangeImpact Compare(ArenaInfo before, ArenaInfo after)
        {
            JObject a = JObject.FromObject(before), b = JObject.FromObject(after);
            a["Config"] = Parse(before.Config);
            b["Config"] = Parse(after.Config);
            return new ArenaChangeImpact(a.Properties().Select(p => p.Name).Where(name => !JToken.DeepEquals(Text(a[name]), Text(b[name]))).ToList());
        }

        // A null text is the same as an empty one.
        static JToken? Text(JToken? token) => token?.Type == JTokenType.Null ? "" : token;

        // An empty config is the same as "{}". Text that is not JSON is compared as text.
        static JToken Parse(string? json)
        {
            try { return JToken.Parse(string.IsNullOrEmpty(json) ? "{}" : json); }
            catch (Newtonsoft.Json.JsonReaderException) { return new JValue(json ?? ""); }
        }

        /// <summary>One line, for example "Ranked 1v1: patch id, config changed. Saving restarts it: players inside go back to the arena list and running games end."</summary>
        public string Summary(string arenaName)
        {
            string what = string.Join(", ", _fields.Select(f => Regex.Replace(f, "(?<!^)([A-Z])", " $1").ToLowerInvariant()));
            return (string.IsNullOrEmpty(arenaName) ? "An arena" : arenaName) + ": " + what + " changed. "
                + (NeedsRestart ? "Saving restarts it: players inside go back to the arena list and running games end." : "Applied live. Nobody is kicked.");
        }
    }
}
