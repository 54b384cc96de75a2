// Stand-in for the measuring-setup library (NorleZo.MeasuringSetup.Sensors); not the real library,
// a small working model of measurable points, their attributes and groups. WPF value types are
// kept out of the fields so that the data can be used where WPF does not run.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using System.Xml.Linq;
using NorleZo.Fundamentals.Attributes;
using NorleZo.Fundamentals.CoordinateSystem;

namespace NorleZo.MeasuringSetup.Sensors
{
    public interface IMeasurablePoint
    {
        AttributeStorage AttributeStorage { get; }

        /// <summary>Writes the point's attributes and a reference to its group.</summary>
        XElement ToXml(object context);
    }

    /// <summary>
    /// A point that can be measured, described by the attributes in its storage. Points are
    /// compared by reference.
    /// </summary>
    public class MeasurablePoint : IMeasurablePoint
    {
        public MeasurablePoint()
        {
            AttributeStorage = new AttributeStorage();
        }

        /// <summary>
        /// Creates a point with an independent storage that holds the same attributes.
        /// </summary>
        public MeasurablePoint(AttributeStorage source)
        {
            AttributeStorage = new AttributeStorage(source);
        }

        public AttributeStorage AttributeStorage { get; }

        /// <summary>
        /// The coordinate system the point is measured in; null for none. It is held in the
        /// storage, so setting it is announced like any other attribute change.
        /// </summary>
        public CoordinateSystemDescriptor CoordSystemDescriptor
        {
            get => AttributeStorage.GetAttribute<CoordSystem>()?.Value;
            set => AttributeStorage.SetAttribute(new CoordSystem(value));
        }

        public XElement ToXml(object context)
        {
            var element = new XElement("MeasurablePoint");
            foreach (object attribute in AttributeStorage.Attributes)
            {
                element.Add(((PointAttribute)attribute).ToXml());
            }

            return element;
        }

        /// <summary>
        /// Reads a point written by ToXml. Its group is looked up in the given groups and its
        /// coordinate system is the given descriptor; either may be null.
        /// </summary>
        public static MeasurablePoint FromXml(XElement element, CoordinateSystemDescriptor descriptor, IEnumerable<MeasGroup> groups, object context)
        {
            var point = new MeasurablePoint { CoordSystemDescriptor = descriptor };
            AttributeStorage storage = point.AttributeStorage;
            List<MeasGroup> groupList = groups?.ToList() ?? new List<MeasGroup>();
            foreach (XElement attribute in element.Elements())
            {
                switch (attribute.Name.LocalName)
                {
                    case nameof(Name):
                        storage.SetAttribute(new Name(attribute.Value));
                        break;
                    case nameof(Number):
                        storage.SetAttribute(new Number(int.Parse(attribute.Value, CultureInfo.InvariantCulture)));
                        break;
                    case nameof(Position):
                        storage.SetAttribute(new Position(PointAttribute.ReadDoubles(attribute.Value)));
                        break;
                    case nameof(SensorDirections):
                        storage.SetAttribute(new SensorDirections(PointAttribute.ReadDoubles(attribute.Value)));
                        break;
                    case nameof(LocalCoordinateSystem):
                        storage.SetAttribute(new LocalCoordinateSystem(PointAttribute.ReadDoubles(attribute.Value)));
                        break;
                    case nameof(Group):
                        MeasGroup group = groupList.FirstOrDefault(g => g.Id == attribute.Value);
                        if (group != null)
                        {
                            storage.SetAttribute(new Group(group));
                        }

                        break;
                }
            }

            return point;
        }
    }

    /// <summary>
    /// Base of the point attributes: an immutable value that writes itself to XML.
    /// </summary>
    public abstract class PointAttribute
    {
        internal abstract XElement ToXml();

        internal static string WriteDoubles(IEnumerable<double> values) => string.Join(" ", values.Select(value => value.ToString("R", CultureInfo.InvariantCulture)));

        internal static double[] ReadDoubles(string text) => text.Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(value => double.Parse(value, CultureInfo.InvariantCulture)).ToArray();
    }

    public sealed class Name : PointAttribute
    {
        public Name(string value)
        {
            Value = value;
        }

        public string Value { get; }

        internal override XElement ToXml() => new XElement(nameof(Name), Value);
    }

    public sealed class Number : PointAttribute
    {
        public Number(int value)
        {
            Value = value;
        }

        public int Value { get; }

        internal override XElement ToXml() => new XElement(nameof(Number), Value.ToString(CultureInfo.InvariantCulture));
    }

    /// <summary>The position of a point in metres.</summary>
    public sealed class Position : PointAttribute
    {
        private readonly double[] coordinates;

        public Position(Vector3D value)
            : this(value.X, value.Y, value.Z)
        {
        }

        public Position(params double[] coordinates)
        {
            this.coordinates = coordinates.ToArray();
        }

        public Vector3D Value => new Vector3D(coordinates[0], coordinates[1], coordinates[2]);

        internal override XElement ToXml() => new XElement(nameof(Position), WriteDoubles(coordinates));
    }

    /// <summary>The directions a point's sensor measures in.</summary>
    public sealed class SensorDirections : PointAttribute
    {
        private readonly double[] components;

        public SensorDirections(IEnumerable<Vector3D> directions)
            : this(directions.SelectMany(direction => new[] { direction.X, direction.Y, direction.Z }).ToArray())
        {
        }

        /// <summary>X, Y and Z of each direction, one after another.</summary>
        public SensorDirections(double[] components)
        {
            this.components = components.ToArray();
        }

        public IReadOnlyList<double> Components => components;

        public IEnumerable<Vector3D> Value => Enumerable.Range(0, components.Length / 3)
            .Select(index => new Vector3D(components[3 * index], components[3 * index + 1], components[3 * index + 2]))
            .ToList();

        internal override XElement ToXml() => new XElement(nameof(SensorDirections), WriteDoubles(components));
    }

    public sealed class Group : PointAttribute
    {
        public Group(IMeasGroup value)
        {
            Value = value;
        }

        public IMeasGroup Value { get; }

        internal override XElement ToXml() => new XElement(nameof(Group), (Value as MeasGroup)?.Id ?? Value.Name);
    }

    /// <summary>
    /// The coordinate system of a point. The library file and the clipboard write a point's
    /// coordinate system beside the point, so it writes nothing of its own.
    /// </summary>
    internal sealed class CoordSystem : PointAttribute
    {
        public CoordSystem(CoordinateSystemDescriptor value)
        {
            Value = value;
        }

        public CoordinateSystemDescriptor Value { get; }

        internal override XElement ToXml() => null;
    }

    /// <summary>The local coordinate system of a point's sensor, as a 4x4 matrix.</summary>
    public sealed class LocalCoordinateSystem : PointAttribute
    {
        private readonly double[] elements;

        public LocalCoordinateSystem(Matrix3D value)
            : this(new[]
            {
                value.M11, value.M12, value.M13, value.M14, value.M21, value.M22, value.M23, value.M24,
                value.M31, value.M32, value.M33, value.M34, value.OffsetX, value.OffsetY, value.OffsetZ, value.M44,
            })
        {
        }

        /// <summary>The sixteen matrix elements row by row.</summary>
        public LocalCoordinateSystem(double[] elements)
        {
            this.elements = elements.ToArray();
        }

        public IReadOnlyList<double> Elements => elements;

        public Matrix3D Value => new Matrix3D(
            elements[0], elements[1], elements[2], elements[3], elements[4], elements[5], elements[6], elements[7],
            elements[8], elements[9], elements[10], elements[11], elements[12], elements[13], elements[14], elements[15]);

        internal override XElement ToXml() => new XElement(nameof(LocalCoordinateSystem), WriteDoubles(elements));
    }

    public interface IMeasGroup
    {
        string Name { get; }

        string LinkedModelPart { get; }

        Color Color { get; }

        XElement ToXml();
    }

    /// <summary>
    /// A named group of points with a colour; a group with a linked model part mirrors that part
    /// of the 3D model. Groups are compared by reference.
    /// </summary>
    public class MeasGroup : IMeasGroup
    {
        private static readonly uint[] palette = { 0xFFE6194B, 0xFF3CB44B, 0xFF4363D8, 0xFFF58231, 0xFF911EB4, 0xFF42D4F4, 0xFFF032E6, 0xFFBFEF45, 0xFF469990, 0xFF9A6324 };
        private static int nextColor;

        private readonly BehaviorSubject<string> name;
        private readonly BehaviorSubject<uint> argb;

        public MeasGroup(string name, string linkedModelPart = null)
            : this(name, linkedModelPart, palette[nextColor++ % palette.Length], Guid.NewGuid().ToString())
        {
        }

        private MeasGroup(string name, string linkedModelPart, uint argb, string id)
        {
            this.name = new BehaviorSubject<string>(name);
            this.argb = new BehaviorSubject<uint>(argb);
            LinkedModelPart = linkedModelPart;
            Id = id;
        }

        /// <summary>The group of points that have none.</summary>
        public static MeasGroup None { get; } = new MeasGroup(string.Empty, null, 0xFF808080, string.Empty);

        /// <summary>Identifies the group where points refer to it in XML.</summary>
        public string Id { get; }

        public string Name
        {
            get => name.Value;
            set
            {
                if (name.Value != value)
                {
                    name.OnNext(value);
                }
            }
        }

        /// <summary>The current name, then each change.</summary>
        public IObservable<string> NameObservable => name.AsObservable();

        public string LinkedModelPart { get; }

        public Color Color
        {
            get => toColor(argb.Value);
            set
            {
                uint newValue = (uint)(value.A << 24 | value.R << 16 | value.G << 8 | value.B);
                if (argb.Value != newValue)
                {
                    argb.OnNext(newValue);
                }
            }
        }

        /// <summary>The current colour, then each change.</summary>
        public IObservable<Color> ColorObservable => argb.Select(toColor);

        public XElement ToXml()
        {
            return new XElement("MeasGroup",
                new XAttribute("Id", Id),
                new XAttribute("Name", Name ?? string.Empty),
                LinkedModelPart != null ? new XAttribute("LinkedModelPart", LinkedModelPart) : null,
                new XAttribute("Color", argb.Value.ToString("X8", CultureInfo.InvariantCulture)));
        }

        public static MeasGroup FromXml(XElement element)
        {
            return new MeasGroup(
                (string)element.Attribute("Name"),
                (string)element.Attribute("LinkedModelPart"),
                uint.Parse((string)element.Attribute("Color"), NumberStyles.HexNumber, CultureInfo.InvariantCulture),
                (string)element.Attribute("Id") ?? Guid.NewGuid().ToString());
        }

        private static Color toColor(uint value) => Color.FromArgb((byte)(value >> 24), (byte)(value >> 16), (byte)(value >> 8), (byte)value);
    }

    public static class MeasurablePointExtensions
    {
        public static bool HasPosition(this IMeasurablePoint point) => point.AttributeStorage.HasAttribute<Position>();

        /// <summary>The position in metres; a vector of NaN when the point has none.</summary>
        public static Vector3D GetPosition(this IMeasurablePoint point)
            => point.AttributeStorage.GetAttribute<Position>()?.Value ?? new Vector3D(double.NaN, double.NaN, double.NaN);

        public static bool HasNumber(this IMeasurablePoint point) => point.AttributeStorage.HasAttribute<Number>();

        /// <summary>The number; 0 when the point has none.</summary>
        public static int GetNumber(this IMeasurablePoint point) => point.AttributeStorage.GetAttribute<Number>()?.Value ?? 0;

        public static bool HasName(this IMeasurablePoint point) => point.AttributeStorage.HasAttribute<Name>();

        public static string GetName(this IMeasurablePoint point) => point.AttributeStorage.GetAttribute<Name>()?.Value;

        public static bool HasGroup(this IMeasurablePoint point) => point.AttributeStorage.HasAttribute<Group>();

        public static IMeasGroup GetGroup(this IMeasurablePoint point) => point.AttributeStorage.GetAttribute<Group>()?.Value;

        /// <summary>The group, or MeasGroup.None for a point without one.</summary>
        public static IMeasGroup Group(this IMeasurablePoint point) => point.GetGroup() ?? MeasGroup.None;

        public static bool HasSensorDirections(this IMeasurablePoint point) => point.AttributeStorage.HasAttribute<SensorDirections>();

        public static IEnumerable<Vector3D> GetSensorDirections(this IMeasurablePoint point)
            => point.AttributeStorage.GetAttribute<SensorDirections>()?.Value ?? Enumerable.Empty<Vector3D>();

        /// <summary>
        /// Gives the point the axes of its local coordinate system as sensor directions, or the
        /// global X, Y and Z axes when it has none.
        /// </summary>
        public static void SetSensorDirectionsMeasurablePoint(this IMeasurablePoint point)
        {
            double[] axes = point.AttributeStorage.GetAttribute<LocalCoordinateSystem>() is LocalCoordinateSystem local
                ? local.Elements.Take(3).Concat(local.Elements.Skip(4).Take(3)).Concat(local.Elements.Skip(8).Take(3)).ToArray()
                : new double[] { 1, 0, 0, 0, 1, 0, 0, 0, 1 };
            point.AttributeStorage.SetAttribute(new SensorDirections(axes));
        }

        public static bool HasICoordinateSystemDescriptor(this IMeasurablePoint point) => (point as MeasurablePoint)?.CoordSystemDescriptor != null;

        public static ICoordinateSystemDescriptor GetICoordinateSystemDescriptor(this IMeasurablePoint point) => (point as MeasurablePoint)?.CoordSystemDescriptor;

        public static bool HasLocalCoordinateSystem(this IMeasurablePoint point) => point.AttributeStorage.HasAttribute<LocalCoordinateSystem>();

        public static Matrix3D GetLocalCoordinateSystem(this IMeasurablePoint point)
            => point.AttributeStorage.GetAttribute<LocalCoordinateSystem>()?.Value ?? Matrix3D.Identity;

        /// <summary>The three axis vectors of a coordinate system matrix, one per row.</summary>
        public static IEnumerable<Vector3D> GetCoordinateSystemAxes(this Matrix3D matrix)
        {
            return new[]
            {
                new Vector3D(matrix.M11, matrix.M12, matrix.M13),
                new Vector3D(matrix.M21, matrix.M22, matrix.M23),
                new Vector3D(matrix.M31, matrix.M32, matrix.M33),
            };
        }

        public static IEnumerable<MeasurablePoint> ToEnumerable(this MeasurablePoint point) => new[] { point };
    }
}
