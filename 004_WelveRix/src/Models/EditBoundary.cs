/*
 * Keeps a boundary being edited next to an untouched original, and builds an offset copy of the
 * original at a set distance. ScaleBoundary turns the original's points into integer points at a
 * hundredfold scale. It offsets them with mitered joins and turns the first resulting polygon back
 * into a closed line. The Boundary setter moves the collection-change subscription from the old
 * line to the new one, and Dispose removes it.
 */
using CommonLib;
using CommonLib.HelperCode;
using WelveRix.Models;
using MapLib;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;

namespace WelveRix.Models
{
    public class EditBoundary : NotifyPropertyChanged
    {
        double _sacleDistance = 0;
        BoundaryLine _boundary = new BoundaryLine();
        BoundaryLine _boundaryOriginal = new BoundaryLine();

        public EditBoundary()
        {

        }

        #region Public Properties

        public BoundaryLine Boundary { 
            get 
            {
                return _boundary;
            }
            set 
            {
                // Unsubscribing before the swap stops the replaced line from still calling this
                // object's handler.
                if (_boundary != null)
                    _boundary.Points.CollectionChanged -= pointsCollectionChanged;

                setValue(ref _boundary, value, nameof(Boundary));

                if (_boundary != null)
                {
                    _boundary.Points.CollectionChanged += pointsCollectionChanged;
                    // Runs the handler once, with null sender and args, for the points already in
                    // the new line.
                    pointsCollectionChanged(null, null);
                }
            } 
        }
        public BoundaryLine BoundaryOriginal
        {
            get
            {
                return _boundaryOriginal;
            }
            set
            {
                setValue(ref _boundaryOriginal, value, nameof(BoundaryOriginal));
            }
        }

        #endregion

        void pointsCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
        }

        public BoundaryLine ScaleBoundary()
        {
            // Offsets BoundaryOriginal, not Boundary, and does not store the result.
            return ScaleBoundary(BoundaryOriginal, ScaleDistance);
        }

        public BoundaryLine ScaleBoundary(BoundaryLine boundary, double amount)
        {
            double scaleFactor = 100;// meters to centimeters, the offset math works on integer points
            if (boundary != null)
            {
                {
                    var returnList = boundary.Points.ToList();
                    // The cast truncates, so (1.239, 2.5) becomes (123, 250) and detail below a
                    // centimetre is lost.
                    var fixedOuter = returnList.Select(p => new IntBoundaryPoint((long)(p.X * scaleFactor), (long)(p.Y * scaleFactor))).ToList();
                    List<List<IntBoundaryPoint>> edited = new List<List<IntBoundaryPoint>>()
                    {
                        fixedOuter,
                    };


                    // The distance is scaled the same way, so an amount of 0.5 becomes 50; only
                    // the first polygon returned is used below.
                    var clipNode = EditBoundaryMath.OffsetPolygons(edited, scaleFactor * amount, JoinBoundaryType.Miter).ToList();

                    // If the offset yields no polygon, the same input instance comes back
                    // unchanged.
                    if (clipNode.Count == 0)
                        return boundary;

                    boundary = new BoundaryLine();
                    boundary.Points.Clear();
                    boundary.Points.AddAll(clipNode[0].Select(p => new XYZPoint(p.X / scaleFactor, p.Y / scaleFactor, 0)));
                    // Repeats the first point to close the ring, and every point gets Z = 0.
                    boundary.Points.Add(boundary.Points[0]);
                }


              
            }

            // A null boundary is returned as null.
            return boundary;
        }

        public double ScaleDistance
        {
            get
            {
                return _sacleDistance;
            }
            set
            {
                setValue(ref _sacleDistance, value, nameof(ScaleDistance));
            }
        }




        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);

            if (_boundary != null)
                _boundary.Points.CollectionChanged -= pointsCollectionChanged;

        }


    }
}
