using System;
using System.Globalization;
using System.IO;
using System.Linq;
using Xunit;

namespace BVHCompress.Tests
{
    /// <summary>
    /// The program run as a process in a temporary folder, as the README starts it.
    /// </summary>
    public class CommandLineTests
    {
        const int SampleFrames = 101;

        static readonly Lazy<(string Folder, string Output)> plainRun = new Lazy<(string, string)>(() =>
        {
            string folder = TestFiles.NewFolder();
            int code;
            string output = TestFiles.Run(folder, "\"" + TestFiles.Sample + "\" 17", out code);
            Assert.Equal(0, code);
            return (folder, output);
        });

        static string[][] Rows(string output)
        {
            return output.Split('\n', StringSplitOptions.RemoveEmptyEntries).Select(l => l.Trim().Split('\t')).ToArray();
        }

        [Fact]
        public void NoArgumentsPrintsUsage()
        {
            int code;
            string output = TestFiles.Run(TestFiles.NewFolder(), "", out code);
            Assert.Equal(0, code);
            Assert.Contains("Usage:", output);
            Assert.Contains("BVHCompress <file.bvh> <targetrate>", output);
        }

        [Fact]
        public void CompressSearchesDownToTheTargetAndWritesADecodableFile()
        {
            var (folder, output) = plainRun.Value;
            string[][] rows = Rows(output);
            Assert.All(rows, r => Assert.Equal(8, r.Length));
            Assert.Equal(new[] { "-3", "11", "15", "15", "2", "7" }, rows[0].Take(6));

            // The chosen setting's rate passes the target, and it is the printed rate of its file.
            string dataBin = Path.Combine(folder, "data.bin");
            double rate = new FileInfo(dataBin).Length / (double)SampleFrames;
            Assert.True(rate > 17, "rate " + rate);
            Assert.Contains(rate.ToString("F3"), rows.Select(r => r[6]));
            Assert.Equal(SampleFrames, TestFiles.Decode(folder, dataBin).Count);
        }

        [Fact]
        public void PerceptualMetricChangesTheErrorColumn()
        {
            string folder = TestFiles.NewFolder();
            int code;
            string[][] rows = Rows(TestFiles.Run(folder, "\"" + TestFiles.Sample + "\" 17 -p", out code));
            string[][] plain = Rows(plainRun.Value.Output);
            Assert.Equal(0, code);

            // The same first setting; SkTED now gives the weights too, so both rate and error differ.
            Assert.Equal(plain[0].Take(6), rows[0].Take(6));
            Assert.NotEqual(plain[0][6], rows[0][6]);
            Assert.NotEqual(double.Parse(plain[0][7], CultureInfo.InvariantCulture), double.Parse(rows[0][7], CultureInfo.InvariantCulture));
            Assert.True(File.Exists(Path.Combine(folder, "data.bin")));
        }

        [Fact]
        public void CurveModeWritesOneDecodableFilePerStepAndEnds()
        {
            // The search passes 30 bytes per frame on the sample, with a stride of 1 at the end: it
            // must end there.
            string folder = TestFiles.NewFolder();
            int code;
            TestFiles.Run(folder, "\"" + TestFiles.Sample + "\" 30 -c", out code);
            Assert.Equal(0, code);

            string[] steps = Directory.GetFiles(folder, "step*.bin").OrderBy(f => f).ToArray();
            Assert.NotEmpty(steps);
            for (int i = 0; i < steps.Length; i++)
            {
                Assert.Equal("step" + i.ToString("000") + ".bin", Path.GetFileName(steps[i]));
                Assert.Equal(SampleFrames, TestFiles.Decode(folder, steps[i]).Count);
            }
            Assert.True(File.Exists(Path.Combine(folder, "data.bin")));
        }
    }
}
