// Stand-in for Bluebit.MatrixLibrary, a commercial .NET matrix library that no registry serves.
// It holds only the members that PCA calls and hands the work on to MathNet.Numerics.
using System;
using MathNet.Numerics.LinearAlgebra;

namespace Bluebit.MatrixLibrary
{
    public class Matrix : IDisposable
    {
        internal Matrix<double> inner;

        public Matrix(int rows, int cols)
        {
            inner = Matrix<double>.Build.Dense(rows, cols);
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

        public int Rows
        {
            get { return inner.RowCount; }
        }

        public Matrix Transpose()
        {
            return new Matrix(inner.Transpose());
        }

        public static Matrix operator *(Matrix a, Matrix b)
        {
            return new Matrix(a.inner * b.inner);
        }

        public void Dispose()
        {
        }
    }

    public class Vector : IDisposable
    {
        internal Vector<double> inner;

        internal Vector(Vector<double> v)
        {
            inner = v;
        }

        public static explicit operator Vector(double[] values)
        {
            return new Vector(Vector<double>.Build.DenseOfArray(values));
        }

        public double this[int i]
        {
            get { return inner[i]; }
            set { inner[i] = value; }
        }

        public int Length
        {
            get { return inner.Count; }
        }

        public void Dispose()
        {
        }
    }

    /// <summary>
    /// Eigen-decomposition of a symmetric matrix; the eigenpairs come in decreasing order of
    /// eigenvalue, one eigenvector per column.
    /// </summary>
    public class Eigen : IDisposable
    {
        public Eigen(Matrix m)
        {
            Matrix<double> vectors;
            Vector<double> values;
            Stubs.SymmetricEigen.Solve(m.inner, true, out vectors, out values);
            Eigenvectors = new ComplexResult<Matrix>(new Matrix(vectors));
            Eigenvalues = new ComplexResult<Vector>(new Vector(values));
        }

        public ComplexResult<Matrix> Eigenvectors { get; private set; }

        public ComplexResult<Vector> Eigenvalues { get; private set; }

        public void Dispose()
        {
        }
    }

    /// <summary>
    /// An eigen result as Eigen returns it; a symmetric matrix has a real part only.
    /// </summary>
    public class ComplexResult<T>
    {
        private T real;

        internal ComplexResult(T real)
        {
            this.real = real;
        }

        public T Real()
        {
            return real;
        }
    }

    public class SparseMatrix
    {
        internal Matrix<double> inner;

        public SparseMatrix(int rows, int cols)
        {
            inner = Matrix<double>.Build.Sparse(rows, cols);
        }

        private SparseMatrix(Matrix<double> m)
        {
            inner = m;
        }

        public double this[int i, int j]
        {
            set { inner[i, j] = value; }
        }

        public static SparseMatrix operator *(SparseMatrix a, SparseMatrix b)
        {
            return new SparseMatrix(a.inner * b.inner);
        }

        public static Vector operator *(SparseMatrix a, Vector v)
        {
            return new Vector(a.inner * v.inner);
        }
    }

    /// <summary>
    /// Solves the square system of a SparseMatrix.
    /// </summary>
    public class SparseSolver
    {
        private SparseMatrix m;

        public SparseSolver(SparseMatrix m)
        {
            this.m = m;
        }

        public Vector Solve(Vector b)
        {
            return new Vector(m.inner.Solve(b.inner));
        }
    }
}
