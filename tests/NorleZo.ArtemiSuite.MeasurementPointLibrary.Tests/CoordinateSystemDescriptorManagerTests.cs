/*
 * Checks how the coordinate-system descriptor manager guards deletion, keeps names unique,
 * supports undo and redo, and falls back to defaults. Each test works on a fresh manager built
 * over the test's own assignment dictionary and undo service, so changes a test makes to either
 * are visible to the manager. The tests rely on the manager starting with at least two
 * descriptors.
 */
using System.Collections.Generic;
using System.Linq;
using NorleZo.ApplicationFramework.Undo;
using NorleZo.ArtemiSuite.MeasurementPointLibrary.Models;
using NorleZo.Fundamentals.CoordinateSystem;
using NorleZo.MeasuringSetup.Sensors;
using Xunit;

namespace NorleZo.ArtemiSuite.MeasurementPointLibrary.Tests
{
    public class CoordinateSystemDescriptorManagerTests
    {
        private readonly Dictionary<CoordinateSystemDescriptor, List<IMeasurablePoint>> assigned = new Dictionary<CoordinateSystemDescriptor, List<IMeasurablePoint>>();
        private readonly UndoService undoService = new UndoService();
        private readonly CoordinateSystemDescriptorManager manager;

        public CoordinateSystemDescriptorManagerTests()
        {
            // The lambda returns the same dictionary on every call, so points assigned later in a
            // test are seen by the manager.
            manager = new CoordinateSystemDescriptorManager(() => assigned, undoService);
        }

        [Fact]
        public void DescriptorInUseIsNotDeleted()
        {
            CoordinateSystemDescriptor used = manager.CoordinateSystemDescriptors.First();
            CoordinateSystemDescriptor unused = manager.CoordinateSystemDescriptors.Last();
            // Only the first descriptor gets a point, which marks it as in use.
            assigned[used] = new List<IMeasurablePoint> { new MeasurablePoint() };

            // Removing only the used descriptor removes nothing and reports false. Adding the
            // unused one makes the call report true, yet the used one still survives.
            Assert.False(manager.RemoveDescriptorsAndTriggerObservables(new[] { used }));
            Assert.True(manager.RemoveDescriptorsAndTriggerObservables(new[] { used, unused }));

            Assert.Contains(used, manager.CoordinateSystemDescriptors);
            Assert.DoesNotContain(unused, manager.CoordinateSystemDescriptors);
        }

        [Fact]
        public void LastDescriptorIsKept()
        {
            // The call reports true because something was removed, yet one descriptor must remain.
            Assert.True(manager.RemoveDescriptorsAndTriggerObservables(manager.CoordinateSystemDescriptors.ToList()));

            Assert.Single(manager.CoordinateSystemDescriptors);
        }

        [Fact]
        public void AddedDescriptorGetsAUniqueNameAndIsUndoneAndRedone()
        {
            // The new descriptor deliberately reuses the first descriptor's name.
            var descriptor = new CoordinateSystemDescriptor(CoordinateSystemType.Cartesian, manager.CoordinateSystemDescriptors.First().Name);

            // The undo action is built before the descriptor is added.
            undoService.AddAction(manager.GetUndoableActionAddCoordinateSystems(new List<CoordinateSystemDescriptor> { descriptor }));
            manager.AddCoordinateSystemDescriptor(descriptor);
            // Only one descriptor may carry the name the new one has after adding, so the clash
            // must have been resolved on the way in.
            Assert.Equal(1, manager.CoordinateSystemDescriptors.Count(item => item.Name == descriptor.Name));

            undoService.Undo();
            Assert.DoesNotContain(descriptor, manager.CoordinateSystemDescriptors);
            undoService.Redo();
            Assert.Contains(descriptor, manager.CoordinateSystemDescriptors);
        }

        [Fact]
        public void RenameToATakenNameIsMadeUnique()
        {
            List<CoordinateSystemDescriptor> descriptors = manager.CoordinateSystemDescriptors.ToList();

            // The leading space and upper case test that uniqueness ignores surrounding whitespace
            // and case. Setting the name on the object alone must be enough to trigger it.
            descriptors[1].Name = " " + descriptors[0].Name.ToUpperInvariant();

            Assert.Equal(descriptors.Count, manager.CoordinateSystemDescriptors.Select(item => item.Name.Trim().ToUpperInvariant()).Distinct().Count());
        }

        [Fact]
        public void ReplacementByNothingFallsBackToTheDefaults()
        {
            manager.ReplaceCoordinateSystemDescriptors(new CoordinateSystemDescriptor[0]);

            // The types are sorted by their enum values, so the expected array must follow that
            // order.
            Assert.Equal(new[] { CoordinateSystemType.Cartesian, CoordinateSystemType.Cylindrical, CoordinateSystemType.Spherical },
                manager.CoordinateSystemDescriptors.Select(item => item.SystemType).OrderBy(type => type));
        }
    }
}
