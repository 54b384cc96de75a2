using NorleZo.ArtemiSuite.MeasurementPointLibrary.Models;
using NorleZo.ArtemiSuite.MeasurementPointLibrary.ViewModels.PropertyPages;
using NorleZo.Globalization;
using NorleZo.PropertyPages;
using System.Windows;
using System.Windows.Controls;

namespace NorleZo.ArtemiSuite.MeasurementPointLibrary.Views.PropertyPages
{
    /// <summary>
    /// Interaction logic for MeasGroupPropertyPage.xaml
    /// </summary>
    [ExportPropertyPage(typeof(MeasGroupManager), StackOrder = 2)]
    public partial class MeasGroupPropertyPage : UserControl, IPropertyPage
    {
        /// <summary>
        /// Selected measurements group. There are no more than one MeasGroupManager per <see cref="IPropertyPageHost"/>
        /// </summary>
        private MeasGroupManager measGroupManager;

        /// <summary>
        /// Holds the data to be displayed in the view
        /// </summary>
        private MeasGroupPropertyPageViewModel measGroupPropertyPageViewModel;

        /// <summary>
        /// Initializes a new instance of the <see cref="MeasGroupPropertyPage"/> class.
        /// </summary>
        public MeasGroupPropertyPage()
        {
            InitializeComponent();
        }

        #region IPropertyPage Members
        /// <summary>
        /// Gets the title by which the property page is named in the user interface.
        /// </summary>
        public string Title
        {
            // Read from the module's resource strings on every call, so the title follows the
            // localized text rather than a fixed value.
            get { return Properties.MeasurementPointLibrary_Module_Strings.Title_MeasGroupPropertyPage; }
        }

        /// <summary>
        /// Gets the FrameworkElement to insert in the property pages host
        /// </summary>
        public FrameworkElement FrameworkElement
        {
            get
            {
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
                return OnlineHelpTopic.ArtemiSuite_MeasPointLibrary;
            }
        }

        /// <summary>
        /// Gets or sets the selected object (like <see cref="MeasGroupManager"/>) for which to show the properties
        /// </summary>
        public object SelectedObject
        {
            get
            {
                return this.measGroupManager;
            }

            set
            {
                // The "as" cast turns any object that is not a MeasGroupManager, and null, into
                // null, which clears the page instead of throwing.
                this.measGroupManager = value as MeasGroupManager;

                // The previous view model is disposed before it is replaced, so each selection
                // change releases the old one; on the first assignment there is none yet.
                this.measGroupPropertyPageViewModel?.Dispose();
                // Cleared before building the new one, so a failing constructor leaves null here
                // rather than the disposed instance.
                this.measGroupPropertyPageViewModel = null;

                if (this.measGroupManager != null)
                {
                    this.measGroupPropertyPageViewModel = new MeasGroupPropertyPageViewModel(
                        this.measGroupManager);
                }

                // Set last so bindings only ever see the new view model, or null when nothing
                // usable was selected.
                this.DataContext = this.measGroupPropertyPageViewModel;
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether the root guide UI Element is collapsed or visible in the property pages host.
        /// </summary>
        public bool IsCollapsed { get; set; }
        #endregion
    }
}
