using System;
using System.IO;
using System.Numerics;

namespace BVHCompress
{
    /// <summary>
    /// Adaptive binary arithmetic (range) coder for blocks of ints. Each int becomes a zero flag, a
    /// sign, the bit length of its magnitude in unary and the bits below the top one, in the
    /// Exp-Golomb manner, and every bit is coded with the probability of its own adaptive model.
    /// A block is the symbol count (Int32), the coded byte length (Int32) and the coded bytes, so
    /// decode leaves the stream exactly after the block that encode wrote.
    /// </summary>
    public static class ArithCoder
    {
        public static void encode(int[] data, Stream target)
        {
            MemoryStream coded = new MemoryStream();
            RangeCoder coder = new RangeCoder(coded);
            Models models = new Models();
            foreach (int v in data)
            {
                codeValue(coder, models, v);
            }
            coder.Flush();

            BinaryWriter bw = new BinaryWriter(target);
            bw.Write(data.Length);
            bw.Write((int)coded.Length);
            bw.Write(coded.GetBuffer(), 0, (int)coded.Length);
            bw.Flush();
        }

        public static int[] decode(Stream source)
        {
            BinaryReader br = new BinaryReader(source);
            int[] data = new int[br.ReadInt32()];
            RangeCoder coder = new RangeCoder(br.ReadBytes(br.ReadInt32()));
            Models models = new Models();
            for (int i = 0; i < data.Length; i++)
            {
                data[i] = codeValue(coder, models, 0);
            }
            return data;
        }

        /// <summary>
        /// The bit models of one block; encoder and decoder start from the same fresh set.
        /// </summary>
        private class Models
        {
            // The context of the last two zero flags follows runs of zeros.
            public IBinaryStats zero = new ContextBinaryStats(2);
            public IBinaryStats sign = new QuantizedStats();
            // Contexts: the unary position, and the position of a magnitude bit.
            public IBinaryStats length = new ValueContextBinaryStats(5);
            public IBinaryStats bits = new ValueContextBinaryStats(5);
        }

        /// <summary>
        /// Codes v when encoding and returns it; when decoding, v is ignored and the decoded value
        /// is returned. One routine for both keeps the two sides in step.
        /// </summary>
        private static int codeValue(RangeCoder coder, Models models, int v)
        {
            if (!coder.Code(models.zero, v != 0)) return 0;
            bool negative = coder.Code(models.sign, v < 0);
            long magnitude = Math.Abs((long)v);
            int n = 64 - BitOperations.LeadingZeroCount((ulong)magnitude);

            // The bit length, 1 … 32, in unary; length 32 (int.MinValue) needs no end bit.
            int length = 1;
            while (length < 32)
            {
                models.length.UpdateValue(length - 1);
                if (!coder.Code(models.length, length < n)) break;
                length++;
            }

            long result = 1;
            for (int j = length - 2; j >= 0; j--)
            {
                models.bits.UpdateValue(j);
                result = result * 2 + (coder.Code(models.bits, ((magnitude >> j) & 1) != 0) ? 1 : 0);
            }
            return (int)(negative ? -result : result);
        }

        /// <summary>
        /// A binary range coder with a 32-bit range. The zero interval comes first: a bit is zero
        /// when the code lies below ZeroCount / (ZeroCount + OneCount) of the range.
        /// </summary>
        private class RangeCoder
        {
            private const uint Top = 1u << 24;

            private uint range = 0xFFFFFFFF;
            private ulong low;
            private byte cache;
            private long cacheSize = 1;
            private Stream output;

            private uint code;
            private byte[] input;
            private int inputPos;

            public RangeCoder(Stream output)
            {
                this.output = output;
            }

            public RangeCoder(byte[] input)
            {
                this.input = input;
                for (int i = 0; i < 5; i++) code = (code << 8) | nextByte();
            }

            /// <summary>
            /// Encodes bit, or decodes one and ignores bit; the model then learns the coded bit.
            /// </summary>
            public bool Code(IBinaryStats model, bool bit)
            {
                uint zeros = model.ZeroCount;
                uint bound = (uint)((ulong)range * zeros / (zeros + model.OneCount));
                if (input != null) bit = code >= bound;
                if (bit)
                {
                    low += bound;
                    code -= bound;
                    range -= bound;
                }
                else
                {
                    range = bound;
                }
                model.UpdateBit(bit);
                while (range < Top)
                {
                    range <<= 8;
                    if (input != null) code = (code << 8) | nextByte();
                    else shiftLow();
                }
                return bit;
            }

            public void Flush()
            {
                for (int i = 0; i < 5; i++) shiftLow();
            }

            private byte nextByte()
            {
                return inputPos < input.Length ? input[inputPos++] : (byte)0;
            }

            /// <summary>
            /// Writes the top byte of low once no later carry can change it; a run of 0xFF bytes
            /// waits in cacheSize until the carry is known.
            /// </summary>
            private void shiftLow()
            {
                if (low < 0xFF000000UL || low > 0xFFFFFFFFUL)
                {
                    byte carry = (byte)(low >> 32);
                    byte pending = cache;
                    do
                    {
                        output.WriteByte((byte)(pending + carry));
                        pending = 0xFF;
                    }
                    while (--cacheSize != 0);
                    cache = (byte)(low >> 24);
                }
                cacheSize++;
                low = (low & 0x00FFFFFF) << 8;
            }
        }
    }
}
