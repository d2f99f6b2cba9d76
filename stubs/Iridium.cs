// Stand-in for the old non-generic MathNet "Iridium" API (namespace
// MathNet.Numerics.LinearAlgebra), which no registry serves. It holds only the members that PCA
// calls and hands the work on to MathNet.Numerics 5, whose generic Matrix<double> and
// Vector<double> sit beside these names.

namespace MathNet.Numerics.LinearAlgebra
{
    public class Matrix
    {
        internal Matrix<double> inner;

        public Matrix(int rows, int cols)
        {
            inner = Matrix<double>.Build.Dense(rows, cols);
        }

        public Matrix(double[][] rows)
        {
            inner = Matrix<double>.Build.DenseOfRowArrays(rows);
        }

        internal Matrix(Matrix<double> m)
        {
            inner = m;
        }

        public double this[int i, int j]
        {
            get { return inner[i, j]; }
            set { inner[i, j] = value; }
        }

        /// <summary>
        /// Solves this · X = b; with more rows than columns, in the least-squares sense.
        /// </summary>
        public Matrix Solve(Matrix b)
        {
            return new Matrix(inner.Solve(b.inner));
        }
    }

    public class Vector
    {
        internal Vector<double> inner;

        internal Vector(Vector<double> v)
        {
            inner = v;
        }

        public double this[int i]
        {
            get { return inner[i]; }
        }
    }

    /// <summary>
    /// Eigen-decomposition of a symmetric matrix, in increasing order of eigenvalue, one
    /// eigenvector per column.
    /// </summary>
    public class EigenvalueDecomposition
    {
        public EigenvalueDecomposition(Matrix m)
        {
            Matrix<double> vectors;
            Vector<double> values;
            Stubs.SymmetricEigen.Solve(m.inner, false, out vectors, out values);
            EigenVectors = new Matrix(vectors);
            RealEigenvalues = new Vector(values);
        }

        public Matrix EigenVectors { get; private set; }

        public Vector RealEigenvalues { get; private set; }
    }
}
