/*
 * Distinguishes the two kinds of import: measurement points or a three-dimensional model.
 */
namespace NorleZo.ArtemiSuite.MeasurementPointLibrary.Miscellaneous
{
    public enum ImportMode
    {
        MeasurementPoints,

        ThreeDModel
    }
}
