using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Xunit;

namespace BVHCompress.Tests
{
    public class SearchTests
    {
        /// <summary>
        /// Runs a search on the sample with one range and the other settings fixed, and returns the
        /// settings that it tried.
        /// </summary>
        static double[][] Tried(StepCrossGenerator search)
        {
            List<double[]> data = new List<double[]>();
            Bone root = BVHAnalzye.LoadBVHSkeleton(TestFiles.Sample, data);
            BVHAnalzye a = new BVHAnalzye { Root = root, InputData = data, Weights = Enumerable.Repeat(1.0, data[0].Length).ToArray() };
            System.IO.Directory.SetCurrentDirectory(TestFiles.NewFolder());
            search.StepCrossGenerator_SetupDialogClosed();
            string output = TestFiles.Console(() => search.Execute(a));
            return output.Split('\n', StringSplitOptions.RemoveEmptyEntries)
                .Select(l => l.Split('\t').Take(6).Select(v => double.Parse(v, CultureInfo.InvariantCulture)).ToArray()).ToArray();
        }

        [Fact]
        public void SearchTriesOnlySettingsInsideTheirRanges()
        {
            // Upward from the start, no index goes below the range's min, even with a target rate.
            StepCrossGenerator up = new StepCrossGenerator { Output1Range = "-3:0.5:100", Output2Range = "12", Output3Range = "15", Output4Range = "15", Output5Range = "6", Output6Range = "4", UseTargetRate = true, TargetRate = 1000 };
            Assert.All(Tried(up), r => Assert.True(r[0] >= -3, "tried " + r[0]));

            // Downward, a range that counts down stops at its end, even with a target rate.
            StepCrossGenerator down = new StepCrossGenerator { Output1Range = "-3", Output2Range = "16", Output3Range = "15", Output4Range = "15", Output5Range = "6", Output6Range = "3:-1:1", UseTargetRate = true, TargetRate = 1000, Upwards = false };
            double[][] rows = Tried(down);
            Assert.Contains(rows, r => r[5] == 1);
            Assert.All(rows, r => Assert.True(r[5] >= 1, "tried stride " + r[5]));
        }
    }
}
