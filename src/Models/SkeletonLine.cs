/*
 * Models a skeleton line as an unordered pair of measurable points, with helpers for wrapping one
 * line as a sequence and for comparing two lines.
 */
using System.Collections.Generic;
using NorleZo.MeasuringSetup.Sensors;

namespace NorleZo.ArtemiSuite.MeasurementPointLibrary.Models
{
    public class SkeletonLine
    {
        public SkeletonLine(MeasurablePoint vertex1, MeasurablePoint vertex2)
        {
            Vertex1 = vertex1;
            Vertex2 = vertex2;
        }

        public MeasurablePoint Vertex1 { get; }

        public MeasurablePoint Vertex2 { get; }
    }

    public static class SkeletonLineExtension
    {
        public static IEnumerable<SkeletonLine> ToEnumerable(this SkeletonLine line)
        {
            // A one-element list, for methods such as SetLineSelection that take a sequence of
            // lines.
            return new List<SkeletonLine>(1) { line };
        }

        public static bool IsTheSame(this SkeletonLine line, SkeletonLine theOtherLine)
        {
            // Endpoints are compared by reference and in either order, so a line A to B matches B
            // to A even as separate objects; both lines must be non-null unless both are null.
            if (ReferenceEquals(line, theOtherLine))
                return true;

            if (ReferenceEquals(line.Vertex1, theOtherLine.Vertex1) && ReferenceEquals(line.Vertex2, theOtherLine.Vertex2))
                return true;

            if (ReferenceEquals(line.Vertex1, theOtherLine.Vertex2) && ReferenceEquals(line.Vertex2, theOtherLine.Vertex1))
                return true;

            return false;
        }
    }
}
