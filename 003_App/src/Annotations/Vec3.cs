/*
 * A double-precision 3D point type with conversions from the g4 vector types, helpers for
 * distance, interpolation and midpoint, and value equality suitable for hashing. Subtracting two
 * Vec3 values gives a Vector3d displacement, and adding or subtracting a Vector3d gives a Vec3
 * again.
 */
using System;
using g4;
using App.Text;


namespace Annotations {
    /// <summary>
    /// Basic double-precision Vector3.
    /// </summary>
    public struct Vec3 : IEquatable<Vec3>
    {
        public double X;
        public double Y;
        public double Z;

        /// <summary>
        /// Sets all three components to the same value, so new Vec3(2) is (2,2,2).
        /// </summary>
        public Vec3(double fScale)
        {
            X = Y = Z = fScale;
        }

        public Vec3(double fX, double fY, double fZ)
        {
            X = fX; Y = fY; Z = fZ;
        }

        /// <summary>
        /// The array must have at least three elements, and only the first three are read.
        /// </summary>
        public Vec3(double[] v)
        {
            X = v[0]; Y = v[1]; Z = v[2];
        }

        public Vec3(Vector3d v)
        {
            X = v.x; Y = v.y; Z = v.z;
        }

        public Vec3(Vector3f v)
        {
            X = v.x; Y = v.y; Z = v.z;
        }

        public static readonly Vec3 Zero = new Vec3(0, 0, 0);
        public static readonly Vec3 MaxValue = new Vec3(double.MaxValue, double.MaxValue, double.MaxValue);
        public static readonly Vec3 MinValue = new Vec3(double.MinValue, double.MinValue, double.MinValue);

        public double this[int key] {
            // Any key other than 0 or 1 maps to Z, so this[2], this[5] and this[-1] all read or
            // write Z.
            get { return (key == 0) ? X : ( (key == 1) ? Y : Z ); }
            set { if (key == 0) X = value; else if (key == 1) Y = value; else Z = value; }
        }

        public double DistanceTo(Vec3 v2)
        {
            double dx = X - v2.X, dy = Y - v2.Y, dz = Z - v2.Z;
            return Math.Sqrt(dx * dx + dy * dy + dz * dz);
        }
        /// <summary>
        /// Same as DistanceTo without the square root, which keeps distance comparisons cheaper
        /// while preserving their order.
        /// </summary>
        public double DistanceSquaredTo(Vec3 v2)
        {
            double dx = X - v2.X, dy = Y - v2.Y, dz = Z - v2.Z;
            return dx * dx + dy * dy + dz * dz;
        }


        /// <summary>
        /// An alpha of 0 gives this point and 1 gives b, and values outside 0..1 extrapolate. For
        /// example, from (0,0,0) to (10,0,0) with alpha 0.25 gives (2.5,0,0).
        /// </summary>
        public Vec3 Lerp(Vec3 b, double alpha)
        {
            double beta = 1 - alpha;
            return new Vec3(beta * X + alpha * b.X, beta * Y + alpha * b.Y, beta * Z + alpha * b.Z);
        }


        public Vec3 Midpoint(Vec3 b)
        {
            return new Vec3((X + b.X) * 0.5, (Y + b.Y) * 0.5, (Z + b.Z) * 0.5);
        }


        public Vector3d ToVector3d()
        {
            return new Vector3d(X, Y, Z);
        }


        // operators

        public static Vector3d operator -(Vec3 a, Vec3 b)
        {
            return new Vector3d(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        }

        public static Vec3 operator +(Vec3 a, Vector3d b)
        {
            return new Vec3(a.X + b.x, a.Y + b.y, a.Z + b.z);
        }

        public static Vec3 operator -(Vec3 a, Vector3d b)
        {
            return new Vec3(a.X - b.x, a.Y - b.y, a.Z - b.z);
        }


        // support for ==, which is basically required for using this struct as a Dictionary key

        public static bool operator ==(Vec3 a, Vec3 b)
        {
            return a.Equals(b);
        }

        public static bool operator !=(Vec3 a, Vec3 b)
        {
            return !a.Equals(b);
        }

        /// <summary>
        /// Components are compared exactly with ==. A NaN component makes a value unequal to
        /// itself, and tiny rounding differences count as different.
        /// </summary>
        public bool Equals(Vec3 o)
        {
            return (X == o.X) && (Y == o.Y) && (Z == o.Z);
        }

        public override bool Equals(object obj)
        {
            if (obj is Vec3) {
                Vec3 v = (Vec3)obj;
                return this.Equals(v);
            }
            return false;
        }

        public override int GetHashCode()
        {
            unchecked {
                // Combines the three component hashes with multiplier 23 in unchecked arithmetic,
                // so overflow wraps instead of throwing.
                return ((17 * 23 + X.GetHashCode()) * 23 + Y.GetHashCode()) * 23 + Z.GetHashCode();
            }
        }

        public override string ToString()
        {
            // ToString uses a fixed number format with the same surrounding and separator text as
            // ToFormattedString, which takes its number format from the caller.
            string fmt = StringTable.CachedText35();
            return StringTable.CachedText34() + X.ToString(fmt) + StringTable.CachedText36() + Y.ToString(fmt)
                + StringTable.CachedText36() + Z.ToString(fmt) + StringTable.CachedText37();
        }
        public string ToFormattedString(string fmt)
        {
            return StringTable.CachedText34() + X.ToString(fmt) + StringTable.CachedText36() + Y.ToString(fmt)
                + StringTable.CachedText36() + Z.ToString(fmt) + StringTable.CachedText37();
        }
    }
}
