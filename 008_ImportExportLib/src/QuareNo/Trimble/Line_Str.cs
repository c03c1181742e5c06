/*
 * Holds the 24-byte header that comes before each line's points on the card, including the
 * next_line offset and the point count in size.
 */
using System;

namespace ImportExportLib.QuareNo.Trimble
{
    public class Line_Str
    {
        public UInt32 next_block { get; set; }
        public UInt32 next_line { get; set; }
        public UInt32 next_portion { get; set; }
        public UInt32 size { get; set; }
        public UInt16 compressed { get; set; }
        public Real_3D_Point smallest { get; set; }
    }
}
