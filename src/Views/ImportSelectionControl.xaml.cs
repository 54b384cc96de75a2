using System.Windows.Controls;

namespace NorleZo.ArtemiSuite.MeasurementPointLibrary.Views
{
    /// <summary>
    /// The import dialog's choice of what to load from a file, bound to an ImportSelectionViewModel.
    /// </summary>
    public partial class ImportSelectionControl : UserControl
    {
        public ImportSelectionControl()
        {
            InitializeComponent();
        }
    }
}
