/*
 * Edits one application access token as a collapsible card: the name and token live in two child
 * fields, and the title mirrors the name. Removal is only reported through OnRemove, for the owner
 * to act on.
 */
using QuabeVio.Shared.Data.Applications;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace QuabeVio.MissionControl.Elements
{
    /// <summary>
    /// Interaction logic for ApplicationAccessTokenEditor.xaml
    /// </summary>
    public partial class ApplicationAccessTokenEditor : UserControl
    {
        public Brush ExpandedBackgroundBrush = new SolidColorBrush(Color.FromRgb(55, 55, 55));

        public bool IsCollapsed
        {
            get { return this.content.Visibility == Visibility.Collapsed; }
            // Collapsed cards get a 10% white background; expanded cards use
            // ExpandedBackgroundBrush.
            set { this.content.Visibility = value ? Visibility.Collapsed : Visibility.Visible; this.Background = value ? new SolidColorBrush(Colors.White) { Opacity = 0.1 } : ExpandedBackgroundBrush; }
        }
        public ApplicationAccessToken FieldValue
        {
            // Each read builds a new token from the current field values.
            get { return new ApplicationAccessToken(this.name.FieldValue, this.accessToken.FieldValue); }
            set
            {
                this.name.FieldValue = value.Name;
                this.accessToken.FieldValue = value.AccessToken;
            }
        }
        public event EventHandler? OnRemove;

        public ApplicationAccessTokenEditor()
        {
            InitializeComponent();
        }

        private void OnCollapseExpand(object sender, RoutedEventArgs e)
        {
            IsCollapsed = !IsCollapsed;
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            // The self-assignment applies the background matching whatever visibility the markup
            // set.
            IsCollapsed = IsCollapsed;
        }

        private void OnNameChanged(object? sender, string e)
        {
            title.Text = e;
        }

        private void OnRemoveClicked(object sender, RoutedEventArgs e)
        {
            OnRemove?.Invoke(this, EventArgs.Empty);
        }

        private void OnRefreshAccessCode(object sender, RoutedEventArgs e)
        {
            // A new random GUID string replaces the token.
            this.accessToken.FieldValue = Guid.NewGuid().ToString();
        }
    }
}
