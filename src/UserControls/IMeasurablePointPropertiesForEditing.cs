using NorleZo.ArtemiSuite.MeasurementPointLibrary.Models;
using NorleZo.MeasuringSetup.Sensors;
using NorleZo.PropertyPages;
using System.Collections.Generic;

namespace NorleZo.ArtemiSuite.MeasurementPointLibrary.UserControls
{
    /// <summary>
    /// Interface for a MeasurablePoint or a group of MeasurablePoints where certain properties should be adjusted
    /// using the PropertyPage.
    /// This is a PropertyPage and not a IPropertyPage interface because we create an instance of the UserControl
    /// once and can replace the instance.
    /// Otherwise we would have to wait that the IPropertyPage object gets garbage collected so the PropertyPage
    /// can create a new instance. This could take a while.
    /// </summary>
    internal interface IMeasurablePointPropertiesForEditing
    {
        /// <summary>
        /// The localized name of the point or group of points
        /// </summary>
        string LocalizedName { get; }

        /// <summary>
        /// The measurable points we edit the properties of.
        /// </summary>
        IReadOnlyList<MeasurablePoint> MeasPointsForEditing { get; }

        /// <summary>
        /// The group the measurable points are belonging to or null
        /// </summary>
        MeasGroup GroupForEditing { get; }

        /// <summary>
        /// Returns a shallow copy of all MeasurablePoints but the selection flag is removed.
        /// </summary>
        /// <returns>Copy of all MeasurablePoints</returns>
        IEnumerable<MeasurablePoint> GetMeasPoints(); 

        /// <summary>
        /// Interface for the interaction of viewmodel logic and the user control
        /// </summary>
        IUserControlState UserControlState { get; }

        /// <summary>
        /// Resets the state of the user control and clears all userControlState members.
        /// </summary>
        void Reset();

        /// <summary>
        /// This function internally creates a class which dynamically reacts to changes in
        /// properties of the Coordinate system descriptor and updates the transporter content
        /// accordingly.
        /// </summary>
        /// <param name="descriptorForEditing">Coordinate system descriptor as source of the changes and to update the MeasPoints</param>
        /// <param name="searchBehaviour">Things to do if a descriptor is changed.</param>
        /// <param name="manager">The manager the coordinate system descriptor.</param>
        void SetDescriptorForEditing(DescriptorForEditing descriptorForEditing, IBaseSearchBehaviour<DescriptorForEditing> searchBehaviour, CoordinateSystemDescriptorManager manager);
    }

    /// <summary>
    /// Extension methods for IMeasPointPropertiesForEditing
    /// </summary>
    static internal class InternalExtensions
    {
        /// <summary>
        /// Converts the given imeasurablePointForEditing to a <see cref="PropertyPageGroups"/>
        /// </summary>
        /// <param name="measPointProperties">object to convert</param>
        /// <returns>instance of <see cref="PropertyPageGroups"/> result</returns>
        internal static PropertyPageGroups GetGroup(this IMeasurablePointPropertiesForEditing measPointProperties)
        {
            // Chooses the property page group by the runtime type of the editing object.
            switch (measPointProperties)
            {
                case MeasurablePointsForEditing _:
                    return PropertyPageGroups.MeasurablePoint;
                case MeasGroupForEditing _:
                    return PropertyPageGroups.MeasurablePointGroup;
            }

            // Any other implementation falls back to the measurable point page.
            return PropertyPageGroups.MeasurablePoint;
        }
    }
}
