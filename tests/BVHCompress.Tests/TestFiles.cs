using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using BVHCompress;
using Xunit;

// Tests change the current folder and the console, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BVHCompress.Tests
{
    /// <summary>
    /// Paths and runs shared by the tests: the sample, a fresh temporary folder, the built program.
    /// </summary>
    static class TestFiles
    {
        public static string Sample
        {
            get
            {
                string dir = AppContext.BaseDirectory;
                while (!File.Exists(Path.Combine(dir, "samples", "sample.bvh")))
                    dir = Path.GetDirectoryName(dir);
                return Path.Combine(dir, "samples", "sample.bvh");
            }
        }

        public static string NewFolder()
        {
            string dir = Path.Combine(Path.GetTempPath(), "bvhc-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        /// <summary>
        /// Runs the built program in folder as a user does; fails when it runs past the limit.
        /// </summary>
        public static string Run(string folder, string args, out int exitCode)
        {
            ProcessStartInfo psi = new ProcessStartInfo("dotnet", "\"" + typeof(BVHAnalzye).Assembly.Location + "\" " + args);
            psi.WorkingDirectory = folder;
            psi.RedirectStandardOutput = true;
            using (Process p = Process.Start(psi))
            {
                var output = p.StandardOutput.ReadToEndAsync();
                if (!p.WaitForExit(300000))
                {
                    p.Kill(true);
                    Assert.Fail("the program ran past five minutes: " + args);
                }
                exitCode = p.ExitCode;
                return output.Result;
            }
        }

        /// <summary>
        /// Decodes a compressed file with the public call in folder and returns output.bvh's frames.
        /// </summary>
        public static List<double[]> Decode(string folder, string file)
        {
            Directory.SetCurrentDirectory(folder);
            new BVHAnalzye { Filename = file }.ExecuteDecompression();
            List<double[]> frames = new List<double[]>();
            BVHAnalzye.LoadBVHSkeleton(Path.Combine(folder, "output.bvh"), frames);
            return frames;
        }

        /// <summary>
        /// What a call writes to the console.
        /// </summary>
        public static string Console(Action action)
        {
            TextWriter old = System.Console.Out;
            StringWriter sw = new StringWriter();
            System.Console.SetOut(sw);
            try { action(); }
            finally { System.Console.SetOut(old); }
            return sw.ToString();
        }
    }
}
