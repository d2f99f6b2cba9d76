/*
 * Computes a principal component basis for a set of equal-length sample vectors, projects samples
 * onto it and rebuilds them, and writes the mean and leading basis vectors to a stream as integer
 * symbols passed to ArithCoder. Data must be set first. ComputeCovariance centers and transposes
 * it and forms the unnormalized product of the centered data with its own transpose, and
 * ComputeBasis turns that covariance into eigenvector rows of _basis with matching _eigenValues.
 * GetCoefs and Decode then share _means and _basis to map samples to coefficients and back. The
 * encoders overwrite _means and _basis in place with the values a decoder will rebuild, and
 * BackupBasis and RestoreBasis can return to the unquantized values; DecodeBasisCobra must be
 * given the same predictor and quantization choice the encoder used, since the stream does not
 * record them.
 */
using System;
using System.Collections.Generic;
using Bluebit.MatrixLibrary;
using System.IO;


namespace BVHCompress
{
    public class PCA
    {

        private double[][] _data;
        /// <summary>
        /// Setting Data records the sample count and the length of row 0, so a null or empty array
        /// throws here, and every row is taken to have row 0's length. It leaves any stored
        /// covariance and basis in place; ComputeBasis computes covariance only when none is
        /// stored, so call ComputeCovariance again after replacing the data.
        /// </summary>
        public double[][] Data
        {
            get
            {
                return _data;
            }
            set
            {
                _data = value;
                _sampleCount = value.Length;
                _sampleLength = value[0].Length;
            }
        }

        public enum PCAMethod
        {
           EVD,
           SVD,
           SVD2
        }

        public PCAMethod method;
        /// <summary>
        /// Transposed, optionally centered data with _sampleLength rows of _sampleCount values.
        /// NormalizeData builds it and ComputeCovariance sets it back to null once the covariance
        /// exists, so DataCentered returns null after that.
        /// </summary>
        private double[][] _dataNorm;
        /// <summary>
        /// Per-dimension mean, filled by NormalizeData when _subtractMean is set, read by GetCoefs
        /// and Decode, and overwritten by the encoders with its quantized reconstruction.
        /// </summary>
        private double[] _means;
        private bool _subtractMean = true;
        /// <summary>
        /// Holds a Bluebit Matrix typed as object; ComputeBasisEVDBluebit and CovarianceBlueBit
        /// cast it back.
        /// </summary>
        private object _covarianceBB;
        /// <summary>
        /// Jagged covariance, filled only when _useBlueBit is false; the covariance backup methods
        /// work on this array alone.
        /// </summary>
        private double[][] _covariance;
        /// <summary>
        /// Row i is the i-th basis vector, _sampleLength values long. Several methods read a row as
        /// three interleaved channels, with entry 3*k+s holding sample k of channel s.
        /// </summary>
        private double[][] _basis;
        private double[] _meanBackup;
        private double[][] _covarBackup;
        private double[][] _basisBackup;
        private int _sampleCount;
        private int _sampleLength;
        /// <summary>
        /// One eigenvalue per row of _basis, in the same order.
        /// </summary>
        private double[] _eigenValues;
        /// <summary>
        /// When true, covariance and eigen decomposition go through Bluebit.MatrixLibrary;
        /// otherwise through MathNet and ThreadedExecution.
        /// </summary>
        private bool _useBlueBit = true;

        public PCA()
        {
            method = PCAMethod.EVD;
            _subtractMean = true;
        }

        public PCA(PCA.PCAMethod method, bool subtractMean)
        {
            this.method = method;
            _subtractMean = subtractMean;
        }

        /// <summary>
        /// When set, the nine-argument EncodeBasisCobra rounds every mean value on its own instead
        /// of predicting it from earlier values.
        /// </summary>
        private bool useLaplaceMean = false;
        /// <summary>
        /// When set, the eight-argument EncodeBasisCobra routes to EncodeBasisCobra1D.
        /// </summary>
        private bool use1DPrediction = false;
        /// <summary>
        /// An interval whose two end values are already coded or decoded; the midpoint coders code
        /// its midpoint and split it into two intervals that share that midpoint.
        /// </summary>
        private struct Task
        {
             public int start;
             public int end;
             public Task(int s, int e) { start = s; end = e; } 
        }

        public bool UseLaplaceMean
        {
            get
            {
                return useLaplaceMean;
            }
            set
            {
                useLaplaceMean = value;
            }
        }

        public bool Use1DPrediction
        {
            get
            {
                return use1DPrediction;
            }
            set
            {
                use1DPrediction = value;
            }
        }



        /// <summary>
        /// Rebuilds _means and _basis from a stream written by the nine-argument EncodeBasisCobra.
        /// The stream stores neither the predictor nor whether the quantizer steps were fitted, so
        /// both arguments must match the encoder, or the header and symbols are read with the wrong
        /// layout.
        /// </summary>
        public PCA(Stream source, bool approximateQuantizations, int predictor)
        {
            _subtractMean = true;
            method = PCAMethod.EVD; 
            DecodeBasisCobra(source, approximateQuantizations, predictor);
        }


        
        
        /// <summary>
        /// Same as the three-argument stream constructor with fitted steps assumed and predictor 0,
        /// which reads order prediction coefficients from the header.
        /// </summary>
        public PCA(Stream source)
        {
            _subtractMean = true;
            method = PCAMethod.EVD; 
            DecodeBasisCobra(source,true,0);
        }

		/// <summary>
		/// Returns, for each of the first count basis vectors, the mean absolute projection
		/// coefficient over all rows of _data. With two rows whose first coefficients are 0.5 and
		/// -1.5 the first sum is (0.5 + 1.5) / 2 = 1.0. Needs _basis, and _means when _subtractMean
		/// is set; the encoders divide by these sums to size quantizer steps.
		/// </summary>
		private double[] GetSums(int count)
		{
			double[] sums = new double[count];
			for (int i = 0; i < _data.Length; i++)
			{
				double[] curcoefs = GetCoefs(_data[i], count);
				// Compute absolute value of variance for each basis vector
				for (int j = 0; j < count; j++)
				{
					sums[j] += Math.Abs(curcoefs[j]);
				}
			}

			for (int i = 0; i < sums.Length; i++)
			{
				sums[i] /= _data.Length;
			}

			return sums;
		}



        /// <summary>
        /// Same averaging as GetSums(int) but over precomputed coefficient rows; the width comes
        /// from row 0 and the row count from _data, so allcoefs needs at least _data.Length rows.
        /// </summary>
        private double[] GetSums(double[][] allcoefs)
        {
            int count = allcoefs[0].Length;
            double[] sums = new double[count];
            for (int i = 0; i < _data.Length; i++)
            {
                double[] curcoefs = allcoefs[i];
                for (int j = 0; j < count; j++)
                    sums[j] += Math.Abs(curcoefs[j]);
            }
            for (int i = 0; i < sums.Length; i++)
                sums[i] /= _data.Length;

            return sums;
        }

        /// <summary>
        /// Iterates over v1's length, so v2 must be at least as long.
        /// </summary>
        private double DotProduct(double[] v1, double[] v2)
        {
            double sum = 0;
            for (int i = 0; i < v1.Length; i++)
                sum += v1[i] * v2[i];
            return sum;
        }

        /// <summary>
        /// Subtracts (v1·v2) v1 from v2 in place; this removes v2's component along v1 only when v1
        /// has unit length, which RenormalizeBasis ensures by normalizing each earlier row first.
        /// </summary>
        private void SubtractProjection(double[] v1, double[] v2)
        {
            double dp = DotProduct(v1,v2);
            for (int i = 0; i < v1.Length; i++)
                v2[i] = v2[i]-dp*v1[i];
        }

        /// <summary>
        /// Scales vector to unit length in place. A zero vector gives a norm of 0 and an infinite
        /// inverse, so every entry becomes NaN.
        /// </summary>
        private void Normalize(double[] vector)
        {
            double sum = 0;
            for (int i = 0; i < vector.Length; i++)
                sum += vector[i] * vector[i];
            double norm = Math.Sqrt(sum);

            double inorm = 1.0 / norm;
            for (int i = 0; i < vector.Length; i++)
                vector[i] *= inorm;
        }

        /// <summary>
        /// Writes channel offset back into basis row index: element i of reconstructed goes to
        /// position 3*i + offset, the inverse of GetOriginal.
        /// </summary>
        private void Replace(Vector reconstructed, int index, int offset)
        {
            // Put reconstructed data back into basis vectors.
            for (int i = 0; i < reconstructed.Length; i++)
                _basis[index][3 * i + offset] = reconstructed[i];
        }

        /// <summary>
        /// Extracts channel offset (0, 1 or 2) of basis row index. With rows of length 9 and offset
        /// 1 it reads positions 1, 4 and 7 into a three-element Bluebit Vector.
        /// </summary>
        private Vector GetOriginal(int index, int offset)
        {
            double[] original = new double[(_basis[0].Length / 3)];
            for (int i = 0; i < original.Length; i++)
                original[i] = _basis[index][3 * i + offset];
            return (Vector)original;
        }

        /// <summary>
        /// Fills row i of the covariance from column i onward and mirrors each value, so the call
        /// for row i writes only cells (i, j) and (j, i) with j &gt;= i and no two row indices
        /// write the same cell. The sums are not divided by the sample count, which scales the
        /// eigenvalues but leaves the eigenvectors unchanged.
        /// </summary>
        private void ComputeRow(int i)
        {
            for (int j = i; j < _sampleLength; j++)
            {
                double s = 0;
                for (int k = 0; k < _sampleCount; k++)
                    s += _dataNorm[i][k] * (_dataNorm[j][k]);
                _covariance[i][j] = s;
                _covariance[j][i] = s;
            }
        }

        /// <summary>
        /// Builds _dataNorm as the transpose of _data, one row per dimension. With samples [1, 2]
        /// and [3, 6] and mean subtraction on, the means are [2, 4] and _dataNorm becomes [[-1, 1],
        /// [-2, 2]]. Without mean subtraction _means is left as it was.
        /// </summary>
        private void NormalizeData()
        {
            _dataNorm = new double[_sampleLength][];
            for (int i = 0; i < _data[0].Length; i++)
                _dataNorm[i] = new double[_sampleCount];

            if (_subtractMean)
            {
                _means = new double[_sampleLength];

                // compute the mean
                for (int k = 0; k < _sampleLength; k++)
                {
                    for (int l = 0; l < _sampleCount; l++)
                        _means[k] += _data[l][k];
                    _means[k] /= _sampleCount;
                }

                // transpose and subtract the mean
                for (int i = 0; i < _sampleCount; i++)
                    for (int j = 0; j < _sampleLength; j++)
                        _dataNorm[j][i] = (_data[i][j] - _means[j]);
            }
            else
            {
                // simply transpose the matrix
                for (int i = 0; i < _sampleCount; i++)
                    for (int j = 0; j < _sampleLength; j++)
                        _dataNorm[j][i] = _data[i][j];
            }
        }

        /// <summary>
        /// The Bluebit path returns early, so the MathNet code below runs only when _useBlueBit is
        /// false, and it computes covariance only if _covariance is still null.
        /// </summary>
        private void ComputeBasisEVD()
        {
            if (_useBlueBit)
            {
                ComputeBasisEVDBluebit();
                return;
            }

            if (_covariance == null)
                ComputeCovariance();

            // Eigenvectors come back as matrix columns; the loop below copies column indexInverse
            // into row index, so the last returned eigenpair becomes row 0 and the library's order
            // is reversed.
            MathNet.Numerics.LinearAlgebra.EigenvalueDecomposition eigen = new MathNet.Numerics.LinearAlgebra.EigenvalueDecomposition(new MathNet.Numerics.LinearAlgebra.Matrix(_covariance));
            MathNet.Numerics.LinearAlgebra.Matrix mvectors = eigen.EigenVectors;
            MathNet.Numerics.LinearAlgebra.Vector mvalues = eigen.RealEigenvalues;
            eigen = null;

            _eigenValues = new double[_sampleLength];
            _basis = new double[_sampleLength][];

            // place eigenvectors in reverse order
            for (int index = 0, indexInverse = _sampleLength - 1; index < _sampleLength; index++, indexInverse--)
            {
                _eigenValues[index] = mvalues[indexInverse];

                _basis[index] = new double[_sampleLength];
                for (int j = 0; j < _sampleLength; j++)
                    _basis[index][j] = mvectors[j,indexInverse];
            }
            mvalues = null;
            mvectors = null;
        }

        /// <summary>
        /// Copies each eigenvector column into a basis row and keeps the eigenvalue order as the
        /// library returns it, unlike the reversed MathNet path. Only real parts are kept, and the
        /// library objects are disposed once their values are copied.
        /// </summary>
        private void ComputeBasisEVDBluebit()
        {
            if (_covarianceBB == null)
                ComputeCovariance();

            Eigen eigen = new Eigen((Matrix)_covarianceBB);
            Matrix mvectors = eigen.Eigenvectors.Real();
            Vector mvalues = eigen.Eigenvalues.Real();
            eigen.Dispose();
            eigen = null;

            _eigenValues = new double[_sampleLength];
            _basis = new double[_sampleLength][];
            for (int index = 0; index < _sampleLength; index++)
            {
                _eigenValues[index] = mvalues[index];

                _basis[index] = new double[_sampleLength];
                for (int j = 0; j < _sampleLength; j++)
                    _basis[index][j] = mvectors[j, index];
            }
            mvalues.Dispose();
            mvalues = null;
            mvectors.Dispose();
            mvectors = null;
        }

        /// <summary>
        /// Must follow setting Data. It recomputes _means through NormalizeData, fills either
        /// _covarianceBB or _covariance, and then drops _dataNorm.
        /// </summary>
        public void ComputeCovariance()
        {
            NormalizeData();

            if (_useBlueBit)
                ComputeCovarianceBluebit();
            else
            {
                _covariance = new double[_sampleLength][];
                for (int i = 0; i < _sampleLength; i++)
                    _covariance[i] = new double[_sampleLength];

                // ComputeRow is handed the row range 0 to _sampleLength; the cells different rows
                // write do not overlap, as noted on ComputeRow.
                ThreadedExecution ex = new ThreadedExecution(0, _sampleLength, new ThreadedExecution.ExecBody(ComputeRow));
                ex.Execute();
            }

            _dataNorm = null;
        }

        /// <summary>
        /// Copies _dataNorm into a dimensions-by-samples matrix m and forms m times its transpose,
        /// the same unnormalized sums of products ComputeRow builds. For 3 dimensions and 100
        /// samples m is 3 by 100 and the result 3 by 3.
        /// </summary>
        private void ComputeCovarianceBluebit()
        {
            Matrix m = new Matrix(_sampleLength, _sampleCount);
            for (int i = 0; i < _sampleLength; i++)
                for (int j = 0; j < _sampleCount; j++)
                    m[i, j] = _dataNorm[i][j];

            Matrix mt = m.Transpose();
            _covarianceBB = m * mt;

            m.Dispose();
            m = null;
            mt.Dispose();
            mt = null;
        }



        /// <summary>
        /// Computes covariance first when none is stored for the active library path, then runs the
        /// eigen decomposition.
        /// </summary>
        public void ComputeBasis()
        {
            // use EVD by default!
            ComputeBasisEVD();
        }

        /// <summary>
        /// Projects vector onto the first numCoefs basis rows, subtracting the mean first when
        /// _subtractMean is set. With basis rows [1, 0] and [0, 1], means [1, 1] and vector [3, 4]
        /// the result is [2, 3]. numCoefs may not exceed the number of basis rows.
        /// </summary>
        public double[] GetCoefs(double[] vector, int numCoefs)
        {
            double[] coefs = new double[numCoefs];
            int dim = vector.Length;
            if (_subtractMean)
            {
                for (int i = 0; i < numCoefs; i++)
                    for (int j = 0; j < dim; j++)
                        coefs[i] += _basis[i][j] * (vector[j] - _means[j]);
            }
            else
            {
                for (int i = 0; i < numCoefs; i++)
                    for (int j = 0; j < dim; j++)
                        coefs[i] += _basis[i][j] * vector[j];
            }
            return coefs;
        }

        /// <summary>
        /// Returns one coefficient per vector element, so it needs as many basis rows as the vector
        /// has values.
        /// </summary>
        public double[] GetCoefs(double[] vector)
        {
            return GetCoefs(vector,vector.Length);
        }

        /// <summary>
        /// A single coefficient, computed exactly as row coefIndex of GetCoefs.
        /// </summary>
        public double GetCoef(double[] vector, int coefIndex)
        {
            double coef = 0.0;
            if (_subtractMean)
            {
                for (int j = 0; j < vector.Length; j++)
                    coef += _basis[coefIndex][j] * (vector[j] - _means[j]);
            }
            else
            {
                for (int j = 0; j < vector.Length; j++)
                    coef += _basis[coefIndex][j] * vector[j];
            }
            return coef;
        }

        /// <summary>
        /// Rebuilds a sample as the sum of encoded[i] times basis row i, plus the mean when
        /// _subtractMean is set. With the rows and means from the GetCoefs example, coefficients
        /// [2, 3] give back [3, 4]; with fewer coefficients the missing components are simply
        /// absent. Output length is always _sampleLength.
        /// </summary>
        public double[] Decode(double[] encoded)
        {
            double[] decoded = new double[_sampleLength];
            for (int i = 0; i < encoded.Length; i++)
                for (int j = 0; j < _sampleLength; j++)
                    decoded[j] += _basis[i][j] * encoded[i];
            if (_subtractMean)
                for (int j = 0; j < _sampleLength; j++)
                    decoded[j] += _means[j];
            return decoded;
        }

        /// <summary>
        /// Deep-copies _basis and _means so RestoreBasis can undo an encoder's in-place
        /// quantization; _means must be non-null even when mean subtraction is off.
        /// </summary>
        public void BackupBasis()
        {
            _basisBackup = new double[_basis.Length][];
            for (int i = 0; i < _basis.Length; i++)
            {
                _basisBackup[i] = new double[_basis[i].Length];
                for (int j = 0; j < _basis[i].Length; j++)
                    _basisBackup[i][j] = _basis[i][j];
            }
            _meanBackup = new double[_means.Length];
            for (int j = 0; j < _means.Length; j++)
                _meanBackup[j] = _means[j];

        }

        /// <summary>
        /// When the backup has more rows than _basis, _basis is reallocated to the backup's shape;
        /// otherwise _basis keeps its row count and each row is overwritten over its own length,
        /// which the backup rows must cover. _means is overwritten in place, so it must still have
        /// the backed-up length.
        /// </summary>
        public void RestoreBasis()
        {
            if (_basisBackup.Length > _basis.Length)
            {
                _basis = new double[_basisBackup.Length][];
                for (int i = 0; i < _basis.Length; i++)
                    _basis[i] = new double[_basisBackup[i].Length];
            }
            for (int i = 0; i < _basis.Length; i++)
                for (int j = 0; j < _basis[i].Length; j++)
                    _basis[i][j] = _basisBackup[i][j];
            for (int j = 0; j < _means.Length; j++)
                _means[j] = _meanBackup[j];

        }

        /// <summary>
        /// Deep copy of the jagged covariance only; _covarianceBB is not included.
        /// </summary>
        public void BackupCovariance()
        {
            _covarBackup = new double[_covariance.Length][];
            for (int i = 0; i < _covariance.Length; i++)
            {
                _covarBackup[i] = new double[_covariance[i].Length];
                for (int j = 0; j < _covariance[i].Length; j++)
                    _covarBackup[i][j] = _covariance[i][j];
            }
        }

        /// <summary>
        /// Writes the backup into the existing _covariance arrays, so both must have the same
        /// shape.
        /// </summary>
        public void RestoreCovariance()
        {
            for (int i = 0; i < _covariance.Length; i++)
                for (int j = 0; j < _covariance[i].Length; j++)
                    _covariance[i][j] = _covarBackup[i][j];
        }

        public double[] EigenValues
        {
            get
            {
                return _eigenValues;
            }
        }

        public double[] Means
        {
            get
            {
                return _means;
            }
            set
            {
                _means = value;
            }
        }

        public double[][] DataCentered
        {
            get
            {
                return _dataNorm;
            }
        }

        /// <summary>
        /// Setting a covariance fixes _sampleLength to its row count; on the MathNet path
        /// ComputeBasis then uses it directly instead of recomputing from data.
        /// </summary>
        public double[][] Covariance
        {
            get
            {
                return _covariance;
            }
            set
            {
                _covariance = value;
                _sampleLength = value.Length;
            }
        }

        /// <summary>
        /// Setting this matrix makes ComputeBasis on the Bluebit path skip ComputeCovariance, which
        /// runs only while the field is null.
        /// </summary>
        public Bluebit.MatrixLibrary.Matrix CovarianceBlueBit
        {
            get
            {
                return (Bluebit.MatrixLibrary.Matrix)_covarianceBB;
            }
            set
            {
                _covarianceBB = value;
                _sampleLength = value.Rows;
            }
        }

        /// <summary>
        /// Setting a basis takes _sampleLength from row 0, which Decode and the encoders use to
        /// size their work.
        /// </summary>
        public double[][] Basis
        {
            get
            {
                return _basis;
            }
            set
            {
                _basis = value;
                _sampleLength = value[0].Length;
            }
        }

        public bool SubtractMean
        {
            get
            {
                return _subtractMean;
            }
            set
            {
                _subtractMean = value;
            }
        }

        public bool UseBlueBit
        {
            get
            {
                return _useBlueBit;
            }
            set
            {
                _useBlueBit = value;
            }
        }

        public int SampleLength
        {
            get
            {
                return _sampleLength;
            }
        }

        public int SampleCount
        {
            get
            {
                return _sampleCount;
            }
        }

        /// <summary>
        /// Writes one matrix row per line as space-separated values with a trailing space,
        /// formatted with the current culture's ToString.
        /// </summary>
        public void ExportMatrix(double[][] matrix, string fileName)
        {
            using (StreamWriter sw = new StreamWriter(fileName))
            {
                for (int i = 0; i < matrix.Length; i++)
                {
                    String line = "";
                    for (int j = 0; j < matrix[i].Length; j++)
                        line = line + matrix[i][j].ToString()+" ";
                    sw.WriteLine(line);
                }
            }
        }


        /// <summary>
        /// Writes the dimension and count on two lines, then one line per vector position holding
        /// the mean followed by that position's value in each of the first count basis rows, so the
        /// basis is written transposed; a blank line ends the file.
        /// </summary>
        public void ExportBasis(int count, string fileName)
        {
            using (StreamWriter sw = new StreamWriter(fileName))
            {
                sw.WriteLine(_basis[0].Length);
                sw.WriteLine(count);
                for (int j = 0; j < _basis[0].Length; j++)
                {
                    int index = j;
                    string line = _means[index].ToString() + " ";
                    for (int c = 0; c < count; c++)
                        line = line + _basis[c][index].ToString() + " ";
                    sw.WriteLine(line);
                }
                sw.WriteLine();
            }
        }

        /// <summary>
        /// Gram-Schmidt over the first count rows in place: row 0 is normalized, and each later row
        /// has its components along every earlier, already normalized row removed before it is
        /// normalized itself. Rows past count are untouched.
        /// </summary>
        public void RenormalizeBasis(int count)
        {
            Normalize(_basis[0]);
            for (int i = 1; i < count; i++)
            {
                for (int j = 0; j < i; j++)
                    SubtractProjection(_basis[j], _basis[i]);
                Normalize(_basis[i]);
            }
        }





		/// <summary>
		/// Encodes with numCoefs coefficients, decodes, and returns the Euclidean length of the
		/// difference, the square root of the summed squares without division by length. For [1, 2]
		/// rebuilt as [1, 0] it returns 2.
		/// </summary>
		public double EncodingError(double[] vector,int numCoefs)
		{
			double[] curcoefs = GetCoefs(vector, numCoefs);
			double[] vrec = Decode(curcoefs);
			double mse = 0;
			double diff = 0;
			for (int j = 0; j < vector.Length; j++)
			{
				diff = (vector[j] - vrec[j]);
				mse += (diff * diff);
			}
			mse = Math.Sqrt(mse);
			return mse;
		}




        /// <summary>
        /// Encodes with order 1, predictor 5 and no fitted steps, weighting steps by
        /// GetSums(count). Through the eight-argument form this becomes the stride-8 subsampled
        /// coder when Use1DPrediction is set; otherwise predictor 5 matches no prediction branch,
        /// so every value past the anchors is coded as its truncated ratio to the step.
        /// </summary>
        public double EncodeBasisCobra(Stream target, int count, double delta)
        {
            double[] sums = GetSums(count);
			double entTotal = EncodeBasisCobra(count, 1, delta, target, sums, _data.Length, 5, false);
			return entTotal;
        }

		/// <summary>
		/// Takes precomputed coefficients for the weights and uses order 3 with predictor 1, which
		/// extrapolates a quadratic through the three previous same-channel values.
		/// </summary>
		public double EncodeBasisCobra(Stream target, int count, double delta, double[][] coefs)
		{
			double[] sums = GetSums(coefs);
			double entTotal = EncodeBasisCobra(count, 3, delta, target, sums, _data.Length, 1, false);
			return entTotal;
		}




        /// <summary>
        /// Passes delta as both the basis step scale and coefDelta, and picks the 1D or
        /// channel-interleaved coder from Use1DPrediction.
        /// </summary>
        public double EncodeBasisCobra(int count, int order, double delta, Stream target, double[] sums, int pointCount, int predictor, bool approximateQuantizations)
        {
            
            if (use1DPrediction)
                return EncodeBasisCobra1D(count, order, delta, target, sums, pointCount, predictor, delta, approximateQuantizations);
            else
                return EncodeBasisCobra(count, order, delta, target, sums, pointCount, predictor, delta, approximateQuantizations);
        }

        /// <summary>
        /// Same as the eight-argument form with fitted steps, but it always takes the
        /// channel-interleaved coder whatever Use1DPrediction holds.
        /// </summary>
        public double EncodeBasisCobra(int count, int order, double delta, Stream target, double[] sums, int pointCount, int predictor)
        {
            return EncodeBasisCobra(count, order, delta, target, sums, pointCount, predictor, delta, true);
        }



		/// <summary>
		/// Quantizes _means and the first count basis rows in place into integer symbols,
		/// predicting each value from earlier reconstructed values of the same channel, three
		/// positions back per step. With a target stream it writes a header and the
		/// arithmetic-coded symbols and returns the bytes added; without one it returns an
		/// estimated size in bits. Values are replaced by their reconstructions as they are coded,
		/// so predictions use exactly what DecodeBasisCobra will rebuild.
		/// </summary>
		public double EncodeBasisCobra(int count, int order, double delta, Stream target, double[] sums, int pointCount, int predictor, double coefDelta, bool approximateQuantizations)
		{
			// 1 / sqrt(dimension); for 100 values per vector this is 0.1. It only enters the mean
			// step ratquant.
			double invSqrtDim = Math.Sqrt(1.0 / _basis[0].Length);
			double sumsum = 0;
			for (int i = 0; i < sums.Length; i++)
				sumsum += sums[i];
			double[] qp = new double[count];

			double qc = delta;

			// Step for vector i is delta * sumsum / sums[i], so vectors with larger average
			// coefficients get finer steps. With sums [3, 1] and delta 0.01, sumsum is 4 and the
			// steps are 0.01 / 0.75 ≈ 0.0133 and 0.01 / 0.25 = 0.04. A zero sum gives an infinite
			// step.
			for (int i = 0; i < count; i++)
				qp[i] = qc / (sums[i] / sumsum);

			double c = 0.0D;
			double d = 0.0D;
			double e = 0.0D;
			int subcount;

			// Check if use two anchors +quadratic fit to quantizers
            if (approximateQuantizations == true)
            {
			    subcount = 2; // number of anchors
			    if (count > 5)
			    {
				     // Fits log qp[i] = log c + d log(i + 1) over the first count/2 steps, a power
				     // law in the vector index; with count > 5 that is at least three points for
				     // two unknowns. Setting e = qp[0] - c makes the curve c (j + 1)^d + e equal
				     // qp[0] exactly at j = 0.
				     MathNet.Numerics.LinearAlgebra.Matrix A = new MathNet.Numerics.LinearAlgebra.Matrix(count/subcount,2);
				     MathNet.Numerics.LinearAlgebra.Matrix B = new MathNet.Numerics.LinearAlgebra.Matrix(count/subcount,1);
				     for (int i = 0; i < count/subcount; i++)
				     {
					    A[i,0]=1.0;
					    A[i,1]=Math.Log(i+1);
					    B[i,0]=Math.Log(qp[i]);
				     }
				     MathNet.Numerics.LinearAlgebra.Matrix Qcoefs = A.Solve(B);
				     c = Math.Exp(Qcoefs[0,0]); d=Qcoefs[1,0]; e=(qp[0]-c);
				     // Generate presicion structures for all vectors based on fitted model
				     for (int j = 0; j <count ; j++)
				     {
                         // Predictor 3 gives every vector the same step, delta / sums[3], so sums
                         // needs at least four entries; all other predictors take the fitted
                         // curve.
                         if (predictor == 3)
                             qp[j] = qc / sums[3];
                         else
						      qp[j] = (Math.Pow((j+1),d)*c + e);
				     }
			    }
            }

			// Caps each step at 10000 times the first; with qp[0] = 0.01 no step exceeds 100.
			double multiplier=10000;
			for (int j = 0; j < count; j++)
				if (qp[j] > multiplier*qp[0])
                    qp[j] = multiplier * qp[0];

			// Mean step as invSqrtDim * coefDelta + qp[0] * sums[0] + coefDelta * qp[0]. With 100
			// values, coefDelta 0.01, qp[0] 0.0133 and sums[0] 3 that is 0.001 + 0.04 + 0.00013 ≈
			// 0.0411.
			double ratquant = (invSqrtDim * coefDelta + qp[0] * sums[0] + coefDelta * qp[0]) / 1.0;

			Dictionary<int, int> outstat = new Dictionary<int, int>();
			int startpos = 0;

			MathNet.Numerics.LinearAlgebra.Matrix predictionCoefs = null;

			// Predictor 0 learns order shared coefficients from one system over every predicted
			// position of all count basis vectors: each row holds the values 3, 6, ... positions
			// earlier and the target value. With 9 values per vector, order 1 and count 2, cnt is
			// 6 and the system has 12 rows and one unknown. The coefficients are written to the
			// header, so encoder and decoder apply the same numbers.
			if (predictor == 0)
			{
				// Estimate prediction coefficients for all vectors jointly
				int cnt = (_basis[0].Length - order * 3); // Number of positions to predict
				int n_pts = (_basis[0].Length - order * 3) * count;
				MathNet.Numerics.LinearAlgebra.Matrix A = new MathNet.Numerics.LinearAlgebra.Matrix( n_pts, order);
				MathNet.Numerics.LinearAlgebra.Matrix B = new MathNet.Numerics.LinearAlgebra.Matrix( n_pts , 1);
				for (int i = 0; i < count; i++)
				{
					for (int j = 0; j < cnt; j++)
					{
						int pos = i * cnt + j; // Position in matrices A and B
						B[pos, 0] = _basis[i][j + order * 3];
						for (int k = 0; k < order; k++)
							A[pos, k] = _basis[i][j + order * 3 - (k + 1) * 3];
					}
				}
				predictionCoefs = A.Solve(B);
			}
			BinaryWriter bw = null;
			if (target != null)
			{
				// Recording the length before writing makes the return value the number of bytes
				// this call appends.
				startpos = (int)target.Length;
				bw = new BinaryWriter(target);
				bw.Write((byte)order);
				bw.Write((UInt16)count); // Number of basis vectors (not including mean)
				bw.Write((UInt16)_basis[0].Length); // Number of values per basis vector
				// Header layout: order (byte), count (UInt16), dimension (UInt16), then either d,
				// c, e or count steps, then the mean step, then for predictor 0 the order
				// prediction coefficients. DecodeBasisCobra reads it back in the same order.
				if (count > 5 && approximateQuantizations != false)
				{
					bw.Write(d);
					bw.Write(c);
					bw.Write(e);
				}
				else
				{
					for (int i = 0; i < qp.Length; i++)
						bw.Write(qp[i]);
				}
                bw.Write(ratquant);
				if (predictor == 0)
					for (int k = 0; k < order; k++)
						bw.Write(predictionCoefs[k, 0]);
			}

			List<int> totalVector = new List<int>();
			// Now, for every vector we do decode relative to previous ones
			if (!useLaplaceMean)
			{
				// write mean quantized vector with enhanced precision
				for (int j = 0; j < order * 3; j++)
				{
					// The first order*3 mean values have no earlier same-channel values to predict
					// from, so they are rounded to the nearest multiple of ratquant and replaced
					// by that reconstruction. With ratquant 0.04 a mean of 0.05 becomes symbol 1
					// and value 0.04.
					totalVector.Add((int)Math.Round((_means[j]) / ratquant ));
					_means[j] = totalVector[totalVector.Count-1] * ratquant ;
				}
				for (int j = (order * 3); j < _basis[0].Length; j++)
				{
					double prediction = 0.0;
					if (predictor == 0)
					{
						for (int c_order = 1; c_order <= order; c_order++)
							prediction += predictionCoefs[c_order - 1, 0] * _means[j - c_order * 3]; // depend on coefficients of all previous vectors
					}
					else if (predictor == 1)
					{
						// Predictor 1 extrapolates a polynomial of degree order - 1 through the
						// previous order same-channel values: order 2 is linear, so values 1 and 2
						// at j - 6 and j - 3 predict 3. Orders outside 1 to 4 leave the prediction
						// at 0.
						if (order == 2)
							prediction = _means[j - 3] * 2 - _means[j - 6];
						else if (order == 3)
							prediction = _means[j - 3] * 3 - _means[j - 6] * 3 + _means[j - 9];
						else if (order == 4)
							prediction = _means[j - 3] * 4 - _means[j - 6] * 6 + _means[j - 9] * 4 - _means[j - 12];
						else if (order == 1)
							prediction = _means[j - 3];
					}
					double error = _means[j] - prediction; // Count error 
					// The int cast truncates the residual toward zero rather than rounding it: an
					// error of 0.07 with step 0.04 gives 1.75, symbol 1, and a reconstruction 0.03
					// short. Later predictions then read that reconstruction, as the decoder will.
					int q = (int)(error / ratquant );
					totalVector.Add(q);
					_means[j] = prediction + q * ratquant ; // Restore quantized error
				}
			}
			else
			{
				// With UseLaplaceMean every mean value, the first included, is rounded
				// independently to a multiple of ratquant, so neither the anchor split nor any
				// prediction applies to the mean.
				totalVector.Add((int)Math.Round((_means[0]) / ratquant ));
				_means[0] = totalVector[totalVector.Count-1] * ratquant ;
				for (int j = 1; j < _means.Length; j++)
				{
					totalVector.Add((int)Math.Round((_means[j]) / ratquant ));
					_means[j] = totalVector[totalVector.Count-1] * ratquant ;
				}
			}

			// For basis vectors
			for (int i = 0; i < count; i++)
			{
				// Predictor like in lossless coding, based on previous vectors in predicted vector 
                // Encode anchor
				for (int j = 0; j < order * 3; j++)
				{
					// Each basis row repeats the mean's scheme with its own step qp[i]: order*3
					// rounded anchors, then truncated residuals.
					totalVector.Add((int)Math.Round(_basis[i][j] / qp[i]));
					_basis[i][j] = totalVector[totalVector.Count - 1] * qp[i];
				}
				for (int j = (order * 3); j < _basis[0].Length; j++)
				{
					double prediction = 0.0;
					if (predictor == 0)
					{
						for (int c_order = 1; c_order <= order; c_order++)
							prediction += predictionCoefs[c_order - 1, 0] * _basis[i][j - c_order * 3]; // depend on coefficients of previous vector
					}
					else if (predictor == 1)
					{
						if (order == 2)
							prediction = _basis[i][j - 3] * 2 - _basis[i][j - 6];
						else if (order == 3)
							prediction = _basis[i][j - 3] * 3 - _basis[i][j - 6] * 3 + _basis[i][j - 9];
						else if (order == 4)
							prediction = _basis[i][j - 3] * 4 - _basis[i][j - 6] * 6 + _basis[i][j - 9] * 4 - _basis[i][j - 12];
						else if (order == 1)
							prediction = _basis[i][j - 3];
					}
					else if (predictor == 2)
					{
						// Modelled curve is fit with parabola
						MathNet.Numerics.LinearAlgebra.Matrix X = new MathNet.Numerics.LinearAlgebra.Matrix(order, 3);
						MathNet.Numerics.LinearAlgebra.Matrix Y = new MathNet.Numerics.LinearAlgebra.Matrix(order, 1);
						// Places the order previous same-channel values at k = 0 to order - 1,
						// fits y = a k² + b k + c, and evaluates it at k = order. Values 1, 4, 9
						// with order 3 give y = k² + 2k + 1 and a prediction of 16. Only basis
						// rows use this; for the mean, predictor 2 leaves the prediction at 0.
						for (int k = 0; k < order; k++)
						{
							X[k, 0] = k * k;
							X[k, 1] = k;
							X[k, 2] = 1.0;
							Y[k, 0] = _basis[i][j - (order - k) * 3];
						}
						MathNet.Numerics.LinearAlgebra.Matrix coefs = X.Solve(Y);
						prediction = order * order * coefs[0, 0] + order * coefs[1, 0] + coefs[2, 0];
					}

					double error = _basis[i][j] - prediction; // Count error 
					int q = (int)(error / qp[i]);
					totalVector.Add(q);
					_basis[i][j] = prediction + q * qp[i]; // Restore quantized error

				}
			}

			// Counts each symbol's occurrences for the entropy estimate.
			foreach (int qv in totalVector)
			{
				if (outstat.ContainsKey(qv))
					outstat[qv]++;
				else
					outstat[qv] = 1;
			}
			int n = totalVector.Count;
			double e1 = 0;
			// e1 becomes the zeroth-order entropy -Σ p log2 p in bits per symbol; symbols [0, 0,
			// 1, 1] give 1 bit each.
			foreach (int v in outstat.Keys)
			{
				double prob = (double)outstat[v] / n;
				e1 += prob * Math.Log(prob, 2);
			}
			e1 = -e1;
			// Estimate in bits: n * e1 for the symbols plus a fixed 64 * order * (count + 1) bits.
			double entTotal = n * e1 + count * order * 64 + order * 64;


			if (target != null)
            {
				// The byte count is returned as a double; the bit estimate is returned only when
				// there is no stream.
				ArithCoder.encode(totalVector.ToArray(), target);
				return (int)target.Length - startpos;
			}
			else
				return entTotal;
        }



        /// <summary>
        /// Keeps every ss-th value plus the values after the last multiple of ss, codes that
        /// shorter vector with encodeVectorWavelet, and rewrites vector with what
        /// decodeVectorSubsamp will produce: kept values restored and each gap filled by cubic
        /// interpolation. For length 20 and ss 8, l is 2 and the reduced vector holds positions 0,
        /// 8, 16, 17, 18 and 19; positions 1 to 7 and 9 to 15 are interpolated.
        /// </summary>
        private void encodeVectorSubsamp(double[] vector, List<int> data, double qw, int ss)
        {
            int l = (vector.Length - 1) / ss;
            double[] vector_reduced = new double[l + (vector.Length - 1) % ss + 1];
            for (int i = 0; i < l + 1; i++)
                vector_reduced[i] = vector[ss * i];
            for (int i = 0; i < (vector.Length - 1) % ss; i++)
                vector_reduced[l + 1 + i] = vector[ss * l + i + 1];
            encodeVectorWavelet(vector_reduced, data, qw);

            for (int i = 0; i < vector.Length; i++)
                vector[i] = 0;
            for (int i = 0; i < l + 1; i++)
                vector[ss * i] = vector_reduced[i];
            for (int i = 0; i < (vector.Length - 1) % ss; i++)
                vector[ss * l + i + 1] = vector_reduced[l + 1 + i];
            for (int i = 0; i < l ; i++)
            {
                // The outer neighbours are clamped to the ends of the reduced vector, so the first
                // gap passes sample 0 as both p1 and p2.
                int start = Math.Max(0, i - 1);
                int end = Math.Min(vector_reduced.Length - 1, i + 2);
                for (int j = 0; j < ss - 1; j++)
                    vector[i * ss + j + 1] = interpolate(vector_reduced[start], vector_reduced[i], vector_reduced[i + 1], vector_reduced[end], (double)(j + 1) / ss);
            }

        }

        /// <summary>
        /// Cubic in t with value p2 at t = 0 and p3 at t = 1, since a + b + c + d equals p3 by
        /// construction; p1 and p4 shape the curve between. Evenly spaced inputs 0, 1, 2, 3 at t =
        /// 0.5 give b = 0, c = 0, d = 1 and the result 1.5.
        /// </summary>
        private double interpolate(double p1, double p2, double p3, double p4, double t)
        {
            double a = p2;
            double b = 0.5 * (p1 + p3) - a;
            double c = (1.0 / 6) * (p4 - p3 + p1 - 4 * b - a);
            double d = p3 - c - b - a;
            return (((t * t * t) * c + (t * t) * b + t * d + a));
        }

        /// <summary>
        /// Codes the two end values directly, then the midpoints of ever smaller intervals in
        /// breadth-first order, each as its offset from the average of its interval's ends. For
        /// length 5 the symbol order is positions 0, 4, 2, 1, 3. Each coded value is replaced by
        /// its reconstruction before later averages use it, so decodeVectorWavelet, walking the
        /// same queue, rebuilds identical values.
        /// </summary>
        private void encodeVectorWavelet(double[] vector, List<int> data, double qw)
        {
            UniformQuantizer q = new UniformQuantizer(qw);
            int qvalue = q.Quantize(vector[0]);
            vector[0] = q.Restore(qvalue);
            data.Add(qvalue);
            // With a single element the last position is also position 0, so that value is coded a
            // second time from its already restored value.
            qvalue = q.Quantize(vector[vector.Length - 1]);
            vector[vector.Length - 1] = q.Restore(qvalue);
            data.Add(qvalue);

            List<Task> tasks = new List<Task>();
            tasks.Add(new Task(0, vector.Length-1));

            while (tasks.Count > 0)
            {
                Task t = tasks[0];
                tasks.RemoveAt(0);
                if (t.end-t.start > 1)//more than one left
                {
                    int middle = (t.end + t.start) / 2;
                    double average = (vector[t.end] + vector[t.start]) / 2.0;
                    double toencode = vector[middle] - average;
                    qvalue = q.Quantize(toencode);
                    data.Add(qvalue);
                    vector[middle] = q.Restore(qvalue) + average;

                    tasks.Add(new Task(t.start, middle));
                    tasks.Add(new Task(middle, t.end));
                }
            }
        }

        /// <summary>
        /// Recursive, depth-first form of the midpoint coding: for length 9 it emits midpoints 4,
        /// 2, 1, 3, 6, 5, 7, whereas the queue in encodeVectorWavelet emits 4, 2, 6, 1, 3, 5, 7, so
        /// the symbol orders differ.
        /// </summary>
        private void encodebetween(double[] vector, int start, int end, UniformQuantizer q, List<int> data)
        {
            if (end - start > 1)//more than one left
            {
                int middle = (end + start) / 2;
                double average = (vector[end] + vector[start]) / 2.0;
                double toencode = vector[middle] - average;
                int qvalue = q.Quantize(toencode);
                data.Add(qvalue);
                vector[middle] = q.Restore(qvalue) + average;
                encodebetween(vector, start, middle, q, data);
                encodebetween(vector, middle, end, q, data);
            }
        }

        /// <summary>
        /// One-dimensional counterpart of the nine-argument coder: predictions step back 1 position
        /// instead of 3, the mean step is delta * sumsum, and predictors 4 and 5 switch to the
        /// midpoint and subsampled coders. Step sizing, the fitted power law, the cap, the entropy
        /// estimate and the return value follow the same rules as there. Its header ends with the
        /// mean step.
        /// </summary>
        public double EncodeBasisCobra1D(int count, int order, double delta, Stream target, double[] sums, int pointCount, int predictor, double coefDelta, bool approximateQuantizations)
        {
            double sumsum = 0; 
            for (int i = 0; i < sums.Length; i++)
                sumsum += sums[i];
            double[] qp = new double[count];

            double qc = delta;

            for (int i = 0; i < count; i++)
                qp[i] = qc / (sums[i] / sumsum);

            double parA = 0.0;
            double parB = 0.0; 
            double parC = 0.0;
            int subcount;

            // Check if use two anchors +quadratic fit to quantizers
            if (approximateQuantizations == true)
            {
                subcount = 2; // number of anchors
                if (count > 5)
                {
                    MathNet.Numerics.LinearAlgebra.Matrix A = new MathNet.Numerics.LinearAlgebra.Matrix(count / subcount, 2);
                    MathNet.Numerics.LinearAlgebra.Matrix B = new MathNet.Numerics.LinearAlgebra.Matrix(count / subcount, 1);
                    for (int i = 0; i < count / subcount; i++)
                    {
                        A[i, 0] = 1.0;
                        A[i, 1] = Math.Log(i + 1);
                        B[i, 0] = Math.Log(qp[i]);
                    }
                    MathNet.Numerics.LinearAlgebra.Matrix Qcoefs = A.Solve(B);
                    parA = Math.Exp(Qcoefs[0, 0]); parB = Qcoefs[1, 0]; parC = (qp[0] - parA);
                    // Generate presicion structures for all vectors based on fitted model
                    for (int j = 0; j < count; j++)
                    {
                        if (predictor == 3)
                            qp[j] = qc / sums[3];
                        else
                            qp[j] = (Math.Pow((j + 1), parB) * parA + parC);
                    }
                }
            }

            double multiplier = 10000;
            for (int j = 0; j < count; j++)
                if (qp[j] > multiplier * qp[0])
                    qp[j] = multiplier * qp[0];

            // delta / (1 / sumsum) equals delta * sumsum; sums [3, 1] and delta 0.01 give 0.04.
            double ratquant = qc / (1.0/sumsum);

            Dictionary<int, int> outstat = new Dictionary<int, int>();
            int startpos = 0;

            MathNet.Numerics.LinearAlgebra.Matrix predictionCoefs = null;

            if (predictor == 0)
            {
                // Estimate prediction coefficients for all vectors jointly
                int cnt = (_basis[0].Length - order * 3); // Number of positions to predict
                int n_pts = (_basis[0].Length - order * 3) * count;
                MathNet.Numerics.LinearAlgebra.Matrix A = new MathNet.Numerics.LinearAlgebra.Matrix(n_pts, order);
                MathNet.Numerics.LinearAlgebra.Matrix B = new MathNet.Numerics.LinearAlgebra.Matrix(n_pts, 1);
                for (int i = 0; i < count; i++)
                {
                    for (int j = 0; j < cnt; j++)
                    {
                        int pos = i * cnt + j; // Position in matrices A and B
                        B[pos, 0] = _basis[i][j + order * 3];
                        for (int k = 0; k < order; k++)
                            A[pos, k] = _basis[i][j + order * 3 - (k + 1) * 3];
                    }
                }
                predictionCoefs = A.Solve(B);
            }
            BinaryWriter bw = null;
            if (target != null)
            {
                startpos = (int)target.Length;
                bw = new BinaryWriter(target);
                bw.Write((byte)order);
                bw.Write((UInt16)count); // Number of basis vectors (not including mean)
                bw.Write((UInt16)_basis[0].Length); // Number of values per basis vector
                if (count > 5 && approximateQuantizations != false)
                {
                    bw.Write(parB);
                    bw.Write(parA);
                    bw.Write(parC);
                }
                else
                {
                    for (int i = 0; i < qp.Length; i++)
                        bw.Write(qp[i]);
                }
                bw.Write(ratquant);
            }

            List<int> totalVector = new List<int>();
            // Now, for every vector we do decode relative to previous ones
            if (predictor == 5)
            {
                // Predictor 5 codes the mean and each basis row with the stride-8 subsampled coder
                // and predictor 4 with full-length midpoint coding; both replace the values with
                // their reconstructions and neither uses order.
                encodeVectorSubsamp(_means, totalVector, ratquant, 8);
                for (int i = 0; i < count; i++)
                    encodeVectorSubsamp(_basis[i], totalVector, qp[i], 8);
            }
            else if (predictor == 4)
            {
                encodeVectorWavelet(_means, totalVector, ratquant);
                for (int i = 0; i < count; i++)
                    encodeVectorWavelet(_basis[i], totalVector, qp[i]);
            }
            else
            {
                // write mean quantized vector with enhanced precision
                for (int j = 0; j < order; j++)
                {
                    // Other predictors use order anchors rather than order*3 and predict from the
                    // immediately preceding values.
                    totalVector.Add((int)Math.Round((_means[j]) / ratquant));
                    _means[j] = totalVector[totalVector.Count - 1] * ratquant;
                }
                for (int j = order; j < _basis[0].Length; j++)
                {
                    double prediction = 0.0;
                    if (predictor == 0)
                    {
                        for (int c_order = 1; c_order <= order; c_order++)
                            prediction += predictionCoefs[c_order - 1, 0] * _means[j - c_order]; // depend on coefficients of all previous vectors

                    }
                    else if (predictor == 1)
                    {
                        // Order 3 here predicts 3a - 3b + c from the last three values, so 1, 4, 9
                        // give 27 - 12 + 1 = 16, exact for a quadratic.
                        if (order == 2)
                            prediction = _means[j - 1] * 2 - _means[j - 2];
                        else if (order == 3)
                            prediction = _means[j - 1] * 3 - _means[j - 2] * 3 + _means[j - 3];
                        else if (order == 4)
                            prediction = _means[j - 1] * 4 - _means[j - 2] * 6 + _means[j - 3] * 4 - _means[j - 4];
                        else if (order == 1)
                            prediction = _means[j - 1];
                    }
                    double error = _means[j] - prediction; // Count error
                    int q = (int)(error / ratquant);
                    totalVector.Add(q);
                    _means[j] = prediction + q * ratquant; // Restore quantized error

                }

                // For basis vectors
                for (int i = 0; i < count; i++)
                {
                    // Predictor like in lossless coding, based on previous vectors in predicted vector 
                    // Encode anchor
                    for (int j = 0; j < order; j++)
                    {
                        totalVector.Add((int)Math.Round(_basis[i][j] / qp[i]));
                        _basis[i][j] = totalVector[totalVector.Count - 1] * qp[i];
                    }

                    for (int j = order; j < _basis[0].Length; j++)
                    {
                        double prediction = 0.0;
                        if (predictor == 0)
                        {
                            for (int c_order = 1; c_order <= order; c_order++)
                                prediction += predictionCoefs[c_order - 1, 0] * _basis[i][j - c_order]; // depend on coefficients of previous vector
                        }
                        else if (predictor == 1)
                        {
                            if (order == 2)
                                prediction = _basis[i][j - 1] * 2 - _basis[i][j - 2];
                            else if (order == 3)
                                prediction = _basis[i][j - 1] * 3 - _basis[i][j - 2] * 3 + _basis[i][j - 3];
                            else if (order == 4)
                                prediction = _basis[i][j - 1] * 4 - _basis[i][j - 2] * 6 + _basis[i][j - 3] * 4 - _basis[i][j - 4];
                            else if (order == 1)
                                prediction = _basis[i][j - 1];
                        }
                        else if (predictor == 2)
                        {
                            // Modelled curve is fit with parabola
                            MathNet.Numerics.LinearAlgebra.Matrix X = new MathNet.Numerics.LinearAlgebra.Matrix(order, 3);
                            MathNet.Numerics.LinearAlgebra.Matrix Y = new MathNet.Numerics.LinearAlgebra.Matrix(order, 1);
                            for (int k = 0; k < order; k++)
                            {
                                X[k, 0] = k * k;
                                X[k, 1] = k;
                                X[k, 2] = 1.0;
                                Y[k, 0] = _basis[i][j - (order - k) * 3];
                            }
                            MathNet.Numerics.LinearAlgebra.Matrix coefs = X.Solve(Y);
                            prediction = order * order * coefs[0, 0] + order * coefs[1, 0] + coefs[2, 0];
                        }

                        double error = _basis[i][j] - prediction; // Count error 
                        int q = (int)(error / qp[i]);
                        totalVector.Add(q);
                        _basis[i][j] = prediction + q * qp[i]; // Restore quantized error

                    }
                }
            }
            foreach (int qv in totalVector)
            {
                if (outstat.ContainsKey(qv))
                    outstat[qv]++;
                else
                    outstat[qv] = 1;
            }
            int n = totalVector.Count;
            double e1 = 0;
            foreach (int v in outstat.Keys)
            {
                double prob = (double)outstat[v] / n;
                e1 += prob * Math.Log(prob, 2);
            }
            e1 = -e1;
            double entTotal = n * e1 + count * order * 64 + order * 64;


            if (target != null)
            {
                ArithCoder.encode(totalVector.ToArray(), target);
                return (int)target.Length - startpos;
            }
            else
                return entTotal;
        }

        


        /// <summary>
        /// Stride-based variant: the mean and every basis row go through encodeVectorSubsamp with
        /// the given stride. Steps are stored as float before use, so the encoder quantizes with
        /// exactly the values PCA(Stream, int) reads back. The header is count, stride and
        /// dimension as UInt16, then count float steps and the float mean step, with no order byte.
        /// </summary>
        public double EncodeBasisCobra1D(int count,  double delta, Stream target, double[] sums, int stride)
        {
            double sumsum = 0;
            for (int i = 0; i < sums.Length; i++)
                sumsum += sums[i];
            float[] qp = new float[count];

            double qc = delta;

            for (int i = 0; i < count; i++)
                qp[i] = (float)(qc / ( sums[i] / sumsum));

            float multiplier = 10000;
            for (int j = 0; j < count; j++)
                if (qp[j] > multiplier * qp[0])
                    qp[j] = multiplier * qp[0];

            float ratquant = (float)(qc / (1.0 / sumsum));

            Dictionary<int, int> outstat = new Dictionary<int, int>();
            int startpos = 0;

            BinaryWriter bw = null;
            if (target != null)
            {
                startpos = (int)target.Length;
                bw = new BinaryWriter(target);
                bw.Write((UInt16)count); // Number of basis vectors (not including mean)
                bw.Write((UInt16)stride); // stride
                bw.Write((UInt16)_basis[0].Length); // Number of values per basis vector
                for (int i = 0; i < qp.Length; i++)
                    bw.Write(qp[i]);
                bw.Write(ratquant);
            }

            List<int> totalVector = new List<int>();
            // Now, for every vector we do decode relative to previous ones
            encodeVectorSubsamp(_means, totalVector, ratquant, stride);
            for (int i = 0; i < count; i++)
                encodeVectorSubsamp(_basis[i], totalVector, qp[i], stride);

            // With a stream the byte count is returned and the entropy estimate below is skipped;
            // without one the estimate adds 32 bits per float step.
            if (target != null)
            {
                ArithCoder.encode(totalVector.ToArray(), target);
                return (int)target.Length - startpos;
            }
			foreach (int qv in totalVector)
			{
				if (outstat.ContainsKey(qv))
					outstat[qv]++;
				else
					outstat[qv] = 1;
			}
			int n = totalVector.Count;
			double e1 = 0;
			foreach (int v in outstat.Keys)
			{
				double prob = (double)outstat[v] / n;
				e1 += prob * Math.Log(prob, 2);
			}
			e1 = -e1;
			double entTotal = n * e1 + count * 32;
			return entTotal;
        }

        /// <summary>
        /// Reads the layout written by the stride-based EncodeBasisCobra1D: header, then one
        /// arithmetic-coded symbol array holding the mean followed by each basis row, consumed in
        /// that order through a shared position. _subtractMean keeps its default of true, so Decode
        /// adds the decoded mean.
        /// </summary>
        public PCA(Stream source, int dimension)
        {
            float[] qp = null;
            float ratquant = 0f;
            BinaryReader br = new BinaryReader(source);
            int count = br.ReadUInt16();
            int stride = br.ReadUInt16();
            _sampleLength = br.ReadUInt16(); // Number of values per basis vector
            qp = new float[count];
            for (int i = 0; i < qp.Length; i++)
                qp[i] = br.ReadSingle();
            ratquant = br.ReadSingle();
            _means = new double[_sampleLength];
            _basis = new double[count][];
            for (int i = 0; i < count; i++)
                _basis[i] = new double[_sampleLength];
            int[] totalVector = ArithCoder.decode(source);
            int pos = 0;
            decodeVectorSubsamp(_means, totalVector, ratquant, stride, ref pos);
            for (int i = 0; i < count; i++)
                decodeVectorSubsamp(_basis[i], totalVector, qp[i], stride, ref pos);
        }

        /// <summary>
        /// Mirror of encodeVectorSubsamp: decodes the reduced vector, places kept values at
        /// multiples of ss and in the tail, and fills the gaps with the same interpolation, so the
        /// result equals the encoder's in-place reconstruction. Every position of vector is
        /// written, so it needs no clearing.
        /// </summary>
        private void decodeVectorSubsamp(double[] vector, int[] values, float qw, int ss, ref int pos)
        {
            int l = (vector.Length - 1) / ss;
            double[] vector_reduced = new double[l + (vector.Length - 1) % ss + 1];
            decodeVectorWavelet(vector_reduced, values, qw, ref pos);

            for (int i = 0; i < l + 1; i++)
                vector[ss * i] = vector_reduced[i];
            for (int i = 0; i < (vector.Length - 1) % ss; i++)
                vector[ss * l + i + 1] = vector_reduced[l + 1 + i];
            for (int i = 0; i < l; i++)
            {
                int start = Math.Max(0, i - 1);
                int end = Math.Min(vector_reduced.Length - 1, i + 2);
                for (int j = 0; j < ss - 1; j++)
                    vector[i * ss + j + 1] = interpolate(vector_reduced[start], vector_reduced[i], vector_reduced[i + 1], vector_reduced[end], (double)(j + 1) / ss);
            }

        }

        /// <summary>
        /// Reads symbols from values starting at pos and advances pos by reference, so consecutive
        /// calls consume consecutive vectors; the queue order must match encodeVectorWavelet
        /// exactly.
        /// </summary>
        private void decodeVectorWavelet(double[] vector, int[] values, float qw, ref int pos)
        {
            UniformQuantizer q = new UniformQuantizer(qw);
            vector[0] = q.Restore(values[pos++]);
            vector[vector.Length - 1] = q.Restore(values[pos++]);
            
            List<Task> tasks = new List<Task>();
            tasks.Add(new Task(0, vector.Length - 1));

            while (tasks.Count > 0)
            {
                Task t = tasks[0];
                tasks.RemoveAt(0);
                if (t.end - t.start > 1)//more than one left
                {
                    int middle = (t.end + t.start) / 2;
                    double average = (vector[t.end] + vector[t.start]) / 2.0;
                    vector[middle] = q.Restore(values[pos++]) + average;

                    tasks.Add(new Task(t.start, middle));
                    tasks.Add(new Task(middle, t.end));
                }
            }
        }

        /// <summary>
        /// Rebuilds _means and the count basis rows from the header and symbols of the
        /// nine-argument EncodeBasisCobra. Each value is prediction + symbol * step, the same
        /// expression the encoder stored, so the decoder reproduces the encoder's reconstruction as
        /// long as predictor and approximateQuantizations match the encoder's.
        /// </summary>
        public void DecodeBasisCobra(Stream source, bool approximateQuantizations, int predictor)
        {
            BinaryReader br = new BinaryReader(source);
            int order = br.ReadByte();
            int count = br.ReadUInt16();
            int dim = br.ReadUInt16(); // Dimensionality
            double[] qp = new double[count];
            if (count > 5 && approximateQuantizations != false)
            {
                // The encoder wrote d, c, e in that order, so b, a and d here hold them and qp[i]
                // = a (i + 1)^b + d repeats the encoder's fitted curve.
                double b = br.ReadDouble();
                double a = br.ReadDouble();
                double d = br.ReadDouble();
                for (int i = 0; i < count; i++)
                    qp[i] = (Math.Pow((i + 1), b) * a + d);
            }
            else
            {
                for (int i = 0; i < count; i++)
                    qp[i] = (br.ReadDouble());
            }
            // The mean step ratquant.
            double c = br.ReadDouble();
            double[] coefs = new double[order];
            if (predictor == 0)
                for (int k = 0; k < order; k++)
                    coefs[k] = br.ReadDouble();
            // Decode mean + count vectors
            _sampleLength = dim; // Update sample length
            _means = new double[dim];
            _basis = new double[count][];
            for (int i = 0; i < count; i++)
                _basis[i] = new double[dim];
            int[] totalVector = ArithCoder.decode(source);
            int pos2 = 0;

            // Mean decoding
            for (int j = 0; j < order * 3; j++)
            {
                // Mean anchors are plain multiples of the mean step.
                int v = totalVector[pos2];
                _means[j] = v * c;
                pos2++;
            }

            // prediction is only updated for predictors 0 and 1, and 2 in the basis, as in the
            // encoder. For other predictors it stays 0, so values decode as symbol times step.
            double prediction = 0.0;
            for (int j = order * 3; j < _basis[0].Length; j++)
            {
                // Count linear prediction 
                if (predictor == 0)
                {
                    prediction = 0;
                    for (int c_order = 1; c_order <= order; c_order++)
                        prediction += coefs[c_order - 1] * _means[j - c_order * 3];
                }
                else if (predictor == 1)
                {
                    prediction = 0;

                    if (order == 2)
                        prediction = _means[j - 3] * 2 - _means[j - 6];
                    else if (order == 3)
                        prediction = _means[j - 3] * 3 - _means[j - 6] * 3 + _means[j - 9];
                    else if (order == 4)
                        prediction = _means[j - 3] * 4 - _means[j - 6] * 6 + _means[j - 9] * 4 - _means[j - 12];
                    else if (order == 1)
                        prediction = _means[j - 3];
                }
                int v = totalVector[pos2];
                pos2++;
                _means[j] = prediction + v * c;
            }
            for (int i = 0; i < count; i++)
            {
                // Decode anchors
                for (int j = 0; j < order * 3; j++)
                {
                    // Basis anchors are multiples of each vector's own step.
                    int v = totalVector[pos2];
                    _basis[i][j] = v * qp[i];
                    pos2++;
                }

                // restore coefficients
                // See encode in cobra for predictor. Should be same as there.
                for (int j = order * 3; j < _basis[0].Length; j++)
                {
                    // Count linear prediction 
                    if (predictor == 0)
                    {
                        prediction = 0;
                        for (int c_order = 1; c_order <= order; c_order++)
                            prediction += coefs[c_order - 1] * _basis[i][j - c_order * 3];
                    }
                    else if (predictor == 1)
                    {
                        prediction = 0;

                        if (order == 2)
                            prediction = _basis[i][j - 3] * 2 - _basis[i][j - 6];
                        else if (order == 3)
                            prediction = _basis[i][j - 3] * 3 - _basis[i][j - 6] * 3 + _basis[i][j - 9];
                        else if (order == 4)
                            prediction = _basis[i][j - 3] * 4 - _basis[i][j - 6] * 6 + _basis[i][j - 9] * 4 - _basis[i][j - 12];
                        else if (order == 1)
                            prediction = _basis[i][j - 3];
                    }
                    else if (predictor == 2)
                    {
                        // The same parabola fit as the encoder, over the decoded values
                        MathNet.Numerics.LinearAlgebra.Matrix X = new MathNet.Numerics.LinearAlgebra.Matrix(order, 3);
                        MathNet.Numerics.LinearAlgebra.Matrix Y = new MathNet.Numerics.LinearAlgebra.Matrix(order, 1);
                        for (int k = 0; k < order; k++)
                        {
                            X[k, 0] = k * k;
                            X[k, 1] = k;
                            X[k, 2] = 1.0;
                            Y[k, 0] = _basis[i][j - (order - k) * 3];
                        }
                        MathNet.Numerics.LinearAlgebra.Matrix fit = X.Solve(Y);
                        prediction = order * order * fit[0, 0] + order * fit[1, 0] + fit[2, 0];
                    }

                    int v = totalVector[pos2];
                    pos2++;
                    _basis[i][j] = prediction + v * qp[i];
                }
            }
        }





        /// <summary>
        /// For each of the first count basis rows and each of its three channels, codes the
        /// channel's discrete Laplacian plus samples at every anchorStride-th position, then
        /// reconstructs the channel by least squares from the quantized values and writes it back
        /// into _basis. The header is written only after all symbols are collected. Returns the
        /// bytes appended to target, which must not be null.
        /// </summary>
        public int  EncodeBasisLaplacian(int count, double[] sums, double delta,Stream target, int anchorStride)
		{
            // A null sums falls back to mean absolute coefficients over _data.
            if (sums == null)
                sums = GetSums(count);
			double sumsum = 0;
			for (int i = 0; i < sums.Length;i++)
				sumsum += sums[i];
			double[] qp = new double[count];
            double qc = delta;
			// Initial quantizer precision is equal for all eigenvectors. They are than rescrambled depending on eigenvalue priority

			for (int i = 0; i < count; i++)
				qp[i] = qc / (sums[i] / sumsum);

			// Current solution - build matrix, solve;
			int len = _basis[0].Length/3;
			// len is the channel length and len2 the anchor count; with 30 values per row len is
			// 10, and stride 5 gives anchors at positions 0 and 5. A stride of 0 throws on the
			// division.
			int len2 = len / anchorStride;
			SparseMatrix A = new SparseMatrix(len+len2, len);
			SparseMatrix D = new SparseMatrix(len, len + len2);
			
			// A's first len rows form a second-difference operator with one-sided end rows (1,
			// -1); the last len2 rows pick the anchor samples. D receives each entry of A at the
			// swapped position, so D is A's transpose and E = D * A is the normal-equations
			// matrix.
			for (int i = 1; i < len - 1; i++)
			{
				A[i, i] = 2;
				A[i, i-1] = -1;
				A[i, i+1] = -1;
				D[i, i] = 2;
				D[i-1, i] = -1;
				D[i+1, i] = -1;
			}
			A[0, 0] = 1; A[0, 1] = -1;
			A[len - 1, len-1] = 1; A[len-1, len-2] = -1;
			D[0, 0] = 1; D[1, 0] = -1;
			D[len - 1, len - 1] = 1; D[len - 2, len - 1] = -1;

			// The anchors fix the absolute level: the Laplacian rows map a constant channel to
			// zero, so without at least one anchor E would be singular.
			for (int i = 0; i < len2; i++)
			{
				A[len+i, i*anchorStride] = 1;
				D[i*anchorStride, len+i] = 1;
			}

			SparseMatrix E = D*A;
			SparseSolver SE = new SparseSolver(E);

			List<int> totalVector = new List<int>();
			for (int i = 0; i < count; i++)
			{
				for (int s = 0; s < 3; s++)
				{
					Vector Xo = GetOriginal(i, s);
					// Applies A to the original channel, quantizes all len + len2 values with the
					// row's step, and keeps their reconstructions in Xl.
					Vector Xl = A * Xo;
					IQuantizer q = new UniformQuantizer(qp[i]);

					for (int j = 0; j < Xl.Length; j++)
					{
						int v = q.Quantize(Xl[j]);
						totalVector.Add(v);
						Xl[j] = q.Restore(v);
					}
					// Solves (Aᵀ A) x = Aᵀ Xl, giving the channel whose Laplacian and anchors best
					// match the quantized values in the least-squares sense; Replace then
					// overwrites the channel in _basis.
					Vector Xt = D * Xl;
					Vector Xr = SE.Solve(Xt);
					Replace(Xr, i, s);
				}
			}
			long startpos = target.Length;
        	BinaryWriter bw = new BinaryWriter(target);
			// Header after the symbols: count and the dimension as 4-byte ints, then count double
			// steps, then the arithmetic code.
			bw.Write(count);
			bw.Write(_basis[0].Length); // Number of values per basis vector
			for (int i = 0; i < count; i++)
				bw.Write(qp[i]);
			ArithCoder.encode(totalVector.ToArray(), target);
			return (int)(target.Length - startpos);
        }
    }
}
