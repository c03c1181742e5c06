using System;
using System.Threading;

namespace CommonLib.MatrixMath
{
    /// <summary>
    /// A dense matrix of doubles for the small least-squares systems of the curve and plane fits.
    /// A double[] converts to a column vector and back; SolveFor and Invert go through an LU decomposition
    /// with partial pivoting and throw SingularMatrixException when a pivot is zero.
    /// </summary>
    public class Matrix
    {
        private readonly double[,] _values;

        public Matrix(int rows, int columns)
        {
            _values = new double[rows, columns];
        }

        public int Rows => _values.GetLength(0);
        public int Columns => _values.GetLength(1);

        public double this[int row, int column]
        {
            get => _values[row, column];
            set => _values[row, column] = value;
        }

        public static implicit operator Matrix(double[] columnVector)
        {
            var result = new Matrix(columnVector.Length, 1);
            for (int i = 0; i < columnVector.Length; i++)
                result[i, 0] = columnVector[i];
            return result;
        }

        public static explicit operator Matrix(double[,] values)
        {
            var result = new Matrix(values.GetLength(0), values.GetLength(1));
            Array.Copy(values, result._values, values.Length);
            return result;
        }

        public static explicit operator double[](Matrix matrix) => ToArray(matrix);

        /// <summary> The values of a one-column (or one-row) matrix. </summary>
        public static double[] ToArray(Matrix matrix)
        {
            if (matrix.Columns != 1 && matrix.Rows != 1)
                throw new InvalidOperationException("Only a single row or column matrix can be turned into an array.");
            var result = new double[matrix.Rows * matrix.Columns];
            for (int r = 0; r < matrix.Rows; r++)
                for (int c = 0; c < matrix.Columns; c++)
                    result[r + c] = matrix[r, c];
            return result;
        }

        public Matrix Transpose(CancellationToken cancellationToken)
        {
            var result = new Matrix(Columns, Rows);
            for (int r = 0; r < Rows; r++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                for (int c = 0; c < Columns; c++)
                    result[c, r] = this[r, c];
            }
            return result;
        }

        public static Matrix operator *(Matrix left, Matrix right) => Multiply(left, right, CancellationToken.None);

        public static Matrix Multiply(Matrix left, Matrix right, CancellationToken cancellationToken)
        {
            if (left.Columns != right.Rows)
                throw new ArgumentException("The left matrix's column count must equal the right matrix's row count.");
            var result = new Matrix(left.Rows, right.Columns);
            for (int r = 0; r < left.Rows; r++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                for (int c = 0; c < right.Columns; c++)
                {
                    double sum = 0;
                    for (int k = 0; k < left.Columns; k++)
                        sum += left[r, k] * right[k, c];
                    result[r, c] = sum;
                }
            }
            return result;
        }

        /// <summary> PA = LU, L with a unit diagonal; PivotArray[i] is the original row now at row i. </summary>
        private LUDecompositionResults LUDecompose(CancellationToken cancellationToken)
        {
            if (Rows != Columns)
                throw new InvalidOperationException("Only a square matrix can be decomposed.");
            int n = Rows;
            var a = (double[,])_values.Clone();
            var pivots = new int[n];
            double largest = 0;
            for (int i = 0; i < n; i++)
            {
                pivots[i] = i;
                for (int c = 0; c < n; c++)
                    largest = Math.Max(largest, Math.Abs(a[i, c]));
            }
            // pivots this small against the largest entry are rounding noise of an exactly singular matrix
            double tolerance = largest * 1e-14;

            for (int k = 0; k < n; k++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                int pivotRow = k;
                for (int i = k + 1; i < n; i++)
                    if (Math.Abs(a[i, k]) > Math.Abs(a[pivotRow, k]))
                        pivotRow = i;
                if (Math.Abs(a[pivotRow, k]) <= tolerance)
                    throw new SingularMatrixException();
                if (pivotRow != k)
                {
                    for (int c = 0; c < n; c++)
                        (a[k, c], a[pivotRow, c]) = (a[pivotRow, c], a[k, c]);
                    (pivots[k], pivots[pivotRow]) = (pivots[pivotRow], pivots[k]);
                }
                for (int i = k + 1; i < n; i++)
                {
                    a[i, k] /= a[k, k];
                    for (int c = k + 1; c < n; c++)
                        a[i, c] -= a[i, k] * a[k, c];
                }
            }

            var l = new Matrix(n, n);
            var u = new Matrix(n, n);
            for (int r = 0; r < n; r++)
                for (int c = 0; c < n; c++)
                {
                    if (r > c) l[r, c] = a[r, c];
                    else u[r, c] = a[r, c];
                    if (r == c) l[r, c] = 1;
                }
            return new LUDecompositionResults(l, u, pivots);
        }

        /// <summary> Solves this * x = rightHandSide for x (one column per right-hand side). </summary>
        public Matrix SolveFor(Matrix rightHandSide, CancellationToken cancellationToken)
        {
            if (rightHandSide.Rows != Rows)
                throw new ArgumentException("The right-hand side must have as many rows as the matrix.");
            var lu = LUDecompose(cancellationToken);
            int n = Rows;
            var result = new Matrix(n, rightHandSide.Columns);
            var y = new double[n];
            for (int col = 0; col < rightHandSide.Columns; col++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                for (int i = 0; i < n; i++)
                {
                    double sum = rightHandSide[lu.PivotArray[i], col];
                    for (int k = 0; k < i; k++)
                        sum -= lu.L[i, k] * y[k];
                    y[i] = sum;
                }
                for (int i = n - 1; i >= 0; i--)
                {
                    double sum = y[i];
                    for (int k = i + 1; k < n; k++)
                        sum -= lu.U[i, k] * result[k, col];
                    result[i, col] = sum / lu.U[i, i];
                }
            }
            return result;
        }

        public Matrix Invert()
        {
            var identity = new Matrix(Rows, Rows);
            for (int i = 0; i < Rows; i++)
                identity[i, i] = 1;
            return SolveFor(identity, CancellationToken.None);
        }
    }
}
