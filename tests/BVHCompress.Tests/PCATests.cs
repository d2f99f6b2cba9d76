using System;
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
                Assert.Equal(iridium.EigenValues[i], bluebit.EigenValues[i], 1e-9 * iridium.EigenValues[0]);
                if (i > 0) Assert.True(bluebit.EigenValues[i - 1] >= bluebit.EigenValues[i]);
            }
            for (int i = 0; i < 3; i++)
            {
                double dot = 0;
                for (int j = 0; j < 6; j++) dot += bluebit.Basis[i][j] * iridium.Basis[i][j];
                Assert.Equal(1.0, Math.Abs(dot), 9);
            }

            foreach (PCA pca in new[] { bluebit, iridium })
            {
                double[] back = pca.Decode(pca.GetCoefs(data[17], 6));
                for (int j = 0; j < 6; j++) Assert.Equal(data[17][j], back[j], 9);
            }
        }
    }
}
