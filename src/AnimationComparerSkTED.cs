/*
 * Measures how far a distorted animation of 3D points strays from an original one, either as a
 * speed-relative temporal error or, with the "-me" flag, as the plain mean joint distance. Inputs
 * arrive as point arrays, as SKA text files read by loadSKA, or as two BVH skeletons whose frames
 * getPoints turns into positions in chunks of 90. Execute first fills the shared speeds and counts
 * tables from the original alone, then scores every frame from 1 on against those tables, so the
 * two phases must run in that order. The distorted animation needs at least as many frames and
 * points as the original.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace BVHCompress
{
    public class AnimationComparerSkTED
    {
        private bool recomputeIncidence = false;
        #region Property def

        /// <summary>
        /// Added as a fourth, time-like term under every square root, so a point at rest still has
        /// step length 0.003 and the average speed that tempError divides by never drops to zero.
        /// </summary>
        private double frameDistance = 0.003;
        /// <summary>
        /// Half-width of the speed window: a step ending at frame f counts toward frames f-5 to
        /// f+4, clipped to the animation.
        /// </summary>
        private int wsize = 5;

        private Point3D[][] original;
        private Point3D[][] distorted;

        private int pointCount;
        private int frameCount;

        /// <summary>
        /// Reciprocal of the first frame's bounding-box diagonal; every displacement is multiplied
        /// by it, so uniformly scaling or moving both animations leaves the score unchanged.
        /// </summary>
        private double invMaxDiag;

        /// <summary>
        /// Per frame and point, the sum of windowed step lengths and how many steps were added;
        /// their quotient is the local average speed used by tempError.
        /// </summary>
        private double[,] speeds;
        private int[,] counts;

        /// <summary>
        /// Last SkTED score from Execute, exposed by Result; MeanError does not write it.
        /// </summary>
        double result;

        /// <summary>
        /// Set by Compare(string[]) when "-me" is present and never cleared, so later Compare calls
        /// on this instance keep choosing MeanError, except Compare(Point3D[][], Point3D[][]).
        /// </summary>
        bool useME = false;
        #endregion

        #region Constructors and initialization
        public AnimationComparerSkTED()
            : base()
        {

        }

        public double FrameDistance
        {
            get { return this.frameDistance; }
            set { this.frameDistance = value; }
        }

        public int SpeedWindowSize
        {
            get { return this.wsize; }
            set { this.wsize = value; }
        }

        public bool RecomputeIncidence
        {
            get { return this.recomputeIncidence; }
            set { this.recomputeIncidence = value; }
        }

        public Point3D[][] Distorted
        {
            get { return this.distorted; }
            set { this.distorted = value; }
        }

        public Point3D[][] Original
        {
            get { return this.original; }
            set { this.original = value; }
        }
        #endregion

        public double Execute()
        {


            #region Initialize
            // Frame count, point count and scale all come from the original; frame 0 fixes the
            // point count used for every frame.
            this.frameCount = this.original.Length;

            Point3D[] p0 = this.original[0];
            this.pointCount = p0.Length;

            double maxDiag = this.bbdiag(p0);
            this.invMaxDiag = 1.0 / maxDiag;

            double result = 0;

            // Fresh zeroed tables on each run, since speedCount only adds into them.
            speeds = new double[this.frameCount, this.pointCount];
            counts = new int[this.frameCount, this.pointCount];
            #endregion


            #region all speed with window error
            // One task per point; speedCount writes only column p of speeds and counts, so tasks
            // for different points share no cells.
            object[] pointindices = new object[this.pointCount];
            int i;
            for (i = 0; i < this.pointCount; i++)
            {
                pointindices[i] = i;
            }

            ThreadedExecution<object, object> tsc = new ThreadedExecution<object, object>(pointindices, speedCount);
            object[] otherResults = tsc.Execute();

            #endregion


            #region Temporal errors per frame
            // Frames 1 to frameCount-1 only, because tempError compares each frame with the one
            // before it.
            pointindices = new object[this.frameCount - 1];

            for (i = 0; i < this.frameCount - 1; i++)
            {
                pointindices[i] = i + 1;
            }

            ThreadedExecution<object, object> tscr = new ThreadedExecution<object, object>(pointindices, tempError);
            otherResults = tscr.Execute();
            #endregion


            for (int t = 0; t < this.frameCount - 1; t++)
            {
                result += (double)otherResults[t];
            }

            // Averages over every point and every scored frame, e.g. 3 points and 11 frames divide
            // the sum by 30; at least two frames are needed for a nonzero divisor.
            result /= (this.pointCount * (this.frameCount - 1));

            
            // The local result shadows the field and is copied into it here so Result can return
            // it.
            this.result = result;
            return result;
        }



        #region Auxiliary
        /// <summary>
        /// Calculates the BBox's diagonal
        /// </summary>
        /// <param name="p">BBox's input point</param>
        /// <returns>Euclidean distance from min bbox corner to max bbox corner</returns>
        private double bbdiag(Point3D[] p)
        {
            Point3D min = p[0];
            Point3D max = p[0];

            // Both corners start at the first point, so the scan begins at index 1; Abs of their
            // difference gives the diagonal length.
            for (int i = 1; i < p.Length; i++)
            {
                if (p[i].X < min.X) min.X = p[i].X;
                if (p[i].Y < min.Y) min.Y = p[i].Y;
                if (p[i].Z < min.Z) min.Z = p[i].Z;

                if (p[i].X > max.X) max.X = p[i].X;
                if (p[i].Y > max.Y) max.Y = p[i].Y;
                if (p[i].Z > max.Z) max.Z = p[i].Z;
            }

            return (max - min).Abs();
        }

        #endregion

        #region Speed accumulation per point
        /// <summary>
        /// Adds the length of each step of point p, from frame f-1 to f, into every frame of the
        /// window [f-wsize, f+wsize) clipped to [0, frameCount). With wsize 5, the step into frame
        /// 1 reaches frames 0 to 5 and the step into frame 10 reaches frames 5 to 14. As long as
        /// wsize is at least 1, each frame from 1 on receives at least its own step, so the counts
        /// read by tempError are nonzero.
        /// </summary>
        private object speedCount(object point, params object[] parameters)
        {
            int p = (int)point;
            for (int f = 1; f < this.frameCount; f++)
            {
                Point3D[] c = this.original[f];
                Point3D[] anterior = this.original[f - 1];

                Point3D p0 = anterior[p];
                Point3D p1 = c[p];

                double xd = (p0.X - p1.X) * this.invMaxDiag;
                double yd = (p0.Y - p1.Y) * this.invMaxDiag;
                double zd = (p0.Z - p1.Z) * this.invMaxDiag;

                double d = Math.Sqrt(xd * xd + yd * yd + zd * zd + this.frameDistance * this.frameDistance);

                int istart = Math.Max(0, f - this.wsize);
                int iend = Math.Min(this.frameCount, f + this.wsize);

                for (int q = istart; q < iend; q++)
                {
                    speeds[q, p] += d;
                    counts[q, p]++;
                }

            }

            return null;
        }
        #endregion

        #region Temporal error per frame
        /// <summary>
        /// Scores one frame: for every point, the distorted step length from the previous frame
        /// minus the original one, divided by the point's average windowed speed at this frame,
        /// taken in absolute value and summed over points. Steps use the original's scale and the
        /// time term, so a distortion that shifts a point by the same offset in both frames adds
        /// nothing.
        /// </summary>
        private object tempError(object frame, params object[] parameters)
        {
            int frameIndex = (int)frame;

            double result = 0;
            Point3D[] c = this.original[frameIndex];
            Point3D[] d = this.distorted[frameIndex];

            Point3D[] anterior = this.original[frameIndex - 1];
            Point3D[] anteriord = this.distorted[frameIndex - 1];

            for (int p = 0; p < this.pointCount; p++)
            {
                Point3D p0 = anterior[p];
                Point3D p1 = anteriord[p];
                Point3D pc = c[p];
                Point3D pd = d[p];

                double xd = (p0.X - pc.X) * this.invMaxDiag;
                double yd = (p0.Y - pc.Y) * this.invMaxDiag;
                double zd = (p0.Z - pc.Z) * this.invMaxDiag;

                double dorig = Math.Sqrt(xd * xd + yd * yd + zd * zd + this.frameDistance * this.frameDistance);

                xd = (p1.X - pd.X) * this.invMaxDiag;
                yd = (p1.Y - pd.Y) * this.invMaxDiag;
                zd = (p1.Z - pd.Z) * this.invMaxDiag;

                double ddist = Math.Sqrt(xd * xd + yd * yd + zd * zd + this.frameDistance * this.frameDistance);

                // If the original step is 0.010, the distorted one 0.012 and the average speed
                // 0.020, this point adds 0.002 / 0.020 = 0.1.
                double d1 = ddist - dorig;

                double spd = this.speeds[frameIndex, p] / this.counts[frameIndex, p];

                result += Math.Abs(d1 / spd);
            }

            return result;
        }
        #endregion


        public double Result
        {
            get { return this.result; }
            set { this.result = value; }
        }

        /// <summary>
        /// Loads BVH and SKA files and makes the comparison.
        /// </summary>
        /// <param name="args">The input arguments</param>
        public void Compare(string[]args)
        {

            // The flag may appear anywhere, but args[0] and args[1] are always read as the two
            // input paths.
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "-me") useME = true;
            }

            
            double d = 0;

            // The first path's extension alone picks the format: .bvh or .BVH loads both as BVH
            // skeletons with per-frame data, anything else reads both as SKA point files.
            if (args[0].EndsWith(".bvh") || args[0].EndsWith(".BVH"))
            {
                List<double[]> data1 = new List<double[]>();
                Bone root1 = BVHAnalzye.LoadBVHSkeleton(args[0], data1);

                List<double[]> data2 = new List<double[]>();
                Bone root2 = BVHAnalzye.LoadBVHSkeleton(args[1], data2);

                d = this.Compare(data1, root1, data2, root2);

            }
            else
            {
                d = this.Compare(args[0], args[1]);
            }

            // Printed with "." as decimal separator whatever the current culture.
            System.Console.WriteLine(
                (useME ? "Mean error = " : "SkTED error = ") +
                d.ToString(new System.Globalization.NumberFormatInfo() { NumberDecimalSeparator = "." }));
        }

        public double Compare(List<double[]> data1, Bone root1, List<double[]> data2, Bone root2)
        {
            
            // Chunk indices for getPoints, 90 frames each: 200 frames give 200/90+1 = 3 chunks
            // covering 0-89, 90-179 and 180-269, and getPoints skips frames past the end. A count
            // that is a multiple of 90 yields a last chunk with no frames.
            object [] begins = new object[data1.Count / 90 + 1];

            int i;
            for (i = 0; i < begins.Length; i++)
                begins[i] = i;

            // Both arrays are sized from data1, so data2 needs at least as many frames; getPoints
            // fills every slot.
            this.original = new Point3D[data1.Count][];
            this.distorted = new Point3D[data1.Count][];






            // getPoints reads its arguments as root1, data1, root2, data2 in that order; each
            // chunk writes only its own frame slots.
            ThreadedExecution<object, object> tse = new ThreadedExecution<object, object>(
                begins,
                getPoints,
                -1,
                root1,
                data1,
                root2,
                data2
                );

            tse.Execute();

            // Unlike Compare(Point3D[][], Point3D[][]), this path honours the -me choice.
            return useME ? this.MeanError() : this.Execute();
        }

        /// <summary>
        /// Mean distance between original and distorted joint positions, over all frames and
        /// joints.
        /// </summary>
        private double MeanError()
        {
            double result = 0;

            // Sums Abs of the per-joint difference, e.g. 2 frames of 2 joints with errors 1, 0, 0,
            // 1 average to 0.5; the joint count of frame 0 is used for every frame.
            for (int i = 0; i < this.original.Length; i++)
            {
                for (int j = 0; j < this.original[0].Length; j++)
                {
                    Point3D err = (this.original[i][j] - this.distorted[i][j]);
                    result += err.Abs();
                }
            }

            result /= (this.original.Length * this.original[0].Length);


            System.Console.WriteLine("Average error over {0} frames, {1} joint positions", this.original.Length, this.original[0].Length);
            return result;
        }

        public double Compare(Point3D[][] orig, Point3D[][] dist)
        {
            // Ignores useME and always returns the SkTED score.
            this.original = orig;
            this.distorted = dist;
            double res = this.Execute();
            return res;
        }

        public double Compare(string forig, string fdist)
        {
            this.original = AnimationComparerSkTED.loadSKA(forig);
            this.distorted = AnimationComparerSkTED.loadSKA(fdist);
            return useME ? this.MeanError() : this.Execute();
        }

        public static Point3D[][] loadSKA(string fn)
        {
            // Doubles are parsed with "." as separator whatever the current culture.
            System.Globalization.NumberFormatInfo info = new System.Globalization.NumberFormatInfo();
            info.NumberDecimalSeparator = ".";

            using StreamReader sr = new StreamReader(fn);

            // SKA layout: point count, frame count and a mass value on their own lines, then one
            // line per point, frame by frame, holding X Y Z separated by one or more spaces;
            // fields past the third are ignored.
            int pointCount = int.Parse(sr.ReadLine());
            int frameCount = int.Parse(sr.ReadLine());
            double mass = double.Parse(sr.ReadLine(), info);

            Point3D[][] points = new Point3D[frameCount][];

            for (int i = 0; i < frameCount; i++)
            {
                points[i] = new Point3D[pointCount];
                for (int j = 0; j < pointCount; j++)
                {
                    string l = sr.ReadLine();
                    string[] vals = l.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);

                    points[i][j] = new Point3D(
                        double.Parse(vals[0], info),
                        double.Parse(vals[1], info),
                        double.Parse(vals[2], info)
                        );
                }
            }

            return points;
        }





        /// <summary>
        /// Obtain point coordinates given rootnode and position data
        /// It's parallelized
        /// </summary>
        /// <param name="start">Index of the chunk of 90 frames</param>
        /// <param name="args">Roots and data of both BVH skeletons</param>
        /// <returns>null</returns>
        private object getPoints(object start, object[] args)
        {

            Bone root1 = (Bone)args[0];
            List<double[]> data1 = (List<double[]>)args[1];

            Bone root2 = (Bone)args[2];
            List<double[]> data2 = (List<double[]>)args[3];

            int chunk = (int)start;
            int n = 90;

            for (int i = 0; i < n; i++)
            {
                // Chunk c covers frames 90c to 90c+89; frames at or past data1.Count are skipped,
                // which only happens in the last chunk.
                int frame = chunk * n + i;
                if (frame >= data1.Count)
                    continue;

                Point3D[] p1 = BVHAnalzye.getPoints(root1, data1[frame]);
                Point3D[] p2 = BVHAnalzye.getPoints(root2, data2[frame]);

                this.original[frame] = p1;
                this.distorted[frame] = p2;


            }

            return null;
        }

    }
}
