/*
 * Loads a 3D model from a file and publishes the model, a skeleton extracted from it and
 * measurable points without a position through three Rx subjects. A spreadsheet import passes
 * rebuildModel to an ExcelWatcher as a callback, so the streams can be updated again after the
 * import call returns. Project, UFF and CAD files are imported once on a worker thread, tidied and
 * then published. The callback reads the FilePath and load flag that the latest import stored.
 * Dispose drops the watcher, which ends spreadsheet-driven updates.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Threading;
using System.Threading.Tasks;
using NorleZo.ArtemiSuite.MeasurementPointLibrary.Miscellaneous;
using NorleZo.MeasurementPointLibrary.Miscellaneous;
using NorleZo.MeasurementPointLibrary.ThreeDModelImport;
using NorleZo.MeasurementPointLibrary.ThreeDModelImport.Excel;
using NorleZo.MeasuringSetup.Miscellaneous;
using NorleZo.MeasuringSetup.Sensors;
using NorleZo.Quantities;
using NorleZo.StaticResources;
using NorleZo.ThreeDModel;
using NorleZo.ThreeDModel.SDK;
using NorleZo.UI.Util.Miscellaneous;
using Microsoft.Win32;

namespace NorleZo.ArtemiSuite.MeasurementPointLibrary.Models
{
    public sealed class ImportManager
    {
        /// <summary>
        /// These are plain Subjects with no replay, so a subscriber that joins after an emission
        /// sees nothing until the next import or rebuild.
        /// </summary>
        private readonly Subject<ThreeDModel.ThreeDModel> originalThreeDModel = new Subject<ThreeDModel.ThreeDModel>();
        private readonly Subject<ThreeDSkeleton> skeleton = new Subject<ThreeDSkeleton>();
        private readonly Subject<IEnumerable<MeasurablePoint>> measPointsWithoutPosition = new Subject<IEnumerable<MeasurablePoint>>();

        /// <summary>
        /// Non-null only while a spreadsheet is the active source, and ReadExcelFile does nothing
        /// while it is null.
        /// </summary>
        private ExcelWatcher importExcelWatcher = null;
        /// <summary>
        /// Kept from the latest import so that rebuildModel, which has no such parameter, knows
        /// whether to emit a skeleton and positionless points.
        /// </summary>
        private bool loadMeasurablePoints = false;

        public IObservable<ThreeDModel.ThreeDModel> OriginalThreeDModelObservable => this.originalThreeDModel.AsObservable();
        public IObservable<ThreeDSkeleton> SkeletonObservable => this.skeleton.AsObservable();
        public IObservable<IEnumerable<MeasurablePoint>> MeasPointsWithoutPositionObservable => this.measPointsWithoutPosition.AsObservable();
        /// <summary>
        /// file location of imported model
        /// </summary>
        public string FilePath { get; private set; }

        public ModelImportFileType ModelImportFileType { get; private set; }

        /// <summary>
        /// Imports a three d model
        /// </summary>
        /// <param name="filepath"></param>
        /// <param name="loadMeasPoints">if set to <c>true</c> [load meas points].</param>
        /// <param name="inputUnit"></param>
        /// <param name="structureIndex"></param>
        /// <param name="cancellationToken"></param>
        /// <exception cref="InvalidFileTypeException">File type is not supported</exception>
        public async Task ImportThreeDModel(string filepath, bool loadMeasPoints, Unit inputUnit, int structureIndex, CancellationToken cancellationToken)
        {
            // A missing file resets the type but leaves FilePath at its previous value.
            if (!File.Exists(filepath))
            {
                this.ModelImportFileType = ModelImportFileType.Unspecified;
                throw new FileNotFoundException($"File {filepath} not found.");
            }

            this.FilePath = filepath;
            this.loadMeasurablePoints = loadMeasPoints;

            // Checked after FilePath and the flag are stored, so a cancelled call still leaves
            // them updated.
            cancellationToken.ThrowIfCancellationRequested();
            if (filepath.IsValidFile(FileTypes.ExcelWorkbook))
            {
                // unset current excel watcher if present
                this.ModelImportFileType = ModelImportFileType.Excel;
                // The previous watcher is disposed before it is replaced, so only one spreadsheet
                // at a time feeds rebuildModel.
                this.importExcelWatcher?.Dispose();

                // number used to scale the model to meters
                var excelReadFactor = inputUnit.ModelUnitScaling() ?? 1.0;
                // create new excel watcher
                this.importExcelWatcher = new ExcelWatcher(this.rebuildModel, filepath, excelReadFactor);
                // The continuation turns a faulted attach into ExcelImportFailedException,
                // carrying the aggregate's message and its inner exception.
                await Task.Run(() => this.importExcelWatcher.AttachFileSystemWatcher(cancellationToken), cancellationToken).ContinueWith((t) =>
                {
                    if (t.IsFaulted)
                        throw new ExcelImportFailedException(t.Exception?.Message, t.Exception?.InnerException);

                    // A false result is reported the same way as a fault.
                    if (!t.Result)
                        throw new ExcelImportFailedException("AttachFileSystemWatcher returned false");
                }, cancellationToken);

            }
            else if (filepath.IsValidFile(FileTypes.MeScopeProject) ||
                     filepath.IsValidFile(FileTypes.Uff) ||
                     filepath.IsValidFile(FileTypes.CadModel))
            {
                // The outer condition already matched, so these checks only pick which of the
                // three types applies, and anything that is neither a project nor UFF is recorded
                // as CAD.
                if (filepath.IsValidFile(FileTypes.MeScopeProject))
                    this.ModelImportFileType = ModelImportFileType.MeScope;
                else if (filepath.IsValidFile(FileTypes.Uff))
                    this.ModelImportFileType = ModelImportFileType.Uff;
                else
                    this.ModelImportFileType = ModelImportFileType.CadModel;

                // A spreadsheet imported earlier is no longer watched, so its edits cannot replace
                // this model.
                this.Dispose();

                // The token passed to Task.Run also cancels the task if it is set before the task
                // starts.
                var importTask = Task.Run(() => ModelImporter.Import(filepath, inputUnit, structureIndex, cancellationToken), cancellationToken);

                //import is awaited and then the result is used (structure check)
                await importTask.ConfigureAwait(false);
                
                cancellationToken.ThrowIfCancellationRequested();
                // The null check comes first so RootItem is never read on a null result, and an
                // empty root or a result without model data is rejected too.
                if (importTask.Result == null || !importTask.Result.RootItem.HasChildren() || !importTask.Result.ContainsModelData)
                    throw new FileLoadException($"Can not read model from filepath {filepath}");

                var inputModel = this.cleanUpModel(importTask.Result, cancellationToken);

                // Emission order is the model, then null points because these formats supply none,
                // then the skeleton, or null when points are not loaded.
                this.originalThreeDModel.OnNext(inputModel);
                this.measPointsWithoutPosition.OnNext(null);
                this.skeleton.OnNext(loadMeasPoints ? ThreeDSkeleton.ExtractFromThreeDModel(inputModel) : null);
            }
            else
            {
                // Resetting the type means callers don't see the previous import's type after a
                // rejected file.
                this.ModelImportFileType = ModelImportFileType.Unspecified;
                string extension = Path.GetExtension(filepath);
                throw new InvalidFileTypeException($"Extension {extension} is not validated for model import");
            }
        }

        /// <summary>
        /// Forces a read through the active watcher and then reconnects its observers.
        /// </summary>
        public void ReadExcelFile()
        {
            if (this.importExcelWatcher == null)
                return;

            this.importExcelWatcher.ReadFile();
            this.importExcelWatcher.ReconnectDisposedFileAndDirectoryObservers();
        }

        public void Dispose()
        {
            // Clearing the field makes later ReadExcelFile calls return without doing anything.
            this.importExcelWatcher?.Dispose();
            this.importExcelWatcher = null;
        }

        private ThreeDModel.ThreeDModel cleanUpModel(ThreeDModel.ThreeDModel newModel, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Returns a new model built from the tidied root instead of the imported instance.
            return ThreeDModel.ThreeDModel.Create(StaticHelper.RemoveRedundantTreeItems(newModel.RootItem));
        }

        /// <summary>
        /// Callback handed to ExcelWatcher. When both lists are empty nothing is sent, so
        /// subscribers keep the last state. When there are points but no structures, the model and
        /// skeleton are cleared with null.
        /// </summary>
        private void rebuildModel(
            List<ModelStructure> modelStructures, 
            List<MeasurablePoint> measPointsWithoutPositionFromExcel)
        {
            // Return if no structures and measPointsWithoutPositionFromExcel are given
            if (!modelStructures.Any() && !measPointsWithoutPositionFromExcel.Any())
                return;

            // if model structures are present, send them to the use cases
            if (modelStructures.Any())
            {
                // The model is named after the spreadsheet file, so beam.xlsx gives "beam".
                var model = ThreeDModel.ThreeDModel.Create(modelStructures, Path.GetFileNameWithoutExtension(this.FilePath));

                this.originalThreeDModel.OnNext(model);
                this.skeleton.OnNext(this.loadMeasurablePoints ? ThreeDSkeleton.ExtractFromThreeDModel(model) : null);
            }
            else
            {
                this.originalThreeDModel.OnNext(default);
                this.skeleton.OnNext(default);
            }

            // if measurable points without position are present, send them to the use cases
            if (measPointsWithoutPositionFromExcel.Any() && this.loadMeasurablePoints)
            {
                this.measPointsWithoutPosition.OnNext(measPointsWithoutPositionFromExcel);
            }
            else
            {
                // Points are sent only when loading was requested, and otherwise null clears any
                // earlier list.
                this.measPointsWithoutPosition.OnNext(null);
            }
        }
        /// <summary>
        /// Thrown by ImportThreeDModel for files that are not a spreadsheet, project, UFF or CAD
        /// type.
        /// </summary>
        public class InvalidFileTypeException : Exception
        {
            public InvalidFileTypeException(string errorMessage, Exception e) : base(errorMessage, e)
            {

            }
            public InvalidFileTypeException(string errorMessage) : base(errorMessage)
            {

            }
            public InvalidFileTypeException()
            {

            }
        }

        /// <summary>
        /// Wraps failures while attaching the spreadsheet watcher, including an attach that returns
        /// false.
        /// </summary>
        public class ExcelImportFailedException : Exception
        {
            public ExcelImportFailedException(string errorMessage, Exception e) : base(errorMessage, e)
            {

            }

            public ExcelImportFailedException(string errorMessage) : base(errorMessage)
            {

            }

            public ExcelImportFailedException()
            {

            }
        }
    }
}
