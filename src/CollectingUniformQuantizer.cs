using System;
using System.Collections.Generic;
using System.IO;

namespace BVHCompress
{
    public class CollectingUniformQuantizer : IQuantizer
    {
        public List<double> Values
        {
            get { return values; }
            set { values = value; }
        }

        double delta = 1;

        List<double> values = new List<double>();

        /// <summary>
        /// constructor of uniform quantization
        /// </summary>
        /// <param name="delta">step size of quantization</param>
        public CollectingUniformQuantizer(double delta)
        {
            // The given step is divided by 100, so a delta of 5 quantizes with a step of 0.05;
            // Serialize stores this scaled step.
            this.delta = delta / 100.0;
        }

        /// <summary>
        /// serialize quantizer infomation
        /// </summary>
        /// <param name="s"> output stream</param>
        public void Serialize(Stream s)
        {
            // The writer is not disposed, so the caller's stream stays open for further data.
            BinaryWriter w = new BinaryWriter(s);
            w.Write(this.delta);
        }

        /// <summary>
        /// deserialize quantizer information
        /// </summary>
        /// <param name="s">input stream</param>
        public void Deserialize(Stream s)
        {
            BinaryReader r = new BinaryReader(s);
            // Reads the already scaled step written by Serialize, so no further division by 100 is
            // applied.
            this.delta = r.ReadDouble();
        }

        /// <summary>
        /// quantize the input value
        /// </summary>
        /// <param name="v">the input value</param>
        /// <returns>return qunatized index</returns>
        public int Quantize(double v)
        {
            // Rounds to the nearest even index on ties, so 0.025 / 0.05 = 0.5 gives 0.
            int q = (int)Math.Round(v / delta);
            // Every quantized value is kept, so the list grows by one per call until Values is
            // replaced.
            values.Add(v);
            return q;
        }

        /// <summary>
        /// restore the value from quantized index
        /// </summary>
        /// <param name="q">qunatized index</param>
        /// <returns>return restored value</returns>
        public double Restore(int q)
        {
            double v = q * delta;
            return v;
        }
    }
}
