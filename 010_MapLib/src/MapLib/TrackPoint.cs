/*
 * Holds one point of a track with its heading, its turning angle and optional distances to the
 * neighbouring points. All values are set once in the constructor and kept in private
 * auto-properties, so a track point cannot change after creation, and its getters expose the
 * position, heading and turning angle.
 */
using System.Windows;

namespace MapLib
{
    public class TrackPoint
    {
        private Point _position { get; set; }
        private double _heading { get; set; }
        private double _turningAngle { get; set; }
        private double? _distanceToPreviousPoint { get; set; }
        private double? _distanceToNextPoint { get; set; }

        public TrackPoint(Point position, double heading, double turningAngle, double? distanceToPreviousPoint, double? distanceToNextPoint)
        {
            _position = position;
            _heading = heading;
            _turningAngle = turningAngle;
            _distanceToPreviousPoint = distanceToPreviousPoint;
            _distanceToNextPoint = distanceToNextPoint;
            
        }

        public Point GetPosition()
        {
            return _position;
        }

        public double GetHeading()
        {
            return _heading;
        }

        public double GetTurningAngle()
        {
            return _turningAngle;
        }
    }

}
