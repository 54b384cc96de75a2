// Stand-in for the host's WPF application framework (NorleZo.ApplicationFramework.UI.Wpf); not the
// real library: a plain tree view with the members this module uses.
using System;
using System.Windows;
using System.Windows.Controls;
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
    /// Shows a tree of items through row view models chosen by item type.
    /// </summary>
    public class ItemTreeView : TreeView
    {
        public ItemTreeViewEditPolicy EditPolicy { get; } = new ItemTreeViewEditPolicy();

        public IUndoService UndoService { get; set; }

        public static readonly DependencyProperty RootItemProperty = DependencyProperty.Register(
            nameof(RootItem), typeof(IComposite), typeof(ItemTreeView));

        /// <summary>
        /// Run with an ObservableEventArgs holding the newly selected item (not its row view model).
        /// </summary>
        public static readonly DependencyProperty SelectionChangedCommandProperty = DependencyProperty.Register(
            nameof(SelectionChangedCommand), typeof(ICommand), typeof(ItemTreeView));

        public IComposite RootItem
        {
            get => (IComposite)GetValue(RootItemProperty);
            set => SetValue(RootItemProperty, value);
        }

        public ICommand SelectionChangedCommand
        {
            get => (ICommand)GetValue(SelectionChangedCommandProperty);
            set => SetValue(SelectionChangedCommandProperty, value);
        }

        public bool IsRenameAllowed => throw new NotImplementedException();

        public void AddViewModelForItem<TViewModel, TItem>() => throw new NotImplementedException();

        public void Rename() => throw new NotImplementedException();

        public void Expand(IComposite item) => throw new NotImplementedException();

        public void Collapse(IComposite item) => throw new NotImplementedException();
    }
}

namespace NorleZo.ApplicationFramework.UI.Wpf.Interaction
{
    internal static class NamespacePlaceholder
    {
    }
}
