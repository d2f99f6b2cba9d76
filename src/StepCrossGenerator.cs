using System;
using System.Collections.Generic;
using System.Xml;

namespace BVHCompress
{
    /// <summary>
    /// this class searches the quantization steps by hill climbing on rate and distortion
    /// </summary>
    public class StepCrossGenerator
    {
        /// <summary>
        /// one array per output: a single fixed value, or min, step, max as parsed from a range
        /// </summary>
        double[][] _vals;
        double[] _Rs;
        double[] _Ds;
        string _v1 = "0";
        string _v2 = "0";
        string _v3 = "0";
        string _v4 = "0";
        string _v5 = "0";
        string _v6 = "0";
        /// <summary>
        /// values for output 1
        /// </summary>
        [System.ComponentModel.Description("Values for output 1. Use following format: min:step:max, i.e. -2:0.5:8.5")]
        public string Output1Range { get { return _v1; } set { _v1 = value; } }
        /// <summary>
        /// values for output 2
        /// </summary>
        [System.ComponentModel.Description("Values for output 2. Use following format: min:step:max, i.e. -2:0.5:8.5")]
        public string Output2Range { get { return _v2; } set { _v2 = value; } }
        /// <summary>
        /// values for output 3
        /// </summary>
        [System.ComponentModel.Description("Values for output 3. Use following format: min:step:max, i.e. -2:0.5:8.5")]
        public string Output3Range { get { return _v3; } set { _v3 = value; } }
        /// <summary>
        /// values for output 4
        /// </summary>
        [System.ComponentModel.Description("Values for output 4. Use following format: min:step:max, i.e. -2:0.5:8.5")]
        public string Output4Range { get { return _v4; } set { _v4 = value; } }
        /// <summary>
        /// values for output 5
        /// </summary>
        [System.ComponentModel.Description("Values for output 5. Use following format: min:step:max, i.e. -2:0.5:8.5")]
        public string Output5Range { get { return _v5; } set { _v5 = value; } }
        /// <summary>
        /// values for output 6
        /// </summary>
        [System.ComponentModel.Description("Values for output 5. Use following format: min:step:max, i.e. -2:0.5:8.5")]
        public string Output6Range { get { return _v6; } set { _v6 = value; } }
        bool useTargetRate;
        /// <summary>
        /// target data rate
        /// </summary>
        public double TargetRate { get { return targetRate; } set { targetRate = value; } }
        double targetRate = 0.5;
        /// <summary>
        /// if true, it terminates adjustment when the target data rate is reached
        /// </summary>
        public bool UseTargetRate { get { return useTargetRate; } set { useTargetRate = value; } }

        /// <summary>
        /// allocates the value arrays of the six outputs
        /// </summary>
        public StepCrossGenerator()
        {
            // the six slots are filled only by StepCrossGenerator_SetupDialogClosed or ReadConfig,
            // so Execute must not run before one of them
            _vals = new double[6][];
        }
        /// <summary>
        /// parses the value ranges of all outputs
        /// </summary>
        public void StepCrossGenerator_SetupDialogClosed()
        {
            _vals[0] = ParseInput(_v1);
            _vals[1] = ParseInput(_v2);
            _vals[2] = ParseInput(_v3);
            _vals[3] = ParseInput(_v4);
            _vals[4] = ParseInput(_v5);
            _vals[5] = ParseInput(_v6);
        }
        public void ReadConfig(XmlElement config)
        {
            // the xml element is not read; this reparses the current range strings exactly as the
            // setup call does
            _vals[0] = ParseInput(_v1);
            _vals[1] = ParseInput(_v2);
            _vals[2] = ParseInput(_v3);
            _vals[3] = ParseInput(_v4);
            _vals[4] = ParseInput(_v5);
            _vals[5] = ParseInput(_v6);
        }

        /// <summary>
        /// parses the code of values into an array of values
        /// </summary>
        /// <param name="input"></param>
        /// <returns></returns>
        private double[] ParseInput(string input)
        {
            string t = input.Trim();
            // ';' splits the string into entries, and each entry adds one value or three values
            string[] all = t.Split(';');
            string[] q;
            double min, max, step;
            List<double> result = new List<double>();
            // the decimal separator is fixed to '.' so "0.5" parses the same under any culture
            // setting
            System.Globalization.NumberFormatInfo info = new System.Globalization.NumberFormatInfo();
            info.NumberDecimalSeparator = ".";
            foreach (string s in all)
            {
                string tt = s.Trim();
                q = tt.Split(':');
                // an entry with fewer than three ':' parts is read as one fixed value, and any
                // text after its first ':' is ignored
                if (q.Length < 3)
                {
                    result.Add(Double.Parse(q[0], info));
                }
                else
                {
                    min = Double.Parse(q[0], info);
                    step = Double.Parse(q[1], info);
                    max = Double.Parse(q[2], info);
                    result.Add(min);
                    result.Add(step);
                    result.Add(max);
                }
            }
            // "-2:0.5:8.5" gives {-2, 0.5, 8.5} and "3" gives {3}; getStep tells the two shapes
            // apart only by length
            return result.ToArray();
        }

        bool upward = true;

        /// <summary>
        /// if true, then adjustment is executed by upward hill climbing, else downward
        /// </summary>
        public bool Upwards
        {
            get { return upward; }
            set { upward = value; }
        }

        bool curveMode;
        /// <summary>
        /// in curveMode, the algorithm saves the solution of each step to a separate file
        /// </summary>
        public bool CurveMode
        {
            get { return curveMode; }
            set { curveMode = value; }
        }

        BVHAnalzye compressor;
        /// <summary>
        /// executes the adjustments
        /// </summary>
        /// <param name="compressor"></param>
        public double[] Execute(BVHAnalzye compressor)
        {
            this.compressor = compressor;
            // product of the array lengths: 3 for each range and 1 for each fixed value, so six
            // ranges give 729
            long q = 1;
            foreach (double[] item in _vals)
            {
                q *= item.Length;
            }
            _Rs = new double[q];
            _Ds = new double[q];
            for (long zz = 0; zz < q; zz++)
            {
                _Rs[zz] = -1;
                _Ds[zz] = -1;
            }
            int S = _vals.Length;
            int[] t = new int[S];
            int[] tt = new int[S];
            int[] r = new int[S];
            int[] rr = new int[S];
            double R0, R, D0, D, r1, r2, r3, d2, g;
            bool stop = false;
            // the search starts with every index at 0, which is the min of each range
            for (int s = 0; s < S; s++) t[s] = 0;
            GetConfig(t, out R0, out D0);
            int stepCount = 0;
            while (!stop)
            {
                stop = true;
                // r1 tracks the best exchange ratio; the start value lets the first candidate win
                // in either direction
                r1 = upward ? double.MaxValue : double.MinValue;
                r3 = double.MinValue;
                r2 = d2 = 0;
                // each pass changes one output by one step and keeps the best single move
                for (int s = S - 1; s >= 0; s--)
                {
                    // a fixed value has no step to change
                    if (_vals[s].Length == 1) continue;
                    // with useTargetRate the step limit is bypassed in the downward direction, so
                    // only the rate test below ends the search; a range that counts down, such as
                    // the stride, still stops at its end, since the compressor divides by it
                    if ((upward && t[s] > 0) || (!upward && (_vals[s][1] < 0 ? getStep(_vals[s], t[s]) > _vals[s][2] : (getStep(_vals[s], t[s]) < _vals[s][2] || useTargetRate))))
                    {
                        stop = false;
                        t.CopyTo(tt, 0);
                        if (upward) tt[s]--;
                        else tt[s]++;
                        GetConfig(tt, out R, out D);
                        // a candidate counts only if it lowers rate or distortion
                        if (R < R0 || D < D0)
                        {
                            if (R <= R0 && D <= D0)
                            {
                                // a move that improves both is scored by the summed gain and beats
                                // every trade-off move
                                g = R0 - R + D0 - D;
                                if (g > r3)
                                {
                                    tt.CopyTo(rr, 0);
                                    r3 = g;
                                    r2 = R;
                                    d2 = D;
                                    tt.CopyTo(r, 0);
                                }
                            }
                            else if (r3 == double.MinValue)
                            {
                                // distortion gained per unit of rate added; downward keeps the
                                // largest, upward the smallest
                                g = (D0 - D) / (R - R0);
                                if ((upward && g < r1) || (!upward && g > r1))
                                {
                                    tt.CopyTo(rr, 0);
                                    r1 = g;
                                    r2 = R;
                                    d2 = D;
                                }
                            }
                        }
                    }
                }
                // r2 stays 0 when no candidate was accepted in this pass, so the search ends
                if (r2 == 0) stop = true;
                // curve mode reruns the setting that this pass chose to write it to its own
                // numbered file, e.g. pass 7 goes to step007.bin, then sets the name back
                if (curveMode && !stop)
                {
                    compressor.OutFile = "step" + stepCount.ToString("000") + ".bin";
                    GetConfig(rr, out r2, out d2);
                    compressor.OutFile = "data.bin";
                }
                //stop conditions -----------
                if (stop && upward)
                {
                    r.CopyTo(t, 0);
                    upward = false;
                }
                if (useTargetRate)
                {
                    // downward ends once the rate exceeds the target, upward once it falls below
                    // it
                    if (!upward && r2 > targetRate) stop = true;
                    if (upward && r2 < targetRate) stop = true;
                }

                if (!stop)
                {
                    // the chosen move becomes the new start point and its rate and distortion the
                    // new reference
                    rr.CopyTo(t, 0);
                    R0 = r2;
                    D0 = d2;
                    stepCount++;
                }
            }
            _Rs = _Ds = null;
            //get steps
            return new double[] { getStep(_vals[0], rr[0]), getStep(_vals[1], rr[1]), getStep(_vals[2], rr[2]), getStep(_vals[3], rr[3]), getStep(_vals[4], rr[4]), getStep(_vals[5], rr[5]) };
        }

        /// <summary>
        /// index times step added to min; for "-3:0.5:100", index 4 gives -3 + 4*0.5 = -1; the max
        /// is not applied here
        /// </summary>
        private double getStep(double[] vals, int step)
        {
            if (vals.Length == 1) return vals[0];
            return vals[0] + step * vals[1];
        }

        /// <summary>
        /// runs the compressor with the given configuration and returns its rate and distortion
        /// </summary>
        /// <param name="testConfig"></param>
        /// <param name="R"></param>
        /// <param name="D"></param>
        private void GetConfig(int[] testConfig, out double R, out double D)
        {
            double[] values = new double[_vals.Length];
            for (int i = 0; i < _vals.Length; i++)
            {
                values[i] = getStep(_vals[i], testConfig[i]);
            }
            // outputs 3 and 6 are truncated to int as the compressor expects
            compressor.Execute(values[0], values[1], (int)values[2], values[3], values[4], (int)values[5]);
            // R is the data rate and D the error reported by the compressor for this setting
            R = compressor.Bpf;
            D = compressor.Error;
            Console.WriteLine(values[0] + "\t" + values[1] + "\t" + values[2] + "\t" + values[3] + "\t" + values[4] + "\t" + values[5] + "\t" + R.ToString("F3") + "\t" + D.ToString("F3"));
        }
    }
}
