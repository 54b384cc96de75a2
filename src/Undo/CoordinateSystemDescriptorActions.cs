using System;
using System.Collections.Generic;
using NorleZo.ApplicationFramework.Undo;
using NorleZo.ArtemiSuite.MeasurementPointLibrary.Properties;
using NorleZo.Fundamentals.CoordinateSystem;

namespace NorleZo.ArtemiSuite.MeasurementPointLibrary.Undo
{
    /// <summary>
    /// Undoable action to add a group of coordinate system descriptors
    /// </summary>
    public sealed class AddCoordinateSystemDescriptorsAction : IUndoableAction
    {
        /// <summary>
        /// The delete delegate returns a bool that Undo ignores, so a failed delete still counts as
        /// undone.
        /// </summary>
        private readonly Func<IEnumerable<CoordinateSystemDescriptor>, bool> deleteDescriptorsAction;
        private readonly Action<IEnumerable<CoordinateSystemDescriptor>> addDescriptorsAction;
        private readonly List<CoordinateSystemDescriptor> coordinateSystemDescriptors;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="deleteDescriptorAction">Delegate for the delete action</param>
        /// <param name="addDescriptorAction">Delegate for the add action</param>
        /// <param name="coordinateSystemDescriptors">List of coordinate system descriptors</param>
        public AddCoordinateSystemDescriptorsAction(Func<IEnumerable<CoordinateSystemDescriptor>, bool> deleteDescriptorAction, Action<IEnumerable<CoordinateSystemDescriptor>> addDescriptorAction, List<CoordinateSystemDescriptor> coordinateSystemDescriptors)
        {
            this.deleteDescriptorsAction = deleteDescriptorAction;
            this.addDescriptorsAction = addDescriptorAction;
            this.coordinateSystemDescriptors = coordinateSystemDescriptors;
        }

        /// <summary>
        /// Returns the name of this action
        /// </summary>
        public string Name => MeasurementPointLibrary_Module_Strings.Descr_Undo_CoordinateSystemDescriptorAdded;

        /// <summary>
        /// Executes the action.
        /// </summary>
        public void Do()
        {
            // Adds the same descriptor instances that undo later deletes.
            addDescriptorsAction(coordinateSystemDescriptors);
        }

        /// <summary>
        /// Undoes the action.
        /// </summary>
        public void Undo()
        {
            // The bool result is dropped, so the undo stack cannot tell whether the descriptors
            // were really removed.
            deleteDescriptorsAction(coordinateSystemDescriptors);
        }
    }

    /// <summary>
    /// Undoable action to delete a group of coordinate system descriptors
    /// </summary>
    public sealed class DeleteCoordinateSystemDescriptorsAction : IUndoableAction
    {
        /// <summary>
        /// The delete result is ignored in Do, so redo proceeds whether or not the delete
        /// succeeded.
        /// </summary>
        private readonly Func<IEnumerable<CoordinateSystemDescriptor>, bool> deleteDescriptors;
        private readonly Action<IEnumerable<CoordinateSystemDescriptor>> addDescriptorsAction;
        private readonly List<CoordinateSystemDescriptor> coordinateSystemDescriptors;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="deleteDescriptors">Delegate for the delete action</param>
        /// <param name="addDescriptorsAction">Delegate for the add action</param>
        /// <param name="coordinateSystemDescriptors">List of coordinate system descriptors</param>
        public DeleteCoordinateSystemDescriptorsAction(Func<IEnumerable<CoordinateSystemDescriptor>, bool> deleteDescriptors, Action<IEnumerable<CoordinateSystemDescriptor>> addDescriptorsAction, List<CoordinateSystemDescriptor> coordinateSystemDescriptors)
        {
            this.deleteDescriptors = deleteDescriptors;
            this.addDescriptorsAction = addDescriptorsAction;
            this.coordinateSystemDescriptors = coordinateSystemDescriptors;
        }

        /// <summary>
        /// Returns the name of this action
        /// </summary>
        public string Name => MeasurementPointLibrary_Module_Strings.Descr_Undo_CoordinateSystemDescriptorDeleted;

        /// <summary>
        /// Executes the action.
        /// </summary>
        public void Do()
        {
            // Descriptors still referenced elsewhere depend on what the delegate returns, but that
            // result is dropped here.
            deleteDescriptors(coordinateSystemDescriptors);
        }

        /// <summary>
        /// Undoes the action.
        /// </summary>
        public void Undo()
        {
            // Re-adds the same descriptor instances.
            addDescriptorsAction(coordinateSystemDescriptors);
        }
    }   
}
