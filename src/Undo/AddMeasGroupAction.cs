using NorleZo.ApplicationFramework.Undo;
using NorleZo.ArtemiSuite.MeasurementPointLibrary.Properties;
using NorleZo.MeasuringSetup.Sensors;
using System;
using System.Collections.Generic;

namespace NorleZo.ArtemiSuite.MeasurementPointLibrary.Undo
{
    /// <summary>
    /// Undoable action to add a group of measurement groups
    /// </summary>
    public sealed class AddMeasGroupAction : IUndoableAction
    {
        /// <summary>
        /// The bool returned by deleting groups is ignored on undo.
        /// </summary>
        private readonly Func<IEnumerable<MeasGroup>, bool> deleteGroupsAction;
        private readonly Action<IEnumerable<MeasGroup>> addGroupsAction;
        private readonly List<MeasGroup> groups;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="deleteGroupsAction">Delegate for the delete groups action.</param>
        /// <param name="addGroupsAction">Delegate for the add groups action.</param>
        /// <param name="groups">List of measurement groups</param>
        public AddMeasGroupAction(Func<IEnumerable<MeasGroup>, bool> deleteGroupsAction, Action<IEnumerable<MeasGroup>> addGroupsAction, List<MeasGroup> groups)
        {
            this.deleteGroupsAction = deleteGroupsAction;
            this.addGroupsAction = addGroupsAction;
            this.groups = groups;
        }

        /// <summary>
        /// Returns the name of this action
        /// </summary>
        public string Name => MeasurementPointLibrary_Module_Strings.Descr_Undo_MeasurementGroupAdded;

        /// <summary>
        /// Executes the action.
        /// </summary>
        public void Do()
        {
            addGroupsAction(groups);
        }

        /// <summary>
        /// Undoes the action.
        /// </summary>
        public void Undo()
        {
            // Undo deletes the same group instances that Do added.
            deleteGroupsAction(groups);
        }
    }
}
