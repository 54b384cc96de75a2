/*
 * Code-behind for the model group view, which shows the same items as a tree and as a list. On
 * every data-context change it drops the previous subscription and undo service. For a
 * ModelGroupListViewModel it then gives that model's undo service to both views and subscribes to
 * its rename requests. A request's flag chooses whether the tree or the list starts the rename.
 * The control also opens and closes the color picker and expands or collapses every tree node.
 */
using NorleZo.ApplicationFramework.UI.Wpf;
using NorleZo.ArtemiSuite.MeasurementPointLibrary.ViewModels;
using NorleZo.ThreeDModel.UI;
using System;
using System.Collections.Generic;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Windows;
using System.Windows.Controls;

namespace NorleZo.ArtemiSuite.MeasurementPointLibrary.Views
{
    public partial class ModelGroupListControl : UserControl
    {
        /// <summary>
        /// Holds the subscription to the current view model; it is replaced on every context change
        /// so that a previous view model can no longer start renames.
        /// </summary>
        private IDisposable viewModelSubscriptions;

        public ModelGroupListControl()
        {
            InitializeComponent();

            // Both views wrap ItemBase items in EditableColoredItemViewModel, so renames in either
            // one go through the undo service and unique group naming.
            ModelGroupTreeView.AddViewModelForItem<EditableColoredItemViewModel, ItemBase>();
            ModelGroupListView.AddViewModelForItem<EditableColoredItemViewModel, ItemBase>();

            this.DataContextChanged += onDataContextChanged;
        }

        private void onDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Cleanup runs before the type check, so a null or foreign context leaves no stale
            // subscription or undo service.
            viewModelSubscriptions?.Dispose();
            viewModelSubscriptions = null;

            ModelGroupTreeView.UndoService = null;
            ModelGroupListView.UndoService = null;

            if (!(e.NewValue is ModelGroupListViewModel viewModel))
                return;

            ModelGroupTreeView.UndoService = viewModel.UndoService;
            ModelGroupListView.UndoService = viewModel.UndoService;

            viewModelSubscriptions = new CompositeDisposable
            {
                viewModel.RenameItemObservable.Subscribe(renameTreeItem),
            };
        }

        private void closeColorPicker(object sender, RoutedEventArgs e)
        {
            if (ColorPicker != null)
                ColorPicker.IsDropDownOpen = false;
        }

        private void openColorPicker(object sender, RoutedEventArgs e)
        {
            if (ColorPicker != null)
                ColorPicker.IsDropDownOpen = true;
        }

        /// <summary>
        /// true renames in the tree, false in the list. The != true test treats a null view the
        /// same as a view that forbids renaming.
        /// </summary>
        private void renameTreeItem(bool showTree)
        {
            if (showTree)
            {
                if (ModelGroupTreeView?.IsRenameAllowed != true)
                    return;

                ModelGroupTreeView.Rename();
            }
            else
            {
                if (ModelGroupListView?.IsRenameAllowed != true)
                    return;

                ModelGroupListView.Rename();
            }
        }

        #region context menu commands

        private void cadTreeCollapseAll(object sender, RoutedEventArgs e)
        {
            collapseAll<ItemBase>(ModelGroupTreeView);
        }

        private void cadTreeExpandAll(object sender, RoutedEventArgs e)
        {
            expandAll<ItemBase>(ModelGroupTreeView);
        }

        #endregion context menu commands

        #region expand / collapse tree-view

        /// <summary>
        /// Nodes are expanded while the tree is still being walked, because the enumeration is
        /// lazy.
        /// </summary>
        private static void expandAll<T>(ItemTreeView itemTreeView)
        {
            IEnumerable<ApplicationFramework.IComposite> compositesOfTypeT = getCompositesOfTypeTRecursively<T>(itemTreeView.RootItem);

            expand(itemTreeView, compositesOfTypeT);
        }

        private static void collapseAll<T>(ItemTreeView itemTreeView)
        {
            IEnumerable<ApplicationFramework.IComposite> compositesOfTypeT = getCompositesOfTypeTRecursively<T>(itemTreeView.RootItem);

            collapse(itemTreeView, compositesOfTypeT);
        }

        /// <summary>
        /// Walks depth-first and yields each matching node before its descendants. For example,
        /// root A of type T with child B of type T yields A, then B. Non-matching nodes are still
        /// descended into.
        /// </summary>
        private static IEnumerable<ApplicationFramework.IComposite> getCompositesOfTypeTRecursively<T>(ApplicationFramework.IComposite composite)
        {
            if (composite is T)
                yield return composite;

            // Each nested level re-yields its results through every enclosing iterator, so the
            // work grows with the depth of the tree.
            foreach (ApplicationFramework.IComposite child in composite.Children())
            {
                foreach (ApplicationFramework.IComposite singleCompositeOfTypeT in getCompositesOfTypeTRecursively<T>(child))
                {
                    if (singleCompositeOfTypeT is T)
                        yield return singleCompositeOfTypeT;
                }
            }
        }

        private static void expand(ItemTreeView itemTreeView, IEnumerable<ApplicationFramework.IComposite> composites)
        {
            foreach (ApplicationFramework.IComposite composite in composites)
                itemTreeView.Expand(composite);
        }

        private static void collapse(ItemTreeView itemTreeView, IEnumerable<ApplicationFramework.IComposite> composites)
        {
            foreach (ApplicationFramework.IComposite composite in composites)
                itemTreeView.Collapse(composite);
        }

        #endregion expand / collapse tree-view
    }
}
