// Stand-in for the host's WPF application framework (NorleZo.ApplicationFramework.UI.Wpf); not the
// real library: a plain tree view with the members this module uses.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using NorleZo.ApplicationFramework;
using NorleZo.ApplicationFramework.Undo;

namespace NorleZo.ApplicationFramework.UI.Wpf
{
    /// <summary>
    /// Which edit operations an item tree offers.
    /// </summary>
    public class ItemTreeViewEditPolicy
    {
        public bool AllowCopy { get; set; } = true;

        public bool AllowCut { get; set; } = true;

        public bool AllowDelete { get; set; } = true;

        public bool AllowPaste { get; set; } = true;

        public bool AllowRename { get; set; } = true;
    }

    /// <summary>
    /// Shows RootItem and the items below it through row view models chosen by item type. A row
    /// whose view model has a settable IsVisible gets a check box for it.
    /// </summary>
    public class ItemTreeView : TreeView
    {
        private readonly List<(Type itemType, Type viewModelType)> viewModelTypes = new List<(Type, Type)>();
        private readonly Dictionary<IComposite, Row> rows = new Dictionary<IComposite, Row>(ReferenceEqualityComparer.Instance);
        private IUndoService undoService;

        public ItemTreeViewEditPolicy EditPolicy { get; } = new ItemTreeViewEditPolicy();

        /// <summary>
        /// Handed to the row view models, also to those already shown; null allowed.
        /// </summary>
        public IUndoService UndoService
        {
            get => undoService;
            set
            {
                undoService = value;
                foreach (Row row in rows.Values)
                {
                    setProperty(row.DataContext, nameof(UndoService), value);
                }
            }
        }

        public static readonly DependencyProperty RootItemProperty = DependencyProperty.Register(
            nameof(RootItem), typeof(IComposite), typeof(ItemTreeView), new PropertyMetadata(null, (d, e) => ((ItemTreeView)d).onRootItemChanged()));

        /// <summary>
        /// Run with an ObservableEventArgs holding the newly selected item (not its row view model).
        /// </summary>
        public static readonly DependencyProperty SelectionChangedCommandProperty = DependencyProperty.Register(
            nameof(SelectionChangedCommand), typeof(ICommand), typeof(ItemTreeView));

        /// <summary>
        /// The item the tree shows below; an empty tree has an empty root.
        /// </summary>
        public IComposite RootItem
        {
            get => (IComposite)GetValue(RootItemProperty) ?? new NorleZo.ThreeDModel.UI.ItemBase(null, null, null);
            set => SetValue(RootItemProperty, value);
        }

        public ICommand SelectionChangedCommand
        {
            get => (ICommand)GetValue(SelectionChangedCommandProperty);
            set => SetValue(SelectionChangedCommandProperty, value);
        }

        public bool IsRenameAllowed => EditPolicy.AllowRename && SelectedItem is Row;

        /// <summary>
        /// Items assignable to TItem are shown through a new TViewModel whose Item and UndoService
        /// properties are set. It applies to rows made afterwards; a later registration wins over an
        /// earlier one.
        /// </summary>
        public void AddViewModelForItem<TViewModel, TItem>()
        {
            viewModelTypes.Add((typeof(TItem), typeof(TViewModel)));
        }

        /// <summary>
        /// Lets the user edit the selected row's DisplayName in place: Enter or leaving the box
        /// writes it to the row view model, Escape drops it.
        /// </summary>
        public void Rename()
        {
            if (!IsRenameAllowed || !(SelectedItem is Row row) || row.DataContext?.GetType().GetProperty("DisplayName")?.CanWrite != true)
            {
                return;
            }

            object header = row.Header;
            var textBox = new TextBox { MinWidth = 80 };
            textBox.SetBinding(TextBox.TextProperty, new Binding("DisplayName") { Source = row.DataContext, UpdateSourceTrigger = UpdateSourceTrigger.Explicit });
            bool ended = false;

            void end(bool commit)
            {
                if (ended)
                {
                    return;
                }

                ended = true;
                if (commit)
                {
                    textBox.GetBindingExpression(TextBox.TextProperty).UpdateSource();
                }

                row.Header = header;
            }

            textBox.KeyDown += (sender, e) =>
            {
                if (e.Key == Key.Enter || e.Key == Key.Escape)
                {
                    end(e.Key == Key.Enter);
                    e.Handled = true;
                }
            };
            textBox.LostKeyboardFocus += (sender, e) => end(true);
            textBox.Loaded += (sender, e) =>
            {
                textBox.Focus();
                textBox.SelectAll();
            };
            row.Header = textBox;
        }

        public void Expand(IComposite item) => setExpanded(item, true);

        public void Collapse(IComposite item) => setExpanded(item, false);

        protected override void OnSelectedItemChanged(RoutedPropertyChangedEventArgs<object> e)
        {
            base.OnSelectedItemChanged(e);
            var args = new ObservableEventArgs((SelectedItem as Row)?.Item);
            if (SelectionChangedCommand?.CanExecute(args) == true)
            {
                SelectionChangedCommand.Execute(args);
            }
        }

        private void onRootItemChanged()
        {
            foreach (Row row in Items)
            {
                row.Release();
            }

            Items.Clear();
            if (GetValue(RootItemProperty) is IComposite rootItem)
            {
                Items.Add(new Row(this, rootItem));
            }
        }

        private object createViewModel(IComposite item)
        {
            Type viewModelType = viewModelTypes.LastOrDefault(entry => entry.itemType.IsInstanceOfType(item)).viewModelType;
            if (viewModelType == null)
            {
                return null;
            }

            object viewModel = Activator.CreateInstance(viewModelType);
            setProperty(viewModel, "Item", item);
            setProperty(viewModel, nameof(UndoService), UndoService);
            return viewModel;
        }

        private void setExpanded(IComposite item, bool isExpanded)
        {
            if (item != null && rows.TryGetValue(item, out Row row))
            {
                row.IsExpanded = isExpanded;
            }
        }

        private static void setProperty(object target, string name, object value) => target?.GetType().GetProperty(name)?.SetValue(target, value);

        /// <summary>
        /// The row of one item: its DataContext is the row view model; its child rows follow the
        /// item's children while these are an observable collection.
        /// </summary>
        private sealed class Row : TreeViewItem
        {
            private readonly ItemTreeView tree;
            private readonly INotifyCollectionChanged observedChildren;

            public Row(ItemTreeView tree, IComposite item)
            {
                this.tree = tree;
                Item = item;
                DataContext = tree.createViewModel(item);
                var text = new TextBlock();
                if (DataContext != null)
                {
                    text.SetBinding(TextBlock.TextProperty, new Binding("DisplayName"));
                }
                else
                {
                    text.Text = item.ToString();
                }

                if (DataContext?.GetType().GetProperty("IsVisible")?.CanWrite == true)
                {
                    var check = new CheckBox { Margin = new Thickness(0, 0, 4, 0), VerticalAlignment = VerticalAlignment.Center };
                    check.SetBinding(ToggleButton.IsCheckedProperty, new Binding("IsVisible"));
                    Header = new StackPanel { Orientation = Orientation.Horizontal, Children = { check, text } };
                }
                else
                {
                    Header = text;
                }

                tree.rows[item] = this;
                observedChildren = item.Children() as INotifyCollectionChanged;
                if (observedChildren != null)
                {
                    observedChildren.CollectionChanged += onChildrenChanged;
                }

                syncChildren();
            }

            public IComposite Item { get; }

            /// <summary>Stops following the item and disposes the view models of this row and those below.</summary>
            public void Release()
            {
                if (observedChildren != null)
                {
                    observedChildren.CollectionChanged -= onChildrenChanged;
                }

                (DataContext as IDisposable)?.Dispose();
                if (tree.rows.TryGetValue(Item, out Row row) && row == this)
                {
                    tree.rows.Remove(Item);
                }

                foreach (Row child in Items)
                {
                    child.Release();
                }
            }

            private void onChildrenChanged(object sender, NotifyCollectionChangedEventArgs e) => syncChildren();

            /// <summary>Keeps the rows of children still there, drops the others and orders them as the children.</summary>
            private void syncChildren()
            {
                List<IComposite> children = Item.Children()?.ToList() ?? new List<IComposite>();
                foreach (Row gone in Items.Cast<Row>().Where(row => !children.Contains(row.Item)).ToList())
                {
                    Items.Remove(gone);
                    gone.Release();
                }

                for (int index = 0; index < children.Count; index++)
                {
                    Row row = Items.Cast<Row>().FirstOrDefault(existing => existing.Item == children[index]) ?? new Row(tree, children[index]);
                    int current = Items.IndexOf(row);
                    if (current != index)
                    {
                        if (current >= 0)
                        {
                            Items.RemoveAt(current);
                        }

                        Items.Insert(index, row);
                    }
                }
            }
        }
    }
}

namespace NorleZo.ApplicationFramework.UI.Wpf.Interaction
{
    internal static class NamespacePlaceholder
    {
    }
}
