/*
 * Backs the measurement point library document by wrapping a components editor that holds
 * measurable points and an optional 3D model, and by exposing a 3D graphic view model and a point
 * list view model built over that editor. An import starts with a file dialog and then a selection
 * dialog that decides whether to load points, the model or both. It then runs either the model
 * import dialog or the point importer, doing the heavy work in background tasks under a progress
 * overlay. Reactive subscriptions set up in the constructor react to editor changes by refreshing
 * context menu state, bindable flags and the current selection. OnDispose releases what the class
 * subscribed to or owns.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reactive.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media.Media3D;
using NorleZo.ApplicationEnvironment;
using NorleZo.ApplicationFramework;
using NorleZo.ApplicationFramework.Commands;
using NorleZo.ApplicationFramework.Undo;
using NorleZo.ArtemiSuite.MeasurementPointLibrary.Miscellaneous;
using NorleZo.ArtemiSuite.MeasurementPointLibrary.Models;
using NorleZo.ArtemiSuite.MeasurementPointLibrary.UserControls;
using NorleZo.MeasuringSetup.Sensors;
using NorleZo.MeasurementPointLibrary.MeasurementPointImport;
using NorleZo.MeasurementPointLibrary.ThreeDModelImport;
using NorleZo.MeasurementPointLibrary.ThreeDModelImport.MeScope;
using NorleZo.Quantities;
using NorleZo.StaticResources;
using NorleZo.ThreeDModel;
using NorleZo.ThreeDModel.SDK;
using NorleZo.ThreeDModel.UI;
using NorleZo.UI;
using NorleZo.UI.Framework;
using NorleZo.UI.Framework.Dialog;
using NorleZo.UI.Framework.Infrastructure;
using log4net;

namespace NorleZo.ArtemiSuite.MeasurementPointLibrary.ViewModels
{
    /// <summary>
    /// Publishes the current selection through Selection and SelectionChanged, and keeps the 3D
    /// view, its context menu and the busy overlay in step with the editor's points and model.
    /// </summary>
    public class MeasPointLibDocumentViewModel : ViewModelBase, IObservable
    {
        private static readonly ILog userLogger = LogManager.GetLogger(NorleZo.ArtemiSuite.MeasurementPointLibrary.Properties.
                                                                        MeasurementPointLibrary_Module_Strings.
                                                                        Label_UserLogger_MeasurementPointLibrary);

        private static readonly ILog logger = LogManager.GetLogger(typeof(MeasurementPointImporter));
        /// <summary>
        /// Runner of the model import dialog while it is open. importModel resets it to null once
        /// the dialog's result has been handled, so OnDispose only cancels a dialog that is still
        /// showing.
        /// </summary>
        private ModalWindowRunner modelImportWindowRunner;

        private readonly MeasPointLibComponentsEditor libComponentsEditor;
        private readonly FrameworkElement parentElement;

        /// <summary>
        /// Holds the three editor subscriptions created in the constructor, which are released
        /// together in OnDispose.
        /// </summary>
        private readonly IDisposable subscriptions;

        /// <summary>
        /// Graphic over the editor's skeleton editor. onThreeDModelChanged sets its ThreeDModel
        /// whenever the editor reports a new or removed model.
        /// </summary>
        private readonly SkeletonEditorThreeDGraphic threeDGraphic;

        /// <summary>
        /// Each long-running operation creates its own reporter here, stops it with
        /// stopProgressReportingAndOverlay and then disposes it.
        /// </summary>
        private readonly Func<IProgressReporting> createProgress;
        private readonly IUndoService undoService;
        private readonly IRecentResults recentResults;

        /// <summary>
        /// Backing field of Selection. It becomes null when a value that is not a
        /// MeasPointLibSelection is assigned, because the setter casts with 'as'.
        /// </summary>
        private MeasPointLibSelection measPointLibSelection;
        public MeasPointLibDocumentViewModel(MeasPointLibComponentsEditor componentsEditor, FrameworkElement parentElement,
                                               Func<IProgressReporting> createProgress, IUndoService undoService, IRecentResults recentResults)
        {
            this.parentElement = parentElement;
            libComponentsEditor = componentsEditor;
            this.createProgress = createProgress;
            this.undoService = undoService;
            this.recentResults = recentResults;

            // Takes the editor's current model at construction, so a model that is already loaded
            // shows at once.
            threeDGraphic = new SkeletonEditorThreeDGraphic(libComponentsEditor.SkeletonEditor)
            { ThreeDModel = libComponentsEditor.ThreeDModel };

            MeasPointListViewModel = new MeasPointListViewModel(componentsEditor);
            // Starts with a selection that has no points to edit.
            Selection = new MeasPointLibSelection(null, componentsEditor.CoordinateSystemDescriptorManager, componentsEditor.MeasGroupManager);

            ThreeDGraphicViewModel = new ThreeDGraphicViewModel(threeDGraphic, true);

            ImportCommand = new RelayCommand(import);
            // Both commands can run only while a model is loaded, so importModel and
            // onDeleteThreeDModel call RaiseCanExecuteChanged on each of them after a model is
            // added or removed.
            DeleteThreeDModelCommand = new RelayCommand(onDeleteThreeDModel, () => libComponentsEditor.ThreeDModel != null);
            ExportThreeDModelCommand = new RelayCommand(onExportThreeDModel, () => libComponentsEditor.ThreeDModel != null);

            ThreeDGraphicViewModel.ContextMenuViewModel.AddMenuEntry(new MenuEntry(Properties.MeasurementPointLibrary_Module_Strings.Cmd_Import,
                                                                                    ImportCommand, StaticResources.UI.ImageSources.ImportModel_16, false, 1));

            // The export and delete entries are built once and kept in fields, so RemoveMenuEntry
            // later gets the same instances that AddMenuEntry received.
            deleteModelMenuEntry = new MenuEntry(Properties.MeasurementPointLibrary_Module_Strings.Cmd_DeleteModel,
                                                DeleteThreeDModelCommand, StaticResources.UI.ImageSources.ActionDelete_16, false, 3);

            exportModelMenuEntry = new MenuEntry(Properties.MeasurementPointLibrary_Module_Strings.Cmd_ExportModel,
                                    ExportThreeDModelCommand, StaticResources.UI.ImageSources.ExportMenu_16, false, 2);

            // Adds the model entries here only for a model that already exists; importModel adds
            // them after a model has been imported.
            if (libComponentsEditor.ThreeDModel != null)
            {
                ThreeDGraphicViewModel.ContextMenuViewModel.AddMenuEntry(exportModelMenuEntry);
                ThreeDGraphicViewModel.ContextMenuViewModel.AddMenuEntry(deleteModelMenuEntry);
            }

            // The second subscription merges point additions, removals, clears and position
            // changes into one unit stream. Both the context menu state and HideImportButton
            // depend on whether any point has a position. The third subscription rebuilds the
            // selection from the editor's selected points.
            subscriptions = new System.Reactive.Disposables.CompositeDisposable(
               libComponentsEditor.ThreeDModelObservable.Subscribe(model => onThreeDModelChanged(model)),
               libComponentsEditor.MeasurablePointsAddedObservable.Select(_ => System.Reactive.Unit.Default)
               .Merge(libComponentsEditor.MeasurablePointsRemovedObservable.Select(_ => System.Reactive.Unit.Default))
               .Merge(libComponentsEditor.MeasurablePointsClearedObservable.Select(_ => System.Reactive.Unit.Default))
               .Merge(libComponentsEditor.AttribPositionChangedObservable)
               .Subscribe(_ =>
               {
                   setShowLocalContextMenu();
                   OnPropertyChanged(nameof(HideImportButton));
               }),
               libComponentsEditor.SelectedPointsObservable.Subscribe(updateMeasPointLibSelection));
            // Sets the context menu state for the content present before any editor event arrives.
            setShowLocalContextMenu();
        }

        /// <summary>
        /// Releases the import subscription and the editor subscriptions first, so no handler runs
        /// while the dialogs are cancelled and the child view models and graphic are disposed.
        /// </summary>
        protected override void OnDispose()
        {
            importDisposable?.Dispose();
            subscriptions.Dispose();
            importSelectionWindowRunner?.Cancel();
            modelImportWindowRunner?.Cancel();
            MeasPointListViewModel.Dispose();
            ThreeDGraphicViewModel.Dispose();
            threeDGraphic.Dispose();
            base.OnDispose();
        }

        public RelayCommand ImportCommand { get; }

        public RelayCommand DeleteThreeDModelCommand { get; }

        public RelayCommand ExportThreeDModelCommand { get; }

        public MeasPointListViewModel MeasPointListViewModel { get; }
        
        public ThreeDGraphicViewModel ThreeDGraphicViewModel { get; }

        /// <summary>
        /// Falls back in three steps. With a model root display name it formats the extended title.
        /// Otherwise it uses the last imported model file name without extension, so
        /// 'models/frame.stp' gives 'frame'. Otherwise it uses the simple title.
        /// </summary>
        public string CurrentModelViewerHeader
        {
            get
            {
                if (!string.IsNullOrWhiteSpace(libComponentsEditor.ThreeDModel?.RootItem.DisplayName))
                {
                    return string.Format(NorleZo.ArtemiSuite.MeasurementPointLibrary.Properties.
                                            MeasurementPointLibrary_Module_Strings.Title_ModelViewer_Extended, libComponentsEditor.ThreeDModel.RootItem.DisplayName);
                }
                if (!string.IsNullOrWhiteSpace(ModelFilePath))
                {
                    return System.IO.Path.GetFileNameWithoutExtension(ModelFilePath);
                }
                return NorleZo.ArtemiSuite.MeasurementPointLibrary.Properties.MeasurementPointLibrary_Module_Strings.Title_ModelViewer_Simple;
            }
        }

        public string ModelFilePath { get; private set; }

        /// <summary>
        /// True whenever a model is loaded. Without a model, it is true only if at least one point
        /// has a position, so an empty library shows the import button.
        /// </summary>
        public bool HideImportButton
        {
            get
            {
                if (libComponentsEditor.ThreeDModel is null)
                {
                    return libComponentsEditor.MeasurablePoints.Any(point => point.HasPosition());
                }
                return true;
            }
        }

        /// <summary>
        /// Raised and cleared only through startProgressReportingAndOverlay and
        /// stopProgressReportingAndOverlay.
        /// </summary>
        public bool ShowOverlay { get; private set; }

        /// <summary>
        /// True exactly when no point has a position and no model is loaded;
        /// setShowLocalContextMenu sets it.
        /// </summary>
        public bool ShowOnlyImportInContextMenu { get; private set; }

        /// <summary>
        /// Runs in two background stages: the first parses the file and the second applies the
        /// points. The progress overlay starts before the first stage and stops at the end of the
        /// second, so it covers both. If the importer returns null, the tuple becomes (null, null)
        /// and nothing is applied.
        /// </summary>
        private async Task importMeasurablePoints(string filePath, Unit inputLengthUnit, int structureIndex, bool addSensorDirections)
        {
            var progress = createProgress.Invoke();
            startProgressReportingAndOverlay(progress, NorleZo.ArtemiSuite.MeasurementPointLibrary.Properties.
                                                        MeasurementPointLibrary_Module_Strings.Title_ProgessText_MeasPointImport);

            IEnumerable<IMeasurablePoint> importedPoints = null;
            ThreeDSkeleton skeleton = null;
            await Task.Run(() =>
            {
                try
                {
                    (importedPoints, skeleton) = new MeasurementPointImporter().Import(filePath, inputLengthUnit, structureIndex) ?? (null, null);
                    // A non-null but empty result is thrown so that the catch below treats it like
                    // any other failure and writes it to both loggers.
                    if (importedPoints != null && !importedPoints.Any())
                    {
                        throw new Exception("No Measurable Points found.");
                    }

                }
                catch (Exception e)
                {
                    // Nothing is applied after a failure, so the library keeps its points.
                    importedPoints = null;
                    logger.Error("Importing MeasurementPoints failed: " + e.Message, e);
                    userLogger.Error(NorleZo.ArtemiSuite.MeasurementPointLibrary.Properties.
                                        MeasurementPointLibrary_Module_Strings.Descr_UserLogger_ModelImport_ImportSkeletonFailed);
                }
            });



            // This stage runs even after a failed parse, because the progress and overlay are
            // closed here on every path.
            await Task.Run(() =>
            {
                if (importedPoints != null)
                {
                    var importedPointList = importedPoints.ToList();
                    // Only positioned points without directions get new ones. For example, with 10
                    // imported points of which 3 have no position and 2 already have directions, 5
                    // points are updated.
                    if (addSensorDirections)
                    {
                        foreach (var addDirectionPoint in importedPointList.Where(point => point.HasPosition() && !point.HasSensorDirections()))
                        {
                            addDirectionPoint.SetSensorDirectionsMeasurablePoint();
                        }
                    }
                    // Clears the selection before the editor takes the imported points and lines,
                    // so SelectionChanged reports null instead of an editing selection over the
                    // old content.
                    Selection = null;
                    libComponentsEditor.ImportPointsAndLines(importedPointList, addSensorDirections, skeleton);
                }
                stopProgressReportingAndOverlay(progress);
                progress.Dispose();
            });
        }

        private IDisposable importDisposable;
        private ModalWindowRunner importSelectionWindowRunner;
        /// <summary>
        /// Shows the selection dialog and awaits it. Only a true result passes the user's choices
        /// on; a false or null result returns (false, false, null, 0), which makes import do
        /// nothing. The length unit is null unless UseLengthUnit is checked.
        /// </summary>
        private async Task<(bool loadMeasurablePoints, bool loadModel3d, Unit inputLengthUnit, int structureIndex)> openImportSelectionDialog(
            string filePath, IReadOnlyList<string> structureNames = null)
        {
            var viewModel = new ImportSelectionViewModel(filePath, libComponentsEditor.MeasurablePoints.Any(), libComponentsEditor.ThreeDModel != null,
                structureNames);
            var request = new DialogRequestInfo("MeasPointLib_ImportSelectionControl", viewModel);
            var title = Properties.MeasurementPointLibrary_Module_Strings.Title_DataImport;
            // With two or more structure names the minimum height is 230 instead of 195.
            var height = structureNames != null && structureNames.Count > 1 ? 230 : 195; //Use an overall dynamically height
            importSelectionWindowRunner = DialogService.ShowModalWindow(title, request,
                () => new Views.ImportSelectionControl(), configuration:
                ModalWindowConfiguration.Builder().WithMinSize(300, height).WithSizePersistence(false).
                                                WithExplicitContainer(parentElement).Build());

            // The result is a nullable bool, and the checks below treat false and null alike.
            var result = await importSelectionWindowRunner.Result;

            var loadMeasurablePoints = result == true && viewModel.LoadMeasurablePoints;
            var loadModel3d = result == true && viewModel.LoadModel3D;
            var inputLengthUnit = result == true && viewModel.UseLengthUnit ? viewModel.InputLengthUnit : null;
            var structureIndex = result == true ? viewModel.StructureIndex : 0;
            viewModel.Dispose();
            // Cleared so that OnDispose does not cancel a dialog that has already closed.
            importSelectionWindowRunner = null;

            return (loadMeasurablePoints, loadModel3d, inputLengthUnit, structureIndex);
        }

        /// <summary>
        /// Runs as the ImportCommand action. Loading the model takes precedence and passes
        /// loadMeasurablePoints on, so the model dialog also imports points; otherwise only the
        /// point importer runs. The last argument of each call turns sensor direction creation off
        /// for the project file type checked below.
        /// </summary>
        private async void import()
        {
            var fileTypes = new List<IFileType>()
            {
                StaticResources.FileTypes.CadModel,
                StaticResources.FileTypes.MeScopeProject, 
                StaticResources.FileTypes.ExcelWorkbook, 
                StaticResources.FileTypes.Uff, 
                StaticResources.FileTypes.Pch,
                StaticResources.FileTypes.Out,
                StaticResources.FileTypes.DatoGz
            };
            var filePath = DialogService.ShowOpenFileDialog(Properties.MeasurementPointLibrary_Module_Strings.Title_ModalWindow_ImportDialogControl,
                                                            fileTypes.CreateFilter(true), false).FirstOrDefault();
            // A cancelled file dialog yields no path, and FirstOrDefault then gives null.
            if (string.IsNullOrWhiteSpace(filePath))
            {
                return;
            }
            var isMeScopeProject = filePath.IsValidFile(FileTypes.MeScopeProject);
            IReadOnlyList<string> structureNames = null;
            if (isMeScopeProject)
            {
                // If the project cannot be opened, the import stops before any dialog appears.
                if (!MeScopeStructureReader.OpenProject(filePath))
                {
                    return;
                }
                structureNames = MeScopeLinkWrapper.GetStructureNames().ToList();
            }

            var (loadMeasurablePoints, loadModel3d, inputLengthUnit, structureIndex) = await openImportSelectionDialog(filePath, structureNames);

            if (loadModel3d)
            {
                await importModel(filePath, loadMeasurablePoints, inputLengthUnit, structureIndex, !isMeScopeProject);
            }
            else if (loadMeasurablePoints)
            {
                await importMeasurablePoints(filePath, inputLengthUnit, structureIndex, !isMeScopeProject);
            }
            // For project files, after either import path, every point in the library gets sensor
            // directions built from its local coordinate system axes, or from the identity axes
            // when it has none.
            if (loadMeasurablePoints)
            {
                if (isMeScopeProject)
                {
                    foreach (var measPoint in libComponentsEditor.MeasurablePoints)
                    {
                        //round to 4 decimal places to eliminate strange float values
                        var localCoordinateSystem = measPoint.HasLocalCoordinateSystem() ? measPoint.GetLocalCoordinateSystem() : Matrix3D.Identity;
                        // For example, an axis component 0.70710678 becomes 0.7071 and a residue
                        // of 1e-17 becomes 0.
                        var sensorDirections = localCoordinateSystem.GetCoordinateSystemAxes().Select(v =>
                                            new Vector3D(Math.Round(v.X, 4), Math.Round(v.Y, 4), Math.Round(v.Z, 4)));
                        measPoint.AttributeStorage.SetAttribute(new SensorDirections(sensorDirections));
                    }
                }
            }
        }

        /// <summary>
        /// Opens the model dialog, wires its failure signal to cancel the dialog with false, starts
        /// the dialog's own import and awaits the result. A null result cleans up without showing
        /// the overlay. A false result passes through the background stage without applying
        /// anything. A true result applies the model and/or the points.
        /// </summary>
        private async Task importModel(string filePath, bool loadMeasurablePoints, Unit inputLengthUnit, int structureIndex, bool createSensorDirections)
        {
            var viewModel = new ImportDialogViewModel(createProgress);
            var modalWindowTitle = NorleZo.ArtemiSuite.MeasurementPointLibrary.
                                    Properties.MeasurementPointLibrary_Module_Strings
                                    .Title_ModalWindow_ImportDialogControl;
            var request = new DialogRequestInfo("MeasPointLib_ThreeDModelImportControl", viewModel);

            modelImportWindowRunner = DialogService.ShowModalWindow(modalWindowTitle, request,
                () => new Views.ImportDialogControl(),
                configuration: ModalWindowConfiguration.Builder().WithDefaultSize(1200,900).WithMinSize(800,500).
                                                                WithExplicitContainer(parentElement).Build());

            // Drops any earlier subscription, so only the current dialog's failure handler stays
            // active.
            importDisposable?.Dispose();
            importDisposable = viewModel.ImportFailedObservable.Subscribe(_ =>
            {
                // Cancelling with false rather than null sends a failed import down the path that
                // still runs the overlay and the cleanup below.
                modelImportWindowRunner.Cancel(result: false);
            });

            viewModel.Import(filePath, loadMeasurablePoints, inputLengthUnit, structureIndex);

            var result = await modelImportWindowRunner.Result;
            if (result is null)
            {
                modelImportWindowRunner = null;
                importDisposable?.Dispose();
                importDisposable = null;
                viewModel.Dispose();
                return;
            }

            var progress = createProgress.Invoke();
            startProgressReportingAndOverlay(progress, modalWindowTitle);

            await Task.Run(() =>
            {
                if (result.Value)
                {
                    if (viewModel.ThreeDModel != null)
                    {
                        ModelFilePath = viewModel.CurrentFilePath;
                        // Sets ModelFilePath so CurrentModelViewerHeader can use it. The editor
                        // receives a new model built from a tree that keeps only the visible data
                        // branches.
                        var rootItem = StaticHelper.CreateTreeWithOnlyVisibleDataBranches(viewModel.ThreeDModel.RootItem, true);
                        libComponentsEditor.ImportThreeDModel(ThreeDModel.ThreeDModel.Create(rootItem));

                        DeleteThreeDModelCommand.RaiseCanExecuteChanged();
                        ExportThreeDModelCommand.RaiseCanExecuteChanged();

                        // The constructor adds these entries only when a model already exists, so
                        // they are added here after a model has been imported.
                        ThreeDGraphicViewModel.ContextMenuViewModel.AddMenuEntry(deleteModelMenuEntry);
                        ThreeDGraphicViewModel.ContextMenuViewModel.AddMenuEntry(exportModelMenuEntry);
                    }

                    // Points without a position and skeleton points go into one list. For example,
                    // 4 unpositioned points plus 12 skeleton points give 16.
                    if (viewModel.Skeleton != null || viewModel.MeasPointsWithoutPosition.Any())
                    {
                        var skeleton = viewModel.Skeleton;
                        var measurablePoints = viewModel.MeasPointsWithoutPosition.ToList<IMeasurablePoint>();
                        if (skeleton != null)
                        {
                            if (createSensorDirections)
                            {
                                // Directions are derived from the imported model, only when
                                // createSensorDirections is set.
                                skeleton.SetSensorDirections(viewModel.ThreeDModel);
                            }
                            measurablePoints.AddRange(skeleton.MeasurablePoints);
                        }
                        Selection = null;
                        libComponentsEditor.ImportPointsAndLines(measurablePoints, createSensorDirections, skeleton);
                    }
                }
            });



            // This cleanup runs for both true and false results.
            modelImportWindowRunner = null;
            viewModel.Dispose();

            stopProgressReportingAndOverlay(progress);
            progress.Dispose();
        }

        /// <summary>
        /// Removes the model, then refreshes bound properties, command states and the context menu.
        /// ModelFilePath itself is reset in onThreeDModelChanged when a null model is reported.
        /// </summary>
        private void onDeleteThreeDModel()
        {
            libComponentsEditor.DeleteThreeDModel();
            OnPropertyChanged(nameof(ModelFilePath));
            OnPropertyChanged(nameof(CurrentModelViewerHeader));
            DeleteThreeDModelCommand.RaiseCanExecuteChanged();
            ExportThreeDModelCommand.RaiseCanExecuteChanged();

            ThreeDGraphicViewModel.ContextMenuViewModel.RemoveMenuEntry(deleteModelMenuEntry);
            ThreeDGraphicViewModel.ContextMenuViewModel.RemoveMenuEntry(exportModelMenuEntry);
        }

        private readonly MenuEntry deleteModelMenuEntry;
        private readonly MenuEntry exportModelMenuEntry;

        /// <summary>
        /// Suggests '&lt;root name or simple title&gt;_&lt;exported label&gt;' as the file name.
        /// The cancellation token from the cancelable progress reaches Task.Run, TryExport and the
        /// continuation.
        /// </summary>
        private async void onExportThreeDModel()
        {
            var modelFileName = string.IsNullOrWhiteSpace(libComponentsEditor.ThreeDModel.RootItem.Name)
                ? Properties.MeasurementPointLibrary_Module_Strings.Title_ModelViewer_Simple
                : libComponentsEditor.ThreeDModel.RootItem.Name;

            var fileTypes = new List<IFileType>() { FileTypes.Jt, FileTypes.Stl, FileTypes.Iges, FileTypes.Step };
            var filePath = DialogService.ShowSaveFileDialog(Properties.MeasurementPointLibrary_Module_Strings.Title_SaveFileDialog_Export,
                                                            fileTypes.CreateFilter(false),
                                                            fileName: $"{modelFileName}_{Properties.MeasurementPointLibrary_Module_Strings.Label_ExportedIdentifier}");

            // A cancelled save dialog returns an empty path, and nothing is exported.
            if (string.IsNullOrEmpty(filePath)) { return; }

            var progress = createProgress.Invoke();
            progress.SetCancelable(true);
            startProgressReportingAndOverlay(progress, Properties.MeasurementPointLibrary_Module_Strings.Title_SaveFileDialog_Export);
            var cancelToken = progress.CancellationToken;

            try
            {
                await Task.Run(() =>
                {
                    return ModelImporter.TryExport(filePath, libComponentsEditor.ThreeDModel.RootItem,
                                                   cancelToken, true);
                }, cancelToken).ContinueWith(t =>
                {
                    // A false result from TryExport becomes an exception that reaches the error
                    // branch of the catch; only success adds the file to the recent results.
                    if (t.Result == false)
                        throw new Exception();
                    recentResults?.AddFiles(Properties.MeasurementPointLibrary_Module_Strings.Label_RecentResults_ModellExport, filePath);
                }, cancelToken);
            }
            catch (System.Exception e)
            {
                // Cancellation through the token surfaces as OperationCanceledException or a type
                // derived from it, and is only logged at info level.
                if (e is OperationCanceledException)
                {
                    logger.Info("Exporting Model canceled by User.");
                    return;
                }
                    logger.Error("Export to failed: " + filePath);
                    userLogger.Error(NorleZo.ArtemiSuite.MeasurementPointLibrary.Properties.
                                      MeasurementPointLibrary_Module_Strings.Descr_UserLogger_ModelExport_ExportFailed);
            }
            finally
            {
                // Closes the overlay whether the export succeeded, failed or was cancelled.
                stopProgressReportingAndOverlay(progress);
                progress.Dispose();
            }
        }

        /// <summary>
        /// Called for each model change reported by the editor. Only a null model clears
        /// ModelFilePath, and the notifications let the button, the header and the path bindings
        /// re-read their values.
        /// </summary>
        private void onThreeDModelChanged(ThreeDModel.ThreeDModel model)
        {
            if (model == null)
            {
                ModelFilePath = null;
            }
            threeDGraphic.ThreeDModel = model;
            setShowLocalContextMenu();

            OnPropertyChanged(nameof(HideImportButton));
            OnPropertyChanged(nameof(ModelFilePath));
            OnPropertyChanged(nameof(CurrentModelViewerHeader));
        }

        /// <summary>
        /// Shows the process name as a busy state without a percentage and raises the overlay.
        /// </summary>
        private void startProgressReportingAndOverlay(IProgressReporting progressReporting, string nameOfProcess)
        {
            progressReporting.ReportProgress(nameOfProcess);
            progressReporting.SetProgressMode(ProgressMode.BusyReportingNoProgress);

            ShowOverlay = true;
            OnPropertyChanged(nameof(ShowOverlay));
        }

        /// <summary>
        /// Tolerates a null reporter and still hides the overlay.
        /// </summary>
        private void stopProgressReportingAndOverlay(IProgressReporting progressReporting)
        {
            progressReporting?.SetProgressMode(ProgressMode.LifecycleComplete);
            ShowOverlay = false;
            OnPropertyChanged(nameof(ShowOverlay));
        }

        /// <summary>
        /// Clears the selected sensor directions before each rebuild. An empty list replaces the
        /// selection only when none exists or when the current one has points to edit, which avoids
        /// raising SelectionChanged again for an already empty selection. A non-empty list builds
        /// an editing transporter that gets editor callbacks, descriptor and group streams, and the
        /// undo service.
        /// </summary>
        private void updateMeasPointLibSelection(IEnumerable<MeasurablePoint> measPoints)
        {
            var measPointList = measPoints.ToList();
            libComponentsEditor.SetSelectedSensorDirections(null);
            if (!measPointList.Any())
            {
                if (measPointLibSelection is null || measPointLibSelection.MeasPointsForEditing != null)
                {
                    Selection = new MeasPointLibSelection(null, libComponentsEditor.CoordinateSystemDescriptorManager,
                        libComponentsEditor.MeasGroupManager);
                    return;
                }
            }
            else
            {
                var measPointsForEditing = new TransporterToPropPageForEditingMeasPoint(measPointList, libComponentsEditor.SensorDirectionsEnabled,
                    libComponentsEditor.SetDesiredMeasPointNumber, libComponentsEditor.GetDefaultPointPosition,
                    libComponentsEditor.CoordinateSystemDescriptorManager.CoordinateSystemDescriptors,
                    libComponentsEditor.CoordinateSystemDescriptorManager.CoordinateSystemDescriptorAddedObservable,
                    libComponentsEditor.CoordinateSystemDescriptorManager.CoordinateSystemDescriptorsRemovedObservable,
                    libComponentsEditor.CoordinateSystemDescriptorManager.CoordinateSystemDescriptorsReplacedObservable,
                    libComponentsEditor.MeasGroupManager.MeasGroups,
                    libComponentsEditor.MeasGroupManager.MeasGroupsObservable, 
                    libComponentsEditor.SetSelectedSensorDirections, undoService);
                Selection = new MeasPointLibSelection(measPointsForEditing, libComponentsEditor.CoordinateSystemDescriptorManager,
                                                        libComponentsEditor.MeasGroupManager);
            }
        }

        /// <summary>
        /// The context menu is enabled as soon as any point has a position or a model is loaded;
        /// otherwise only the import entry applies.
        /// </summary>
        private void setShowLocalContextMenu()
        {
            if (libComponentsEditor.MeasurablePoints.Any(point => point.HasPosition()) || libComponentsEditor.ThreeDModel != null)
            {
                ShowOnlyImportInContextMenu = false;
                ThreeDGraphicViewModel.IsContextMenuEnabled = true;
            }
            else
            {
                ShowOnlyImportInContextMenu = true;
                ThreeDGraphicViewModel.IsContextMenuEnabled = false;
            }
            OnPropertyChanged(nameof(ShowOnlyImportInContextMenu));
        }

        /// <summary>
        /// Typed as object for the IObservable contract. Every assignment raises SelectionChanged,
        /// including one that sets null.
        /// </summary>
        public object Selection
        {
            get => measPointLibSelection;
            private set
            {
                measPointLibSelection = value as MeasPointLibSelection;
                SelectionChanged?.Invoke(this, new ObservableEventArgs(Selection));
            }
        }

        /// <summary>
        /// Raised with the value just stored in Selection.
        /// </summary>
        public event ObservableEventHandler SelectionChanged;
    }
}
