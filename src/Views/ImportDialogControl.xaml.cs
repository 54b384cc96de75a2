/*
 * Sets up the import dialog's tree as read-only (copy, cut, delete, paste and rename all off) and
 * shows VisibilityItemBase items through ItemViewModel.
 */
using NorleZo.ThreeDModel.UI;
using System.Windows;
using System.Windows.Controls;

namespace NorleZo.ArtemiSuite.MeasurementPointLibrary.Views
{
    public partial class ImportDialogControl : UserControl
    {
        public ImportDialogControl()
        {
            InitializeComponent();

            TreeView.EditPolicy.AllowCopy = false;
            TreeView.EditPolicy.AllowCut = false;
            TreeView.EditPolicy.AllowDelete = false;
            TreeView.EditPolicy.AllowPaste = false;
            TreeView.EditPolicy.AllowRename = false;

            TreeView.AddViewModelForItem<ItemViewModel, VisibilityItemBase>();
        }

    }
}
