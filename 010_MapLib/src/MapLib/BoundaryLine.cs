/*
 * Holds a named, selectable boundary polyline of 3D points. It can copy itself point by point,
 * reverse its point order, and export itself as a closed linework path labelled with its name.
 */
using CommonLib.HelperCode;
using Newtonsoft.Json;
using Shapes2DHelper;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Media.Media3D;

namespace MapLib
{
    [Serializable]
    public class BoundaryLine : NotifyPropertyChanged, IExportToLinework
    {
        private bool _isSelected;
        private ObservableCollection<XYZPoint> _points;
        private string _name;

        public BoundaryLine()
        { }

        /// <summary>
        /// The copy constructor rebuilds each point from its Point3D and carries Tag and Exports
        /// over. IsSelected is not copied, so a copy starts unselected.
        /// </summary>
        public BoundaryLine(BoundaryLine copyFrom)
            : this()
        {
            if (copyFrom is BoundaryLine)
            {
                Name = copyFrom.Name;
                if (copyFrom.Points != null)
                {
                    Points = copyFrom.Points
                        .Select(p => new XYZPoint(p.ToPoint3D()) { Tag = p.Tag, Exports = p.Exports })
                        .ToObservable();
                }
            }
        }

        public bool IsSelected { get => _isSelected; set => setValue(ref _isSelected, value); }

        /// <summary>
        /// The points are left out of Newtonsoft JSON output.
        /// </summary>
        [JsonIgnore]
        public ObservableCollection<XYZPoint> Points
        {
            // Reading Points when no collection is set creates an empty one and stores it through
            // the setter. Callers therefore get a collection rather than null.
            get => _points ?? (Points = new ObservableCollection<XYZPoint>());
            set => setValue(ref _points, value);
        }

        public string Name { get => _name; set => setValue(ref _name, value); }



        public void ReversePoints()
        {
            if (Points == null)
                return;

            // This assigns a new collection in reversed order instead of reordering the current
            // one. Code still holding the old instance keeps the old order.
            Points = Points.Reverse().ToObservable();

        }

        public override string ToString()
        {
            return Name;
        }

        public static ObservableCollection<BoundaryLine> CloneList(IEnumerable<BoundaryLine> source)
        {
            if (source is null)
                return null;

            return source.Select(sourceBoundaryLine => new BoundaryLine(sourceBoundaryLine)).ToObservable();
        }

        public IEnumerable<LineworkPath> ExportAsLinework()
        {
            // Points are copied into a plain list, so closing the ring below does not add a point
            // to Points itself.
            var lw = new LineworkPath { Label = "Boundary: " + Name, Path = Points.Select(p => new XYZPoint<double>(p.X, p.Y, p.Z)).ToList() };
            // The path is closed by appending its first point, but only when the count check
            // passes and the first point differs from the last. An already-closed ring is not
            // doubled.
            if (lw.Path.CountIsGreaterOrEqualTo(2) && lw.Path.First() != lw.Path.Last())
                lw.Path.Add(lw.Path.First());

            yield return lw;
        }
    }
}
