using NorleZo.ApplicationFramework.Undo;
using NorleZo.ArtemiSuite.MeasurementPointLibrary.Properties;
using NorleZo.MeasuringSetup.Sensors;
using System;
using System.Collections.Generic;

namespace NorleZo.ArtemiSuite.MeasurementPointLibrary.Undo
{
    /// <summary>
    /// Undoable action to add a group of measurement points
    /// </summary>
    public sealed class AddPointsAction : IUndoableAction
    {
        private readonly Action<IEnumerable<MeasurablePoint>> addPointAction;
        private readonly Action<IEnumerable<MeasurablePoint>> deletePointAction;
        private readonly List<MeasurablePoint> measurablePoints;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="deletePointAction">Delegate for the delete point action</param>
        /// <param name="addPointAction">Delegate for the add point action</param>
        /// <param name="measurablePoints">List of measurement points</param>
        public AddPointsAction(Action<IEnumerable<MeasurablePoint>> deletePointAction, Action<IEnumerable<MeasurablePoint>> addPointAction, List<MeasurablePoint> measurablePoints)
        {
            this.addPointAction = addPointAction;
            this.deletePointAction = deletePointAction;
            this.measurablePoints = measurablePoints;
        }

        /// <summary>
        /// Returns the name of this action
        /// </summary>
        public string Name => MeasurementPointLibrary_Module_Strings.Descr_Undo_PointsAdded;

        /// <summary>
        /// Executes the action.
        /// </summary>
        public void Do()
        {
            addPointAction(measurablePoints);
        }

        /// <summary>
        /// Undoes the action.
        /// </summary>
        public void Undo()
        {
            // Undo removes the exact instances added by Do.
            deletePointAction(measurablePoints);
        }
    }
}
