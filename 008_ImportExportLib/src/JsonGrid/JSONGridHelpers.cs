namespace ImportExportLib.JsonGrid
{
    using System.Text;

    /// <summary>
    /// Any helper methods for doing common manipulation tasks on a JSON Grid object
    /// </summary>
    public class JsonGridHelpers
    {
        /// <summary>
        /// Gets a bitmask from the grid. 1 constitutes a non null value, 0 is the null value. This is 1 for 
        /// each cell in the grid, but only for a single layer
        /// </summary>
        /// <param name="grid">The grid to generate the bitmask from</param>
        /// <param name="nullValue">The null value of the grid</param>
        /// <returns>The non null bitmask, with each row and then each column concatenated for each layer</returns>
        public static string GetNonNullBitmaskFromGrid(double[,] grid, double nullValue)
        {
            // Internal variables
            int numberCols = grid.GetLength(0);
            int numberRows = grid.GetLength(1);

            StringBuilder nonNullMaskBuilder = new StringBuilder(numberCols * numberRows);

            // Get the mask of non null values
            for (int rowIndex = 0; rowIndex < numberRows; rowIndex++)
            {
                for (int colIndex = 0; colIndex < numberCols; colIndex++)
                {
                    if (!grid[colIndex, rowIndex].Equals(nullValue))
                    {
                        nonNullMaskBuilder.Append("1");
                    }
                    else
                    {
                        nonNullMaskBuilder.Append("0");
                    }
                }
            }

            return nonNullMaskBuilder.ToString();
        }

        /// <summary>
        /// Flattens the grid row by row, in the order of <see cref="GetNonNullBitmaskFromGrid"/>:
        /// only the non-null values, or every cell (nulls as outputNullValue) when includeNulls.
        /// </summary>
        /// <param name="precision">Decimals to round to; negative keeps the values as they are.</param>
        public static double[] FlattenGrid(double[,] grid, double nullValue, int precision, bool includeNulls, double outputNullValue)
        {
            int numberCols = grid.GetLength(0);
            int numberRows = grid.GetLength(1);
            var values = new System.Collections.Generic.List<double>(numberCols * numberRows);
            for (int rowIndex = 0; rowIndex < numberRows; rowIndex++)
            {
                for (int colIndex = 0; colIndex < numberCols; colIndex++)
                {
                    double value = grid[colIndex, rowIndex];
                    if (value.Equals(nullValue))
                    {
                        if (includeNulls)
                        {
                            values.Add(outputNullValue);
                        }
                    }
                    else
                    {
                        values.Add(precision < 0 ? value : System.Math.Round(value, precision));
                    }
                }
            }

            return values.ToArray();
        }
    }
}
