/*
 * Provides a value-type 3D vector with the arithmetic that the matrix and mesh code use; each
 * operator returns a new struct, and OuterCross builds a Matrix3d. The offset constructor reads
 * packed x, y, z triples such as the mesh arrays, where element i starts at offset 3 * i.
 */
using System;

namespace MyGeometry
{
    /// <summary>
    /// A 3D vector; Normalize returns the unit vector and leaves this one as it is.
    /// </summary>
    public struct Vector3d
    {
        public double x, y, z;

        public Vector3d(double x, double y, double z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        /// <summary>
        /// Reads a[offset], a[offset + 1] and a[offset + 2].
        /// </summary>
        public Vector3d(double[] a, int offset)
        {
            x = a[offset];
            y = a[offset + 1];
            z = a[offset + 2];
        }

        public double this[int i]
        {
            // Any index other than 0 or 1 yields z, so [5] and [-1] do not throw. With no setter,
            // components change only through x, y and z.
            get { return i == 0 ? x : (i == 1 ? y : z); }
        }

        public double Dot(Vector3d v)
        {
            return x * v.x + y * v.y + z * v.z;
        }

        public Vector3d Cross(Vector3d v)
        {
            // Right-handed: (1, 0, 0).Cross((0, 1, 0)) gives (0, 0, 1).
            return new Vector3d(y * v.z - z * v.y, z * v.x - x * v.z, x * v.y - y * v.x);
        }

        public double Length()
        {
            return Math.Sqrt(x * x + y * y + z * z);
        }

        public Vector3d Normalize()
        {
            // A zero vector divides 0 by 0 and gives NaN components instead of throwing.
            return this / Length();
        }

        /// <summary>
        /// The outer product: entry [r, c] is this[r] * v[c].
        /// </summary>
        public Matrix3d OuterCross(Vector3d v)
        {
            Matrix3d m = new Matrix3d();
            for (int r = 0; r < 3; r++)
                for (int c = 0; c < 3; c++)
                    m[r, c] = this[r] * v[c];
            return m;
        }

        public static Vector3d operator +(Vector3d a, Vector3d b)
        {
            return new Vector3d(a.x + b.x, a.y + b.y, a.z + b.z);
        }

        public static Vector3d operator -(Vector3d a, Vector3d b)
        {
            return new Vector3d(a.x - b.x, a.y - b.y, a.z - b.z);
        }

        public static Vector3d operator *(Vector3d a, double s)
        {
            return new Vector3d(a.x * s, a.y * s, a.z * s);
        }

        public static Vector3d operator *(double s, Vector3d a)
        {
            return a * s;
        }

        public static Vector3d operator /(Vector3d a, double s)
        {
            return new Vector3d(a.x / s, a.y / s, a.z / s);
        }
    }
}
