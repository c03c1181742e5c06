/*
 * Wraps one field item and derives from it the active boundary and a widened copy of that
 * boundary's extent. Setting JdFieldInfo also raises a notice for JdActiveBoundary, because that
 * value is computed from it.
 */
using CommonLib.HelperCode;
using JohnDeereInterface.Jd.JdStructures;
using System.Linq;

namespace ImportExportLib.JDAdaptHelpers.jdCalls
{
    [PropertyChanged.DoNotNotify]
    public class FieldInfo : NotifyPropertyChanged
    {
        public JdFieldItem JdFieldInfo
        {
            get { return _jdFieldInfo; }
            set
            {
                setValue(ref _jdFieldInfo, value, nameof(JdFieldInfo));
                onPropertyChanged("JdActiveBoundary");
            }
        }
        private JdFieldItem _jdFieldInfo;
        public JdBoundaryItem JdActiveBoundary
        {
            get
            {
                try
                {
                    // Returns the first boundary marked Active. A null field, a null boundary list
                    // or no active boundary all end in null, since First throws when nothing
                    // matches and the catch swallows it.
                    return this.JdFieldInfo.Boundaries.Where(v => v.Active).First();
                }
                catch { }
                return null;
            }
        }
        public Extent JdActiveBoundaryExtentExtended
        {
            get
            {
                // Requires an active boundary, or this throws. The extent's centre is moved 1609
                // by bearings 0 and 90 through HaversineDestination, and the shifts in latitude
                // and longitude found there are added outward to every edge. For example, if the
                // centre at latitude 40 moves to 40.0145, dlat is 0.0145, so a top of 40.1 becomes
                // 40.1145 and a bottom of 39.9 becomes 39.8855.
                double lat1 = (JdActiveBoundary.Extent.BottomRight.Lat + JdActiveBoundary.Extent.TopLeft.Lat) / 2;
                double lon1 = (JdActiveBoundary.Extent.BottomRight.Lon + JdActiveBoundary.Extent.TopLeft.Lon) / 2;
                var p1 = CommonLib.HelperCode.SphericalCoordCalcs.HaversineDestination(lon1, lat1, 0, 1609);
                var p2 = CommonLib.HelperCode.SphericalCoordCalcs.HaversineDestination(lon1, lat1, 90, 1609);
                double dlat = p1.Y - lat1;
                double dlon = p2.X - lon1;
                return new Extent() { BottomRight = new Points() { Lon = JdActiveBoundary.Extent.BottomRight.Lon + dlon, Lat = JdActiveBoundary.Extent.BottomRight.Lat - dlat }, TopLeft = new Points() { Lon = JdActiveBoundary.Extent.TopLeft.Lon - dlon, Lat = JdActiveBoundary.Extent.TopLeft.Lat + dlat } };
            }
        }
    }
}
