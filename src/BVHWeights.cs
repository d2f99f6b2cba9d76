/*
 * Estimates how much each animation channel matters by adding random noise to that one channel in
 * every frame and measuring how far the skeleton's joints move. Execute drives this. For each
 * channel it builds a noisy copy of all frames. It then either has md sum joint displacement over
 * blocks of 100 frames through ThreadedExecution, or asks the SkTED comparer to score the original
 * against the noisy animation. Root and InputData must be set before Execute, and the per-channel
 * values end up in Result.
 */
using System;
using System.Collections.Generic;

namespace BVHCompress
{
    class BVHWeights
    {
        bool useExternalMetric;
        string filename = "";
        List<double[]> inputData;
        /// <summary>
        /// Rotation channel values are multiplied by this before use, turning degrees into radians.
        /// </summary>
        double conv = Math.PI / 180;
        /// <summary>
        /// Noise is drawn uniformly from [-noiseMax/2, noiseMax/2), so the default 1 gives offsets
        /// within ±0.5.
        /// </summary>
        double noiseMax = 1;
        int subsample = 100;

        /// <summary>
        /// Seeded with 0, so the same input yields the same noise and weights on every run.
        /// </summary>
        Random r = new Random(0);
        int channelCount;

        double[] result;
        Bone root;

        public BVHWeights(bool useSkTED)
        {
            // SkTED computes the weights when asked for; otherwise the mean deviation does
            this.useExternalMetric = useSkTED;
        }
        public bool UseExternalMetric { get { return useExternalMetric; } set { useExternalMetric = value; } }
        public string Filename { get { return filename; } set { filename = value; } }
        public List<double[]> InputData { get { return inputData; } set { inputData = value; } }

        /// <summary>
        /// coordinates of all joints of the bone skeleton when every bone rotates in Z, Y, X order;
        /// the weights use BVHAnalzye.getPoints, which follows each bone's own ordering
        /// </summary>
        /// <param name="root"></param>
        /// <param name="frameData"></param>
        /// <returns></returns>
        Point3D[] getPoints(Bone root, double[] frameData)
        {
            List<Point3D> result = new List<Point3D>();
            Transform3D2 t = new Transform3D2();
            t.SetIdentity();
            t.AddTranslation(root.oX, root.oY, root.oZ);
            // The root's first three channels are translations added after its offset; the next
            // three are rotations applied Z, then Y, then X.
            t.AddTranslation(frameData[root.channels[0]], frameData[root.channels[1]], frameData[root.channels[2]]);
            t.AddRotationZ(frameData[root.channels[3]] * conv);
            t.AddRotationY(frameData[root.channels[4]] * conv);
            t.AddRotationX(frameData[root.channels[5]] * conv); 
            // A joint's position is its transformed origin; points are added depth-first, each
            // parent before its children.
            Point3D p = t.Transform(new Point3D(0, 0, 0));
            result.Add(p);
            foreach (Bone item in root.children)
            {
                addPoints(result, t, item, frameData);
            }
            return result.ToArray();
        }
        void addPoints(List<Point3D> result, Transform3D2 t, Bone b, double[] frameData)
        {
            Transform3D2 t1 = new Transform3D2();
            t1.SetIdentity();
            t1.AddTranslation(b.oX, b.oY, b.oZ);
            // Bones without channels contribute only their offset.
            if (b.channels != null)
            {
                t1.AddRotationZ(frameData[b.channels[0]] * conv);
                t1.AddRotationY(frameData[b.channels[1]] * conv);
                t1.AddRotationX(frameData[b.channels[2]] * conv);
            }
            // The parent transform goes on the left, so the child's offset and rotation act in the
            // parent's frame.
            t1 = t * t1;
            Point3D p = t1.Transform(new Point3D(0, 0, 0));
            result.Add(p);
            foreach (Bone item in b.children)
            {
                addPoints(result, t1, item, frameData);
            }
        }
        public static Line[] getSkeleton(Bone root)
        {
            List<Line> result = new List<Line>();
            foreach (Bone item in root.children)
            {
                addLines(result, item);
            }
            return result.ToArray();
        }
        static void addLines(List<Line> result, Bone b)
        {
            // Each bone below the root yields one line from its parent's tipIndex to its own.
            result.Add(new Line(b.parent.tipIndex, b.tipIndex));
            foreach (Bone item in b.children)
            {
                addLines(result, item);
            }
        }

        public double NoiseMax { get { return noiseMax; } set { noiseMax = value; } }
        public int ChannelCount { get { return channelCount; } set { channelCount = value; } }
        public int Subsample { get { return subsample; } set { subsample = value; } }
        /// <summary>
        /// this method computes channel-specific weights from the effect of noise added to each channel
        /// </summary>
        public void Execute()
        {
            int pointCount = 0;
            // The first frame only fixes the joint count used for averaging.
            Point3D[] pts = BVHAnalzye.getPoints(root, inputData[0]);
            pointCount = pts.Length;
            channelCount = inputData[0].Length;
            AnimationComparerSkTED skted = null;
            if (useExternalMetric) skted = new AnimationComparerSkTED();
            double[] agg = new double[channelCount];
            for (int channelId = 0; channelId < channelCount; channelId++)
            {
                // A fresh copy per channel keeps the noise on one channel; earlier channels' noise
                // does not carry over.
                double[][] source = new double[inputData.Count][];
                for (int i = 0; i < source.Length; i++)
                {
                    source[i] = new double[inputData[0].Length];
                    for (int j = 0; j < inputData[0].Length; j++)
                    {
                        source[i][j] = inputData[i][j];
                    }
                }
                for (int i = 0; i < source.Length; i++)
                {
                    source[i][channelId] += (r.NextDouble() - 0.5) * noiseMax;
                }
                // One block index per 100 frames: 250 frames give 3 blocks (0–99, 100–199,
                // 200–249), and 200 frames also give 3, the last summing to 0.
                object[] objs = new object[source.Length / 100 + 1];
                for (int i = 0; i < objs.Length; i++) objs[i] = i;
                if (!useExternalMetric)
                {
                    ThreadedExecution<object, double> exec = new ThreadedExecution<object, double>(objs, md);
                    // The order must match md's reads: noisy frames, root, original frames.
                    exec.Params = new object[] { source, root, inputData };
                    double[] blockSums = exec.Execute();
                    double res = 0;
                    for (int i = 0; i < blockSums.Length; i++) res += blockSums[i];
                    // Mean displacement per joint per frame; for example, a total of 600 over 100
                    // frames and 20 joints gives 0.3.
                    res /= source.Length * pointCount;
                    agg[channelId] = res;
                }
                else//use skt'ed
                {
                    List<double[]> b = new List<double[]>();
                    b.AddRange(source);
                    // The original animation goes first and the noisy one second, on the same
                    // skeleton; the score becomes the weight unchanged.
                    agg[channelId] = skted.Compare(inputData, root,b, root); 
                }
            }
            result = agg;
        }

        /// <summary>
        /// mean deviation - alternative to SkTED
        /// </summary>
        /// <param name="indices"></param>
        /// <param name="pars"></param>
        /// <returns></returns>
        private double[] getMD(List<int> indices, object[] pars)
        {
            // For each listed frame, every channel is perturbed separately and the joint
            // displacement is summed per channel, with no averaging.
            double[] result = new double[channelCount];
            Bone root = (Bone)pars[0];
            foreach (int index in indices)
            {
                Point3D[] orig = BVHAnalzye.getPoints(root, inputData[index]);
                for (int i = 0; i < result.Length; i++)
                {
                    // Cloning per channel makes each perturbation start from the unmodified frame.
                    double[] mod = (double[])inputData[index].Clone();
                    mod[i] += (r.NextDouble() - 0.5) * noiseMax;
                    Point3D[] mod2 = BVHAnalzye.getPoints(root, mod);
                    for (int j = 0; j < orig.Length; j++)
                    {
                        result[i] += (orig[j] - mod2[j]).Abs();
                    }
                }
            }
            return result;
        }

        //computes mean deviation 
        private double md(object start, object[] args)
        {
            double[][] source = (double[][])args[0];
            List<double[]> original = (List<double[]>)args[2];
            Bone root = (Bone)args[1];
            double result = 0;
            // Block st covers frames st*100 to st*100+99, so block 2 covers 200–299; indices past
            // the end are skipped.
            int st = (int)start;
            for (int i = 0; i < 100; i++)
            {
                int index = st * 100 + i;
                if (index < source.Length)
                {
                    double[] noisyFrame = source[index];
                    Point3D[] originalPoints = BVHAnalzye.getPoints(root, original[index]);
                    Point3D[] noisyPoints = BVHAnalzye.getPoints(root, noisyFrame);
                    for (int j = 0; j < originalPoints.Length; j++)
                    {
                        result += (noisyPoints[j] - originalPoints[j]).Abs();
                    }
                }
            }
            return result;
        }
        public double[] Result { get { return result; } set { result = value; } }
        public Bone Root { get { return root; } set { root = value; } }
    }
}
