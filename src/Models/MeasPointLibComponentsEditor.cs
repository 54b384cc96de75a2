using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive;
using System.Reactive.Concurrency;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Windows.Media.Media3D;
using NorleZo.ApplicationFramework.Undo;
using NorleZo.ArtemiSuite.MeasurementPointLibrary.Miscellaneous;
using NorleZo.ArtemiSuite.MeasurementPointLibrary.Properties;
using NorleZo.ArtemiSuite.MeasurementPointLibrary.Undo;
using NorleZo.Fundamentals;
using NorleZo.Fundamentals.Attributes;
using NorleZo.Fundamentals.CoordinateSystem;
using NorleZo.MeasurementPointLibrary.Models;
using NorleZo.MeasurementPointLibrary.Properties;
using NorleZo.MeasuringSetup.Sensors;
using NorleZo.MeasuringSetup.UI.Model.PointProperties;
using NorleZo.MeasuringSetup.UI.Properties;
using NorleZo.ThreeDModel;
using log4net;

namespace NorleZo.ArtemiSuite.MeasurementPointLibrary.Models
{
    /// <summary>
    /// This class provides the functionalities to edit MeasurementPointLibrary Components
    /// </summary>
    public sealed class MeasPointLibComponentsEditor : IDisposable
    {
        private static readonly ILog userLogger = LogManager.GetLogger(MeasurementPointLibrary_Module_Strings.Label_UserLogger_MeasurementPointLibrary);

        private readonly IUndoService? undoService;

        /// <summary>
        /// The buffered attribute changes are handled on the thread that created the editor (the
        /// UI thread), so onAttribsChanged never runs beside the UI's access to points and lines.
        /// </summary>
        private readonly IScheduler dispatcherScheduler = DispatcherScheduler.Current;

        private ThreeDModel.ThreeDModel? threeDModel;
        private MeasurablePoint? hoveredPoint;

        private bool posChangeIsCausedByUndoAction;
        private bool posChangeIsCausedByRedoAction;

        private readonly IDisposable skeletonEditorSubscriptions;
        private CompositeDisposable? attribsChangedSubscription;
        private IDisposable? dirtySubscription;
        private readonly IDisposable? undoActionSubscription;

        /// <summary>
        /// Gets the observable that emits when the <see cref="MeasurablePoints"/> change.
        /// </summary>
        public IObservable<IEnumerable<MeasurablePoint>> MeasurablePointsObservable => measurablePointsChanged.AsObservable().StartWith(measurablePoints.Keys);

        /// <summary>
        /// Gets the observable that emits when the measurable points change whereby only
        /// MeasurablePoints with a spatial position are emitted.
        /// </summary>
        public IObservable<IEnumerable<MeasurablePoint>> MeasurablePointsWithPositionObservable => MeasurablePointsObservable
            .Select((IEnumerable<MeasurablePoint> points) => points.Where(p => p.HasPosition()));

        /// <summary>
        /// Gets the observable that emits when measurable points are added.
        /// </summary>
        public IObservable<IEnumerable<MeasurablePoint>> MeasurablePointsAddedObservable => measurablePointsAddedSubject.AsObservable();

        /// <summary>
        /// Gets the observable that emits when measurable points are removed.
        /// </summary>
        public IObservable<IEnumerable<MeasurablePoint>> MeasurablePointsRemovedObservable => measurablePointsRemovedSubject.AsObservable();

        /// <summary>
        /// Gets the observable that emits when the measurable points have been cleared.
        /// </summary>
        public IObservable<Unit> MeasurablePointsClearedObservable => measurablePointsClearedSubject.AsObservable();

        /// <summary>
        /// Gets the observable that emits when the <see cref="Lines"/> change.
        /// </summary>
        public IObservable<IEnumerable<SkeletonLine>> LinesObservable => linesSubject.AsObservable().StartWith(lines);

        /// <summary>
        /// Gets the observable that emits when the <see cref="ThreeDModel"/> change.
        /// </summary>
        public IObservable<ThreeDModel.ThreeDModel?> ThreeDModelObservable => threeDModelSubject.AsObservable();

        /// <summary>
        /// Gets the observable that emits the currently selected measurable points.
        /// </summary>
        public IObservable<IEnumerable<MeasurablePoint>> SelectedPointsObservable => selectedPointsSubject.AsObservable().StartWith(selectedPoints);

        /// <summary>
        /// Gets the observable that emits the currently selected skeleton lines.
        /// </summary>
        public IObservable<IEnumerable<SkeletonLine>> SelectedLinesObservable => selectedLinesSubject.AsObservable().StartWith(selectedLines);

        /// <summary>
        /// Gets the observable that emits the <see cref="HoveredPoint"/> (the point beeing hovered with the mouse.
        /// </summary>
        public IObservable<MeasurablePoint?> HoveredPointObservable => hoveredPointSubject.AsObservable().StartWith(hoveredPoint);

        /// <summary>
        /// Gets the observable that emits the lines that are currently hovered.
        /// </summary>
        public IObservable<SkeletonLine?> HoveredLineObservable => hoveredLineSubject.AsObservable().StartWith((SkeletonLine?)null);

        /// <summary>
        /// Gets the observable that emits the vectors representing the sensor directions of the selected points.
        /// </summary>
        public IObservable<IEnumerable<Vector3D>> SelectedSensorDirectionsObservable => selectedSensorDirectionsSubject.AsObservable().StartWith(Enumerable.Empty<Vector3D>());

        /// <summary>
        /// Gets the observable that emits whenever attributes of measurable points change that may affect the position of the point or sensor directions.
        /// </summary>
        public IObservable<Unit> AttribPositionChangedObservable => attribPosChanged.AsObservable();

        /// <summary>
        /// Each point maps to its attached lines and its last known position. nanVector in the
        /// position part marks a point with no spatial position; onAttribsChanged compares against
        /// this cache to detect lost positions.
        /// </summary>
        private readonly Dictionary<MeasurablePoint, (List<SkeletonLine>, Vector3D)> measurablePoints = new Dictionary<MeasurablePoint, (List<SkeletonLine>, Vector3D)>();

        private readonly HashSet<SkeletonLine> lines = new HashSet<SkeletonLine>();

        private readonly List<MeasurablePoint> selectedPoints = new List<MeasurablePoint>();

        private readonly List<SkeletonLine> selectedLines = new List<SkeletonLine>();

        /// <summary>
        /// Set of numbers currently in use. It always holds 0, so Max() is defined even when empty
        /// and the first automatic number is 1.
        /// </summary>
        private readonly HashSet<int> uniqueMeasPointNumbers = new HashSet<int>() { 0 };

        private readonly Vector3D nanVector = new Vector3D(double.NaN, double.NaN, double.NaN);

        private readonly Subject<IEnumerable<MeasurablePoint>> measurablePointsChanged = new Subject<IEnumerable<MeasurablePoint>>();

        private readonly Subject<IEnumerable<MeasurablePoint>> measurablePointsAddedSubject = new Subject<IEnumerable<MeasurablePoint>>();

        private readonly Subject<IEnumerable<MeasurablePoint>> measurablePointsRemovedSubject = new Subject<IEnumerable<MeasurablePoint>>();

        private readonly Subject<Unit> measurablePointsClearedSubject = new Subject<Unit>();

        private readonly ReplaySubject<IEnumerable<SkeletonLine>> linesSubject = new ReplaySubject<IEnumerable<SkeletonLine>>(1);

        private readonly Subject<ThreeDModel.ThreeDModel?> threeDModelSubject = new Subject<ThreeDModel.ThreeDModel?>();

        private readonly ReplaySubject<IEnumerable<MeasurablePoint>> selectedPointsSubject = new ReplaySubject<IEnumerable<MeasurablePoint>>(1);

        private readonly ReplaySubject<IEnumerable<SkeletonLine>> selectedLinesSubject = new ReplaySubject<IEnumerable<SkeletonLine>>(1);

        private readonly ReplaySubject<MeasurablePoint?> hoveredPointSubject = new ReplaySubject<MeasurablePoint?>(1);

        private readonly ReplaySubject<SkeletonLine?> hoveredLineSubject = new ReplaySubject<SkeletonLine?>(1);

        private readonly ReplaySubject<IEnumerable<Vector3D>> selectedSensorDirectionsSubject = new ReplaySubject<IEnumerable<Vector3D>>(1);

        private readonly Subject<Unit> attribPosChanged = new Subject<Unit>();

        private readonly Subject<bool> shouldBeDirty = new Subject<bool>();

        /// <summary>
        /// Gets the boolean that indicates whether sensor directions are present.
        /// </summary>
        public bool SensorDirectionsEnabled { get; private set; } = true;

        private MeasPointLibComponentsEditor(IUndoService? undoService)
        {
            this.undoService = undoService;

            this.posChangeIsCausedByUndoAction = false;
            this.posChangeIsCausedByRedoAction = false;

            this.CoordinateSystemDescriptorManager = new CoordinateSystemDescriptorManager(this.getAssignedMeasurablePointsCoordinateSystems, this.undoService);
            MeasGroupManager = new MeasGroupManager(this.getAssignedMeasurablePointsMeasGroups, this.undoService);

            SkeletonEditor = new SkeletonEditor(this.MeasurablePointsWithPositionObservable, this.LinesObservable, this.SelectedPointsObservable, this.SelectedLinesObservable, this.HoveredPointObservable, this.HoveredLineObservable, this.SelectedSensorDirectionsObservable, this.MeasGroupManager.MeasGroupsObservable);
            CompositeDisposable subscriptions = new CompositeDisposable();
            subscriptions.Add(SkeletonEditor.PointCreationRequested.Subscribe(createMeasurablePoint));
            subscriptions.Add(SkeletonEditor.SetPointSelectionObservable.Subscribe(setSelectedPoints));
            subscriptions.Add(SkeletonEditor.SetLineSelectionObservable.Subscribe(setSelectedLines));
            subscriptions.Add(SkeletonEditor.LineCreationRequested.Subscribe(_ => createLinesBetweenSelectedPoints()));
            subscriptions.Add(SkeletonEditor.SetHoveredPointObservable.Subscribe(setHoveredPoint));
            subscriptions.Add(SkeletonEditor.DeleteSelectedItemsRequest.Subscribe(_ => deleteSelectedItems()));
            subscriptions.Add(SkeletonEditor.SetHoveredLineObservable.DistinctUntilChanged().Subscribe(setHoveredLine));
            subscriptions.Add(SkeletonEditor.ClearSelectionRequestedObservable.Subscribe(_ => clearSelection()));
            skeletonEditorSubscriptions = subscriptions;
            attribsChangedSubscription = new CompositeDisposable();

            if (undoService != null)
            {
                // Any 3D model change marks the document dirty; shouldBeDirty also carries false,
                // which resets the undo service, and both factory methods send it right after
                // setup so a freshly created editor starts clean.
                dirtySubscription = this.ThreeDModelObservable.Select((_) => true).Merge(shouldBeDirty.AsObservable()).Subscribe((bool shouldBeDirty) =>
                {
                    if (shouldBeDirty)
                    {
                        this.undoService.SetDirty();
                    }
                    else
                    {
                        this.undoService.Reset();
                    }
                });

                CompositeDisposable undoActionSubscription = new CompositeDisposable();
                undoActionSubscription.Add(Observable.FromEventPattern(undoService, nameof(undoService.Undoing))
                    .Subscribe(_ => onUndoing()));
                undoActionSubscription.Add(Observable.FromEventPattern(undoService, nameof(undoService.Redoing))
                    .Subscribe(_ => onRedoing()));
                this.undoActionSubscription = undoActionSubscription;
            }
        }

        private void init(NorleZo.MeasurementPointLibrary.Models.MeasPointLibrary lib)
        {
            // Descriptors are replaced before points are added, because addMeasurablePoints gives
            // points without a descriptor the first registered one. Lines are extracted
            // afterwards, because addLines looks up each vertex in measurablePoints. A library
            // whose points use no descriptor starts from its unassigned ones, so an empty list
            // does not add three defaults beside the saved systems.
            var assignedDescriptors = lib.AssignedCoordinateSystemDescriptors.OfType<CoordinateSystemDescriptor>().ToList();
            CoordinateSystemDescriptorManager.ReplaceCoordinateSystemDescriptors(assignedDescriptors.Any() ? assignedDescriptors : lib.UnassignedCoordinateSystemDescriptors.OfType<CoordinateSystemDescriptor>());
            MeasGroupManager.ReplaceMeasGroups(lib.Groups.OfType<MeasGroup>());
            addMeasurablePoints(lib.MeasurablePoints.OfType<MeasurablePoint>());
            extractAndReplaceLines(lib.ThreeDSkeletonModel);

            CoordinateSystemDescriptorManager.AddCoordinateSystemDescriptors(lib.UnassignedCoordinateSystemDescriptors.OfType<CoordinateSystemDescriptor>());
            threeDModel = lib.ThreeDModel;

            // Groups are created from the model tree only when the library itself has no groups,
            // so groups saved with the library are not overwritten.
            if (threeDModel != null && !lib.Groups.Any())
            {
                MeasGroupManager.ImportAndReplaceModelGroups(threeDModel.RootItem);
            }
            MeasGroupManager.UpdateLinkedGroupTree(threeDModel?.RootItem);
            SensorDirectionsEnabled = lib.SensorDirectionsEnabled;
            // clearing the selected points through the setter method raises the notifications,
            // with that the other features based on selected points (e.g. bounding box) might be initialized correctly.
            setSelectedPoints(Enumerable.Empty<MeasurablePoint>());
        }

        /// <summary>
        /// Factory method for <see cref="MeasPointLibComponentsEditor"/> instances.
        /// </summary>
        /// <param name="undoService"> The undo service.</param>
        /// <returns> The measurement point library editor.</returns>
        public static MeasPointLibComponentsEditor Create(NorleZo.MeasurementPointLibrary.Models.MeasPointLibrary lib, IUndoService? undoService)
        {
            MeasPointLibComponentsEditor editor = new MeasPointLibComponentsEditor(undoService);
            editor.init(lib);
            // Sent after init because init adds points and lines, which may already have marked
            // the document dirty.
            editor.shouldBeDirty.OnNext(false);
            return editor;
        }

        /// <summary>
        /// Factory method for empty <see cref="MeasPointLibComponentsEditor"/> instances.
        /// </summary>
        /// <param name="undoService"> The undo service.</param>
        /// <returns> The measurement point library editor.</returns>
        public static MeasPointLibComponentsEditor Create(IUndoService? undoService)
        {
            MeasPointLibComponentsEditor editor = new MeasPointLibComponentsEditor(undoService);
            editor.shouldBeDirty.OnNext(false);
            return editor;
        }

        /// <inheritdoc cref="IDisposable.Dispose"/>
        public void Dispose()
        {
            undoActionSubscription?.Dispose();
            skeletonEditorSubscriptions.Dispose();
            attribsChangedSubscription?.Dispose();
            attribsChangedSubscription = null;
            dirtySubscription?.Dispose();
            dirtySubscription = null;
            CoordinateSystemDescriptorManager?.Dispose();
            MeasGroupManager.Dispose();
        }

        /// <summary>
        /// Gets the measurable points.
        /// </summary>
        public IEnumerable<MeasurablePoint> MeasurablePoints => measurablePoints.Keys;

        /// <summary>
        /// Gets the threeDModel. (value will be null where the model has not been set.)
        /// </summary>
        public ThreeDModel.ThreeDModel? ThreeDModel
        {
            get
            {
                return threeDModel;
            }
            private set
            {
                threeDModel = value;
                threeDModelSubject.OnNext(threeDModel);
            }
        }

        /// <summary>
        /// Gets the skeleton editor that contains the state of the models skeleton, as well as the spatial state of measurement points.
        /// </summary>
        public SkeletonEditor SkeletonEditor { get; }

        /// <summary>
        /// Gets the coordinate system descriptor manager that contains the state of the coordinate system descriptors.
        /// </summary>
        public CoordinateSystemDescriptorManager CoordinateSystemDescriptorManager { get; }

        /// <summary>
        /// Gets the measurement-point-group manager that contains the state of the groups of measurements-points .
        /// </summary>
        public MeasGroupManager MeasGroupManager { get; }

        /// <summary>
        /// Assemble the library with all the information contained in the component parts.
        /// </summary>
        /// <returns>The measurement point library.</returns>
        public NorleZo.MeasurementPointLibrary.Models.MeasPointLibrary AssembleLibrary()
        {
            return new NorleZo.MeasurementPointLibrary.Models.MeasPointLibrary(measurablePoints.Keys, threeDModel, getSkeletonModel(), SensorDirectionsEnabled, CoordinateSystemDescriptorManager.CoordinateSystemDescriptors, MeasGroupManager.MeasGroups);
        }

        /// <summary>
        /// Replaces the current three-D-model with the given model.
        /// </summary>
        /// <param name="model">The new three-D-model.</param>
        public void ImportThreeDModel(ThreeDModel.ThreeDModel model)
        {
            // Node names are transferred from the previous model before replacing it, and the
            // model is set before the groups are rebuilt from its tree.
            if (threeDModel != null)
            {
                model.UpdateNodeNames(threeDModel);
            }
            ThreeDModel = model;
            MeasGroupManager.ImportAndReplaceModelGroups(model.RootItem);
            MeasGroupManager.UpdateLinkedGroupTree(model.RootItem);
        }

        /// <summary>
        /// Deletes the three-D-model for all measurement points and measurement point groups.
        /// </summary>
        public void DeleteThreeDModel()
        {
            ThreeDModel = null;
            // remove all 3D model derived groups (with LinkedModelPart) and ungroup all measurable points
            MeasGroup[] model3DGroups = MeasGroupManager.MeasGroups.Where(group => group.LinkedModelPart is not null).ToArray();
            MeasGroupManager.RemoveGroups(model3DGroups);
            MeasGroupManager.UpdateLinkedGroupTree(null);
        }

        /// <summary>
        /// Create a default <see cref="MeasurablePoint"/> and add the new <see cref="MeasurablePoint"/> to <see cref="MeasurablePoints"/> if it is not already a member of this component.
        /// </summary>
        /// <param name="count">The amount of default measurablePoints to create.</param>
        public void CreateDefaultMeasurablePoint(int count = 1)
        {
            List<MeasurablePoint> measurablePoints = new List<MeasurablePoint>();
            for (int i = 0; i < count; i++)
            {
                MeasurablePoint newMeasPoint = new MeasurablePoint();
                var attribStorage = newMeasPoint.AttributeStorage;
                attribStorage.BeginEdit();
                attribStorage.SetAttribute(new Name(MeasurementPointLibrary_Strings.Label_MeasurablePoint_DefaultName));
                attribStorage.EndEdit();
                measurablePoints.Add(newMeasPoint);
            }

            // The action is registered before the points are added because adding points makes
            // them the selection and emits notifications.
            undoService?.AddAction(new AddPointsAction(removeMeasurablePoints, addMeasurablePoints, measurablePoints));

            addMeasurablePoints(measurablePoints);
        }

        /// <summary>
        /// Clones given points and coordinate system measurablePoints.
        /// </summary>
        /// <param name="systemAndPoints">The Coordinate systems with measurable points that need to be cloned.</param>
        /// <param name="measPointsWithoutDescriptor">The measurable points that have no specified coordinate-system descriptor.</param>
        public void ClonePointsAndCoordinateSystemDescriptors(Dictionary<CoordinateSystemDescriptor, List<MeasurablePoint>> systemAndPoints, IEnumerable<IMeasurablePoint> measPointsWithoutDescriptor)
        {
            List<CoordinateSystemDescriptor> clonedCoordinateSystems = new List<CoordinateSystemDescriptor>();
            List<MeasurablePoint> clonedPoints = new List<MeasurablePoint>();
            List<MeasGroup> clonedGroups = new List<MeasGroup>();
            HashSet<int> imaginaryUniqueNumbers = uniqueMeasPointNumbers.ToHashSet();

            foreach (CoordinateSystemDescriptor system in systemAndPoints.Keys)
            {
                // Clones keep an existing equal descriptor when this library already has one;
                // otherwise the descriptor is copied once and shared by all points that were
                // assigned to it.
                CoordinateSystemDescriptor? systemInSource = this.CoordinateSystemDescriptorManager.CoordinateSystemDescriptors.FirstOrDefault(descr => descr.Equals(system));
                if (systemInSource != null)
                {
                    foreach (MeasurablePoint point in systemAndPoints[system])
                    {
                        MeasurablePoint clonedPointItem = new MeasurablePoint(point.AttributeStorage)
                        {
                            CoordSystemDescriptor = systemInSource
                        };
                        addCopyIdentifier(clonedPointItem, imaginaryUniqueNumbers);
                        adjustGroup(clonedPointItem, clonedGroups);
                        clonedPoints.Add(clonedPointItem);
                    }
                }
                else
                {
                    CoordinateSystemDescriptor newSystem = system.Copy();
                    foreach (MeasurablePoint point in systemAndPoints[system])
                    {
                        MeasurablePoint pointItem = new MeasurablePoint(point.AttributeStorage)
                        {
                            CoordSystemDescriptor = newSystem
                        };
                        addCopyIdentifier(pointItem, imaginaryUniqueNumbers);
                        adjustGroup(pointItem, clonedGroups);
                        clonedPoints.Add(pointItem);
                    }
                    clonedCoordinateSystems.Add(newSystem);
                }
            }

            foreach (IMeasurablePoint point in measPointsWithoutDescriptor)
            {
                MeasurablePoint pointItem = new MeasurablePoint(point.AttributeStorage);
                addCopyIdentifier(pointItem, imaginaryUniqueNumbers);
                adjustGroup(pointItem, clonedGroups);
                clonedPoints.Add(pointItem);
            }

            // Descriptors and groups are added before the points so that addMeasurablePoints can
            // find the cloned points' coordinate systems and groups already registered. The undo
            // actions are recorded afterwards as one transaction.
            CoordinateSystemDescriptorManager.AddCoordinateSystemDescriptors(clonedCoordinateSystems);
            MeasGroupManager.AddMeasGroups(clonedGroups);
            addMeasurablePoints(clonedPoints);

            AddCoordinateSystemDescriptorsAction addCoordinateSystemDescrAction = CoordinateSystemDescriptorManager.GetUndoableActionAddCoordinateSystems(clonedCoordinateSystems);
            AddMeasGroupAction addMeasGroupAction = MeasGroupManager.GetUndoableActionAddMeasGroup(clonedGroups);
            AddPointsAction addPointsAction = new AddPointsAction(removeMeasurablePoints, addMeasurablePoints, clonedPoints);
            undoService?.AddAction(new TransactionalAction("Paste From Clipboard", new List<IUndoableAction>() { addCoordinateSystemDescrAction, addMeasGroupAction, addPointsAction }, true));
        }

        /// <summary>
        /// Import the skeleton, the points and sensor directions of a three-d-model.
        /// Is to prefer over addMeasurablePoints.
        /// </summary>
        /// <param name="newMeasurablePoints">The measurable points that replace the current ones.</param>
        /// <param name="futureEnableSensorDirections">Whether SensorDirections are to be considered in the future. True by default.</param>
        /// <param name="skeleton">The skeleton whose lines replace the current ones. Can be null.</param>
        public void ImportPointsAndLines(IEnumerable<IMeasurablePoint> newMeasurablePoints, bool futureEnableSensorDirections = true, ThreeDSkeleton? skeleton = null)
        {
            List<MeasurablePoint> measPoints = newMeasurablePoints.OfType<MeasurablePoint>().ToList();
            replaceMeasurablePoints(measPoints, futureEnableSensorDirections);
            extractAndReplaceLines(skeleton);

            MeasGroupManager.ImportAndReplaceGroups(measPoints);

            // The undo service does not support full imports.
            if (measPoints.Any())
            {
                undoService?.Clear();
            }
        }

        /// <summary>
        /// Call GeometryEditModels DeleteSelectedPoints function and delete the selected points from <see cref="MeasurablePoints"/> if they are a member of this component.
        /// </summary>
        public void DeleteSelectedPoints()
        {
            if (!selectedPoints.Any())
            {
                return;
            }

            // find all lines that belong to the selected points
            List<SkeletonLine> attachedLines = (from measPoint in selectedPoints
                                                select measurablePoints[measPoint]
                                                            into list
                                                select list.Item1
                                                        into lines
                                                        from line in lines
                                                        select line).Distinct().ToList();

            RemoveLinesAction removeLinesAction = new RemoveLinesAction(removeLines, addLines, attachedLines.ToList());
            DeletePointsAction deletePointsAction = new DeletePointsAction(addMeasurablePoints, removeMeasurablePoints, selectedPoints.ToList());
            undoService?.AddAction(new TransactionalAction("Delete Selected Points", new List<IUndoableAction>() { removeLinesAction, deletePointsAction }, true));

            // Lines must go before their points, because removeLines indexes measurablePoints by
            // each vertex.
            removeLines(attachedLines);
            removeMeasurablePoints(selectedPoints);
        }

        /// <summary>
        /// Sets the hoveredpoint by its number.
        /// </summary>
        /// <param name="pointNumber">The number of the point that should be hovered.</param>
        public void SetHoveredPoint(int? pointNumber)
        {
            // Clearing is handled separately because a null hoveredPoint.GetNumber() would
            // otherwise be compared with a null number.
            if (!pointNumber.HasValue && hoveredPoint != null)
            {
                setHoveredPoint(null);
            }
            else if (hoveredPoint?.GetNumber() != pointNumber)
            {
                // No matching number yields null, which clears the hover.
                MeasurablePoint? pointToHover = measurablePoints.Keys.FirstOrDefault(point => point.GetNumber() == pointNumber);
                setHoveredPoint(pointToHover);
            }
        }

        /// <summary>
        /// Sets the selected point collection from the given point collection.
        /// </summary>
        /// <param name="selPoints">The collection of points to set the new selectedPoints for.</param>
        public void SetSelectedPoints(IEnumerable<IMeasurablePoint> selPoints)
        {
            setSelectedPoints(selPoints.Cast<MeasurablePoint>());
        }

        /// <summary>
        /// Adapts the numbers of the points to the desired number according to the wish of the user.
        /// </summary>
        /// <param name="desiredNumber">The desired number</param>
        /// <param name="pointReceivingDesiredNumber">The point that shall receive the number</param>
        public void SetDesiredMeasPointNumber(int desiredNumber, MeasurablePoint pointReceivingDesiredNumber)
        {
            // int.MaxValue is refused alongside numbers below 1, presumably because the swap
            // branch needs Max() + 1 to stay in range.
            if (desiredNumber == int.MaxValue || desiredNumber < 1)
            {
                userLogger.Error(MeasurementPointLibrary_Strings.Descr_UserLogger_InvalidDesiredNumber);
                return;
            }

            List<IUndoableAction> undoableActions = new List<IUndoableAction>();
            if (!uniqueMeasPointNumbers.Contains(desiredNumber))
            {
                // The undo action is created before the attribute is set, so GetNumber() still
                // returns the old number for the action.
                undoableActions.Add(new NumberChangedAction(pointReceivingDesiredNumber, pointReceivingDesiredNumber.GetNumber(), desiredNumber));
                pointReceivingDesiredNumber.AttributeStorage.SetAttribute(new Number(desiredNumber));
            }
            else
            {
                // The desired number is taken, so its current owner is moved to a fresh number
                // first and the requested point then takes the freed number. Example: used {0, 1,
                // 2, 3}, point A wants 2, which B holds; B becomes 4, then A becomes 2. Both
                // changes go into one transactional undo entry.
                int newNumber = uniqueMeasPointNumbers.Max() + 1;
                MeasurablePoint measPointWithDesiredNumber = measurablePoints.FirstOrDefault(mp => mp.Key.GetNumber() == desiredNumber).Key;
                undoableActions.Add(new NumberChangedAction(measPointWithDesiredNumber, desiredNumber, newNumber));
                measPointWithDesiredNumber.AttributeStorage.SetAttribute(new Number(newNumber));

                undoableActions.Add(new NumberChangedAction(pointReceivingDesiredNumber, pointReceivingDesiredNumber.GetNumber(), desiredNumber));
                pointReceivingDesiredNumber.AttributeStorage.SetAttribute(new Number(desiredNumber));
            }
            undoService?.AddAction(new TransactionalAction(MeasurementPointLibrary_Module_Strings.Descr_Undo_MeasPoint_NumberChanged, undoableActions, true));
        }

        /// <summary>
        /// Calculates the default position for a new measurable point.
        /// Is the center of <see cref="threeDModel"/>'s bounding box if present or the full MeasPoints otherwise.
        /// </summary>
        public Vector3D GetDefaultPointPosition()
        {
            // Centre of the model's bounding box, or of the positioned points when no model is
            // set; the volume holds the box's two opposite corners.
            Tuple<Vector3D, Vector3D> volume = this.ThreeDModel is not null ? this.ThreeDModel.RootItem.GetVolume() : measurablePoints.Keys.Where(point => point.HasPosition()).Select(point => point.GetPosition()).ToArray().GetVolume();
            return (volume.Item1 + volume.Item2) / 2;
        }

        /// <summary>
        /// Set SelectedSensorDirections. 
        /// </summary>
        /// <param name="selectedDirections">Direction-vectors to display.</param>
        public void SetSelectedSensorDirections(IEnumerable<Vector3D> selectedDirections)
        {
            selectedSensorDirectionsSubject.OnNext(selectedDirections);
        }

        private ThreeDSkeleton? getSkeletonModel()
        {
            // Without positioned points no skeleton is stored, so any lines are dropped from the
            // assembled library.
            if (!measurablePoints.Keys.Any(point => point.HasPosition()))
            {
                return null;
            }

            return new ThreeDSkeleton(measurablePoints.Keys.Where(point => point.HasPosition()), lines.Select(line => ((IMeasurablePoint)line.Vertex1, (IMeasurablePoint)line.Vertex2)));
        }

        private void createMeasurablePoint((Vector3D, IEnumerable<Vector3D>, MeasGroup?) input)
        {
            var (position, sensorDirections, group) = input;
            // create an empty point and add it to the command
            MeasurablePoint measPoint = new MeasurablePoint();

            // then fill the point through a AttributesStorage the point's attributes
            AttributeStorage attribStorage = measPoint.AttributeStorage;
            attribStorage.BeginEdit();
            attribStorage.SetAttribute(new Position(position));
            attribStorage.SetAttribute(new Name(MeasurementPointLibrary_Strings.Label_MeasurablePoint_DefaultName));

            if (SensorDirectionsEnabled)
            {
                attribStorage.SetAttribute(new SensorDirections(StaticHelper.CreateSensorDirections(sensorDirections)));
            }

            if (group != null)
            {
                attribStorage.SetAttribute(new Group(group));
            }

            attribStorage.EndEdit();

            undoService?.AddAction(new AddPointsAction(removeMeasurablePoints, addMeasurablePoints, new List<MeasurablePoint>() { measPoint }));
            addMeasurablePoints(measPoint.ToEnumerable());
        }

        private void replaceMeasurablePoints(IEnumerable<MeasurablePoint> newMeasurablePoints, bool areSensorDirectionsEnabled)
        {
            SensorDirectionsEnabled = areSensorDirectionsEnabled;

            attribsChangedSubscription?.Dispose();
            attribsChangedSubscription = null;
            hoveredPoint = null;
            selectedPoints.Clear();
            // Hover and selection are cleared and published before the points go away, so
            // subscribers never hold points that are no longer in the library.
            hoveredPointSubject.OnNext(hoveredPoint);
            selectedPointsSubject.OnNext(selectedPoints);
            measurablePoints.Clear();
            measurablePointsClearedSubject.OnNext(Unit.Default);
            uniqueMeasPointNumbers.Clear();
            uniqueMeasPointNumbers.Add(0);

            List<MeasurablePoint> newPoints = newMeasurablePoints.ToList();
            IEnumerable<CoordinateSystemDescriptor> systems = newPoints.Where((point) => point.HasICoordinateSystemDescriptor()).Select(point => point.CoordSystemDescriptor).Distinct();
            this.CoordinateSystemDescriptorManager.ReplaceCoordinateSystemDescriptors(systems);
            foreach (MeasurablePoint point in newPoints)
            {
                updateUniqueNumber(point);
                if (!point.HasICoordinateSystemDescriptor())
                {
                    // Points without a coordinate system get the first descriptor; this needs the
                    // manager to have at least one after the replacement.
                    point.CoordSystemDescriptor = this.CoordinateSystemDescriptorManager.CoordinateSystemDescriptors.First();
                }
                measurablePoints.Add(point, (new List<SkeletonLine>(), point.HasPosition() ? point.GetPosition() : nanVector));
            }

            // subscribe to changes of the attributes of the points, since must act when the attributes that belong to the points position change
            attribsChangedSubscription = new CompositeDisposable
            {
                newPoints
                .Select((point) => point.AttributeStorage.AttributesChangedObservable).Merge().Buffer(TimeSpan.FromMilliseconds(40))
                     .Where((bufferedLists) => bufferedLists.Any()).ObserveOn(dispatcherScheduler).Subscribe((bufferedLists) =>
                     {
                         this.onAttribsChanged(bufferedLists.SelectMany((list) => list).Distinct());
                     })
            };

            measurablePointsChanged.OnNext(measurablePoints.Keys);
            measurablePointsAddedSubject.OnNext(measurablePoints.Keys);
            // Unlike addMeasurablePoints, this does not select the new points and always marks the
            // document dirty.
            shouldBeDirty.OnNext(true);
        }

        private void addMeasurablePoints(IEnumerable<MeasurablePoint> newMeasPoints)
        {
            // Points already in the library are skipped, so redoing an add is idempotent.
            List<MeasurablePoint> validMeasPoints = newMeasPoints.Where(measurablePoint => !measurablePoints.ContainsKey(measurablePoint)).ToList();

            if (!validMeasPoints.Any())
            {
                return;
            }

            // Warns when the next automatic number would reach int.MaxValue or wrap below 1; the
            // points are still added afterwards.
            if (uniqueMeasPointNumbers.Max() + 1 == int.MaxValue || uniqueMeasPointNumbers.Max() + 1 < 1)
            {
                userLogger.Error(MeasurementPointLibrary_Strings.Descr_UserLogger_MeasurablePointNumberOverflow);
            }

            // maintain unique number property
            foreach (MeasurablePoint point in validMeasPoints)
            {
                updateUniqueNumber(point);
                if (!point.HasICoordinateSystemDescriptor())
                {
                    point.CoordSystemDescriptor = this.CoordinateSystemDescriptorManager.CoordinateSystemDescriptors.First();
                }
            }

            // subscribe to changes of the attributes of the points, since must act when the attributes that belong to the points position change
            attribsChangedSubscription!.Add(validMeasPoints
                .Select((point) => point.AttributeStorage.AttributesChangedObservable)
                .Merge()
                .Buffer(TimeSpan.FromMilliseconds(40))
                .Where((bufferedLists) => bufferedLists.Any()).ObserveOn(dispatcherScheduler).Subscribe((bufferedLists) =>
                {
                    this.onAttribsChanged(bufferedLists.SelectMany((list) => list).Distinct());
                }));

            validMeasPoints.ForEach(
               point => measurablePoints.Add(
                    point,
                    (new List<SkeletonLine>(), point.HasPosition() ? point.GetPosition() : nanVector)));

            measurablePointsChanged.OnNext(measurablePoints.Keys);
            measurablePointsAddedSubject.OnNext(validMeasPoints);
            // Newly added points become the selection; this is how a created or pasted point
            // appears selected.
            setSelectedPoints(validMeasPoints);
        }

        private void removeMeasurablePoints(IEnumerable<MeasurablePoint> points)
        {
            // The points are not checked for membership; a point not in the library still frees
            // its number from the cache.
            List<MeasurablePoint> validPoints = points.ToList();
            // remove from currently selected and hovered points

            if (!validPoints.Any())
            {
                return;
            }

            // The attribute subscription is rebuilt from scratch because merged streams cannot
            // drop single points; disposing first and subscribing afterwards to the remaining keys
            // ensures removed points no longer trigger onAttribsChanged.
            attribsChangedSubscription?.Dispose();
            attribsChangedSubscription = null;

            foreach (MeasurablePoint measurablePoint in validPoints)
            {
                _ = uniqueMeasPointNumbers.Remove(measurablePoint.GetNumber());
                _ = measurablePoints.Remove(measurablePoint);
            }

            // again subscribe to changes of the attributes of the points, since must act when the attributes that belong to the points position change
            attribsChangedSubscription = new CompositeDisposable
            {
                measurablePoints.Keys
                .Select((point) => point.AttributeStorage.AttributesChangedObservable).Merge().Buffer(TimeSpan.FromMilliseconds(40))
                .Where((bufferedLists) => bufferedLists.Any()).ObserveOn(dispatcherScheduler).Subscribe((bufferedLists) =>
                {
                    this.onAttribsChanged(bufferedLists.SelectMany((list) => list).Distinct());
                })
            };

            measurablePointsChanged.OnNext(measurablePoints.Keys);
            measurablePointsRemovedSubject.OnNext(validPoints);
            // Selection is cleared wholesale rather than reduced to the surviving points.
            this.clearPointSelection();
            this.setHoveredPoint(null);
        }

        private void createLinesBetweenSelectedPoints()
        {
            // Each selected point is joined to the hovered point; a hovered point that is itself
            // selected is skipped so no zero-length line is created.
            var linesToCreate = (from measPoint in selectedPoints
                                 where !ReferenceEquals(measPoint, hoveredPoint)
                                 select new SkeletonLine(measPoint, hoveredPoint)).ToList();
            List<SkeletonLine> createdLines = addLines(linesToCreate).ToList();
            if (createdLines.Any())
            {
                undoService?.AddAction(new AddLinesAction(removeLines, addLines, createdLines));
            }
        }

        private void extractAndReplaceLines(ThreeDSkeleton? skeleton)
        {
            hoveredLineSubject.OnNext(null);
            selectedLines.Clear();
            selectedLinesSubject.OnNext(selectedLines);

            lines.Clear();
            SkeletonLine[]? newLines = skeleton?.Lines.Select(line => new SkeletonLine((MeasurablePoint)line.Item1, (MeasurablePoint)line.Item2)).ToArray();
            if (newLines is null || !newLines.Any())
            {
                linesSubject.OnNext(Enumerable.Empty<SkeletonLine>());
                return;
            }

            _ = addLines(newLines);
        }

        private IEnumerable<SkeletonLine> addLines(IEnumerable<SkeletonLine> newLines)
        {
            var nLines = newLines.ToList();
            var linesAdded = new List<SkeletonLine>();
            if (!nLines.Any())
            {
                return Enumerable.Empty<SkeletonLine>();
            }

            foreach (SkeletonLine skeletonLine in nLines)
            {
                // Both reference containment and IsTheSame are checked, so a line with the same
                // endpoints is added only once. Both vertices must already be keys in
                // measurablePoints.
                if (!lines.Contains(skeletonLine) && !lines.Any(existingLine => existingLine.IsTheSame(skeletonLine)))
                {
                    lines.Add(skeletonLine);
                    measurablePoints[skeletonLine.Vertex1].Item1.Add(skeletonLine);
                    measurablePoints[skeletonLine.Vertex2].Item1.Add(skeletonLine);
                    linesAdded.Add(skeletonLine);
                }
            }

            if (linesAdded.Any())
            {
                linesSubject.OnNext(lines);
            }

            return linesAdded;
        }

        private void removeLines(IEnumerable<SkeletonLine> removeLines)
        {
            var lines = removeLines.ToList();
            if (!lines.Any())
            {
                return;
            }

            foreach (var skeletonLine in lines)
            {
                _ = this.measurablePoints[skeletonLine.Vertex1].Item1.Remove(skeletonLine);
                _ = this.measurablePoints[skeletonLine.Vertex2].Item1.Remove(skeletonLine);
                _ = this.lines.Remove(skeletonLine);
            }

            // Emitted even if none of the lines were present, unlike addLines, which emits only
            // when something changed.
            linesSubject.OnNext(this.lines);

            var newSelectedLines = selectedLines.Except(lines);
            setSelectedLines(newSelectedLines);
            setHoveredLine(null);
        }

        private void deleteSelectedItems()
        {
            if (!selectedPoints.Any() && !selectedLines.Any())
            {
                return;
            }

            // Lines attached to the deleted points and explicitly selected lines are merged so
            // each is removed once. Lines are removed before points, since removeLines looks up
            // vertices in measurablePoints.
            List<SkeletonLine> attachedLines = selectedPoints
                .Select(measurablePoint => measurablePoints[measurablePoint])
                .SelectMany(list => list.Item1)
                .Distinct()
                .ToList()
                .Union(selectedLines)
                .Distinct()
                .ToList();

            RemoveLinesAction removeLinesAction = new RemoveLinesAction(removeLines, addLines, attachedLines);
            DeletePointsAction deletePointsAction = new DeletePointsAction(addMeasurablePoints, removeMeasurablePoints, selectedPoints.ToList());
            undoService?.AddAction(new TransactionalAction("Delete Selected Items", new List<IUndoableAction>() { removeLinesAction, deletePointsAction }, true));

            removeLines(attachedLines);
            removeMeasurablePoints(selectedPoints);
        }

        private void setSelectedPoints(IEnumerable<MeasurablePoint> selPoints)
        {
            List<MeasurablePoint> selectablePoints = selPoints.ToList();
            // A set comparison, so order and duplicates are ignored and an equal selection sends
            // no notification.
            if (!selectedPoints.Except(selectablePoints).Any() && !selectablePoints.Except(selectedPoints).Any())
            {
                return;
            }

            selectedPoints.Clear();
            selectedPoints.AddRange(selectablePoints);
            selectedPointsSubject.OnNext(selectedPoints);
        }

        private void setSelectedLines(IEnumerable<SkeletonLine> selLines)
        {
            List<SkeletonLine> selectableLines = selLines.ToList();
            if (!selectedLines.Except(selectableLines).Any() && !selectableLines.Except(selectedLines).Any())
            {
                return;
            }

            selectedLines.Clear();
            selectedLines.AddRange(selectableLines);
            selectedLinesSubject.OnNext(selectedLines);
        }

        private void setHoveredPoint(MeasurablePoint? point)
        {
            if (ReferenceEquals(hoveredPoint, point))
            {
                return;
            }

            hoveredPoint = point;
            hoveredPointSubject.OnNext(hoveredPoint);
        }

        private void setHoveredLine(SkeletonLine? hoveredLine)
        {
            hoveredLineSubject.OnNext(hoveredLine);
        }

        private void clearSelection()
        {
            this.clearLineSelection();
            this.clearPointSelection();
        }

        private void clearLineSelection()
        {
            selectedLines.Clear();
            selectedLinesSubject.OnNext(selectedLines);
        }

        private void clearPointSelection()
        {
            selectedPoints.Clear();
            selectedPointsSubject.OnNext(selectedPoints);
        }

        private void onUndoing()
        {
            string nextUndoAction = undoService!.NextUndoAction;
            // Only the position-related actions set the flag, because only those change the
            // Position attribute and cause onAttribsChanged to run its position branch; any other
            // undo clears the flag so later user edits are recorded normally.
            if (nextUndoAction.Equals(MeasuringSetupUI_Strings.Descr_Undo_MeasPoint_HasPositionEnbaled)
                || nextUndoAction.Equals(MeasurementPointLibrary_Module_Strings.Descr_Undo_MeasPoint_HasPositionDisabled)
                || nextUndoAction.Equals(MeasuringSetupUI_Strings.Descr_Undo_MeasPoint_PositionChanged))
            {
                this.posChangeIsCausedByUndoAction = true;
            }
            else
            {
                this.posChangeIsCausedByUndoAction = false;
            }
        }

        private void onRedoing()
        {
            string nextRedoAction = undoService!.NextRedoAction;
            if (nextRedoAction.Equals(MeasuringSetupUI_Strings.Descr_Undo_MeasPoint_HasPositionEnbaled)
                || nextRedoAction.Equals(MeasurementPointLibrary_Module_Strings.Descr_Undo_MeasPoint_HasPositionDisabled)
                || nextRedoAction.Equals(MeasuringSetupUI_Strings.Descr_Undo_MeasPoint_PositionChanged))
            {
                this.posChangeIsCausedByRedoAction = true;
            }
            else
            {
                this.posChangeIsCausedByRedoAction = false;
            }
        }

        private void updateUniqueNumber(MeasurablePoint measurablePoint)
        {
            // maintain unique number property
            if (!measurablePoint.HasNumber() || uniqueMeasPointNumbers.Contains(measurablePoint.GetNumber()))
            {
                measurablePoint.AttributeStorage.SetAttribute(new Number(uniqueMeasPointNumbers.Max() + 1));
            }

            _ = uniqueMeasPointNumbers.Add(measurablePoint.GetNumber());
        }

        private void onAttribsChanged(IEnumerable<Type> types)
        {
            List<Type> changedAttribs = types.ToList();

            if (changedAttribs.Contains(typeof(Position)))
            {
                //handle position change
                // find out if position changed or has position in the first place.
                // if NOT store property change action

                List<PositionChangedAction> positionChangedActions = new List<PositionChangedAction>();
                List<RemoveLinesAction> removeLinesActions = new List<RemoveLinesAction>();

                // there must be no action that has to be undone/resembled due to lost spatial representation.
                List<SkeletonLine> removedLines = new List<SkeletonLine>();

                List<MeasurablePoint> affectedPoints = new List<MeasurablePoint>();
                foreach (MeasurablePoint measurablePoint in measurablePoints.Keys.ToList())
                {
                    affectedPoints.Add(measurablePoint);

                    // handle points that have a position or previously had one.
                    if (measurablePoint.HasPosition())
                    {
                        // The cached position (Item2) is the reference for detecting real moves;
                        // it is refreshed here so later comparisons see the new value and no undo
                        // action is recorded for this branch.
                        if (measurablePoint.GetPosition() != measurablePoints[measurablePoint].Item2)
                        {
                            // position was changed from another source (e.g. align markers).
                            measurablePoints[measurablePoint] = (measurablePoints[measurablePoint].Item1, measurablePoint.GetPosition());
                        }
                    }
                    else
                    {
                        // no spatial representation
                        if (!measurablePoints[measurablePoint].Item2.Equals(nanVector))
                        {
                            // point has no spatial position but previously had one.

                            // the action of this attribute change. Consequence need not be tracked since it will happen automatically when the property change will be undone.
                            positionChangedActions.Add(new PositionChangedAction(measurablePoint, measurablePoints[measurablePoint].Item2, default(Vector3D?)));

                            removedLines.AddRange(measurablePoints[measurablePoint].Item1);

                            measurablePoints[measurablePoint] = (measurablePoints[measurablePoint].Item1, nanVector);
                        }
                    }
                }

                if (removedLines.Any())
                {
                    removeLinesActions.Add(new RemoveLinesAction(removeLines, addLines, removedLines));
                    removeLines(removedLines);
                }

                measurablePointsChanged.OnNext(affectedPoints);

                attribPosChanged.OnNext(Unit.Default);

                // Changes replayed by the undo service must not add new undo entries, otherwise
                // undoing a position removal would push a fresh action and the history would never
                // shrink. Both flags are cleared after every position change, so they affect only
                // the first buffered change after an undo or redo.
                if (!this.posChangeIsCausedByUndoAction && !this.posChangeIsCausedByRedoAction)
                {
                    List<IUndoableAction> actions = new List<IUndoableAction>();
                    actions.AddRange(removeLinesActions);
                    actions.AddRange(positionChangedActions);
                    if (actions.Any())
                    {
                        undoService?.AddAction(new TransactionalAction(MeasurementPointLibrary_Module_Strings.Descr_Undo_MeasPoint_HasPositionDisabled, actions, true));
                    }
                }

                this.posChangeIsCausedByUndoAction = false;
                this.posChangeIsCausedByRedoAction = false;
            }


            // The number cache is rebuilt completely rather than patched, because the buffered
            // change does not say which point changed or what its old number was. The seed 0 is
            // kept so that Max() + 1 never yields a number below 1.
            if (changedAttribs.Contains(typeof(Number)))
            {
                // handle number change
                // maintain unique number cache
                this.uniqueMeasPointNumbers.Clear();
                this.uniqueMeasPointNumbers.Add(0);
                foreach (MeasurablePoint measurablePoint in this.measurablePoints.Keys)
                {
                    uniqueMeasPointNumbers.Add(measurablePoint.GetNumber());
                }
            }

            shouldBeDirty.OnNext(true);
        }

        private void addCopyIdentifier(MeasurablePoint clonedPoint, HashSet<int> imaginaryUniqueNumbers)
        {
            // The scratch set is copied from the live numbers so paste collisions are detected
            // without changing the editor's own cache. A colliding clone gets the copy identifier
            // appended to its name, and the next free number is reserved in the scratch set.
            if (imaginaryUniqueNumbers.Contains(clonedPoint.GetNumber()))
            {
                string name = clonedPoint.HasName() ? clonedPoint.GetName() + "_" + MeasurementPointLibrary_Strings.Label_CopyIdentifier : MeasurementPointLibrary_Strings.Label_CopyIdentifier;
                clonedPoint.AttributeStorage.SetAttribute(new Name(name));
                // The number is reserved from the scratch set's maximum, so several colliding
                // clones in one paste reserve different values; addMeasurablePoints assigns their
                // real numbers later through updateUniqueNumber.
                imaginaryUniqueNumbers.Add(imaginaryUniqueNumbers.Max() + 1);
            }
            else
            {
                imaginaryUniqueNumbers.Add(clonedPoint.GetNumber());
            }
        }

        private void adjustGroup(MeasurablePoint clonedPoint, List<MeasGroup> newlyCreatedGroups)
        {
            if (!clonedPoint.HasGroup())
            {
                return;
            }

            IMeasGroup currentGroup = clonedPoint.GetGroup();

            MeasGroup? group = null;
            // A group tied to a model part is matched by its LinkedModelPart against the source
            // group's name; otherwise, or when nothing matches, a plain group with the same name
            // is tried. When neither is found, a group created earlier in the same paste is
            // reused, so clones of one source group share a single new group.
            if (!string.IsNullOrEmpty(currentGroup.LinkedModelPart))
            {
                group = MeasGroupManager.MeasGroups.Where(group => !string.IsNullOrEmpty(group.LinkedModelPart)).FirstOrDefault(group => group.LinkedModelPart.Equals(currentGroup.Name));
            }

            group ??= MeasGroupManager.MeasGroups.Where(group => string.IsNullOrEmpty(group.LinkedModelPart)).FirstOrDefault(group => group.Name.Equals(currentGroup.Name));

            group ??= newlyCreatedGroups.FirstOrDefault(group => group.Name.Equals(currentGroup.Name));
            if (group == null)
            {
                group = new MeasGroup(currentGroup.Name);

                newlyCreatedGroups.Add(group);
            }

            clonedPoint.AttributeStorage.SetAttribute(new Group(group));
        }

        /// <summary>
        /// Builds the coordinate-system-to-points map on demand for the descriptor manager, so the
        /// manager always reads the current assignment.
        /// </summary>
        private Dictionary<CoordinateSystemDescriptor, List<IMeasurablePoint>> getAssignedMeasurablePointsCoordinateSystems()
        {
            Dictionary<CoordinateSystemDescriptor, List<IMeasurablePoint>> assignedMeasurablePoints = new Dictionary<CoordinateSystemDescriptor, List<IMeasurablePoint>>();
            foreach (MeasurablePoint measurablePoint in MeasurablePoints.Where(point => point.HasICoordinateSystemDescriptor()))
            {
                CoordinateSystemDescriptor key = measurablePoint.CoordSystemDescriptor;
                if (assignedMeasurablePoints.ContainsKey(key))
                {
                    assignedMeasurablePoints[key].Add(measurablePoint);
                }
                else
                {
                    assignedMeasurablePoints.Add(key, new List<IMeasurablePoint> { measurablePoint });
                }
            }
            return assignedMeasurablePoints;
        }

        /// <summary>
        /// Builds the group-to-points map on demand for the group manager; points without a group
        /// are left out.
        /// </summary>
        private Dictionary<IMeasGroup, List<MeasurablePoint>> getAssignedMeasurablePointsMeasGroups()
        {
            Dictionary<IMeasGroup, List<MeasurablePoint>> assignedMeasurablePoints = new Dictionary<IMeasGroup, List<MeasurablePoint>>();
            foreach (MeasurablePoint measurablePoint in this.MeasurablePoints.Where(point => point.HasGroup()))
            {
                IMeasGroup key = measurablePoint.GetGroup();
                if (assignedMeasurablePoints.ContainsKey(key))
                {
                    assignedMeasurablePoints[key].Add(measurablePoint);
                }
                else
                {
                    assignedMeasurablePoints.Add(key, new List<MeasurablePoint> { measurablePoint });
                }
            }
            return assignedMeasurablePoints;
        }
    }
}
