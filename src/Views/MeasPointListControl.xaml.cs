/*
 * Code-behind for the measurement point list. It passes the hovered point's number to the list
 * view model, clears it when the pointer leaves the list, keeps the selected entry scrolled into
 * view and takes focus on mouse down.
 */
using System.Windows.Controls;
using System.Windows.Input;

namespace NorleZo.ArtemiSuite.MeasurementPointLibrary.Views
{
    public partial class MeasPointListControl : UserControl
    {
        public MeasPointListControl()
        {
            InitializeComponent();

            // Any change of selection, including one set from the view model, brings the selected
            // entry into view.
            MeasurementPointList.SelectionChanged += scrollIntoView;
        }

        private void listBoxItem_MouseEnter(object sender, System.Windows.Input.MouseEventArgs e)
        {
            ViewModels.MeasPointListViewModel viewModel = DataContext as ViewModels.MeasPointListViewModel;
            ListBoxItem item = sender as ListBoxItem;
            if (viewModel == null || item == null)
                return;

            NorleZo.MeasuringSetup.UI.ViewModels.MeasPointListItemViewModel itemContent = item.Content as NorleZo.MeasuringSetup.UI.ViewModels.MeasPointListItemViewModel;
            if (itemContent == null)
                return;

            // Hover is reported only for entries whose content is a MeasPointListItemViewModel.
            viewModel.SetHoveredPoint(itemContent.Number);
        }

        private void listBox_OnMouseLeave(object sender, System.Windows.Input.MouseEventArgs e)
        {
            ViewModels.MeasPointListViewModel viewModel = DataContext as ViewModels.MeasPointListViewModel;
            ListBox item = sender as ListBox;
            if (viewModel == null || item == null)
                return;

            // Hover is cleared only when the pointer leaves the whole list, so moving between
            // entries just replaces the hovered number.
            viewModel.SetHoveredPoint(null);
        }

        private void scrollIntoView(object sender, System.Windows.RoutedEventArgs e)
        {
            if (sender is ListBox listBox)
            {
                // A SelectedIndex of -1 means nothing is selected, and GetItemAt(-1) would fail.
                if (listBox.SelectedIndex < 0)
                    return;

                object item = listBox.Items.GetItemAt(listBox.SelectedIndex);
                listBox.ScrollIntoView(item);
            }
        }

        private void onMeasurementPointListMouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (!(sender is ListBox measurementPointList))
                return;

            measurementPointList.Focus();
            // Marking the event handled stops later handlers on its route from processing this
            // click.
            e.Handled = true;
        }

    }
}
