// Stand-in for the measurement-point-library core (NorleZo.MeasurementPointLibrary.Models,
// .Properties, .Miscellaneous, .Commands): the library, its file and its strings. Not the real
// library.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;
using NorleZo.Fundamentals.CoordinateSystem;
using NorleZo.MeasuringSetup.Sensors;
using NorleZo.Quantities;
using NorleZo.ThreeDModel;
using NorleZo.ThreeDModel.SDK;
using NorleZo.ThreeDModel.UI;

namespace NorleZo.MeasurementPointLibrary.Models
{
    /// <summary>
    /// Everything a library document holds, as saved and loaded.
    /// </summary>
    public class MeasPointLibrary
    {
        public MeasPointLibrary(
            IEnumerable<IMeasurablePoint> measurablePoints,
            ThreeDModel.ThreeDModel threeDModel,
            ThreeDSkeleton threeDSkeletonModel,
            bool sensorDirectionsEnabled,
            IEnumerable<ICoordinateSystemDescriptor> coordinateSystemDescriptors,
            IEnumerable<IMeasGroup> groups)
        {
            MeasurablePoints = measurablePoints.ToList();
            ThreeDModel = threeDModel;
            ThreeDSkeletonModel = threeDSkeletonModel;
            SensorDirectionsEnabled = sensorDirectionsEnabled;
            CoordinateSystemDescriptors = coordinateSystemDescriptors.ToList();
            Groups = groups.ToList();
        }

        public IEnumerable<IMeasurablePoint> MeasurablePoints { get; }

        public ThreeDModel.ThreeDModel ThreeDModel { get; }

        public ThreeDSkeleton ThreeDSkeletonModel { get; }

        public bool SensorDirectionsEnabled { get; }

        /// <summary>All descriptors of the library, assigned or not.</summary>
        public IEnumerable<ICoordinateSystemDescriptor> CoordinateSystemDescriptors { get; }

        /// <summary>The descriptors the points refer to, each once.</summary>
        public IEnumerable<ICoordinateSystemDescriptor> AssignedCoordinateSystemDescriptors => MeasurablePoints
            .Select(point => point.GetICoordinateSystemDescriptor())
            .Where(descriptor => descriptor != null)
            .Distinct(ReferenceEqualityComparer.Instance)
            .Cast<ICoordinateSystemDescriptor>()
            .ToList();

        /// <summary>The descriptors no point refers to.</summary>
        public IEnumerable<ICoordinateSystemDescriptor> UnassignedCoordinateSystemDescriptors => CoordinateSystemDescriptors
            .Except(AssignedCoordinateSystemDescriptors, ReferenceEqualityComparer.Instance)
            .Cast<ICoordinateSystemDescriptor>()
            .ToList();

        public IEnumerable<IMeasGroup> Groups { get; }
    }

    /// <summary>
    /// Writes a library to its XML file and reads it back: the descriptors, groups and points,
    /// the skeleton's lines as pairs of point indices, the sensor-direction switch, the 3D model
    /// and the metadata (which is not read back).
    /// </summary>
    public static class MeasPointLibrarySerialization
    {
        public static void Serialize(MeasPointLibrary library, string filePath, XElement metaData)
        {
            List<IMeasurablePoint> points = library.MeasurablePoints.ToList();
            List<ICoordinateSystemDescriptor> descriptors = library.CoordinateSystemDescriptors
                .Concat(library.AssignedCoordinateSystemDescriptors)
                .Distinct(ReferenceEqualityComparer.Instance)
                .Cast<ICoordinateSystemDescriptor>()
                .ToList();
            var pointIndices = new Dictionary<IMeasurablePoint, int>(ReferenceEqualityComparer.Instance);
            var pointsElement = new XElement("MeasurablePoints");
            foreach (IMeasurablePoint point in points)
            {
                pointIndices[point] = pointIndices.Count;
                XElement element = point.ToXml(null);
                int descriptorIndex = descriptors.IndexOf(point.GetICoordinateSystemDescriptor());
                if (descriptorIndex >= 0)
                {
                    element.Add(new XAttribute("CoordSys", descriptorIndex));
                }

                pointsElement.Add(element);
            }

            var root = new XElement("MeasPointLibrary",
                new XAttribute("SensorDirectionsEnabled", library.SensorDirectionsEnabled),
                metaData,
                new XElement("CoordSysDescriptors", descriptors.Select(descriptor => descriptor.ToXml())),
                new XElement("Groups", library.Groups.Select(group => group.ToXml())),
                pointsElement);
            if (library.ThreeDSkeletonModel != null)
            {
                root.Add(new XElement("Skeleton", library.ThreeDSkeletonModel.Lines
                    .Where(line => pointIndices.ContainsKey(line.Item1) && pointIndices.ContainsKey(line.Item2))
                    .Select(line => new XElement("Line", new XAttribute("From", pointIndices[line.Item1]), new XAttribute("To", pointIndices[line.Item2])))));
            }

            if (library.ThreeDModel != null)
            {
                root.Add(new XElement("ThreeDModel", treeToXml(library.ThreeDModel.RootItem)));
            }

            root.Save(filePath);
        }

        public static MeasPointLibrary Deserialize(string filePath)
        {
            XElement root = XElement.Load(filePath);
            List<CoordinateSystemDescriptor> descriptors = root.Element("CoordSysDescriptors").Elements().Select(CoordinateSystemDescriptor.FromXml).ToList();
            List<MeasGroup> groups = root.Element("Groups").Elements().Select(MeasGroup.FromXml).ToList();
            var points = new List<MeasurablePoint>();
            foreach (XElement element in root.Element("MeasurablePoints").Elements())
            {
                int? descriptorIndex = (int?)element.Attribute("CoordSys");
                points.Add(MeasurablePoint.FromXml(element, descriptorIndex.HasValue ? descriptors[descriptorIndex.Value] : null, groups, null));
            }

            ThreeDSkeleton skeleton = null;
            XElement skeletonElement = root.Element("Skeleton");
            if (skeletonElement != null && points.Any(point => point.HasPosition()))
            {
                skeleton = new ThreeDSkeleton(
                    points.Where(point => point.HasPosition()),
                    skeletonElement.Elements("Line").Select(line => ((IMeasurablePoint)points[(int)line.Attribute("From")], (IMeasurablePoint)points[(int)line.Attribute("To")])));
            }

            XElement modelElement = root.Element("ThreeDModel")?.Elements("Item").FirstOrDefault();
            return new MeasPointLibrary(
                points,
                modelElement != null ? ThreeDModel.ThreeDModel.Create(treeFromXml(modelElement)) : null,
                skeleton,
                (bool)root.Attribute("SensorDirectionsEnabled"),
                descriptors,
                groups);
        }

        private static XElement treeToXml(ItemBase item)
        {
            var element = new XElement("Item",
                new XAttribute("Name", item.Name ?? string.Empty),
                new XAttribute("ID", item.ID ?? string.Empty),
                new XAttribute("DisplayName", item.DisplayName ?? string.Empty));
            if (item is ModelStructureItem structureItem)
            {
                element.Add(structureToXml(structureItem.ModelStructure));
            }

            element.Add(item.GetChildren().Select(treeToXml));
            return element;
        }

        private static ModelTreeItem treeFromXml(XElement element)
        {
            XElement structureElement = element.Element("Structure");
            ModelTreeItem item = structureElement != null
                ? new ModelStructureItem(structureFromXml(structureElement))
                : new ModelTreeItem((string)element.Attribute("Name"), (string)element.Attribute("ID"));
            item.DisplayName = (string)element.Attribute("DisplayName");
            foreach (XElement child in element.Elements("Item"))
            {
                item.Host(treeFromXml(child));
            }

            return item;
        }

        /// <summary>
        /// A structure as lists of numbers: X Y Z per point; per point the count of its normals
        /// followed by them; three indices and the normal per triangle; two indices per line.
        /// </summary>
        private static XElement structureToXml(ModelStructure structure)
        {
            return new XElement("Structure",
                new XAttribute("ID", structure.ID),
                new XAttribute("Name", structure.Name ?? string.Empty),
                new XElement("Points", numbers(structure.ModelPoints.SelectMany(point => new[] { point.X, point.Y, point.Z }))),
                new XElement("PointNormals", numbers(structure.ModelPoints.SelectMany(point => point.NormalReferences
                    .SelectMany(reference => new[] { reference.X, reference.Y, reference.Z })
                    .Prepend(point.NormalReferences.Count())))),
                new XElement("Triangles", numbers(structure.ModelTriangles.SelectMany(triangle => new double[]
                {
                    triangle.PointIndices[0], triangle.PointIndices[1], triangle.PointIndices[2], triangle.NormalX, triangle.NormalY, triangle.NormalZ,
                }))),
                new XElement("Lines", numbers(structure.Lines.SelectMany(line => new double[] { line.Item1, line.Item2 }))),
                structure.Nodes.Select(node => new XElement("Node",
                    new XAttribute("Label", node.Label),
                    new XAttribute("Point", node.PointIndex),
                    node.Name != null ? new XAttribute("Name", node.Name) : null)));
        }

        private static ModelStructure structureFromXml(XElement element)
        {
            double[] coordinates = numbers(element.Element("Points").Value);
            double[] normals = numbers(element.Element("PointNormals").Value);
            double[] triangles = numbers(element.Element("Triangles").Value);
            double[] lines = numbers(element.Element("Lines").Value);
            var points = new List<ModelPoint>();
            int next = 0;
            for (int index = 0; index < coordinates.Length; index += 3)
            {
                var point = new ModelPoint(coordinates[index], coordinates[index + 1], coordinates[index + 2]);
                int count = (int)normals[next++];
                for (int normal = 0; normal < count; normal++, next += 3)
                {
                    point.AddNormalReference(new NormalReference(normals[next], normals[next + 1], normals[next + 2]));
                }

                points.Add(point);
            }

            var modelTriangles = new List<ModelTriangle>();
            for (int index = 0; index < triangles.Length; index += 6)
            {
                modelTriangles.Add(new ModelTriangle((int)triangles[index], (int)triangles[index + 1], (int)triangles[index + 2], triangles[index + 3], triangles[index + 4], triangles[index + 5]));
            }

            var modelLines = new List<(int, int)>();
            for (int index = 0; index < lines.Length; index += 2)
            {
                modelLines.Add(((int)lines[index], (int)lines[index + 1]));
            }

            return new ModelStructure(
                (int)element.Attribute("ID"),
                (string)element.Attribute("Name"),
                points,
                modelTriangles,
                element.Elements("Node").Select(node => new ModelNode((int)node.Attribute("Label"), (string)node.Attribute("Name"), (int)node.Attribute("Point"))),
                modelLines);
        }

        private static string numbers(IEnumerable<double> values) => string.Join(" ", values.Select(value => value.ToString("R", CultureInfo.InvariantCulture)));

        private static double[] numbers(string text) => text.Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(value => double.Parse(value, CultureInfo.InvariantCulture)).ToArray();
    }
}

namespace NorleZo.MeasurementPointLibrary.Properties
{
    public static class MeasurementPointLibrary_Strings
    {
        public static string Label_CopyIdentifier => "Copy";

        public static string Label_UserLogger_MeasurementPointLibrary => "Measurement Point Library";

        public static string Label_CoordSystem_DefaultName_Cartesian => "Cartesian 1";

        public static string Label_CoordSystem_DefaultName_Cylindrical => "Cylindrical 1";

        public static string Label_CoordSystem_DefaultName_Spherical => "Spherical 1";

        public static string Label_MeasurablePoint_DefaultName => "Point";

        public static string Descr_UserLogger_DeletionCoordSysDenied => "The coordinate system \"{0}\" cannot be deleted, it is still assigned to these points:{1}";

        public static string Descr_UserLogger_InvalidDesiredNumber => "A point number must be between 1 and 2147483646.";

        public static string Descr_UserLogger_MeasurablePointNumberOverflow => "The point numbers have reached their maximum.";

        public static string Descr_ToolTip_AddSinglePoint => "Add a measurement point";

        public static string Descr_ToolTip_AddMultiplePoints => "Add {0} measurement points";

        public static string Cmd_AddSinglePoint => "Add Point";

        public static string Cmd_AddMultiplePoints => "Add {0} Points";
    }
}

namespace NorleZo.MeasurementPointLibrary.Miscellaneous
{
    public static class UnitExtensions
    {
        /// <summary>The factor that turns a length in the unit into metres; null for no unit.</summary>
        public static double? ModelUnitScaling(this Unit unit) => unit?.ToBaseUnit;
    }
}

namespace NorleZo.MeasurementPointLibrary.Commands
{
    internal static class NamespacePlaceholder
    {
    }
}
