using System;

namespace BVHCompress
{
    /// <summary>
    /// A 4×4 affine transform. Each Add… call appends its operation on the right (M = M · Op), so
    /// the order of the calls is the order of the product, as BVH defines it.
    /// </summary>
    public class Transform3D2
    {
        private double[,] m = new double[4, 4];

        public void SetIdentity()
        {
            m = new double[4, 4];
            for (int i = 0; i < 4; i++) m[i, i] = 1.0;
        }

        public void AddTranslation(double x, double y, double z)
        {
            Transform3D2 t = Identity();
            t.m[0, 3] = x;
            t.m[1, 3] = y;
            t.m[2, 3] = z;
            this.m = (this * t).m;
        }

        /// <summary>
        /// Right-handed rotations by angle in radians about the X, Y and Z axes.
        /// </summary>
        public void AddRotationX(double angle)
        {
            AddRotation(1, 2, angle);
        }

        public void AddRotationY(double angle)
        {
            AddRotation(2, 0, angle);
        }

        public void AddRotationZ(double angle)
        {
            AddRotation(0, 1, angle);
        }

        /// <summary>
        /// Rotation in the plane of axes a and b that turns axis a towards axis b.
        /// </summary>
        private void AddRotation(int a, int b, double angle)
        {
            Transform3D2 r = Identity();
            double c = Math.Cos(angle), s = Math.Sin(angle);
            r.m[a, a] = c;
            r.m[a, b] = -s;
            r.m[b, a] = s;
            r.m[b, b] = c;
            this.m = (this * r).m;
        }

        private static Transform3D2 Identity()
        {
            Transform3D2 t = new Transform3D2();
            t.SetIdentity();
            return t;
        }

        public static Transform3D2 operator *(Transform3D2 a, Transform3D2 b)
        {
            Transform3D2 r = new Transform3D2();
            for (int i = 0; i < 4; i++)
                for (int j = 0; j < 4; j++)
                    for (int k = 0; k < 4; k++)
                        r.m[i, j] += a.m[i, k] * b.m[k, j];
            return r;
        }

        public Point3D Transform(Point3D p)
        {
            return new Point3D(
                m[0, 0] * p.X + m[0, 1] * p.Y + m[0, 2] * p.Z + m[0, 3],
                m[1, 0] * p.X + m[1, 1] * p.Y + m[1, 2] * p.Z + m[1, 3],
                m[2, 0] * p.X + m[2, 1] * p.Y + m[2, 2] * p.Z + m[2, 3]);
        }
    }
}
