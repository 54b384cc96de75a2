/*
 * Produces a simplified copy of a 3D model at a target complexity given as a percentage, and
 * publishes it to subscribers. SetOriginalModel or ResetReduction sets both levels back to 100 and
 * publishes null; callers then set TargetComplexityLevel and await Reduce. Each reduction runs on
 * a worker task and also returns an id map, which is kept pointing from the newest reduced model's
 * structure ids back to the original model's ids, even across chained reductions.
 */
using NorleZo.ThreeDModel;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Threading;
using System.Threading.Tasks;

namespace NorleZo.ArtemiSuite.MeasurementPointLibrary.Models
{
    public sealed class ReductionManager
    {
        /// <summary>
        /// Holds the latest reduced model; null means no reduction is applied, and a new subscriber
        /// receives the current value at once.
        /// </summary>
        private readonly BehaviorSubject<ThreeDModel.ThreeDModel> reducedThreeDModel = new BehaviorSubject<ThreeDModel.ThreeDModel>(null);
        private ThreeDModel.ThreeDModel originalModel;
        /// <summary>
        /// Complexity percentage of the model held in reducedThreeDModel; compared with
        /// TargetComplexityLevel to pick the input of the next reduction.
        /// </summary>
        private int currentComplexityLevel = 100;

        public IObservable<ThreeDModel.ThreeDModel> ReducedThreeDModelObservable => reducedThreeDModel.AsObservable();

        public Dictionary<int, int> ReducedStructuresIdWrapper { get; private set; } = new Dictionary<int, int>();

        public void SetOriginalModel(ThreeDModel.ThreeDModel model)
        {
            originalModel = model;
            ResetReduction();
        }

        public void ResetReduction()
        {
            reducedThreeDModel.OnNext(null);
            ReducedStructuresIdWrapper?.Clear();
            TargetComplexityLevel = 100;
            currentComplexityLevel = 100;
        }

        public int TargetComplexityLevel { get; set; }

        public async Task Reduce(CancellationToken cancellationToken)
        {
            if (currentComplexityLevel == TargetComplexityLevel)
            {
                // No reduction has happened, thus no reduction has to be applied.
                return;
            }

            double reductionFactor;
            ThreeDModel.ThreeDModel localThreeDModel;

            cancellationToken.ThrowIfCancellationRequested();

            // Lowering further reuses the reduced model with a relative factor, e.g. current 80
            // and target 40 give 40/80 = 0.5; raising the level, or having no reduced model yet,
            // starts again from the original with target/100, e.g. 60 gives 0.6.
            if (reducedThreeDModel.Value != null && currentComplexityLevel > TargetComplexityLevel)
            {
                localThreeDModel = reducedThreeDModel.Value;
                reductionFactor = (double)TargetComplexityLevel / currentComplexityLevel;
            }
            else
            {
                localThreeDModel = originalModel;
                reductionFactor = TargetComplexityLevel / 100.0;
            }

            var task = Task.Run(() => localThreeDModel.Reduce(reductionFactor, cancellationToken), cancellationToken);

            await task.ConfigureAwait(false);

            if (task.IsFaulted)
            {
                throw new System.Exception(task.Exception?.Message, task.Exception?.InnerException);
            }

            if (task.Result?.Item1 == null)
            {
                throw new Exception("Reduction result is null");
            }

            if (!task.Result.Item1.ContainsModelData)
            {
                throw new System.Exception("Reduction result is empty model");
            }

            onReductionFinished(task.Result, localThreeDModel == originalModel, cancellationToken);
        }

        private void onReductionFinished(Tuple<ThreeDModel.ThreeDModel, Dictionary<int, int>> reductionResult, bool reducedFromOriginal, CancellationToken cancellationToken)
        {
            // Checked before any state changes, so a cancellation at this point also leaves the
            // published model and the current level as they were.
            cancellationToken.ThrowIfCancellationRequested();

            var (reduced, reducedStructuresIdWrapper) = reductionResult;

            // A result reduced from the original already maps to original ids; older id mappings
            // no longer apply. A cancelled or failed run keeps the previous mapping.
            if (reducedFromOriginal)
            {
                ReducedStructuresIdWrapper = reducedStructuresIdWrapper;
            }
            else
            {
                var chainedIdWrapper = new Dictionary<int, int>(); 

                // The returned map goes from ids in the new model to ids in the previous reduced
                // model; looking each value up in the old map composes them, e.g. new 3 to
                // previous 7 and old 7 to original 12 give 3 to 12, so every value must be a key
                // of the old map.
                foreach (var (currentKey, currentValue) in reducedStructuresIdWrapper.Select(x=> (x.Key, x.Value)))
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    var newValue = ReducedStructuresIdWrapper[currentValue];
                    chainedIdWrapper.Add(currentKey, newValue);
                }

                ReducedStructuresIdWrapper = chainedIdWrapper;
            }

            // The map is replaced before the model is published, so subscribers reacting to the
            // new model read the matching map, and the level is updated only after both.
            reducedThreeDModel.OnNext(reduced);
            currentComplexityLevel = TargetComplexityLevel;
        }
    }
}
