using NorleZo.ArtemiSuite.MeasurementPointLibrary.Miscellaneous;
using NorleZo.ArtemiSuite.MeasurementPointLibrary.ViewModels.PropertyPages;
using NorleZo.Globalization;
using NorleZo.PropertyPages;
using System.ComponentModel.Composition;
using System.Windows;
using System.Windows.Controls;

namespace NorleZo.ArtemiSuite.MeasurementPointLibrary.Views.PropertyPages
{
    /// <summary>
    /// Interaction logic for MeasPointEditorPropertyPage.xaml
    /// </summary>
    [ExportPropertyPage(typeof(TransporterToPropPageForEditingMeasPoint), StackOrder = 1)]
    public partial class MeasPointEditorPropertyPage : UserControl, IPropertyPage
    {
        /// <summary>
        /// Provides a reference to the <see cref="IFileViewerService"/>
        /// </summary>
        [Import(AllowDefault = true)]
        private IFileViewerService fileViewerService;

        /// <summary>
        /// Backing field for <see cref="SelectedObject"/>
        /// </summary>
        private TransporterToPropPageForEditingMeasPoint transporter;

        /// <summary>
        /// Holds the data to be displayed in the view
        /// </summary>
        private MeasPointEditorPropertyPageViewModel measPointEditorPropertyPageViewModel;

        /// <summary>
        /// Initializes a new instance of the <see cref="MeasPointEditorPropertyPage"/> class.
        /// </summary>
        public MeasPointEditorPropertyPage()
        {
            InitializeComponent();
        }

        #region IPropertyPage Members
        /// <summary>
        /// Gets the title by which the property page is named in the user interface.
        /// </summary>
        public string Title
        {
            // The title comes from the measurable points view control's multiple-selection text,
            // so changing that text renames this page too.
            get { return NorleZo.MeasuringSetup.UI.Controls.MeasurablePointsViewControl.TitleMultipleSelection; }
        }

        /// <summary>
        /// Gets the FrameworkElement to insert in the property pages host
        /// </summary>
        public FrameworkElement FrameworkElement
        {
            get
            {
                // The page itself is the element the host inserts.
                return this;
            }
        }

        /// <summary>
        /// Gets the online help topic.
        /// </summary>
        public OnlineHelpTopic HelpTopic
        {
            get
            {
                // Shares its help topic with the measurement group page, so both open the same
                // measurement point library topic.
                return OnlineHelpTopic.ArtemiSuite_MeasPointLibrary;
            }
        }

        /// <summary>
        /// Gets or sets the selected object (a <see cref="TransporterToPropPageForEditingMeasPoint"/>) for which to show the properties
        /// </summary>
        public object SelectedObject
        {
            get
            {
                // The host assigns the transporter through the setter and can read it back here.
                return this.transporter;
            }

            set
            {
                // As on the sibling pages, anything but a transporter clears the page, and the
                // previous view model is disposed before the new one is made.
                this.transporter = value as TransporterToPropPageForEditingMeasPoint;
                this.measPointEditorPropertyPageViewModel?.Dispose();
                this.measPointEditorPropertyPageViewModel = null;

                if (this.transporter != null)
                {
                    this.measPointEditorPropertyPageViewModel = new MeasPointEditorPropertyPageViewModel(
                        this.transporter, this.fileViewerService == null ? null : this.fileViewerService.ShowInFileViewer);
                }

                this.DataContext = this.measPointEditorPropertyPageViewModel;
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether the root guide UI Element is collapsed or visible in the property pages host.
        /// </summary>
        public bool IsCollapsed { get; set; }
        #endregion
    }
}
