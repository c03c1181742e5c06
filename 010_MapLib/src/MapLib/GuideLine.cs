/*
 * Holds a named, numbered guide line with a selection flag and an observable list of XYZPoint
 * items, raising change notifications through the inherited setValue and onPropertyChanged
 * helpers. The copy constructor and CloneList build copies with new point objects. ReversePoints
 * swaps in a reversed list, and the Points setter moves the collection-changed subscription to
 * each new list.
 */
using CommonLib;
using CommonLib.HelperCode;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Collections.ObjectModel;
using System.Collections.Specialized;

namespace MapLib
{
    [Serializable]
    public class GuideLine : NotifyPropertyChanged
    {
        private String _name;
        private string _news;
        private int _no;
        private Boolean _isSelected;
        private ObservableCollection<XYZPoint> _points;

        public GuideLine()
        {
        }
        /// <summary>
        /// Copies the scalar properties, then rebuilds each point from its Point3D form, so the
        /// copy holds new XYZPoint objects while Tag and Exports are assigned from the source
        /// point. A null source leaves a default guide line.
        /// </summary>
        public GuideLine(GuideLine copyFrom) : this()
        {
            if (copyFrom != null)
            {
                Name = copyFrom.Name;
                News = copyFrom.News;
                No = copyFrom.No;
                IsSelected = copyFrom.IsSelected;
                if (copyFrom.Points != null)
                {
                    Points = copyFrom.Points.Select(p =>
                    {
                        var n = new XYZPoint(p.ToPoint3D());
                        n.Tag = p.Tag;
                        n.Exports = p.Exports;
                        return n;
                    }).ToObservable();
                }
            }
        }
        public String Name
        {
            get { return _name; }
            set { setValue(ref _name, value); }
        }
        public string News
        {
            get { return _news; }
            set { setValue(ref _news, value); }
        }

        public int No
        {
            get => _no; set => setValue(ref _no, value);
        }
        public Boolean IsSelected
        {
            get { return _isSelected; }
            set { setValue(ref _isSelected, value); }
        }

        /// <summary>
        /// Newtonsoft.Json skips this property, so points are not written to or read from JSON
        /// through it.
        /// </summary>
        [JsonIgnore]
        public ObservableCollection<XYZPoint> Points
        {
            get
            {
                // Creating the empty list through the setter rather than the field attaches the
                // change handler to it.
                return _points ?? (Points = new ObservableCollection<XYZPoint>());
            }
            set
            {
                // Unsubscribing first keeps the handler off a list this guide line no longer
                // holds.
                if (_points != null)
                {
                    _points.CollectionChanged -= pointsCollectionChanged;
                }
                setValue(ref _points, value);
                _points.CollectionChanged += pointsCollectionChanged;
                onPropertyChanged("Points");
            }
        }

        private void pointsCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
        }

        public static ObservableCollection<GuideLine> CloneList(IEnumerable<GuideLine> source)
        {
            if (source == null)
            {
                return null;
            }
            // Select is deferred, so each guide line is cloned only when ToObservable enumerates
            // the sequence.
            var clone = source.Select(sourceGuideLine => new GuideLine(sourceGuideLine));
            if (clone == null)
            {
                return null;
            }
            return clone.ToObservable();
        }


        public void ReversePoints()
        {
            if (Points == null)
            {
                return;
            }
            // Assigns a new collection instead of reordering in place, so a list A,B,C becomes a
            // new list C,B,A and the setter moves the handler to it.
            Points = Points.Reverse().ToObservable();
        }

        public override string ToString()
        {
            return Name;
        }

        public void TriggerPropertyChanged(string propertyName)
        {
            onPropertyChanged(propertyName);
        }
    }
}
