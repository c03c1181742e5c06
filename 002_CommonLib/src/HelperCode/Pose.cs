/*
 * Holds an immutable position with a horizontal orientation, stored as the unit vector pointing to
 * the right of travel. Forward, heading and offsets are all derived from that vector. Constructors
 * take a direction vector, a 3D vector whose Z is dropped, or a heading that
 * GeoCalcs.HeadingVector turns into a vector.
 */
using System;
using System.Windows;
using System.Windows.Media.Media3D;

namespace CommonLib.HelperCode
{
    public readonly struct Pose : IEquatable<Pose>
    {
        public readonly Point3D Position;
        public readonly Point Position2D;
        public readonly Vector OrientationRight;

        public double X => Position.X;
        public double Y => Position.Y;
        public double Z => Position.Z;

        public double Heading => OrientationRight.ToDegrees() - 90;
        // Angle is within normal expectations (0 degrees forward, 90 degrees right, 180 degrees behind, 270 degrees left)
        public Vector OrientationForward => new Vector(-OrientationRight.Y, OrientationRight.X);

        public Pose(Point3D position, Vector orientation)
        {
            this.Position = position;
            this.Position2D = position.ToPoint();
            // A zero vector is left unnormalized, because normalizing it would give NaN, so
            // OrientationRight stays (0, 0). Rotating (x, y) to (y, -x) turns forward into right,
            // so forward (0, 1) gives right (1, 0).
            if (orientation.X != 0 || orientation.Y != 0)
            { orientation.Normalize(); }
            this.OrientationRight = new Vector(orientation.Y, -orientation.X);
        }
        public Pose(Point3D position, Vector3D orientation)
            : this(position, new Vector(orientation.X, orientation.Y)) { }
        public Pose(Point3D position, double heading)
            : this(position, GeoCalcs.HeadingVector(heading)) { }

        /// <summary>
        /// A proportion of 0 gives point1 and 1 gives point2, and the value is not clamped. The
        /// orientation points from point1 to point2, so two equal points give a zero orientation.
        /// </summary>
        public static Pose InterpolateBetween(Point3D point1, Point3D point2, double proportion)
        {
            return new Pose(point1 + proportion * (point2 - point1), point2 - point1);
        }

        public bool Equals(Pose other)
        {
            return (Position.X == other.Position.X)
                && (Position.Y == other.Position.Y)
                && (Position.Z == other.Position.Z)
                && (OrientationRight.X == other.OrientationRight.X)
                && (OrientationRight.Y == other.OrientationRight.Y);
        }

        public Point OffsetRight(double distanceToRight)
        {
            return Position2D + OrientationRight * distanceToRight;
        }

        /// <summary>
        /// Example: position (0,0,0) with right (1,0) has forward (0,1), so Offset(2, 3, 1) gives
        /// (3, 2, 1).
        /// </summary>
        public Point3D Offset(double forward, double right, double up)
        {
            Vector3D offsetRight = new Vector3D(OrientationRight.X, OrientationRight.Y, 0);
            Vector3D offsetForward = new Vector3D(-OrientationRight.Y, OrientationRight.X, 0);
            return Position + right * offsetRight + forward * offsetForward + new Vector3D(0, 0, up);
        }

        /// <summary>
        /// Reads offset.X as forward, Y as right and Z as up.
        /// </summary>
        public Point3D Offset(Point3D offset) => Offset(offset.X, offset.Y, offset.Z);
        
        // This should deprecated
        // It will treat any pose orientation as (0 is right). While mostly true, the more correct
        // usage is Pose.OrientationForward.ToPoint() which interprets Pose.Heading (0 is up)
        public Pose ButTryMakeRight(Point pointOnRightOrLeft, bool isOnRight)
        {
            // The new orientation (-dy, dx) becomes OrientationRight (dx, dy) normalized, so right
            // points at the given point: from (0,0) toward (3,4) it gives right (0.6, 0.8). A
            // point at the position itself leaves the pose unchanged.
            Vector difference = pointOnRightOrLeft - Position2D;
            if (isOnRight == false)
            { difference.Negate(); } // Only care about relative orientation
            if (difference.X != 0 || difference.Y != 0)
            { return new Pose(Position, new Vector(-difference.Y, difference.X)); }
            return this;
        }

    }
}
