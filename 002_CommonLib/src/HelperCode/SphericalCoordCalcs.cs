/*
 * Geodesic helpers for points whose X is longitude and Y is latitude, both in degrees: spherical
 * Haversine and ellipsoidal Vincenty routines for distance, bearing, destination and rotation,
 * plus a spherical polygon area, range checks and lookups of latitude/longitude column names.
 * Distances go in and come out in metres, and angles in degrees. Radians appear only inside the
 * methods, through ToRadians and ToDegrees. The rotate-around-point methods chain the others: they
 * measure distance and bearing from the pivot, add the rotation, then project back out with the
 * matching destination method. Every member is static and shares only read-only constants, so
 * calls may come in any order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace CommonLib.HelperCode
{
    /// <summary>
    /// The class must be static for HaversineRotatePointAroundPoint to be declared as an extension
    /// method on Point.
    /// </summary>
    public static class SphericalCoordCalcs
    {
        //http://www.movable-type.co.uk/scripts/latlong.html
        // Haversine and/or Vincenty formula for determining the geodesic distance between two points
        private static readonly double HALFPI = Math.PI / 2.0;
        /// <summary>
        /// Equals 360 / (π/2) = 720/π ≈ 229.18. It is used only for the area: it multiplies each
        /// triangle's excess there, and SQKM divides it back out, so it cancels from the final
        /// value.
        /// </summary>
        private static readonly double DEGPERRAD = 360 / HALFPI;
        /// <summary>
        /// Drives HaversineDestination and the polygon area; HaversineDistance uses its own
        /// 6367.4491 km radius instead.
        /// </summary>
        private static readonly double MEANEARTHRADIUS = 6371.009; // kilometers

        /// <summary>
        /// Squared radius in km² divided by DEGPERRAD, so multiplying by a DEGPERRAD-scaled excess
        /// leaves R² × excess in km².
        /// </summary>
        private static readonly double SQKM = MEANEARTHRADIUS * MEANEARTHRADIUS / DEGPERRAD;
        // Haversine

        public static double HaversineDistance(Point startPt, Point endPt)
        {
            return HaversineDistance(startPt.X, startPt.Y, endPt.X, endPt.Y);
        }

        /// <summary>
        /// Great-circle length in metres between two points given in degrees; e.g. (0,0) to (1,0)
        /// gives c = π/180, about 111.13 km.
        /// </summary>
        public static double HaversineDistance(double startLongitude_X, double startLatitude_Y, double endLongitude_X,
            double endLatitude_Y)
        {
            // Haversine Formula: https://en.wikipedia.org/wiki/Haversine_formula
            var φ1 = startLatitude_Y * (Math.PI / 180);
            var λ1 = startLongitude_X * (Math.PI / 180);

            var φ2 = endLatitude_Y * (Math.PI / 180);
            var Δλ = endLongitude_X * (Math.PI / 180) - λ1;

            // e is the haversine of the central angle, i.e. sin² of half of it.
            var e = Math.Pow(Math.Sin((φ2 - φ1) / 2), 2) + Math.Cos(φ1) * Math.Cos(φ2) * Math.Pow(Math.Sin(Δλ / 2), 2);
            // Atan2 of √e and √(1−e) gives the central angle c in radians, from 0 to π.
            var c = 2f * Math.Atan2(Math.Sqrt(e), Math.Sqrt(1 - e));
            // Scales the angle by a 6367.4491 km radius, and the return converts kilometres to
            // metres.
            var distance_KM = 6367.4491 * c;
            return 1000 * distance_KM;
        }

        public static double HaversineBearing(Point startPt, Point endPt)
        {
            return HaversineBearing(startPt.X, startPt.Y, endPt.X, endPt.Y);
        }

        /// <summary>
        /// Initial bearing in degrees clockwise from north. Traced: (0,0)→(1,0) gives y = sin 1°
        /// and x = 0, so Atan2 is 90° and 360 − (90 + 180) = 90 (east). (0,0)→(0,1) gives y = 0 and
        /// x &lt; 0, so Atan2 is 180° and 360 − 360 = 0 (north).
        /// </summary>
        public static double HaversineBearing(double startLongitude_X, double startLatitude_Y, double endLongitude_X,
            double endLatitude_Y)
        {
            var φ2 = endLatitude_Y * (Math.PI / 180);
            var φ1 = startLatitude_Y * (Math.PI / 180);
            var Δλ = (endLongitude_X - startLongitude_X) * (Math.PI / 180);

            var y = Math.Sin(Δλ) * Math.Cos(φ1);
            var x = Math.Cos(φ2) * Math.Sin(φ1) - Math.Sin(φ2) * Math.Cos(φ1) * Math.Cos(Δλ);

            // Atan2 yields (−180, 180]; adding 180 and subtracting from 360 maps the result into
            // [0, 360).
            return 360 - (Math.Atan2(y, x) * 180 / Math.PI + 180);
        }

        public static Point HaversineDestination(Point startPoint, double bearing, double distance)
        {
            return HaversineDestination(startPoint.X, startPoint.Y, bearing, distance);
        }

        /// <summary>
        /// Projects the start the given metres along a bearing in degrees, over a sphere of
        /// MEANEARTHRADIUS, and returns (longitude, latitude) in degrees; the longitude is not
        /// wrapped back into ±180.
        /// </summary>
        public static Point HaversineDestination(double longitude_X, double latitude_Y, double bearing, double distance)
        {
            // Angular distance in radians is metres over the radius in metres; e.g. 111,195 m
            // gives about 0.01745 rad, i.e. 1°.
            var angularDistance = distance / (MEANEARTHRADIUS * 1000);

            var θ = ToRadians(bearing);

            // Destination latitude from the spherical law of cosines on the triangle of pole,
            // start and destination.
            var φ2 = Math.Asin(Math.Sin(ToRadians(latitude_Y)) * Math.Cos(angularDistance) +
                               Math.Cos(ToRadians(latitude_Y)) * Math.Sin(angularDistance) * Math.Cos(θ));
            // Atan2 keeps the longitude change correct in every quadrant; it is added to the start
            // longitude in radians.
            var λ2 = ToRadians(longitude_X) + Math.Atan2(
                Math.Sin(θ) * Math.Sin(angularDistance) * Math.Cos(ToRadians(latitude_Y)),
                Math.Cos(angularDistance) - Math.Sin(ToRadians(latitude_Y)) * Math.Sin(φ2));
            return new Point(ToDegrees(λ2), ToDegrees(φ2));
        }


        /// <summary>
        /// Turns point about rotationPoint by rotation degrees clockwise while keeping its
        /// great-circle distance from the pivot. Distance comes from HaversineDistance, and the new
        /// position is projected with HaversineDestination.
        /// </summary>
        public static Point HaversineRotatePointAroundPoint(this Point point, Point rotationPoint, double rotation)
        {
            var distance = HaversineDistance(rotationPoint.X, rotationPoint.Y, point.X, point.Y);
            var absoluteCoursePointToApproach =
                HaversineBearing(rotationPoint.X, rotationPoint.Y, point.X, point.Y);
            return HaversineDestination(rotationPoint.X, rotationPoint.Y, absoluteCoursePointToApproach + rotation,
                distance);
        }

        /// <summary>
        /// Area in square metres of a simple longitude/latitude polygon on a sphere of
        /// MEANEARTHRADIUS. Each edge forms a spherical triangle with the north pole, and
        /// L'Huilier's theorem gives that triangle's excess. The excess is added or subtracted by
        /// the edge's east/west direction, and the absolute sum is the enclosed excess. Null input
        /// throws ArgumentNullException.
        /// </summary>
        public static double SphericalPolyUnitArea(IEnumerable<Point> points)
        {
            //    Input:   
            //    (X,Y) represent each of n longitude, latitude pairs (deg.) describing bounding polygon   
            //    Polygon is simple (no loops, no line crossings)   
            //   
            if (points == null)
            {
                throw new ArgumentNullException(nameof(points));
            }

            // When CountIsLesserThan reports fewer than three vertices, 0 is returned before any
            // element is read.
            if (points.CountIsLesserThan(3))
            {
                return 0.0;
            }

            // Converts to radians once and materialises the sequence, so the loop indexes an array
            // instead of re-enumerating points.
            var pointsArray = points
                .Select(p => new Point(ToRadians(p.X), ToRadians(p.Y)))
                .ToArray();

            // dLon0/dLat0 and dLon1/dLat1 are the current edge's start and end; the end values
            // carry over as the next edge's start.
            double dLat0, dLat1 = 0, dLon0, dLon1 = 0;
            double dArea = 0;
            // Ca caches cos(latitude) of the edge end and prevPi that of the edge start, so after
            // the first pass each vertex's cosine is computed once.
            double Ca = 0, prevPi = 0; // calc is greater for this ONE layer, but saves an iteration loop

            for (var i = 0; i < pointsArray.Length; i++)
            {
                var i2 = i + 1;
                // The first pass loads both endpoints; each later pass shifts the previous end
                // into the start and reads only the new end.
                if (i == 0)
                {
                    dLon0 = pointsArray[i].X;
                    dLat0 = pointsArray[i].Y;
                    dLon1 = pointsArray[i + 1].X;
                    dLat1 = pointsArray[i + 1].Y;
                    prevPi = Math.Cos(dLat0);
                    Ca = Math.Cos(dLat1);
                }
                else
                {
                    // The modulo wraps the last edge back to vertex 0, closing the ring. If the
                    // caller already repeats the first point, that closing edge has equal
                    // longitudes and is skipped below.
                    i2 = (i + 1) % pointsArray.Length;
                    dLon0 = dLon1;
                    dLat0 = dLat1;
                    dLon1 = pointsArray[i2].X;
                    dLat1 = pointsArray[i2].Y;
                    prevPi = Ca;
                    Ca = Math.Cos(dLat1);
                }

                double triangleArea;

                // An edge along a meridian forms a degenerate triangle with the pole and adds no
                // area, so it is skipped.
                if (dLon0 != dLon1)
                {
                    // h is the haversine of the edge's central angle, so a is the edge length in
                    // radians. b and c are the colatitudes of the edge's end and start, the pole
                    // triangle's other two sides.
                    var h = Haversine(dLat1 - dLat0) + prevPi * Ca * Haversine(dLon1 - dLon0);
                    var a = 2 * Math.Asin(Math.Sqrt(h));
                    var b = (Math.PI / 2) - dLat1;
                    var c = (Math.PI / 2) - dLat0;
                    // Semi-perimeter for L'Huilier's theorem.
                    var s = 0.5 * (a + b + c);

                    var t = Math.Tan(s / 2) * Math.Tan((s - a) / 2) * Math.Tan((s - b) / 2) * Math.Tan((s - c) / 2);

                    // Math.Abs(t) keeps Math.Sqrt from giving NaN when rounding makes t slightly
                    // negative. The excess is then scaled by DEGPERRAD, which SQKM later divides
                    // back out.
                    triangleArea = Math.Abs(4 * Math.Atan(Math.Sqrt(Math.Abs(t)))) * DEGPERRAD;
                    // Westward edges subtract and eastward edges add, so for a closed ring the
                    // pole-triangle parts outside the polygon cancel.
                    if (dLon1 < dLon0)
                    {
                        triangleArea = -1 * triangleArea; // Winding Constant    
                    }

                    dArea += triangleArea;
                }
            }

            // Abs makes the result the same for clockwise and counterclockwise vertex order.
            var area = Math.Abs(dArea);
            // SQKM yields km², and 1,000,000 converts km² to m².
            return 1000000 * SQKM * area; // m^2
        }

        public static double ToRadians(double degrees)
        {
            return degrees * (Math.PI / 180);
        }

        public static double ToDegrees(double radians)
        {
            return radians / Math.PI * 180d;
        }

        /// <summary>
        /// Haversine of an angle in radians, equal to sin²(X/2); e.g. X = π gives 1.
        /// </summary>
        public static double Haversine(double X)
        {
            return (1 - Math.Cos(X)) / 2;
        }

        // Vincenty formula seems to provide highest accuracy for shorter distances calculations
        // https://en.wikipedia.org/wiki/Vincenty%27s_formulae
        // https://www.movable-type.co.uk/scripts/latlong-vincenty.html
        public static Point VincentyDestination(Point startPoint, double bearing, double distance)
        {
            // Computes the position of destination point given initial position, initial bearing and the distance travelled using Vincenty's method
            double a = 6378137; // in meters 
            // a and b are the WGS84 semi-major and semi-minor axes in metres, and f is the
            // flattening. bearing is degrees clockwise from north, and s is metres along the
            // ellipsoid.
            var b = 6356752.3142; // in meters 
            var f = 1 / 298.257223563;
            var s = distance;
            var alpha1 = ToRadians(bearing);
            var sinAlpha1 = Math.Sin(alpha1);
            var cosAlpha1 = Math.Cos(alpha1);

            // U1 is the start's reduced latitude on the auxiliary sphere; cosU1 and sinU1 come
            // from tanU1 without an inverse trig call.
            var tanU1 = (1 - f) * Math.Tan(ToRadians(startPoint.Y));
            var cosU1 = 1 / Math.Sqrt((1 + tanU1 * tanU1));
            var sinU1 = tanU1 * cosU1;
            // sigma1 is the arc on the auxiliary sphere from the equator crossing to the start
            // point.
            var sigma1 = Math.Atan2(tanU1, cosAlpha1);
            var sinAlpha = cosU1 * sinAlpha1;
            var cosSqAlpha = 1 - sinAlpha * sinAlpha;
            // uSq, bigA and bigB are series coefficients that relate ellipsoid distance to
            // auxiliary-sphere arc length.
            var uSq = cosSqAlpha * (a * a - b * b) / (b * b);
            var bigA = 1 + uSq / 16384 * (4096 + uSq * (-768 + uSq * (320 - 175 * uSq)));
            var bigB = uSq / 1024 * (256 + uSq * (-128 + uSq * (74 - 47 * uSq)));

            // The first guess for arc length sigma treats the ellipsoid as a sphere of radius b·A.
            var sigma = s / (b * bigA);
            // Starting sigmaP at 2π forces at least one pass. With distance 0, that pass sets
            // sigma and sigmaP both to 0, so the loop ends and the start point is returned with
            // its longitude wrapped.
            var sigmaP = 2 * Math.PI;

            var sinSigma = 0.0;
            var cosSigma = 0.0;
            var cos2SigmaM = 0.0;
            // Refines sigma until two successive values differ by at most 1e-12 radian; no pass
            // counter is kept here. On exit, sinSigma, cosSigma and cos2SigmaM belong to the
            // previous sigma, within that tolerance of the final one.
            while (Math.Abs(sigma - sigmaP) > 1e-12)
            {
                cos2SigmaM = Math.Cos(2 * sigma1 + sigma);
                sinSigma = Math.Sin(sigma);
                cosSigma = Math.Cos(sigma);
                var deltaSigma = bigB * sinSigma * (cos2SigmaM + bigB / 4 *
                                                    (cosSigma * (-1 + 2 * cos2SigmaM * cos2SigmaM) -
                                                     bigB / 6 * cos2SigmaM * (-3 + 4 * sinSigma * sinSigma) *
                                                     (-3 + 4 * cos2SigmaM * cos2SigmaM)));
                sigmaP = sigma;
                sigma = s / (b * bigA) + deltaSigma;
            }

            var tmp = sinU1 * sinSigma - cosU1 * cosSigma * cosAlpha1;
            // The (1 − f) factor in the Atan2 denominator converts the reduced latitude back to
            // geodetic latitude.
            var newPointLat = Math.Atan2(sinU1 * cosSigma + cosU1 * sinSigma * cosAlpha1,
                (1 - f) * Math.Sqrt(sinAlpha * sinAlpha + tmp * tmp));
            // lambda is the longitude change on the auxiliary sphere; bigC and bigL correct it to
            // the ellipsoid longitude change.
            var lambda = Math.Atan2(sinSigma * sinAlpha1, cosU1 * cosSigma - sinU1 * sinSigma * cosAlpha1);
            var bigC = f / 16 * cosSqAlpha * (4 + f * (4 - 3 * cosSqAlpha));
            var bigL = lambda - (1 - bigC) * f * sinAlpha *
                (sigma + bigC * sinSigma *
                    (cos2SigmaM + bigC * cosSigma * (-1 + 2 * cos2SigmaM * cos2SigmaM)));
            // Adding 3π, taking the remainder by 2π and subtracting π wraps the longitude into
            // [−π, π). E.g. a start at 179° plus a 2° change gives 181° + 540° = 721°; 721° mod
            // 360° = 1°, and 1° − 180° = −179°.
            var namedConstant = (ToRadians(startPoint.X) + bigL + 3 * Math.PI) % (2 * Math.PI) -
                                Math.PI;
            return new Point(ToDegrees(namedConstant), ToDegrees(newPointLat));
        }

        /// <summary>
        /// Geodesic distance in metres on the WGS84 ellipsoid between two points in degrees. It
        /// iterates the auxiliary-sphere longitude difference lambda until it settles, then applies
        /// the distance series.
        /// </summary>
        public static double VincentyDistance(Point startPt, Point endPt)
        {
            // Computes the distance between two points on a WGS84 ellipsoid using Vincenty's method.
            var latitude1 = ToRadians(startPt.Y);
            var longitude1 = ToRadians(startPt.X);
            var latitude2 = ToRadians(endPt.Y);
            var longitude2 = ToRadians(endPt.X);
            double equatorialRadiusA = 6378137; // in meters 
            var equatorialRadiusB = 6356752.31425; // in meters 
            double f = 1 / 298.257223563;
            // L is the longitude difference in radians; it is both the first lambda and the base
            // of each update.
            var L = longitude2 - longitude1;
            var tanU1 = (1 - f) * Math.Tan(latitude1);
            var cosU1 = 1 / Math.Sqrt((1 + tanU1 * tanU1));
            var sinU1 = tanU1 * cosU1;
            var tanU2 = (1 - f) * Math.Tan(latitude2);
            var cosU2 = 1 / Math.Sqrt((1 + tanU2 * tanU2));
            var sinU2 = tanU2 * cosU2;

            double sinLambda, cosLambda, sinSigma, cosSigma, sigma, sinAlpha, cosSqAlpha, cos2SigmaM;
            var lambda = L;
            // convergenceCounter counts only passes whose lambda change exceeds
            // convergenceThreshold; a pass within the threshold breaks out at once.
            var convergenceMax = 200;
            var convergenceCounter = 0;
            var convergenceThreshold = 1e-12;
            do
            {
                sinLambda = Math.Sin(lambda);
                cosLambda = Math.Cos(lambda);
                // sinSigma is the sine of the arc between the points on the auxiliary sphere. When
                // it is exactly zero, as for coincident points, sinAlpha below would divide by
                // zero, so 0 is returned first.
                sinSigma = Math.Sqrt(cosU2 * sinLambda * (cosU2 * sinLambda) +
                                     (cosU1 * sinU2 - sinU1 * cosU2 * cosLambda) *
                                     (cosU1 * sinU2 - sinU1 * cosU2 * cosLambda));
                if (sinSigma == 0)
                {
                    return 0;
                }

                cosSigma = sinU1 * sinU2 + cosU1 * cosU2 * cosLambda;
                sigma = Math.Atan2(sinSigma, cosSigma);
                sinAlpha = cosU1 * cosU2 * sinLambda / sinSigma;
                cosSqAlpha = 1 - sinAlpha * sinAlpha;
                cos2SigmaM = cosSigma - 2 * sinU1 * sinU2 / cosSqAlpha;
                if (double.IsNaN(cos2SigmaM))
                {
                    cos2SigmaM = 0; // equatorial line: cosSqAlpha=0 (§6)  
                }

                var C = f / 16 * cosSqAlpha * (4 + f * (4 - 3 * cosSqAlpha));
                var lambdaP = lambda;
                // Next lambda from the series in f. Once lambda stops changing, sigma, sinSigma,
                // cosSigma and cos2SigmaM from this pass feed the distance.
                lambda = L + (1 - C) * f * sinAlpha *
                    (sigma + C * sinSigma * (cos2SigmaM + C * cosSigma * (-1 + 2 * cos2SigmaM * cos2SigmaM)));
                if (Math.Abs(lambda - lambdaP) > convergenceThreshold)
                {
                    convergenceCounter++;
                }
                else
                {
                    break;
                }
            } while (convergenceCounter < convergenceMax);

            // Reached only after 200 unconverged passes, as can happen for nearly antipodal
            // points.
            if (convergenceCounter >= convergenceMax)
            {
                throw new Exception("Formula failed to converge");
            }

            // Same series coefficients as in VincentyDestination, here taken from the converged
            // cosSqAlpha.
            var uSq = cosSqAlpha * (equatorialRadiusA * equatorialRadiusA -
                                    equatorialRadiusB * equatorialRadiusB) /
                      (equatorialRadiusB * equatorialRadiusB);
            var A = 1 + uSq / 16384 * (4096 + uSq * (-768 + uSq * (320 - 175 * uSq)));
            var bigB = uSq / 1024 * (256 + uSq * (-128 + uSq * (74 - 47 * uSq)));
            var deltaSigma = bigB * sinSigma *
                             (cos2SigmaM + bigB / 4 *
                                 (cosSigma * (-1 + 2 * cos2SigmaM * cos2SigmaM) -
                                  bigB / 6 * cos2SigmaM * (-3 + 4 * sinSigma * sinSigma) *
                                  (-3 + 4 * cos2SigmaM * cos2SigmaM)));
            // The distance is b·A times the arc length corrected by deltaSigma. E.g. along the
            // equator, cosSqAlpha is 0, A is 1 and lambda settles at L/(1 − f), so 1° gives
            // a·π/180 ≈ 111,319 m.
            var distance = equatorialRadiusB * A * (sigma - deltaSigma);
            return distance;
        }

        /// <summary>
        /// Keeps only the start heading and discards the end heading from the four-output overload.
        /// </summary>
        public static double VincentyDistance(Point startPt, Point endPt, out double headingStartPt)
        {
            double _;
            return VincentyDistance(startPt, endPt, out headingStartPt, out _);
        }

        /// <summary>
        /// Same iteration and distance as the two-argument VincentyDistance, plus forward azimuths
        /// in degrees in [0, 360) at both points. Both headings are 0 when sinSigma is exactly
        /// zero.
        /// </summary>
        public static double VincentyDistance(Point startPt, Point endPt, out double headingStartPt,
            out double headingEndPt)
        {
            // Computes the distance between two points on a WGS84 ellipsoid using Vincenty's method.
            var latitude1 = ToRadians(startPt.Y);
            var longitude1 = ToRadians(startPt.X);
            var latitude2 = ToRadians(endPt.Y);
            var longitude2 = ToRadians(endPt.X);
            const double equatorialRadiusA = 6378137; // in meters 
            const double equatorialRadiusB = 6356752.31425; // in meters
            const double f = 1 / 298.257223563;
            const double oneMinusF = 1 - f;
            var L = longitude2 - longitude1;
            var tanU1 = oneMinusF * Math.Tan(latitude1);
            var cosU1 = 1 / Math.Sqrt(1 + tanU1 * tanU1);
            var sinU1 = tanU1 * cosU1;
            var tanU2 = oneMinusF * Math.Tan(latitude2);
            var cosU2 = 1 / Math.Sqrt(1 + tanU2 * tanU2);
            var sinU2 = tanU2 * cosU2;

            double sinLambda, cosLambda, sinSigma, cosSigma, sigma, sinAlpha, cosSqAlpha, cos2SigmaM;
            var lambda = L;
            var convergenceMax = 200;
            var convergenceCounter = 0;
            var convergenceThreshold = 1e-12;
            do
            {
                sinLambda = Math.Sin(lambda);
                cosLambda = Math.Cos(lambda);
                sinSigma = Math.Sqrt(cosU2 * sinLambda * (cosU2 * sinLambda) +
                                     (cosU1 * sinU2 - sinU1 * cosU2 * cosLambda) *
                                     (cosU1 * sinU2 - sinU1 * cosU2 * cosLambda));
                if (sinSigma == 0)
                {
                    headingStartPt = 0;
                    headingEndPt = 0;
                    return 0;
                }

                cosSigma = sinU1 * sinU2 + cosU1 * cosU2 * cosLambda;
                sigma = Math.Atan2(sinSigma, cosSigma);
                sinAlpha = cosU1 * cosU2 * sinLambda / sinSigma;
                cosSqAlpha = 1 - sinAlpha * sinAlpha;
                cos2SigmaM = cosSigma - 2 * sinU1 * sinU2 / cosSqAlpha;
                if (double.IsNaN(cos2SigmaM))
                {
                    cos2SigmaM = 0; // equatorial line: cosSqAlpha=0 (§6)
                }

                var C = f / 16 * cosSqAlpha * (4 + f * (4 - 3 * cosSqAlpha));
                var lambdaP = lambda;
                lambda = L + (1 - C) * f * sinAlpha *
                    (sigma + C * sinSigma * (cos2SigmaM + C * cosSigma * (-1 + 2 * cos2SigmaM * cos2SigmaM)));
                if (Math.Abs(lambda - lambdaP) > convergenceThreshold)
                {
                    convergenceCounter++;
                }
                else
                {
                    break;
                }
            } while (convergenceCounter < convergenceMax);

            if (convergenceCounter >= convergenceMax)
            {
                throw new Exception("Formula failed to converge");
            }

            var uSq = cosSqAlpha * (equatorialRadiusA * equatorialRadiusA -
                                    equatorialRadiusB * equatorialRadiusB) /
                      (equatorialRadiusB * equatorialRadiusB);
            var A = 1 + uSq / 16384 * (4096 + uSq * (-768 + uSq * (320 - 175 * uSq)));
            var bigB = uSq / 1024 * (256 + uSq * (-128 + uSq * (74 - 47 * uSq)));
            var deltaSigma = bigB * sinSigma *
                             (cos2SigmaM + bigB / 4 *
                                 (cosSigma * (-1 + 2 * cos2SigmaM * cos2SigmaM) -
                                  bigB / 6 * cos2SigmaM * (-3 + 4 * sinSigma * sinSigma) *
                                  (-3 + 4 * cos2SigmaM * cos2SigmaM)));
            var distance = equatorialRadiusB * A * (sigma - deltaSigma);
            // Forward azimuth at the start, from the converged lambda, measured clockwise from
            // north in radians.
            headingStartPt = Math.Atan2(cosU2 * sinLambda, cosU1 * sinU2 - sinU1 * cosU2 * cosLambda);
            // Adding 2π before the remainder turns Atan2's (−π, π] into [0, 2π); e.g. −π/2 becomes
            // 3π/2, which is 270°.
            headingStartPt = (headingStartPt + 2 * Math.PI) % (2 * Math.PI);
            // Azimuth of the geodesic where it reaches the end point, in the direction of travel.
            headingEndPt = Math.Atan2(cosU1 * sinLambda, -sinU1 * cosU2 + cosU1 * sinU2 * cosLambda);
            headingEndPt = (headingEndPt + 2 * Math.PI) % (2 * Math.PI);
            headingStartPt = ToDegrees(headingStartPt);
            headingEndPt = ToDegrees(headingEndPt);

            return distance;
        }

        /// <summary>
        /// Moves startPoint yOffsetM metres along bearing rotation and xOffsetM metres 90°
        /// clockwise from it, as one straight geodesic step. E.g. x = 3, y = 4 and rotation 0 give
        /// 5 m at bearing 36.87°.
        /// </summary>
        public static Point VincentyOffsetPoint(Point startPoint, double xOffsetM, double yOffsetM, double rotation)
        {
            var distance = Math.Sqrt(xOffsetM * xOffsetM + yOffsetM * yOffsetM);
            // Passing x first to Atan2 measures the angle clockwise from the y axis, like a
            // compass bearing; (100, 0) gives 90°.
            var newRotation =
                ToDegrees(Math.Atan2(xOffsetM, yOffsetM)) + rotation; // calculate rotation to North   
            return VincentyDestination(startPoint, newRotation, distance);
        }

        /// <summary>
        /// Rotates point about rotationPoint by rotation degrees clockwise on the ellipsoid,
        /// keeping its geodesic distance. Coincident points give distance 0 and heading 0, so
        /// rotationPoint comes back with its longitude wrapped.
        /// </summary>
        public static Point VincentyRotatePointAroundPoint(Point point, Point rotationPoint, double rotation)
        {
            var distance = VincentyDistance(rotationPoint, point, out var headingPointPt);
            return VincentyDestination(rotationPoint, headingPointPt + rotation, distance);
        }

        // These stlye functionsa do not belong here...
        public static int IndexOfLatitudeString(List<string> listOfNames)
        {
            // Stays -1 when no rule matches. Otherwise it is the first index for the
            // highest-priority rule: exact "Latitude", then exact "Lat", then names containing
            // "LATITUDE", then names containing "LAT", all case-insensitive. E.g. ["Lat",
            // "Latitude"] gives 1.
            var lat_index = -1;
            // Each branch runs FindIndex once to test and again to fetch the index; both searches
            // use the same predicate, so they agree.
            if (listOfNames.FindIndex(x => x.Equals("Latitude", StringComparison.OrdinalIgnoreCase)) != -1)
            {
                lat_index = listOfNames.FindIndex(x => x.Equals("Latitude", StringComparison.OrdinalIgnoreCase));
            }
            else if (listOfNames.FindIndex(x => x.Equals("Lat", StringComparison.OrdinalIgnoreCase)) != -1)
            {
                lat_index = listOfNames.FindIndex(x => x.Equals("Lat", StringComparison.OrdinalIgnoreCase));
            }
            else if (listOfNames.FindIndex(x => x.Equals("Lat", StringComparison.OrdinalIgnoreCase)) != -1)
            {
                lat_index = listOfNames.FindIndex(x => x.Equals("Lat", StringComparison.OrdinalIgnoreCase));
            }
            else if (listOfNames.FindIndex(x => x.ToUpperInvariant().Contains("LATITUDE")) != -1)
            {
                lat_index = listOfNames.FindIndex(x => x.ToUpperInvariant().Contains("LATITUDE"));
            }
            else if (listOfNames.FindIndex(x => x.ToUpperInvariant().Contains("LAT")) != -1)
            {
                lat_index = listOfNames.FindIndex(x => x.ToUpperInvariant().Contains("LAT"));
            }

            return lat_index;
        }

        public static int IndexOfLongitudeString(List<string> listOfNames)
        {
            // Same priority scheme for longitude: exact "Longitude", "Long" and "Lon", then names
            // containing "LONGITUDE", "LONG" and "LON". E.g. ["Longitude_deg"] has no exact match
            // but contains LONGITUDE, giving 0.
            var long_index = -1;
            if (listOfNames.FindIndex(x => x.Equals("Longitude", StringComparison.OrdinalIgnoreCase)) != -1)
            {
                long_index = listOfNames.FindIndex(x => x.Equals("Longitude", StringComparison.OrdinalIgnoreCase));
            }
            else if (listOfNames.FindIndex(x => x.Equals("Long", StringComparison.OrdinalIgnoreCase)) != -1)
            {
                long_index = listOfNames.FindIndex(x => x.Equals("Long", StringComparison.OrdinalIgnoreCase));
            }
            else if (listOfNames.FindIndex(x => x.Equals("Lon", StringComparison.OrdinalIgnoreCase)) != -1)
            {
                long_index = listOfNames.FindIndex(x => x.Equals("Lon", StringComparison.OrdinalIgnoreCase));
            }
            else if (listOfNames.FindIndex(x => x.ToUpperInvariant().Contains("LONGITUDE")) != -1)
            {
                long_index = listOfNames.FindIndex(x => x.ToUpperInvariant().Contains("LONGITUDE"));
            }
            else if (listOfNames.FindIndex(x => x.ToUpperInvariant().Contains("LONG")) != -1)
            {
                long_index = listOfNames.FindIndex(x => x.ToUpperInvariant().Contains("LONG"));
            }
            else if (listOfNames.FindIndex(x => x.ToUpperInvariant().Contains("LON")) != -1)
            {
                long_index = listOfNames.FindIndex(x => x.ToUpperInvariant().Contains("LON"));
            }

            return long_index;
        }

        public static bool IsValidLatLon(Point LL)
        {
            // X is longitude and Y latitude, so Y goes in as the latitude argument.
            return IsValidLatLon(LL.Y, LL.X);
        }

        public static bool IsValidLatLon(double latitude, double longitude)
        {
            return IsValidLatitude(latitude) && IsValidLongitude(longitude);
        }

        public static bool IsValidLatitude(double latitude)
        {
            // Bounds are inclusive; NaN fails because every comparison with NaN is false.
            return latitude >= -90 && latitude <= 90;
        }

        public static bool IsValidLongitude(double longitude)
        {
            // Inclusive, so both -180 and 180 pass.
            return longitude >= -180 && longitude <= 180;
        }
    }
}
