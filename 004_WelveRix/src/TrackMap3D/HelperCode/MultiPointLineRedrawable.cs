/*
 * A line the user lays on the map point by point (the A-B profile path). UTMPoints holds its
 * vertices in map units; Changed fires whenever they change so the map and the profile redraw.
 */
using System;
using System.Collections.ObjectModel;
using System.Windows;

namespace TrackMap3D.HelperCode
{
    public class MultiPointLineRedrawable
    {
        public MultiPointLineRedrawable()
        {
            UTMPoints.CollectionChanged += (s, e) => Changed?.Invoke(this, EventArgs.Empty);
        }

        public ObservableCollection<Point> UTMPoints { get; } = new ObservableCollection<Point>();

        public event EventHandler Changed;
    }
}
