/*
 * Quantizes values on a power-law scale, rounding |v|^(2/3) in steps of delta and inverting with
 * |q*delta|^(3/2), so small values get finer steps; Serialize and Deserialize pass only delta as
 * one double.
 */
using System;
using System.IO;
namespace BVHCompress
{
    public class SqrQuantizer : IQuantizer
    {
        double delta = 1;

        public SqrQuantizer(double d)
        {
            delta = d;
        }

        public void Deserialize(Stream s)
        {
            BinaryReader r = new BinaryReader(s);
            delta = r.ReadDouble();
        }

        public int Quantize(double v)
        {
            // Example with delta 1: v = -8 gives 4, q = -4, and Restore(-4) returns -8.
            double nv = Math.Pow(Math.Abs(v), 2.0 / 3);
 
            int q = (int)Math.Round((nv/delta));
            if (v < 0)
            {
                q = -q;
            }
            return q;
        }

        public double Restore(int q)
        {
            double v = q * delta;
            v = Math.Pow(Math.Abs(v), 3.0 / 2);
            if (q < 0)
            {
                v = -v;
            }
            return v;
        }

        public void Serialize(Stream s)
        {
            BinaryWriter w = new BinaryWriter(s);
            w.Write(delta);
        }
    }
}
