/*
 * Property page for a CoordinateSystemDescriptorManager, registered through the ExportPropertyPage
 * attribute at stack order 3. Assigning SelectedObject disposes any previous view model, builds a
 * new CoordSystemDescrPropertyPageViewModel around the manager and makes it the DataContext that
 * the XAML bindings read. Separately, every selection change in CoordinateSystemList scrolls the
 * newly selected entry into view.
 */
using System.ComponentModel.Composition;
using System.Windows;
using System.Windows.Controls;
using NorleZo.PropertyPages;
using NorleZo.Globalization;
using NorleZo.ArtemiSuite.MeasurementPointLibrary.Properties;
using NorleZo.ArtemiSuite.MeasurementPointLibrary.Models;
using NorleZo.ArtemiSuite.MeasurementPointLibrary.ViewModels.PropertyPages;

namespace NorleZo.ArtemiSuite.MeasurementPointLibrary.Views.PropertyPages
{
    /// <summary>
    /// Interaction logic for CoordSystemDescrPropertyPage.xaml
    /// </summary>
    [ExportPropertyPage(typeof(CoordinateSystemDescriptorManager), StackOrder = 3)]
    public partial class CoordSystemDescrPropertyPage : UserControl, IPropertyPage
    {
        private CoordinateSystemDescriptorManager coordinateSystemDescriptorManager;
        /// <summary>
        /// Owned by this page: created in the SelectedObject setter and disposed there when
        /// replaced.
        /// </summary>
        private CoordSystemDescrPropertyPageViewModel coordSystemDescrPropertyPageViewModel;

        public CoordSystemDescrPropertyPage()
        {
            this.InitializeComponent();
            // SelectionChanged also fires when the selection is changed through bindings, so those
            // changes are scrolled into view too.
            CoordinateSystemList.SelectionChanged += new SelectionChangedEventHandler(scrollIntoView);
        }

        #region IPropertyPage Member
        public string Title { get { return MeasurementPointLibrary_Module_Strings.Title_CoordSysPropPage; } }
        public FrameworkElement FrameworkElement { get { return this; } }
        public OnlineHelpTopic HelpTopic { get { return OnlineHelpTopic.UserInterface_CoordSysDesrPropPage; } }
        public object SelectedObject
        {
            get { return this.coordinateSystemDescriptorManager; }
            set
            {
                // Any value that is not a CoordinateSystemDescriptorManager, including null,
                // leaves the page with no manager.
                this.coordinateSystemDescriptorManager = value as CoordinateSystemDescriptorManager;
                // The old view model is disposed and dropped on every assignment, even when the
                // same manager is assigned again.
                this.coordSystemDescrPropertyPageViewModel?.Dispose();
                this.coordSystemDescrPropertyPageViewModel = null;
                if (this.coordinateSystemDescriptorManager != null)
                {
                    this.coordSystemDescrPropertyPageViewModel = new CoordSystemDescrPropertyPageViewModel(coordinateSystemDescriptorManager);
                }
                // With no manager this sets DataContext to null, clearing the bindings.
                this.DataContext = coordSystemDescrPropertyPageViewModel;
            }

        }

        public bool IsCollapsed
        {
            get;
            set;
        }
        #endregion

        private void scrollIntoView(object sender, RoutedEventArgs e)
        {
            if(sender is ListBox listBox)
            {
                // SelectedIndex is -1 when nothing is selected, which is not a valid index for
                // GetItemAt.
                if(listBox.SelectedIndex < 0)
                {
                    return;
                }
                var selectedItem = listBox.Items.GetItemAt(listBox.SelectedIndex);
                listBox.ScrollIntoView(selectedItem);
            }
        }
    }
}
