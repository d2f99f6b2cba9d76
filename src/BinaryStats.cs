/*
 * Keeps adaptive counts of zero and one bits, both starting at 1 so neither is ever zero, and maps
 * a target below ZeroCount to a zero bit.
 */
namespace BVHCompress
{
    class BinaryStats:IBinaryStats
    {
        

        uint p0=1;
        uint p1=1;

        public uint ZeroCount
        {
            get { return this.p0; }
            set { this.p0=value; }
        }

        public uint OneCount
        {
            get { return this.p1; }
            set { this.p1=value; }
        }

        public BinaryStats()
        {

        }

        public void UpdateBit(bool val)
        {
            if (val) this.p1++; else this.p0++;
        }

        public void UpdateValue(int val)
        {
        }

        /// <summary>
        /// With ZeroCount 3, targets 0 to 2 give false and 3 or more give true.
        /// </summary>
        public bool getBit(int target)
        {
            if (target < this.p0) return false;
            return true;
        }
    }
}
