/*
 * Shows one statistics data point (measurement, local time, comment) in a panel that can collapse.
 * Setting FieldValue fills the three text fields. IsCollapsed is derived from the content's
 * visibility, and its setter also swaps the background. OnLoaded reassigns the current state so
 * the background matches whatever visibility the markup started with.
 */
using QuabeVio.Shared.Data.Statistics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace QuabeVio.MissionControl.Elements
{
    public partial class StatisticsDataPointEditor : UserControl
    {
        public bool IsCollapsed
        {
            set
            {
                content.Visibility = value ? Visibility.Collapsed : Visibility.Visible;
                if (!value)
                {
                    Background = ExpandedBackgroundBrush;
                }
                else
                {
                    // Collapsed state gets a fresh white brush at 10% opacity each time, so the
                    // shared ExpandedBackgroundBrush is never changed.
                    Background = new SolidColorBrush(Colors.White);
                    Background.Opacity = 0.1;
                }
            }
            get
            {
                return content.Visibility == Visibility.Collapsed;
            }
        }

        private DataPoint _fieldValue;
        public DataPoint FieldValue
        {
            set
            {
                _fieldValue = value;
                measurement.Text = value.Measurement.ToString();
                date.Text = System.DateTimeOffset.FromUnixTimeMilliseconds(value.Date).DateTime.ToLocalTime().ToString("yyyy-MM-dd HH:mm");
                comment.Text = value.Comment ?? "";
            }
            get
            {
                return _fieldValue;
            }
        }

        /// <summary>
        /// This is a public field, so replacing it repaints nothing until IsCollapsed is set again.
        /// </summary>
        public Brush ExpandedBackgroundBrush = new SolidColorBrush(Color.FromRgb(55, 55, 55));

        public StatisticsDataPointEditor()
        {
            InitializeComponent();
        }

        private void OnCollapseExpand(object sender, RoutedEventArgs e)
        {
            IsCollapsed = !IsCollapsed;
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            // Assigning the getter's value back runs the setter, which applies the matching
            // background without changing visibility.
            IsCollapsed = IsCollapsed;
        }
    }
}
