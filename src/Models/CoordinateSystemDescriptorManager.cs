using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using NorleZo.ApplicationFramework.Undo;
using NorleZo.ArtemiSuite.MeasurementPointLibrary.Miscellaneous;
using NorleZo.ArtemiSuite.MeasurementPointLibrary.Undo;
using NorleZo.MeasurementPointLibrary.Properties;
using NorleZo.Fundamentals.CoordinateSystem;
using NorleZo.MeasuringSetup.Sensors;
using NorleZo.MeasuringSetup.UI;
using log4net;

namespace NorleZo.ArtemiSuite.MeasurementPointLibrary.Models {
    /// <summary>
    /// This class manages instances of <see cref="CoordinateSystemDescriptor"/>.
    /// </summary>
    public class CoordinateSystemDescriptorManager {
        private static readonly ILog userLogger = LogManager.GetLogger(MeasurementPointLibrary_Strings.Label_UserLogger_MeasurementPointLibrary);

        private readonly HashSet<CoordinateSystemDescriptor> coordinateSystemDescriptors;
        private readonly Subject<IEnumerable<CoordinateSystemDescriptor>> coordinateSystemDescriptorAdded = new Subject<IEnumerable<CoordinateSystemDescriptor>>();
        private readonly Subject<IEnumerable<CoordinateSystemDescriptor>> coordinateSystemDescriptorRemoved = new Subject<IEnumerable<CoordinateSystemDescriptor>>();
        private readonly Subject<IEnumerable<CoordinateSystemDescriptor>> coordinateSystemDescriptorReplaced = new Subject<IEnumerable<CoordinateSystemDescriptor>>();
        private readonly Func<Dictionary<CoordinateSystemDescriptor, List<IMeasurablePoint>>> getAssignedCoordSystems;

        /// <summary>
        /// Initializes a new instance of the <see cref="CoordinateSystemDescriptorManager"/> class.
        /// </summary>
        /// <param name="getAssignedCoordSystems">A <see cref="Func{T}"/> that returns the assigned coordinate system of all selected <see cref="IMeasurablePoint"/>s.</param>
        /// <param name="undoService">The undo service of artemi.</param>
        public CoordinateSystemDescriptorManager(Func<Dictionary<CoordinateSystemDescriptor, List<IMeasurablePoint>>> getAssignedCoordSystems, IUndoService undoService = null) {
            this.getAssignedCoordSystems = getAssignedCoordSystems;
            this.UndoService = undoService;

            this.coordinateSystemDescriptors = new HashSet<CoordinateSystemDescriptor>
            {
                new CoordinateSystemDescriptor(CoordinateSystemType.Cartesian, MeasurementPointLibrary_Strings.Label_CoordSystem_DefaultName_Cartesian),
                new CoordinateSystemDescriptor(CoordinateSystemType.Cylindrical, MeasurementPointLibrary_Strings.Label_CoordSystem_DefaultName_Cylindrical),
                new CoordinateSystemDescriptor(CoordinateSystemType.Spherical, MeasurementPointLibrary_Strings.Label_CoordSystem_DefaultName_Spherical)
            };

            // Hooks every default so that a later rename clashing with another name is made
            // unique.
            foreach (var descriptor in coordinateSystemDescriptors) {
                descriptor.NameChanged += this.onCoordSystemNameChanged;
            }
        }

        /// <summary>
        /// Gets an observable, which is fired when the coordinate system descriptors are replaced.
        /// </summary>
        public IObservable<IEnumerable<CoordinateSystemDescriptor>> CoordinateSystemDescriptorsReplacedObservable => coordinateSystemDescriptorReplaced.AsObservable();

        /// <summary>
        /// Gets an observable, which is fired when coordinate system descriptors are added.
        /// </summary>
        public IObservable<IEnumerable<CoordinateSystemDescriptor>> CoordinateSystemDescriptorAddedObservable => coordinateSystemDescriptorAdded.AsObservable();

        /// <summary>
        /// Gets an observable, which is fired when coordinate system descriptors are removed.
        /// </summary>
        public IObservable<IEnumerable<CoordinateSystemDescriptor>> CoordinateSystemDescriptorsRemovedObservable => coordinateSystemDescriptorRemoved.AsObservable();

        /// <summary>
        /// Gets all current <see cref="CoordinateSystemDescriptor"/>s..
        /// </summary>
        public IEnumerable<CoordinateSystemDescriptor> CoordinateSystemDescriptors => coordinateSystemDescriptors;

        /// <summary>
        /// Gets the undo service of artemi.
        /// </summary>
        public IUndoService UndoService { get; }

        /// <summary>
        /// Disposes an instance of the <see cref="CoordinateSystemDescriptorManager"/> class.
        /// </summary>
        public void Dispose() {
            foreach (var coordSysDescriptor in coordinateSystemDescriptors) {
                coordSysDescriptor.NameChanged -= this.onCoordSystemNameChanged;
            }
        }

        /// <summary>
        /// Replaces the coordinate system descriptors with in <see cref="CoordinateSystemDescriptorManager.coordinateSystemDescriptors"/> with the argument enumeration, and publishes a corresponding event.
        /// </summary>
        /// <param name="newDescriptors">The new descriptors..</param>
        public void ReplaceCoordinateSystemDescriptors(IEnumerable<CoordinateSystemDescriptor> newDescriptors) {
            // Handlers are detached before Clear so that discarded descriptors no longer trigger
            // renaming against this set.
            foreach (var coordSysDescriptor in this.coordinateSystemDescriptors) {
                coordSysDescriptor.NameChanged -= this.onCoordSystemNameChanged;
            }

            this.coordinateSystemDescriptors.Clear();

            // With null input the set stays empty and the replaced event still fires with an empty
            // collection.
            if (newDescriptors != null) {
                var descriptors = newDescriptors.ToList();
                if (descriptors.Any()) {
                    foreach (var coordinateSystemDescriptor in descriptors) {
                        // The set was cleared above, so this only compares against descriptors
                        // already taken from this batch. Two incoming "Polar" entries yield
                        // "Polar" and "Polar 1".
                        if (this.CoordinateSystemDescriptors.Any(item => item.Name.Trim().Equals(coordinateSystemDescriptor.Name.Trim(), StringComparison.CurrentCultureIgnoreCase) && !ReferenceEquals(item, coordinateSystemDescriptor))) {
                            coordinateSystemDescriptor.Name = this.getUniqueCoordSystemName(coordinateSystemDescriptor.Name);
                        }

                        this.coordinateSystemDescriptors.Add(coordinateSystemDescriptor);
                    }
                }
                else {
                    // An empty but non-null list falls back to three default systems, so the
                    // manager never ends up empty this way.
                    this.coordinateSystemDescriptors.Add(new CoordinateSystemDescriptor(CoordinateSystemType.Cartesian, "Cartesian 1"));
                    this.coordinateSystemDescriptors.Add(new CoordinateSystemDescriptor(CoordinateSystemType.Cylindrical, "Cylindrical 1"));
                    this.coordinateSystemDescriptors.Add(new CoordinateSystemDescriptor(CoordinateSystemType.Spherical, "Spherical 1"));
                }

                foreach (var coordSysDescriptor in this.coordinateSystemDescriptors) {
                    coordSysDescriptor.NameChanged += this.onCoordSystemNameChanged;
                }
            }

            // Subscribers receive the live set, not a copy, so later changes show through any
            // reference they keep.
            this.coordinateSystemDescriptorReplaced.OnNext(this.coordinateSystemDescriptors);
        }

        /// <summary>
        /// Adds the argument coordinate system descriptor to <see cref="CoordinateSystemDescriptorManager.coordinateSystemDescriptors"/>, and publishes a corresponding event.
        /// </summary>
        /// <param name="newDescriptor">The new descriptor..</param>
        public void AddCoordinateSystemDescriptor(CoordinateSystemDescriptor newDescriptor) {
            // The event fires only when the descriptor was new to the set.
            if (this.addCoordinateSystemDescriptor(newDescriptor)) {
                this.coordinateSystemDescriptorAdded.OnNext(new List<CoordinateSystemDescriptor> { newDescriptor });
            }
        }

        /// <summary>
        /// Adds the argument coordinate system descriptors to <see cref="CoordinateSystemDescriptorManager.coordinateSystemDescriptors"/>, and publishes a corresponding event.
        /// </summary>
        /// <param name="descriptors">The descriptors.</param>
        public void AddCoordinateSystemDescriptors(IEnumerable<CoordinateSystemDescriptor> descriptors) {
            var addedDescriptors = new List<CoordinateSystemDescriptor>();
            foreach (var descriptor in descriptors) {
                if (this.addCoordinateSystemDescriptor(descriptor)) {
                    addedDescriptors.Add(descriptor);
                }
            }

            // An input with no new descriptors raises no event.
            if (addedDescriptors.Any()) {
                this.coordinateSystemDescriptorAdded.OnNext(addedDescriptors);
            }
        }

        /// <summary>
        /// Removes the descriptors and fire respective events.
        /// </summary>
        /// <param name="removeDescriptors">The remove descriptors.</param>
        /// <returns>True, if removal was successful.</returns>
        public bool RemoveDescriptorsAndTriggerObservables(IEnumerable<CoordinateSystemDescriptor> removeDescriptors) {
            var removedDescriptors = new List<CoordinateSystemDescriptor>();
            // The assignment map is read once for the whole batch. Removals within the batch do
            // not change which descriptors count as in use.
            var assignedCoordSystems = this.getAssignedCoordSystems();
            foreach (var removeDescriptor in removeDescriptors) {
                if (this.tryRemoveCoordinateSystemDescriptor(removeDescriptor, assignedCoordSystems)) {
                    removedDescriptors.Add(removeDescriptor);
                }
            }

            // The return value is true when at least one descriptor went, even if others in the
            // batch were refused.
            if (removedDescriptors.Any()) {
                this.coordinateSystemDescriptorRemoved.OnNext(removedDescriptors);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Gets an undoable action for an <see cref="AddCoordinateSystemDescriptorsAction"/>.
        /// </summary>
        /// <param name="descriptors">The descriptors to be added.</param>
        /// <returns>The respective undoable action.</returns>
        public AddCoordinateSystemDescriptorsAction GetUndoableActionAddCoordinateSystems(List<CoordinateSystemDescriptor> descriptors)
        {
            // Both actions get the same remove and add delegates, so one action's undo is the
            // other's do.
            return new AddCoordinateSystemDescriptorsAction(this.RemoveDescriptorsAndTriggerObservables, AddCoordinateSystemDescriptors, descriptors);
        }

        /// <summary>
        /// Gets an undoable action for an <see cref="DeleteCoordinateSystemDescriptorsAction"/>.
        /// </summary>
        /// <param name="descriptors">The descriptors to be deleted.</param>
        /// <returns>The respective undoable action.</returns>
        public DeleteCoordinateSystemDescriptorsAction GetUndoableActionDeleteCoordinateSystems(List<CoordinateSystemDescriptor> descriptors)
        {
            return new DeleteCoordinateSystemDescriptorsAction(this.RemoveDescriptorsAndTriggerObservables, AddCoordinateSystemDescriptors, descriptors);
        }

        private bool addCoordinateSystemDescriptor(CoordinateSystemDescriptor newDescriptor) {
            // Identity, not equality, decides duplicates, so adding the same instance twice does
            // nothing and raises no event.
            if (this.coordinateSystemDescriptors.Any(item => ReferenceEquals(item, newDescriptor))) {
                return false;
            }
            
            // Unlike the replace and rename paths, this comparison does not trim, so "Cartesian "
            // and "Cartesian" both pass.
            if (this.coordinateSystemDescriptors.Any(item => item.Name.Equals(newDescriptor.Name, StringComparison.CurrentCultureIgnoreCase))) {
                newDescriptor.Name = this.getUniqueCoordSystemName(newDescriptor.Name);
            }

            this.coordinateSystemDescriptors.Add(newDescriptor);
            newDescriptor.NameChanged += this.onCoordSystemNameChanged;
            return true;
        }

        private bool tryRemoveCoordinateSystemDescriptor(CoordinateSystemDescriptor descriptor, Dictionary<CoordinateSystemDescriptor, List<IMeasurablePoint>> assignedCoordSystems) {
            // Checked before the usage test and per call, so removing every descriptor in a batch
            // stops once one remains. The last one is kept whatever the order.
            if (this.coordinateSystemDescriptors.Count < 2) { // deletion of last desciptor is not allowed
                return false;
            }

            // Assignment counts only if the point list is non-empty. A descriptor mapped to an
            // empty list can still be removed.
            if (assignedCoordSystems.ContainsKey(descriptor) && assignedCoordSystems[descriptor].Any()) { // check for usage
                var namenList = string.Empty;
                var counter = 0;
                foreach (var measurablePoint in assignedCoordSystems[descriptor]) {
                    namenList += "\n" + measurablePoint.GetDisplayName();
                    ++counter;
                    // The counter is checked after appending, so six names are listed before the
                    // ellipsis.
                    if (counter > 5) { // not too many lines
                        namenList += "\n ...";
                        break;
                    }
                }

                userLogger.Warn(string.Format(MeasurementPointLibrary_Strings.Descr_UserLogger_DeletionCoordSysDenied, descriptor.Name, namenList));
                return false;
            }

            descriptor.NameChanged -= this.onCoordSystemNameChanged;
            this.coordinateSystemDescriptors.Remove(descriptor);
            return true;
        }

        private string getUniqueCoordSystemName(string systemName) {
            var newCounter = 1;
            var baseName = systemName;
            // Strips trailing digits before numbering, so "Cartesian 1" gives base "Cartesian" and
            // becomes "Cartesian 2" rather than "Cartesian 1 1". A name made only of digits leaves
            // an empty base, so the result is " 1".
            while (baseName.Length > 0 && char.IsNumber(baseName.Last())) {
                baseName = baseName.Remove(baseName.Length - 1);
            }

            baseName = baseName.Trim();
            var newName = $"{baseName} {newCounter}";
            // The counter rises until no current descriptor matches case-insensitively, so with
            // "Spherical 1" and "Spherical 2" present the result is "Spherical 3". The input name
            // itself needs no special handling because the lookup skips nothing.
            while (this.CoordinateSystemDescriptors.Any(system => system.Name.Equals(newName, StringComparison.CurrentCultureIgnoreCase))) {
                newName = $"{baseName} {++newCounter}";
            }

            return newName;
        }

        private void onCoordSystemNameChanged(object sender, EventArgs eventArgs) {
            if (!(sender is CoordinateSystemDescriptor system)) {
                return;
            }

            // Renaming here raises NameChanged again and re-enters this handler. The second pass
            // finds the new name unique and stops, so the recursion ends after one step.
            if (this.CoordinateSystemDescriptors.Any(item => item.Name.Trim().Equals(system.Name.Trim(), StringComparison.CurrentCultureIgnoreCase) && !ReferenceEquals(item, system))) {
                system.Name = this.getUniqueCoordSystemName(system.Name);
            }
        }
    }
}
