// Stand-in for the host's WPF application framework (NorleZo.ApplicationFramework.UI.Wpf); not the
// real library: a plain tree view with the members this module uses.
using System;
using System.Windows.Controls;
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

        public IComposite RootItem => throw new NotImplementedException();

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
