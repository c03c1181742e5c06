/*
 * Holds one multiplane point: line number, x/y/z offsets, point type, latitude, longitude,
 * altitude and an optional benchmark name.
 */
namespace ImportExportLib.QuareNo.Multiplane
{
	public class MultiplanePoint
	{
		/// <summary>
		/// benchmarkName defaults to an empty string rather than null when it is omitted.
		/// </summary>
		public MultiplanePoint(int lineNumber, double xOffset, double yOffset, double zOffset,
			MultiplanePointType pointType, double latitude, double longitude, double altitude, string benchmarkName="") 
		{ 
			LineNumber= lineNumber; 
			XOffset= xOffset; 
			YOffset= yOffset; 
			ZOffset= zOffset; 
			PointType = pointType; 
			Latitude = latitude; 
			Longitude = longitude; 
			Altitude = altitude; 
			BenchmarkName = benchmarkName; 
		}
		public int LineNumber { get; set; }
		public double XOffset { get; set; }
		public double YOffset { get; set; }
		public double ZOffset { get; set; }
		public MultiplanePointType PointType { get; set; }
		public double Latitude { get; set; }
		public double Longitude { get; set; }
		public double Altitude { get; set; }
		public string BenchmarkName { get; set; }
	}
}
