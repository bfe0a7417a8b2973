using QuabeVio.Shared.Data.Streamers;
using System.Windows.Controls;

namespace QuabeVio.MissionControl.Elements
{
    // Edits one featured streamer. Id and IsAutoFromDonor are not editable: they are kept from the value set and
    // given back unchanged, since an Id of "" makes Save create a new streamer.
    public partial class FeaturedStreamerEditor : UserControl
    {
        private string _id = "";
        private bool _isAutoFromDonor;

        /// <summary>
        /// Each read builds a new streamer from the fields; null field values become empty strings.
        /// </summary>
        public FeaturedStreamer FieldValue
        {
            get => new()
            {
                Id = _id,
                DisplayName = displayName.FieldValue ?? "",
                TwitchChannel = twitchChannel.FieldValue ?? "",
                Game = game.FieldValue ?? "",
                Note = note.Text ?? "",
                IsAutoFromDonor = _isAutoFromDonor
            };
            set
            {
                _id = value.Id ?? "";
                _isAutoFromDonor = value.IsAutoFromDonor;
                displayName.FieldValue = value.DisplayName ?? "";
                twitchChannel.FieldValue = value.TwitchChannel ?? "";
                game.FieldValue = value.Game ?? "";
                note.Text = value.Note ?? "";
            }
        }

        public FeaturedStreamerEditor() { InitializeComponent(); }
    }
}
