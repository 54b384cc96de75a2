using System.Collections.Generic;
using System.Linq;
using NorleZo.ApplicationFramework.Undo;
using NorleZo.ArtemiSuite.MeasurementPointLibrary.Models;
using NorleZo.MeasuringSetup.Sensors;
using Xunit;

namespace NorleZo.ArtemiSuite.MeasurementPointLibrary.Tests
{
    public class MeasGroupManagerTests
    {
        [Fact]
        public void AddedGroupIsUndoneAndRedone()
        {
            var undoService = new UndoService();
            var manager = new MeasGroupManager(() => new Dictionary<IMeasGroup, List<MeasurablePoint>>(), undoService);
            var group = new MeasGroup(manager.GetUniqueGroupName("Group"));

            undoService.AddAction(manager.GetUndoableActionAddMeasGroup(new List<MeasGroup> { group }));
            manager.AddMeasGroup(group);
            undoService.Undo();
            Assert.Empty(manager.MeasGroups);

            undoService.Redo();
            Assert.Same(group, manager.MeasGroups.Single());
            manager.Dispose();
        }
    }
}
