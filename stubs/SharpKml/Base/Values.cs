// Stand-in for SharpKml.Base's values (not served): a KML coordinate, a KML colour (aabbggrr) and a
// gx:angles triple.
using System;
using System.Globalization;

namespace SharpKml.Base
{
    /// <summary>A KML coordinate: latitude and longitude in degrees, altitude in meters (optional).</summary>
    public class Vector
    {
        public Vector(double latitude, double longitude)
        {
            Latitude = latitude;
            Longitude = longitude;
        }

        public Vector(double latitude, double longitude, double altitude)
            : this(latitude, longitude)
        {
            Altitude = altitude;
        }

        public double Latitude { get; set; }

        public double Longitude { get; set; }

        public double? Altitude { get; set; }

        /// <summary>As KML writes it: longitude,latitude[,altitude].</summary>
        internal string ToKml()
        {
            var text = Longitude.ToString("R", CultureInfo.InvariantCulture) + "," + Latitude.ToString("R", CultureInfo.InvariantCulture);
            return Altitude.HasValue ? text + "," + Altitude.Value.ToString("R", CultureInfo.InvariantCulture) : text;
        }

        /// <summary>Reads longitude,latitude[,altitude] (or, for gx:coord, the same separated by spaces).</summary>
        internal static Vector Parse(string text, char separator)
        {
            var parts = text.Split(separator);
            if (parts.Length < 2 ||
                !double.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var longitude) ||
                !double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var latitude))
            {
                return null;
            }
            if (parts.Length > 2 && double.TryParse(parts[2], NumberStyles.Float, CultureInfo.InvariantCulture, out var altitude))
            {
                return new Vector(latitude, longitude, altitude);
            }
            return new Vector(latitude, longitude);
        }
    }

    /// <summary>A KML colour: alpha, blue, green, red, written as the hex text aabbggrr.</summary>
    public struct Color32
    {
        public Color32(byte alpha, byte blue, byte green, byte red)
        {
            Abgr = (alpha << 24) | (blue << 16) | (green << 8) | red;
        }

        private Color32(int abgr)
        {
            Abgr = abgr;
        }

        /// <summary>The colour as one number: alpha in the top byte, then blue, green, red.</summary>
        public int Abgr { get; }

        internal string ToKml()
        {
            return ((uint)Abgr).ToString("x8", CultureInfo.InvariantCulture);
        }

        internal static Color32? Parse(string text)
        {
            text = text?.Trim().TrimStart('#');
            if (string.IsNullOrEmpty(text) || !uint.TryParse(text, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var value))
            {
                return null;
            }
            if (text.Length <= 6)
            {
                value |= 0xff000000; // no alpha given: opaque
            }
            return new Color32(unchecked((int)value));
        }
    }

    /// <summary>The orientation of a gx:Track point (written as gx:angles heading tilt roll).</summary>
    public class Angle
    {
        public Angle(double pitch, double heading, double roll)
        {
            Pitch = pitch;
            Heading = heading;
            Roll = roll;
        }

        internal double Pitch { get; }

        internal double Heading { get; }

        internal double Roll { get; }
    }
}
