/*
 * Carries a latitude, longitude and altitude together with an OK flag.
 */
namespace CommonLib.Models
{
    public class InputBoxLatLonResult
    {
        public bool OK;

        public double Latitude;
        public double Longitude;
        public double Altitude;
    }
}
