/*
 * Checks that the reduction manager shrinks a model to a target level, that a run can be
 * cancelled, and that reduced structure ids map back to the original ones. The original model is
 * two flat 30 x 30 grids, 1800 points in all. The reduced model is caught from the observable
 * after each run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using NorleZo.ArtemiSuite.MeasurementPointLibrary.Models;
using NorleZo.ThreeDModel.SDK;
using Xunit;

namespace NorleZo.ArtemiSuite.MeasurementPointLibrary.Tests
{
    public class ReductionManagerTests
    {
        [Fact]
        public async Task ReducesStepByStepAndChainsTheIdMap()
        {
            // The second grid is offset by 50 in x, beyond the first one's width of 29, so the two
            // never overlap.
            ThreeDModel.ThreeDModel original = ThreeDModel.ThreeDModel.Create(new[] { grid(1, "left", 0), grid(2, "right", 50) }, "model");
            var manager = new ReductionManager();
            ThreeDModel.ThreeDModel reduced = null;
            using IDisposable subscription = manager.ReducedThreeDModelObservable.Subscribe(model => reduced = model);
            manager.SetOriginalModel(original);

            manager.TargetComplexityLevel = 50;
            // Level 50 is expected to leave 600 to 1000 of the 1800 points, around the 900 that
            // half would be.
            await manager.Reduce(CancellationToken.None);
            int halfCount = reduced.RootItem.GetModelPoints().Count();
            manager.TargetComplexityLevel = 80;
            using (var cancellation = new CancellationTokenSource())
            {
                // Raising the level starts over from the original; this run is cancelled.
                Task raising = manager.Reduce(cancellation.Token);
                cancellation.Cancel();
                // The run is cancelled right after it starts and must end with a cancellation
                // exception.
                await Assert.ThrowsAnyAsync<OperationCanceledException>(() => raising);
            }

            manager.TargetComplexityLevel = 20;
            // Level 20 runs after the cancelled one and is expected to leave 200 to 450 points,
            // around the 360 that a fifth would be.
            await manager.Reduce(CancellationToken.None);

            Assert.InRange(halfCount, 600, 1000);
            Assert.InRange(reduced.RootItem.GetModelPoints().Count(), 200, 450);
            Dictionary<int, ModelStructure> originals = original.RootItem.GetModelStructures().ToDictionary(structure => structure.ID);
            Assert.All(reduced.RootItem.GetModelStructures(), structure =>
                Assert.Equal(structure.Name, originals[manager.ReducedStructuresIdWrapper[structure.ID]].Name));
            Assert.Equal(2, manager.ReducedStructuresIdWrapper.Count);
        }

        /// <summary>A flat square mesh of 30 x 30 points.</summary>
        private static ModelStructure grid(int id, string name, double offset)
        {
            const int size = 30;
            var points = new List<ModelPoint>();
            var triangles = new List<ModelTriangle>();
            for (int row = 0; row < size; row++)
            {
                for (int column = 0; column < size; column++)
                {
                    // Points are stored row by row, so the point at row r, column c has index r *
                    // 30 + c.
                    points.Add(new ModelPoint(offset + column, row, 0));
                    if (row > 0 && column > 0)
                    {
                        // Corner is the point at this row and column, and with its left neighbour
                        // and the two points above, it closes one square cell. For row 1, column
                        // 1, corner is 31 and the triangles are (0, 1, 31) and (0, 31, 30), giving
                        // 29 x 29 cells and 1682 triangles per grid.
                        int corner = row * size + column;
                        triangles.Add(new ModelTriangle(corner - size - 1, corner - size, corner, 0, 0, 1));
                        triangles.Add(new ModelTriangle(corner - size - 1, corner, corner - 1, 0, 0, 1));
                    }
                }
            }

            return new ModelStructure(id, name, points, triangles);
        }
    }
}
