/*
 * Describes one set of terraces starting along a shared start line: the terraces ordered by start
 * distance, sampling and slope settings, the default direction, and whether the set runs uphill.
 * AddTerraceDistance adds a terrace at the current TerraceDistanceFromA, proposes the next
 * distance from the spacing already used, and re-sorts the list. RefreshPrevailingSlopeAndIsUphill
 * samples a raster along the start line to decide IsUphill, and ExportAsLinework passes that value
 * to each terrace's GetPath to orient the exported lines.
 */
using CommonLib.HelperCode;
using System.Xml.Serialization;
using NGettext;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;

namespace MapLib
{
    public class TerraceSet : NotifyPropertyChangedRecursive, IExportToLinework
    {
        /// <summary>
        /// Each instance gets a fresh GUID, including instances created by XML deserialization,
        /// because a get-only property is not serialized.
        /// </summary>
        public string UniqueId { get; } = Guid.NewGuid().ToString();
        private ObservableCollection<Terrace> _terraces = new ObservableCollection<Terrace>();

        public TerraceSet()
        {
        }

        /// <summary>
        /// Any change in the terrace list is reported as a change of Terraces. The handler is
        /// attached to the re-sorted list in AddTerraceDistance.
        /// </summary>
        void terraces_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            this.onPropertyChanged("Terraces");
        }

        public TerraceSet(string name, ObservableCollection<Point> startLine)
            :this()
        {
            this.Name = name;
            this.StartLine = startLine;
        }
      


        public string Name { get; set; }

        private ObservableCollection<Point> _startLine;

        public ObservableCollection<Point> StartLine
        {
            get
            {
                return _startLine;
            }
            set
            {
                this.setValue(ref this._startLine, value);
            }
        }

        private bool _horizontalStartingSteps;

        public bool HorizontalStartingSteps
        {
            get
            {
                return _horizontalStartingSteps;
            }
            set
            {
                // Switching mode also notifies TerraceDistanceFromA, because its getter then reads
                // the other backing field.
                this.setValue(ref _horizontalStartingSteps, value, nameof(HorizontalStartingSteps), nameof(Terraces), nameof(TerraceDistanceFromA));
            }
        }
        private double _terraceDistanceFromAHorizontal;
        private double _terraceDistanceFromAVertical;

        public double TerraceDistanceFromA
        {
            get
            {
                // Each step mode remembers its own distance, so switching modes and back restores
                // the earlier value.
                return HorizontalStartingSteps ? _terraceDistanceFromAHorizontal : _terraceDistanceFromAVertical;
            }
            set
            {
                if (HorizontalStartingSteps)
                {
                    this.setValue(ref this._terraceDistanceFromAHorizontal, value);
                }
                else
                {
                    this.setValue(ref this._terraceDistanceFromAVertical, value);
                }
            }
        }

        public ObservableCollection<Terrace> Terraces
        {
            get
            {
                return _terraces;
            }
            set
            {
                this.setValue(ref this._terraces, value);
            }
        }

        private double _sampleDistance = 10;

        public double SampleDistance
        {
            get
            {
                return _sampleDistance;
            }
            set
            {
                this.setValue(ref this._sampleDistance, value);
            }
        }
        private double _slopePercent = 0.2;

        public double SlopePercent
        {
            get
            {
                return _slopePercent;
            }
            set
            {
                this.setValue(ref this._slopePercent, value);
            }
        }

        [XmlIgnore]
        public double SlopeRatio
        {
            get
            {
                // The ratio is only a view of SlopePercent. Setting it stores a percent, so only
                // SlopePercent is serialized.
                return UnitConversions.Percent2Ratio(SlopePercent, 4);
            }
            set
            {
                SlopePercent = UnitConversions.Ratio2Percent(value);
            }
        }

        private Terrace _selectedTerraceSpec;
        [XmlIgnore]
        public Terrace SelectedTerrace
        {
            get
            {
                // This defaults lazily to the first terrace. With an empty list the result is null
                // and is not cached, so the next read tries again.
                return _selectedTerraceSpec ?? (SelectedTerrace = Terraces?.FirstOrDefault());
            }
            set
            {
                this.setValue(ref this._selectedTerraceSpec, value);
            }
        }

        private double _kernelWidth = 10;

        public double KernelWidth
        {
            get
            {
                return _kernelWidth;
            }
            set
            {
                this.setValue(ref this._kernelWidth, value);
            }
        }

        private bool _reverseGrade;

        private CommonLib.HelperCode.Handedness _initialTerraceDirection = Handedness.LEFT;

        public CommonLib.HelperCode.Handedness InitialTerraceDirection
        {
            get
            {
                return _initialTerraceDirection;
            }
            set
            {
                // Setting the default overwrites Direction on every existing terrace, replacing
                // any per-terrace choice.
                foreach(var terrace in this.Terraces)
                {
                    terrace.Direction = value;
                }

                this.setValue(ref this._initialTerraceDirection, value);
            }
        }

        public bool ReverseRightGrade
        {
            get
            {
                return _reverseGrade;
            }
            set
            {
                this.setValue(ref this._reverseGrade, value);
            }
        }

        private bool _isUphill = true;

        public bool IsUphill { get => _isUphill; 
            set => this.setValue(ref _isUphill, value); }

        public void AddTerraceDistance()
        {
            // With fewer than two start-line points, the distance is forced to 0. A second add
            // then hits the duplicate check.
            if (this.StartLine.Count < 2)
            {
                TerraceDistanceFromA = 0;
            }

            // Duplicates are detected by exact equality of start distances.
            if (Terraces.Any(Terrace => Terrace.StartDistance == TerraceDistanceFromA))
            {
                System.Windows.MessageBox.Show(NGettext.Wpf.Translation._("You already have a Terrace starting at that distance!"));
            }
            else
            {
                Terraces.Add(new Terrace(this.TerraceDistanceFromA, this.InitialTerraceDirection));
                // The next proposal is computed after the add, so it already accounts for the new
                // terrace.
                TerraceDistanceFromA = this.getNextTerraceDistance();
            }
            // The handler is moved from the old list to the sorted copy so it stays attached to
            // exactly one list. The replacement goes through the Terraces setter.
            Terraces.CollectionChanged -= terraces_CollectionChanged;
            Terraces = new ObservableCollection<Terrace>
                (Terraces.OrderBy(c => c.StartDistance).ToList());
            Terraces.CollectionChanged += terraces_CollectionChanged;
        }

        /// <summary>
        /// With no terraces, the proposal is 50 in horizontal mode or 2 in vertical mode. One
        /// terrace at 5 gives 10, and one at 0 gives the default. Terraces at 2 and 4, in any
        /// order, give 4 + (4 - 2) = 6.
        /// </summary>
        public double getNextTerraceDistance()
        {
            double distance = this.HorizontalStartingSteps ? 50 : 2;
            if (Terraces.Count > 1)
            {
                var sorted = Terraces.OrderBy(t => t.StartDistance).ToList();
                var lastDistance = sorted[sorted.Count - 1].StartDistance;
                var prevDistance = sorted[sorted.Count - 2].StartDistance;
                distance = lastDistance + (lastDistance - prevDistance);
            }
            else if (Terraces.Count == 1 && Terraces[0].StartDistance > 0)
            {
                distance = 2 * Terraces[0].StartDistance;
            }

            return distance;
        }


        public void RefreshPrevailingSlopeAndIsUphill(RasterStoreFast selectedSurfaceRaster)
        {
            // Without a raster or any start-line point, IsUphill is left unchanged.
            if (selectedSurfaceRaster == null || StartLine?.Any() != true) { return; }

            // try endpoints first
            var line = this.StartLine;
            Point start = StartLine[0];
            Point end = StartLine[StartLine.Count - 1];
            var startElevation = selectedSurfaceRaster.GetElevation(start);
            var endElevation = selectedSurfaceRaster.GetElevation(end);
            // When both endpoints have elevations they are compared directly. A zero-length line
            // leaves IsUphill unchanged.
            if (startElevation != null && endElevation != null)
            {
                updatePrevailingSlopeFrom(startElevation.Value, endElevation.Value, PolyLineUtils.Length(line));
                return;
            }

            // go for both ends to obtain 2 preliminary points
            Point? firstPointWithRealEle = null;
            double elev1 = 0;
            double length = PolyLineUtils.Length(line);
            // The step is the line length divided by max(20, twice the point count); for example,
            // a 100 m line with 5 points is sampled every 5 m. The forward scan stops at the first
            // sample that has an elevation.
            int pointCount = Math.Max(20, line.Count*2);
            double pointMaxIncrement_m = length / pointCount;
            double dist = 0;
            while (dist < length)
            {
                var point = PolyLineUtils.PointAtDistanceAlongLine(line, dist);
                var elev = selectedSurfaceRaster.GetElevation(point);
                if (elev != null)
                {
                    firstPointWithRealEle = point;
                    elev1 = elev.Value;
                    break;
                }
                dist += pointMaxIncrement_m;
            }


            double distFromEnd = length;
            Point? lastPointWithRealEle = null;
            double elev2 = 0;
            // The backward scan stops before passing the forward hit. If the forward scan found
            // nothing, dist is at least the length and this loop does not run.
            while (distFromEnd > dist)
            {
                var point = PolyLineUtils.PointAtDistanceAlongLine(line, distFromEnd);
                var elev = selectedSurfaceRaster.GetElevation(point);
                if (elev != null)
                {
                    lastPointWithRealEle = point;
                    elev2 = elev.Value;
                    break;
                }
                distFromEnd -= pointMaxIncrement_m;
            }

            // Elevations are compared only when both scans found values at distinct positions.
            // Otherwise the distance is passed as 0 and IsUphill is kept.
            if (firstPointWithRealEle != null && lastPointWithRealEle != null && dist < distFromEnd)
            {
                updatePrevailingSlopeFrom(elev1, elev2, distFromEnd - dist);
            }
            else
            {
                updatePrevailingSlopeFrom(elev1, elev2, 0);
            }


            void updatePrevailingSlopeFrom(double startElev, double endElev, double distance)
            {
                if ( distance > 0)
                {
                    // Uphill requires the end to be strictly higher, so equal elevations set
                    // IsUphill to false.
                    this.IsUphill = endElev > startElev;
                }
            }
        }

        public IEnumerable<LineworkPath> ExportAsLinework()
        {
            // Only terraces with at least one traced side are exported, each oriented by the set's
            // IsUphill.
            foreach (var terrace in this.Terraces.Where(t => t.HasLeftResults || t.HasRightResults))
            {
                yield return new LineworkPath(terrace.GetPath(this.IsUphill), null);
            }
        }
    }
}
