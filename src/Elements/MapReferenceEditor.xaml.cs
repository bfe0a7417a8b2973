/*
 * User control that shows a map's name and exposes a chance value and an include flag, each read
 * from and written to child field controls from the markup.
 */
using System.Windows;
using System.Windows.Controls;
using QuabeVio.ObtenoKit.Data;

namespace QuabeVio.MissionControl.Elements
{
    /// <summary>
    /// Interaction logic for MapReferenceEditor.xaml
    /// </summary>
    public partial class MapReferenceEditor : UserControl
    {
        public ObtenoMap Map
        {
            get { return _map; }
            // The map must not be null, because the setter reads its Name to fill the name
            // display.
            set
            {
                _map = value;
                mapName.Text = value.Name;
            }
        }
        private ObtenoMap _map;
        /// <summary>
        /// Has no backing field here; the value lives only in the chance control's FieldValue.
        /// </summary>
        public int Chance
        {
            get { return chance.FieldValue; }
            set { chance.FieldValue = value; }
        }
        public bool Include
        {
            get { return include.FieldValue; }
            set { include.FieldValue = value; }
        }

        public MapReferenceEditor()
        {
            // Creates the named child controls that these properties use.
            InitializeComponent();
        }
    }
}
