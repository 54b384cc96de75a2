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

        public static Vector3 operator +(Vector3 left, Vector3 right) => throw new NotImplementedException();

        public static Vector3 operator -(Vector3 left, Vector3 right) => throw new NotImplementedException();

        public static float Distance(Vector3 value1, Vector3 value2) => throw new NotImplementedException();

        public static float Dot(Vector3 left, Vector3 right) => throw new NotImplementedException();

        public static Vector3 Multiply(Vector3 value, float scale) => throw new NotImplementedException();
    }

    public struct BoundingBox
    {
        public Vector3 Minimum;
        public Vector3 Maximum;

        public static ContainmentType Contains(BoundingBox box, Vector3 vector) => throw new NotImplementedException();

        public static BoundingBox FromPoints(Vector3[] points) => throw new NotImplementedException();
    }

    public struct Ray
    {
        public Vector3 Position;
        public Vector3 Direction;

        public static bool Intersects(Ray ray, Vector3 vertex1, Vector3 vertex2, Vector3 vertex3, out float distance) => throw new NotImplementedException();
    }
}

namespace NorleZo.SlimDx.Utilities
{
    public static class VectorConversions
    {
        public static SlimDX.Vector3 ToVector3(this Vector3D vector) => throw new NotImplementedException();

        public static Vector3D ToVector3D(this SlimDX.Vector3 vector) => throw new NotImplementedException();

        public static Vector3D Round(this Vector3D vector, int digits) => throw new NotImplementedException();
    }
}
