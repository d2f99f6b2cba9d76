/*
 * Builds PCA bases from synthetic data along both matrix paths and checks that they agree, that
 * the coefficients restore the data, and that the basis coders restore the means and basis rows
 * the encoder kept.
 */
using System;
using System.IO;
using Xunit;

namespace BVHCompress.Tests
{
    public class PCATests
    {
        [Fact]
        public void BothMatrixPathsGiveTheSameBasisAndDecodeRestoresTheData()
        {
            // 200 samples of 6 values: three hidden signals of falling strength, mixed, plus noise.
            Random r = new Random(2);
            double[][] data = new double[200][];
            for (int i = 0; i < data.Length; i++)
            {
                // Strengths of 9, 4 and 1.5 give three clearly separated eigenvalues; the offset 5
                // moves the mean off zero, and the tiny noise fills the other three directions.
                double a = 9 * Math.Sin(i * 0.1), b = 4 * Math.Cos(i * 0.23), c = 1.5 * Math.Sin(i * 0.37);
                data[i] = new double[6];
                for (int j = 0; j < 6; j++)
                    data[i][j] = a * (j + 1) * 0.3 + b * (j % 2 == 0 ? 1 : -1) + c * (j - 2.5) * 0.4 + 5 + 0.01 * r.NextDouble();
            }

            PCA bluebit = new PCA { Data = data, UseBlueBit = true };
            bluebit.ComputeBasis();
            PCA iridium = new PCA { Data = data, UseBlueBit = false };
            iridium.ComputeBasis();

            for (int i = 0; i < 6; i++)
            {
                // The eigenvalues must agree within 1e-9 of the largest, and the BlueBit path must
                // list them in decreasing order.
                Assert.Equal(iridium.EigenValues[i], bluebit.EigenValues[i], 1e-9 * iridium.EigenValues[0]);
                if (i > 0) Assert.True(bluebit.EigenValues[i - 1] >= bluebit.EigenValues[i]);
            }
            // Only the three signal rows are compared, because the remaining rows rest on noise
            // alone; an eigenvector is fixed only up to its sign, hence the absolute dot product
            // of 1.
            for (int i = 0; i < 3; i++)
            {
                double dot = 0;
                for (int j = 0; j < 6; j++) dot += bluebit.Basis[i][j] * iridium.Basis[i][j];
                Assert.Equal(1.0, Math.Abs(dot), 9);
            }

            foreach (PCA pca in new[] { bluebit, iridium })
            {
                // All six coefficients must give back sample 17 to nine places.
                double[] back = pca.Decode(pca.GetCoefs(data[17], 6));
                for (int j = 0; j < 6; j++) Assert.Equal(data[17][j], back[j], 9);
            }

            // Without the mean, each coefficient is the plain projection onto its basis row.
            PCA noMean = new PCA(PCA.PCAMethod.EVD, false) { Data = data };
            noMean.ComputeBasis();
            Assert.Equal(noMean.GetCoefs(data[17], 6)[2], noMean.GetCoef(data[17], 2), 9);
        }

        /// <summary>
        /// 100 samples of dim values: a fixed profile j² plus two slow signals and small noise,
        /// reproducible through seed 3.
        /// </summary>
        static double[][] Points(int dim)
        {
            Random r = new Random(3);
            double[][] data = new double[100][];
            for (int i = 0; i < data.Length; i++)
            {
                double a = Math.Sin(i * 0.2), b = Math.Cos(i * 0.31);
                data[i] = new double[dim];
                for (int j = 0; j < dim; j++) data[i][j] = j * j + a * (j + 1) + b * (j % 3) + 0.05 * r.NextDouble();
            }
            return data;
        }

        [Fact]
        public void BasisCodersDecodeTheBasisThatTheEncoderKept()
        {
            // Lag-3 coder: linear (0), polynomial (1) and parabola (2) prediction, and the
            // directly coded mean.
            foreach (int predictor in new[] { 0, 1, 2, 5 })
            {
                PCA pca = new PCA { Data = Points(18), UseLaplaceMean = predictor == 5 };
                pca.ComputeBasis();
                MemoryStream ms = new MemoryStream();
                pca.EncodeBasisCobra(3, 3, 0.001, ms, new double[] { 3, 2, 1 }, 100, predictor, false);
                ms.Position = 0;
                // The decoder must be given the same predictor that the encoder used.
                PCA back = new PCA(ms, false, predictor);
                for (int j = 0; j < 18; j++)
                {
                    Assert.Equal(pca.Means[j], back.Means[j], 9);
                    for (int i = 0; i < 3; i++) Assert.Equal(pca.Basis[i][j], back.Basis[i][j], 9);
                }
            }

            // Stride coder, 10 values with stride 4: samples 0, 4 and 8 plus the tail sample 9.
            PCA strided = new PCA { Data = Points(10) };
            strided.ComputeBasis();
            // The means are copied before encoding, so the check compares against the values the
            // encoder started from.
            double[] means = (double[])strided.Means.Clone();
            MemoryStream sms = new MemoryStream();
            strided.EncodeBasisCobra1D(2, 1e-5, sms, new double[] { 1, 1 }, 4);
            sms.Position = 0;
            PCA decoded = new PCA(sms, 1);
            // The stride-coded means are checked to only three places.
            foreach (int j in new[] { 0, 4, 8, 9 }) Assert.Equal(means[j], decoded.Means[j], 3);
        }
    }
}
