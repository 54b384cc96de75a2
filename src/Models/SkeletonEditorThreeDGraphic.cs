/*
 * Builds the 3D graphic that shows a skeleton editor on top of an optional 3D model. The
 * constructor registers the editor as the measurement data source and sets up room, interaction,
 * painter and visibility managers; setting ThreeDModel later adds or replaces the model source.
 * The data source registry builds each source's default config through createDefaultConfig, and
 * the skeleton editor config built there follows the model and draw mode published by this
 * instance. Clone shares some managers and copies others, which is why Dispose treats clones
 * differently.
 */
using NorleZo.SlimDx.Controls;
using NorleZo.ThreeDModel;
using NorleZo.ThreeDModel.SDK;
using NorleZo.ThreeDModel.SDK.UI;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using System.Reactive.Subjects;

namespace NorleZo.ArtemiSuite.MeasurementPointLibrary.Models
{
    internal sealed class SkeletonEditorThreeDGraphic : IThreeDGraphic, IRoomManagerProvider, IContextMenuActionsProvider, IThreeDDataSourcesProvider, IInteractionsProvider
    {
        private readonly ThreeDDataSources dataSources;
        private readonly RoomManager roomManager;
        private readonly InteractionManager interactionManager;
        private readonly IThreeDGraphicPainterFactory painterFactory;
        private readonly VisibilityManager visibilityManager;
        /// <summary>
        /// modelConfig and threeDModel publish the current model and its config; both stay null
        /// until a model is set.
        /// </summary>
        private readonly BehaviorSubject<ThreeDModelConfig> modelConfig = new BehaviorSubject<ThreeDModelConfig>(null);
        private readonly BehaviorSubject<ThreeDModel.ThreeDModel> threeDModel = new BehaviorSubject<ThreeDModel.ThreeDModel>(null);
        private readonly List<ContextMenuAction> contextMenuActions = new List<ContextMenuAction>();
        private readonly bool isClone;

        public SkeletonEditorThreeDGraphic(SkeletonEditor skeletonEditor)
        {
            // The two callbacks let the registry check and build configs for the only two source
            // types this graphic supports.
            dataSources = new ThreeDDataSources(isDataConfigValid, createDefaultConfig);
            dataSources.Set(ThreeDDataSourceType.RegularMeasurement, skeletonEditor);

            roomManager = new RoomManager();

            interactionManager = new InteractionManager();
            interactionManager.EnableInteraction(Interaction.Highlight);
            interactionManager.EnableInteraction(Interaction.Select);
            interactionManager.EnableInteraction(Interaction.Hover);

            painterFactory = new MeasurementPointLibraryGraphicPainterFactory();

            visibilityManager = new VisibilityManager();
        }

        /// <summary>
        /// Copy constructor for Clone. Shared members belong to the original graphic, so only the
        /// original disposes them.
        /// </summary>
        private SkeletonEditorThreeDGraphic(SkeletonEditorThreeDGraphic threeDGraphic)
        {
            isClone = true;
            // Because dataSources is shared, configs it builds still come from the original's
            // callbacks and observe the original's model subjects, not this copy's.
            dataSources = threeDGraphic.dataSources;
            // Room and visibility managers are copied, while data sources, interactions and the
            // painter factory are the same objects as the original's.
            roomManager = threeDGraphic.roomManager.Clone();
            interactionManager = threeDGraphic.interactionManager;
            painterFactory = threeDGraphic.painterFactory;
            visibilityManager = threeDGraphic.visibilityManager.Clone();
            contextMenuActions.AddRange(threeDGraphic.contextMenuActions);
            modelConfig.OnNext(threeDGraphic.modelConfig.Value);
            threeDModel.OnNext(threeDGraphic.threeDModel.Value);
        }

        public void Dispose()
        {
            // Each clone holds its own cloned room manager, so it is always disposed here.
            roomManager.Dispose();
            if (!isClone)
            {
                interactionManager.Dispose();
            }
        }

        public RoomManager RoomManager => roomManager;

        public InteractionManager Interactions => interactionManager;

        public ThreeDDataSources DataSources => dataSources;

        IThreeDGraphicPainterFactory IThreeDGraphic.PainterFactory => painterFactory;

        IEnumerable<ContextMenuAction> IContextMenuActionsProvider.ContextMenuActions => contextMenuActions;
        VisibilityManager IThreeDGraphic.VisibilityManager => visibilityManager;

        public IThreeDGraphic Clone()
        {
            return new SkeletonEditorThreeDGraphic(this);
        }

        public ThreeDModel.ThreeDModel ThreeDModel
        {
            set
            {
                threeDModel.OnNext(value);
                // The config is published before dataSources.Set reads modelConfig.Value, so the
                // model is registered with its new config; a null model gets a null config.
                modelConfig.OnNext(value != null ? ThreeDModelConfig.Default : null);
                roomManager.Reset(true, true, true);
                dataSources.Set(ThreeDDataSourceType.ThreeDModel, value, modelConfig.Value);
            }
        }

        private static bool isDataConfigValid(IThreeDDataSource dataSource, IThreeDDataConfig dataConfig)
        {
            if (dataSource is ThreeDModel.ThreeDModel)
            {
                return dataConfig is ThreeDModelConfig;
            }

            if (dataSource is SkeletonEditor)
            {
                return dataConfig is SkeletonEditorConfig;
            }

            // Any other source type is rejected with an exception.
            throw new ArgumentOutOfRangeException();
        }

        private IThreeDDataConfig createDefaultConfig(IThreeDDataSource dataSource)
        {
            if (dataSource is ThreeDModel.ThreeDModel)
            {
                return ThreeDModelConfig.Default;
            }

            if (dataSource is SkeletonEditor)
            {
                // Draw mode follows whichever model config is current: null configs are skipped,
                // and Switch drops the previous config's draw mode stream when a new config
                // arrives.
                var drawModeObservable = modelConfig.AsObservable()
                    .Where(c => c != null)
                    .Select(c => c.DrawModeObservable)
                    .Switch();

                return new SkeletonEditorConfig(threeDModel.AsObservable(), drawModeObservable);
            }

            throw new ArgumentOutOfRangeException();
        }
    }
}
