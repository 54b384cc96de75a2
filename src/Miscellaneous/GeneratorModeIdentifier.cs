namespace NorleZo.ArtemiSuite.MeasurementPointLibrary.Miscellaneous
{
    /// <summary>
    /// None is declared last, so its value is 2. The default value of this enum is therefore
    /// PointGeneration, not None.
    /// </summary>
    internal enum GeneratorModeIdentifier
    {
        /// <summary>
        /// The point generation mode is selected.
        /// </summary>
        PointGeneration,

        /// <summary>
        /// The line generation mode is selected.
        /// </summary>
        LineGeneration,

        /// <summary>
        /// No mode is selected.
        /// </summary>
        None
    }
}
