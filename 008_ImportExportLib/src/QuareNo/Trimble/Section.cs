/*
 * Pairs a line header with its list of points, for sections and hinges alike; getSize gives the
 * number of bytes the pair takes when written.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace ImportExportLib.QuareNo.Trimble
{
    public class Section
    {
        /// <summary>
        /// Byte length of a written Line_Str: four UInt32 values, one UInt16 and a six-byte point,
        /// so 16 + 2 + 6 = 24.
        /// </summary>
        public static UInt32 LINE_STRUCTURE_SIZE = 24;

        public Line_Str line { get; set; }
        public List<Real_3D_Point> points { get; set; }

        public Section()
        {
            line = new Line_Str() { next_portion = 0, compressed = 0, smallest = new Real_3D_Point()};
            points = new List<Real_3D_Point>();
        }

        public UInt32 getSize()
        {
            // Each point takes six bytes, so 10 points need 24 + 60 = 84 bytes.
            return LINE_STRUCTURE_SIZE + (UInt32)(points.Count * 6);     
        }

		public override string ToString()
		{
			StringBuilder strBuilder = new StringBuilder();
            strBuilder.Append(line.ToString());
			foreach(var p in points)
			{
				strBuilder.AppendLine(p.x + ","  + p.y + ","  + p.z);
			}
			return strBuilder.ToString();
		}

    }
}
