/*
 * Adds SelectedItem_, a dependency property that mirrors the tree's read-only SelectedItem so that
 * it can take part in data binding.
 */
using System.Windows;
using System.Windows.Controls;

namespace OBLAVIK.Melletor.GasAnalyserManager.Client.Models
{
    public class ExtendedTreeView : TreeView
    {
        public ExtendedTreeView()
            : base()
        {
            this.SelectedItemChanged += new RoutedPropertyChangedEventHandler<object>(ExtendedTreeView_SelectedItemChanged);
        }

        private void ExtendedTreeView_SelectedItemChanged(object sender,RoutedPropertyChangedEventArgs<object> e)
        {
            // Null selections are not copied, so clearing the selection leaves the last selected
            // item in SelectedItem_.
            if (base.SelectedItem != null)
            {
                base.SetValue(SelectedItem_Property, base.SelectedItem);
            };

        }

        public object SelectedItem_
        {
            get { return base.GetValue(SelectedItem_Property); }
            // Writing this property does not change which node is selected in the tree.
            set { base.SetValue(SelectedItem_Property, value); }
        }

        public static readonly DependencyProperty SelectedItem_Property = DependencyProperty.Register("SelectedItem_",
                typeof(object),
                typeof(ExtendedTreeView),
                new UIPropertyMetadata(null));
    }
}
