/*
 * Models a bit's probability as one of 127 shared states whose ZeroCount and OneCount always sum
 * to 1024, ZeroCount falling from about 1005 to about 19 as the state rises. Each instance stores
 * only its state index, starting at the even 512/512 state 63, and every bit moves it through
 * transition tables built once for all instances.
 */
using System;

namespace BVHCompress
{
    class QuantizedStats : IBinaryStats
    {
        static int[] p0, p1;
        static int[] trans0, trans1;

        static QuantizedStats()
        {
            p0=new int[127];
            p1=new int[127];
            trans0 = new int[127];
            trans1 = new int[127];

            double p0init = 0.5;
            // Ratio between neighbouring states on the ones side: after 63 steps p0init reaches
            // 0.5 × 0.0375, about 19 of 1024.
            double increment = Math.Pow(0.0375,1.0/63.0);



            p0[63] = 512;
            p1[63] = 512;


            trans0[63] = 62;
            trans1[63] = 64;

            for (int i = 1; i < 64; i++)
            {
                p0init *= increment;

                p0[63 + i] = (int)(1024 * p0init);
                p1[63 + i] = (1024 - p0[63 + i]);

                p1[63 - i] = (p0[63 + i]);
                p0[63 - i] = (p1[63 + i]);

                // A bit agreeing with the state's lean moves it one state further out; the
                // opposite bit jumps toward the middle.
                trans1[63 + i] = 63+i+1;
                trans0[63 - i] = 63-i-1;

                // Target ZeroCount after a zero: the old p0 pulled toward 1 by a weight of 1 -
                // increment; the walk stops at the last state still below it. For state 64 the
                // target is about 513, so a zero returns it to 63.
                double diffp0 = increment * p0init + (1-increment);
                int diff = (int)(1024 * diffp0);
                int t = 63+i;
                while (p0[t-1] < diff)
                    t--;

                trans0[63 + i] = t;
                // Mirror of the same jump for a one in the zero-leaning state 63 - i.
                trans1[63 - i] = 126 - t;
            }

            // The loop leaves trans1[126] at 127 and trans0[0] at -1, outside the table, so both
            // ends are pinned to stay in place.
            trans1[126] = 126;
            trans0[0] = 0;


        }
                
        int internalState=63;

        public uint ZeroCount { get { return (uint)p0[this.internalState]; } }
        public uint OneCount { get { return (uint)p1[this.internalState]; } }

        public void UpdateBit(bool val)
        {
            if (val)
                internalState = trans1[this.internalState];
            else
                internalState = trans0[this.internalState];

        }

        public void UpdateValue(int val)
        {
        }

        public QuantizedStats()
        {
        }
        public QuantizedStats(int index, int count)
        {

            int onesCount=1;
            int zeroesCount=1;

            for (int j = 0; j < count; j++)
            {
                if (((index >> j) & 1) > 0)
                    onesCount++;
                else
                    zeroesCount++;
            }

            // Estimate from the low count bits of index, each tally starting at 1: index 0b011
            // with count 3 gives 3 ones and 2 zeros, so ZeroCount is 2 × 1024 / 5 = 409 and the
            // state lands a few steps above 63.
            zeroesCount = (zeroesCount * 1024) / (count + 2);
            onesCount = (onesCount * 1024) / (count + 2);



            // Starts from the zero-leaning side and stops at the first state whose p0 does not
            // exceed the estimate, or at the last state, 126.
            this.internalState = 0;
            while (this.internalState<126 && zeroesCount < p0[this.internalState])
            {
                this.internalState++;
            }
        }
    }
}
