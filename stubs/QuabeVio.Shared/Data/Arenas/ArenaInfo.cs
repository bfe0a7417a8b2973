// Stand-in for QuabeVio.Shared's arena record: one arena the servers host, with its class config as JSON.
namespace QuabeVio.Shared.Data.Arenas;

public struct ArenaInfo
{
    public string Id { get; set; }
    // "QuickmatchArena", "FreeplayArena", or "" when not chosen.
    public string Class { get; set; } = "";
    public string Name { get; set; } = "";
    // OBTENO1, OBTENO2 or RotWK.
    public string Game { get; set; } = "";
    // "guid:version", or "" for no patch.
    public string PatchId { get; set; } = "";
    public List<string> MandatoryPatchAddons { get; set; } = new();
    public List<string> OptionalPatchAddons { get; set; } = new();
    // "#RRGGBB".
    public string AccentColor { get; set; } = "";
    public string Description { get; set; } = "";
    public string JoinMessage { get; set; } = "";
    public string CategoryId { get; set; } = "";
    // visible, disabled or hidden.
    public string Visibility { get; set; } = "visible";
    public string Config { get; set; } = "";
    public string? LadderRules { get; set; }
    public string? RuleBook { get; set; }

    /// <summary>A new arena with a fresh id.</summary>
    public ArenaInfo()
    {
        Id = System.Guid.NewGuid().ToString();
    }

    public ArenaInfo(string id, string @class, string name, string game, string patchId, List<string> mandatoryPatchAddons, List<string> optionalPatchAddons,
        string accentColor, string description, string joinMessage, string categoryId, string visibility, string config)
    {
        Id = id;
        Class = @class;
        Name = name;
        Game = game;
        PatchId = patchId;
        MandatoryPatchAddons = mandatoryPatchAddons;
        OptionalPatchAddons = optionalPatchAddons;
        AccentColor = accentColor;
        Description = description;
        JoinMessage = joinMessage;
        CategoryId = categoryId;
        Visibility = visibility;
        Config = config;
    }

    /// <summary>The game as the workshop numbers it: OBTENO1 0, OBTENO2 1, anything else 2.</summary>
    public int GameNumber() => Game switch
    {
        "OBTENO1" => 0,
        "OBTENO2" => 1,
        _ => 2,
    };
}
