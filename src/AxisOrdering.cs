namespace BVHCompress
{
    /// <summary>
    /// ordering of axes
    /// </summary>
    public enum AxisOrdering { XYZ, XZY, YXZ, YZX, ZXY, ZYX }
}
