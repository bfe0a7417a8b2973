/*
 * Edits one branch of an application and uploads new builds to it. Update checks the chosen file's
 * name against the application name and asks for confirmation on a mismatch. It then uploads
 * through ApplicationDatabase while a progress bar replaces the update button. Afterwards it
 * recomputes the file's MD5 hash and raises the version's build number when an earlier hash
 * existed and has changed.
 */
using QuabeVio.MissionControl.Database;
using QuabeVio.SharedUi.Elements;
using QuabeVio.SharedUi.Elements.BuiltInPopups;
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Shapes;
using QuabeVio.Shared.Data.Applications;
using Microsoft.Win32;
using QuabeVio.Shared.Utils;

namespace QuabeVio.MissionControl.Elements
{
    public partial class ApplicationBranchEditor : UserControl
    {
        public Brush ExpandedBackgroundBrush = new SolidColorBrush(Color.FromRgb(55, 55, 55));

        public bool IsCollapsed
        {
            get => content.Visibility == Visibility.Collapsed;
            set
            {
                content.Visibility = value ? Visibility.Collapsed : Visibility.Visible;
                // Collapsed rows get a white overlay at 10% opacity. Expanded rows use
                // ExpandedBackgroundBrush, a gray of 55,55,55 unless it is replaced.
                Background = value ? new SolidColorBrush(Colors.White) { Opacity = 0.1 } : ExpandedBackgroundBrush;
            }
        }

        public ApplicationInfo Application { get; set; }

        public ApplicationBranch FieldValue
        {
            // Builds a new ApplicationBranch from the three fields on each read, so edits typed
            // into the fields need no sync step.
            get => new ApplicationBranch(name.FieldValue, md5hash.FieldValue, version.FieldValue);
            set
            {
                name.FieldValue = value.Name;
                md5hash.FieldValue = value.Md5Hash;
                version.FieldValue = value.Version;
            }
        }

        public bool IsUpdating
        {
            get => uploadProgress.Visibility == Visibility.Visible;
            set
            {
                // The text is reset each time the bar is shown, because the upload later changes
                // it to GENERATING HASH...
                if(value)
                    uploadProgress.ProgressText = "...";
                uploadProgress.Visibility = value ? Visibility.Visible : Visibility.Collapsed;
                button_update.Visibility = value ? Visibility.Collapsed : Visibility.Visible;
            }
        }

        public event EventHandler? OnRemove;

        public ApplicationBranchEditor()
        {
            InitializeComponent();
        }

        public void Update(string sourcePath)
        {
            // Every space-separated word of the lowercased application name must appear in the
            // lowercased file name without its extension. For an application named Star Runner,
            // starrunner_v2.zip passes and uploads at once. runner.zip lacks star, so it goes
            // through the popup, which calls upload only on confirm.
            if(Application.Name.ToLower().Split(' ').Any(x => !System.IO.Path.GetFileNameWithoutExtension(sourcePath).ToLower().Contains(x)))
            {
                PopupVisualizer.ShowPopup(new ConfirmPopup("CONFIRM UPLOAD", $"You are about to upload '{System.IO.Path.GetFileName(sourcePath)}' to the '{name.FieldValue}' branch of '{Application.Name}'. The name of the file does not contain the name of the application. Are you sure this is the right file?", "CONFIRM", "CANCEL"), x => upload());
                return;
            }

            // Progress reports are applied through the Dispatcher so the bar is changed on the UI
            // thread.
            void processProgress(int progress) =>
                Dispatcher.Invoke(() => uploadProgress.Progress = progress);

            upload();

            // This is async void, so callers return before the upload finishes, and a failure is
            // shown here because it reaches no caller.
            async void upload()
            {
                IsUpdating = true;
                try
                {
                    await ApplicationDatabase.UploadApplicationVersion(Application, FieldValue, sourcePath, processProgress);
                    uploadProgress.ProgressText = "GENERATING HASH...";
                    // The old hash separates a first upload, where the field is empty and the
                    // version is left as it is, from a changed file.
                    var previousMd5Hash = md5hash.FieldValue;
                    md5hash.FieldValue = await Task.Run(() => FileUtils.GetFileMd5Hash(sourcePath));
                    if(previousMd5Hash != "" && previousMd5Hash != md5hash.FieldValue)
                    {
                        var previousVersion = new Version(version.FieldValue);
                        version.FieldValue = $"{previousVersion.Major}.{previousVersion.Minor}.{previousVersion.Build + 1}"
                            + (previousVersion.Revision >= 0 ? $".{previousVersion.Revision}" : "");
                    }
                }
                catch(Exception ex)
                {
                    MessageBox.Show(ex.Message, "UPLOAD FAILED");
                }
                finally
                {
                    IsUpdating = false;
                }
            }
        }

        private void OnCollapseExpand(object sender, RoutedEventArgs e) =>
            IsCollapsed = !IsCollapsed;

        /// <summary>
        /// Reassigning the current state applies the matching background once the control has
        /// loaded.
        /// </summary>
        private void OnLoaded(object sender, RoutedEventArgs e) =>
            IsCollapsed = IsCollapsed;

        private void OnNameChanged(object sender, string e) =>
            title.Text = e;

        private void OnRemoveClicked(object sender, RoutedEventArgs e) =>
            OnRemove?.Invoke(this, EventArgs.Empty);

        private void OnUpdateClicked(object sender, RoutedEventArgs e)
        {
            var dlg = new OpenFileDialog();
            dlg.Multiselect = false;
            if(dlg.ShowDialog() == true)
            {
                Update(dlg.FileName);
            }
        }
    }
}
