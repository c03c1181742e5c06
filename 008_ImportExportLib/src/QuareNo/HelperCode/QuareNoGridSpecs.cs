/*
 * Holds a fixed description of a regular grid: cell size, row direction in degrees, master bench
 * location, column and row counts, and the X and Y bounds.
 */
using CommonLib.HelperCode;

namespace ImportExportLib.QuareNo.HelperCode
{
    public class QuareNoGridSpecs
    {
        public readonly double cellSize;
        public readonly double rowDirectionDegrees;
        public readonly XYZPoint masterBenchLocation;
        public readonly int columns;
        public readonly int rows;
        public readonly double minX;
        public readonly double maxX;
        public readonly double minY;
        public readonly double maxY;

        /// <summary>
        /// Each argument is stored unchanged in the readonly field at the same position in the
        /// list, so no value can change after construction.
        /// </summary>
        public QuareNoGridSpecs(double pixelSize, double rowDegrees, XYZPoint MB, int colCount, int rowCount, double xMin, double xMax, double yMin, double yMax)
        {
            cellSize = pixelSize;
            rowDirectionDegrees = rowDegrees;
            masterBenchLocation = MB;
            columns = colCount;
            rows = rowCount;
            minX = xMin;
            maxX = xMax;
            minY = yMin;
            maxY = yMax;
        }
    }
}
