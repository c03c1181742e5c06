/*
 * Groups the parts read from one .gps card image: card header, field record, benchmarks, sections
 * and hinges as point lists, and the design and original grid helpers.
 */
using System.Collections.Generic;
using ImportExportLib.QuareNo.Trimble;

namespace ImportExportLib.QuareNo.HelperCode
{
	public class GpsFileContents
	{
        public Card Card { get; set; }
        public Field Field { get; set; }
        public List<Bench> Benches { get; set; }
        public List<List<Real_3D_Point>> Sections { get; set; }
        public List<List<Real_3D_Point>> Hinges { get; set; }
        public TrimbleGridHelper Design { get; set; }
        public TrimbleGridHelper Original { get; set; }
	}
}
