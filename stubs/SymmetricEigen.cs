// Part of the stand-ins in stubs/: the eigen-decomposition that both stand-in libraries hand on
// to MathNet.Numerics.
using System;
using MathNet.Numerics.LinearAlgebra;
using MathNet.Numerics.LinearAlgebra.Factorization;

namespace Stubs
{
    internal static class SymmetricEigen
    {
        /// <summary>
        /// Eigenpairs of a symmetric matrix, sorted by eigenvalue, one eigenvector per column.
        /// </summary>
        public static void Solve(Matrix<double> m, bool decreasing, out Matrix<double> vectors, out Vector<double> values)
        {
            Evd<double> evd = m.Evd(Symmetricity.Symmetric);
            int n = m.RowCount;
            double[] real = new double[n];
            int[] order = new int[n];
            for (int i = 0; i < n; i++)
            {
                real[i] = evd.EigenValues[i].Real;
                order[i] = i;
            }
            Array.Sort((double[])real.Clone(), order);
            if (decreasing) Array.Reverse(order);

            vectors = Matrix<double>.Build.Dense(n, n);
            values = Vector<double>.Build.Dense(n);
            for (int k = 0; k < n; k++)
            {
                values[k] = real[order[k]];
                vectors.SetColumn(k, evd.EigenVectors.Column(order[k]));
            }
        }
    }
}
