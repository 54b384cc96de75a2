namespace NorleZo.ArtemiSuite.MeasurementPointLibrary.Miscellaneous
{
    using System.Collections.Generic;
    using NorleZo.ApplicationFramework.Undo;
    using Properties;
    using MeasuringSetup.Sensors;

    /// <summary>
    /// Represents a deletion of <see cref="MeasGroup"/>s.
    /// </summary>
    public sealed class DeleteMeasGroupAction : IUndoableAction
    {
        /// <summary>
        /// An action to delete groups.
        /// </summary>
        private readonly System.Func<IEnumerable<MeasGroup>, bool> deleteGroupsAction;

        /// <summary>
        /// An action to add groups.
        /// </summary>
        private readonly System.Action<IEnumerable<MeasGroup>> addGroupsAction;

        /// <summary>
        /// The measurement point groups which will be handled by this action.
        /// </summary>
        private readonly List<MeasGroup> groups;

        /// <summary>
        /// The list is stored by reference, not copied, so any change the caller makes to it later
        /// also changes which groups Do removes and Undo restores.
        /// </summary>
        public DeleteMeasGroupAction(System.Func<IEnumerable<MeasGroup>, bool> deleteGroupsAction, System.Action<IEnumerable<MeasGroup>> addGroupsAction, List<MeasGroup> groups)
        {
            this.deleteGroupsAction = deleteGroupsAction;
            this.addGroupsAction = addGroupsAction;
            this.groups = groups;
        }

        /// <inheritdoc />
        public string Name
        {
            get { return MeasurementPointLibrary_Module_Strings.Descr_Undo_MeasurementGroupDeleted; }
        }

        /// <inheritdoc />
        public void Do()
        {
            // The bool returned by the delete delegate is not checked, so Do reports nothing back
            // to the undo service whatever the delete delegate returns.
            this.deleteGroupsAction(this.groups);
        }

        /// <inheritdoc />
        public void Undo()
        {
            // Undo re-adds the same group instances that Do removed, so they keep their identity
            // across an undo.
            this.addGroupsAction(this.groups);
        }
    }
}
