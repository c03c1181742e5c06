/*
 * Holds a raw 16-bit x, y and z triple as stored on the card, taking six bytes per point.
 */
using System;
using System.Text;

namespace ImportExportLib.QuareNo.Trimble
{
    public class Real_3D_Point
    {
        public Int16 x;
        public Int16 y;
        public Int16 z;

		/// <summary>
		/// Scales raw z by 0.0025 when metric and by 0.003048 otherwise, so z 1000 gives 2.5 or
		/// 3.048.
		/// </summary>
		public Double AltitudeDeltaMeters(Boolean metric)
		{
			Double scale = metric ? 0.0025 : 0.003048;
			return z * scale;
		}

        public override String ToString()
        {
            StringBuilder strBuilder = new StringBuilder();
            strBuilder.Append("x:").Append(x).AppendLine(" ");
            strBuilder.AppendLine("y:"
                + y.ToString() + " ");
            strBuilder.AppendLine("z:" + z.ToString());
            return strBuilder.ToString();
        }
    }
}
