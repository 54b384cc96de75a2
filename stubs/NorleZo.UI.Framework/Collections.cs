// Stand-in for the host's UI framework collections (NorleZo.UI.Framework.Collections); not the
// real library, only the members this module uses.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Collections.Specialized;
using System.Reactive;
using System.Reactive.Linq;
using System.Windows;
using System.Windows.Controls;

namespace NorleZo.UI.Framework.Collections
{
    /// <summary>
    /// A list of items with a selected subset; items that leave the list leave the selection too.
    /// </summary>
    public class SelectionList<T> : ObservableCollection<T>
    {
        public SelectionList(IEnumerable<T> items)
            : base(items)
        {
        }

        public SelectionList(IEnumerable source, Func<object, T> createItem)
            : base(source.Cast<object>().Select(createItem))
        {
        }

        public ObservableCollection<T> SelectedItems { get; } = new ObservableCollection<T>();

        public IObservable<Unit> SelectedItemsChanges => Observable
            .FromEventPattern<System.Collections.Specialized.NotifyCollectionChangedEventHandler, System.Collections.Specialized.NotifyCollectionChangedEventArgs>(
                h => SelectedItems.CollectionChanged += h, h => SelectedItems.CollectionChanged -= h)
            .Select(_ => Unit.Default);

        public void ResetSelection(IEnumerable<T> items)
        {
            List<T> newSelection = items.Where(Contains).ToList();
            SelectedItems.Clear();
            newSelection.ForEach(SelectedItems.Add);
        }

        public void AddRange(IEnumerable<T> items)
        {
            foreach (T item in items.ToList())
            {
                Add(item);
            }
        }

        public void RemoveRange(IEnumerable<T> items)
        {
            foreach (T item in items.ToList())
            {
                Remove(item);
            }
        }

        protected override void RemoveItem(int index)
        {
            SelectedItems.Remove(this[index]);
            base.RemoveItem(index);
        }

        protected override void ClearItems()
        {
            SelectedItems.Clear();
            base.ClearItems();
        }
    }

    /// <summary>
    /// Binds a list box's selection to a SelectionList's selected items, both ways; a new list
    /// replaces the previous one.
    /// </summary>
    public static class SelectionListBehavior
    {
        public static readonly DependencyProperty SelectionListProperty = DependencyProperty.RegisterAttached(
            "SelectionList", typeof(IList), typeof(SelectionListBehavior), new PropertyMetadata(null, onSelectionListChanged));

        /// <summary>Removes the handlers that join the list box to its current list.</summary>
        private static readonly DependencyProperty detachProperty = DependencyProperty.RegisterAttached(
            "Detach", typeof(Action), typeof(SelectionListBehavior));

        public static IList GetSelectionList(DependencyObject element) => (IList)element.GetValue(SelectionListProperty);

        public static void SetSelectionList(DependencyObject element, IList value) => element.SetValue(SelectionListProperty, value);

        private static void onSelectionListChanged(DependencyObject element, DependencyPropertyChangedEventArgs e)
        {
            if (element is not ListBox listBox)
            {
                return;
            }

            ((Action)listBox.GetValue(detachProperty))?.Invoke();
            listBox.ClearValue(detachProperty);
            if (e.NewValue == null)
            {
                return;
            }

            var selectedItems = (IList)e.NewValue.GetType().GetProperty(nameof(SelectionList<object>.SelectedItems)).GetValue(e.NewValue);
            bool syncing = false;
            void sync(Action update)
            {
                if (syncing)
                {
                    return;
                }

                syncing = true;
                update();
                syncing = false;
            }

            SelectionChangedEventHandler listBoxChanged = (_, args) => sync(() =>
            {
                foreach (object item in args.RemovedItems)
                {
                    selectedItems.Remove(item);
                }

                foreach (object item in args.AddedItems)
                {
                    if (!selectedItems.Contains(item))
                    {
                        selectedItems.Add(item);
                    }
                }
            });
            NotifyCollectionChangedEventHandler listChanged = (_, _) => sync(() =>
            {
                listBox.SelectedItems.Clear();
                foreach (object item in selectedItems)
                {
                    listBox.SelectedItems.Add(item);
                }
            });
            listBox.SelectionChanged += listBoxChanged;
            ((INotifyCollectionChanged)selectedItems).CollectionChanged += listChanged;
            listBox.SetValue(detachProperty, (Action)(() =>
            {
                listBox.SelectionChanged -= listBoxChanged;
                ((INotifyCollectionChanged)selectedItems).CollectionChanged -= listChanged;
            }));
        }
    }
}
