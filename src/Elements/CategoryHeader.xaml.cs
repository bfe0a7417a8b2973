/*
 * Header row for a category: it shows a title computed from the attached Data and passes its add,
 * edit and remove clicks on as events. TitleSelector should be set before Data, because the title
 * is only worked out when Data is assigned.
 */
using QuabeVio.SharedUi;
using QuabeVio.SharedUi.Elements;
using System;
using System.Windows;
using System.Windows.Controls;

namespace QuabeVio.MissionControl.Elements
{
    public partial class CategoryHeader : UserControl
    {
        private Func<Object, string>? _TitleSelector { get; set; }
        private Object? _data;
        /// <summary>
        /// The title is recomputed only on assignment; with no selector it becomes null.
        /// </summary>
        public Object? Data { get { return _data; } set { _data = value; title.Text = _TitleSelector?.Invoke(value); } }

        /// <summary>
        /// False uses Hidden rather than Collapsed, so the indicator keeps its layout space.
        /// </summary>
        public bool IsEditing { get { return editingIndicator.Visibility == Visibility.Visible; } set { editingIndicator.Visibility = value ? Visibility.Visible : Visibility.Hidden; } }

        public event EventHandler? OnAdd;
        public event EventHandler? OnEdit;
        public event EventHandler? OnRemove;


        public CategoryHeader()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Unboxes Data to T, which throws when Data is null or holds a different type.
        /// </summary>
        public T GetData<T>() where T : struct
        {
            return (T)Data!;
        }

        public void TitleSelector<T>(Func<T, String> titleSelector) where T : struct
        {
            // Wraps the typed selector so it can take the boxed object, unboxing it to T.
            _TitleSelector = (item) => titleSelector((T)item);
        }

        private void Add(object sender, RoutedEventArgs e)
        {
            OnAdd?.Invoke(this, EventArgs.Empty);
        }

        private void Edit(object sender, RoutedEventArgs e)
        {
            OnEdit?.Invoke(this, EventArgs.Empty);
        }

        private void Remove(object sender, RoutedEventArgs e)
        {
            OnRemove?.Invoke(this, EventArgs.Empty);
        }
    }
}
