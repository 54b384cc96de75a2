// Stand-in for the host's coordinate-system descriptors (NorleZo.Fundamentals.CoordinateSystem);
// not the real library, a small working version of the members this module uses.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace NorleZo.Fundamentals.CoordinateSystem
{
    public enum CoordinateSystemType
    {
        Cartesian,
        Cylindrical,
        Spherical
    }

    /// <summary>
    /// The three measurement directions of a coordinate system.
    /// </summary>
    public enum MeasDirection
    {
        First,
        Second,
        Third
    }

    /// <summary>
    /// The name of one measurement direction.
    /// </summary>
    public class DirectionDescriptor
    {
        public DirectionDescriptor(MeasDirection measDirection, string directionName)
        {
            MeasDirection = measDirection;
            DirectionName = directionName;
        }

        public MeasDirection MeasDirection { get; }

        public string DirectionName { get; internal set; }
    }

    public interface ICoordinateSystemDescriptor
    {
        XElement ToXml();
    }

    /// <summary>
    /// A named coordinate system of one type with named directions. Two descriptors are equal when
    /// type, name and direction names agree; the hash uses the type alone, because descriptors are
    /// renamed while they sit in hash sets.
    /// </summary>
    public class CoordinateSystemDescriptor : ICoordinateSystemDescriptor
    {
        private static readonly Dictionary<CoordinateSystemType, string[]> defaultDirectionNames = new Dictionary<CoordinateSystemType, string[]>
        {
            { CoordinateSystemType.Cartesian, new[] { "X", "Y", "Z" } },
            { CoordinateSystemType.Cylindrical, new[] { "R", "Phi", "Z" } },
            { CoordinateSystemType.Spherical, new[] { "R", "Theta", "Phi" } },
        };

        private readonly List<DirectionDescriptor> directionDescriptors;
        private string name;

        public CoordinateSystemDescriptor(CoordinateSystemType systemType, string name)
        {
            SystemType = systemType;
            this.name = name;
            directionDescriptors = defaultDirectionNames[systemType]
                .Select((directionName, index) => new DirectionDescriptor((MeasDirection)index, directionName))
                .ToList();
        }

        public event EventHandler NameChanged;

        public CoordinateSystemType SystemType { get; }

        public string Name
        {
            get => name;
            set
            {
                if (name == value)
                {
                    return;
                }

                name = value;
                NameChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public IEnumerable<DirectionDescriptor> DirectionDescriptors => directionDescriptors;

        public void SetDirectionName(MeasDirection measDirection, string directionName)
        {
            directionDescriptors.First(descriptor => descriptor.MeasDirection == measDirection).DirectionName = directionName;
        }

        public XElement ToXml()
        {
            return new XElement("CoordSysDescriptor",
                new XAttribute("Type", SystemType),
                new XAttribute("Name", Name ?? string.Empty),
                directionDescriptors.Select(descriptor => new XElement("Direction",
                    new XAttribute("Axis", descriptor.MeasDirection),
                    new XAttribute("Name", descriptor.DirectionName ?? string.Empty))));
        }

        public static CoordinateSystemDescriptor FromXml(XElement element)
        {
            var descriptor = new CoordinateSystemDescriptor(
                Enum.Parse<CoordinateSystemType>((string)element.Attribute("Type")),
                (string)element.Attribute("Name"));
            foreach (XElement direction in element.Elements("Direction"))
            {
                descriptor.SetDirectionName(Enum.Parse<MeasDirection>((string)direction.Attribute("Axis")), (string)direction.Attribute("Name"));
            }

            return descriptor;
        }

        public override bool Equals(object obj)
        {
            return obj is CoordinateSystemDescriptor other
                && other.SystemType == SystemType
                && other.Name == Name
                && other.DirectionDescriptors.Select(descriptor => descriptor.DirectionName).SequenceEqual(DirectionDescriptors.Select(descriptor => descriptor.DirectionName));
        }

        public override int GetHashCode() => SystemType.GetHashCode();
    }
}
