#region

using System;
using System.Linq;
using System.Windows;

#endregion

namespace CommonLib.HelperCode
{
    public static class RectExtensions
    {
        public static Point GetCenter(this Rect rect)
        {
            return new Point(rect.Left + rect.Width / 2, rect.Top + rect.Height / 2);
        }

        /// <summary>
        /// Converts the rect from degrees to utm.  Optional rotation point and rotation are for when latlon is a non rotated representation of a rect.  We need to rotate
        /// this with SphericalCoordinatesCalculator.HaversineRotatePointAroundPoint.  This is gonna be slow for best fit sorting.
        /// </summary>
        /// <param name="rectLatLon"></param>
        /// <param name="utmZone"></param>
        /// <param name="utmNs"></param>
        /// <returns></returns>
        public static Rect ConvertToUtm(this Rect rectLatLon, int utmZone, string utmNs, Point? rotationPoint = null, double rotation = 0)
        {
            Point toUtm(Point LLUnrotated) =>
                 CoordsConvert.ConvertLlToUtm(
                    (rotationPoint == null || rotation == 0? LLUnrotated: SphericalCoordCalcs.HaversineRotatePointAroundPoint(LLUnrotated, rotationPoint.Value, rotation)), 
                    utmZone, utmNs);

            var topLeftUtm = toUtm(rectLatLon.BottomLeft);
            var bottomLeftUtm = toUtm(rectLatLon.BottomRight);
            var topRightUtm = toUtm(rectLatLon.TopLeft);
            var bottomRightUtm = toUtm(rectLatLon.TopRight);

            //Do topLeft and topRight have the highest y?
            //Do BottomLEft and Bottom Right have the lowest y?
            //Do topLeft and bottomleft have the lowest x?
            //Do topright and bottomright have the highest x?
            //Use these to make a newrect in utm and return.
            var pts = new[] { topLeftUtm, bottomLeftUtm, topRightUtm, bottomRightUtm };
            var minX = pts.Min(p => p.X);
            var maxX = pts.Max(p => p.X);
            var minY = pts.Min(p => p.Y);
            var maxY = pts.Max(p => p.Y);
            return new Rect(minX, minY, maxX - minX, maxY - minY);
        }

        /// <summary>
        /// Converts the rect from utm to lon lat
        /// </summary>
        /// <param name="rectLatLon"></param>
        /// <param name="utmZone"></param>
        /// <param name="utmNs"></param>
        /// <returns></returns>
        public static Rect ConvertToLL(this Rect rectLatLon, int utmZone, string utmNs)
        {
            var topLeftUtm = CoordsConvert.ConvertUtmToLl(new Point(rectLatLon.X, rectLatLon.Y), utmZone, utmNs);
            var bottomLeftUtm = CoordsConvert.ConvertUtmToLl(new Point(rectLatLon.X + rectLatLon.Width, rectLatLon.Y), utmZone, utmNs);
            var topRightUtm = CoordsConvert.ConvertUtmToLl(new Point(rectLatLon.X, rectLatLon.Y + rectLatLon.Height), utmZone, utmNs);
            var bottomRightUtm = CoordsConvert.ConvertUtmToLl(new Point(rectLatLon.X + rectLatLon.Width, rectLatLon.Y + rectLatLon.Height), utmZone, utmNs);

            //Do topLeft and topRight have the highest y?
            //Do BottomLEft and Bottom Right have the lowest y?
            //Do topLeft and bottomleft have the lowest x?
            //Do topright and bottomright have the highest x?
            //Use these to make a newrect in utm and return.
            var minX = Math.Min(topLeftUtm.X, topRightUtm.X);
            var maxX = Math.Max(bottomLeftUtm.X, bottomRightUtm.X);
            var minY = Math.Min(topLeftUtm.Y, bottomLeftUtm.Y);
            var maxY = Math.Max(topRightUtm.Y, bottomRightUtm.Y);

            var width = maxX - minX; //This models a problem of just passing in a width instead of the lat lon pts.
            var height = maxY - minY;
            if (width < 0 || height < 0)
            {
                throw new ArgumentException("Couldn't convert lon,lat data. Unexpected location." +
                    "Details: " + rectLatLon.X + "," + rectLatLon.Y + "," + rectLatLon.Width + "," + rectLatLon.Height +"," + utmZone + "," + utmNs);
            }

            return new Rect(minX, minY, width, height);
        }

        public static bool SegmentCrosses(this Rect rect, Point a, Point b)
        {
            if (null != PolyLineUtils.FindIntersectionOfLineSegmentWithLineSegment(a, b, rect.TopLeft, rect.TopRight))
            {
                return true;
            }
            else if (null != PolyLineUtils.FindIntersectionOfLineSegmentWithLineSegment(a, b, rect.TopLeft, rect.BottomLeft))
            {
                return true;
            }
            else if (null != PolyLineUtils.FindIntersectionOfLineSegmentWithLineSegment(a, b, rect.BottomRight, rect.BottomLeft))
            {
                return true;
            }
            else if (null != PolyLineUtils.FindIntersectionOfLineSegmentWithLineSegment(a, b, rect.BottomRight, rect.TopRight))
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Checks x y width and height for nan
        /// </summary>
        /// <param name="rect"></param>
        /// <returns></returns>
        public static bool HasNaN(this Rect rect)
        {
            return double.IsNaN(rect.X) || double.IsNaN(rect.Y) || double.IsNaN(rect.Width) || double.IsNaN(rect.Height);
        }


        public static Rect Union(Rect? r1, Rect? r2)
        {
            return r1 == null
                ? (r2 ?? Rect.Empty)
                : (r2 == null ? r1.Value : Rect.Union(r1.Value, r2.Value));
        }

        /// <summary>
        /// Returns a rect unioned with a point.
        /// </summary>
        /// <param name="rectangle"></param>
        /// <param name="point"></param>
        /// <returns>The rect unioned with the point, or the rect unchanged when no point is given</returns>
        public static Rect Union(Rect rectangle, Point? point)
        {
            if (!point.HasValue)
            {
                return rectangle;
            }

            rectangle.Union(new Rect(point.Value, point.Value));

            return rectangle;
        }

        public static Rect Union(this System.Collections.Generic.IEnumerable<Rect> rectangles)
        {
            if (rectangles == null)
            {
                throw new ArgumentNullException("rectangles");
            }

            var union = Rect.Empty;
            foreach (var rect in rectangles)
            {
                if (rect.HasNaN())
                {
                    continue;
                }
                union.Union(rect);
            }
            return union;
        }

        public static Rect Intersect(Rect envelope1, Rect envelope2)
        {
            envelope1.Intersect(envelope2);
            return envelope1;
        }

        public static Rect ExpandToAspectRatio(this Rect coordsReal, Size size)
        {
            return ExpandToAspectRatio(coordsReal, size.Width, size.Height);
        }

        public static Rect ExpandToAspectRatio(this Rect coordsReal, double width, double height)
        {
            //Expanding the extent to match the aspect ratio of the visual.
            if (!coordsReal.IsEmpty && width > 0 && height > 0)
            {
                var aspect = width / height;
                if (aspect > coordsReal.Width / coordsReal.Height)
                {
                    var oldWidth = coordsReal.Width;
                    coordsReal.Width = coordsReal.Height * aspect;
                    coordsReal.X -= (coordsReal.Width - oldWidth) / 2;
                }
                else
                {
                    var oldHeight = coordsReal.Height;
                    coordsReal.Height = coordsReal.Width / aspect;
                    coordsReal.Y += (oldHeight - coordsReal.Height) / 2;
                }
            }
            return coordsReal;
        }

        public static Rect ExpandToAlignWithPixels(Rect rect, double cellSize)
        {
            double l = rect.X, t = rect.Y, r = rect.X + rect.Width, b = rect.Y + rect.Height;
            l = Math.Floor(l / cellSize) * cellSize;
            t = Math.Floor(t / cellSize) * cellSize;
            r = Math.Ceiling(r / cellSize) * cellSize;
            b = Math.Ceiling(b / cellSize) * cellSize;
            return new Rect(l, t, r - l, b - t);
        }

        /// <summary>
        /// Given a rectangle representing an extent, returns a value indicating whether the extent might 
        /// be longitude-latitude coordinates instead of projected coordinates. 
        /// Not an exact test, but it can help determine and alert the user if invalid coordinates were 
        /// provided for creating a derived resource. 
        /// </summary>
        /// <param name="extent"></param>
        /// <returns></returns>
        public static bool IsLikelyLonLat(this Rect extent)
        {
            var left = extent.X;
            var bottom = extent.Y;
            var right = left + extent.Width;
            var top = bottom + extent.Height;

            return left >= -180 && left <= 180
                && right >= -180 && right <= 180
                && bottom >= -90 && bottom <= 90
                && top >= -90 && top <= 90;
        }

        /// <summary>
        /// Measures the distance from the input point to the rectangle. This method will return 0 if the two shapes touch.
        /// This method is initialixed to find the distance to the rectangle edge, I'm not sure it works properly if the rect is empty.
        /// </summary>
        /// <param name="rectangle"></param>
        /// <param name="pt"></param>
        public static double DistanceTo(this Rect rectangle, Point pt)
        {
            if (rectangle.Contains(pt))
            {
                return 0;
            }

            var closestPoint = new Point(rectangle.X, rectangle.Y);
            if (pt.Y >= (rectangle.Y + rectangle.Height))
            {
                closestPoint.Y = rectangle.Y + rectangle.Height;
                if (pt.X > (rectangle.X + rectangle.Width))
                {
                    closestPoint.X += rectangle.Width;
                }
                else if (pt.X > (rectangle.X))
                {
                    return (pt.Y - rectangle.Y - rectangle.Height);
                }
            }
            else if (pt.Y <= rectangle.Y)
            {
                if (pt.X > rectangle.X + rectangle.Width)
                {
                    closestPoint.X += rectangle.Width;
                }
                else if (pt.X > rectangle.X)
                {
                    return rectangle.Y - pt.Y;
                }
            }
            else
            {
                if (pt.X < rectangle.X)
                {
                    return (rectangle.X - pt.X);
                }
                else if (pt.X > rectangle.X + rectangle.Width)
                {
                    return pt.X - rectangle.X - rectangle.Width;
                }
            }

            return (closestPoint - pt).Length;
        }
    }
}
