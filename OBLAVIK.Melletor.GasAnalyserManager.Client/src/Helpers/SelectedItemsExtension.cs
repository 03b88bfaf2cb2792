/*
 * Defines an attached SelectedItems property that mirrors a Selector's selection into a bindable
 * IList and binds two-way by default. Any change to the property's value hooks the selector's
 * SelectionChanged event. Each selection change then writes a fresh ArrayList copy back into the
 * property, and the binding carries that copy out to its source.
 */
using System;
using System.Collections;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace OBLAVIK.Melletor.GasAnalyserManager.Client.Helpers
{
    public static class SelectedItemsExtension
    {
        public static IList GetSelectedItems(DependencyObject element)
        {
            if (element == null) throw new ArgumentNullException(nameof(element));
            return (IList)element.GetValue(SelectedItemsProperty);
        }

        public static void SetSelectedItems(DependencyObject element, IList value)
        {
            if (element == null) throw new ArgumentNullException(nameof(element));
            element.SetValue(SelectedItemsProperty, value);
        }

        /// <summary>
        /// The property has no default value, so the change callback, and with it the subscription,
        /// only runs once the property takes a non-null value.
        /// </summary>
        public static readonly DependencyProperty SelectedItemsProperty =
            DependencyProperty.RegisterAttached("SelectedItems", typeof(IList), typeof(SelectedItemsExtension), new FrameworkPropertyMetadata(OnSelectedItemsChanged)
            {
                BindsTwoWayByDefault = true
            });

        /// <summary>
        /// Removing before adding keeps exactly one subscription, because this callback also runs
        /// every time the selection handler writes a new list.
        /// </summary>
        private static void OnSelectedItemsChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((Selector)d).SelectionChanged -= CollectionObject_SelectionChanged;
            ((Selector)d).SelectionChanged += CollectionObject_SelectionChanged;
        }

        private static void CollectionObject_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var obj = (DependencyObject)sender;
            // The whole current selection is stored; single-selection selectors fall back to the added items.
            IList selected = sender is ListBox listBox ? listBox.SelectedItems
                : sender is MultiSelector multiSelector ? multiSelector.SelectedItems
                : e.AddedItems;
            // A new ArrayList is stored each time, so the value always differs from the previous
            // one and the two-way binding pushes it to the source.
            obj.SetValue(SelectedItemsProperty, new ArrayList(selected));
        }
    }
}
