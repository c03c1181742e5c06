// Stand-in for geometry3Sharp (not served): the vector, index and ray value types its callers use.
// Plain double/int structs with public fields, as the callers read and write them (v.x = ...).
using System;

namespace g3
{
    public struct Vector2d
    {
        public double x;
        public double y;

        public Vector2d(double x, double y)
        {
            this.x = x;
            this.y = y;
        }
    }

    public struct Vector3d
    {
        public double x;
        public double y;
        public double z;

        public Vector3d(double x, double y, double z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public double Length => Math.Sqrt(x * x + y * y + z * z);

        public double Dot(Vector3d v) => x * v.x + y * v.y + z * v.z;

        public double DistanceSquared(Vector3d v)
        {
            double dx = v.x - x, dy = v.y - y, dz = v.z - z;
            return dx * dx + dy * dy + dz * dz;
        }

        public void Normalize()
        {
            double length = Length;
            if (length > 0)
            {
                x /= length;
                y /= length;
                z /= length;
            }
        }

        internal static Vector3d Cross(Vector3d a, Vector3d b)
            => new Vector3d(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);

        public static Vector3d operator +(Vector3d a, Vector3d b) => new Vector3d(a.x + b.x, a.y + b.y, a.z + b.z);

        public static Vector3d operator -(Vector3d a, Vector3d b) => new Vector3d(a.x - b.x, a.y - b.y, a.z - b.z);

        public static Vector3d operator *(Vector3d a, double s) => new Vector3d(a.x * s, a.y * s, a.z * s);
    }

    public struct Index2i
    {
        public int a;
        public int b;

        public Index2i(int a, int b)
        {
            this.a = a;
            this.b = b;
        }

        public override string ToString() => $"[{a},{b}]";
    }

    public struct Index3i
    {
        public int a;
        public int b;
        public int c;

        public Index3i(int a, int b, int c)
        {
            this.a = a;
            this.b = b;
            this.c = c;
        }

        internal int this[int i] => i == 0 ? a : i == 1 ? b : c;
    }

    public struct Index4i
    {
        public int a;
        public int b;
        public int c;
        public int d;

        public Index4i(int a, int b, int c, int d)
        {
            this.a = a;
            this.b = b;
            this.c = c;
            this.d = d;
        }
    }

    /// <summary>A ray: Origin + t * Direction for t >= 0.</summary>
    public struct Ray3d
    {
        public Vector3d Origin;
        public Vector3d Direction;

        public Ray3d(Vector3d origin, Vector3d direction)
        {
            Origin = origin;
            Direction = direction;
        }

        public Vector3d PointAt(double t) => Origin + Direction * t;
    }

    /// <summary>Data of a vertex to add to a mesh.</summary>
    public struct NewVertexInfo
    {
        public Vector3d v;
    }
}
