/*
 * Lists the apps held in ApplicationDatabase and edits the selected one through an editor panel.
 * When the selection changes, when the page unloads and when the user saves, the editor's value is
 * copied back into the in-memory list at the selected index. This step is skipped when the index
 * is -1, meaning nothing is selected. New apps are only added locally. The save button pushes
 * every local change to the server through SaveLocalChanges. An entry is enabled only if the
 * current user's edit permissions contain "*" or that app's Id.
 */
using System.Linq;
using System.Windows;
using QuabeVio.MissionControl.Database;
using QuabeVio.MissionControl.Logic;
using QuabeVio.Shared.Data.Applications;
using QuabeVio.SharedUi.Elements;
using QuabeVio.SharedUi.Elements.BuiltInPopups;

namespace QuabeVio.MissionControl.Pages.SubPages;

public partial class AppsPage
{
    public AppsPage()
    {
        InitializeComponent();
        applications.EmptyText = "No apps loaded.";

        applications.GetEntryCount = () => ApplicationDatabase.Applications.Count;
        applications.SelectedEntryChanging = () =>
        {
            // -1 means no app was selected, so there is no editor value to keep.
            if (applications.SelectedEntryIndex != -1)
                ApplicationDatabase.Applications[applications.SelectedEntryIndex] = applicationInfoEditor.FieldValue;
        };
        applications.SelectedEntryChanged = () =>
        {
            applicationInfoEditor.FieldValue = ApplicationDatabase.Applications[applications.SelectedEntryIndex];
            info.Visibility = Visibility.Visible;
        };

        applications.RenderEntry = entry =>
        {
            var application = ApplicationDatabase.Applications[entry.Index];
            entry.Title = application.Name;
            // "*" grants edit rights to every app. Otherwise the app's own Id must be listed.
            entry.Enabled = AuthManager.CurentUser.AppEditPermissions.Contains("*")
                            || AuthManager.CurentUser.AppEditPermissions.Contains(application.Id);
        };
    }

    private void OnUnload(object sender, System.Windows.RoutedEventArgs e)
    {
        // This keeps unsaved edits in the in-memory list. It does not send them to the server.
        if (applications.SelectedEntryIndex != -1)
            ApplicationDatabase.Applications[applications.SelectedEntryIndex] = applicationInfoEditor.FieldValue;
    }

    private void OnCreateNewPatch(object sender, System.Windows.RoutedEventArgs e)
    {
        // The new default ApplicationInfo exists only locally until OnSave runs, and the
        // virtualizer refresh makes the list count it.
        ApplicationDatabase.Applications.Add(new ApplicationInfo());
        applications.UpdateVirtualizer(true, false, true);
    }

    private async void OnSave(object sender, System.Windows.RoutedEventArgs e)
    {
        // The editor is committed first so the save includes edits to the open app.
        if (applications.SelectedEntryIndex != -1)
            ApplicationDatabase.Applications[applications.SelectedEntryIndex] = applicationInfoEditor.FieldValue;

        var loadingPopup = new LoadingPopup();
        PopupVisualizer.ShowPopup(loadingPopup);

        try
        {
            await ApplicationDatabase.SaveLocalChanges();
            applications.UpdateVirtualizer(true, false, true);
            loadingPopup.Dismiss();
            AdminUi.Toast("Apps saved.", AdminUi.ToastKind.Success);
        }
        catch (System.Exception exception)
        {
            // The popup is dismissed on both paths before the toast or error dialog is shown.
            loadingPopup.Dismiss();
            AdminUi.Error("The apps could not be saved. Nothing was changed on the server.", exception);
        }
    }
}
