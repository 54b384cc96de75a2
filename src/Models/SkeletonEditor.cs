/*
 * Acts as a two-way message hub between the measurement point library and the 3D view. Data
 * streams from the library are handed in through the constructor and kept in public fields, with
 * the hover streams filtered to drop repeats. User actions go the other way: each public method
 * pushes a value into a private subject, and the matching read-only observable lets the library
 * subscribe to it. The subjects replay nothing, so only subscribers attached before a call see its
 * value.
 */
namespace NorleZo.ArtemiSuite.MeasurementPointLibrary.Models
{
    using NorleZo.MeasuringSetup.Sensors;
    using NorleZo.ThreeDModel.SDK;
    using System;
    using System.Collections.Generic;
    using System.Reactive;
    using System.Reactive.Linq;
    using System.Reactive.Subjects;
    using System.Windows.Media.Media3D;

    /// <summary>
    /// Provides the input observables, comming from the measurement point library
    /// and provides them as output observables for the graphical representation.
    /// </summary>
    public sealed class SkeletonEditor : NorleZo.ThreeDModel.IThreeDDataSource
    {
        /// <summary>
        /// Carries a point creation request: the point position, the directions of its sensors, and
        /// the group it belongs to.
        /// </summary>
        private readonly Subject<(Vector3D MPPosition, IEnumerable<Vector3D> SensorsDirections, MeasGroup group)> measPointCreationRequested
            = new Subject<(Vector3D MPPosition, IEnumerable<Vector3D> SensorsDirections, MeasGroup group)>();

        private readonly Subject<Unit> lineCreationRequested
            = new Subject<Unit>();

        /// <summary>
        /// The Set subjects carry selection and hover changes coming from the view, as opposed to
        /// the Selected and Hovered streams handed in by the library.
        /// </summary>
        private readonly Subject<IEnumerable<MeasurablePoint>> setPointSelectionSubject
            = new Subject<IEnumerable<MeasurablePoint>>();

        private readonly Subject<IEnumerable<SkeletonLine>> setLineSelectionSubject
            = new Subject<IEnumerable<SkeletonLine>>();

        private readonly Subject<MeasurablePoint> setHoveredPointSubject
            = new Subject<MeasurablePoint>();

        private readonly Subject<SkeletonLine> setHoveredLineSubject
            = new Subject<SkeletonLine>();

        private readonly Subject<Unit> deleteSelectedItemsRequested
            = new Subject<Unit>();

        private readonly Subject<Unit> clearSelectionRequested
            = new Subject<Unit>();

        public SkeletonEditor(
            IObservable<IEnumerable<MeasurablePoint>> measurablePointsWithPositionObservable,
            IObservable<IEnumerable<SkeletonLine>> linesObservable,
            IObservable<IEnumerable<MeasurablePoint>> selectedPointsObservable,
            IObservable<IEnumerable<SkeletonLine>> selectedLinesObservable,
            IObservable<MeasurablePoint> hoveredPointObservable,
            IObservable<SkeletonLine> hoveredLineObservable,
            IObservable<IEnumerable<Vector3D>> selectedSensorDirection,
            IObservable<IEnumerable<MeasGroup>> groupsObservable)
        {
            this.MeasurablePointsWithPositionObservable = measurablePointsWithPositionObservable;
            this.LinesObservable = linesObservable;
            this.SelectedPointsObservable = selectedPointsObservable;
            this.SelectedLinesObservable = selectedLinesObservable;
            // DistinctUntilChanged passes a hover value only when it differs from the previous one
            // by default equality, so subscribers are not told about the same hovered item twice
            // in a row.
            this.HoveredPointObservable = hoveredPointObservable.DistinctUntilChanged();
            this.HoveredLineObservable = hoveredLineObservable.DistinctUntilChanged();
            this.SelectedSensorDirection = selectedSensorDirection;
            this.MeasGroupObservable = groupsObservable;
        }

        /// <summary>
        /// Public fields set once by the constructor; they hold the library's streams as given,
        /// except the two hover streams, which are the filtered versions.
        /// </summary>
        public IObservable<IEnumerable<MeasurablePoint>> MeasurablePointsWithPositionObservable;

        public IObservable<IEnumerable<SkeletonLine>> LinesObservable;

        public IObservable<IEnumerable<MeasurablePoint>> SelectedPointsObservable;

        public IObservable<IEnumerable<SkeletonLine>> SelectedLinesObservable;

        public IObservable<MeasurablePoint> HoveredPointObservable;

        public IObservable<SkeletonLine> HoveredLineObservable;

        public IObservable<IEnumerable<Vector3D>> SelectedSensorDirection;

        /// <summary>
        /// AsObservable hides the subject, so subscribers can listen but cannot push requests
        /// themselves.
        /// </summary>
        public IObservable<(Vector3D MPPosition, IEnumerable<Vector3D> SensorsDirections, MeasGroup group)> PointCreationRequested
            => measPointCreationRequested.AsObservable();

        public IObservable<IEnumerable<MeasurablePoint>> SetPointSelectionObservable
            => setPointSelectionSubject.AsObservable();

        public IObservable<IEnumerable<SkeletonLine>> SetLineSelectionObservable
            => setLineSelectionSubject.AsObservable();

        public IObservable<Unit> LineCreationRequested
            => lineCreationRequested.AsObservable();

        public IObservable<MeasurablePoint> SetHoveredPointObservable
            => setHoveredPointSubject.AsObservable();

        public IObservable<Unit> DeleteSelectedItemsRequest
             => deleteSelectedItemsRequested.AsObservable();

        public IObservable<SkeletonLine> SetHoveredLineObservable
            => setHoveredLineSubject.AsObservable();

        public IObservable<Unit> ClearSelectionRequestedObservable => clearSelectionRequested.AsObservable();

        public IObservable<IEnumerable<MeasGroup>> MeasGroupObservable { get; }

        /// <summary>
        /// Forwards the tuple unchanged; the request only has an effect through whoever subscribed
        /// to PointCreationRequested.
        /// </summary>
        public void RequestMeasPointCreation((Vector3D MPPosition, IEnumerable<Vector3D> sensorsDirections, MeasGroup group) input)
        {
            measPointCreationRequested.OnNext(input);
        }

        /// <summary>
        /// Unit.Default is sent because the request carries no data; RequestClearSelection and
        /// DeleteSelectedItems follow the same pattern.
        /// </summary>
        public void RequestLineCreation()
        {
            lineCreationRequested.OnNext(Unit.Default);
        }

        public void SetPointSelection(IEnumerable<MeasurablePoint> points)
        {
            setPointSelectionSubject.OnNext(points);
        }

        public void SetLineSelection(IEnumerable<SkeletonLine> line)
        {
            setLineSelectionSubject.OnNext(line);
        }

        public void SetHoveredPoint(MeasurablePoint point)
        {
            setHoveredPointSubject.OnNext(point);
        }

        public void SetHoveredLine(SkeletonLine line)
        {
            setHoveredLineSubject.OnNext(line);
        }

        public void RequestClearSelection()
        {
            clearSelectionRequested.OnNext(Unit.Default);
        }

        public void DeleteSelectedItems()
        {
            deleteSelectedItemsRequested.OnNext(Unit.Default);
        }
    }
}
