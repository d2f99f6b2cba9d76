/*
 * Predicts bits with one QuantizedStats per context, where the context is the last order bits
 * seen, and each bit updates only the model currently selected.
 */
namespace BVHCompress
{
    class ContextBinaryStats : IBinaryStats
    {
        QuantizedStats[] stats;
        int context;
        int mask;

        public ContextBinaryStats(int order)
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
            // Shifts the bit in and keeps the low order bits: with order 2, context 01 and a 1
            // give 11, then a 0 gives 10.
            this.context *= 2;
            if (val) this.context++;
            this.context &= this.mask;
        }

        public void UpdateValue(int val)
        {
        }
    }
}
