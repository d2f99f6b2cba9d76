/*
 * Round trips through BVHAnalzye and checks the decoded frames against the error that compression
 * reported, as AnimationComparerSkTED measures it. The tests also cover frame counts at chunk
 * edges, a global coefficient count above the channel count, the comparer on hand-made .ska files,
 * and the rules of the quantizers and their serialization.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Xunit;

namespace BVHCompress.Tests
{
    public class DecodingTests
    {
        /// <summary>
        /// Loads the skeleton and frames of bvh, then compresses them to data.bin in folder; the
        /// caller keeps the returned object to read its Error.
        /// </summary>
        static BVHAnalzye Compress(string bvh, string folder, double chunkBasisN = -3, int globalBasisN = 15)
        {
            List<double[]> data = new List<double[]>();
            Bone root = BVHAnalzye.LoadBVHSkeleton(bvh, data);
            BVHAnalzye a = new BVHAnalzye { Root = root, InputData = data, OutFile = Path.Combine(folder, "data.bin") };
            a.Execute(chunkBasisN, 12, globalBasisN, 15, 6, 4);
            return a;
        }

        /// <summary>
        /// Finds the one output line that starts with label and parses the number after it with the
        /// invariant culture; Single throws if the label is missing or printed twice.
        /// </summary>
        static double Printed(string output, string label)
        {
            string line = output.Split('\n').Single(l => l.StartsWith(label));
            return double.Parse(line.Substring(label.Length), CultureInfo.InvariantCulture);
        }

        [Fact]
        public void DecodedOutputDiffersFromTheSourceByTheReportedError()
        {
            string folder = TestFiles.NewFolder();
            BVHAnalzye a = Compress(TestFiles.Sample, folder);
            TestFiles.Decode(folder, "data.bin");

            // The sample's ZXY channels come back in the same order.
            Assert.Contains("CHANNELS 6 Xposition Yposition Zposition Zrotation Xrotation Yrotation", File.ReadAllText("output.bvh"));
            // Decoding wrote output.bvh to the current directory; the mean error between source
            // and output must equal the error that compression reported.
            string output = TestFiles.Console(() => new AnimationComparerSkTED().Compare(new[] { TestFiles.Sample, "output.bvh", "-me" }));
            Assert.Equal(a.Error, Printed(output, "Mean error = "), 1e-9);
            Assert.True(a.Error > 0);

            // Without the error pass the same frames are written.
            string decoded = File.ReadAllText("output.bvh");
            // A second decode of the same file without the error pass must write exactly the same
            // text.
            new BVHAnalzye { Filename = "data.bin", ComputeError = false }.ExecuteDecompression();
            Assert.Equal(decoded, File.ReadAllText("output.bvh"));
        }

        [Theory]
        [InlineData(240)]
        [InlineData(241)]
        public void FrameCountsAtChunkEdgesCompressAndDecode(int frames)
        {
            // 240 frames are two chunks of 120 and no remainder; 241 leave a chunk of one frame,
            // whose one coefficient stays under the threshold 0.5^-10.
            string folder = TestFiles.NewFolder();
            List<double[]> data = new List<double[]>();
            Bone root = BVHAnalzye.LoadBVHSkeleton(TestFiles.Sample, data);
            string bvh = Path.Combine(folder, "long.bvh");
            // Plays the sample forward, back and forward again so that no frame jumps: i = 100
            // gives frame 100, i = 101 frame 99, i = 200 frame 0 and i = 240 frame 40.
            BVHAnalzye.saveBVH(bvh, Enumerable.Range(0, frames).Select(i => data[i < 101 ? i : i < 201 ? 200 - i : i - 200]).ToList(), root);

            BVHAnalzye a = Compress(bvh, folder, -10);
            Assert.Equal(frames, TestFiles.Decode(folder, "data.bin").Count);
            string output = TestFiles.Console(() => new AnimationComparerSkTED().Compare(new[] { bvh, "output.bvh", "-me" }));
            Assert.Equal(a.Error, Printed(output, "Mean error = "), 1e-9);
        }

        [Fact]
        public void MoreGlobalCoefficientsThanChannelsTakeEveryChannel()
        {
            // The sample has 39 channels.
            string folder = TestFiles.NewFolder();
            // 42 global coefficients against 39 channels must still compress and decode every
            // frame.
            Compress(TestFiles.Sample, folder, -3, 42);
            Assert.Equal(101, TestFiles.Decode(folder, "data.bin").Count);
        }

        [Fact]
        public void CompareOnSkaFilesGivesSkTEDOrMeanError()
        {
            string folder = TestFiles.NewFolder();
            const int joints = 3, frames = 4;
            // Writes a .ska file with the joint and frame counts and a third header value, then
            // one x y z line per joint per frame; only joint 1 in frame 2 is shifted, by moved
            // along y.
            string Ska(double moved)
            {
                List<string> lines = new List<string> { joints.ToString(), frames.ToString(), "70.0" };
                for (int f = 0; f < frames; f++)
                    for (int j = 0; j < joints; j++)
                        lines.Add(string.Format(CultureInfo.InvariantCulture, "{0} {1} {2}", j * 10 + f, j * 5 + (f == 2 && j == 1 ? moved : 0), j));
                string file = Path.Combine(folder, "m" + moved + ".ska");
                File.WriteAllLines(file, lines);
                return file;
            }
            string a = Ska(0), b = Ska(0), c = Ska(3);

            double Run(params string[] args)
            {
                string output = TestFiles.Console(() => new AnimationComparerSkTED().Compare(args));
                return Printed(output, args.Contains("-me") ? "Mean error = " : "SkTED error = ");
            }

            // Identical files give zero under both metrics.
            Assert.Equal(0, Run(a, b));
            Assert.Equal(0, Run(a, b, "-me"));
            Assert.True(Run(a, c) > 0);
            // One coordinate off by 3 among 4 × 3 joint positions gives a mean of 3 / 12 = 0.25.
            Assert.Equal(3.0 / (frames * joints), Run(a, c, "-me"), 12);
        }

        [Fact]
        public void QuantizersKeepTheirRules()
        {
            UniformQuantizer u = new UniformQuantizer(0.25);
            CollectingUniformQuantizer cu = new CollectingUniformQuantizer(25);
            foreach (double v in new[] { -3.3, -0.12, 0, 0.13, 7.77 })
            {
                // Each value comes back within 0.125, half the step of u.
                Assert.InRange(Math.Abs(u.Restore(u.Quantize(v)) - v), 0, 0.125);
                Assert.InRange(Math.Abs(cu.Restore(cu.Quantize(v)) - v), 0, 0.125);
            }
            // After five quantized inputs cu holds five values.
            Assert.Equal(5, cu.Values.Count);

            // 8^(2/3) = 4 steps of 1, restored as 4^(3/2) = 8; the sign is kept.
            SqrQuantizer s = new SqrQuantizer(1);
            Assert.Equal(4, s.Quantize(8));
            Assert.Equal(-4, s.Quantize(-8));
            Assert.Equal(-8, s.Restore(-4), 9);

            // Serialize then Deserialize gives a quantizer with the same step.
            foreach (Func<IQuantizer>[] pair in new[]
            {
                new Func<IQuantizer>[] { () => new UniformQuantizer(0.3), () => new UniformQuantizer(1) },
                new Func<IQuantizer>[] { () => new SqrQuantizer(0.3), () => new SqrQuantizer(1) },
                new Func<IQuantizer>[] { () => new CollectingUniformQuantizer(30), () => new CollectingUniformQuantizer(1) },
            })
            {
                // back starts with another step, so only Deserialize can make its results match
                // those of q.
                IQuantizer q = pair[0](), back = pair[1]();
                MemoryStream ms = new MemoryStream();
                q.Serialize(ms);
                ms.Position = 0;
                back.Deserialize(ms);
                Assert.Equal(q.Quantize(5.5), back.Quantize(5.5));
                Assert.Equal(q.Restore(7), back.Restore(7));
            }

            // LloydMax levels sit at the means of their training samples; it does not serialize.
            LloydMax lm = new LloydMax();
            // Three clusters around −2, 0 and 4, each trained to its mean.
            lm.Train(new[] { -2.1, -2.0, -1.9, 0.0, 0.1, -0.1, 3.9, 4.0, 4.1 }, 1.0);
            Assert.Equal(-2.0, lm.Restore(lm.Quantize(-2.05)), 9);
            Assert.Equal(0.0, lm.Restore(lm.Quantize(0.05)), 9);
            Assert.Equal(4.0, lm.Restore(lm.Quantize(3.95)), 9);
            Assert.Throws<NotSupportedException>(() => lm.Serialize(new MemoryStream()));

            // Samples all below zero, or within one step, still train; zero falls in the last level.
            lm.Train(new[] { -5.3, -4.9, -2.9, -2.5 }, 1.0);
            // −2.7 is the mean of −2.9 and −2.5, the level nearest zero.
            Assert.Equal(-2.7, lm.Restore(lm.Quantize(0)), 9);
            lm.Train(new[] { 0.3, 0.3 }, 1.0);
            // Two equal samples give a single level at 0.3.
            Assert.Equal(0.3, lm.Restore(lm.Quantize(0.25)), 9);
        }
    }
}
