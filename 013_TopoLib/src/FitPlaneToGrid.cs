using CommonLib.MatrixMath;
using System.Threading;

namespace TopoLib
{
    public static class FitPlaneToGrid
    {
        public static double[,] GetPlaneOfBestFit(double[,] inputGrid, double nullValue)
        {
            return GetPlaneOfBestFit(inputGrid, out double[] _, nullValue);
        }
        public static double[,] GetPlaneOfBestFit(double[,] inputGrid, out double[] coefficients, double nullValue, CancellationToken cancellationToken = new CancellationToken())
        {
            getCoefficientMatrices(inputGrid, nullValue, out double[,] Z, out double[] Y, cancellationToken);
            coefficients = RegressStandard(Z, Y, cancellationToken);
            return getOutputGrid(inputGrid, coefficients, nullValue, cancellationToken);
        }

        private static void getCoefficientMatrices(double[,] inputGrid, double nullValue, out double[,] Z, out double[] Y, CancellationToken cancellationToken = new CancellationToken())
        {
            int rowCount = inputGrid.GetLength(0);
            int columnCount = inputGrid.GetLength(1);
            int validDataCount = 0;
            for (int y = 0; y < columnCount; y++)
                for (int x = 0; x < rowCount; x++)
                    if (inputGrid[x, y] != nullValue)
                        validDataCount++;

            Z = new double[validDataCount, 3];
            Y = new double[validDataCount];

            int validDataCount2 = 0;
            for (int y = 0; y < columnCount; y++)
            {
                for (int x = 0; x < rowCount; x++)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    if (inputGrid[x, y] != nullValue)
                    {
                        Z[validDataCount2, 0] = y;
                        Z[validDataCount2, 1] = x;
                        Z[validDataCount2, 2] = 1;
                        Y[validDataCount2] = inputGrid[x, y];
                        validDataCount2++;
                    }
                }
            }
        }
        private static double[,] getOutputGrid(double[,] inputGrid, double[] result, double nullValue, CancellationToken cancellationToken = new CancellationToken())
        {
            int rowCount = inputGrid.GetLength(0);
            int columnCount = inputGrid.GetLength(1);

            double[,] outputGrid = new double[rowCount, columnCount];

            for (int x = 0; x < rowCount; x++)
            {
                for (int y = 0; y < columnCount; y++)
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    if (inputGrid[x, y] == nullValue)
                    {
                        outputGrid[x, y] = nullValue;
                        continue;
                    }

                    outputGrid[x, y] = result[0] * y + result[1] * x +result[2];
                }
            }

            return outputGrid;
        }

        public static double[] RegressStandard(double[,] z, double[] y, CancellationToken cancellationToken)
        {
            Matrix result = new double[] { 0, 0, y[0] };

            if (y.Length > 1)
            {
                Matrix matrixWithData = (Matrix)z;
                Matrix matrixTransposed = matrixWithData.Transpose(cancellationToken);
                Matrix matrixMultiplied = Matrix.Multiply(matrixTransposed, matrixWithData, cancellationToken);
                Matrix matrixMultipliedForOutput = matrixTransposed * (Matrix)y;
                result = matrixMultiplied.SolveFor(matrixMultipliedForOutput, cancellationToken);
            }

            return (double[])result;
        }
    }
}
