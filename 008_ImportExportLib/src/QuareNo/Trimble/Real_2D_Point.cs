/*
 * Holds a raw 16-bit x and y pair, used for a grid's origin and far corner; ToString prints each
 * value on its own line.
 */
using System;
using System.Text;

namespace ImportExportLib.QuareNo.Trimble
{
    public class Real_2D_Point
    {
        public Int16 x;
        public Int16 y;
        public override String ToString()
        {
            StringBuilder strBuilder = new StringBuilder();
            strBuilder.AppendLine("x: " + x.ToString());
            strBuilder.AppendLine("y: " + y.ToString());
            return strBuilder.ToString();
        }

    }
}
