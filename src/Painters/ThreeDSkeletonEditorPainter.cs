/*
 * Draws a skeleton of measurable points and the lines between them in a 3D view. It also turns
 * mouse and key input into hovering, selection, point creation and line creation. The constructor
 * watches the 3D model and rebuilds an AsyncPointGenerator whenever the set of visible model
 * structures changes; that generator supplies the model surface position under the cursor.
 * onCreatePainters builds device-bound painters and subscribes to the editor's observables: each
 * notification stores the latest data in a field, refreshes the matching painter and requests a
 * render. The GeneratorMode chosen in onInteractionChanged decides what a click, Delete, a cursor
 * update and an extra draw do. Group visibility items filter which points and lines are drawn,
 * hovered and box-selected.
 */
using NorleZo.ArtemiSuite.MeasurementPointLibrary.Miscellaneous;
using NorleZo.ArtemiSuite.MeasurementPointLibrary.Models;
using NorleZo.Fundamentals.UI;
using NorleZo.MeasuringSetup.Sensors;
using NorleZo.SlimDx.Controls;
using NorleZo.SlimDx.SDK;
using NorleZo.SlimDx.Utilities;
using NorleZo.ThreeDModel;
using NorleZo.ThreeDModel.SDK;
using NorleZo.ThreeDModel.SDK.UI;
using Microsoft;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Reactive;
using System.Reactive.Concurrency;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Threading;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using NorleZo.ArtemiSuite.MeasurementPointLibrary.Properties;
using NorleZo.ThreeDModel.UI;
using SlimDX;
using Color = System.Windows.Media.Color;

namespace NorleZo.ArtemiSuite.MeasurementPointLibrary.Painters
{
    /// <summary> Painter class used to paint the static part of the three dimensional Skeleton editor. </summary>
    internal sealed class ThreeDSkeletonEditorPainter : ThreeDGraphicPainter, IGroupVisibilityItemsProvider
    {
        // CLASS VARIABLES
        // ----------------------------------------
        private readonly SkeletonEditor skeletonEditor;
        private readonly SkeletonEditorConfig config;
        private readonly RoomManager roomManager;
        private readonly ThreeDSkeletonControlViewModel skeletonControlViewModel;
        /// <summary>
        /// Box-selection adorner; it exists only between onCreateAdorners and onRemoveAdorners.
        /// </summary>
        private MeasurablePointBoxSelection measurablePointBoxSelection;
        /// <summary>
        /// Bundles the click, delete, cursor and draw callbacks of the active interaction. It is
        /// replaced only when the mode identifier changes, and is never null after construction.
        /// </summary>
        private GeneratorMode currentGeneratorMode;
        /// <summary>
        /// True while a Ctrl key is held down. The cursor updates and the cursor preview drawing of
        /// the generation modes then do nothing.
        /// </summary>
        private bool multiSelectionMode;
        /// <summary>
        /// Latest draw mode from the config; checkPointsCoveredState reads it to decide whether
        /// points hidden behind the model count as covered.
        /// </summary>
        private DrawMode currentModelDrawMode;
        /// <summary>
        /// Recreated on every change of the visible model structures, so it must not be cached
        /// elsewhere. It is null until the first notification arrives.
        /// </summary>
        private AsyncPointGenerator asyncPointGenerator;
        /// <summary>
        /// Model surface position under the cursor, a second vector set and the group linked to the
        /// hit model part. It is null when no surface is hit. It is written on the dispatcher and
        /// read from painting code, so it is only accessed through the interlocked property below.
        /// </summary>
        private Tuple<Vector3D, IEnumerable<Vector3D>, MeasGroup> positionOfPointAtMouse;
        /// <summary>
        /// Cleared during the Source interaction so that sensor direction arrows are not drawn.
        /// </summary>
        private bool showSensorDirections = true;
        private readonly PointMovementControl pointMovementControl;
        /// <summary>
        /// Latest data from the editor's observables. The update methods turn these into painter
        /// input.
        /// </summary>
        private IEnumerable<MeasurablePoint> measurablePoints;
        private IEnumerable<MeasurablePoint> selectedPoints;
        private MeasurablePoint hoveredPoint;
        private IEnumerable<SkeletonLine> lines;
        private IEnumerable<SkeletonLine> selectedLines;
        private SkeletonLine hoveredLine;
        /// <summary>
        /// Padded bounding box of all points; getVolume uses it when the point movement control has
        /// no volume.
        /// </summary>
        private Tuple<Vector3D, Vector3D> currentVolume;
        private IEnumerable<Vector3D> selectedSensorDirections;
        /// <summary>
        /// Replays the last published item list, so a subscriber that arrives after
        /// onGroupAssignmentChanged still gets the current items.
        /// </summary>
        private readonly ReplaySubject<IEnumerable<MeasGroupVisibilityItem>> groupVisibilityItemsChanged = new ReplaySubject<IEnumerable<MeasGroupVisibilityItem>>(1);
        /// <summary>
        /// One visibility item per group used by the current points; isPointVisible treats a group
        /// without an entry as visible.
        /// </summary>
        private readonly Dictionary<MeasGroup, MeasGroupVisibilityItem> groupVisibilityItems = new Dictionary<MeasGroup, MeasGroupVisibilityItem>();

        // PAINTERS
        // ----------------------------------------
        private MeasurablePointLabelsPainter labelsPainter;
        private SpherePainter pointsPainter;
        private SpherePainter hoveredPointPainter;
        private SpherePainter selectedPointsPainter;
        private CylinderPainter linesPainter;
        private CylinderPainter hoveredLinePainter;
        private CylinderPainter selectedLinesPainter;
        private SpherePainter pointAtCursorPainter;
        private LinePainter linesAtCursorPainter;
        private ArrowPainter sensorDirectionsPainter;
        private CompositeDisposable skeletonEditorDataSubscriptions;
        private CompositeDisposable contextMenuSubscriptions;
        private CompositeDisposable interactionServicesSubscription;
        private IDisposable asyncPointGeneratorSubscriptions;
        private IDisposable adornerSubscriptions;

        // PROPERTIES
        // ----------------------------------------
        private Tuple<Vector3D, IEnumerable<Vector3D>, MeasGroup> positionOfPointAtMouseInterlocked
        {
            // CompareExchange with null as both value and comparand never changes the field. It
            // serves as an atomic, fenced read of the current reference.
            get => Interlocked.CompareExchange(ref positionOfPointAtMouse, null, null);
            set => Interlocked.Exchange(ref positionOfPointAtMouse, value);
        }

        // EVENTS
        // ----------------------------------------
        private readonly IDisposable visibilityViewModelSubscription;
        /// <summary>
        /// Kept so that a generator recreated later can be attached to the mouse. It is null while
        /// interaction services are stopped.
        /// </summary>
        private IObservable<Vector3D> mouseMoveObservable;

        // SPECIAL CTORS
        // ----------------------------------------
        internal ThreeDSkeletonEditorPainter(SkeletonEditor skeletonEditor, SkeletonEditorConfig config, RoomManager roomManager, object drawLock)
        {
            // The painters themselves are built later, in onCreatePainters, once a device exists;
            // the constructor only sets up state that does not depend on the device.
            this.skeletonEditor = skeletonEditor;
            this.config = config;
            this.roomManager = roomManager;
            skeletonControlViewModel = new ThreeDSkeletonControlViewModel();
            // Registers the view model whose skeleton mode and label pattern are read in
            // onDrawPainters.
            threeDControlViewModels.Add(skeletonControlViewModel);
            // The point movement control reports volume changes through roomSizeChanged, because
            // getVolume prefers its volume.
            pointMovementControl = new PointMovementControl(roomSizeChanged);
            // Starting in None mode means that currentGeneratorMode can be used before the first
            // interaction change.
            currentGeneratorMode = createNewGeneratorMode(GeneratorModeIdentifier.None);
            positionOfPointAtMouse = null;

            // Each model with a root item becomes a visibility tree whose visible structures feed
            // the point generator.
            var modelMeshObservable = config.ThreeDModelObservable
                .Where(m => m?.RootItem is not null)
                .Select(m => new VisibilityTreeViewModel(m.RootItem));

            // A removed model is handled separately below, because the filter above drops null
            // models.
            var modelMeshNullObservable = config.ThreeDModelObservable
                .Where(m => m is null);

            // Switch follows only the newest tree's visibility changes, and StartWith makes each
            // new tree emit at once. CombineLatest then reads that tree's visible
            // ModelStructureItems.
            var modelStructureObservable = modelMeshObservable
                                           .Select(vm => vm.VisibilityObservable.StartWith(Unit.Default))
                                           .Switch()
                .CombineLatest(modelMeshObservable,
                               (_, vm) => vm.VisibleItems.OfType<ModelStructureItem>()
                                            .Select(item => item.ModelStructure));

            // Both paths end in visibleModelStructuresChanged on the dispatcher; the null-model
            // path passes no structures.
            visibilityViewModelSubscription = new CompositeDisposable
            {
                modelStructureObservable.ObserveOnDispatcher().Subscribe(visibleModelStructuresChanged),
                modelMeshNullObservable.ObserveOnDispatcher().Subscribe(_ => visibleModelStructuresChanged())
            };
        }


        // PAINT EVENT HANDLING
        // ----------------------------------------
        public IEnumerable<MeasGroupVisibilityItem> GroupVisibilityItems => groupVisibilityItems.Values;
        /// <summary>
        /// Subscribers learn only that the items changed and read them through
        /// GroupVisibilityItems.
        /// </summary>
        public IObservable<Unit> GroupVisibilityItemsChanged => groupVisibilityItemsChanged
            .AsObservable().Select(_ => Unit.Default);

        /// <summary>
        /// Runs when a device becomes available. The data fields survive the removal of the
        /// painters, so the new painters are filled from them right after creation.
        /// </summary>
        protected override void onCreatePainters(SlimDxDevice newDevice, IScheduler scheduler)
        {
            // Static Resources go here (initialized once)
            // -------------------------------------------
            labelsPainter = new MeasurablePointLabelsPainter(newDevice);

            // Point spheres are clipped between a minimum and a maximum size given as percentages
            // of the largest world size.
            pointsPainter = SpherePainter.CreateClipped(newDevice, ConstValues.DefaultPointSize, ConstValues.MinPointSizeInPercentageOfMaxWorldSize,
                                                        ConstValues.MaxPointSizeInPercentageOfMaxWorldSize);
            // The hovered and selected spheres are derived from pointsPainter, so they follow its
            // size.
            hoveredPointPainter = SpherePainter.CreateScaled(newDevice, pointsPainter, 2.5f, 0.3f, 5);
            selectedPointsPainter = SpherePainter.CreateScaled(newDevice, pointsPainter, 2.5f, 0.6f, 4);

            // Line cylinders use the same clipping scheme as the points. The hovered and selected
            // variants below are derived from linesPainter.
            linesPainter = CylinderPainter.CreateClipped(newDevice, ConstValues.DefaultLineWidth, ConstValues.MinLineWidthInPercentageOfMaxWorldSize,
                                                         ConstValues.MaxLineWidthInPercentageOfMaxWorldSize);
            hoveredLinePainter = CylinderPainter.CreateScaled(newDevice, linesPainter, 5.5f, 0.3f, 2);
            selectedLinesPainter = CylinderPainter.CreateScaled(newDevice, linesPainter, 5.5f, 0.6f, 1);

            // Preview sphere drawn at the model surface under the cursor in point generation mode.
            pointAtCursorPainter = SpherePainter.CreateScaled(newDevice, pointsPainter, 1f, 1f, 5);

            // Preview lines from the selected points to the cursor in line generation mode.
            linesAtCursorPainter = new LinePainter(newDevice, ConstValues.DefaultLineWidth, effectLevel: 0);

            sensorDirectionsPainter = new ArrowPainter(newDevice);

            // Dynamic Painter go here (initialized on changes)
            // -------------------------------------------
            updateSkeletonModelPainters();
            updatePointAtCursorPainter();
            updateLinesAtCursorPainter();

            // The movement control gets its own painter on the same device and is removed with the
            // others in onRemovePainters.
            pointMovementControl.CreatePainter(newDevice);

            // Subscriptions to editor data, all disposed together in onRemovePainters. Several are
            // marshalled to the render scheduler, and the rest run where the editor emits. The two
            // attribute-change chains switch to the attribute streams of each new point list and
            // throttle bursts to 20 ms.
            skeletonEditorDataSubscriptions = new CompositeDisposable
            {
                skeletonEditor.MeasurablePointsWithPositionObservable.ObserveOn(scheduler)
                              .Subscribe(points =>
                              {
                                  // calcVolume runs before the painters refresh, so that the room
                                  // size already matches the new points.
                                  measurablePoints = points;
                                  calcVolume();
                                  updateSkeletonModelPainters();
                                  renderRequest();
                              }),
                skeletonEditor.HoveredPointObservable.Subscribe(point =>
                {
                    // The hovered point can change the cursor in line generation mode, so the mode
                    // updates its cursor here.
                    hoveredPoint = point;
                    updateHoveredPointPainter();
                    currentGeneratorMode.UpdateCursor();
                    renderRequest();
                }),
                skeletonEditor.SelectedPointsObservable.Subscribe(points =>
                {
                    // This query is deferred, so every enumeration filters the current source
                    // again and keeps only points with a position.
                    selectedPoints = from point in points
                                     where point.HasPosition()
                                     select point;
                    updateSelectedPointsPainter();
                    // The lines at cursor painter must be updated, because one of its visible points has changed anyway.
                    if (currentGeneratorMode.ModeIdentifier == GeneratorModeIdentifier.LineGeneration)
                    {
                        updateLinesAtCursorPainter();
                    }
                    // The movement control gets a list snapshot rather than the deferred query.
                    pointMovementControl.SetSelectedPoints(selectedPoints?.ToList());
                    // The movement control volume depends on the selection, and getVolume prefers
                    // it.
                    roomSizeChanged();
                    renderRequest();
                }),
                skeletonEditor.LinesObservable.ObserveOn(scheduler).Subscribe(newLines =>
                {
                    // Hovered and selected lines are kept in their own fields and painted by their
                    // own painters.
                    lines = newLines;
                    updateLinesPainter();
                    renderRequest();
                }),
                skeletonEditor.HoveredLineObservable.ObserveOn(scheduler).Subscribe(line =>
                                    {
                                        hoveredLine = line;
                                        updateHoveredLinePainter();
                                        renderRequest();
                                    }),
                skeletonEditor.SelectedLinesObservable.ObserveOn(scheduler).Subscribe(selLines =>
                {
                    selectedLines = selLines;
                    updateSelectedLinesPainter();
                    renderRequest();
                }),
                skeletonEditor.SelectedSensorDirection.Subscribe(dirs =>
                {
                    // Selected directions only change the arrow colours, so the arrows are
                    // rebuilt.
                    selectedSensorDirections = dirs;
                    updateSensorDirections();
                    renderRequest();
                }),
                skeletonEditor.MeasurablePointsWithPositionObservable
                              .Select(points => points
                                          .Select(point => point.AttributeStorage.AttributesChangedObservable
                                                                .Where(types => types.Contains(typeof(SensorDirections))))
                                          .Merge())
                              .Switch()
                              .Throttle(TimeSpan.FromMilliseconds(20))
                              .ObserveOn(scheduler)
                              .Subscribe(_ =>
                              {
                                   // Triggered when any current point reports a change to its
                                   // SensorDirections attribute.
                                   updateSensorDirections();
                                   renderRequest();
                               }),
                skeletonEditor.MeasurablePointsWithPositionObservable
                              .Select(points => points
                                                .Select(point => point.AttributeStorage.AttributesChangedObservable
                                                                      .Where(types => types.Contains(typeof(Group)))
                                                                      .Select(_ => Unit.Default))
                                                .Merge()
                                                .StartWith(Unit.Default))
                              .Switch()
                              .Throttle(TimeSpan.FromMilliseconds(20))
                              .WithLatestFrom(skeletonEditor
                                                  .MeasGroupObservable.StartWith(Enumerable.Empty<MeasGroup>()),
                                              (_, groups) => groups)
                              .ObserveOn(scheduler)
                              .Subscribe(onGroupAssignmentChanged),
                groupVisibilityItemsChanged
                    .Select(items => items
                                     .Select(item => item.IsVisibleObservable.Select(isVisible => Unit.Default)
                                                         .Merge(item.ColorChangedObservable))
                                     .Merge())
                    .Switch()
                    .Select(_ => Unit.Default)
                    .Throttle(TimeSpan.FromMilliseconds(20))
                    .ObserveOn(scheduler)
                    .Subscribe(_ =>
                    {
                        // Runs when any group's visibility or colour changes. Visibility filters
                        // every painter and the colours feed points and lines, so the whole
                        // skeleton is rebuilt.
                        updateSkeletonModelPainters();
                        renderRequest();
                    }),
                config.DrawModeObservable.DistinctUntilChanged().ObserveOn(scheduler).
                       Subscribe((mode) =>
                       {
                           // The new mode is stored for the covered-state checks used by hover and
                           // box selection, and the points and lines are repainted.
                           currentModelDrawMode = mode;
                           updateLinesPainter();
                           updatePointsPainter();
                           renderRequest();
                       }),
                pointMovementControl.DirtyObservable.Subscribe(_ => renderRequest())
            };

            // The label pattern and skeleton mode are read when drawing, so a render request is
            // enough.
            contextMenuSubscriptions = new CompositeDisposable
            {
                skeletonControlViewModel.LabelPatternTypeObservable.ObserveOnDispatcher().Subscribe(_ => renderRequest()),
                skeletonControlViewModel.SkeletonModeObservable.ObserveOnDispatcher().Subscribe(_ => renderRequest()),
            };
        }

        protected override void onRemovePainters()
        {
            // Subscriptions are disposed before the painters and every field is set to null. The
            // update methods use null-conditional calls, so any later call does nothing.
            pointMovementControl.RemovePainters();

            skeletonEditorDataSubscriptions?.Dispose();
            skeletonEditorDataSubscriptions = null;

            contextMenuSubscriptions?.Dispose();
            contextMenuSubscriptions = null;

            labelsPainter?.Dispose();
            labelsPainter = null;

            pointsPainter?.Dispose();
            pointsPainter = null;
            hoveredPointPainter?.Dispose();
            hoveredPointPainter = null;
            selectedPointsPainter?.Dispose();
            selectedPointsPainter = null;

            linesPainter?.Dispose();
            linesPainter = null;
            hoveredLinePainter?.Dispose();
            hoveredLinePainter = null;
            selectedLinesPainter?.Dispose();
            selectedLinesPainter = null;

            pointAtCursorPainter?.Dispose();
            pointAtCursorPainter = null;

            linesAtCursorPainter?.Dispose();
            linesAtCursorPainter = null;

            sensorDirectionsPainter?.Dispose();
            sensorDirectionsPainter = null;
        }

        protected override void onDrawPainters(SlimDxDevice device)
        {
            // Hidden suppresses everything, including labels, sensor directions and the movement
            // control.
            if (skeletonControlViewModel.SkeletonMode == SkeletonMode.Hidden)
            {
                return;
            }

            switch (skeletonControlViewModel.SkeletonMode)
            {
                // Base painters are drawn first and the selected and hovered painters after them,
                // so highlights are painted over the plain geometry. The mode's draw callback then
                // adds any cursor preview.
                case SkeletonMode.Complete:
                    pointsPainter?.Draw(roomManager);
                    linesPainter?.Draw(roomManager);
                    selectedLinesPainter?.Draw(roomManager);
                    hoveredLinePainter?.Draw(roomManager);
                    selectedPointsPainter?.Draw(roomManager);
                    hoveredPointPainter?.Draw(roomManager);
                    currentGeneratorMode?.Draw();
                    break;
                case SkeletonMode.LinesOnly:
                    linesPainter?.Draw(roomManager);
                    selectedLinesPainter?.Draw(roomManager);
                    hoveredLinePainter?.Draw(roomManager);
                    currentGeneratorMode?.Draw();
                    break;
                case SkeletonMode.PointsOnly:
                    pointsPainter?.Draw(roomManager);
                    selectedPointsPainter?.Draw(roomManager);
                    hoveredPointPainter?.Draw(roomManager);
                    currentGeneratorMode?.Draw();
                    break;
            }

            // Labels are drawn in every visible skeleton mode, using the pattern chosen with the L
            // key.
            labelsPainter?.Draw(skeletonControlViewModel.LabelPatternType);

            // Sensor direction arrows are shown in every interaction except Source.
            if (showSensorDirections) { sensorDirectionsPainter?.Draw(roomManager); }

            pointMovementControl.Draw(roomManager);
        }

        protected override void onStartInteractionServices(ThreeDInteractionServices interactionServices)
        {
            // The first mouse stream is kept, and a generator that already exists is attached to
            // it. Generators created later attach themselves in visibleModelStructuresChanged.
            if (mouseMoveObservable is null)
            {
                mouseMoveObservable = interactionServices.MouseMoveObservable;
                asyncPointGenerator?.ConnectMouse(mouseMoveObservable);
            }

            // Scanning was stopped in onStopInteractionServices, so it is restarted for the
            // current generator.
            asyncPointGenerator?.StartMeasurablePointScanning(skeletonEditor
                                                                  .MeasurablePointsWithPositionObservable);

            interactionServicesSubscription = new CompositeDisposable
            {
                interactionServices.MouseClickObservable.ObserveOnDispatcher().Subscribe(_ => currentGeneratorMode.MouseClick()),
                interactionServices.MouseMoveObservable.DistinctUntilChanged().ObserveOnDispatcher().Subscribe(pos =>
                                   {
                                       // While the left or middle mouse button is held, hovering
                                       // is cleared instead of computed.
                                       if (Mouse.LeftButton == MouseButtonState.Pressed || Mouse.MiddleButton == MouseButtonState.Pressed)
                                       {
                                           calculateHoveredPoint(null);
                                           calculateHoveredLine(null);
                                       }
                                       else
                                       {
                                           // The point is computed first because
                                           // calculateHoveredLine does not pick a line while a
                                           // point is hovered.
                                           calculateHoveredPoint(pos);
                                           calculateHoveredLine(pos);
                                       }

                                       // Only the generation modes show a cursor preview, so only
                                       // they refresh it on mouse move.
                                       if (currentGeneratorMode.ModeIdentifier == GeneratorModeIdentifier.LineGeneration)
                                       {
                                           updateLinesAtCursorPainter(pos);
                                           renderRequest();
                                       }
                                       else if (currentGeneratorMode.ModeIdentifier == GeneratorModeIdentifier.PointGeneration)
                                       {
                                           updatePointAtCursorPainter();
                                           renderRequest();
                                       }
                                   }),
                interactionServices.PreviewKeyDownObservable.ObserveOnDispatcher().Subscribe(onPreviewKeyDown),
                interactionServices.PreviewKeyUpObservable.ObserveOnDispatcher().Subscribe(onPreviewKeyUp),
                interactionServices.MouseLeaveObservable.ObserveOnDispatcher().Subscribe(_ =>
                                   {
                                       // Leaving the view clears hovering. Calling
                                       // updateLinesAtCursorPainter without a position removes the
                                       // line preview.
                                       calculateHoveredPoint(null);
                                       calculateHoveredLine(null);
                                       updateLinesAtCursorPainter();
                                       updatePointAtCursorPainter();
                                   })
            };
        }

        protected override void onStopInteractionServices()
        {
            // The generator is kept but detached. Clearing mouseMoveObservable lets the next start
            // attach the new stream.
            asyncPointGenerator?.StopMeasurablePointScanning();
            asyncPointGenerator?.DisconnectMouse();
            mouseMoveObservable = null;
            interactionServicesSubscription?.Dispose();
            interactionServicesSubscription = null;
        }

        protected override void onInteractionChanged(Interaction interaction, IInteractionControllerViewModel interactionControllerViewModel)
        {
            // Arrows are hidden for the Source interaction, and the room size is recomputed.
            showSensorDirections = interaction != Interaction.Source;
            roomSizeChanged();

            // The cast yields null when the controller view model is of another type.
            pointMovementControl.SetControllerViewModel
                (interactionControllerViewModel as PointMovementControllerViewModel);
            // The movement control is given the current selection again under the new controller.
            pointMovementControl.SetSelectedPoints(selectedPoints?.ToList());
            // MeasPoint maps to point generation, Link to line generation and every other
            // interaction to None. The mode object is replaced only when the identifier differs.
            if (interaction == Interaction.MeasPoint)
            {
                if (currentGeneratorMode.ModeIdentifier != GeneratorModeIdentifier.PointGeneration)
                {
                    currentGeneratorMode = createNewGeneratorMode(GeneratorModeIdentifier.PointGeneration);
                }
            }
            else if (interaction == Interaction.Link)
            {
                if (currentGeneratorMode.ModeIdentifier != GeneratorModeIdentifier.LineGeneration)
                {
                    currentGeneratorMode = createNewGeneratorMode(GeneratorModeIdentifier.LineGeneration);
                }
            }
            else
            {
                if (currentGeneratorMode.ModeIdentifier != GeneratorModeIdentifier.None)
                {
                    currentGeneratorMode = createNewGeneratorMode(GeneratorModeIdentifier.None);
                }
            }

            currentGeneratorMode.UpdateCursor();
            renderRequest();
        }

        protected override Tuple<Vector3D, Vector3D> getVolume()
        {
            // The point movement control's volume takes precedence over the bounding box of the
            // points.
            return pointMovementControl.Volume ?? currentVolume;
        }

        protected override Vector3D? getIntersectedWorldPosition(Vector3D screenPosition)
        {
            // While a point is hovered, its exact position is used instead of a hit on the model.
            if (hoveredPoint is not null && hoveredPoint.HasPosition())
            {
                return hoveredPoint.GetPosition();
            }

            return base.getIntersectedWorldPosition(screenPosition);
        }

        protected override IEnumerable<HelpEntry> getHelpEntries()
        {
            // These entries describe the keys handled in onPreviewKeyDown.
            yield return new HelpEntry(Key.Delete, ModifierKeys.None, MeasurementPointLibrary_Module_Strings.Descr_HelpEntry_DeleteSelectedPoints);
            yield return new HelpEntry(Key.Escape, ModifierKeys.None, MeasurementPointLibrary_Module_Strings.Descr_HelpEntry_UnselectSelection);
            yield return new HelpEntry(Key.S, ModifierKeys.None, MeasurementPointLibrary_Module_Strings.Descr_HelpEntry_ToggleSnapping);
            yield return new HelpEntry(Key.L, ModifierKeys.None, MeasurementPointLibrary_Module_Strings.Descr_HelpEntry_ShowLabels);
        }

        protected override int getDrawOrderNumber()
        {
            return 15;
        }

        protected override IEnumerable<Adorner> onCreateAdorners(UIElement adornedElement)
        {
            // This is an iterator, so the adorner and its subscription are only created when the
            // caller enumerates the result. Box selection asks getVisiblePoints which points fall
            // inside the rectangle.
            measurablePointBoxSelection = new MeasurablePointBoxSelection(adornedElement, getVisiblePoints);

            adornerSubscriptions = new CompositeDisposable
            {
                measurablePointBoxSelection.SelectionObservable.ObserveOnDispatcher().Subscribe(selection =>
                                           {
                                               // The box result replaces the editor's point
                                               // selection; the view then updates through
                                               // SelectedPointsObservable.
                                               skeletonEditor.SetPointSelection(selection);
                                           }),
            };

            yield return measurablePointBoxSelection;
        }

        protected override IEnumerable<Adorner> onRemoveAdorners()
        {
            // Also an iterator: the disposal after the yield only runs if the caller enumerates
            // past the single adorner.
            if (measurablePointBoxSelection is not null)
            {
                yield return measurablePointBoxSelection;

                adornerSubscriptions.Dispose();
                adornerSubscriptions = null;

                measurablePointBoxSelection.Dispose();
                measurablePointBoxSelection = null;
            }
        }

        protected override void onDispose()
        {
            // Releases what the constructor and visibleModelStructuresChanged created; the
            // painters are released in onRemovePainters.
            pointMovementControl.ClearControllerViewModel();
            visibilityViewModelSubscription?.Dispose();
            asyncPointGeneratorSubscriptions?.Dispose();
            asyncPointGeneratorSubscriptions = null;
            asyncPointGenerator?.Dispose();
            asyncPointGenerator = null;
            skeletonControlViewModel.Dispose();
        }

        // PRIVATE METHODS
        // ----------------------------------------
        private void onPreviewKeyDown(KeyEventArgs e)
        {
            // Keys that another handler already consumed are ignored.
            if (e.Handled) return;

            switch (e.Key)
            {
                case Key.Delete:
                    // Every generator mode passes skeletonEditor.DeleteSelectedItems as its delete
                    // callback, so Delete removes the selection in every interaction.
                    currentGeneratorMode.Delete();
                    e.Handled = true;
                    break;
                case Key.Escape:
                    skeletonEditor.RequestClearSelection();
                    e.Handled = true;
                    break;
                case Key.S:
                    if (asyncPointGenerator is not null)
                    {
                        // The S key is marked handled even when no generator exists to toggle.
                        asyncPointGenerator.SnappingActive = !asyncPointGenerator.SnappingActive;
                    }

                    e.Handled = true;
                    break;
                case Key.L:
                    // L with a modifier is left unhandled for other handlers.
                    if (Keyboard.Modifiers == ModifierKeys.None)
                    {
                        skeletonControlViewModel.LabelPatternType = skeletonControlViewModel.LabelPatternType.Next();
                        e.Handled = true;
                    }

                    break;
                case Key.LeftCtrl:
                case Key.RightCtrl:
                    // In multi-selection mode the mode cursors are not applied, so the arrow
                    // cursor stays until Ctrl is released.
                    multiSelectionMode = true;
                    setCursor(Cursors.Arrow);
                    e.Handled = true;
                    break;
            }
        }

        private void onPreviewKeyUp(KeyEventArgs e)
        {
            switch (e.Key)
            {
                case Key.LeftCtrl:
                case Key.RightCtrl:
                    // Releasing either Ctrl key ends multi-selection mode and restores the mode's
                    // cursor.
                    multiSelectionMode = false;
                    currentGeneratorMode.UpdateCursor();
                    break;
            }
        }

        private void updateSkeletonModelPainters()
        {
            // Rebuilds every skeleton painter from the current fields.
            updatePointsPainter();
            updateHoveredPointPainter();
            updateSelectedPointsPainter();
            updateLinesPainter();
            updateHoveredLinePainter();
            updateSelectedLinesPainter();
            updateMeasurablePointLabels();
            updateSensorDirections();
        }

        private void updatePointsPainter()
        {
            // No points, or an empty list, clears the painter instead of uploading an empty array.
            if (measurablePoints is null || !measurablePoints.Any())
            {
                pointsPainter?.ClearPoints();
                return;
            }

            var points = new List<(Vector3D position, Color color)>();
            var colorDefault = SelectionState.None.GetColor();

            // The snapshot means the source is enumerated only once while the list is built.
            var measurablePointsSafe = measurablePoints.ToList();

            foreach (var point in measurablePointsSafe)
            {
                // Points of hidden groups are skipped.
                if (!isPointVisible(point)) { continue; }

                // Points take their group's colour, and points without a group use the unselected
                // state colour.
                points.Add((
                               point.GetPosition(),
                               (point.HasGroup() ? point.GetGroup().Color : colorDefault)
                           ));
            }

            pointsPainter?.UpdatePoints(points.ToArray());
        }

        private void updateHoveredPointPainter()
        {
            // The hover highlight is removed when no point is hovered, the point has no position
            // or its group is hidden.
            if (hoveredPoint is null || !hoveredPoint.HasPosition() || !isPointVisible(hoveredPoint))
            {
                hoveredPointPainter?.ClearPoints();
                return;
            }

            hoveredPointPainter?.UpdatePoints
            ((
                 hoveredPoint.GetPosition(),
                 (hoveredPoint.HasGroup() ? hoveredPoint.GetGroup().Color : SelectionState.None.GetColor())
             ));
        }

        private void updateSelectedPointsPainter()
        {
            var pointsSafe = selectedPoints?.ToList();
            // The pattern test is true for a null list. The painter is cleared when there is no
            // selection or no selected point has a position.
            if (pointsSafe is not { } || !pointsSafe.Any(point => point.HasPosition()))
            {
                selectedPointsPainter?.ClearPoints();
                return;
            }

            var points = new List<(Vector3D position, Color color)>();
            var colorDefault = SelectionState.None.GetColor();

            foreach (var point in pointsSafe)
            {
                // Each selected point is checked again, because the list may hold points without a
                // position.
                if (point.HasPosition() && isPointVisible(point))
                {
                    points.Add((
                                   point.GetPosition(),
                                   (point.HasGroup() ? point.GetGroup().Color : colorDefault)
                               ));
                }
            }

            selectedPointsPainter?.UpdatePoints(points.ToArray());
        }

        private void updateSensorDirections()
        {
            // Arrows are only shown for selected points.
            if (selectedPoints is null || !selectedPoints.Any())
            {
                sensorDirectionsPainter?.ClearArrows();
                return;
            }

            var arrows = new List<(Vector3D, Vector3D, Color)>();
            foreach (var point in selectedPoints.ToList())
            {
                // Every direction of a qualifying point becomes one arrow starting at the point.
                if (point is not null && point.HasPosition() && point.HasSensorDirections() &&
                    isPointVisible(point))
                {
                    var pos = point.GetPosition();
                    foreach (var dir in point.GetSensorDirections().ToList())
                    {
                        // Directions found in the selected set, compared by value, use the
                        // selected colour; the others use the default colour.
                        var color = selectedSensorDirections?.Contains(dir) == true ?
                            ConstValues.SensorDirectionColorSelected :
                            ConstValues.SensorDirectionColorDefault;
                        arrows.Add((pos, dir, color));
                    }
                }
            }

            sensorDirectionsPainter?.UpdateArrows(arrows.ToArray());
        }

        private void updateLinesPainter()
        {
            // No lines, or an empty list, clears the line painter.
            if (lines is null || !lines.Any())
            {
                linesPainter?.ClearLines();
                return;
            }

            List<(Vector3D, Vector3D, Color)> linePoints = new List<(Vector3D, Vector3D, Color)>();

            foreach (var line in lines.ToList())
            {
                // A line is drawn only when both of its end points belong to visible groups.
                if (isPointVisible(line.Vertex1) && isPointVisible(line.Vertex2))
                {
                    // A line whose ends differ in colour adds two half segments, so AddRange is
                    // used.
                    linePoints.AddRange(createColoredLines(line));
                }
            }

            linesPainter?.UpdateLines(linePoints.ToArray());
        }

        private void updateHoveredLinePainter()
        {
            // The hover highlight is dropped when either end point's group is hidden.
            if (hoveredLine is null || !isPointVisible(hoveredLine.Vertex1) || !isPointVisible(hoveredLine.Vertex2))
            {
                hoveredLinePainter?.ClearLines();
                return;
            }

            hoveredLinePainter?.UpdateLines(createColoredLines(hoveredLine).ToArray());
        }

        private void updateSelectedLinesPainter()
        {
            // Selected lines use the same visibility rule and colour split as the plain lines.
            if (selectedLines is null || !selectedLines.Any())
            {
                selectedLinesPainter?.ClearLines();
                return;
            }

            List<(Vector3D, Vector3D, Color)> selectionLines = new List<(Vector3D, Vector3D, Color)>();

            foreach (var line in selectedLines.ToList())
            {
                if (isPointVisible(line.Vertex1) && isPointVisible(line.Vertex2))
                {
                    selectionLines.AddRange(createColoredLines(line));
                }
            }

            selectedLinesPainter?.UpdateLines(selectionLines.ToArray());
        }

        private void updatePointAtCursorPainter()
        {
            var position = positionOfPointAtMouseInterlocked;
            // No preview is shown without a surface hit or while a point is hovered, because a
            // click then selects instead of creating.
            if (position is null || hoveredPoint is not null)
            {
                pointAtCursorPainter?.ClearPoints();
                return;
            }

            // The preview takes the colour of the group linked to the hit model part, and the
            // default colour when there is none.
            var color = position.Item3?.Color ?? SelectionState.None.GetColor();

            pointAtCursorPainter?.UpdatePoints((position.Item1, color));
        }

        private void updateLinesAtCursorPainter(Vector3D? currentMousePosition = null)
        {
            // Calls without a mouse position always clear the preview, which is how mouse leave
            // and selection changes reset it.
            if (selectedPoints == null || !currentMousePosition.HasValue
                || !selectedPoints.ToList().Any(point => point.HasPosition()))
            {
                linesAtCursorPainter?.UpdatePoints(null);
                return;
            }

            var measPointsWithPos = selectedPoints.ToList();
            Vector3D second;
            // The preview lines end at the model surface under the cursor when there is a hit.
            // Otherwise the mouse is unprojected into view space and then converted to world
            // space.
            var pointAtMouse = positionOfPointAtMouseInterlocked;
            if (pointAtMouse is not null)
            {
                second = pointAtMouse.Item1;
            }
            else
            {
                var mPos2D = currentMousePosition.Value;
                var mPos3 = roomManager.Unproject((float)mPos2D.X, (float)mPos2D.Y).ToVector3D();
                second = roomManager.View2World(mPos3.ToVector3()).ToVector3D();
            }

            List<Tuple<Vector3D, Vector3D, Color>> newPoints = new List<Tuple<Vector3D, Vector3D, Color>>();

            // One line runs from each selected point to the shared end, so three selected points
            // give three lines meeting at the cursor.
            foreach (var measPointWithPos in measPointsWithPos)
            {
                newPoints.Add(Tuple.Create(measPointWithPos.GetPosition(), second,
                                           ConstValues.SkeletonLineColor));
            }

            linesAtCursorPainter?.UpdatePoints(newPoints);
        }

        private void updateMeasurablePointLabels()
        {
            // Labels are built for all points, without the group visibility filter that the
            // spheres use.
            labelsPainter?.UpdateMeasurablePointLabels(measurablePoints?.ToList() ?? Enumerable.Empty<MeasurablePoint>());
        }

        private void calculateHoveredPoint(Vector3D? mouseScreenPos)
        {
            // Without a position, or with no points, the hover is cleared, but the editor is only
            // called when something is hovered.
            if (!mouseScreenPos.HasValue || !measurablePoints.Any())
            {
                if (hoveredPoint is not null)
                {
                    skeletonEditor.SetHoveredPoint(null);
                }
                return;
            }

            // The mouse's Z is cleared so that it is compared in screen space.
            var targetPos = mouseScreenPos.Value.ToVector3();
            targetPos.Z = 0;

            double distance = double.MaxValue;
            MeasurablePoint point = null;

            foreach (var measPoint in measurablePoints.ToList())
            {
                if (measPoint.HasPosition())
                {
                    var worldPos = measPoint.GetPosition().ToVector3();
                    var screenPos = roomManager.ProjectWorld(worldPos);
                    var dist = SlimDX.Vector3.Distance(screenPos, targetPos);

                    // Only points within the on-screen hover radius, of a shown group and not
                    // hidden behind the model are considered, and the closest one wins.
                    if (dist < ConstValues.HoveringDistanceOnScreen && dist < distance && isPointVisible(measPoint) && isMeasurablePointVisible(worldPos, screenPos))
                    {
                        point = measPoint;
                        distance = dist;
                    }
                }
            }

            // A hovered point takes precedence, so any hovered line is released.
            if (point is not null && hoveredLine is not null)
            {
                skeletonEditor.SetHoveredLine(null);
            }

            // The editor is only told about a change. The hoveredPoint field itself is updated
            // from the editor's HoveredPointObservable.
            if (hoveredPoint != point)
            {
                skeletonEditor.SetHoveredPoint(point);
            }
        }

        private void calculateHoveredLine(Vector3D? mouseScreenPos)
        {
            // No line is hovered while a point is hovered.
            if (!mouseScreenPos.HasValue || !measurablePoints.Any() || hoveredPoint is not null)
            {
                if (hoveredLine is not null)
                {
                    skeletonEditor.SetHoveredLine(null);
                }
                return;
            }

            var targetPos = mouseScreenPos.Value.ToVector3();
            targetPos.Z = 0;

            double distance = double.MaxValue;
            SkeletonLine line = null;

            foreach (var candidateLine in lines.ToList())
            {
                // Lines to a point of a hidden group are not drawn, so they are not hovered either.
                if (candidateLine.Vertex1.HasPosition() && candidateLine.Vertex2.HasPosition() && isPointVisible(candidateLine.Vertex1) && isPointVisible(candidateLine.Vertex2))
                {
                    var screen1Pos = roomManager.ProjectWorld(candidateLine.Vertex1.GetPosition().ToVector3());
                    var screen2Pos = roomManager.ProjectWorld(candidateLine.Vertex2.GetPosition().ToVector3());

                    // Both ends are projected to the screen with Z cleared, so the test runs in
                    // 2D.
                    screen1Pos.Z = 0;
                    screen2Pos.Z = 0;

                    var currentDirection = screen2Pos - screen1Pos;
                    currentDirection.Z = 0;

                    // t is the position of the mouse's projection along the segment, dot(d, m − a)
                    // / dot(d, d). For example, a = (0,0), b = (100,0) and mouse (30,4) give t =
                    // 0.3, closest point (30,0) and a distance of 4.
                    var intersectionPos = Vector3.Dot(currentDirection, (targetPos - screen1Pos)) / Vector3.Dot(currentDirection, currentDirection);
                    // A projection beyond either end is not on the segment. A zero-length segment
                    // gives NaN, which passes this test but then fails the distance test below, so
                    // it is never hovered.
                    if (intersectionPos < 0 || intersectionPos > 1)
                    {
                        continue;
                    }

                    var dist = Vector3.Distance(screen1Pos + Vector3.Multiply(currentDirection, intersectionPos), targetPos);

                    // Only lines closer than 10 screen units qualify, and the closest one wins.
                    if (dist < 10 && dist < distance)
                    {
                        distance = dist;
                        line = candidateLine;
                    }
                }
            }

            // As with points, only a change is reported; the field follows through
            // HoveredLineObservable.
            if (hoveredLine != line)
            {
                skeletonEditor.SetHoveredLine(line);
            }
        }

        /// <summary>
        /// Recreates the point generator whenever the set of visible model structures changes. With
        /// null (the model removed), the generator scans an empty set and publishes no cursor
        /// position. The cursor position found on the old structures is dropped.
        /// </summary>
        private void visibleModelStructuresChanged(IEnumerable<ModelStructure> visibleModelStructures = null)
        {
            // The old subscriptions go before the old generator is disposed, so no late value from
            // it reaches the field.
            asyncPointGeneratorSubscriptions?.Dispose();
            asyncPointGeneratorSubscriptions = null;

            asyncPointGenerator?.Dispose();
            asyncPointGenerator = null;
            // The cleared position removes the point generation cursor until the new generator
            // reports a hit.
            positionOfPointAtMouseInterlocked = null;
            currentGeneratorMode.UpdateCursor();
            asyncPointGenerator = new AsyncPointGenerator(visibleModelStructures ?? Enumerable.Empty<ModelStructure>(), roomManager);

            // Scanning starts even with no structures, so the generator always tracks the current
            // points.
            asyncPointGenerator.StartMeasurablePointScanning(skeletonEditor.MeasurablePointsWithPositionObservable);

            if (visibleModelStructures is not null)
            {
                // The mouse is attached only while interaction services are running; otherwise
                // onStartInteractionServices attaches it later.
                if (mouseMoveObservable is not null)
                {
                    asyncPointGenerator.ConnectMouse(mouseMoveObservable);
                }

                asyncPointGeneratorSubscriptions = new CompositeDisposable
                {
                    asyncPointGenerator.GeneratedPointChanged
                                       .DistinctUntilChanged()
                                       .WithLatestFrom(skeletonEditor.MeasGroupObservable,
                                                       (value, groups) =>
                                                       {
                                                           // A null value passes through unchanged and clears
                                                           // the cursor position and preview.
                                                           if (value is null)
                                                           {
                                                               return null;
                                                           }

                                                           // The group is the one whose LinkedModelPart equals
                                                           // the hit model part. If none matches the group is
                                                           // null, and the preview uses the default colour.
                                                           return Tuple.Create(value.Item1, value.Item2,
                                                                               groups.FirstOrDefault(group => group.LinkedModelPart == value.Item3));
                                                       }).ObserveOnDispatcher().Subscribe(value =>
                                            {
                                                // The cursor depends on this value in point
                                                // generation mode, so it is refreshed at once.
                                                positionOfPointAtMouseInterlocked = value;
                                                currentGeneratorMode.UpdateCursor();
                                            })
                };
            }
        }

        private void onGroupAssignmentChanged(IEnumerable<MeasGroup> groups)
        {
            // Runs for each new point list and after a Group attribute change, throttled and
            // paired with the latest editor groups. Every item is rebuilt, so the previous item
            // objects are discarded.
            groupVisibilityItems.Clear();

            // Distinct groups referenced by the current points.
            var pointGroups = measurablePoints.Select(point => (MeasGroup)point.Group()).Distinct().ToList();

            // Editor groups used by a point are added first, in editor order, and then the groups
            // referenced only by points. With editor groups A, B, C and points in B and X, items
            // exist for B and X only.
            foreach (var group in groups)
            {
                if (pointGroups.Contains(group))
                {
                    pointGroups.Remove(group);
                    groupVisibilityItems[group] = new MeasGroupVisibilityItem(group);
                }
            }

            foreach (var group in pointGroups)
            {
                groupVisibilityItems[group] = new MeasGroupVisibilityItem(group);
            }


            // The published snapshot also drives the throttled repaint chain in onCreatePainters.
            groupVisibilityItemsChanged.OnNext(groupVisibilityItems.Values.ToList());
        }

        private GeneratorMode createNewGeneratorMode(GeneratorModeIdentifier identifier)
        {
            // Every mode deletes the selection with the same callback; only the click, cursor and
            // draw callbacks differ.
            switch (identifier)
            {
                case GeneratorModeIdentifier.PointGeneration:
                    return new GeneratorMode(GeneratorModeIdentifier.PointGeneration, onMouseClickPointGeneration, skeletonEditor.DeleteSelectedItems,
                                             updatePointGenCursor, drawPointGen);

                case GeneratorModeIdentifier.LineGeneration:
                    return new GeneratorMode(GeneratorModeIdentifier.LineGeneration, onMouseClickLineGeneration, skeletonEditor.DeleteSelectedItems,
                                             updateLineGenCursor, drawLineGen);

                default:
                    // None mode only selects on click and has no preview drawing.
                    return new GeneratorMode(GeneratorModeIdentifier.None, updatePointAndLineSelection,
                                             skeletonEditor.DeleteSelectedItems, setDefaultCursor, null);
            }
        }


        private void onMouseClickPointGeneration()
        {
            // Clicks are ignored while the skeleton is hidden.
            if (skeletonControlViewModel.SkeletonMode == SkeletonMode.Hidden) { return; }

            // A click on the model surface with no point hovered requests a new point and leaves
            // the selection untouched; any other click selects.
            if (hoveredPoint == null)
            {
                var pointCreationInfo = positionOfPointAtMouseInterlocked;
                if (pointCreationInfo is not null)
                {
                    skeletonEditor.RequestMeasPointCreation(pointCreationInfo.ToValueTuple());
                    return;
                }
            }

            updatePointAndLineSelection();
        }

        private void onMouseClickLineGeneration()
        {
            if (skeletonControlViewModel.SkeletonMode == SkeletonMode.Hidden) { return; }

            // A line is requested when points are selected, a point is hovered, no line is hovered
            // and Ctrl is up.
            if (selectedPoints.Any() && !Keyboard.IsKeyDown(Key.LeftCtrl) && !Keyboard.IsKeyDown(Key.RightCtrl) && hoveredLine is null && hoveredPoint is not null)
            {
                skeletonEditor.RequestLineCreation();
            }

            // The selection update runs after a line request too. Clicking an unselected point B
            // therefore makes B the only selected point.
            updatePointAndLineSelection();
        }

        private void updatePointAndLineSelection()
        {
            if (skeletonControlViewModel.SkeletonMode == SkeletonMode.Hidden) { return; }
            // Copies are taken so that the whole method works on one hover state.
            var hoveredPointTmp = hoveredPoint;
            var hoveredLineTmp = hoveredLine;

            // A hovered point takes precedence over a hovered line.
            if (hoveredPointTmp is not null)
            {
                var selectedPointsTmp = selectedPoints.ToList();

                if (Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl))
                {
                    // Ctrl toggles the hovered point in or out of the current point selection.
                    skeletonEditor.SetPointSelection(selectedPointsTmp.Contains(hoveredPointTmp) ? selectedPointsTmp.Except(hoveredPointTmp.ToEnumerable())
                                                                                                  : selectedPointsTmp.Concat(hoveredPointTmp.ToEnumerable()));
                }
                else
                {
                    // Without Ctrl, the line selection is cleared. Clicking a point that is
                    // already selected clears the point selection, and clicking any other point
                    // selects only that point.
                    skeletonEditor.SetLineSelection(Enumerable.Empty<SkeletonLine>());

                    skeletonEditor
                        .SetPointSelection(selectedPointsTmp.Contains(hoveredPointTmp) ? Enumerable.Empty<MeasurablePoint>() : hoveredPointTmp.ToEnumerable());
                }
            }
            else if (hoveredLineTmp is not null)
            {
                var selectedLinesTmp = selectedLines.ToList();

                if (Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl))
                {
                    // The same toggle and replace rules apply to lines, and without Ctrl the point
                    // selection is cleared.
                    skeletonEditor.SetLineSelection(selectedLinesTmp.Contains(hoveredLineTmp) ? selectedLinesTmp.Except(hoveredLineTmp.ToEnumerable()) :
                            selectedLinesTmp.Concat(hoveredLineTmp.ToEnumerable()));
                }
                else
                {
                    skeletonEditor.SetPointSelection(Enumerable.Empty<MeasurablePoint>());

                    skeletonEditor.SetLineSelection(selectedLinesTmp.Contains(hoveredLineTmp)
                                                        ? Enumerable.Empty<SkeletonLine>()
                                                        : hoveredLineTmp.ToEnumerable());
                }
            }
            else
            {
                // Clicking empty space clears the selection unless Ctrl is held.
                if (!Keyboard.IsKeyDown(Key.LeftCtrl) && !Keyboard.IsKeyDown(Key.RightCtrl))
                {
                    skeletonEditor.RequestClearSelection();
                }
            }
        }

        private void updateLineGenCursor()
        {
            // ReSharper disable once ConvertIfStatementToSwitchStatement
            if (multiSelectionMode) return;
            // The connection cursor shows whether a click would land on a point.
            setCursor(hoveredPoint is null ? NorleZo.UI.Framework.Cursors.Cursors.ConnectionNo : NorleZo.UI.Framework.Cursors.Cursors.Connection);
        }

        private void updatePointGenCursor()
        {
            if (multiSelectionMode) return;
            // The hand cursor appears only while the model surface under the cursor can take a new
            // point; null falls back to the default cursor.
            setCursor(positionOfPointAtMouseInterlocked is not null ? Cursors.Hand : null);
        }
        private void drawPointGen()
        {
            if (multiSelectionMode) return;
            // Draws the surface point preview kept up to date by updatePointAtCursorPainter.
            pointAtCursorPainter?.Draw(roomManager);
        }

        private void drawLineGen()
        {
            if (multiSelectionMode) return;
            // ReSharper disable once ConvertIfStatementToSwitchStatement
            if (hoveredPoint is not null)
            {
                if (Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl))
                {
                    linesAtCursorPainter.Pattern = ConstValues.GhostLinePattern;
                    linesAtCursorPainter.PatternScale = ConstValues.GhostLinePatternScale;
                    linesAtCursorPainter.Width = ConstValues.GhostLineWidth;
                }
                else
                {
                    linesAtCursorPainter.Pattern = ConstValues.DefaultLinePattern;
                    linesAtCursorPainter.Width = ConstValues.DefaultLineWidth;
                }
            }
            else
            {
                linesAtCursorPainter.Pattern = ConstValues.GhostLinePattern;
                linesAtCursorPainter.PatternScale = ConstValues.GhostLinePatternScale;
                linesAtCursorPainter.Width = ConstValues.GhostLineWidth;
            }

            linesAtCursorPainter?.Draw();
        }

        private void setDefaultCursor()
        {
            if (multiSelectionMode) return;
            setCursor(null);
        }

        /// <summary>
        /// Recomputes the padded bounding box of all points and tells the room only when it
        /// changes.
        /// </summary>
        private void calcVolume()
        {
            // With no points there is no volume, so getVolume falls back to the movement control
            // alone.
            if (!measurablePoints.Any())
            {
                currentVolume = null;
                roomSizeChanged();
                return;
            }

            var padding = new Vector3D(0, 0, 0);
            var pointsVolume = measurablePoints.ToList().Select(mp => mp.GetPosition()).ToArray().GetVolume();
            // When all points share one position the box is empty, so 5 is added on every axis. A
            // single point at (1,2,3) gives (−4,−3,−2) to (6,7,8).
            if (pointsVolume.Item1 == pointsVolume.Item2)
            {
                padding = new Vector3D(5, 5, 5);
            }

            var newVolume = (pointsVolume.Item1 - padding, pointsVolume.Item2 + padding).ToTuple();
            // Tuple equality compares both corners by value, so an unchanged box does not trigger
            // a room size update.
            if (Equals(currentVolume, newVolume))
            {
                return;
            }

            currentVolume = newVolume;
            // The movement control receives the unpadded box.
            pointMovementControl.UpdateVolume(pointsVolume);
            roomSizeChanged();
        }

        private bool isPointVisible(MeasurablePoint point)
        {
            var group = (MeasGroup)point.Group();

            // Groups without an item, for example before the first onGroupAssignmentChanged, count
            // as visible.
            if (!groupVisibilityItems.ContainsKey(group)) { return true; }

            return groupVisibilityItems[group].IsVisible;
        }

        private static (Vector3D, Vector3D, Color)[] createColoredLines(SkeletonLine line)
        {
            var col1 = line.Vertex1.HasGroup() ? line.Vertex1.GetGroup().Color : SelectionState.None.GetColor();
            var col2 = line.Vertex2.HasGroup() ? line.Vertex2.GetGroup().Color : SelectionState.None.GetColor();

            // Equal end colours give a single segment.
            if (col1 == col2)
            {
                return new[]
                {
                    (line.Vertex1.GetPosition(), line.Vertex2.GetPosition(), col1)
                };
            }

            // Different colours split the line at its midpoint, with each half drawn from its own
            // vertex to the centre; (0,0,0) to (10,0,0) splits at (5,0,0).
            var center = line.Vertex1.GetPosition() + ((line.Vertex2.GetPosition() - line.Vertex1.GetPosition()) * 0.5);

            return new[]
            {
                (line.Vertex1.GetPosition(), center, col1),
                (line.Vertex2.GetPosition(), center, col2)
            };
        }

        private IEnumerable<MeasurablePoint> getVisiblePoints(RectangleF rect)
        {
            // Before a generator exists, box selection finds no points.
            if (asyncPointGenerator is null)
            {
                return Enumerable.Empty<MeasurablePoint>();
            };

            // Only points of visible groups are offered, and the covered-state flag decides
            // whether points behind the model are excluded.
            return asyncPointGenerator.GetMeasurablePointsInRect(
                    rect,
                    measurablePoints.Where(isPointVisible),
                    checkPointsCoveredState);
        }

        /// <summary>
        /// In the skeleton-only, missing-mesh-parts and transparent draw modes, points are not
        /// tested for being covered by the model.
        /// </summary>
        private bool checkPointsCoveredState => !(currentModelDrawMode is DrawMode.SkeletonsAndMissingMeshParts or DrawMode.SkeletonsOnly or DrawMode.Transparent);

        private bool isMeasurablePointVisible(Vector3 pointWorldCoordinates, Vector3 pointScreenCoordinates)
        {
            // With the covered check off, every point in the hover radius counts as visible.
            if (!checkPointsCoveredState)
            {
                return true;
            }

            // The point is treated as covered only when a surface is found at its screen position
            // and the point lies farther from that surface hit than the reported surface distance
            // allows. Without a generator or a hit, the point stays visible.
            if (asyncPointGenerator is not null &&
                asyncPointGenerator.DistanceToModelSurfaceInWorld(pointScreenCoordinates,
                                                                  out var surfacePosition,
                                                                  out var surfaceDistance) &&
                Vector3.Distance(surfacePosition.ToVector3(), pointWorldCoordinates) >
                surfaceDistance + 0.01) //Needed to ensure that points on the surface are
                                        //visible and regarded as correct
            {
                return false;
            }

            return true;
        }
    }
}
