/*
 * Splits a selection from the measurement point library into sub-objects for the property pages
 * and assigns each one to a page group. The mediator is exported for the MeasPointLibSelection
 * type, so that selection is what it receives. It hands out the selection's descriptor manager,
 * its editing transporter and its group manager, skipping any that are null.
 */
using NorleZo.ArtemiSuite.MeasurementPointLibrary.Miscellaneous;
using NorleZo.ArtemiSuite.MeasurementPointLibrary.Models;
using NorleZo.PropertyPages;
using System.Collections.Generic;
using System.ComponentModel.Composition;

namespace NorleZo.ArtemiSuite.MeasurementPointLibrary.UserControls
{
    [ExportCompositionMediator(typeof(MeasPointLibSelection))]
    class MeasPointLibMediator : CompositionMediator<MeasPointLibSelection>
    {
        /// <summary>
        /// Divides the Composition in sub objects
        /// </summary>
        /// <param name="composition">The composition to split in sub objects</param>
        /// <returns>All subobjects</returns>
        public override IEnumerable<object> FindSubObjects(MeasPointLibSelection composition)
        {
            // Members that are null are skipped, so between zero and three objects are yielded, in
            // the order descriptor manager, transporter, group manager.
            if (composition.CoordinateSystemDescriptorManager != null)
            {
                yield return composition.CoordinateSystemDescriptorManager;
            }
            if (composition.MeasPointsForEditing != null)
            {
                yield return composition.MeasPointsForEditing;
            }
            if (composition.GroupManager != null)
            {
                yield return composition.GroupManager;
            }
        }

        /// <summary>
        /// looks up the group that fits to the subobject
        /// </summary>
        /// <param name="subObject">The subobject to look up</param>
        /// <returns>The group of the subobject</returns>
        public override PropertyPageGroups GetGroup(object subObject)
        {
            if (subObject is TransporterToPropPageForEditingMeasPoint)
            {
                return PropertyPageGroups.MeasurablePoint;
            }
            // The group manager shares the CoordinateSystems page group with the descriptor
            // manager rather than getting its own.
            if (subObject is CoordinateSystemDescriptorManager || subObject is MeasGroupManager)
            {
                return PropertyPageGroups.CoordinateSystems;
            }
            // Any other object falls back to the base class's grouping.
            return base.GetGroup(subObject);
        }
    }

    /// <summary>
    /// A plain holder for what is currently selected. Its fields are public and mutable and may be
    /// null, which FindSubObjects handles.
    /// </summary>
    class MeasPointLibSelection
    {
        public CoordinateSystemDescriptorManager CoordinateSystemDescriptorManager;
        public TransporterToPropPageForEditingMeasPoint MeasPointsForEditing;
        public MeasGroupManager GroupManager;

        public MeasPointLibSelection(TransporterToPropPageForEditingMeasPoint transporter, CoordinateSystemDescriptorManager coordSystemManager, MeasGroupManager groupManager)
        {
            MeasPointsForEditing = transporter;
            CoordinateSystemDescriptorManager = coordSystemManager;
            GroupManager = groupManager;
        }
    }
}
