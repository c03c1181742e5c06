/*
 * Builds point types on Point<T>. XYZPoint<T> adds a Z coordinate with a HasZ flag, a free Tag and
 * a list of ExportCol, and XYZPoint fixes T to double and adds distance math. MultiXYZPoint<T>
 * holds a list of Z values instead of one. XYZPointHelpers writes points one per line through
 * ToString and reads them back with StringToXYZPoints, so those two must keep the same comma
 * format; it also converts sequences between the point types. Int32Point is an obsolete struct
 * that converts to and from Point<int>.
 */
using CommonLib.Models;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Media.Media3D;
using System.Xml.Serialization;

namespace CommonLib.HelperCode
{
    /// <summary>
    /// Gives this class the XML type name XYZPoint&lt;double&gt;, the same name as its generic
    /// base.
    /// </summary>
    [Serializable]
    [XmlType(TypeName = "XYZPoint<double>")]
    public class XYZPoint : XYZPoint<double>
    {
        public XYZPoint()
        {
        }

        public XYZPoint(double xPos, double yPos) : base(xPos, yPos)
        {
        }

        /// <summary>
        /// The base constructor's Z setter marks HasZ true, so HasZ is copied afterwards to keep a
        /// 2D source 2D. Exports refers to the same list instance as the source's.
        /// </summary>
        public XYZPoint(XYZPoint<double> point) : base(point.X, point.Y, point.Z)
        {
            Tag = point.Tag;
            HasZ = point.HasZ;
            Exports = point.Exports;
        }

        public XYZPoint(Point point2D) : base(point2D)
        {
        }

        public XYZPoint(Point point2D, double zVal) : base(point2D.X, point2D.Y, zVal)
        {
        }

        public XYZPoint(double xPos, double yPos, double zVal) : base(xPos, yPos, zVal)
        {
        }

        public XYZPoint(Point3D point) : base(point)
        {
        }

        /// <summary>
        /// The result is a new point with HasZ true; Tag and Exports are not carried over.
        /// </summary>
        public static XYZPoint operator +(XYZPoint point, Vector3D vector)
        {
            return new XYZPoint(point.X + vector.X, point.Y + vector.Y, point.Z + vector.Z);
        }

        public static Vector3D operator -(XYZPoint a, XYZPoint b)
        {
            return new Vector3D(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        }

        /// <summary>
        /// Ignores Z entirely. Example: from (0,0,5) to (3,4,9) this gives 25, while
        /// DistanceBetweenSquared gives 41.
        /// </summary>
        public double DistanceBetweenSquared_2DOnly(XYZPoint pointB)
        {
            var dx = pointB.X - X;
            var dy = pointB.Y - Y;
            return dx * dx + dy * dy;
        }

        public double DistanceBetween_2DOnly(XYZPoint pointB)
        {
            return Math.Sqrt(DistanceBetweenSquared_2DOnly(pointB));
        }

        /// <summary>
        ///     Returns Distance between two given points using CoordinateAxes of points
        ///     With 3d, now
        /// </summary>
        /// <param name="pointB"></param>
        /// <returns></returns>
        public double DistanceBetween(XYZPoint pointB)
        {
            return Math.Sqrt(DistanceBetweenSquared(pointB));
        }

        /// <summary>
        /// Z is always included, even for a point whose HasZ is false, where Z holds the default 0.
        /// </summary>
        public double DistanceBetweenSquared(XYZPoint pointB)
        {
            var dx = pointB.X - X;
            var dy = pointB.Y - Y;
            var dz = pointB.Z - Z;
            return dx * dx + dy * dy + dz * dz;
        }
    }

    /// <summary>
    ///     <para>Simple 3D point for X, Y, and Z values. </para>
    ///     <para>DOES NOT implement INotifyPropertyChanged since it is assigned as the DataContext in multiple elements on Layout Tab which causes the
    ///         Layout Tab to load XY points very slowly.</para>
    /// </summary>
    /// <typeparam name="T"></typeparam>
    [Serializable]
    public class XYZPoint<T> : Point<T>, IEquatable<XYZPoint<T>>, ICloneable where T : struct, IComparable
    {
        /// <summary>
        /// A cached default comparer shared by Equals and ==.
        /// </summary>
        private static readonly EqualityComparer<T> EQUALITYCOMPARER = EqualityComparer<T>.Default;
        private T _z;

        public XYZPoint()
        {
            HasZ = false;
        }

        /// <summary>
        /// Assigning Z runs its setter, which sets HasZ to true, so HasZ = false must come after
        /// it; swapping the two lines would mark 2D points as 3D.
        /// </summary>
        public XYZPoint(T xPos, T yPos)
        {
            X = xPos;
            Y = yPos;
            Z = default;
            HasZ = false;
        }


        public XYZPoint(Point<T> point2D)
        {
            X = point2D.X;
            Y = point2D.Y;
            Z = default;
            HasZ = false;
        }

        /// <summary>
        /// Convert.ChangeType converts each double to T and rounds for integer types. HasZ is
        /// cleared after the Z assignment, which had set it.
        /// </summary>
        public XYZPoint(Point point2D)
        {
            X = (T)Convert.ChangeType(point2D.X, typeof(T));
            Y = (T)Convert.ChangeType(point2D.Y, typeof(T));
            Z = default;
            HasZ = false;
        }

        /// <summary>
        /// Here, and in the Point3D constructor, the Z setter marks HasZ true.
        /// </summary>
        public XYZPoint(T xPos, T yPos, T zVal)
        {
            X = xPos;
            Y = yPos;
            Z = zVal;
        }

        public XYZPoint(Point3D point)
        {
            X = (T)Convert.ChangeType(point.X, typeof(T));
            Y = (T)Convert.ChangeType(point.Y, typeof(T));
            Z = (T)Convert.ChangeType(point.Z, typeof(T));
        }


        /// <summary>
        /// Any assignment, even of the default value, sets HasZ, so HasZ records that Z was given,
        /// not that it is non-zero.
        /// </summary>
        public T Z
        {
            get => _z;
            set
            {
                _z = value;
                HasZ = true;
            }
        }

        /// <summary>
        /// Not serialized, so on a deserialized point it is true only if Z was assigned.
        /// </summary>
        [XmlIgnore]
        [JsonIgnore]
        public bool HasZ { get; set; }

        /// <summary>
        ///     Gets or sets the tag. Used to hold a user defined order for the overlay tool.
        /// </summary>
        /// <value>
        ///     The tag.
        /// </value>
        [XmlIgnore]
        [JsonIgnore]
        public object Tag { get; set; }

        /// <summary>
        /// XmlSerializer skips the list itself; in XML it travels as the JSON string in
        /// _ExportsAsJson.
        /// </summary>
        [XmlIgnore]
        public IList<ExportCol> Exports { get; set; }

        /// <summary>
        /// The getter serializes Exports afresh on each read, and the setter replaces Exports with
        /// a new List&lt;ExportCol&gt;. ToString and StringToXYZPoints also use this string for the
        /// text form.
        /// </summary>
        [XmlElement("Exports")]
        [EditorBrowsable(EditorBrowsableState.Never)]
        [Browsable(false)]
        public string _ExportsAsJson
        {
            get => Newtonsoft.Json.JsonConvert.SerializeObject(Exports);
            set
            {
                Exports = Newtonsoft.Json.JsonConvert.DeserializeObject<List<ExportCol>>(value);
            }
        }

        /// <summary>
        /// Follows XmlSerializer's ShouldSerialize convention, so the Exports element is omitted
        /// when Exports is null.
        /// </summary>
        public bool ShouldSerialize_ExportsAsJson() => Exports != null;

        /// <summary>
        /// Uses the invariant culture so StringToXYZPoints can parse the numbers back. Example: (1,
        /// 2, 3) with Tag "A" and no Exports gives "1,2,3,A". With Exports, the JSON follows a ~
        /// with its commas escaped as %2C so the line still splits into the same fields, and Tag
        /// comes last even when null, leaving a trailing comma. Z is written even when HasZ is
        /// false.
        /// </summary>
        public override string ToString()
        {
            if (Exports != null)
            { return string.Format(CultureInfo.InvariantCulture, "{0},{1},{2},~{3},{4}", X, Y, Z, _ExportsAsJson.Replace(",", "%2C"), Tag); }
            if ((Tag != null) && !string.IsNullOrEmpty(Tag.ToString()))
            { return string.Format(CultureInfo.InvariantCulture, "{0},{1},{2},{3}", X, Y, Z, Tag); }
            return string.Format(CultureInfo.InvariantCulture, "{0},{1},{2}", X, Y, Z);
        }

        /// <summary>
        /// Goes through the explicit Point3D cast, so it throws FormatException unless T is double.
        /// </summary>
        public Point3D ToPoint3D()
        {
            return (Point3D)this;
        }

        #region Casts
        /// <summary>
        /// T is boxed and tested as double?, so this works only when T is double; for any other T,
        /// .Value throws InvalidOperationException. Only the coordinates are copied, and the result
        /// has HasZ true.
        /// </summary>
        [Obsolete("Swap to using an xyz point directly.. ")]
        public static implicit operator XYZPoint(XYZPoint<T> point)
        {
            return new XYZPoint((point.X as double?).Value, (point.Y as double?).Value, (point.Z as double?).Value);
        }

        /// <summary>
        /// The as double? test succeeds only when T is exactly double, with no numeric widening: an
        /// XYZPoint&lt;int&gt; throws FormatException here instead of converting.
        /// </summary>
        public static explicit operator Point3D(XYZPoint<T> point)
        {
            var x = point.X as double?;
            var y = point.Y as double?;
            var z = point.Z as double?;
            if (!x.HasValue || !y.HasValue || !z.HasValue)
            {
                throw new FormatException("Generic type not compatible with double, so can't convert to a point");
            }

            return new Point3D(x.Value, y.Value, z.Value);
        }

        public static explicit operator Point(XYZPoint<T> point)
        {
            var x = point.X as double?;
            var y = point.Y as double?;
            if (!x.HasValue || !y.HasValue)
            {
                throw new FormatException("Generic type not compatible with double, so can't convert to a point");
            }

            return new Point(x.Value, y.Value);
        }

        /// <summary>
        /// The single Z becomes a one-element list, even when HasZ is false.
        /// </summary>
        public static explicit operator MultiXYZPoint<T>(XYZPoint<T> point)
        {
            return new MultiXYZPoint<T>(point.X, point.Y, point.Z);
        }
        #endregion Casts

        /// <summary>
        /// Compares X, Y and Z only; HasZ, Tag and Exports do not affect equality. The null check
        /// goes through the overloaded ==, which handles null.
        /// </summary>
        public bool Equals(XYZPoint<T> otherPoint)
        {
            if (ReferenceEquals(this, otherPoint))
            {
                return true;
            }

            if (otherPoint == null)
            {
                return false;
            }

            return EQUALITYCOMPARER.Equals(X, otherPoint.X)
                && EQUALITYCOMPARER.Equals(Y, otherPoint.Y)
                && EQUALITYCOMPARER.Equals(Z, otherPoint.Z);
        }

        /// <summary>
        /// Instances of subclasses such as XYZPoint pass the type check.
        /// </summary>
        public override bool Equals(object other)
        {
            if (ReferenceEquals(this, other))
            {
                return true;
            }

            if (!(other is XYZPoint<T> otherPoint) || other is null)
            {
                return false;
            }

            return Equals(otherPoint);
        }

        /// <summary>
        /// Makes a shallow copy, so Tag and the Exports list are shared with the original. The
        /// initializer sets Z before HasZ, so the copied HasZ replaces the true set by the Z
        /// setter. The result is an XYZPoint&lt;T&gt; even when called on an XYZPoint.
        /// </summary>
        public object Clone()
        {
            return new XYZPoint<T>
            {
                X = X,
                Tag = Tag,
                Y = Y,
                Z = Z,
                HasZ = HasZ,
                Exports = Exports
            };
        }

        /// <summary>
        /// base.GetHashCode already mixes X and Y, and they are mixed again here with Z. Only the
        /// fields that Equals compares are used, so equal points hash alike.
        /// </summary>
        public override int GetHashCode()
        {
            var hashCode = -2026073999;
            hashCode = hashCode * -1521134295 + base.GetHashCode();
            hashCode = hashCode * -1521134295 + EqualityComparer<T>.Default.GetHashCode(X);
            hashCode = hashCode * -1521134295 + EqualityComparer<T>.Default.GetHashCode(Y);
            hashCode = hashCode * -1521134295 + EqualityComparer<T>.Default.GetHashCode(Z);
            return hashCode;
        }

        /// <summary>
        /// Two nulls are equal and one null is not; otherwise this makes the same X, Y, Z
        /// comparison as Equals.
        /// </summary>
        public static bool operator ==(XYZPoint<T> obj1, XYZPoint<T> obj2)
        {
            if (ReferenceEquals(obj2, obj1))
            {
                return true;
            }

            if (obj1 is null || obj2 is null)
            {
                return false;
            }

            return EQUALITYCOMPARER.Equals(obj1.X, obj2.X)
                && EQUALITYCOMPARER.Equals(obj1.Y, obj2.Y)
                && EQUALITYCOMPARER.Equals(obj1.Z, obj2.Z);
        }

        public static bool operator !=(XYZPoint<T> obj1, XYZPoint<T> obj2)
        {
            return !(obj1 == obj2);
        }
    }

    /// <summary>
    /// Z is a list, which is null for a 2D point or may hold several values.
    /// </summary>
    public class MultiXYZPoint<T> : Point<T>, IEquatable<MultiXYZPoint<T>> where T : struct, IComparable
    {
        private static readonly EqualityComparer<T> EQUALITYCOMPARER = EqualityComparer<T>.Default;

        /// <summary>
        /// List&lt;T&gt; does not override Equals, so this comparer matches only the same instance
        /// or two nulls; Equals falls back to SequenceEqual for distinct lists.
        /// </summary>
        private static readonly EqualityComparer<List<T>>
            EQUALITYCOMPARERLIST = EqualityComparer<List<T>>.Default;

        public MultiXYZPoint(T xPos, T yPos)
        {
            X = xPos;
            Y = yPos;
            Z = null;
        }

        public MultiXYZPoint(T xPos, T yPos, T zVal)
        {
            X = xPos;
            Y = yPos;
            Z = new List<T> {zVal};
        }

        /// <summary>
        /// Keeps the caller's list instance, so later changes to that list show up in Z.
        /// </summary>
        public MultiXYZPoint(T xPos, T yPos, List<T> zVals)
        {
            X = xPos;
            Y = yPos;
            Z = zVals;
        }


        public List<T> Z { get; set; }

        /// <summary>
        /// Example: X 1, Y 2, Z {5, 6} gives "[1, 2, 5, 6]". The Z values use T.ToString, which for
        /// double follows the current culture, unlike X and Y.
        /// </summary>
        public override string ToString()
        {
            var output = string.Format(CultureInfo.InvariantCulture, "[{0}, {1}", X, Y);
            for (var i = 0; i < (Z?.Count ?? 0); i++)
            {
                output += ", " + Z[i].ToString();
            }

            output += "]";

            return output;
        }


        /// <summary>
        /// Works only when T is double; any other T throws FormatException.
        /// </summary>
        public static implicit operator Point(MultiXYZPoint<T> point)
        {
            var x = point.X as double?;
            var y = point.Y as double?;
            if (!x.HasValue || !y.HasValue)
            {
                throw new FormatException("Generic type not compatible with double, so can't convert to a point");
            }

            return new Point(x.Value, y.Value);
        }

        public bool Equals(MultiXYZPoint<T> otherPoint)
        {
            if (ReferenceEquals(this, otherPoint))
            {
                return true;
            }

            if (otherPoint == null)
            {
                return false;
            }

            // Z matches when both are null, both are the same list, or both hold equal elements in
            // the same order; null against an empty list is unequal.
            return EQUALITYCOMPARER.Equals(X, otherPoint.X)
                && EQUALITYCOMPARER.Equals(Y, otherPoint.Y)
                && (EQUALITYCOMPARERLIST.Equals(Z, otherPoint.Z) || Z != null && otherPoint.Z != null && Z.SequenceEqual(otherPoint.Z));
        }

        public override bool Equals(object other)
        {
            if (ReferenceEquals(this, other))
            {
                return true;
            }

            if (!(other is MultiXYZPoint<T>) || other is null)
            {
                return false;
            }

            return Equals((MultiXYZPoint<T>) other);
        }

        /// <summary>
        /// Uses only the Z count, so points with equal Z sequences hash alike even when they hold
        /// different list instances.
        /// </summary>
        public override int GetHashCode()
        {
            var hashCode = -2117549426;
            hashCode = hashCode * -1521134295 + base.GetHashCode();
            hashCode = hashCode * -1521134295 + (Z?.Count ?? 0);
            return hashCode;
        }

        /// <summary>
        /// Two nulls are equal and a null left side is unequal; Equals handles a null right side.
        /// </summary>
        public static bool operator ==(MultiXYZPoint<T> obj1, MultiXYZPoint<T> obj2)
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

        public static bool operator !=(MultiXYZPoint<T> obj1, MultiXYZPoint<T> obj2)
        {
            return !(obj1 == obj2);
        }
    }

    public static class XYZPointHelpers
    {
        #region Enumerables

        /// <summary>
        /// Writes one ToString line per point, the format StringToXYZPoints reads back; a null
        /// sequence gives an empty string.
        /// </summary>
        public static string XYZPointsToString<T>(IEnumerable<XYZPoint<T>> xYZPoints) where T : struct, IComparable
        {
            var xyzStringBuilder = new StringBuilder();

            if (xYZPoints != null)
            {
                foreach (var point in xYZPoints)
                {
                    xyzStringBuilder.AppendLine(point.ToString());
                }
            }

            return xyzStringBuilder.ToString();
        }

        public static List<XYZPoint> StringToXYZPoints(string xYZPointsString)
        {
            if (string.IsNullOrWhiteSpace(xYZPointsString))
            {
                return new List<XYZPoint>();
            }

            // Splits on both Environment.NewLine and a bare \n so either line ending works; blank
            // lines are dropped.
            var lines = xYZPointsString.Split(new[] { Environment.NewLine, "\n" }, StringSplitOptions.RemoveEmptyEntries);
            if (lines.Length == 0)
            {
                return new List<XYZPoint>();
            }

            var pointList = new List<XYZPoint>(lines.Length);
            for (var i = 0; i < lines.Length; i++)
            {
                // Each line needs at least three comma-separated numbers, or the indexing below
                // throws IndexOutOfRangeException, and a malformed number throws FormatException
                // from double.Parse. The three-value constructor sets HasZ true on every parsed
                // point.
                var values = lines[i].Split(',');
                // X, Y, Z, Tag, Note
                var point = pointList.AddR(new XYZPoint(
                    double.Parse(values[0], CultureInfo.InvariantCulture),
                    double.Parse(values[1], CultureInfo.InvariantCulture),
                    double.Parse(values[2], CultureInfo.InvariantCulture)
                ));

                // If the 4th value starts with "~", then the value is a json seralization of the 'Exports'
                if ((values.Length > 4) && values[3].StartsWith("~"))
                {
                    // ToString escaped the JSON commas as %2C, so the whole JSON sits in values[3]
                    // and everything after it is rejoined as Tag. Example: "1,2,3,~[...]," has
                    // five values, so Tag becomes empty.
                    point._ExportsAsJson = values[3].Substring(1).Replace("%2C", ",");
                    point.Tag = string.Join(",", values, 4, values.Length - 4);
                }
                // Otherwise, it is an old tag, SweptPath Tag, etc.
                else if (values.Length > 3)
                {
                    // The fields after Z are rejoined, so a Tag containing commas survives:
                    // "1,2,3,A,B" gives Tag "A,B". A ~ field with nothing after it gives only four
                    // values and lands here as part of Tag.
                    point.Tag = string.Join(",", values, 3, values.Length - 3);
                }
            }

            return pointList;
        }

        public static Point3D ToMedia3D(this XYZPoint point) => (Point3D)point;

        /// <summary>
        /// A null sequence returns null, not an empty list; each point converts through
        /// Point&lt;T&gt;.ToPoint.
        /// </summary>
        public static List<Point> To2dPoints<T>(this IEnumerable<XYZPoint<T>> points) where T : struct, IComparable
        {
            return points?.Select(p => p.ToPoint()).ToList();
        }

        public static IList<Point3D> To3dPoints(this IEnumerable<XYZPoint<double>> points)
        {
            return points?.Select(p => p.ToPoint3D()).ToList();
        }

        public static IEnumerable<XYZPoint> ToXYZPoints(this IEnumerable<XYZPoint<double>> points)
        {
            // Evaluation is deferred, so each enumeration builds new XYZPoint objects. Z is
            // assigned before HasZ, so the source's HasZ is kept; Tag and Exports are shared with
            // the source.
            return points?.Select(p => new XYZPoint
            {
                X = p.X, Y = p.Y, Z = p.Z, Tag = p.Tag, HasZ = p.HasZ, Exports = p.Exports
            });
        }

        /// <summary>
        /// Copies the same way as ToXYZPoints, into any XYZPoint&lt;double&gt; subtype; the next
        /// overload goes the other way, from XYZPoint&lt;double&gt; into XYZPoint subtypes.
        /// </summary>
        public static IEnumerable<T> Cast<T>(this IEnumerable<XYZPoint> points) where T : XYZPoint<double>, new()
        {
            return points?.Select(p => new T
            {
                X = p.X, Y = p.Y, Z = p.Z, Tag = p.Tag, HasZ = p.HasZ, Exports = p.Exports
            });
        }

        public static IEnumerable<T> Cast<T>(this IEnumerable<XYZPoint<double>> points) where T : XYZPoint, new()
        {
            return points?.Select(p => new T
            {
                X = p.X, Y = p.Y, Z = p.Z, Tag = p.Tag, HasZ = p.HasZ, Exports = p.Exports
            });
        }
        #endregion Enumerables
    }

    [Obsolete("Use Point<int> instead")]
    public struct Int32Point
    {
        public int X;
        public int Y;

        public Int32Point(int x, int y)
        {
            X = x;
            Y = y;
        }

        public static implicit operator Point<int>(Int32Point point)
        {
            return new Point<int>(point.X, point.Y);
        }

        /// <summary>
        /// Copies X and Y out of the Point&lt;int&gt;; a null Point&lt;int&gt; throws
        /// NullReferenceException.
        /// </summary>
        public static implicit operator Int32Point(Point<int> point)
        {
            return new Int32Point(point.X, point.Y);
        }
    }
}
