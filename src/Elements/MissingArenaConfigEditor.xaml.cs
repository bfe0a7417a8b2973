/*
 * Code-behind for an arena config editor that only loads its XAML.
 */
using System.Windows.Controls;

namespace QuabeVio.MissionControl.Elements;

public partial class MissingArenaConfigEditor : ArenaClassConfigEditor
{
    public MissingArenaConfigEditor()
    {
        InitializeComponent();
    }
}
