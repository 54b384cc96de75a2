// Stand-in for the measurement-point-library import and export (NorleZo.MeasurementPointLibrary
// .MeasurementPointImport, .ThreeDModelImport and its .MeScope and .Excel parts). Not the real
// library: it reads ASCII STL, UFF node and trace-line data sets and Excel point lists (as a model
// or as points), and writes ASCII STL; other CAD formats and the ME'scope link are not available
// here.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using NorleZo.MeasurementPointLibrary.Miscellaneous;
using NorleZo.MeasuringSetup.Sensors;
using NorleZo.Quantities;
using NorleZo.StaticResources;
using NorleZo.ThreeDModel;
using NorleZo.ThreeDModel.SDK;
using NorleZo.ThreeDModel.UI;
using Group = NorleZo.MeasuringSetup.Sensors.Group;

namespace NorleZo.MeasurementPointLibrary.MeasurementPointImport
{
    /// <summary>
    /// Reads measurement points and their trace lines from a file (here: UFF and Excel workbooks).
    /// </summary>
    public class MeasurementPointImporter
    {
        /// <summary>
        /// The points of the file's measurement nodes and the skeleton whose lines join them.
        /// Throws NotSupportedException for a file type it cannot read.
        /// </summary>
        public (IEnumerable<IMeasurablePoint> points, ThreeDSkeleton skeleton)? Import(string filePath, Unit inputLengthUnit, int structureIndex)
        {
            if (filePath.IsValidFile(FileTypes.ExcelWorkbook))
            {
                return importWorkbook(filePath, inputLengthUnit);
            }

            if (!filePath.IsValidFile(FileTypes.Uff))
            {
                throw new NotSupportedException($"Measurement points cannot be read from {Path.GetExtension(filePath)} files here.");
            }

            ThreeDSkeleton skeleton = ThreeDSkeleton.ExtractFromThreeDModel(
                ThreeDModelImport.ModelImporter.Import(filePath, inputLengthUnit, structureIndex, CancellationToken.None));
            return (skeleton?.MeasurablePoints ?? Enumerable.Empty<IMeasurablePoint>(), skeleton);
        }

        /// <summary>
        /// The rows of the workbook, read as the model import reads them: the points without
        /// position first, then those of the skeleton of the positioned rows (grouped by structure).
        /// </summary>
        private static (IEnumerable<IMeasurablePoint> points, ThreeDSkeleton skeleton) importWorkbook(string filePath, Unit inputLengthUnit)
        {
            var points = new List<IMeasurablePoint>();
            ThreeDSkeleton skeleton = null;
            new ThreeDModelImport.Excel.ExcelWatcher((structures, pointsWithoutPosition) =>
            {
                points.AddRange(pointsWithoutPosition);
                if (structures.Count > 0)
                {
                    skeleton = ThreeDSkeleton.ExtractFromThreeDModel(ThreeDModel.ThreeDModel.Create(structures, Path.GetFileNameWithoutExtension(filePath)));
                    points.AddRange(skeleton.MeasurablePoints);
                }
            }, filePath, inputLengthUnit.ModelUnitScaling() ?? 1.0).ReadFile();
            return (points, skeleton);
        }
    }
}

namespace NorleZo.MeasurementPointLibrary.ThreeDModelImport
{
    /// <summary>
    /// Reads 3D models from ASCII STL and UFF files and writes them as ASCII STL.
    /// </summary>
    public static class ModelImporter
    {
        /// <summary>
        /// Reads a model with coordinates scaled to metres: one structure per STL solid, or one
        /// structure with the nodes (data sets 15 and 2411) and trace lines (data set 82) of a UFF
        /// file. The root is named after the file. Other CAD formats need a CAD system and throw
        /// NotSupportedException.
        /// </summary>
        public static ThreeDModel.ThreeDModel Import(string filePath, Unit inputUnit, int structureIndex, CancellationToken cancellationToken)
        {
            double scale = inputUnit.ModelUnitScaling() ?? 1.0;
            string name = Path.GetFileNameWithoutExtension(filePath);
            List<ModelStructure> structures;
            if (filePath.IsValidFile(FileTypes.Stl))
            {
                structures = readStl(filePath, name, scale, cancellationToken);
            }
            else if (filePath.IsValidFile(FileTypes.Uff))
            {
                structures = readUff(filePath, name, scale, cancellationToken);
            }
            else
            {
                throw new NotSupportedException($"Reading {Path.GetExtension(filePath)} files needs a CAD system, which is not available here.");
            }

            return ThreeDModel.ThreeDModel.Create(structures, name);
        }

        /// <summary>
        /// Writes the structures of the tree that have triangles (only the visible ones when
        /// onlyVisible is set) as ASCII STL and returns true; returns false and writes nothing
        /// when there is no triangle (a model of measurement nodes only), and for JT, IGES and
        /// STEP, which need a CAD system.
        /// </summary>
        public static bool TryExport(string filePath, ModelTreeItem rootItem, CancellationToken cancellationToken, bool onlyVisible)
        {
            if (!filePath.IsValidFile(FileTypes.Stl))
            {
                return false;
            }

            IEnumerable<ModelStructure> structures = onlyVisible ? rootItem.GetVisibleModelStructures() : rootItem.GetModelStructures();
            List<ModelStructure> withTriangles = structures.Where(structure => structure.ModelTriangles.Count > 0).ToList();
            if (withTriangles.Count == 0)
            {
                return false;
            }

            using (var writer = new StreamWriter(filePath))
            {
                foreach (ModelStructure structure in withTriangles)
                {
                    writer.WriteLine("solid " + structure.Name);
                    foreach (ModelTriangle triangle in structure.ModelTriangles)
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        writer.WriteLine($"  facet normal {format(triangle.NormalX)} {format(triangle.NormalY)} {format(triangle.NormalZ)}");
                        writer.WriteLine("    outer loop");
                        foreach (int index in triangle.PointIndices)
                        {
                            ModelPoint point = structure.ModelPoints[index];
                            writer.WriteLine($"      vertex {format(point.X)} {format(point.Y)} {format(point.Z)}");
                        }

                        writer.WriteLine("    endloop");
                        writer.WriteLine("  endfacet");
                    }

                    writer.WriteLine("endsolid " + structure.Name);
                }
            }

            return true;
        }

        private static List<ModelStructure> readStl(string filePath, string fileName, double scale, CancellationToken cancellationToken)
        {
            var structures = new List<ModelStructure>();
            string solidName = fileName;
            var points = new List<ModelPoint>();
            var pointIndices = new Dictionary<(double, double, double), int>();
            var triangles = new List<ModelTriangle>();
            double[] normal = { 0, 0, 0 };
            var loop = new List<int>();
            foreach (string line in File.ReadLines(filePath))
            {
                cancellationToken.ThrowIfCancellationRequested();
                string[] tokens = split(line);
                switch (tokens.FirstOrDefault())
                {
                    case "solid":
                        solidName = tokens.Length > 1 ? line.Trim().Substring(5).Trim() : fileName;
                        points = new List<ModelPoint>();
                        pointIndices.Clear();
                        triangles = new List<ModelTriangle>();
                        break;
                    case "facet":
                        normal = tokens.Skip(2).Take(3).Select(parseDouble).ToArray();
                        loop.Clear();
                        break;
                    case "vertex":
                        var position = (parseDouble(tokens[1]) * scale, parseDouble(tokens[2]) * scale, parseDouble(tokens[3]) * scale);
                        if (!pointIndices.TryGetValue(position, out int index))
                        {
                            index = points.Count;
                            pointIndices.Add(position, index);
                            points.Add(new ModelPoint(position.Item1, position.Item2, position.Item3));
                        }

                        loop.Add(index);
                        break;
                    case "endloop":
                        triangles.Add(new ModelTriangle(loop[0], loop[1], loop[2], normal[0], normal[1], normal[2]));
                        foreach (int corner in loop.Take(3))
                        {
                            points[corner].AddNormalReference(new NormalReference(normal[0], normal[1], normal[2]));
                        }

                        break;
                    case "endsolid":
                        structures.Add(new ModelStructure(structures.Count + 1, solidName, points, triangles));
                        break;
                }
            }

            return structures;
        }

        private static List<ModelStructure> readUff(string filePath, string name, double scale, CancellationToken cancellationToken)
        {
            var points = new List<ModelPoint>();
            var nodes = new List<ModelNode>();
            var indexByLabel = new Dictionary<int, int>();
            var labelPairs = new List<(int, int)>();
            foreach (List<string> dataSet in readDataSets(filePath, cancellationToken))
            {
                string type = split(dataSet[0]).FirstOrDefault();
                if (type == "15")
                {
                    // One line per node: label, two coordinate systems, colour, X, Y, Z.
                    foreach (string[] tokens in dataSet.Skip(1).Select(split).Where(tokens => tokens.Length >= 7))
                    {
                        addNode(int.Parse(tokens[0], CultureInfo.InvariantCulture), tokens.Skip(4));
                    }
                }
                else if (type == "2411")
                {
                    // Two lines per node: label, two coordinate systems, colour; then X, Y, Z.
                    for (int line = 1; line + 1 < dataSet.Count; line += 2)
                    {
                        addNode(int.Parse(split(dataSet[line])[0], CultureInfo.InvariantCulture), split(dataSet[line + 1]));
                    }
                }
                else if (type == "82")
                {
                    // Per trace line: number, node count, colour; a name; the node labels, eight a
                    // line, where 0 lifts the pen.
                    int line = 1;
                    while (line + 1 < dataSet.Count)
                    {
                        int count = int.Parse(split(dataSet[line])[1], CultureInfo.InvariantCulture);
                        line += 2;
                        var labels = new List<int>();
                        while (labels.Count < count && line < dataSet.Count)
                        {
                            labels.AddRange(split(dataSet[line++]).Select(token => int.Parse(token, CultureInfo.InvariantCulture)));
                        }

                        for (int index = 1; index < labels.Count; index++)
                        {
                            labelPairs.Add((labels[index - 1], labels[index]));
                        }
                    }
                }
            }

            var lines = labelPairs
                .Where(pair => indexByLabel.ContainsKey(pair.Item1) && indexByLabel.ContainsKey(pair.Item2) && pair.Item1 != pair.Item2)
                .Select(pair => (indexByLabel[pair.Item1], indexByLabel[pair.Item2]));
            return points.Count == 0
                ? new List<ModelStructure>()
                : new List<ModelStructure> { new ModelStructure(1, name, points, Enumerable.Empty<ModelTriangle>(), nodes, lines) };

            void addNode(int label, IEnumerable<string> coordinates)
            {
                double[] xyz = coordinates.Take(3).Select(parseDouble).ToArray();
                if (indexByLabel.TryAdd(label, points.Count))
                {
                    nodes.Add(new ModelNode(label, null, points.Count));
                    points.Add(new ModelPoint(xyz[0] * scale, xyz[1] * scale, xyz[2] * scale));
                }
            }
        }

        /// <summary>The lines of each data set, the first being its type; data sets lie between lines holding -1.</summary>
        private static List<List<string>> readDataSets(string filePath, CancellationToken cancellationToken)
        {
            var dataSets = new List<List<string>>();
            List<string> current = null;
            foreach (string line in File.ReadLines(filePath))
            {
                cancellationToken.ThrowIfCancellationRequested();
                if (line.Trim() == "-1")
                {
                    if (current == null)
                    {
                        current = new List<string>();
                    }
                    else
                    {
                        if (current.Count > 0)
                        {
                            dataSets.Add(current);
                        }

                        current = null;
                    }
                }
                else
                {
                    current?.Add(line);
                }
            }

            return dataSets;
        }

        private static string[] split(string line) => line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);

        /// <summary>Parses a number, also with a Fortran D exponent.</summary>
        private static double parseDouble(string text) => double.Parse(text.Replace('D', 'E').Replace('d', 'e'), NumberStyles.Float, CultureInfo.InvariantCulture);

        private static string format(double value) => value.ToString("R", CultureInfo.InvariantCulture);
    }
}

namespace NorleZo.MeasurementPointLibrary.ThreeDModelImport.MeScope
{
    /// <summary>
    /// The link to ME'scope, another program that is not here: this stand-in reports that no
    /// project could be opened.
    /// </summary>
    public static class MeScopeStructureReader
    {
        public static bool OpenProject(string filePath) => false;
    }

    /// <summary>
    /// The link to ME'scope, another program that is not here: this stand-in knows no structures.
    /// </summary>
    public static class MeScopeLinkWrapper
    {
        public static IEnumerable<string> GetStructureNames() => new List<string>();
    }
}

namespace NorleZo.MeasurementPointLibrary.ThreeDModelImport.Excel
{
    /// <summary>
    /// Reads model structures and points from the first worksheet of a workbook and reads again
    /// when it changes. Each row holds structure name, point number, point name, X, Y and Z; a
    /// row whose number is not numeric (a header) is skipped, and a row without coordinates is a
    /// point without position.
    /// </summary>
    public sealed class ExcelWatcher : IDisposable
    {
        private readonly object gate = new object();
        private readonly Action<List<ModelStructure>, List<MeasurablePoint>> onFileRead;
        private readonly string filePath;
        private readonly double scaleToMetres;
        private FileSystemWatcher watcher;

        public ExcelWatcher(Action<List<ModelStructure>, List<MeasurablePoint>> onFileRead, string filePath, double scaleToMetres)
        {
            this.onFileRead = onFileRead;
            this.filePath = Path.GetFullPath(filePath);
            this.scaleToMetres = scaleToMetres;
        }

        /// <summary>Reads the file once, then watches it; true when both worked.</summary>
        public bool AttachFileSystemWatcher(CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            ReadFile();
            ReconnectDisposedFileAndDirectoryObservers();
            return true;
        }

        /// <summary>
        /// Reads the file and hands one structure per structure name (its positioned points as
        /// measurement nodes, in metres) and the points without position to the callback.
        /// </summary>
        public void ReadFile()
        {
            lock (gate)
            {
                var structureNames = new List<string>();
                var nodeRows = new Dictionary<string, List<(int Number, string Name, double X, double Y, double Z)>>();
                var groups = new Dictionary<string, MeasGroup>();
                var pointsWithoutPosition = new List<MeasurablePoint>();
                foreach (string[] row in readFirstWorksheet())
                {
                    if (!double.TryParse(row[1], NumberStyles.Float, CultureInfo.InvariantCulture, out double number))
                    {
                        continue;
                    }

                    string structureName = row[0] ?? string.Empty;
                    string name = string.IsNullOrEmpty(row[2]) ? null : row[2];
                    bool positioned = double.TryParse(row[3], NumberStyles.Float, CultureInfo.InvariantCulture, out double x)
                        & double.TryParse(row[4], NumberStyles.Float, CultureInfo.InvariantCulture, out double y)
                        & double.TryParse(row[5], NumberStyles.Float, CultureInfo.InvariantCulture, out double z);
                    if (positioned)
                    {
                        if (!nodeRows.ContainsKey(structureName))
                        {
                            structureNames.Add(structureName);
                            nodeRows.Add(structureName, new List<(int, string, double, double, double)>());
                        }

                        nodeRows[structureName].Add(((int)number, name, x * scaleToMetres, y * scaleToMetres, z * scaleToMetres));
                    }
                    else
                    {
                        if (!groups.ContainsKey(structureName))
                        {
                            groups.Add(structureName, new MeasGroup(structureName, structureName));
                        }

                        var point = new MeasurablePoint();
                        point.AttributeStorage.SetAttribute(new Number((int)number));
                        point.AttributeStorage.SetAttribute(new Name(name ?? ((int)number).ToString(CultureInfo.InvariantCulture)));
                        point.AttributeStorage.SetAttribute(new Group(groups[structureName]));
                        pointsWithoutPosition.Add(point);
                    }
                }

                var structures = new List<ModelStructure>();
                foreach (string structureName in structureNames)
                {
                    List<(int Number, string Name, double X, double Y, double Z)> rows = nodeRows[structureName];
                    structures.Add(new ModelStructure(
                        structures.Count + 1,
                        structureName,
                        rows.Select(row => new ModelPoint(row.X, row.Y, row.Z)),
                        Enumerable.Empty<ModelTriangle>(),
                        rows.Select((row, index) => new ModelNode(row.Number, row.Name, index)),
                        null));
                }

                onFileRead(structures, pointsWithoutPosition);
            }
        }

        /// <summary>Watches the file again when the watcher was disposed.</summary>
        public void ReconnectDisposedFileAndDirectoryObservers()
        {
            lock (gate)
            {
                if (watcher != null)
                {
                    return;
                }

                watcher = new FileSystemWatcher(Path.GetDirectoryName(filePath), Path.GetFileName(filePath));
                watcher.Changed += onFileChanged;
                watcher.Created += onFileChanged;
                watcher.Renamed += onFileChanged;
                // The watcher fails when its directory goes away; it is then disposed, and
                // ReconnectDisposedFileAndDirectoryObservers makes a new one.
                watcher.Error += (sender, e) => Dispose();
                watcher.EnableRaisingEvents = true;
            }
        }

        /// <summary>Stops watching the file.</summary>
        public void Dispose()
        {
            lock (gate)
            {
                watcher?.Dispose();
                watcher = null;
            }
        }

        private void onFileChanged(object sender, FileSystemEventArgs e)
        {
            try
            {
                ReadFile();
            }
            catch (Exception)
            {
                // A workbook that is still being written cannot be read; its next change event
                // reads it again.
            }
        }

        /// <summary>The first six cells of each row of the first worksheet, as text (null for empty cells).</summary>
        private List<string[]> readFirstWorksheet()
        {
            var rows = new List<string[]>();
            using (var stream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            using (SpreadsheetDocument document = SpreadsheetDocument.Open(stream, false))
            {
                WorkbookPart workbookPart = document.WorkbookPart;
                Sheet sheet = workbookPart.Workbook.Descendants<Sheet>().First();
                var worksheetPart = (WorksheetPart)workbookPart.GetPartById(sheet.Id.Value);
                List<string> sharedStrings = workbookPart.SharedStringTablePart?.SharedStringTable.Elements<SharedStringItem>().Select(item => item.InnerText).ToList();
                foreach (Row row in worksheetPart.Worksheet.Descendants<Row>())
                {
                    var cells = new string[6];
                    int column = 0;
                    foreach (Cell cell in row.Elements<Cell>())
                    {
                        column = cell.CellReference?.Value != null ? columnIndex(cell.CellReference.Value) : column;
                        if (column < cells.Length)
                        {
                            cells[column] = cellText(cell, sharedStrings);
                        }

                        column++;
                    }

                    rows.Add(cells);
                }
            }

            return rows;
        }

        private static string cellText(Cell cell, List<string> sharedStrings)
        {
            if (cell.DataType != null && cell.DataType.Value == CellValues.SharedString)
            {
                return sharedStrings[int.Parse(cell.CellValue.Text, CultureInfo.InvariantCulture)].Trim();
            }

            if (cell.DataType != null && cell.DataType.Value == CellValues.InlineString)
            {
                return cell.InlineString?.InnerText.Trim();
            }

            return cell.CellValue?.Text.Trim();
        }

        /// <summary>The zero-based column of a cell reference such as "C12".</summary>
        private static int columnIndex(string reference)
        {
            int column = 0;
            foreach (char letter in reference.TakeWhile(char.IsLetter))
            {
                column = column * 26 + char.ToUpperInvariant(letter) - 'A' + 1;
            }

            return column - 1;
        }
    }
}
