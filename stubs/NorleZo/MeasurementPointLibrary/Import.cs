// Stand-in for the measurement-point-library import and export (NorleZo.MeasurementPointLibrary
// .MeasurementPointImport, .ThreeDModelImport and its .MeScope and .Excel parts). Not the real
// library.
using System;
using System.Collections.Generic;
using System.Threading;
using NorleZo.MeasuringSetup.Sensors;
using NorleZo.Quantities;
using NorleZo.ThreeDModel;
using NorleZo.ThreeDModel.SDK;
using NorleZo.ThreeDModel.UI;

namespace NorleZo.MeasurementPointLibrary.MeasurementPointImport
{
    /// <summary>
    /// Reads measurement points and their trace lines from a file.
    /// </summary>
    public class MeasurementPointImporter
    {
        public (IEnumerable<IMeasurablePoint> points, ThreeDSkeleton skeleton)? Import(string filePath, Unit inputLengthUnit, int structureIndex) => throw new NotImplementedException();
    }
}

namespace NorleZo.MeasurementPointLibrary.ThreeDModelImport
{
    public static class ModelImporter
    {
        public static ThreeDModel.ThreeDModel Import(string filePath, Unit inputUnit, int structureIndex, CancellationToken cancellationToken) => throw new NotImplementedException();

        public static bool TryExport(string filePath, ModelTreeItem rootItem, CancellationToken cancellationToken, bool onlyVisible) => throw new NotImplementedException();
    }
}

namespace NorleZo.MeasurementPointLibrary.ThreeDModelImport.MeScope
{
    public static class MeScopeStructureReader
    {
        public static bool OpenProject(string filePath) => throw new NotImplementedException();
    }

    public static class MeScopeLinkWrapper
    {
        public static IEnumerable<string> GetStructureNames() => throw new NotImplementedException();
    }
}

namespace NorleZo.MeasurementPointLibrary.ThreeDModelImport.Excel
{
    /// <summary>
    /// Reads model structures and points from a workbook and reads again when it changes.
    /// </summary>
    public sealed class ExcelWatcher : IDisposable
    {
        public ExcelWatcher(Action<List<ModelStructure>, List<MeasurablePoint>> onFileRead, string filePath, double scaleToMetres) => throw new NotImplementedException();

        public bool AttachFileSystemWatcher(CancellationToken cancellationToken) => throw new NotImplementedException();

        public void ReadFile() => throw new NotImplementedException();

        public void ReconnectDisposedFileAndDirectoryObservers() => throw new NotImplementedException();

        public void Dispose() => throw new NotImplementedException();
    }
}
