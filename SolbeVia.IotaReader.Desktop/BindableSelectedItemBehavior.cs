/*
 * Exposes a TreeView's selection as a bindable SelectedItem property, since the tree's own
 * SelectedItem cannot be set or bound two-way. Selection changes in the tree are copied into the
 * property, and a TreeViewItem assigned to the property is marked selected.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interactivity;

namespace SolbeVia.IotaReader.Desktop
{
    public class BindableSelectedItemBehavior : Behavior<TreeView>
    {
        public object SelectedItem
        {
            get { return GetValue(SelectedItemProperty); }
            set { SetValue(SelectedItemProperty, value); }
        }
        public static readonly DependencyProperty SelectedItemProperty = DependencyProperty.Register("SelectedItem", typeof(object), typeof(BindableSelectedItemBehavior), new UIPropertyMetadata(null, OnSelectedItemChanged));
        /// <summary>
        /// Only TreeViewItem values are acted on; a data object pushed in from a binding is stored
        /// but selects nothing in the tree. When the tree itself raised the change, setting
        /// IsSelected again on the already selected item changes nothing.
        /// </summary>
        private static void OnSelectedItemChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e)
        {
            // If the new value is a tree view item, mark it as selected
            var newValue = e.NewValue as TreeViewItem;
            if (newValue != null)
            {
                newValue.SetValue(TreeViewItem.IsSelectedProperty, true);
            }
        }

        protected override void OnAttached()
        {
            base.OnAttached();

            // Listen for the selected item changed
            AssociatedObject.SelectedItemChanged += OnTreeViewSelectedItemChanged;
        }

        protected override void OnDetaching()
        {
            base.OnDetaching();
            if (AssociatedObject != null)
            {
                // Tidy up
                (AssociatedObject as TreeView).SelectedItemChanged -= OnTreeViewSelectedItemChanged;
            }
        }

        private void OnTreeViewSelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            // Set the value on the property
            SelectedItem = e.NewValue;
        }
    }
}
