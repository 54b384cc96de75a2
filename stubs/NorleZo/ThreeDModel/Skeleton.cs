// Stand-in for the host's 3D model library (NorleZo.ThreeDModel): the measurement skeleton and the
// model helpers. Not the real library.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Media.Media3D;
using NorleZo.MeasuringSetup.Sensors;
using NorleZo.ThreeDModel.UI;

namespace NorleZo.ThreeDModel
{
    /// <summary>
    /// Measurement points with positions and the lines between them.
    /// </summary>
    public sealed class ThreeDSkeleton : IThreeDDataSource
    {
        public ThreeDSkeleton(IEnumerable<IMeasurablePoint> points, IEnumerable<(IMeasurablePoint, IMeasurablePoint)> lines)
        {
            MeasurablePoints = points.ToList();
            Lines = lines.ToList();
        }

        public IEnumerable<IMeasurablePoint> MeasurablePoints { get; }

        public IEnumerable<(IMeasurablePoint, IMeasurablePoint)> Lines { get; }

        /// <summary>
        /// The measurement points and lines of a model; null when it has none.
        /// </summary>
        public static ThreeDSkeleton ExtractFromThreeDModel(ThreeDModel model) => throw new NotImplementedException();

        /// <summary>
        /// Gives the points sensor directions from the model surface nearest to them.
        /// </summary>
        public void SetSensorDirections(ThreeDModel model) => throw new NotImplementedException();
    }

    public static class StaticHelper
    {
        /// <summary>
        /// The tree without empty branches and without inner nodes that only pass on one child.
        /// </summary>
        public static ModelTreeItem RemoveRedundantTreeItems(ModelTreeItem rootItem) => throw new NotImplementedException();

        /// <summary>
        /// A copy of the tree with only the visible structures and the nodes above them.
        /// </summary>
        public static ModelTreeItem CreateTreeWithOnlyVisibleDataBranches(ModelTreeItem rootItem, bool keepRoot) => throw new NotImplementedException();

        /// <summary>
        /// Sensor directions from the surface normals at a point: the normal and two directions
        /// perpendicular to it, or X, Y and Z without a normal.
        /// </summary>
        public static IEnumerable<Vector3D> CreateSensorDirections(IEnumerable<Vector3D> surfaceNormals) => throw new NotImplementedException();
    }

    public static class VolumeExtensions
    {
        /// <summary>The minimum and maximum corner of the bounding box; zero vectors when empty.</summary>
        public static Tuple<Vector3D, Vector3D> GetVolume(this IEnumerable<Vector3D> positions) => throw new NotImplementedException();

        /// <summary>The minimum and maximum corner of the bounding box of the tree's points.</summary>
        public static Tuple<Vector3D, Vector3D> GetVolume(this ModelTreeItem rootItem) => throw new NotImplementedException();
    }
}

namespace NorleZo.ThreeDModel.Properties
{
    public static class ThreeDModel_Strings
    {
        public static string Label_VisibilityHeader3DModel => "3D Model";

        public static string Label_VisibilityHeaderOther => "Other";
    }
}
