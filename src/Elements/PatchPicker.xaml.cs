/*
 * Lets the user choose a game and a workshop patch for it, loading the patch options
 * asynchronously from the workshop query service. Setting PatchId refreshes the options. A game
 * change clears the patch, which triggers that refresh. While the options load, the main window
 * takes no mouse input.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Controls;
using QuabeVio.SharedUi.Elements;
using QuabeVio.WorkshopKit.Logic;

namespace QuabeVio.MissionControl.Elements;

public partial class PatchPicker : UserControl
{
    /// <summary>
    /// Holds the last known game so GameChanged can ignore repeated values; the Game getter reads
    /// the field instead.
    /// </summary>
    private string _game = "OBTENO1";
    private string _patchId = "";

    public string Game
    {
        get => game.FieldValue;
        set {
            _game = value;
            game.FieldValue = value;
        }
    }
    
    public string PatchId
    {
        get => _patchId;
        set
        {
            _patchId = value;
            UpdatePatchOptions();
        }
    }
    
    public event EventHandler<string>? OnGameChanged;

    public event EventHandler<string>? OnPatchChanged;
    
    public PatchPicker()
    {
        InitializeComponent();

        game.Options = new Dictionary<string, string>
            {
                { "OBTENO1", "OBTENO1" },
                { "OBTENO2", "OBTENO2" },
                { "RotWK", "RotWK" },
            }
            .ToList();
    }

    private async void UpdatePatchOptions()
    {
        MainWindow.Instance.IsHitTestVisible = false;
        
        try
        {
            // The empty key means no enforced patch, so an empty PatchId always matches and skips
            // the lookup below.
            var baseOptions = new List<KeyValuePair<string, string>>() { new ("", "Not enforced") };

            // Any game other than OBTENO1 and OBTENO2 is sent as 2, which also covers RotWK.
            var entries = await ObtenoWorkshopQueryManager.Query(
                "",
                Game switch { "OBTENO1" => 0, "OBTENO2" => 1, _ => 2 },
                -2,
                0,
                0,
                ""
            );

            // Keys join guid and version with a colon, so guid abc at version 3 becomes abc:3.
            var options = baseOptions.Concat(entries.Select(x => new KeyValuePair<string, string>(
                x.Guid + ":" + x.Version,
                x.Name
            ))).ToList();

            // A patch missing from the query results is fetched by id and put first; if that fetch
            // fails, it is left out.
            if (!options.Any(x => x.Key == _patchId))
            {
                try
                {
                    var entry = await ObtenoWorkshopQueryManager.Get(_patchId);
                    options.Insert(0, new (_patchId, $"{entry.Name} ({entry.Version})"));
                }
                catch {}
            }

            patch.Options = options;
            patch.FieldValue = _patchId;
        }
        catch {}
        
        // Reached after success or any swallowed failure, so mouse input is restored either way.
        MainWindow.Instance.IsHitTestVisible = true;
    }

    private void GameChanged(object sender, string newGame)
    {
        if (_game != newGame)
        {
            _game = newGame;
            OnGameChanged?.Invoke(this, newGame);
            PatchId = "";
        }
    }

    private void PatchChanged(object sender, string newPatch)
    {
        if (_patchId != newPatch)
        {
            _patchId = newPatch;
            OnPatchChanged?.Invoke(this, newPatch);
        }
    }
}
