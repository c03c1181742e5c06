/*
 * Holds all terrace sets of a map, the stop lines, and the selected elevation raster. Choosing a
 * raster makes every set recompute whether it runs uphill. TraceTerraces walks the sets and their
 * terraces in list order and passes one shared list of traced lines, so the order of sets and
 * terraces decides which terrace stops against which. Clone makes a deep copy by XML round-trip,
 * so only serialized members carry over.
 */
using CommonLib.HelperCode;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Xml.Serialization;

namespace MapLib
{
    public class TerraceCollection: NotifyPropertyChanged, ICloneable
    {
        private ObservableCollection<TerraceSet> _terraceSets = new ObservableCollection<TerraceSet>();
        private ObservableCollection<ObservableCollection<Point>> _stopLines = new ObservableCollection<ObservableCollection<Point>>();


        public ObservableCollection<TerraceSet> TerraceSets
        {
            get
            {
                return _terraceSets;
            }
            set
            {
                this.setValue(ref this._terraceSets, value);
            }
        }

        public ObservableCollection<ObservableCollection<Point>> StopLines {
            get => _stopLines;
            set => this.setValue(ref this._stopLines, value); }
        
        
        RasterStoreFast _selectedSurfaceRasterStore;

        [XmlIgnore]
        public RasterStoreFast SelectedSurfaceRasterStore
        {
            get => _selectedSurfaceRasterStore;
            set
            {
                // Assigning the same raster again does nothing. Assigning null clears it without a
                // refresh, so each set keeps its last IsUphill.
                if (_selectedSurfaceRasterStore != value)
                {
                    _selectedSurfaceRasterStore = value;
                    if (value != null)
                    {
                        this.RefreshPrevailingSlopeAndIsUphill();
                    }
                }
            }
        }

        internal void RefreshPrevailingSlopeAndIsUphill()
        {
            foreach (var terrace in this.TerraceSets)
            {
                terrace.RefreshPrevailingSlopeAndIsUphill(this.SelectedSurfaceRasterStore);
            }
        }

        /// <summary>
        /// Traces every terrace of every set on the selected surface, set by set; each stops where it meets one traced before it.
        /// Without a surface each gets an empty path.
        /// </summary>
        public void TraceTerraces()
        {
            var traced = new List<IList<Point>>();
            foreach (var set in this.TerraceSets)
            {
                foreach (var terrace in set.Terraces)
                {
                    TerraceTracer.Trace(set, terrace, SelectedSurfaceRasterStore, StopLines, traced);
                }
            }
        }

        /// <summary>
        /// The XML round-trip drops XmlIgnore members such as the selected raster and the cached 2D
        /// paths. Get-only properties like TerraceSet.UniqueId are not written, so the copy's sets
        /// get new ids.
        /// </summary>
        public object Clone()
        {
            XmlSerializer serializer;
            serializer = new XmlSerializer(typeof(TerraceCollection));

            using (MemoryStream memoryStream = new MemoryStream())
            {
                serializer.Serialize(memoryStream, this);
                // The stream must be rewound, or deserialization would start reading at the end of
                // the written data.
                memoryStream.Seek(0, SeekOrigin.Begin);

                return (TerraceCollection)serializer.Deserialize(memoryStream);
            }
        }

        /// <summary>
        /// None, BeyondABLine and any value not listed all show "-". The other reasons get labels
        /// translated through NGettext.
        /// </summary>
        public static string StopReasonToAbbrev(ContourStopReason stopReason)
        {
            switch (stopReason)
            {
                case ContourStopReason.None:
                    return "-";
                case ContourStopReason.ReachedEdge:
                    return NGettext.Wpf.Translation._("Edge");
                case ContourStopReason.SurfaceTooFlat:
                    return NGettext.Wpf.Translation._("Flat");
                case ContourStopReason.SelfIntersection:
                    return NGettext.Wpf.Translation._("Loop");
                case ContourStopReason.StopLine:
                    return NGettext.Wpf.Translation._("Line");
                case ContourStopReason.Intersection:
                    return NGettext.Wpf.Translation._("Hit");
                case ContourStopReason.BeyondABLine:
                    return "-";
                default:
                    return "-";
            }
        }
    }
}
