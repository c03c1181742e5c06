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
                    if (grid[colIndex, rowIndex] != nullValue)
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
    }
}
