/*
 * Holds a single raw 16-bit z value, used as a grid header field.
 */
using System;

namespace ImportExportLib.QuareNo.Trimble
{
    public class Real_1D_Point
    {
        public Int16 z;
        public override String ToString()
        {
            return "z: " + z.ToString();
        }
    }
}
