/*
 * Code-behind for the user-defined group tree. On each data-context change it disposes the old
 * subscription and clears the undo service. For a UserDefinedGroupListViewModel it then gives the
 * tree that model's undo service and turns the model's rename requests into an in-place rename. It
 * also opens and closes the color picker.
 */
using NorleZo.ArtemiSuite.MeasurementPointLibrary.ViewModels;
using NorleZo.ThreeDModel.UI;
using System;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Windows;
using System.Windows.Controls;

namespace NorleZo.ArtemiSuite.MeasurementPointLibrary.Views
{
    public partial class UserDefinedGroupListControl : UserControl
    {
        /// <summary>
        /// Replaced on each context change so a previous view model cannot start renames here.
        /// </summary>
        private IDisposable viewModelSubscriptions;

        public UserDefinedGroupListControl()
        {
            InitializeComponent();

            TreeView.AddViewModelForItem<EditableColoredItemViewModel, ItemBase>();

            this.DataContextChanged += onDataContextChanged ;
        }

        private void onDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            viewModelSubscriptions?.Dispose();
            viewModelSubscriptions = null;

            TreeView.UndoService = null;

            if (!(e.NewValue is UserDefinedGroupListViewModel viewModel))
                return;

            TreeView.UndoService = viewModel.UndoService;

            viewModelSubscriptions = new CompositeDisposable
            {
                viewModel.RenameItemObservable.Subscribe(_ => renameTreeItem()),
            };
        }

        private void renameTreeItem()
        {
            // A null tree or one that forbids renaming leaves the request without effect.
            if (TreeView?.IsRenameAllowed != true)
                return;

            TreeView.Rename();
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
    }
}
