/*
 * Edits a whole application: its id, its name, its branches and its access tokens, with each
 * branch and token shown as a child editor. Setting FieldValue clears both panels and rebuilds one
 * editor per entry. Reading it collects the children back into dictionaries. Each child's remove
 * event takes that child out of its panel.
 */
using QuabeVio.Shared.Data.Applications;
using QuabeVio.SharedUi.Elements;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace QuabeVio.MissionControl.Elements
{
    public partial class ApplicationInfoEditor : UserControl
    {
        public ApplicationInfo FieldValue
        {
            // Branches are keyed by Name and tokens by AccessToken. ToDictionary throws on a
            // repeated key, so two branches with the same name make this getter throw.
            get => new ApplicationInfo(id.FieldValue, name.FieldValue, branches.Children.OfType<ApplicationBranchEditor>().Select(x => x.FieldValue).ToDictionary(x => x.Name, x => x), accessTokens.Children.OfType<ApplicationAccessTokenEditor>().Select(x => x.FieldValue).ToDictionary(x => x.AccessToken, x => x));
            set
            {
                id.FieldValue = value.Id;
                name.FieldValue = value.Name;
                branches.Children.Clear();
                foreach(var version in value.Branches.Values)
                {
                    AddBranch(version);
                }
                accessTokens.Children.Clear();
                foreach(var accessToken in value.AccessTokens.Values)
                {
                    AddAccessToken(accessToken);
                }
            }
        }

        public ApplicationInfoEditor()
        {
            InitializeComponent();
        }

        /// <summary>
        /// When uploadPath is given, the new editor starts an upload of that file right after it is
        /// added to the panel.
        /// </summary>
        void AddBranch(ApplicationBranch version, string ?uploadPath = null)
        {
            // Application is a snapshot of the current id and name only, so branches that still share
            // a name do not stop another being added. Later edits to id or name are not seen by this
            // branch editor.
            var editor = new ApplicationBranchEditor() { Application = new ApplicationInfo(id.FieldValue, name.FieldValue, new(), new()), FieldValue = version };
            // The lambda captures this particular editor, so the matching child is the one
            // removed.
            editor.OnRemove += (a, b) => RemoveBranch(editor);
            branches.Children.Add(editor);

            if(uploadPath != null)
            {
                editor.Update(uploadPath);
            }
        }

        void RemoveBranch(ApplicationBranchEditor editor) =>
            branches.Children.Remove(editor);

        /// <summary>
        /// New branches start from a default ApplicationBranch and no upload.
        /// </summary>
        void OnAddBranch(object sender, EventArgs e) =>
            AddBranch(new ApplicationBranch());

        void AddAccessToken(ApplicationAccessToken accessToken)
        {
            var editor = new ApplicationAccessTokenEditor() { FieldValue = accessToken };
            editor.OnRemove += (a, b) => RemoveAccessToken(editor);
            accessTokens.Children.Add(editor);
        }

        void RemoveAccessToken(ApplicationAccessTokenEditor editor) =>
            accessTokens.Children.Remove(editor);

        void OnAddAccessToken(object sender, EventArgs e) =>
            AddAccessToken(new ApplicationAccessToken());
    }
}
