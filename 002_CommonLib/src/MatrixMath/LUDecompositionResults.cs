/*
 * Holds the result of an LU decomposition: the lower and upper factor matrices plus a pivot array,
 * all settable after parameterless construction.
 */
namespace CommonLib.MatrixMath
{
    public class LUDecompositionResults
    {
        public LUDecompositionResults()
        {
        }

        public LUDecompositionResults(Matrix matL, Matrix matU, int[] nPivotArray)
        {
            this.L = matL;
            this.U = matU;
            this.PivotArray = nPivotArray;
        }

        public Matrix L { get; set; }
        public Matrix U { get; set; }
        public int[] PivotArray { get; set; }
    }
}
