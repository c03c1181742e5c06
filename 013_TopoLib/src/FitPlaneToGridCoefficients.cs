/*
 * Fits a plane z = a·column + b·row + c to elevation samples by least squares and returns [a, b,
 * c]. For grid input, getCoefficientMatrices turns each non-null cell into a design row [column
 * index, row index, 1] with the cell value as its target. For point input, the same layout is
 * built from each point's Y, X and Z. Both paths end in RegressStandard, which solves the normal
 * equations.
 */
using CommonLib.HelperCode;
using CommonLib.MatrixMath;
using System;
using System.Collections.Generic;
using System.Threading;

namespace TopoLib
{
    public class FitPlaneToGridCoefficients
    {
        public FitPlaneToGridCoefficients() { }

        public double[] GetPlaneOfBestFitCoefficients(double[,] inputGrid, double nullValue)
        {
            KeyValuePair<double[,], double[]> ZandY = getCoefficientMatrices((double[,])inputGrid.Clone(), nullValue);

            return RegressStandard(ZandY.Key, ZandY.Value);
        }

        public double[] GetPlaneOfBestFitCoefficients(List<XYZPoint> inputPoints)
        {
            int validDataCount = inputPoints.Count;
            double[,] Z = new double[validDataCount, 3];
            double[] Y = new double[validDataCount];
            for (int i = 0; i < validDataCount; i++)
            {
                Z[i, 0] = inputPoints[i].Y;
                Z[i, 1] = inputPoints[i].X;
                Z[i, 2] = 1;
                Y[i] = inputPoints[i].Z;
            }
            return RegressStandard(Z, Y);
        }

        private KeyValuePair<double[,], double[]> getCoefficientMatrices(double[,] inputGrid, double nullValue)
        {
            int rowCount = inputGrid.GetLength(0);
            int columnCount = inputGrid.GetLength(1);
            int validDataCount = 0;
            // Non-null cells are counted first so Z and Y can be sized exactly; the second pass
            // must use the same visiting order and test so that validDataCount2 ends equal to
            // validDataCount.
            for (int y = 0; y < columnCount; y++)
                for (int x = 0; x < rowCount; x++)
                    if (inputGrid[x, y] != nullValue)
                        validDataCount++;

            double[,] Z = new double[validDataCount, 3];
            double[] Y = new double[validDataCount];

            int validDataCount2 = 0;
            for (int y = 0; y < columnCount; y++)
            {
                for (int x = 0; x < rowCount; x++)
                {
                    if (inputGrid[x, y] != nullValue)
                    {
                        // Column index comes first, row index second: the cell at [2, 4] becomes
                        // the row [4, 2, 1].
                        Z[validDataCount2, 0] = Convert.ToDouble(y);
                        Z[validDataCount2, 1] = Convert.ToDouble(x);
                        Z[validDataCount2, 2] = 1;
                        Y[validDataCount2] = Convert.ToDouble(inputGrid[x, y]);
                        validDataCount2++;
                    }
                }
            }
            return new KeyValuePair<double[,], double[]>(Z, Y);
        }

        public static double[] RegressStandard(double[,] z, double[] y)
        {
            // Defaults for short input: no samples give [0, 0, 0], and one sample gives the flat
            // plane [0, 0, y0].
            Matrix result = new double[3];
            if (y.Length != 0)
                result[2, 0] = y[0];

            if (y.Length > 1)
            {
                Matrix matrixWithData = (Matrix)z;
                Matrix matrixTransposed = matrixWithData.Transpose(default(CancellationToken));
                Matrix taskMultiplyTranspose = matrixTransposed * matrixWithData;
                Matrix taskMultiplyOutput = matrixTransposed * (Matrix)y;
                // Solves (Zᵀ·Z)·b = Zᵀ·y for the three coefficients, in the column order of z.
                result = taskMultiplyTranspose.SolveFor(taskMultiplyOutput, default(CancellationToken));
            }

            return (double[])result;
        }
    }
}
