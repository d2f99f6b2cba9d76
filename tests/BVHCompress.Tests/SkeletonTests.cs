using System.Collections.Generic;
using Xunit;

namespace BVHCompress.Tests
{
    public class SkeletonTests
    {
        /// <summary>
        /// A root at (1, 2, 3) turned 90° about its first and third axes, a child 10 up turned 90°
        /// about its first axis, and an End Site 5 along x. Hand calculation: ZXY puts the End Site
        /// at (−14, 2, 3), XYZ at (−9, 2, 8).
        /// </summary>
        [Theory]
        [InlineData(AxisOrdering.ZXY, -14.0, 2.0, 3.0)]
        [InlineData(AxisOrdering.XYZ, -9.0, 2.0, 8.0)]
        public void GetPointsPlacesEveryJointAsBvhDefines(AxisOrdering ordering, double ex, double ey, double ez)
        {
            Bone root = new Bone { channels = new[] { 0, 1, 2, 3, 4, 5 }, axisOrdering = ordering };
            Bone child = new Bone { oY = 10, channels = new[] { 6, 7, 8 }, axisOrdering = ordering, parent = root };
            Bone end = new Bone { oX = 5, parent = child };
            root.children.Add(child);
            child.children.Add(end);
            double[] frame = { 1, 2, 3, 90, 0, 90, 90, 0, 0 };

            Point3D[] p = BVHAnalzye.getPoints(root, frame);

            Assert.Equal(3, p.Length);
            double[][] expected = { new[] { 1.0, 2, 3 }, new[] { -9.0, 2, 3 }, new[] { ex, ey, ez } };
            for (int i = 0; i < 3; i++)
            {
                Assert.Equal(expected[i][0], p[i].X, 9);
                Assert.Equal(expected[i][1], p[i].Y, 9);
                Assert.Equal(expected[i][2], p[i].Z, 9);
            }
        }

        [Fact]
        public void NoiseWeightsFollowEachBonesRotationOrder()
        {
            // The End Site lies on the child's x axis, so noise in the child's Xrotation (its
            // second ZXY channel) moves no joint, while its Zrotation and Yrotation do.
            Bone root = new Bone { channels = new[] { 0, 1, 2, 3, 4, 5 }, axisOrdering = AxisOrdering.ZXY };
            Bone child = new Bone { oY = 10, channels = new[] { 6, 7, 8 }, axisOrdering = AxisOrdering.ZXY, parent = root };
            root.children.Add(child);
            child.children.Add(new Bone { oX = 5, parent = child });
            BVHWeights weights = new BVHWeights(false) { Root = root, InputData = new List<double[]> { new double[9], new double[9] } };
            weights.Execute();

            Assert.Equal(0, weights.Result[7], 9);
            Assert.True(weights.Result[6] > 1e-3 && weights.Result[8] > 1e-3, string.Join(" ", weights.Result));
        }
    }
}
