/*
 * Chooses the painter for each 3D data source: a skeleton editor gets its own painter, and every
 * other source, including null, is passed on to the shared default factory.
 */
using NorleZo.ArtemiSuite.MeasurementPointLibrary.Painters;
using NorleZo.SlimDx.Controls;
using NorleZo.ThreeDModel;
using NorleZo.ThreeDModel.SDK.UI;

namespace NorleZo.ArtemiSuite.MeasurementPointLibrary.Models
{
    public sealed class MeasurementPointLibraryGraphicPainterFactory : IThreeDGraphicPainterFactory
    {
        public ThreeDGraphicPainter Create(IThreeDDataSource threeDDataSource, IThreeDDataConfig threeDDataConfig, RoomManager roomManager, object drawLock)
        {
            switch (threeDDataSource)
            {
                case SkeletonEditor skeletonEditor:
                    // The config is cast with as, so a config of any other type reaches the
                    // painter as null.
                    return new ThreeDSkeletonEditorPainter(skeletonEditor, threeDDataConfig as SkeletonEditorConfig, roomManager, drawLock);

                default:
                    return ThreeDGraphicPainterFactory.Create(threeDDataSource, threeDDataConfig, roomManager, drawLock);
            }
        }
    }
}
