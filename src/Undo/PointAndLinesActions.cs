using NorleZo.ApplicationFramework.Undo;
using NorleZo.ArtemiSuite.MeasurementPointLibrary.Models;
using NorleZo.ArtemiSuite.MeasurementPointLibrary.Properties;
using System;
using System.Collections.Generic;

namespace NorleZo.ArtemiSuite.MeasurementPointLibrary.Undo
{
    /// <summary>
    /// Undoable action to add a group of skeleton lines.
    /// </summary>
    public sealed class AddLinesAction : IUndoableAction
    {
        private readonly Action<List<SkeletonLine>> removeLines;
        private readonly Func<IEnumerable<SkeletonLine>, IEnumerable<SkeletonLine>> addLines;
        /// <summary>
        /// Do and Undo share this list; the add delegate's returned lines are ignored.
        /// </summary>
        private readonly List<SkeletonLine> lines;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="removeLines">Delegate for the remove lines action</param>
        /// <param name="addLines">Delegate for the add lines action</param>
        /// <param name="lines">List of skeleton lines</param>
        public AddLinesAction(Action<List<SkeletonLine>> removeLines, Func<IEnumerable<SkeletonLine>, IEnumerable<SkeletonLine>> addLines, List<SkeletonLine> lines)
        {
            this.removeLines = removeLines;
            this.addLines = addLines;
            this.lines = lines;
        }

        /// <summary>
        /// Returns the name of this action
        /// </summary>
        public string Name => MeasurementPointLibrary_Module_Strings.Descr_Undo_LinesAdded;

        /// <summary>
        /// Executes the action.
        /// </summary>
        public void Do()
        {
            // The result of addLines is thrown away, so any lines it creates or changes are not
            // the ones undo removes.
            addLines(lines);
        }

        /// <summary>
        /// Undoes the action.
        /// </summary>
        public void Undo()
        {
            // Undo removes the lines from the stored list.
            removeLines(lines);
        }
    }

    /// <summary>
    /// Undoable action to remove a group of skeleton lines
    /// </summary>
    public sealed class RemoveLinesAction : IUndoableAction
    {
        private readonly Action<List<SkeletonLine>> removeLines;
        private readonly Func<IEnumerable<SkeletonLine>, IEnumerable<SkeletonLine>> addLines;
        private readonly List<SkeletonLine> lines;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="removeLines">Delegate for the remove lines action</param>
        /// <param name="addLines">Delegate for the add lines action</param>
        /// <param name="lines">List of skeleton lines</param>
        public RemoveLinesAction(Action<List<SkeletonLine>> removeLines, Func<IEnumerable<SkeletonLine>, IEnumerable<SkeletonLine>> addLines, List<SkeletonLine> lines)
        {
            this.removeLines = removeLines;
            this.addLines = addLines;
            this.lines = lines;
        }

        /// <summary>
        /// Returns the name of this action
        /// </summary>
        public string Name => MeasurementPointLibrary_Module_Strings.Descr_Undo_LinesDeleted;

        /// <summary>
        /// Executes the action.
        /// </summary>
        public void Do()
        {
            // Redo after undo removes the same line instances again.
            removeLines(lines);
        }

        /// <summary>
        /// Undoes the action.
        /// </summary>
        public void Undo()
        {
            // Undo re-adds the stored instances, and the return value is ignored.
            addLines(lines);
        }
    }
}
