/*
 * Maps real values to integers on an evenly spaced grid of width delta and back; the step can be
 * written to and read from a stream.
 */
namespace BVHCompress
{
    using System;
    using System.IO;

    public class UniformQuantizer : IQuantizer
    {
        public double Delta
        {
            get { return delta; }
        }

        private double delta = 1.0;
        private double invDelta;

        public UniformQuantizer(double delta)
        {
            this.delta = delta;
            this.invDelta = 1.0 / delta;
        }

        public void Serialize(Stream s)
        {
            BinaryWriter bw = new BinaryWriter(s);
            bw.Write(delta);
        }

        public void Deserialize(Stream s)
        {
            BinaryReader br = new BinaryReader(s);
            this.delta = br.ReadDouble();
            this.invDelta = 1.0 / this.delta;
        }

        public int Quantize(double v)
        {
            // Math.Round rounds halves to even: with delta 0.25, v 0.375 gives 2, v 0.125 gives 0;
            // Restore(q) returns q * delta, off by at most delta/2.
            int q = (int)Math.Round(v * invDelta);
            return q;
        }

        public double Restore(int q)
        {
            double r = q * delta;
            return r;
        }

        public double QR(double v)
        {
            return this.Restore(this.Quantize(v));
        }
    }
}
