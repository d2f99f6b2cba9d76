/*
 * Writes four blocks back to back into one stream, each followed by a marker byte, then decodes
 * them in order; a marker read right after each decode proves that decode consumed exactly its own
 * block.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace BVHCompress.Tests
{
    public class ArithCoderTests
    {
        [Fact]
        public void BlocksBackToBackDecodeInOrderAndLeaveTheStreamAfterEach()
        {
            Random r = new Random(1);
            // All zeros, random values, the int extremes (int.MinValue needs the full 32-bit
            // length) and an empty block, which holds only its two length fields.
            int[][] blocks =
            {
                new int[10000],
                Enumerable.Range(0, 10000).Select(i => r.Next(-1000, 1001)).ToArray(),
                new[] { int.MinValue, int.MaxValue, 0, -1, 1, int.MinValue + 1, int.MaxValue - 1 },
                new int[0],
            };
            MemoryStream ms = new MemoryStream();
            long[] sizes = new long[blocks.Length];
            for (int i = 0; i < blocks.Length; i++)
            {
                long start = ms.Position;
                ArithCoder.encode(blocks[i], ms);
                sizes[i] = ms.Position - start;
                ms.WriteByte((byte)(0xA0 + i));
            }

            ms.Position = 0;
            for (int i = 0; i < blocks.Length; i++)
            {
                Assert.Equal(blocks[i], ArithCoder.decode(ms));
                Assert.Equal(0xA0 + i, ms.ReadByte());
            }
            Assert.Equal(ms.Length, ms.Position);

            // Each zero costs only a well-predicted flag, and random values must spend between 1.1
            // and 2.4 bytes each.
            Assert.True(sizes[0] < 200, "zeros: " + sizes[0]);
            Assert.InRange(sizes[1], 11000, 24000);
        }
    }
}
