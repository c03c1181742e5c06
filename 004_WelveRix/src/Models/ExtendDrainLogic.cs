/*
 * Computes and applies a one-point extension at either end of a drain line. Assigning Drain
 * subscribes to its point collection. Each change there, and each switch of IsPointA, re-reads the
 * chosen end point, the outward direction and a suggested elevation from the last segment. Height
 * and Elevation are two views of one value relative to that end point. ExtendDrain places a point
 * Distance away along Angle and adds it at the chosen end.
 */
using CommonLib.HelperCode;
using MapLib;
using NGettext.Wpf;
using System.Collections.Specialized;
using System.Linq;
using System.Windows;
using System.Windows.Media.Media3D;
using Vector = System.Windows.Vector;

namespace WelveRix.Models
{
    public class ExtendDrainLogic : NotifyPropertyChanged
    {

        private double _height;
        private double _distance;
        private XYZPoint _point;
        private double _elevation;
        private double _angle;
        private DrainLine _drain;
        private bool _isPointA = true;
        private bool _isEditingHeight = true;

        public ExtendDrainLogic()
        {
            Distance = 10;
        }

        public DrainLine Drain
        {
            get => _drain;
            set
            {
                // The handler moves from the old point collection to the new one and runs at once,
                // so Point, Angle and Elevation match the new drain.
                if (_drain != null)
                {
                    _drain.Points.CollectionChanged -= pointsCollectionChanged;
                }

                setValue(ref _drain, value);

                if (_drain != null)
                {
                    _drain.Points.CollectionChanged += pointsCollectionChanged;
                    pointsCollectionChanged(null, null);
                }
            }
        }

        private void pointsCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (Drain is null)
            {
                return;
            }
            if (!Drain.RealPoints.Any())
            {
                return;
            }

            Vector3D vector;
            // The vector runs from the neighbouring point to the end point, so it points outward.
            // Angle is its direction measured against +Y and normalized to 0–360.
            if (IsPointA)
            {
                Point = Drain.RealPoints.FirstOrDefault();
                vector = Point - Drain.RealPoints.Skip(1).FirstOrDefault();
            }
            else
            {
                var ps = Drain.RealPoints.ToList();
                Point = ps[ps.Count - 1];
                vector = Point - ps[ps.Count - 2];
            }

            Angle = Vector.AngleBetween(vector.To2D(), new Vector(0, 1));
            vector /= vector.Length;
            // Continues the end segment's 3D slope by Distance, and setting Elevation also updates
            // Height. Example: end (0,0,10), neighbour (0,10,12), Distance 10 gives vector
            // (0,-10,-2) with unit Z ≈ -0.196, so Elevation ≈ 8.04 and Height ≈ -1.96.
            Elevation = (Point.ToPoint3D() + vector * Distance).Z;
        }

        public XYZPoint Point { get => _point; private set => setValue(ref _point, value); }

        public bool IsPointA { get => _isPointA; set { setValue(ref _isPointA, value); pointsCollectionChanged(null, null); } }


        public bool IsEditingHeight { get => _isEditingHeight; set => setValue(ref _isEditingHeight, value); }

        public double Distance { get => _distance; set => setValue(ref _distance, value); }

        public double Angle { get => _angle; set => setValue(ref _angle, AngleCalcs.NormalizeAngle0To360(value)); }

        public double Height
        {
            get => _height;
            set
            {
                // Height and Elevation each write the other's field directly, so they stay in step
                // without calling each other's setters. With no Point, the partner value becomes
                // 0.
                setValue(ref _height, value);
                setValue(ref _elevation, Point != null ? Point.Z + Height : 0);
            }
        }

        public double Elevation
        {
            get => _elevation;
            set
            {
                setValue(ref _elevation, value);
                setValue(ref _height, Point != null ? Elevation - Point.Z : 0);
            }
        }

        public XYZPoint ExtendDrain()
        {
            // A non-positive distance, or a missing drain or end point, gives null after a
            // non-blocking message. Failures while showing the message are ignored.
            if (Distance <= 0)
            {
                try
                {
                    MessageBoxHelper.ShowNonblocking(Translation._("Unable to extend a drain when the distance is zero."), "", MessageBoxButton.OK);
                }
                catch
                {

                }
                return null;
            }

            if (Drain is null || Point is null)
            {
                try
                {
                    MessageBoxHelper.ShowNonblocking(Translation._("No drain is selected."), "", MessageBoxButton.OK);
                }
                catch
                {

                }
                return null;
            }

            // The forward step and the rise are rotated by Angle in the plane and then added to
            // the end point.
            var vector = new Vector3D(0, Distance, Height).RotateIn2d(Angle);

            var xyz = new XYZPoint(Point.ToPoint3D() + vector);
            // Adding the point changes the collection, which re-runs the handler, so Point then
            // refers to the new end.
            if (IsPointA)
            {
                Drain.Points.Insert(0, xyz);
            }
            else
            {
                Drain.Points.Add(xyz);
            }
            return xyz;
        }

    }
}
