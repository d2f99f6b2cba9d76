/*
 * Holds a pair of vertex indices; the unoriented constructor stores the smaller index first, so
 * (3, 1) and (1, 3) become the same line.
 */
using System;

namespace BVHCompress
{
    public struct Line
    {
        public int V1;
        public int V2;

        public Line(int v1, int v2)
        {
            this.V1 = v1;
            this.V2 = v2;
        }

        public Line(int v1, int v2, bool oriented)
        {
            if (oriented)
            {
                this.V1 = v1;
                this.V2 = v2;
            }
            else
            {
                if (v1 < v2)
                {
                    this.V1 = v1;
                    this.V2 = v2;
                }
                else
                {
                    this.V1 = v2;
                    this.V2 = v1;
                }
            }
        }

        /// <summary>
        /// Builds a new two-element array on each call, so changing it leaves the line unchanged.
        /// </summary>
        public int[] Points
        {
            get
            {
                int[] p = new int[2];
                p[0] = V1;
                p[1] = V2;
                return p;
            }
        }

        /// <summary>
        /// Index 0 is V1 and 1 is V2; any other index throws on both read and write.
        /// </summary>
        public int this[int index]
        {
            get
            {
                switch (index)
                {
                    case 0:
                        return V1;
                    case 1:
                        return V2;
                    default:
                        throw new Exception("Index out of range. Line have only two vertices.");
                }
            }
            set
            {
                switch (index)
                {
                    case 0:
                        this.V1 = value;
                        break;
                    case 1:
                        this.V2 = value;
                        break;
                    default:
                        throw new Exception("Index out of range. Line have only two vertices.");
                }
            }
        }

        public override string ToString()
        {
            return string.Format("Line: [{0}, {1}]", V1, V2);
        }

        /// <summary>
        /// Compares in order, so oriented lines (1, 3) and (3, 1) differ; an object that is not a
        /// Line is never equal.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj is Line)
            {
                Line l = (Line)obj;
                if (l.V1 == this.V1 && l.V2 == this.V2)
                {
                    return true;
                }

                return false;
            }

            return false;
        }

        /// <summary>
        /// Equal lines give equal hashes; e.g. (2, 5) gives 2000 ^ 5 = 2005.
        /// </summary>
        public override int GetHashCode()
        {
            return V1 * 1000 ^ V2;
        }
    }
}
