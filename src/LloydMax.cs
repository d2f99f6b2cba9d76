namespace BVHCompress
{
    using System;
    using System.IO;

    /// <summary>Provides the implementation for the Lloyd-Max algorithm.</summary>
    public class LloydMax : IQuantizer
    {
        /* ---------Private Fields---------- */

        /// <summary> The list of all reconstruction points.</summary>
        private double[] ys;

        /// <summary> The list of all segment thresholds.</summary>
        private double[] xs;

        /// <summary> The position of the zero value in the list of quantizer outputs.</summary>
        private int zeropos;

        /* ---------Public Methods---------- */

        /// <summary> Builds the optimal quantization intervals by training it on a given set
        ///           of samples using Lloydmax algorithm.</summary>
        /// <param name="samples">A set of training samples.</param>
        /// <param name="delta">The initial width of the quantization bins.</param>
        public void Train(double[] samples, double delta)
        {
            Array.Sort(samples);

            double mi = samples[0];
            double ma = samples[samples.Length - 1];

            double len = ma - mi;

            // Initialize the quantizer with uniform bins
            // Each bin is also represented by a "to-be-optimized" middle value
            ys = new double[Math.Max(1, (int)(Math.Ceiling(len / delta)))];
            // There is one threshold between each pair of adjacent levels, so there are n-1 edges
            // for n levels.
            xs = new double[ys.Length - 1];

            for (int i = 0; i < xs.Length; i++)
            {
                xs[i] = mi + (i + 1) * delta;

                // Initialize middle values to something that is never
                // going to be reached by iteration alone. This will cause the
                // algorithm to put some good "compression" values to these bins.
                ys[i + 1] = xs[i] + delta / 2;
            }

            // Until "global" convergence
            double maxchange = delta;
            // Iteration stops once no edge moves more than delta/5,000,000.
            while (maxchange > delta / 5000000)
            {
                maxchange = 0;

                int j = 0;
                for (int i = 0; i < ys.Length; i++)
                {
                    double sum = 0;
                    int c = 0;

                    double max = i < xs.Length ? xs[i] : double.MaxValue;

                    // The samples are sorted, so one forward pass assigns each sample to the first
                    // bin whose upper edge exceeds it.
                    while (j < samples.Length && samples[j] < max)
                    {
                        sum += samples[j];
                        c++;
                        j++;
                    }
                    // An empty bin keeps its previous level instead of becoming NaN.
                    if (c == 0) continue;

                    // Update this reconstruction level to the average of the local data points
                    ys[i] = sum / c;
                }

                for (int i = 0; i < xs.Length; i++)
                {
                    // The new edge is the mid point between the two new reconstruction points
                    double newedge = ((ys[i]) + (ys[i + 1])) / 2;

                    double diff = Math.Abs(xs[i] - newedge);
                    if (diff > maxchange) maxchange = diff;
                    xs[i] = newedge;
                }
            }

            // Quantize "0" to an integer by offset such that "0" corresponds to "reconstruction level 0"
            zeropos = 0;
            while (zeropos < xs.Length && xs[zeropos] < 0) zeropos++;
        }

        /// <summary> Deserialization is not supported by this quantizer.</summary>
        /// <param name="s">Input file stream.</param>
        public void Deserialize(Stream s)
        {
            throw new NotSupportedException();
        }

        /// <summary> Quantizes a given value into its associated quantized integer value.</summary>
        /// <param name="v">A floating point value for quantization.</param>
        /// <returns>The closest integer to v wrt the quantization used.</returns>
        public int Quantize(double v)
        {
            for (int i = 0; i < xs.Length; i++)
            {
                if (v < xs[i])
                {
                    return i - zeropos;
                }
            }

            return xs.Length - zeropos;
        }

        /// <summary> Restores (dequantizes) a given integer as floating point value 
        ///           according to the quantizer that is used.</summary>
        /// <param name="q">A value to be restored (dequantized) to floating point.</param>
        /// <returns>The floating point value associated with q wrt the used quantizer.</returns>
        public double Restore(int q)
        {
            // The output plus zeropos must fall within 0..ys.Length-1; integers from Quantize
            // always do.
            return ys[q + zeropos];
        }

        /// <summary> Serialization is not supported by this quantizer.</summary>
        /// <param name="s">The output file stream.</param>
        public void Serialize(Stream s)
        {
            throw new NotSupportedException();
        }
    }
}
