namespace NorleZo.ArtemiSuite.MeasurementPointLibrary.UserControls
{
    /// <summary>
    /// Editing object of a set of measurable points, as told apart by
    /// <see cref="InternalExtensions.GetGroup"/>; nothing creates one.
    /// </summary>
    internal class MeasurablePointsForEditing
    {
    }

    /// <summary>
    /// Editing object of a group of measurable points, as told apart by
    /// <see cref="InternalExtensions.GetGroup"/>; nothing creates one.
    /// </summary>
    internal class MeasGroupForEditing
    {
    }
}
