using System;

namespace BVHCompress
{
    /// <summary>
    /// A joint position. A value type, so copying a point (as bbdiag does) never changes the
    /// original.
    /// </summary>
    public struct Point3D
    {
        public double X;
        public double Y;
        public double Z;

        public Point3D(double x, double y, double z)
        {
            this.X = x;
            this.Y = y;
            this.Z = z;
        }

        public static Point3D operator -(Point3D a, Point3D b)
        {
            return new Point3D(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        }

        /// <summary>
        /// Euclidean length of the point taken as a vector.
        /// </summary>
        public double Abs()
        {
            return Math.Sqrt(X * X + Y * Y + Z * Z);
        }
    }
}
