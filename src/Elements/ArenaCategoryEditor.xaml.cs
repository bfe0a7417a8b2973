/*
 * Edits an arena category's name and visibility and points both thumbnail controls at its id. Any
 * name or visibility edit raises FieldValueChanged.
 */
using QuabeVio.Shared.Data.Games;
using QuabeVio.SharedUi.Elements;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace QuabeVio.MissionControl.Elements
{
    public partial class ArenaCategoryEditor : UserControl
    {
        public event EventHandler? FieldValueChanged;

        /// <summary>
        /// The id has no input field, so it is held here to round-trip through FieldValue.
        /// </summary>
        private string Id = "";

        public ArenaCategory FieldValue
        {
            get => new ArenaCategory(Id, name.FieldValue, visibility.FieldValue);
            set
            {
                Id = value.Id;
                name.FieldValue = value.Name;
                visibility.FieldValue = value.Visibility;
                
                thumbnail.ArenaId = value.Id;
                horizontalThumbnail.ArenaId = value.Id;
            }
        }


        public ArenaCategoryEditor()
        {
            InitializeComponent();

            // Keys are the lowercased names and labels keep their capitals, so the key visible is
            // shown as Visible.
            visibility.Options = new[] { "Visible", "Disabled", "Hidden" }.Select(x => new KeyValuePair<string, string>(x.ToLower(), x)).ToList();
        }

        void OnNameChanged(object sender, string e) =>
            FieldValueChanged?.Invoke(this, EventArgs.Empty);

        void OnVisibilityChanged(object sender, string e) =>
            FieldValueChanged?.Invoke(this, EventArgs.Empty);
    }
}
