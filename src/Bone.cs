using System.Collections.Generic;

namespace BVHCompress
{
    /**
     * 
Encodes a bone in the bvh structure.
 */
    public class Bone
    {

        public Bone parent;
        //offset across coordinate axes
        public double oX;
        public double oY;
        public double oZ;
        public int[] channels;
        //The name of the bone. similar to joint name
        public string name;
        public List<Bone> children;
        //If tip is set then there will be an offset and no channels
        public int tipIndex;

        public AxisOrdering axisOrdering;

        public Bone()
        {
            // Leaf bones get an empty list, so counting and traversal need no null check.
            children = new List<Bone>();
        }

        /// <summary>
        /// Returns the number of joints contained in this bone including itself.
        /// </summary>
        public int getJointCount()
        {
            // children is created in the constructor, so null arises only if it is later set to
            // null. Such a bone counts as one joint.
            if (children == null)
            {
                return 1;
            }
            int count = 1;
            // Recursive sum over the subtree. A root with two leaf children gives 1 + 1 + 1 = 3.
            foreach (Bone child in children)
            {
                count += child.getJointCount();
            }
            return count;
        }
        /// <summary>
        /// returns a byte enumerated value for the axis ordering
        /// </summary>
        public byte ordering()
        {
            // Codes 0 to 5 must stay in step with setOrdering. Any other ordering maps to 6.
            switch (axisOrdering)
            {
                case AxisOrdering.XYZ:
                    {
                        return 0;
                    }
                case AxisOrdering.XZY:
                    {
                        return 1;
                    }
                case AxisOrdering.YXZ:
                    {
                        return 2;
                    }
                case AxisOrdering.YZX:
                    {
                        return 3;
                    }
                case AxisOrdering.ZXY:
                    {
                        return 4;
                    }
                case AxisOrdering.ZYX:
                    {
                        return 5;
                    }
                default:
                    {
                        return 6;
                    }
            }
        }
        /// <summary>
        /// Sets the bone axis ordering based on the provided code.
        /// </summary>
        public void setOrdering(byte code)
        {
            // Codes outside 0 to 5, including 6, leave axisOrdering unchanged, so 6 does not
            // round-trip.
            switch (code)
            {
                case 0:
                    {
                        axisOrdering = AxisOrdering.XYZ;
                        return;
                    }
                case 1:
                    {
                        axisOrdering = AxisOrdering.XZY;
                        return;
                    }
                case 2:
                    {
                        axisOrdering = AxisOrdering.YXZ;
                        return;
                    }
                case 3:
                    {
                        axisOrdering = AxisOrdering.YZX;
                        return;
                    }
                case 4:
                    {
                        axisOrdering = AxisOrdering.ZXY;
                        return;
                    }
                case 5:
                    {
                        axisOrdering = AxisOrdering.ZYX;
                        return;
                    }
            }
        }
        /// <summary>
        /// Returns a string representing how Channels will be printed in the BVH output file for this bone.
        /// </summary>
        internal string getChannelsString()
        {
            string str = "";
            int index = 0;
            // More than three channels means the first three are positions, so rotations start at
            // index 3. With three or fewer, every channel is named as a rotation. channels must be
            // set before this is called.
            if (channels.Length > 3)
            {
                str = "Xposition Yposition Zposition ";
                index = 3;
            }

            // Walks only the rotation channels after any position triple. i counts rotations, and
            // names are written for the first three only, so further channels add no text. For ZXY
            // with six channels the result is "Xposition Yposition Zposition Zrotation Xrotation
            // Yrotation".
            for (int i = 0; index < channels.Length; i++, index++)
            {
                // The first rotation name is the first letter of the ordering.
                if (i == 0)
                {
                    switch (axisOrdering)
                    {
                        case (AxisOrdering.XYZ):
                        case (AxisOrdering.XZY):
                            {
                                str = str + "Xrotation ";
                                break;
                            }
                        case (AxisOrdering.YXZ):
                        case (AxisOrdering.YZX):
                            {
                                str = str + "Yrotation ";
                                break;
                            }
                        case (AxisOrdering.ZXY):
                        case (AxisOrdering.ZYX):
                            {
                                str = str + "Zrotation ";
                                break;
                            }
                    }
                }
                // The second rotation name is the middle letter of the ordering.
                if (i == 1)
                {
                    switch (axisOrdering)
                    {
                        case (AxisOrdering.YXZ):
                        case (AxisOrdering.ZXY):
                            {
                                str = str + "Xrotation ";
                                break;
                            }
                        case (AxisOrdering.XYZ):
                        case (AxisOrdering.ZYX):
                            {
                                str = str + "Yrotation ";
                                break;
                            }
                        case (AxisOrdering.XZY):
                        case (AxisOrdering.YZX):
                            {
                                str = str + "Zrotation ";
                                break;
                            }
                    }
                }
                // The last rotation name is the final letter and has no trailing space, so the
                // string ends without one.
                if (i == 2)
                {
                    switch (axisOrdering)
                    {
                        case (AxisOrdering.YZX):
                        case (AxisOrdering.ZYX):
                            {
                                str = str + "Xrotation";
                                break;
                            }
                        case (AxisOrdering.XZY):
                        case (AxisOrdering.ZXY):
                            {
                                str = str + "Yrotation";
                                break;
                            }
                        case (AxisOrdering.XYZ):
                        case (AxisOrdering.YXZ):
                            {
                                str = str + "Zrotation";
                                break;
                            }
                    }
                }
            }
            return str;
        }
    }
}
