using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media.Media3D;
using CommonLib.Comms;
using CommonLib.Comms.NMEAMessages;
using CommonLib.HelperCode;

namespace CommonLib.Comms.GPSModels
{
    public class GPSState : IEquatable<GPSState>
    {
        private bool _positionAnchored = false;
        private Point3D _positionAnchor = new Point3D(0, 0, 0);
        private double _positionCache2XSum = 0;
        private double _positionCache2YSum = 0;
        private readonly int _positionCacheSize = 8; // set to 1 to disable filtering
        private readonly double _positionCacheDistance = 0.1; // meters
        private readonly List<Point3D> _positionCache2 = new List<Point3D>();
        private readonly List<Vector3D> _positionDeltas = new List<Vector3D>();
        private TravelDirections _travelDirection = TravelDirections.Forward;
        
        //From GGA
        /// <summary>
        /// Local time when the GPSState was updated (from GGA)
        /// </summary>
        public DateTime LocalTimeOfReading { get; internal set; } = DateTime.MinValue;

        //From VTG
        /// <summary>
        /// Local time of last VTG reading seen
        /// </summary>
        public DateTime LastSeenVTG { get; internal set; } = DateTime.MinValue;

        /// <summary>
        /// Returns <see langword="true"/> if we have seen at least one valid GPS location.
        /// <para/>
        /// This requires lat and lon to be nonzero.
        /// </summary>
        public bool IsPopulated => Longitude != 0 && Latitude != 0;

        public bool HasData => IsPopulated;

        public GPSState(Implement implementIndex)
        {
            Id = implementIndex;
        }

        public Implement Id { get; }

        /// <summary>
        /// Resets the <see cref="IsPopulated"/> property.
        /// </summary>
        public void ResetIsPopulated()
        {
            Latitude = 0;
            Longitude = 0;
        }

        /// <summary>
        /// Calculates a <see cref="System.Windows.Point"/> that is a certain amount of seconds
        /// ahead of the current location. If we were at the current location and direction
        /// at <see cref="GPSState.SpeedMS"/> for <paramref name="secondsToLookAhead"/> seconds,
        /// this is where we would end up.
        /// </summary>
        /// <param name="secondsToLookAhead">The amount of seconds to project.</param>
        /// <returns>The projected point.</returns>
        public Point GetLookAheadLocation(double secondsToLookAhead)
        {
            var heading = GeoCalcs.HeadingVector(Heading, SpeedMS * secondsToLookAhead);
            return UtmPositionZeroCalibrated.ToPoint() + heading;
        }

        public void ClearPositionCaches()
        {
            _positionDeltas.Clear();
            _positionCache2.Clear();
            _positionCache2YSum = 0;
            _positionCache2XSum = 0;
            _positionAnchored = false;
        }

        public bool IsFixQualityOk() => FixQuality == FixQuality.FixedRealTimeKinematic || FixQuality == FixQuality.Simulated;

        internal bool EstimateHeadingByDistance(Point3D newRawPosition, out double newHeading)
        {
            bool changed = false;
            newHeading = 0;
            if (!_positionAnchored)
            {
                _positionAnchor.X = newRawPosition.X;
                _positionAnchor.Y = newRawPosition.Y;
                _positionAnchored = true;
            }

            _positionCache2XSum += newRawPosition.X;
            _positionCache2YSum += newRawPosition.Y;
            _positionCache2.Add(newRawPosition);
            if (_positionCache2.Count >= _positionCacheSize)
            {
                double avgX = _positionCache2XSum / _positionCacheSize;
                double avgY = _positionCache2YSum / _positionCacheSize;
                double deltaX = avgX - _positionAnchor.X;
                double deltaY = avgY - _positionAnchor.Y;
                changed = (deltaX * deltaX + deltaY * deltaY) > (_positionCacheDistance * _positionCacheDistance); 
                if (changed)
                {
                    newHeading = GeoCalcs.OffsetToBearing(deltaX, deltaY);
                    _positionAnchor.X = avgX;
                    _positionAnchor.Y = avgY;
                }
                var point = _positionCache2[0];
                _positionCache2XSum -= point.X;
                _positionCache2YSum -= point.Y;
                _positionCache2.RemoveAt(0);
            }
            return changed;
        }

        /// <summary>
        /// Current heading in degrees.
        /// </summary>
        public double Heading { get; internal set; }

        /// <summary>
        /// Current direction of travel
        /// </summary>
        public TravelDirections TravelDirection
        {
            get { return _travelDirection; }
            set
            {
                if (_travelDirection != value)
                {
                    LastDirection = _travelDirection;
                    _travelDirection = value;
                }
            }
        }

        /// <summary>
        /// Last direction of travel
        /// </summary>
        public TravelDirections LastDirection { get; set; }

        /// <summary>
        /// Current speed in kilometers/hour.
        /// </summary>
        public double Speed { get; internal set; }

        /// <summary>
        /// Current speed in meters/second.
        /// </summary>
        public double SpeedMS => Speed / 3.6;

        /// <summary>
        /// The Vertical Dilution of Precision in meters.
        /// A lower number means more accuracy, but note that
        /// this is not always provided and is not always accurate.
        /// </summary>
        public double VDOP { get; internal set; }

        /// <summary>
        /// Roll in degrees (positive means rolled to the right)
        /// </summary>
        public double Roll { get; internal set; }

        /// <summary>
        /// Pitch in degrees (positive means pitched up)
        /// </summary>
        public double Pitch { get; internal set; }

        /// <summary>
        /// Yaw in degrees (positive means yawed to the left)
        /// </summary>
        public double Yaw { get; internal set; }

        //From GGA
        /// <summary>
        /// Time of last correction seen
        /// </summary>
        public DateTime LastSeenCorrection { get; internal set; }

        /// <summary>
        /// GPS time of last reading seen
        /// </summary>
        public DateTime GpsTime { get; internal set; }

        public int NumberOfSatellites { get; internal set; }

        public FixQuality FixQuality { get; internal set; }

        /// <summary>
        /// In milliseconds - time since last correction
        /// </summary>
        public double DifferentialTime { get; set; }

        /// <summary>
        /// Latitude and Longitude are in decimal format.
        /// </summary>
        public double Latitude { get; internal set; }

        public double Longitude { get; internal set; }

        // From utils.GeoCalcs.GeographicToCartesian:

        /// <summary>
        /// UTM position is already zero calibrated with the Atlas and Altitude base station position, if any, and the Client Settings.
        /// The Atlas is also already zero calibrated with the initial live position.
        /// </summary>
        public Point3D UtmPositionZeroCalibrated { get; internal set; }

        public Point3D UtmPositionRaw { get; internal set; }

        /// <summary>
        /// UTM altitude value calibrated with the Atlas and altitude base station position, if any, and the client settings.
        /// </summary>
        /// <seealso cref="UtmPositionZeroCalibrated"/>.
        /// <seealso cref="UtmPositionRaw"/>.
        public double AltitudeZeroCalibrated => UtmPositionZeroCalibrated.Z;

        public override bool Equals(object obj)
        {
            return Equals(obj as GPSState);
        }

        public bool Equals(GPSState other)
        {
            return other != null &&
                   IsPopulated == other.IsPopulated &&
                   Id == other.Id &&
                   LocalTimeOfReading == other.LocalTimeOfReading &&
                   GpsTime == other.GpsTime &&
                   NumberOfSatellites == other.NumberOfSatellites &&
                   FixQuality == other.FixQuality &&
                   LastSeenCorrection == other.LastSeenCorrection &&
                   DifferentialTime == other.DifferentialTime &&
                   Latitude == other.Latitude &&
                   Longitude == other.Longitude &&
                   EqualityComparer<Point3D>.Default.Equals(UtmPositionZeroCalibrated, other.UtmPositionZeroCalibrated) &&
                   EqualityComparer<Point3D>.Default.Equals(UtmPositionRaw, other.UtmPositionRaw) &&
                   AltitudeZeroCalibrated == other.AltitudeZeroCalibrated &&
                   Heading == other.Heading &&
                   Speed == other.Speed &&
                   SpeedMS == other.SpeedMS &&
                   VDOP == other.VDOP &&
                   LastSeenVTG == other.LastSeenVTG &&
                   Roll == other.Roll &&
                   Pitch == other.Pitch &&
                   Yaw == other.Yaw;
        }

        public override int GetHashCode()
        {
            int hashCode = 1598245916;
            hashCode = hashCode * -1521134295 + IsPopulated.GetHashCode();
            hashCode = hashCode * -1521134295 + Id.GetHashCode();
            hashCode = hashCode * -1521134295 + LocalTimeOfReading.GetHashCode();
            hashCode = hashCode * -1521134295 + GpsTime.GetHashCode();
            hashCode = hashCode * -1521134295 + NumberOfSatellites.GetHashCode();
            hashCode = hashCode * -1521134295 + FixQuality.GetHashCode();
            hashCode = hashCode * -1521134295 + LastSeenCorrection.GetHashCode();
            hashCode = hashCode * -1521134295 + DifferentialTime.GetHashCode();
            hashCode = hashCode * -1521134295 + Latitude.GetHashCode();
            hashCode = hashCode * -1521134295 + Longitude.GetHashCode();
            hashCode = hashCode * -1521134295 + EqualityComparer<Point3D>.Default.GetHashCode(UtmPositionZeroCalibrated);
            hashCode = hashCode * -1521134295 + EqualityComparer<Point3D>.Default.GetHashCode(UtmPositionRaw);
            hashCode = hashCode * -1521134295 + AltitudeZeroCalibrated.GetHashCode();
            hashCode = hashCode * -1521134295 + Heading.GetHashCode();
            hashCode = hashCode * -1521134295 + Speed.GetHashCode();
            hashCode = hashCode * -1521134295 + SpeedMS.GetHashCode();
            hashCode = hashCode * -1521134295 + VDOP.GetHashCode();
            hashCode = hashCode * -1521134295 + LastSeenVTG.GetHashCode();
            hashCode = hashCode * -1521134295 + Roll.GetHashCode();
            hashCode = hashCode * -1521134295 + Pitch.GetHashCode();
            hashCode = hashCode * -1521134295 + Yaw.GetHashCode();
            return hashCode;
        }

        public static bool operator ==(GPSState left, GPSState right)
        {
            return EqualityComparer<GPSState>.Default.Equals(left, right);
        }

        public static bool operator !=(GPSState left, GPSState right)
        {
            return !(left == right);
        }

        public static implicit operator HelperCode.Point3DAndHeading(GPSState d)
        {
            if (d is null)
            {
                return new Point3DAndHeading();

            }
            return new Point3DAndHeading(d.UtmPositionZeroCalibrated, d.Heading, d.TravelDirection, d.LastDirection);
        }
    }
}
