namespace NorleZo.ArtemiSuite.MeasurementPointLibrary.Miscellaneous
{
    using System.Collections.Generic;
    using Fundamentals.CoordinateSystem;
    using MeasuringSetup.Sensors;
    using System.Windows.Media.Media3D;

    using System.Reactive.Linq;
    using NorleZo.ApplicationFramework.Undo;

    /// <summary>
    /// Carries the inputs for the point-editing property page. It is immutable once built and holds
    /// delegates, observables and an undo service instead of doing any work itself.
    /// </summary>
    public class TransporterToPropPageForEditingMeasPoint
    {
        /// <summary>
        /// Only the points are required. Every other argument defaults to null (sensor directions
        /// default to enabled), so the page must cope with each callback, observable and the undo
        /// service being absent.
        /// </summary>
        public TransporterToPropPageForEditingMeasPoint(IEnumerable<MeasurablePoint> measurablePoints, bool sensorDirectionsEnabled = true, System.Action<int, MeasurablePoint> actionForAllocatingPointNumbers = null, System.Func<Vector3D> getDefaultPointPosition = null, IEnumerable<CoordinateSystemDescriptor> initialCoordinateSystemDescriptors = null, System.IObservable<IEnumerable<CoordinateSystemDescriptor>> descriptorAdded = null, System.IObservable<IEnumerable<CoordinateSystemDescriptor>> descriptorsRemoved = null, System.IObservable<IEnumerable<CoordinateSystemDescriptor>> descriptorsReplaced = null, IEnumerable<MeasGroup> initialGroups = null, System.IObservable<IEnumerable<MeasGroup>> groupsObservable = null, System.Action<IEnumerable<Vector3D>> actionForSettingSelectedSensorDirections = null, IUndoService undoService = null)
        {
            // The sequence is kept as given and not copied. A lazily evaluated sequence is re-run
            // every time the property is enumerated.
            this.MeasurablePoints = measurablePoints;
            this.SensorDirectionsEnabled = sensorDirectionsEnabled;
            this.ActionForAllocatingPointNumbers = actionForAllocatingPointNumbers;
            this.GetDefaultPointPosition = getDefaultPointPosition;
            this.InitialCoordinateSystemDescriptors = initialCoordinateSystemDescriptors;
            // The added, removed and replaced streams each carry a batch of descriptors. Together
            // with the initial descriptors they let a consumer keep its own descriptor list in
            // step.
            this.DescriptorAdded = descriptorAdded;
            this.DescriptorsRemoved = descriptorsRemoved;
            this.DescriptorsReplaced = descriptorsReplaced;
            this.InitialGroups = initialGroups;
            // Supplies group sets after construction, while InitialGroups gives the starting set.
            this.GroupsObservable = groupsObservable;
            this.ActionForSettingSelectedSensorDirections = actionForSettingSelectedSensorDirections;
            this.UndoService = undoService;
        }

        /// <summary>
        /// Gets the measurable points to be edited.
        /// </summary>
        public IEnumerable<MeasurablePoint> MeasurablePoints { get; }

        /// <summary>
        /// Gets a value indicating whether the sensor directions are enabled or not.
        /// </summary>
        public bool SensorDirectionsEnabled { get; }

        /// <summary>
        /// Gets the action for allocating measurement point numbers.
        /// </summary>
        public System.Action<int, MeasurablePoint> ActionForAllocatingPointNumbers { get; }

        /// <summary>
        /// Gets the action that returns the default position of a measurement point.
        /// </summary>
        public System.Func<Vector3D> GetDefaultPointPosition { get; }

        /// <summary>
        /// Gets the initial coordinate system descriptors.
        /// </summary>
        public IEnumerable<CoordinateSystemDescriptor> InitialCoordinateSystemDescriptors { get; }

        /// <summary>
        /// Gets the observable of added <see cref="CoordinateSystemDescriptor"/>s.
        /// </summary>
        public System.IObservable<IEnumerable<CoordinateSystemDescriptor>> DescriptorAdded { get; }

        /// <summary>
        /// Gets the observable of removed <see cref="CoordinateSystemDescriptor"/>s.
        /// </summary>
        public System.IObservable<IEnumerable<CoordinateSystemDescriptor>> DescriptorsRemoved { get; }

        /// <summary>
        /// Gets the observable of replaced <see cref="CoordinateSystemDescriptor"/>s.
        /// </summary>
        public System.IObservable<IEnumerable<CoordinateSystemDescriptor>> DescriptorsReplaced { get; }

        /// <summary>
        /// Gets the initial groups of measurement points.
        /// </summary>
        public IEnumerable<MeasGroup> InitialGroups { get; }

        /// <summary>
        /// Gets the observable of points groups.
        /// </summary>
        public System.IObservable<IEnumerable<MeasGroup>> GroupsObservable { get; }

        /// <summary>
        /// Gets the action for setting the selected sensor directions.
        /// </summary>
        public System.Action<IEnumerable<Vector3D>> ActionForSettingSelectedSensorDirections { get; }

        /// <summary>
        /// Gets the <see cref="IUndoService"/>.
        /// </summary>
        public IUndoService UndoService { get; }
    }
}
