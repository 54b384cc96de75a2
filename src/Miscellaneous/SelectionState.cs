namespace NorleZo.ArtemiSuite.MeasurementPointLibrary.Miscellaneous
{
    using System;

    /// <summary>
    /// With implicit numbering, None is 0, Hovered is 1 and Selected is 2. Hovered | Selected gives
    /// 3, so both states can be held at once. HasFlag(None) is always true.
    /// </summary>
    [Flags]
    internal enum SelectionState
    {
        /// <summary>
        /// The item is not selected (any more).
        /// </summary>
        None,

        /// <summary>
        /// The item is to be marked as hovered.
        /// This is used for selection via right mouse click.
        /// </summary>
        Hovered,

        /// <summary>
        /// The item is marked as selected.
        /// </summary>
        Selected,
    }
}
