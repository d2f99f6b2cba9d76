/*
 * Compresses a BVH file to a target rate given in bytes per frame. It loads the skeleton and
 * frames, then computes per-channel weights by noise sensitivity. Next it hill-climbs over six
 * parameter ranges until the rate passes the target. Finally it runs the compressor once more with
 * the chosen parameters.
 */
using System;
using System.Collections.Generic;

namespace BVHCompress
{
    class Program
    {
        static void Main(string[] args)
        {            
            // With no arguments, only the usage text is printed.
            if (args.Length == 0)
            {
                writeHelp();
                return;
            }
            //process command line --------
            bool useSkTED = false, curveMode = false;
            // Flags are checked at every position, but the file path must still be args[0] and the
            // rate args[1].
            foreach (string s in args)
            {
                if (s == "-p") useSkTED = true;
                if (s == "-c") curveMode = true;
            }
            List<double[]> inputData = new List<double[]>();
            // Fills inputData with one channel array per frame and returns the root bone.
            Bone root = BVHAnalzye.LoadBVHSkeleton(args[0], inputData);
            bool doWeights = true;
            double[] channelWeights=null;
            if (doWeights)
            {
                 BVHWeights weights = new BVHWeights(useSkTED);
                weights.Root = root; weights.InputData = inputData;
                weights.Execute();
                channelWeights = weights.Result;
            }
            BVHAnalzye compressor = new BVHAnalzye();
            compressor.Root = root;
            compressor.InputData = inputData;
            compressor.Weights = channelWeights;
            compressor.UseSkTED = useSkTED;
            StepCrossGenerator search = new StepCrossGenerator();
            // Each range is min:step:max, and index k means min+k*step: Output1 at index 4 is
            // -3+4*0.5 = -1, and Output6 at index 3 is 7-3 = 4.
            search.Output1Range = "-3:0.5:100"; search.Output2Range = "11:1:40"; search.Output3Range = "15:3:400"; search.Output4Range = "15:1:50"; search.Output5Range = "2:1:400"; search.Output6Range = "7:-1:1";
            // This must follow the range setup, since it parses those strings into the arrays the
            // search steps through.
            search.StepCrossGenerator_SetupDialogClosed();
            // A fixed "." separator makes a rate such as "30.5" parse the same under any culture.
            System.Globalization.NumberFormatInfo info = new System.Globalization.NumberFormatInfo();
            info.NumberDecimalSeparator = ".";
            // The search climbs downward from the smallest indices and stops once a step's rate
            // exceeds the target.
            search.UseTargetRate = true; search.TargetRate = Double.Parse(args[1], info); search.Upwards = false;
            search.CurveMode = curveMode;
            double[] pars =  search.Execute(compressor);
            // pars[2] and pars[5] are cast to int, matching the casts in the search's own runs.
            compressor.Execute(pars[0], pars[1], (int)pars[2], pars[3], pars[4], (int)pars[5]);
        }
        static void writeHelp()
        {
            Console.WriteLine("BVH compression tool, version 0.5");
            Console.WriteLine("");
            Console.WriteLine("Created at Example Institute");
            Console.WriteLine("Usage:");
            Console.WriteLine("BVHCompress <file.bvh> <targetrate>");
            Console.WriteLine("<targetrate> is a target data rate in bytes per frame. 30 bpf usually provide results close to the original.");
            Console.WriteLine("Optional parameters:");
            Console.WriteLine("-p use perceptual metric SkTED");
            Console.WriteLine("-c curve mode - creates a sequence of increasingly accurate compressed files up to the target rate");
            Console.WriteLine("");
            Console.WriteLine("Report problems to j.doe@research.example");
            Console.WriteLine("For commercial use please contact j.doe@research.example or a.smith@research.example");
            Console.WriteLine("");
            Console.WriteLine("Algorithm based on J. Doe, A. Smith: Rate-distortion optimized compression of motion capture data, Proceedings of Eurographics 2014, 2014.");
            Console.WriteLine("Please cite.");
        }
    }
}
