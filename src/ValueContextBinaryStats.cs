/*
 * Keeps one QuantizedStats per value of a context set from outside through UpdateValue; UpdateBit
 * trains the selected model and leaves the context unchanged.
 */
namespace BVHCompress
{
    class ValueContextBinaryStats : IBinaryStats
    {
        QuantizedStats[] stats;
        int context;
        int mask;

        public ValueContextBinaryStats(int order)
        {
            int n = 1 << order;
            this.mask = n - 1;
            this.stats = new QuantizedStats[n];
            for (int i = 0; i < n; i++)
                this.stats[i] = new QuantizedStats();
        }

        public uint ZeroCount
        {
            get { return stats[this.context].ZeroCount; }
        }

        public uint OneCount
        {
            get { return stats[this.context].OneCount; }
        }

        public void UpdateBit(bool val)
        {
            stats[this.context].UpdateBit(val);
        }

        public void UpdateValue(int val)
        {
            // Used directly as an index into stats, so val must lie in 0 to (1 << order) - 1.
            this.context = val;
        }
    }
}
