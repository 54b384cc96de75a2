/*
 * Imports files through the import manager and watches what it publishes on its model and skeleton
 * observables. Each test gets its own temporary directory and manager, since xUnit creates a new
 * instance per test and calls Dispose after it. Helpers write plain text files or build a minimal
 * one-sheet workbook in that directory, and the tests pass their paths to ImportThreeDModel.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using NorleZo.ArtemiSuite.MeasurementPointLibrary.Models;
using NorleZo.Quantities;
using NorleZo.ThreeDModel;
using Xunit;

namespace NorleZo.ArtemiSuite.MeasurementPointLibrary.Tests
{
    public class ImportManagerTests : IDisposable
    {
        /// <summary>A UFF file with two nodes.</summary>
        private const string grid = "    -1\n  2411\n"
            + "         1         1         1        11\n   0.0D+00   0.0D+00   0.0D+00\n"
            + "         2         1         1        11\n   1.0D+01   0.0D+00   0.0D+00\n"
            + "    -1\n";

        /// <summary>
        /// A fresh, uniquely named subdirectory under the temp path, so files from different tests
        /// never meet.
        /// </summary>
        private readonly string directory = Directory.CreateTempSubdirectory("mpl-import").FullName;
        private readonly ImportManager manager = new ImportManager();

        public void Dispose()
        {
            // The manager is disposed before the directory, with every file written into it, is
            // deleted recursively.
            manager.Dispose();
            Directory.Delete(directory, true);
        }

        [Fact]
        public async Task StlFileIsPublishedAsModel()
        {
            const string facet = "facet normal 0 0 1\n outer loop\n  vertex {0}\n  vertex {1}\n  vertex {2}\n endloop\nendfacet\n";
            // Two solids: the plate's two facets share two corners, so it has four distinct
            // vertices, and the tip has one facet with three.
            string stl = "solid plate\n" + string.Format(facet, "0 0 0", "1000 0 0", "0 1000 0") + string.Format(facet, "1000 0 0", "1000 1000 0", "0 1000 0")
                + "endsolid plate\nsolid tip\n" + string.Format(facet, "0 0 5", "1 0 5", "0 1 5") + "endsolid tip\n";
            ThreeDModel.ThreeDModel model = null;
            using IDisposable subscription = manager.OriginalThreeDModelObservable.Subscribe(published => model = published);

            // The coordinates are given in millimetres.
            await manager.ImportThreeDModel(write("part.stl", stl), false, UnitFactory.Create("mm"), 0, CancellationToken.None);

            // One structure per solid is expected, with the shared plate corners merged: 4 and 3
            // points.
            Assert.Equal(new[] { 4, 3 }, model.RootItem.GetModelStructures().Select(structure => structure.ModelPoints.Count()));
            // The largest x, 1000 in millimetres, is expected as 1.0 once the unit is applied. The
            // tip's x of 1 would become 0.001, so the plate decides the maximum.
            Assert.Equal(1.0, model.RootItem.GetModelPoints().Max(point => point.X));
        }

        [Fact]
        public async Task UnknownMissingAndUnreadableFilesAreRefused()
        {
            // A .txt extension is refused as an unknown type. A missing .stl file fails with
            // FileNotFoundException. A text file named .xlsx fails as an Excel import.
            await Assert.ThrowsAsync<ImportManager.InvalidFileTypeException>(
                () => manager.ImportThreeDModel(write("points.txt", "1 2 3"), false, null, 0, CancellationToken.None));
            await Assert.ThrowsAsync<FileNotFoundException>(
                () => manager.ImportThreeDModel(Path.Combine(directory, "missing.stl"), false, null, 0, CancellationToken.None));
            await Assert.ThrowsAsync<ImportManager.ExcelImportFailedException>(
                () => manager.ImportThreeDModel(write("broken.xlsx", "not a workbook"), false, null, 0, CancellationToken.None));
        }

        [Fact]
        public async Task SkeletonIsPublishedOnlyWhenPointsAreLoaded()
        {
            string path = write("grid.uff", grid);
            var skeletons = new List<ThreeDSkeleton>();
            using IDisposable subscription = manager.SkeletonObservable.Subscribe(skeletons.Add);

            // The second argument decides whether points are loaded, and true must publish a
            // skeleton holding both nodes.
            await manager.ImportThreeDModel(path, true, null, 0, CancellationToken.None);
            // With false the observable still publishes, but null, so the list gets a second
            // entry.
            await manager.ImportThreeDModel(path, false, null, 0, CancellationToken.None);

            Assert.Equal(2, skeletons[0].MeasurablePoints.Count());
            Assert.Null(skeletons[1]);
        }

        [Fact]
        public async Task ModelImportStopsWatchingTheEarlierWorkbook()
        {
            var models = new List<ThreeDModel.ThreeDModel>();
            using IDisposable subscription = manager.OriginalThreeDModelObservable.Subscribe(models.Add);
            // The workbook import publishes the first model.
            await manager.ImportThreeDModel(workbook("frame.xlsx", "Frame", "1", "Corner", "0", "0", "0"), false, null, 0, CancellationToken.None);
            await manager.ImportThreeDModel(write("grid.uff", grid), false, null, 0, CancellationToken.None);

            // Rereading the workbook after the UFF import must publish nothing. The count
            // therefore stays at two, and the last model is still the two-node grid.
            manager.ReadExcelFile();

            Assert.Equal(2, models.Count);
            Assert.Equal(2, models.Last().RootItem.GetModelPoints().Count());
        }

        /// <summary>A workbook whose first worksheet holds one row of the given cells.</summary>
        private string workbook(string name, params string[] cells)
        {
            string path = Path.Combine(directory, name);
            // Disposing the document at the end of the using block writes the package to the path.
            using (SpreadsheetDocument document = SpreadsheetDocument.Create(path, DocumentFormat.OpenXml.SpreadsheetDocumentType.Workbook))
            {
                WorkbookPart workbookPart = document.AddWorkbookPart();
                WorksheetPart worksheetPart = workbookPart.AddNewPart<WorksheetPart>();
                // Inline-string cells keep their text in the worksheet itself, so no shared string
                // table part is needed.
                worksheetPart.Worksheet = new Worksheet(new SheetData(new Row(cells.Select(text => new Cell { DataType = CellValues.InlineString, InlineString = new InlineString(new Text(text)) }))));
                // The sheet entry refers to the worksheet part through the part's relationship id,
                // which is what ties the two together.
                workbookPart.Workbook = new Workbook(new Sheets(new Sheet { Id = workbookPart.GetIdOfPart(worksheetPart), SheetId = 1, Name = "Points" }));
            }

            return path;
        }

        private string write(string name, string content)
        {
            string path = Path.Combine(directory, name);
            // Overwrites any existing file of that name.
            File.WriteAllText(path, content);
            return path;
        }
    }
}
