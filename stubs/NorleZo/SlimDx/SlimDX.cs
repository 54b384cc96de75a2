// Stand-in for the SlimDX math types and the host's conversions (SlimDX, NorleZo.SlimDx.Utilities);
// not the real library, which is a native Direct3D wrapper: only the vector, box and ray math
// this module uses.
using System;
using System.Windows.Media.Media3D;

namespace SlimDX
{
    public enum ContainmentType
    {
        Disjoint,
        Contains,
        Intersects
    }

    public struct Vector3
    {
        public float X;
        public float Y;
        public float Z;

        public Vector3(float x, float y, float z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public static Vector3 operator +(Vector3 left, Vector3 right) => new Vector3(left.X + right.X, left.Y + right.Y, left.Z + right.Z);

        public static Vector3 operator -(Vector3 left, Vector3 right) => new Vector3(left.X - right.X, left.Y - right.Y, left.Z - right.Z);

        public static float Distance(Vector3 value1, Vector3 value2)
        {
            Vector3 difference = value1 - value2;
            return (float)Math.Sqrt(Dot(difference, difference));
        }

        public static float Dot(Vector3 left, Vector3 right) => left.X * right.X + left.Y * right.Y + left.Z * right.Z;

        public static Vector3 Multiply(Vector3 value, float scale) => new Vector3(value.X * scale, value.Y * scale, value.Z * scale);
    }

    public struct BoundingBox
    {
        public Vector3 Minimum;
        public Vector3 Maximum;

        /// <summary>Contains when the point lies inside the box or on its border, else Disjoint.</summary>
        public static ContainmentType Contains(BoundingBox box, Vector3 vector)
        {
            bool inside = box.Minimum.X <= vector.X && vector.X <= box.Maximum.X
                && box.Minimum.Y <= vector.Y && vector.Y <= box.Maximum.Y
                && box.Minimum.Z <= vector.Z && vector.Z <= box.Maximum.Z;
            return inside ? ContainmentType.Contains : ContainmentType.Disjoint;
        }

        /// <summary>The smallest box around the points.</summary>
        public static BoundingBox FromPoints(Vector3[] points)
        {
            var minimum = new Vector3(float.MaxValue, float.MaxValue, float.MaxValue);
            var maximum = new Vector3(float.MinValue, float.MinValue, float.MinValue);
            foreach (Vector3 point in points)
            {
                minimum = new Vector3(Math.Min(minimum.X, point.X), Math.Min(minimum.Y, point.Y), Math.Min(minimum.Z, point.Z));
                maximum = new Vector3(Math.Max(maximum.X, point.X), Math.Max(maximum.Y, point.Y), Math.Max(maximum.Z, point.Z));
            }

            return new BoundingBox { Minimum = minimum, Maximum = maximum };
        }
    }

    public struct Ray
    {
        public Vector3 Position;
        public Vector3 Direction;

        /// <summary>
        /// Ray-triangle test (Möller-Trumbore). The distance is measured along Direction; hits
        /// behind the ray's origin do not count.
        /// </summary>
        public static bool Intersects(Ray ray, Vector3 vertex1, Vector3 vertex2, Vector3 vertex3, out float distance)
        {
            distance = 0;
            Vector3 edge1 = vertex2 - vertex1;
            Vector3 edge2 = vertex3 - vertex1;
            Vector3 p = cross(ray.Direction, edge2);
            float determinant = Vector3.Dot(edge1, p);
            if (Math.Abs(determinant) < 1e-12f)
            {
                return false;
            }

            float inverse = 1 / determinant;
            Vector3 t = ray.Position - vertex1;
            float u = Vector3.Dot(t, p) * inverse;
            if (u < 0 || u > 1)
            {
                return false;
            }

            Vector3 q = cross(t, edge1);
            float v = Vector3.Dot(ray.Direction, q) * inverse;
            if (v < 0 || u + v > 1)
            {
                return false;
            }

            float hit = Vector3.Dot(edge2, q) * inverse;
            if (hit < 0)
            {
                return false;
            }

            distance = hit;
            return true;
        }

        private static Vector3 cross(Vector3 left, Vector3 right)
            => new Vector3(left.Y * right.Z - left.Z * right.Y, left.Z * right.X - left.X * right.Z, left.X * right.Y - left.Y * right.X);
    }
}

namespace NorleZo.SlimDx.Utilities
{
    public static class VectorConversions
    {
        public static SlimDX.Vector3 ToVector3(this Vector3D vector) => new SlimDX.Vector3((float)vector.X, (float)vector.Y, (float)vector.Z);

        public static Vector3D ToVector3D(this SlimDX.Vector3 vector) => new Vector3D(vector.X, vector.Y, vector.Z);

        /// <summary>Each component rounded to the given number of decimal digits.</summary>
        public static Vector3D Round(this Vector3D vector, int digits)
            => new Vector3D(Math.Round(vector.X, digits), Math.Round(vector.Y, digits), Math.Round(vector.Z, digits));
    }
}
