/*
 * Defines a mutable reference-type 2D point over any comparable value type, with conversion to and
 * from WPF Point through Convert and value equality on X and Y. Equals, == and GetHashCode all
 * work from the two coordinates, and == treats two nulls as equal.
 */
using System;
using System.Collections.Generic;
using System.Windows;

namespace CommonLib.HelperCode
{
    public class Point<T> : IEquatable<Point<T>> where T : struct, IComparable
    {
        public Point()
        {
        }

        public Point(T xVal, T yVal)
        {
            X = xVal;
            Y = yVal;
        }


        /// <summary>
        /// For an integer T, Convert.ChangeType rounds to nearest with ties to even instead of
        /// truncating: 2.7 becomes 3 and 2.5 becomes 2.
        /// </summary>
        public Point(Point point)
        {
            X = (T) Convert.ChangeType(point.X, typeof(T));
            Y = (T) Convert.ChangeType(point.Y, typeof(T));
        }

        public T X { get; set; }
        public T Y { get; set; }

        public override string ToString()
        {
            return $"[{X}, {Y}]";
        }

        private bool isNull(T value)
        {
            var nullableT = Nullable.GetUnderlyingType(typeof(T)) != null;
            return nullableT && EqualityComparer<T>.Default.Equals(value, default);
        }

        public Point ToPoint()
        {
            return isNull(X) || isNull(Y)
                ? throw new ArgumentNullException("Unable to convert to point as one value is null")
                : new Point(Convert.ToDouble(X), Convert.ToDouble(Y));
        }

        /// <summary>
        /// An instance of any Point&lt;T&gt; subclass passes the type check, and the comparison
        /// then covers X and Y only.
        /// </summary>
        public override bool Equals(object other)
        {
            if (!(other is Point<T>) || other is null)
            {
                return false;
            }

            return Equals((Point<T>) other);
        }

        public override int GetHashCode()
        {
            var hashCode = 1861411795;
            hashCode = hashCode * -1521134295 + EqualityComparer<T>.Default.GetHashCode(X);
            hashCode = hashCode * -1521134295 + EqualityComparer<T>.Default.GetHashCode(Y);
            return hashCode;
        }

        public bool Equals(Point<T> other)
        {
            if (ReferenceEquals(this, other))
            {
                return true;
            }

            if (other is null)
            {
                return false;
            }

            if (this is null)
            {
                return false;
            }

            if (X.Equals(other.X))
            {
                return Y.Equals(other.Y);
            }

            return false;
        }

        /// <summary>
        /// Reference-equal arguments, including two nulls, are equal; a null left side with a
        /// non-null right side is unequal; otherwise Equals handles a null right side.
        /// </summary>
        public static bool operator ==(Point<T> obj1, Point<T> obj2)
        {
            if (ReferenceEquals(obj2, obj1))
            {
                return true;
            }

            if (obj1 is null)
            {
                return false;
            }

            return obj1.Equals(obj2);
        }

        public static bool operator !=(Point<T> obj1, Point<T> obj2)
        {
            return !(obj1 == obj2);
        }
    }
}
