using System;
using System.Windows;

namespace CommonLib.HelperCode
{
    public class AngleCalcs
    {
        public static bool AngleIsWithin(double startAngle, double stopAngle, double angle)
        {
            // this are fail safes
            if (startAngle == stopAngle && startAngle == angle) { return true; }
            if ((Math.Max(startAngle, stopAngle) - Math.Min(startAngle, stopAngle)) % 360 == 0)
            { return true; }

            // bearings from 0 - 360
            startAngle = NormalizeAngle0To360(startAngle);
            stopAngle = NormalizeAngle0To360(stopAngle);
            angle = NormalizeAngle0To360(angle);

            //now check equals (again, trying to get a clean exit and to do no more heavy calcs)
            if (startAngle == angle || stopAngle == angle)
            { return true; }

            //these two situations are pretty easy and don't need the negatives or N < S situation
            //with N > S, the range is a straight line to the north
            if (startAngle < stopAngle)
            { return ((angle >= startAngle) && (angle <= stopAngle)); }

            // looking to see if angle is with the range with zero in the middle so we will check zero to 360 in two statements
            if ((angle <= stopAngle) && (angle >= 0))
            { return true; }
            if ((angle <= 360) && (angle >= startAngle))
            { return true; }
            else
            { return false; }
        }

        /// <summary>
        /// From: https://stackoverflow.com/a/51232609/3004285
        /// A mathematical formula that indicate a compass bearing(0-360 degree) exactly midpoint between two other compass bearings.
        /// </summary>
        /// <param name="startAngle">The number of first compass bearings.</param>
        /// <param name="stopAngle">The number of second compass bearings.</param>
        /// <returns>midPoint</returns>
        public static double AngleBisection(double startAngle, double stopAngle)
        {
            if (startAngle == stopAngle) { return startAngle; }

            if ((Math.Max(startAngle, stopAngle) - Math.Min(startAngle, stopAngle)) % 360 == 0)
            { return NormalizeAngle0To360(startAngle + 180); }
            else
            {
                startAngle = NormalizeAngle0To360(startAngle);
                stopAngle = NormalizeAngle0To360(stopAngle);


                double bisector = (startAngle > stopAngle) ? (startAngle + ((stopAngle + 360) - startAngle) / 2) : (startAngle + ((stopAngle - startAngle) / 2));
                if (bisector > 360)
                { bisector -= 360; }

                return bisector;
            }
        }

        //The following code is from here: https://stackoverflow.com/a/443426/3004285
        public static double DifferenceBetweenAngles(double firstAngle, double secondAngle)
        {
            double difference = secondAngle - firstAngle;
            while (difference <= -180) { difference += 360; }
            while (difference > 180) { difference -= 360; }
            return difference;
        }

        public static double SmallestAbsoluteDifferenceBetweenAngles(double firstAngle, double secondAngle)
        {
            var diff = Math.Abs(DifferenceBetweenAngles(firstAngle, secondAngle));
            return diff;
        }

        /// <summary>
        /// Should always return a positive difference between the input angles (like a bearing)
        /// http://math.stackexchange.com/a/179440/254527
        /// </summary>
        /// <param name="startAngle"></param>
        /// <param name="stopAngle"></param>
        /// <returns>always POSITIVE angle (bearing) in Normalized 0 to 360 </returns>
        public static double DifferenceBetweenAnglesInClockwiseDirection(double startAngle, double stopAngle)
        {
            if (startAngle == stopAngle) { return 0; }

            if ((Math.Max(startAngle, stopAngle) - Math.Min(startAngle, stopAngle)) % 360 == 0)
            { return 360; }

            // normalizes bearings to 0 - 360 for convential processing
            startAngle = NormalizeAngle0To360(startAngle);
            stopAngle = NormalizeAngle0To360(stopAngle);

            //check for larger startAngle than stopAngle, need to increment stopAngle by 360 to get a positive angle
            if (startAngle > stopAngle) { return (360 - startAngle) + stopAngle; }

            //normal case, will always be positive less than 360
            return stopAngle - startAngle;
        }

        /// <summary>
        ///  Normalize to range [0,360)
        /// </summary>
        /// <param name="angle"></param>
        /// <returns></returns>
        public static double NormalizeAngle0To360(double angle)
        {
            return (angle % 360 + 360) % 360;
        }

        public static double NormalizeAngleMinus180To180(double angle)
        {
            angle = NormalizeAngle0To360(angle);
            if (angle > 180) { angle -= 360; }
            return angle;
        }

        /// <summary>
        ///  Normalize to range (-180,180]
        /// </summary>
        /// <param name="angle"></param>
        /// <returns></returns>
        public static double NormalizeAngle180To180(double angle)
        {
            while (angle <= -180) { angle += 360; }
            while (angle > 180) { angle -= 360; }
            return angle;
        }

        /// <summary>
        /// Attempts to return true if two angles would do the same thing if they were applied; for example, true for 175 and -185, and false for 175 and -175
        /// </summary>
        /// <param name="firstAngle"></param>
        /// <param name="secondAngle"></param>
        /// <returns></returns>
        public static bool AnglesAreEquivalent(double firstAngle, double secondAngle)
        {
            firstAngle = NormalizeAngle0To360(firstAngle);
            secondAngle = NormalizeAngle0To360(secondAngle);
            double difference = Math.Abs(firstAngle - secondAngle);
            return ((difference == 0) || difference == 360);
        }

        /// <summary>
        /// This code here is to get the feathering or angle of direction (N, W, E, S) from between two points
        /// </summary>        
        public static double GetVectorDirectionsInDegree(Point P1, Point P2)
        { return UnitConversions.Rad2Deg(GetVectorDirectionsInRads(P1, P2)); }

        public static double GetVectorDirectionsInRads(Point P1, Point P2)
        {
            double deltaX = P2.X - P1.X;
            return Math.Atan2(P2.Y - P1.Y, deltaX);
        }

        public static double GetElbowAngleInDegree(Point P1, Point P2, Point P3)
        {
            double sideA = Math.Sqrt(Math.Pow((P1.X - P2.X), 2) + Math.Pow((P1.Y - P2.Y), 2));
            double sideB = Math.Sqrt(Math.Pow((P1.X - P3.X), 2) + Math.Pow((P1.Y - P3.Y), 2));
            double sideC = Math.Sqrt(Math.Pow((P2.X - P3.X), 2) + Math.Pow((P2.Y - P3.Y), 2));
            return UnitConversions.Rad2Deg(Math.Acos(((Math.Pow(sideC, 2) - Math.Pow(sideA, 2) - Math.Pow(sideB, 2)) / (2 * sideA * sideB))));
        }

        // an azimuth adder
        public static double AngleAdd(double originalAngle, double degreesToAdd)
        {
            return NormalizeAngle0To360(originalAngle + degreesToAdd);
        }

        public static double CircleRadius(Point p1, Point p2, Point p3)
        {
            Point NotUsedPoint = new Point();
            if (CircleCenter(p1, p2, p3, ref NotUsedPoint))
            { return GeoCalcs.Distance(p1, NotUsedPoint); }
            else
            { return double.MaxValue; }
        }

        public static bool CircleCenter(Point p1, Point p2, Point p3, ref Point center)
        {
            double temp1X = (p1.X + p2.X) / 2.0;
            double temp1Y = (p1.Y + p2.Y) / 2.0;
            double temp1XSlope = p1.Y - p2.Y;
            double temp1YSlope = p2.X - p1.X;

            //'mid-point of chord (p2-p3)
            double temp2X = (p2.X + p3.X) / 2.0;
            double temp2Y = (p2.Y + p3.Y) / 2.0;
            double temp2XSlope = p2.Y - p3.Y;
            double temp2YSlope = p3.X - p2.X;

            double tdifX = temp1X - temp2X;
            double tdifY = temp1Y - temp2Y;
            double denomination = (temp2XSlope * temp1YSlope) - (temp2YSlope * temp1XSlope);
            if (denomination == 0) { return false; }

            double factor = ((tdifX * temp1YSlope) - (tdifY * temp1XSlope)) / denomination;
            center.X = temp2X + (factor * temp2XSlope);
            center.Y = temp2Y + (factor * temp2YSlope);

            return true;
        }
    }
}
