using NorleZo.ApplicationFramework.Undo;
using NorleZo.ArtemiSuite.MeasurementPointLibrary.Properties;
using NorleZo.MeasuringSetup.Sensors;
using System;
using System.Collections.Generic;

namespace NorleZo.ArtemiSuite.MeasurementPointLibrary.Undo
{
    /// <summary>
    /// Undoable action to delete a group of measurement points
    /// </summary>
    public sealed class DeletePointsAction : IUndoableAction
    {
        /// <summary>
        /// Do and Undo work on the same list instance, so changing that list after it is recorded
        /// changes what gets redone or undone.
        /// </summary>
        private readonly Action<IEnumerable<MeasurablePoint>> addPointAction;
        private readonly Action<IEnumerable<MeasurablePoint>> deletePointAction;
        private readonly List<MeasurablePoint> measurablePoints;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="addPointAction">Delegate for the add point action</param>
        /// <param name="deletePointAction">Delegate for the delete point action</param>
        /// <param name="measurablePoints">List of measurement points</param>
        public DeletePointsAction(Action<IEnumerable<MeasurablePoint>> addPointAction, Action<IEnumerable<MeasurablePoint>> deletePointAction, List<MeasurablePoint> measurablePoints)
        {
            this.addPointAction = addPointAction;
            this.deletePointAction = deletePointAction;
            this.measurablePoints = measurablePoints;
        }

        /// <summary>
        /// Returns the name of this action
        /// </summary>
        public string Name => MeasurementPointLibrary_Module_Strings.Descr_Undo_PointsDeleted;

        /// <summary>
        /// Executes the action.
        /// </summary>
        public void Do()
        {
            // Deleting is the forward step here; undo adds the same points back.
            deletePointAction(measurablePoints);
        }

        /// <summary>
        /// Undoes the action.
        /// </summary>
        public void Undo()
        {
            // Undo adds back the same instances that were removed, not copies.
            addPointAction(measurablePoints);
        }
    }
}
