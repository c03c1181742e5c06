/*
 * Keeps running sums over integer grid points and their heights so that a least-squares plane z =
 * a·x + b·y + c can be fitted. Points can be added and removed, as for a moving window. Every
 * change marks the fit stale by resetting _det to Double.MinValue, and prepareCalcs recomputes the
 * coefficients lazily on the next height, slope or aspect query.
 */
using System;

namespace MapLib
{
    public class Accumulator
    {
        public int nPoints;
        public double xSum;
        public double ySum;
        public double zSum;
        public double xxSum;
        public double xySum;
        public double xzSum;
        public double yySum;
        public double yzSum;
        /// <summary>
        /// Returned by the height queries when no points are held; Reset leaves it unchanged.
        /// </summary>
        public double nullValue;

        private double _det = Double.MinValue;
        private double _a = Double.MinValue;
        private double _b = Double.MinValue;
        private double _c = Double.MinValue;

        public Accumulator(double nullValueToUse)
        {
          nullValue = nullValueToUse;
        }

        public bool Valid { get { return nPoints > 0; } }

		/// <summary>
		/// Solves the normal equations with centred sums, each multiplied by n: denominator is Sxx,
		/// numerator2 Syy, numerator1 Sxy, numerator3 Sxz and numerator4 Syz. For example, points
		/// (0,0,1), (1,0,3) and (0,1,2) give det 3, a 2, b 1 and c 1, so z = 2x + y + 1.
		/// </summary>
		private void prepareCalcs()
        {
	        if (_det != Double.MinValue) return;

	        double numerator1 = (nPoints * xySum - xSum * ySum);
	        double denominator = (nPoints * xxSum - xSum * xSum);
	        double numerator2 = (nPoints * yySum - ySum * ySum);
	        double numerator3 = (nPoints * xzSum - xSum * zSum);
	        double numerator4 = (nPoints * yzSum - ySum * zSum);
	        _det = denominator * numerator2 - numerator1 * numerator1;
	        if (_det != 0 && nPoints != 0)
	        {
		        _a = (numerator3 * numerator2 - numerator4 * numerator1) / _det;
		        _b = (numerator4 * denominator - numerator3 * numerator1) / _det;
		        _c = (zSum - _a * xSum - _b * ySum) / nPoints;
	        }
	        else if (Valid)
            {
		        // A zero determinant with points held, as when all points share one row or one
		        // column, falls back to a flat plane at the mean height.
		        _a = _b = 0;
		        _c = zSum / nPoints;
	        }
            else
	        {
		        _det = 0;
		        _a = _b = _c = Double.MinValue;
	        }
        }

        public virtual double SmoothedHeight(int x, int y)
        {
            prepareCalcs();
            if (_det != 0)
            {
                return _a * x + _b * y + _c;
            }
            else if (Valid)
            {
                return zSum / nPoints;
            }

            return nullValue;
        }

        public double AveragedHeight()
        {
            return !Valid ? nullValue : zSum / nPoints;
        }

        /// <summary>
        /// Gives the gradient magnitude of the fitted plane, which is 0 when the fit fell back to a
        /// flat plane.
        /// </summary>
        public double MaxSlopeFraction()
        {
            prepareCalcs();
            
            return Math.Sqrt(_a*_a + _b*_b);
        }

        public double Aspect()
        {
            prepareCalcs();

            return CommonLib.HelperCode.GeoCalcs.OffsetToBearing(-_a, _b);
        }

        public void AddPoint(int x, int y, double height)
        {
            _det = Double.MinValue;

            nPoints += 1;
            xSum += x;
            ySum += y;
            zSum += height;
            xxSum += x * x;
            xySum += x * y;
            xzSum += x * height;
            yySum += y * y;
            yzSum += y * height;
        }

        public void SubtractPoint(int x, int y, double height)
        {
            _det = Double.MinValue;

            nPoints -= 1;
            xSum -= x;
            ySum -= y;
            zSum -= height;
            xxSum -= x * x;
            xySum -= x * y;
            xzSum -= x * height;
            yySum -= y * y;
            yzSum -= y * height;
        }

        public void Reset()
        {
            _det = Double.MinValue;

            nPoints = 0;
            xSum = 0;
            ySum = 0;
            zSum = 0;
            xxSum = 0;
            xySum = 0;
            xzSum = 0;
            yySum = 0;
            yzSum = 0;
	    }
    }
}
