// Stand-in for the host's 3D model library (NorleZo.ThreeDModel): the measurement skeleton and the
// model helpers. Not the real library.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows.Media.Media3D;
using NorleZo.MeasuringSetup.Sensors;
using NorleZo.ThreeDModel.SDK;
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
        /// The measurement points and lines of a model: one point per measurement node, numbered
        /// and named after the node and grouped by its structure; null when the model has no
        /// nodes.
        /// </summary>
        public static ThreeDSkeleton ExtractFromThreeDModel(ThreeDModel model)
        {
            var points = new List<IMeasurablePoint>();
            var lines = new List<(IMeasurablePoint, IMeasurablePoint)>();
            foreach (ModelStructure structure in model.RootItem.GetModelStructures())
            {
                if (structure.Nodes.Count == 0)
                {
                    continue;
                }

                var group = new MeasGroup(structure.Name, structure.Name);
                var pointsByIndex = new Dictionary<int, MeasurablePoint>();
                foreach (ModelNode node in structure.Nodes)
                {
                    ModelPoint modelPoint = structure.ModelPoints[node.PointIndex];
                    var point = new MeasurablePoint();
                    point.AttributeStorage.SetAttribute(new Number(node.Label));
                    point.AttributeStorage.SetAttribute(new Name(node.Name ?? node.Label.ToString(CultureInfo.InvariantCulture)));
                    point.AttributeStorage.SetAttribute(new Position(modelPoint.X, modelPoint.Y, modelPoint.Z));
                    point.AttributeStorage.SetAttribute(new Group(group));
                    pointsByIndex[node.PointIndex] = point;
                    points.Add(point);
                }

                foreach ((int first, int second) in structure.Lines)
                {
                    if (pointsByIndex.TryGetValue(first, out MeasurablePoint start) && pointsByIndex.TryGetValue(second, out MeasurablePoint end))
                    {
                        lines.Add((start, end));
                    }
                }
            }

            return points.Count == 0 ? null : new ThreeDSkeleton(points, lines);
        }

        /// <summary>
        /// Gives each positioned point sensor directions from the normals of the model triangle
        /// nearest to it (X, Y and Z when the model has no triangles).
        /// </summary>
        public void SetSensorDirections(ThreeDModel model)
        {
            List<ModelStructure> structures = model.RootItem.GetModelStructures().ToList();
            foreach (IMeasurablePoint point in MeasurablePoints.Where(point => point.HasPosition()))
            {
                Vector3D position = point.GetPosition();
                var normals = new List<Vector3D>();
                double nearest = double.MaxValue;
                foreach (ModelStructure structure in structures)
                {
                    foreach (ModelTriangle triangle in structure.ModelTriangles)
                    {
                        double distance = distanceToTriangle(position, structure.ModelPoints[triangle.PointIndices[0]].Position,
                            structure.ModelPoints[triangle.PointIndices[1]].Position, structure.ModelPoints[triangle.PointIndices[2]].Position);
                        if (distance < nearest - 1e-9)
                        {
                            nearest = distance;
                            normals.Clear();
                        }

                        if (distance <= nearest + 1e-9)
                        {
                            normals.Add(triangle.Normal);
                        }
                    }
                }

                point.AttributeStorage.SetAttribute(new SensorDirections(StaticHelper.CreateSensorDirections(normals)));
            }
        }

        /// <summary>
        /// The distance from a point to a triangle: to the closest point of the triangle
        /// (Ericson, Real-Time Collision Detection, 5.1.5).
        /// </summary>
        private static double distanceToTriangle(Vector3D p, Vector3D a, Vector3D b, Vector3D c)
        {
            Vector3D ab = b - a;
            Vector3D ac = c - a;
            Vector3D ap = p - a;
            double d1 = Vector3D.DotProduct(ab, ap);
            double d2 = Vector3D.DotProduct(ac, ap);
            if (d1 <= 0 && d2 <= 0)
            {
                return ap.Length;
            }

            Vector3D bp = p - b;
            double d3 = Vector3D.DotProduct(ab, bp);
            double d4 = Vector3D.DotProduct(ac, bp);
            if (d3 >= 0 && d4 <= d3)
            {
                return bp.Length;
            }

            double vc = d1 * d4 - d3 * d2;
            if (vc <= 0 && d1 >= 0 && d3 <= 0)
            {
                return (p - (a + d1 / (d1 - d3) * ab)).Length;
            }

            Vector3D cp = p - c;
            double d5 = Vector3D.DotProduct(ab, cp);
            double d6 = Vector3D.DotProduct(ac, cp);
            if (d6 >= 0 && d5 <= d6)
            {
                return cp.Length;
            }

            double vb = d5 * d2 - d1 * d6;
            if (vb <= 0 && d2 >= 0 && d6 <= 0)
            {
                return (p - (a + d2 / (d2 - d6) * ac)).Length;
            }

            double va = d3 * d6 - d5 * d4;
            if (va <= 0 && d4 - d3 >= 0 && d5 - d6 >= 0)
            {
                return (p - (b + (d4 - d3) / (d4 - d3 + d5 - d6) * (c - b))).Length;
            }

            double denominator = 1 / (va + vb + vc);
            return (p - (a + ab * (vb * denominator) + ac * (vc * denominator))).Length;
        }
    }

    /// <summary>
    /// Helpers for model trees and sensor directions.
    /// </summary>
    public static class StaticHelper
    {
        /// <summary>
        /// Removes the branches that hold no structure from the tree and returns its root.
        /// </summary>
        public static ModelTreeItem RemoveRedundantTreeItems(ModelTreeItem rootItem)
        {
            foreach (ModelTreeItem child in rootItem.GetChildren().OfType<ModelTreeItem>().ToList())
            {
                if (!child.GetModelStructureItems().Any())
                {
                    rootItem.RemoveChild(child);
                }
                else
                {
                    RemoveRedundantTreeItems(child);
                }
            }

            return rootItem;
        }

        /// <summary>
        /// A copy of the tree with only the visible structure items and the items above them. The
        /// copies keep name, ID and display name; structure items refer to the same structures.
        /// With keepRoot the root is copied even when nothing below it is visible, else null is
        /// returned then.
        /// </summary>
        public static ModelTreeItem CreateTreeWithOnlyVisibleDataBranches(ModelTreeItem rootItem, bool keepRoot)
        {
            ModelTreeItem copy = copyVisible(rootItem);
            if (copy == null && keepRoot)
            {
                copy = new ModelTreeItem(rootItem.Name, rootItem.ID) { DisplayName = rootItem.DisplayName };
            }

            return copy;
        }

        /// <summary>
        /// Sensor directions from the surface normals at a point: the normalized mean normal and
        /// two unit directions perpendicular to it, or X, Y and Z without a normal.
        /// </summary>
        public static IEnumerable<Vector3D> CreateSensorDirections(IEnumerable<Vector3D> surfaceNormals)
        {
            var normal = new Vector3D();
            foreach (Vector3D surfaceNormal in surfaceNormals ?? Enumerable.Empty<Vector3D>())
            {
                normal += surfaceNormal;
            }

            if (normal.Length < 1e-12 || double.IsNaN(normal.Length))
            {
                return new[] { new Vector3D(1, 0, 0), new Vector3D(0, 1, 0), new Vector3D(0, 0, 1) };
            }

            normal.Normalize();
            Vector3D axis = Math.Abs(normal.X) < 0.9 ? new Vector3D(1, 0, 0) : new Vector3D(0, 1, 0);
            Vector3D first = Vector3D.CrossProduct(normal, axis);
            first.Normalize();
            return new[] { normal, first, Vector3D.CrossProduct(normal, first) };
        }

        private static ModelTreeItem copyVisible(ModelTreeItem item)
        {
            if (!item.IsVisible)
            {
                return null;
            }

            List<ModelTreeItem> children = item.GetChildren().OfType<ModelTreeItem>().Select(copyVisible).Where(child => child != null).ToList();
            ModelTreeItem copy;
            if (item is ModelStructureItem structureItem)
            {
                copy = new ModelStructureItem(structureItem.ModelStructure);
            }
            else if (children.Count > 0)
            {
                copy = new ModelTreeItem(item.Name, item.ID);
            }
            else
            {
                return null;
            }

            copy.DisplayName = item.DisplayName;
            children.ForEach(copy.Host);
            return copy;
        }
    }

    /// <summary>
    /// Bounding boxes of positions and of model trees.
    /// </summary>
    public static class VolumeExtensions
    {
        /// <summary>The minimum and maximum corner of the bounding box; zero vectors when empty.</summary>
        public static Tuple<Vector3D, Vector3D> GetVolume(this IEnumerable<Vector3D> positions)
            => getVolume(positions.Select(position => (position.X, position.Y, position.Z)));

        /// <summary>The minimum and maximum corner of the bounding box of the tree's points.</summary>
        public static Tuple<Vector3D, Vector3D> GetVolume(this ModelTreeItem rootItem)
            => getVolume(rootItem.GetModelPoints().Select(point => (point.X, point.Y, point.Z)));

        private static Tuple<Vector3D, Vector3D> getVolume(IEnumerable<(double X, double Y, double Z)> positions)
        {
            double minX = double.MaxValue, minY = double.MaxValue, minZ = double.MaxValue;
            double maxX = double.MinValue, maxY = double.MinValue, maxZ = double.MinValue;
            foreach ((double x, double y, double z) in positions)
            {
                minX = Math.Min(minX, x);
                minY = Math.Min(minY, y);
                minZ = Math.Min(minZ, z);
                maxX = Math.Max(maxX, x);
                maxY = Math.Max(maxY, y);
                maxZ = Math.Max(maxZ, z);
            }

            if (minX > maxX)
            {
                return Tuple.Create(new Vector3D(), new Vector3D());
            }

            return Tuple.Create(new Vector3D(minX, minY, minZ), new Vector3D(maxX, maxY, maxZ));
        }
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
