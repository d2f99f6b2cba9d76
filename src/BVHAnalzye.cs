/*
 * Compresses motion-capture frames, each an array of channel values tied to a Bone hierarchy, into
 * one binary file, and decodes such a file back into a BVH text file. Compression weights the
 * channels and projects every frame onto a global PCA basis. It cuts each coefficient's track over
 * time into chunks of Stepsize frames, fits a PCA per chunk, quantizes the chunk coefficients
 * uniformly and arithmetic-codes them, then appends the global basis. The same call reads the
 * coefficients back to measure joint-position error through forward kinematics in getPoints.
 * ExecuteDecompression reads the sections in the order they were written.
 */
namespace BVHCompress
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.IO;

    public class BVHAnalzye
    {
        /// <summary>
        /// Per-channel scale factors applied before the global PCA and divided out after decoding;
        /// when none are given, 1000 ones are used, so a frame may then have at most 1000 channels.
        /// </summary>
        private double[] weights;
        private List<double[]> inputData;
        /// <summary>
        /// Joint positions per frame of the input and of the reconstruction, filled by md and
        /// handed to the SkTED comparer.
        /// </summary>
        private Point3D[][] anim;
        private Point3D[][] animDistorted;
        private Bone root;
        /// <summary>
        /// Output size in bytes divided by the frame count, set at the end of compression.
        /// </summary>
        private double bpf;
        private double error;
        private bool useSkTED;

        /// <summary>
        /// Degrees-to-radians factor applied to every rotation channel.
        /// </summary>
        private static double conv = Math.PI / 180;

        /// <summary>
        /// Passed to EncodeBasisCobra1D for each chunk basis and stored in the aux data.
        /// </summary>
        private int stride = 1;
        private bool useWeights = false;
        private bool computeError = true;
        private string filename = "";
        private string outFile = "data.bin";

        /// <summary>
        /// Exponent of the chunk-coefficient quantizer step 2^-coefQ; the default 12 gives a step
        /// of 1/4096.
        /// </summary>
        private double coefQ = 12.0;

        /// <summary>
        /// Number of global PCA coefficients kept per frame; Execute caps it at the channel count,
        /// and the header stores it in a single byte.
        /// </summary>
        private int globalBasisN = 50;
        /// <summary>
        /// Exponent of the quantizer step 2^-globalBasisQ used when writing the global basis.
        /// </summary>
        private double globalBasisQ = 20.0;

        /// <summary>
        /// Used as an exponent, not as a count: encodeChunk drops trailing chunk coefficients whose
        /// summed magnitude stays below 0.5^chunkBasisN.
        /// </summary>
        private double chunkBasisN = 50;
        /// <summary>
        /// Exponent of the quantizer step 2^-chunkBasisQ used when writing each chunk basis.
        /// </summary>
        private double chunkBasisQ = 20.0;
        /// <summary>
        /// Frames per chunk; the last chunk may be shorter.
        /// </summary>
        private int stepsize = 120;
        private int framecount = 1;
        private bool useBluebit = true;

        public BVHAnalzye()
        {
        }

        public double[] Weights
        {
            get
            {
                return this.weights;
            }
            set
            {
                this.weights = value;
            }
        }

        /// <summary>
        /// Divides every weight by the largest, so the largest becomes 1; for example {2, 4, 1}
        /// becomes {0.5, 1, 0.25}.
        /// </summary>
        private void normalizeWeights()
        {
            double max = double.MinValue;
            for (int i = 0; i < this.weights.Length; i++)
            {
                if (this.weights[i] > max)
                    max = this.weights[i];
            }
            for (int i = 0; i < this.weights.Length; i++)
            {
                this.weights[i] /= max;
            }
        }

        public int Stride
        {
            get
            {
                return this.stride;
            }
            set
            {
                this.stride = value;
            }
        }

        public bool ComputeError
        {
            get
            {
                return this.computeError;
            }
            set
            {
                this.computeError = value;
            }
        }

        public string Filename
        {
            get
            {
                return this.filename;
            }
            set
            {
                this.filename = value;
            }
        }

        public string OutFile
        {
            get
            {
                return this.outFile;
            }
            set
            {
                this.outFile = value;
            }
        }

        public List<double[]> InputData
        {
            get
            {
                return this.inputData;
            }
            set
            {
                this.inputData = value;
            }
        }

        public double CoefQ
        {
            get
            {
                return this.coefQ;
            }
            set
            {
                this.coefQ = value;
            }
        }

        public int GlobalBasisN
        {
            get
            {
                return this.globalBasisN;
            }
            set
            {
                this.globalBasisN = value;
            }
        }

        public double GlobalBasisQ
        {
            get
            {
                return this.globalBasisQ;
            }
            set
            {
                this.globalBasisQ = value;
            }
        }

        public double ChunkBasisN
        {
            get
            {
                return this.chunkBasisN;
            }
            set
            {
                this.chunkBasisN = value;
            }
        }

        public double ChunkBasisQ
        {
            get
            {
                return this.chunkBasisQ;
            }
            set
            {
                this.chunkBasisQ = value;
            }
        }

        public int Stepsize
        {
            get
            {
                return this.stepsize;
            }
            set
            {
                this.stepsize = value;
            }
        }

        /// <summary>
        /// Places the skeleton relative to the world origin.
        /// </summary>
        public static Point3D[] getPoints(Bone root, double[] frameData)
        {
            return getPoints(root, frameData, new Point3D(0.0, 0.0, 0.0));
        }

        /// <summary>
        /// Forward kinematics: returns world positions of all joints for one frame, root first and
        /// then children depth-first, which is the order LoadBVHSkeleton assigns tipIndex, so array
        /// index equals a joint's tipIndex. The root transform is its rest offset, then translation
        /// channels 0 to 2, then rotation channels 3 to 5 in degrees.
        /// </summary>
        public static Point3D[] getPoints(Bone root, double[] frameData, Point3D orig)
        {
            List<Point3D> result = new List<Point3D>();
            Transform3D2 t = new Transform3D2();
            t.SetIdentity();
            t.AddTranslation(root.oX, root.oY, root.oZ);

            // The first three root channels are read as translation, added on top of the rest
            // offset.
            t.AddTranslation(frameData[root.channels[0]],
                frameData[root.channels[1]],
                frameData[root.channels[2]]);

            Point3D p;
            // The three rotation channels are applied in the order named by the root's
            // axisOrdering; for ZXY, channel 3 rotates about Z, channel 4 about X and channel 5
            // about Y.
            switch(root.axisOrdering)
            {
                 case AxisOrdering.XYZ :
                    t.AddRotationX(frameData[root.channels[3]] * conv);
                    t.AddRotationY(frameData[root.channels[4]] * conv);
                    t.AddRotationZ(frameData[root.channels[5]] * conv);
                    break;
                case AxisOrdering.XZY:
                    t.AddRotationX(frameData[root.channels[3]] * conv);
                    t.AddRotationZ(frameData[root.channels[4]] * conv);
                    t.AddRotationY(frameData[root.channels[5]] * conv);
                    break;
                case AxisOrdering.YXZ:
                    t.AddRotationY(frameData[root.channels[3]] * conv);
                    t.AddRotationX(frameData[root.channels[4]] * conv);
                    t.AddRotationZ(frameData[root.channels[5]] * conv);
                    break;
                case AxisOrdering.YZX:
                    t.AddRotationY(frameData[root.channels[3]] * conv);
                    t.AddRotationZ(frameData[root.channels[4]] * conv);
                    t.AddRotationX(frameData[root.channels[5]] * conv);
                    break;
                case AxisOrdering.ZXY:
                    t.AddRotationZ(frameData[root.channels[3]] * conv);
                    t.AddRotationX(frameData[root.channels[4]] * conv);
                    t.AddRotationY(frameData[root.channels[5]] * conv);
                    break;
                 case AxisOrdering.ZYX:
                    t.AddRotationZ(frameData[root.channels[3]] * conv);
                    t.AddRotationY(frameData[root.channels[4]] * conv);
                    t.AddRotationX(frameData[root.channels[5]] * conv);
                    break;
            }
            // Transforming orig by the full root transform yields the root joint position.
            p = t.Transform(orig);
            result.Add(p);

            foreach (Bone bone in root.children)
            {
                addPoints(result, t, bone, frameData, orig);
            }

            return result.ToArray();
        }

        /// <summary>
        /// Builds a bone's local transform from its rest offset plus its three rotation channels
        /// (indices 0 to 2 of its own channel list), chains it onto the parent's accumulated
        /// transform, appends the resulting position and recurses. Bones without channels, such as
        /// End Site, get only their offset.
        /// </summary>
        private static void addPoints(List<Point3D> result, Transform3D2 t, Bone b, double[] frameData, Point3D orig)
        {
            Transform3D2 current = new Transform3D2();
            current.SetIdentity();
            current.AddTranslation(b.oX, b.oY, b.oZ);

            if (b.channels != null)
            {
                switch (b.axisOrdering)
                {
                    case AxisOrdering.XYZ:
                        current.AddRotationX(frameData[b.channels[0]] * conv);
                        current.AddRotationY(frameData[b.channels[1]] * conv);
                        current.AddRotationZ(frameData[b.channels[2]] * conv);
                        break;
                    case AxisOrdering.XZY:
                        current.AddRotationX(frameData[b.channels[0]] * conv);
                        current.AddRotationZ(frameData[b.channels[1]] * conv);
                        current.AddRotationY(frameData[b.channels[2]] * conv);
                        break;
                    case AxisOrdering.YZX:
                        current.AddRotationY(frameData[b.channels[0]] * conv);
                        current.AddRotationZ(frameData[b.channels[1]] * conv);
                        current.AddRotationX(frameData[b.channels[2]] * conv);
                        break;
                    case AxisOrdering.YXZ:
                        current.AddRotationY(frameData[b.channels[0]] * conv);
                        current.AddRotationX(frameData[b.channels[1]] * conv);
                        current.AddRotationZ(frameData[b.channels[2]] * conv);
                        break;
                    case AxisOrdering.ZXY:
                        current.AddRotationZ(frameData[b.channels[0]] * conv);
                        current.AddRotationX(frameData[b.channels[1]] * conv);
                        current.AddRotationY(frameData[b.channels[2]] * conv);
                        break;
                    case AxisOrdering.ZYX:
                        current.AddRotationZ(frameData[b.channels[0]] * conv);
                        current.AddRotationY(frameData[b.channels[1]] * conv);
                        current.AddRotationX(frameData[b.channels[2]] * conv);
                        break;
                }
            }

            // Parent first, then local; swapping the operands would apply the child's offset in
            // the wrong frame, since matrix products do not commute.
            current = t * current;

            Point3D p = current.Transform(orig);
            result.Add(p);

            foreach (Bone bone in b.children)
            {
                addPoints(result, current, bone, frameData, orig);
            }
        }

        /// <summary>
        /// Returns one Line per non-root bone, joining the parent's tipIndex to the bone's own, in
        /// depth-first order; the indices refer to the point arrays that getPoints returns.
        /// </summary>
        public static Line[] getSkeleton(Bone root)
        {
            List<Line> result = new List<Line>();
            foreach (Bone bone in root.children)
            {
                addLines(result, bone);
            }
            return result.ToArray();
        }

        private static void addLines(List<Line> result, Bone b)
        {
            // The root has no Line of its own; each child's Line starts at its parent's tipIndex.
            result.Add(new Line(b.parent.tipIndex, b.tipIndex));
            foreach (Bone c in b.children)
            {
                addLines(result, c);
            }
        }

        public bool UseBluebit
        {
            get { return useBluebit; }
            set { useBluebit = value; }
        }

        /// <summary>
        /// Stores the six tuning parameters and runs compression; cbn is the threshold exponent
        /// described at chunkBasisN, not a coefficient count.
        /// </summary>
        public void Execute(double cbn, double cbq, int gbn, double gbq, double q, int stride)
        {
            this.chunkBasisN = cbn;
            this.chunkBasisQ = cbq;
            this.globalBasisN = gbn;
            this.globalBasisQ = gbq;
            this.coefQ = q;
            this.stride = stride;
            this.Execute();
        }

        public Bone Root
        {
            get { return root; }
            set { root = value; }
        }

        /// <summary>
        /// Encodes inputData against root into outFile and fills Bpf and Error. The file holds, in
        /// order, aux data, header, the chunk bases, the arithmetic-coded coefficients and the
        /// global basis. Root and InputData must be set, and every frame must have the same length
        /// as the first.
        /// </summary>
        public void Execute()
        {
            // With no weights supplied, 1000 ones are used, so the weighting below changes
            // nothing.
            this.useWeights = this.weights != null;

            if (useWeights)
            {
                this.normalizeWeights();
            }
            else
            {
                this.weights = new double[1000];
                for (int i = 0; i < weights.Length; i++) { this.weights[i] = 1.0; }
            }

            this.framecount = inputData.Count;
            // The global basis holds one vector per channel, so no more coefficients exist.
            this.globalBasisN = Math.Min(this.globalBasisN, inputData[0].Length);

            getSkeleton(root);

            this.anim = new Point3D[this.framecount][];
            this.animDistorted = new Point3D[this.framecount][];

            // Used as the divisor of the mean per-joint error.
            int joints = root.getJointCount();

            using FileStream fs = new FileStream(this.outFile, FileMode.Create);
            // The skeleton, weights and parameters go first so a decoder can rebuild them before
            // reading the header.
            encodeAuxData(root, fs);

            // A copy is weighted so inputData stays unweighted; md compares reconstructions
            // against those original values.
            double[][] motion = new double[inputData.Count][];
            for (int i = 0; i < motion.Length; i++)
            {
                motion[i] = new double[inputData[0].Length];
                for (int j = 0; j < inputData[0].Length; j++)
                {
                    motion[i][j] = this.inputData[i][j];
                }
            }

            // Scales each channel column by its weight across all frames.
            if (this.weights != null)
            {
                for (int i = 0; i < motion[0].Length; i++)
                {
                    for (int j = 0; j < motion.Length; j++)
                    {
                        motion[j][i] *= this.weights[i];
                    }
                }
            }

            // Global PCA over the frames, each frame being one vector of channels.
            PCA mpca = new PCA();
            mpca.Data = motion;
            mpca.UseBlueBit = this.useBluebit;
            mpca.ComputeBasis();

            // transformed[i] holds the first globalBasisN coefficients of frame i; encodeChunk
            // later overwrites them with their quantized reconstruction.
            double[][] transformed = new double[motion.Length][];
            for (int i = 0; i < motion.Length; i++)
            {
                transformed[i] = mpca.GetCoefs(motion[i], this.globalBasisN);
            }

            // Step 2^-coefQ; for coefQ 12 a coefficient of 0.5 becomes the integer 2048.
            IQuantizer quant = new UniformQuantizer(1.0 / Math.Pow(2, coefQ));

            // Collects the quantized chunk coefficients of all chunks, in chunk order, for one
            // arithmetic-coding pass.
            List<int> intData = new List<int>();
            long pos = 0;

            #region write file headers
            // Header of frame count, step size, global basis count and root ordering, read back in
            // this order by ExecuteDecompression.
            BinaryWriter bw = new BinaryWriter(fs);
            bw.Write(transformed.Length);
            bw.Write(this.stepsize);
            bw.Write((byte)this.globalBasisN);
            bw.Write(root.ordering());
            bw.Flush();

            // Start of the chunk bases, kept so they can be read back for verification.
            pos = fs.Position;
            #endregion write file headers

            // Full chunks come first; the last call takes the remaining Length % Stepsize frames.
            // For example, 250 frames with a step of 120 gives chunks of 120, 120 and 10. When the
            // remainder is zero, no remainder chunk is written.
            for (int k = 0; k < transformed.Length / this.stepsize; k++)
            {
                // Each call writes its chunk basis to fs at once, so all chunk bases sit in chunk
                // order before the coefficient block.
                encodeChunk(transformed, quant, intData, fs, k, this.stepsize);
            }
            if (transformed.Length % this.stepsize > 0)
                encodeChunk(transformed, quant, intData, fs, transformed.Length / this.stepsize, transformed.Length % this.stepsize);

            // Start of the coefficient block, used to re-read it below.
            long p0 = fs.Position;
            ArithCoder.encode(intData.ToArray(), fs);

            mpca.EncodeBasisCobra(fs, this.globalBasisN, 1.0 / Math.Pow(2, this.globalBasisQ));

            // Counts every byte written, including aux data and header; for example, 48000 bytes
            // over 400 frames gives 120.
            bpf = (double)fs.Position / framecount;

            // The coefficients are decoded from the file rather than taken from intData, so the
            // error is measured on what a decoder would actually get.
            fs.Position = p0;
            int[] intDataIn = ArithCoder.decode(fs);

            fs.Position = pos;
            // There is one basis per full chunk plus one for a remainder chunk that has frames,
            // matching the number of encodeChunk calls.
            PCA[] chunkpcas = new PCA[(transformed.Length + this.stepsize - 1) / this.stepsize];
            for (int i = 0; i < chunkpcas.Length; i++)
            {
                chunkpcas[i] = new PCA(fs, 1);
            }

            // Running cursor into intDataIn shared by all decodeChunk calls through ref, so chunks
            // must be decoded in the order they were encoded.
            int index = 0;
            for (int k = 0; k < transformed.Length / this.stepsize; k++)
            {
                decodeChunk(transformed, quant, intDataIn, chunkpcas[k], k, this.stepsize, ref index);
            }
            if (transformed.Length % this.stepsize > 0)
                decodeChunk(transformed, quant, intDataIn, chunkpcas[chunkpcas.Length - 1], transformed.Length / this.stepsize, transformed.Length % this.stepsize, ref index);


            // Frames are processed in blocks of 90, one work item per block; 250 frames give 3
            // items covering 0 to 269, and md skips indexes from 250 up.
            object[] numbers = new object[transformed.Length / 90 + 1];
            double[] errors = new double[numbers.Length];
            for (int i = 0; i < numbers.Length; i++) { numbers[i] = i; }
            ThreadedExecution<object, double>.ExecBody md = new ThreadedExecution<object, double>.ExecBody(this.md);
            // md reads this array by position: basis, coefficients, skeleton, unweighted frames.
            object[] input = new object[] { mpca, transformed, root, inputData };
            ThreadedExecution<object, double> ex = new ThreadedExecution<object, double>(numbers, md, -1, input);

            // The per-block error sums returned by md are added up below.
            errors = ex.Execute();

            // The SkTED comparer works on the joint positions that md stored in anim and
            // animDistorted.
            if (useSkTED)
            {
                AnimationComparerSkTED ted = new AnimationComparerSkTED();
                ted.Original = this.anim;
                ted.Distorted = this.animDistorted;
                error = ted.Execute();
            }
            else
            {
                // Mean joint distance per joint per frame; for example, a total of 600 over 100
                // frames and 20 joints gives 0.3.
                error = 0;
                for (int i = 0; i < errors.Length; i++) { error += errors[i]; }
                error /= transformed.Length * joints;
            }
            fs.Close();
        }

        public double Bpf
        {
            get { return bpf; }
            set { bpf = value; }
        }


        /// <summary>
        /// Reads filename and writes output.bvh. It uses the skeleton, weights and parameters
        /// stored in the file rather than the values set on this object, and the file's sections
        /// are read in the order Execute wrote them.
        /// </summary>
        public void ExecuteDecompression()
        {
            using FileStream fs = new FileStream(filename, FileMode.Open);
            // Besides the bone tree, this restores weights, coefQ, stepsize, stride and the basis
            // parameters into fields, overwriting what was set on the object.
            Bone newroot = decodeAuxData(fs);
            getSkeleton(newroot);

            // Uses the coefQ just restored from the file, so the step matches the encoder's.
            IQuantizer quant = new UniformQuantizer(1.0 / Math.Pow(2, this.coefQ));
            BinaryReader br = new BinaryReader(fs);
            // The frame count, step size and global basis count are taken from the file. The byte
            // that follows is the root ordering, which the format keeps for the whole skeleton.
            int framecount = br.ReadInt32();
            this.stepsize = br.ReadInt32();
            int gbn = br.ReadByte();
            setOrdering(newroot, br.ReadByte());

            // Rows are sized to the global basis count from the header.
            animDistorted = new Point3D[framecount][];
            double[][] transformed = new double[framecount][];
            for (int i = 0; i < transformed.Length; i++)
            {
                transformed[i] = new double[gbn];
            }

            // Ceiling division gives one basis per chunk, including a shorter last one; 250 frames
            // at 120 gives 3.
            PCA[] chunkpcas = new PCA[(framecount + this.stepsize - 1) / this.stepsize];
            for (int i = 0; i < chunkpcas.Length; i++)
            {
                chunkpcas[i] = new PCA(fs, 1);
            }
            // The coefficient block follows directly after the chunk bases.
            int[] intDataIn = ArithCoder.decode(fs);

            int index = 0;
            for (int k = 0; k < transformed.Length / this.stepsize; k++)
            {
                decodeChunk(transformed, quant, intDataIn, chunkpcas[k], k, this.stepsize, ref index);
            }
            if (transformed.Length % this.stepsize > 0)
                decodeChunk(transformed, quant, intDataIn, chunkpcas[chunkpcas.Length - 1], transformed.Length / this.stepsize, transformed.Length % this.stepsize, ref index);

            object[] numbers = new object[transformed.Length / 90 + 1];
            for (int i = 0; i < numbers.Length; i++) { numbers[i] = i; }

            // The global basis is the last section, read after the coefficients as Execute wrote
            // it.
            PCA mypca = new PCA(fs, false, 5);


            this.inputData = new List<double[]>();
            // Slots are preset so decodeFrames can fill frames by index from several threads.
            for (int i = 0; i < framecount; i++) { 
                inputData.Add(null); }

            // Each work item turns up to 90 frames back into unweighted channel values in
            // inputData.
            ThreadedExecution<object, double>.ExecBody decode = new ThreadedExecution<object, double>.ExecBody(this.decodeFrames);
            object[] input = new object[] { mypca, transformed, newroot, inputData };
            ThreadedExecution<object, double> ex = new ThreadedExecution<object, double>(numbers, decode, -1, input);
            ex.Execute();

            // Writes to a fixed file name in the working directory.
            BVHAnalzye.saveBVH("output.bvh", inputData, newroot);

            // Prints the parameters restored from the file, one tab-separated name and value per
            // line.
            WriteLog("coefq", coefQ);
            WriteLog("gbn", globalBasisN);
            WriteLog("gbq", globalBasisQ);
            WriteLog("cbn", chunkBasisN);
            WriteLog("cbq", chunkBasisQ);
            WriteLog("stride", stride);
            WriteLog("cs", stepsize);
            WriteLog("FrameCount", transformed.Length);
        }

        /// <summary>
        /// Gives every bone the same axis-ordering code, walking the tree from b downward.
        /// </summary>
        private static void setOrdering(Bone b, byte code)
        {
            b.setOrdering(code);
            foreach (Bone child in b.children)
            {
                setOrdering(child, code);
            }
        }

        public double Error
        {
            get { return error; }
            set { error = value; }
        }

        public bool UseSkTED
        {
            get { return useSkTED; }
            set { useSkTED = value; }
        }

        private void WriteLog(string p, object value)
        {
            Console.WriteLine(p + "\t" + value.ToString());
        }

        /// <summary>
        /// Rebuilds chunk k. For each of globalBasisN coefficient tracks it reads as many quantized
        /// values as the chunk basis has vectors, advancing pos, restores them and decodes a track
        /// of frame values. That count must equal the m that encodeChunk wrote for this chunk. Rows
        /// start at k * stepsize even for the shorter last chunk, so with a step of 120, chunk 2
        /// starts at frame 240.
        /// </summary>
        private void decodeChunk(double[][] transformed, IQuantizer quantizer, int[] coefData, PCA opca, int k, int step, ref int pos)
        {
            double[][] cache = new double[globalBasisN][];
            int b = opca.Basis.Length;
            for (int i = 0; i < cache.Length; i++)
            {
                double[] chbasisdata = new double[b];
                for (int j = 0; j < b; j++)
                {
                    chbasisdata[j] = quantizer.Restore(coefData[pos++]);
                }
                cache[i] = opca.Decode(chbasisdata);
            }
            for (int i = 0; i < globalBasisN; i++)
            {
                for (int j = 0; j < step; j++)
                {
                    transformed[j + k * stepsize][i] = cache[i][j];
                }
            }
        }

        /// <summary>
        /// Writes the bone tree, a weights flag with count and values, coefQ, then step size,
        /// stride and both basis parameters as shorts, then the two basis exponents. chunkBasisN is
        /// cut to a whole number, so 12.5 reads back as 12. Returns the number of bytes added after
        /// the start position.
        /// </summary>
        private int encodeAuxData(Bone root, Stream target)
        {
            BinaryWriter sw = new BinaryWriter(target);
            long t0 = target.Position;

            encodeBoneData(root, sw);
            if (this.useWeights)
            {
                sw.Write(true);
                sw.Write((short) this.weights.Length);
                for (int i = 0; i < weights.Length; i++) sw.Write(weights[i]);
            }
            else
            {
                sw.Write(false);
            }

            sw.Write(coefQ);
            sw.Write((short)stepsize);
            sw.Write((short)stride);
            sw.Write((short)globalBasisN);
            sw.Write((short)chunkBasisN);

            sw.Write(globalBasisQ);
            sw.Write(chunkBasisQ);

            sw.Flush();
            return (int)(target.Length - t0);
        }

        /// <summary>
        /// Writes bones depth-first: name, offset, channel count and channel indices as bytes, then
        /// child count and each child. Channel indices must stay below 256. Axis ordering is not
        /// written here; the header carries it.
        /// </summary>
        private void encodeBoneData(Bone bone, BinaryWriter sw)
        {
            sw.Write(bone.name);
            sw.Write(bone.oX);
            sw.Write(bone.oY);
            sw.Write(bone.oZ);

            if (bone.channels != null)
            {
                sw.Write((byte)bone.channels.Length);
                for (int i = 0; i < bone.channels.Length; i++)
                {
                    sw.Write((byte)bone.channels[i]);
                }
            }
            else
            {
                sw.Write((byte)0);
            }
            if (bone.children != null)
            {
                sw.Write((byte) bone.children.Count);
                foreach (Bone child in bone.children)
                {
                    encodeBoneData(child, sw);
                }
            }
            else
            {
                sw.Write((byte)0);
            }
        }

        /// <summary>
        /// Reads exactly what encodeAuxData wrote, in the same order, and falls back to 1000 unit
        /// weights when the flag is false.
        /// </summary>
        private Bone decodeAuxData(Stream sr)
        {
            BinaryReader br = new BinaryReader(sr);

            Bone root = decodeBoneData(br);

            this.useWeights = br.ReadBoolean();
            if (this.useWeights)
            {
                int l = br.ReadInt16();
                this.weights = new double[l];
                for (int i = 0; i < l; i++)
                {
                    this.weights[i] = br.ReadDouble();
                }
            }
            else
            {
                this.weights = new double[1000];
                for (int i = 0; i < weights.Length; i++) { this.weights[i] = 1.0; }
            }

            coefQ = br.ReadDouble();
            stepsize = br.ReadInt16();
            stride = br.ReadInt16();
            globalBasisN = br.ReadInt16();
            chunkBasisN = br.ReadInt16();

            globalBasisQ = br.ReadDouble();
            chunkBasisQ = br.ReadDouble();

            return root;
        }

        /// <summary>
        /// Mirror of encodeBoneData: channels and children are left unset when their count is zero,
        /// and parent links are set once all children are read.
        /// </summary>
        private Bone decodeBoneData(BinaryReader br)
        {
            Bone b = new Bone();
            b.name = br.ReadString();
            b.oX = br.ReadDouble();
            b.oY = br.ReadDouble();
            b.oZ = br.ReadDouble();

            int chl = br.ReadByte();
            if (chl > 0)
            {
                b.channels = new int[chl];
                for (int i = 0; i < chl; i++)
                {
                    b.channels[i] = br.ReadByte();
                }
            }
            int cnl = br.ReadByte();
            if (cnl > 0)
            {
                b.children = new List<Bone>();
                for (int i = 0; i < cnl; i++)
                {
                    b.children.Add(decodeBoneData(br));
                }
                foreach (Bone child in b.children)
                {
                    child.parent = b;
                }
            }
            return b;
        }

        /// <summary>
        /// Writes a BVH file with "." as decimal separator whatever the current culture, a fixed
        /// frame time of 0.033333 and each frame's values space-separated with a trailing space.
        /// </summary>
        public static void saveBVH(string newfn, List<double[]> motion, Bone root)
        {
            StreamWriter sw = new StreamWriter(newfn);
            NumberFormatInfo nfi = new System.Globalization.NumberFormatInfo();
            nfi.NumberDecimalSeparator = ".";
            sw.WriteLine("HIERARCHY");
            sw.WriteLine("ROOT " + root.name);
            sw.WriteLine("{");
            sw.WriteLine("\tOFFSET " + root.oX.ToString(nfi) + " " + root.oY.ToString(nfi) + " " + root.oZ.ToString(nfi));
            sw.WriteLine("\tCHANNELS " + root.channels.Length + " " + root.getChannelsString());
            foreach (Bone b in root.children)
            {
                saveBone(sw, "\t", b, nfi);
            }
            sw.WriteLine("}");
            sw.WriteLine("MOTION");
            sw.WriteLine("Frames: " + motion.Count.ToString());
            sw.WriteLine("Frame time: 0.033333");
            for (int i = 0; i < motion.Count; i++)
            {
                string line = "";
                for (int j = 0; j < motion[i].Length; j++)
                {
                    line += motion[i][j].ToString(nfi) + " ";
                }
                sw.WriteLine(line);
            }
            sw.Close();
        }

        /// <summary>
        /// Bones named End Site get an End Site header, all others a JOINT header; indentation
        /// grows by one tab per tree level.
        /// </summary>
        private static void saveBone(StreamWriter sw, string p, Bone b, NumberFormatInfo nfi)
        {
            if (b.name != "End Site")
            {
                sw.WriteLine(p + "JOINT " + b.name);
            }
            else
            {
                sw.WriteLine(p + "End Site");
            }
            sw.WriteLine(p + "{");
            sw.WriteLine(p + "\tOFFSET " + b.oX.ToString(nfi) + " " + b.oY.ToString(nfi) + " " + b.oZ.ToString(nfi));
            if (b.channels != null)
            {
                sw.WriteLine(p + "\tCHANNELS " + b.channels.Length + " " + b.getChannelsString());
            }
            foreach (Bone c in b.children)
            {
                saveBone(sw, "\t" + p, c, nfi);
            }
            sw.WriteLine(p + "}");
        }

        /// <summary>
        /// Parses a BVH file line by line, appending each line with more than 30 space-separated
        /// values to motion as a frame. ROOT, JOINT and End Site lines create bones that become
        /// current, and a closing brace moves back to the parent. tipIndex follows file order, and
        /// each CHANNELS line takes the next consecutive indices into the frame vector.
        /// </summary>
        public static Bone LoadBVHSkeleton(string filename, List<double[]> motion)
        {
            StreamReader sr = new StreamReader(filename);
            string curLine = sr.ReadLine();
            Bone currentBone = null, firstBone = null;
            int numJoint = 0;
            int numChannel = 0;

            NumberFormatInfo nfi = new System.Globalization.NumberFormatInfo();
            nfi.NumberDecimalSeparator = ".";

            while (curLine != null)
            {
                string[] line = curLine.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                if (line.Length > 30)
                {
                    double[] vals = new double[line.Length];
                    for (int i = 0; i < vals.Length; i++) { vals[i] = double.Parse(line[i], nfi); }
                    motion.Add(vals);
                }
                if (curLine.Contains("ROOT "))
                {
                    currentBone = new Bone();
                    // The name keeps the space before it, so "ROOT Hips" yields " Hips".
                    currentBone.name = curLine.Substring(curLine.LastIndexOf(" "));
                    currentBone.tipIndex = numJoint++;
                    firstBone = currentBone;
                }
                if (curLine.Contains("OFFSET "))
                {
                    string[] off = curLine.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                    currentBone.oX = double.Parse(off[1], nfi);
                    currentBone.oY = double.Parse(off[2], nfi);
                    currentBone.oZ = double.Parse(off[3], nfi);
                }
                if (curLine.Contains("CHANNELS "))
                {
                    string[] chan = curLine.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                    int nCh = int.Parse(chan[1]);
                    currentBone.channels = new int[nCh];
                    for (int i = 0; i < nCh; i++)
                    {
                        currentBone.channels[i] = numChannel++;
                    }
                    // The root lists three position channels first, so its first two rotation
                    // names are tokens 5 and 6; a joint's are tokens 2 and 3. The third axis
                    // follows from the first two: Zrotation then Xrotation gives ZXY.
                    if (currentBone == firstBone)
                    {
                        if (line[5].StartsWith("Xrot"))
                        {
                            if (line[6].StartsWith("Yrot"))
                            {
                                currentBone.axisOrdering = AxisOrdering.XYZ;
                            }
                            else
                            {
                                currentBone.axisOrdering = AxisOrdering.XZY;
                            }
                        }
                        else if (line[5].StartsWith("Yrot"))
                        {
                            if (line[6].StartsWith("Xrot"))
                            {
                                currentBone.axisOrdering = AxisOrdering.YXZ;
                            }
                            else
                            {
                                currentBone.axisOrdering = AxisOrdering.YZX;
                            }
                        }
                        else
                        {
                            if (line[6].StartsWith("Xrot"))
                            {
                                currentBone.axisOrdering = AxisOrdering.ZXY;
                            }
                            else
                            {
                                currentBone.axisOrdering = AxisOrdering.ZYX;
                            }
                        }
                    }
                    else
                    {
                        if (line[2].StartsWith("Xrot"))
                        {
                            if (line[3].StartsWith("Yrot"))
                            {
                                currentBone.axisOrdering = AxisOrdering.XYZ;
                            }
                            else
                            {
                                currentBone.axisOrdering = AxisOrdering.XZY;
                            }
                        }
                        else if (line[2].StartsWith("Yrot"))
                        {
                            if (line[3].StartsWith("Xrot"))
                            {
                                currentBone.axisOrdering = AxisOrdering.YXZ;
                            }
                            else
                            {
                                currentBone.axisOrdering = AxisOrdering.YZX;
                            }
                        }
                        else
                        {
                            if (line[3].StartsWith("Xrot"))
                            {
                                currentBone.axisOrdering = AxisOrdering.ZXY;
                            }
                            else
                            {
                                currentBone.axisOrdering = AxisOrdering.ZYX;
                            }
                        }
     
                    }
                }
                if (curLine.Contains("JOINT "))
                {
                    Bone newBone = new Bone();
                    newBone.name = curLine.Substring(curLine.LastIndexOf(" "));
                    newBone.parent = currentBone;
                    newBone.tipIndex = numJoint++;
                    currentBone.children.Add(newBone);
                    currentBone = newBone;
                }
                if (curLine.Contains("End Site"))
                {
                    Bone newBone = new Bone();
                    newBone.name = "End Site";
                    newBone.parent = currentBone;
                    newBone.tipIndex = numJoint++;
                    currentBone.children.Add(newBone);
                    currentBone = newBone;
                }
                if (curLine.Contains("}"))
                {
                    currentBone = currentBone.parent;
                }
                curLine = sr.ReadLine();
            }
            sr.Close();
            return firstBone;
        }

        /// <summary>
        /// Transposes chunk k so cache[i] is the track of global coefficient i over step frames,
        /// fits a PCA across these tracks and writes its basis to ms. It appends the quantized
        /// coefficients to iData, track by track, and overwrites transformed with the
        /// reconstruction.
        /// </summary>
        private void encodeChunk(double[][] transformed, IQuantizer quantizer, List<int> iData, System.IO.Stream ms, int k, int step)
        {
            PCA cpca = new PCA();
            double[][] cache = new double[globalBasisN][];
            for (int i = 0; i < globalBasisN; i++)
            {
                cache[i] = new double[step];
                for (int j = 0; j < step; j++)
                {
                    cache[i][j] = transformed[j + k * stepsize][i];
                }
            }
            cpca.Data = cache;
            cpca.UseBlueBit = this.useBluebit;
            cpca.ComputeBasis();

            double[][] chbasisdata = new double[cache.Length][];
            // Sums the absolute value of each coefficient index over all tracks; it later decides
            // how many indices are kept.
            double[] avg = new double[cache[0].Length];

            for (int i = 0; i < cache.Length; i++)
            {
                chbasisdata[i] = cpca.GetCoefs(cache[i], cache[i].Length);
                for (int j = 0; j < chbasisdata[i].Length; j++)
                {
                    avg[j] += Math.Abs(chbasisdata[i][j]);
                }
            }

            double n = 0;
            int m = avg.Length - 1;
            // The test stops before index 0, so at least one coefficient always survives, and
            // the coefficient that would reach the threshold is kept.
            while (m > 0 && n + avg[m] < Math.Pow(0.5, chunkBasisN))
            {
                n += avg[m];
                m--;
            }
            m++;

            // Turns the sums into means before they are passed to the basis encoder.
            for (int i = 0; i < avg.Length; i++)
            {
                avg[i] /= chbasisdata.Length;
            }

            cpca.Use1DPrediction = true;
            cpca.EncodeBasisCobra1D(m, 1.0 / Math.Pow(2, chunkBasisQ), ms, avg, stride);

            // Only the first m coefficients of each track are quantized and stored; decodeChunk
            // reads them in this track order.
            for (int i = 0; i < cache.Length; i++)
            {
                double[] chbasisdatainteger = new double[m];
                for (int j = 0; j < m; j++)
                {
                    int l = quantizer.Quantize(chbasisdata[i][j]);
                    iData.Add(l);
                    chbasisdatainteger[j] = quantizer.Restore(l);
                }
                cache[i] = cpca.Decode(chbasisdatainteger);
            }
            // Writing back the quantized reconstruction keeps later error checks in step with what
            // a decoder produces.
            for (int i = 0; i < globalBasisN; i++)
            {
                for (int j = 0; j < step; j++)
                {
                    transformed[j + k * stepsize][i] = cache[i][j];
                }
            }
        }

        /// <summary>
        /// Work item for block start: decodes frames start*90 to start*90+89 that exist, undoes the
        /// weights (zero weights are left alone) and, when computeError is set, sums joint
        /// distances between the original and reconstructed poses. Each block writes only its own
        /// frame indexes into anim and animDistorted. Returns the block's error sum.
        /// </summary>
        private double md(object start, object[] args)
        {
            PCA mpca = (PCA)args[0];
            double[][] transformed = (double[][])args[1];
            List<double[]> motion = (List<double[]>)args[3];
            Bone root = (Bone)args[2];
            double error = 0;

            int first = (int)start;
            for (int i_ = 0; i_ < 90; i_++)
            {

                int i = first * 90 + i_;
                if (i >= transformed.Length) continue;
                
                double[] out1 = mpca.Decode(transformed[i]);
                if (weights != null)
                {
                    for (int j = 0; j < out1.Length; j++)
                    {
                        double weight = this.weights[j];
                        if (weight != 0)
                        {
                            out1[j] /= weight;
                        }
                    }
                }

                // Without error computation the block skips positions and returns 0.
                if (this.computeError == false) continue;

                Point3D[] original = getPoints(root, motion[i]);
                Point3D[] distorted = getPoints(root, out1);

                for (int j = 0; j < original.Length; j++)
                {
                    error += (original[j] - distorted[j]).Abs();
                }
                animDistorted[i] = distorted;
                anim[i] = original;
            }
            return error;
        }


        /// <summary>
        /// Work item for block start: decodes and unweights frames the same way as md, stores each
        /// channel vector in its preset inputData slot, and records reconstructed positions only
        /// when computeError is set. Always returns 0.
        /// </summary>
        private double decodeFrames(object start, object[] args)
        {
            PCA mpca = (PCA)args[0];
            double[][] transformed = (double[][])args[1];
            List<double[]> motion = (List<double[]>)args[3];
            Bone root = (Bone)args[2];

            int first = (int)start;
            for (int i_ = 0; i_ < 90; i_++)
            {

                int i = first * 90 + i_;
                if (i >= transformed.Length) continue;

                double[] out1 = mpca.Decode(transformed[i]);

                if (weights != null)
                {
                    for (int j = 0; j < out1.Length; j++)
                    {
                        double weight = this.weights[j];
                        if (weight != 0)
                        {
                            out1[j] /= weight;
                        }
                    }
                }

                motion[i] = out1;
                if (this.computeError == false) continue;

                Point3D[] distorted = getPoints(root, out1);

                animDistorted[i] = distorted;
            }
            return 0;
        }
    }
}
