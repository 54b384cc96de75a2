/*
 * Checks the measurement-group manager: adding and deleting with undo and redo, refusing to delete
 * groups that still hold points, making clashing names unique, and merging imported or
 * model-derived groups into the current ones. The manager learns which points belong to which
 * group through a lambda that regroups the test's point list on every call, so points created by
 * pointIn are seen at once. Groups reach points as Group attributes in each point's attribute
 * storage.
 */
using System.Collections.Generic;
using System.Linq;
using NorleZo.ApplicationFramework.Undo;
using NorleZo.ArtemiSuite.MeasurementPointLibrary.Models;
using NorleZo.MeasuringSetup.Sensors;
using NorleZo.ThreeDModel.SDK;
using NorleZo.ThreeDModel.UI;
using Xunit;

namespace NorleZo.ArtemiSuite.MeasurementPointLibrary.Tests
{
    public class MeasGroupManagerTests
    {
        private readonly List<MeasurablePoint> points = new List<MeasurablePoint>();
        private readonly UndoService undoService = new UndoService();
        private readonly MeasGroupManager manager;

        public MeasGroupManagerTests()
        {
            // The manager reads the group assignment of the points as the editor hands it over.
            manager = new MeasGroupManager(
                () => points.Where(point => point.HasGroup()).GroupBy(point => point.GetGroup()).ToDictionary(group => group.Key, group => group.ToList()),
                undoService);
        }

        [Fact]
        public void AddedGroupIsUndoneAndRedone()
        {
            var group = new MeasGroup(manager.GetUniqueGroupName("Group"));

            // The undo action for adding is created before the group is added.
            undoService.AddAction(manager.GetUndoableActionAddMeasGroup(new List<MeasGroup> { group }));
            manager.AddMeasGroup(group);
            undoService.Undo();
            // Undo must take the group out again, leaving none.
            Assert.Empty(manager.MeasGroups);

            undoService.Redo();
            // Redo brings back the very same instance.
            Assert.Same(group, manager.MeasGroups.Single());
        }

        [Fact]
        public void DeletedGroupIsUndoneAndRedone()
        {
            var group = new MeasGroup("Group");
            manager.AddMeasGroup(group);

            // A group without points can be removed, so the call reports true. Here the delete
            // action is registered after the removal.
            Assert.True(manager.TryRemoveGroups(new[] { group }));
            undoService.AddAction(manager.GetUndoableActionDeleteMeasGroup(new List<MeasGroup> { group }));
            undoService.Undo();
            Assert.Same(group, manager.MeasGroups.Single());

            undoService.Redo();
            Assert.Empty(manager.MeasGroups);
        }

        [Fact]
        public void GroupWithPointsIsKeptUnlessRemovalIsForced()
        {
            var group = new MeasGroup("Door");
            manager.AddMeasGroup(group);
            MeasurablePoint point = pointIn(group);

            // The point puts the group in use, so this removal refuses and keeps it.
            Assert.False(manager.TryRemoveGroups(new[] { group }));
            Assert.Contains(group, manager.MeasGroups);

            // The forced removal drops the group and clears the group attribute of its point.
            manager.RemoveGroups(new[] { group });
            Assert.Empty(manager.MeasGroups);
            Assert.False(point.HasGroup());
        }

        [Fact]
        public void ClashingNamesAreMadeUnique()
        {
            manager.AddMeasGroup(new MeasGroup("Door2"));
            manager.AddMeasGroup(new MeasGroup("Door 1"));
            var clash = new MeasGroup("door2");

            // "door2" clashes with "Door2" regardless of case and is expected to become "door 2",
            // keeping its own lower case, while "Door 1" is already taken.
            manager.AddMeasGroup(clash);

            Assert.Equal("door 2", clash.Name);
            // A name without a clash comes back unchanged.
            Assert.Equal("Window", manager.GetUniqueGroupName("Window"));
        }

        [Fact]
        public void RenamedGroupIsNotComparedWithItself()
        {
            var group = new MeasGroup("Group");
            manager.AddMeasGroup(group);
            manager.AddMeasGroup(new MeasGroup("Door"));

            // The group's own name must not count as a clash, so "GROUP" stays as given. "door"
            // clashes with the other group "Door" and becomes "door 1".
            Assert.Equal("GROUP", MeasGroupManager.GetUniqueName(group, "GROUP"));
            Assert.Equal("door 1", MeasGroupManager.GetUniqueName(group, "door"));
        }

        [Fact]
        public void ImportedGroupsAreMergedIntoLinkedOnesAndReplaceUnlinkedOnes()
        {
            // The second argument links a group to a model part, so "Wing" is linked while door
            // and roof are not.
            var linked = new MeasGroup("Wing", "Wing");
            var door = new MeasGroup("Door");
            var roof = new MeasGroup("Roof");
            manager.ReplaceMeasGroups(new[] { linked, door, roof });
            // The imported group has another name but the same link as the existing "Wing" group.
            MeasurablePoint intoWing = pointIn(new MeasGroup("Wing imported", "Wing"));
            // This group has the same name as the existing unlinked "Door", but it is linked to a
            // part named "Engine".
            MeasurablePoint intoDoor = pointIn(new MeasGroup("Door", "Engine"));
            // This point still refers to the old door, to see whether it follows the replacement.
            MeasurablePoint keptOnDoor = pointIn(door);

            manager.ImportAndReplaceGroups(new[] { intoWing, intoDoor });

            // Matching by link puts the imported point into the existing linked instance.
            Assert.Same(linked, intoWing.GetGroup());
            // The imported "Door" replaces the old one and loses its link, and the point left on
            // the old door moves to the new one.
            var newDoor = (MeasGroup)intoDoor.GetGroup();
            Assert.Null(newDoor.LinkedModelPart);
            Assert.Same(newDoor, keptOnDoor.GetGroup());
            // Roof, which nothing imported touches, stays, and the old door is gone.
            Assert.Equal(new[] { linked, roof, newDoor }.ToHashSet(), manager.MeasGroups.ToHashSet());
        }

        [Fact]
        public void ModelGroupsFollowTheModelParts()
        {
            var door = new MeasGroup("Door");
            var kept = new MeasGroup("Wing", "Wing");
            var dropped = new MeasGroup("Tail", "Tail");
            manager.ReplaceMeasGroups(new[] { door, kept, dropped });
            MeasurablePoint onTail = pointIn(dropped);

            // The tree holds the parts "Wing" and "Nose", so "Tail" no longer has a part.
            manager.ImportAndReplaceModelGroups(tree("Wing", "Nose"));

            // The unlinked group is untouched and a linked group whose part still exists is kept.
            // The group whose part is gone is dropped and its point loses its group. A new group
            // named and linked after "Nose" appears.
            Assert.Contains(door, manager.MeasGroups);
            Assert.Contains(kept, manager.MeasGroups);
            Assert.DoesNotContain(dropped, manager.MeasGroups);
            Assert.False(onTail.HasGroup());
            Assert.Contains(manager.MeasGroups, group => group.LinkedModelPart == "Nose" && group.Name == "Nose");
        }

        private MeasurablePoint pointIn(MeasGroup group)
        {
            var point = new MeasurablePoint();
            // HasGroup and GetGroup read this stored attribute. Adding the point to the list lets
            // the manager's lambda see it.
            point.AttributeStorage.SetAttribute(new Group(group));
            points.Add(point);
            return point;
        }

        private static ModelTreeItem tree(params string[] partNames)
        {
            var root = new ModelTreeItem("Model", "0");
            for (int index = 0; index < partNames.Length; index++)
            {
                // Each part gets an id counting from 1, one point at z equal to its index, and no
                // triangles.
                root.Host(new ModelStructureItem(new ModelStructure(index + 1, partNames[index], new[] { new ModelPoint(0, 0, index) }, new ModelTriangle[0])));
            }

            return root;
        }
    }
}
