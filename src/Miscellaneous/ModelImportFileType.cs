/*
 * Distinguishes the file kinds for a model import, including an Unspecified value.
 */
namespace NorleZo.ArtemiSuite.MeasurementPointLibrary.Miscellaneous
{
    public enum ModelImportFileType
    {
        CadModel,

        Excel,

        Uff,

        MeScope,

        Unspecified,
    }
}
