// Stand-in for the measurement-point-library core (NorleZo.MeasurementPointLibrary.Models,
// .Properties, .Miscellaneous, .Commands): the library, its file and its strings. Not the real
// library.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using NorleZo.Fundamentals.CoordinateSystem;
using NorleZo.MeasuringSetup.Sensors;
using NorleZo.Quantities;
using NorleZo.ThreeDModel;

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
    /// Writes a library to its XML file and reads it back.
    /// </summary>
    public static class MeasPointLibrarySerialization
    {
        public static void Serialize(MeasPointLibrary library, string filePath, XElement metaData) => throw new NotImplementedException();

        public static MeasPointLibrary Deserialize(string filePath) => throw new NotImplementedException();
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
