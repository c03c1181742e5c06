/*
 * Models a drain as a 3D polyline plus the settings for several ways of designing its elevation
 * profile, and applies that profile to raster cells. Points holds the densified vertices. Every
 * assignment or in-place edit of Points re-derives the simplified RealPoints, and a 2D tree over
 * Points answers nearest-vertex queries and is rebuilt when its size no longer matches.
 * RecalculateDrainProfileFromSettings densifies Points to half a raster cell and samples the
 * design raster into chainage/elevation pairs through GetPointsAsChainage. It then stores the
 * output of the chosen method in DrainProfile, one pair per vertex. getAffectedPixels marks the
 * cells a drain can reach, and GetVectorValue gives each such cell its new elevation from
 * DrainProfile, the bottom width and the batter slopes.
 */
using CommonLib.HelperCode;
using Newtonsoft.Json;
using NGettext.Wpf;
using OptimisationHelpers;
using Point = System.Windows.Point;
using Rectangle = System.Windows.Shapes.Rectangle;
using Shapes2DHelper;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Media3D;
using System.Windows.Shapes;
using System.Xml.Serialization;
using CommonLib;
using ClipperLib;
using LpSolver;
using TwoDTree.Double;

namespace MapLib
{
    [Serializable()]
    public class DrainLine : NotifyPropertyChanged, ICacheable, IExportToLinework
    {
        public static Color DefaultDrainColour = Colors.DarkBlue;
        public static Color RawAutoDrainColour = Colors.LightSteelBlue;

        public DrainLine()
        {
            // Runs first on every construction path, including the copy constructor through
            // this(), so any value assigned afterwards overrides what the cache restore left.
            CacheUtil.RestoreFromCache(this);
        }

        public DrainLine(DrainLine copyFrom)
            : this()
        {
            // Copies only the name, the vertices, the four type markers and the AutoDrainLink;
            // every design setting keeps the value the parameterless constructor left. A null
            // copyFrom yields that bare instance.
            if (copyFrom != null)
            {
                Name = copyFrom.Name;
                if (copyFrom.Points != null)
                {
                    // Each vertex is rebuilt from its 3D position with only Tag and Exports
                    // carried over, giving the copy its own XYZPoint objects; assigning Points
                    // here also derives RealPoints and hooks the change handler.
                    this.Points = copyFrom.Points.Select(p =>
                    {
                        var withoutTags = new XYZPoint(p.ToPoint3D());
                        withoutTags.Tag = p.Tag;
                        withoutTags.Exports = p.Exports;
                        return withoutTags;
                    }).ToObservable();
                }
                // Assigned through the setter, so the copy reports IsAutodrain exactly when the
                // source does.
                AutoDrainLink = copyFrom.AutoDrainLink;
                IsPatternDrain = copyFrom.IsPatternDrain;
                IsManualDrain = copyFrom.IsManualDrain;
                IsTerraceDrain = copyFrom.IsTerraceDrain;
            }
        }

        string _name;
        public string Name
        {
            get { return _name; }
            set { setValue(ref _name, value); }
        }

        private bool _isRoad;
        /// <summary>
        /// The BatterAngleDegrees notification fires only when setValue reports a real change.
        /// IsRoad is also what RecalculateDrainProfileFromSettings passes to CalculateBestFitDrain
        /// as preferFill.
        /// </summary>
        [Cache(false)]
        public bool IsRoad { get { return _isRoad; } set { if (setValue(ref _isRoad, value)) onPropertyChanged("BatterAngleDegrees"); } }

        /// <summary>
        /// Yields a single path built from the simplified RealPoints rather than the densified
        /// Points, tagged with this drain so the exported linework can be traced back to it.
        /// </summary>
        public IEnumerable<LineworkPath> ExportAsLinework()
        {
            yield return new LineworkPath(this.RealPoints, this.Name) { Tag = this };
        }

        double _multiFitCutFillRatio;
        /// <summary>
        /// Passed unchanged as the cut/fill ratio to CalculateMultiFitDrain during recalculation,
        /// and copied by CopySettingsFrom for multi fit drains.
        /// </summary>
        [Cache(1.0)]
        public double MultiFitCutFillRatio
        {
            get { return _multiFitCutFillRatio; }
            set
            {
                setValue(ref _multiFitCutFillRatio, value);
            }
        }

        bool _isOkayForMultiFit;
        /// <summary>
        /// Overwritten after every multi fit run with the solver's success flag. When it is false
        /// the earlier DrainProfile is left in place, so this flag is the sign that the profile was
        /// not refreshed.
        /// </summary>
        [Cache(true)]
        public bool DidMultiFitSucceed
        {
            get { return _isOkayForMultiFit; }
            set { setValue(ref _isOkayForMultiFit, value); }
        }

        /// <summary>
        /// A zero percentage is reported as NaN rather than 0 degrees, meaning no batter;
        /// GetVectorValue treats a zero percentage the same way. Derived, so it is not serialized.
        /// </summary>
        [XmlIgnore, JsonIgnore()]
        public double BatterAngleDegrees
        {
            get
            {
                if (BatterAnglePercentage != 0)
                {
                    return UnitConversions.Percent2Deg(BatterAnglePercentage);
                }
                return double.NaN;
            }
        }

        double _batterAnglePercentage;
        /// <summary>
        /// Positive values rise away from the drain and negative values fall, as used in
        /// GetVectorValue. While batters are symmetric the setter also notifies the right-hand
        /// values, because RightBatterAnglePercentage then mirrors this one.
        /// </summary>
        [Cache(5)]
        public double BatterAnglePercentage
        {
            get { return _batterAnglePercentage; }
            set { setValue(ref _batterAnglePercentage, value); onPropertyChanged("BatterAngleDegrees"); if (!AsymmetricBatters) onPropertyChanged("RightBatterAnglePercentage", "RightBatterAngleDegrees"); }
        }

        bool _batterAngleUse;
        /// <summary>
        /// Master switch for both sides. When false, GetVectorValue ignores the batter percentages
        /// and getAffectedPixels leaves out the 100-unit batter margin from its buffer.
        /// </summary>
        [Cache(false)]
        public bool BatterAngleUse { get { return _batterAngleUse; } set { setValue(ref _batterAngleUse, value); } }

        /// <summary>
        /// If true then Drain Batter Slope area will be drawn regardless of
        /// if it's above or below the profile. Otherwise it will be dranw
        /// if and only if it will increase the Design profile.
        /// </summary>
        bool _forceBatters;
        /// <summary>
        /// In GetVectorValue, when this is false a rising batter is kept only where it is not above
        /// the existing value, and a falling one only where it is above it.
        /// </summary>
        [Cache(false)]
        public bool ForceBatters { get { return _forceBatters; } set { setValue(ref _forceBatters, value); } }


        /// <summary>
        /// If true then values for the drain to the right of the line
        /// should be considered separately to values for the left of 
        /// the drain when calculating design vector. 
        /// </summary>
        bool _asymmetricBatters;
        /// <summary>
        /// The setter notifies both right-hand properties, because their getters switch between
        /// mirroring the left value and returning the separate field.
        /// </summary>
        [Cache(false)]
        public bool AsymmetricBatters { get { return _asymmetricBatters; } set { setValue(ref _asymmetricBatters, value, "RightBatterAngleDegrees", "RightBatterAnglePercentage"); } }

        /// <summary>
        /// Same NaN-for-zero convention as BatterAngleDegrees, applied to the effective right-hand
        /// percentage.
        /// </summary>
        [XmlIgnore, JsonIgnore()]
        public double RightBatterAngleDegrees
        {
            get
            {
                if (RightBatterAnglePercentage != 0)
                {
                    return UnitConversions.Percent2Deg(RightBatterAnglePercentage);
                }
                return double.NaN;
            }
        }

        double _rightBatterAnglePercentage;
        /// <summary>
        /// The backing field starts as NaN, meaning not set. The getter returns
        /// BatterAnglePercentage when batters are symmetric or the field is still NaN. Example:
        /// left 5, right field NaN, asymmetric gives 5; right field 8 gives 8; symmetric always
        /// gives 5.
        /// </summary>
        [Cache(double.NaN)]
        public double RightBatterAnglePercentage
        {
            get { return AsymmetricBatters ? (double.IsNaN(_rightBatterAnglePercentage) ? BatterAnglePercentage : _rightBatterAnglePercentage) : BatterAnglePercentage; }
            set { setValue(ref _rightBatterAnglePercentage, value); }
        }

        /// <summary>
        /// True when batters are on and every side is flat or rising with at least one non-zero.
        /// Symmetric batters need a positive percentage. Asymmetric batters need both sides at or
        /// above zero and not both zero: left 5 with right 0 counts, but left 5 with right −3 does
        /// not.
        /// </summary>
        [XmlIgnore, JsonIgnore()]
        public bool OverallDrainBatters
        {
            get
            {
                if (BatterAngleUse && (!AsymmetricBatters && BatterAnglePercentage > 0))
                {
                    return true;
                }
                if (BatterAngleUse && AsymmetricBatters && (BatterAnglePercentage != 0 || RightBatterAnglePercentage != 0) && BatterAnglePercentage >= 0 && RightBatterAnglePercentage >= 0)
                {
                    return true;
                }
                return false;
            }
        }

        /// <summary>
        /// Mirror rule for falling batters: symmetric needs a negative percentage, asymmetric needs
        /// both sides at or below zero and not both zero. Batters with mixed signs, or all zero,
        /// count as neither drain nor road batters.
        /// </summary>
        [XmlIgnore, JsonIgnore()]
        public bool OverallRoadBatters
        {
            get
            {
                if (BatterAngleUse && (!AsymmetricBatters && BatterAnglePercentage < 0))
                {
                    return true;
                }
                if (BatterAngleUse && AsymmetricBatters && (BatterAnglePercentage != 0 || RightBatterAnglePercentage != 0) && BatterAnglePercentage <= 0 && RightBatterAnglePercentage <= 0)
                {
                    return true;
                }
                return false;
            }
        }

        double _drainBottomWidth;
        /// <summary>
        /// Values above MAX_DRAIN_WIDTH are clamped, so 150 is stored as 100 with the default
        /// limit. Zero or negative, as with the cache default of −1, means no flat bottom:
        /// getAffectedPixels then builds no BankBottomPolygon, and GetVectorValue never applies the
        /// bare drain elevation. The extra notification fires even when nothing changed.
        /// </summary>
        [Cache(-1)]
        public double DrainBottomWidth
        {
            get { return _drainBottomWidth; }
            set
            {
                setValue(ref _drainBottomWidth, Math.Min(value, MAX_DRAIN_WIDTH));
                onPropertyChanged("DrainBottomWidth");
            }
        }

        /// <summary>
        /// Static and settable, so one limit applies to every drain. It clamps DrainBottomWidth,
        /// caps the buffer in getAffectedPixels, and sets the reach beyond which GetVectorValue
        /// leaves a value unchanged.
        /// </summary>
        public static uint MAX_DRAIN_WIDTH { get; set; } = 100;

        // To avoid checking GetType all over the place and changing the clipping on export
        // for different drain types explicitely.
        public AutoDrainLink AutoDrainLink
        {
            get
            {
                return _autoDrainLink;
            }
            set
            {
                // IsAutodrain is derived from this link being non-null, so its notification is
                // raised only when the stored link really changes.
                if (setValue(ref _autoDrainLink, value))
                    onPropertyChanged(nameof(IsAutodrain));
            }
        }

        /// <summary>
        /// Maps each vertex of Points to its index for nearest-vertex lookups. It is rebuilt lazily
        /// by checkKDTree and kept out of XML and JSON because it can be regenerated from Points.
        /// </summary>
        [XmlIgnore]
        [JsonIgnore]
        private TwoDTree<int> _kDTree { get; set; }

        /// <summary>
        /// Returns the nearest vertex itself, not a point on a segment. checkKDTree may replace
        /// Points first, so the vertex comes from the rebuilt collection.
        /// </summary>
        public XYZPoint NearestPoint(Point pointUtm)
        {
            checkKDTree();
            var indexOfNearest = _kDTree.Nearest(pointUtm.X, pointUtm.Y);
            return Points[indexOfNearest];
        }

        [NonSerialized]
        private AutoDrainLink _autoDrainLink = null;
        public (Point nearestPoint, (XYZPoint segmentStart, XYZPoint segmentEnd)) GetNearestPointAndSegmentOnLine(Point pointUtm)
        {
            // Convenience overload that discards the segment start index.
            return GetNearestPointAndSegmentOnLine(pointUtm, out _);
        }

        public (Point nearestPoint, (XYZPoint segmentStart, XYZPoint segmentEnd)) GetNearestPointAndSegmentOnLine(Point pointUtm, out int indexOfStartOfSegment)
        {
            // Non-finite input is rejected up front with ArgumentOutOfRangeException instead of
            // being passed to the tree search.
            if (double.IsNaN(pointUtm.X) || double.IsNaN(pointUtm.Y))
            {
                throw new ArgumentOutOfRangeException(nameof(pointUtm), $"was NaN ({pointUtm})");
            }
            if (double.IsInfinity(pointUtm.X) || double.IsInfinity(pointUtm.Y))
            {
                throw new ArgumentOutOfRangeException(nameof(pointUtm), $"was infinity ({pointUtm})");
            }

            // Must run before Points is read below, because it may replace Points with a densified
            // list whose indices the tree stores.
            checkKDTree();
            var indexOfNearest = _kDTree.Nearest(pointUtm.X, pointUtm.Y);

            // Only the nearest vertex and its direct neighbours are searched, so the segment
            // search covers at most two segments. Example: nearest vertex 5 gives the list [4, 5,
            // 6]; a hit on the second segment (local index 1) becomes 1 + 4 = 5 after the shift
            // below. Vertex 0 gives [0, 1] and a shift of 0.
            List<XYZPoint> setOfTempPoints = new List<XYZPoint>();

            if (indexOfNearest > 0)
            {
                setOfTempPoints.Add(Points[indexOfNearest - 1]);
            }
            setOfTempPoints.Add(Points[indexOfNearest]);
            // The last vertex has no following neighbour, so the list then holds only it and its
            // predecessor.
            if (indexOfNearest != Points.Count - 1)
            {
                setOfTempPoints.Add(Points[indexOfNearest + 1]);
            }

            var result = PolyLineUtils.GetNearestPointAndSegmentOnLine(setOfTempPoints, pointUtm, out indexOfStartOfSegment);
            indexOfStartOfSegment += Math.Max(0, indexOfNearest - 1);

            return result;
        }

        private void checkKDTree()
        {
            // Rebuilds when there is no tree or its node count differs from Points.Count; only
            // counts are compared. With no points the new tree stays empty.
            if (_kDTree is null || _kDTree.NumberOfNodes != Points.Count)
            {
                _kDTree = new TwoDTree<int>();
                if (Points.Any())
                {
                    // Densifies to segments of at most 2 units. This may replace Points through
                    // its setter, so the loop reads Points afresh and the stored indices belong to
                    // the final collection.
                    interpolatePoints(2.0);

                    for (int i = 0; i < Points.Count; ++i)
                    {
                        var point = Points[i];
                        _kDTree.Insert(point.X, point.Y, i);
                    }
                }
            }
        }

        /// <summary>
        /// Closed ring with the first point repeated at the end, outlining the drain bottom.
        /// getAffectedPixels writes it only when DrainBottomWidth is positive; otherwise it keeps
        /// its earlier value.
        /// </summary>
        [XmlIgnore, JsonIgnore()]
        public List<Point> BankBottomPolygon { get; set; }

        /// <summary>
        /// A drain counts as driven only when none of the four type markers is set.
        /// GetNameWithDrainType checks the same markers in the order autodrain, pattern, manual,
        /// terrace.
        /// </summary>
        public bool IsDrivenDrain => !IsAutodrain && !IsPatternDrain && !IsManualDrain && !IsTerraceDrain;
        public bool IsAutodrain => this.AutoDrainLink != null;
        private bool _isPatternDrain;
        public bool IsPatternDrain
        {
            get => _isPatternDrain;
            set => setValue(ref _isPatternDrain, value);
        }

        private bool _isTerraceDrain;
        public bool IsTerraceDrain
        {
            get => _isTerraceDrain;
            set => setValue(ref _isTerraceDrain, value);
        }

        private bool _isManualDrain;
        public bool IsManualDrain
        {
            get => _isManualDrain;
            set => setValue(ref _isManualDrain, value);
        }

        /// <summary>
        /// Measured along RealPoints rather than the densified Points.
        /// </summary>
        public double DrainLength => PolyLineUtils.LengthOfPolyline(this.RealPoints);
        [JsonIgnore]
        public List<XYZPoint> AutoDrainRawPoints { get; set; }

        /// <summary>
        /// Null until first read or assigned. The getter then creates an empty collection through
        /// the setter, so the change handler is attached and RealPoints is derived.
        /// </summary>
        ObservableCollection<XYZPoint> _points = null;
        [JsonIgnore]
        public ObservableCollection<XYZPoint> Points
        {
            get { return _points = _points ?? (Points = new ObservableCollection<XYZPoint>()); }
            set
            {
                // Unhooking the old collection stops later edits to a discarded list from
                // overwriting this drain's RealPoints.
                if (_points != null)
                {
                    _points.CollectionChanged -= pointsCollectionChanged;
                }
                setValue(ref _points, value);
                _points.CollectionChanged += pointsCollectionChanged;

                // RealPoints is the Douglas–Peucker reduction of the new points, so it can hold
                // fewer vertices than Points. It is computed immediately here rather than on read.
                _realPoints = Shapes2DHelper.LineSimplifier.DouglasPeuckerReduction3D(value);
                onPropertyChanged("Points", "RealPoints");

                // Reading the two lock getters makes each adopt the first or last vertex elevation
                // if it is still NaN; lock values that are already set stay as they are.
                var tmp = MultiFitStartLock;
                var tmp2 = MultiFitEndLock;
            }
        }

        /// <summary>
        /// Handles in-place edits of Points (add, remove, replace) by re-deriving the reduction.
        /// The field is reassigned only when the reduced sequence differs element by element. No
        /// change notification is raised here.
        /// </summary>
        private void pointsCollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            if (_points != null)
            {
                var newRealPoints = Shapes2DHelper.LineSimplifier.DouglasPeuckerReduction3D(_points);
                if (this.RealPoints is null || !this.RealPoints.SequenceEqual(newRealPoints))
                {
                    _realPoints = newRealPoints;
                }
            }
        }

        private IEnumerable<XYZPoint> _realPoints;

        /// <summary>
        /// Reading returns the reduced vertices. Writing does not store the given sequence; it
        /// makes that sequence the new Points, so RealPoints afterwards is the reduction of what
        /// was assigned.
        /// </summary>
        [XmlIgnore()]
        public virtual IEnumerable<XYZPoint> RealPoints
        {
            get
            {
                return _realPoints;
            }
            set
            {
                Points = value.ToObservable();
            }
        }

        DrainCreateMethod _createMethod;
        /// <summary>
        /// Chooses which calculation RecalculateDrainProfileFromSettings runs, and which settings
        /// CopySettingsFrom and ToStringForActivityLog handle.
        /// </summary>
        [Cache(DrainCreateMethod.BestFit)]
        public DrainCreateMethod CreateMethod { get { return _createMethod; } set { setValue(ref _createMethod, value); } }

        #region fit method fields

        double _bestFitMinSlopeAsRatio;
        /// <summary>
        /// Each of the four best fit slope setters writes its own field and its partner field
        /// directly, so percent and ratio stay in step without the setters calling each other.
        /// CalculateBestFitDrain receives the percentages.
        /// </summary>
        [Cache(-500)]
        public double BestFitMinSlopeAsRatio { get { return _bestFitMinSlopeAsRatio; } set { setValue(ref _bestFitMinSlopeAsRatio, value); setValue(ref _bestFitMinSlopeAsPercent, UnitConversions.Ratio2Percent(value)); } }

        double _bestFitMinSlopeAsPercent;
        [Cache(-0.02)]
        public double BestFitMinSlopeAsPercent { get { return _bestFitMinSlopeAsPercent; } set { setValue(ref _bestFitMinSlopeAsPercent, value); setValue(ref _bestFitMinSlopeAsRatio, UnitConversions.Percent2Ratio(value)); } }

        double _bestFitMaxSlopeAsRatio;
        /// <summary>
        /// The maximum slope percentage limits, in the backward pass of CalculateBestFitDrain, how
        /// far each point may sit above the next.
        /// </summary>
        [Cache(-200)]
        public double BestFitMaxSlopeAsRatio { get { return _bestFitMaxSlopeAsRatio; } set { setValue(ref _bestFitMaxSlopeAsRatio, value); setValue(ref _bestFitMaxSlopeAsPercent, UnitConversions.Ratio2Percent(value)); } }

        double _bestFitMaxSlopeAsPercent;
        [Cache(-10)]
        public double BestFitMaxSlopeAsPercent { get { return _bestFitMaxSlopeAsPercent; } set { setValue(ref _bestFitMaxSlopeAsPercent, value); setValue(ref _bestFitMaxSlopeAsRatio, UnitConversions.Percent2Ratio(value)); } }

        double _bestFitMinCut = 0;
        /// <summary>
        /// Subtracted from the reference surface to give each station's target in
        /// CalculateBestFitDrain; 0 targets the reference surface itself.
        /// </summary>
        [Cache(0.0)]
        public double BestFitMinCut { get { return _bestFitMinCut; } set { setValue(ref _bestFitMinCut, value); } }

        double _bestFitMaxCut;
        /// <summary>
        /// The deepest cut below the reference surface the best fit profile may keep; the last pass
        /// of CalculateBestFitDrain raises deeper points to this depth. Both over-cut flags compare
        /// against it.
        /// </summary>
        [Cache(1.0)]
        public double BestFitMaxCut { get { return _bestFitMaxCut; } set { setValue(ref _bestFitMaxCut, value); } }

        /// <summary>
        /// Not calculated in this class. It feeds IsBestFitSlopeOverCut and the activity log, and
        /// is kept out of serialization.
        /// </summary>
        [XmlIgnore, JsonIgnore()]
        public double BestFitSlopeMaxCut
        {
            get { return _bestFitSlopeMaxCut; }
            set
            {
                setValue(ref _bestFitSlopeMaxCut, value);
            }
        }
        [XmlIgnore, JsonIgnore()]
        double _bestFitSlopeMaxCut = 0.0;

        /// <summary>
        /// Counterpart of BestFitSlopeMaxCut for the drain bottom. It feeds IsBestFitBottomOverCut
        /// and the activity log.
        /// </summary>
        [XmlIgnore, JsonIgnore()]
        public double BestFitBottomMaxCut
        {
            get { return _bestFitBottomMaxCut; }
            set
            {
                setValue(ref _bestFitBottomMaxCut, value);
            }
        }
        [XmlIgnore, JsonIgnore()]
        double _bestFitBottomMaxCut = 0.0;

        // not using disply calculation bool because need to globally use it from mainwindow for 3D CS
        [XmlIgnore, JsonIgnore()]
        public bool IsBestFitSlopeOverCut
        {
            get
            {
                // False under any create method other than best fit, whatever cut is stored.
                return CreateMethod == DrainCreateMethod.BestFit && BestFitSlopeMaxCut > BestFitMaxCut;
            }
        }

        // not using disply calculation bool because need to globally use it from mainwindow for 3D CS
        [XmlIgnore, JsonIgnore()]
        public bool IsBestFitBottomOverCut
        {
            get
            {
                return CreateMethod == DrainCreateMethod.BestFit && BestFitBottomMaxCut > BestFitMaxCut;
            }
        }

        /// <summary>
        /// NaN tells calculateLinearDrain to fit the slope from the surface; any number fixes the
        /// slope. CopySettingsFrom resets it to NaN when asked to recalculate.
        /// </summary>
        double _linearSlopePercentage = double.NaN;
        public double LinearSlopePercentage
        {
            get
            {
                return _linearSlopePercentage;
            }
            set
            {
                setValue(ref _linearSlopePercentage, value);
                setValue(ref _linearSlopeRatio, UnitConversions.Percent2Ratio(value));
            }
        }

        double _linearSlopeRatio;
        /// <summary>
        /// Kept out of serialization because the percentage setter recomputes it.
        /// </summary>
        [XmlIgnore, JsonIgnore()]
        public double LinearSlopeRatio
        {
            get { return _linearSlopeRatio; }
            set { setValue(ref _linearSlopeRatio, value); setValue(ref _linearSlopePercentage, UnitConversions.Ratio2Percent(value)); }
        }


        double _linearOffset;
        /// <summary>
        /// Added to the intercept in calculateLinearDrain, shifting the whole linear profile up
        /// when positive or down when negative.
        /// </summary>
        [Cache(0)]
        public double LinearOffset
        {
            get { return _linearOffset; }
            set { setValue(ref _linearOffset, value); }
        }

        /// <summary>
        /// NaN means not chosen yet. When there are points, the first read stores the first
        /// vertex's Z through the setter, raising its notification, and returns it. With no points
        /// it stays NaN and nothing is stored.
        /// </summary>
        double _multiFitStartLock = double.NaN;
        public double MultiFitStartLock
        {
            get
            {
                if (double.IsNaN(_multiFitStartLock))
                {
                    if (Points.Count > 0)
                    {
                        return MultiFitStartLock = Points[0].Z;
                    }
                }
                return _multiFitStartLock;
            }
            set { setValue(ref _multiFitStartLock, value); }
        }

        double _multiFitEndLock = double.NaN;
        /// <summary>
        /// Same lazy default as the start lock, using the last vertex's Z.
        /// </summary>
        public double MultiFitEndLock
        {
            get
            {
                if (double.IsNaN(_multiFitEndLock))
                {
                    if (Points.Count > 0)
                    {
                        return MultiFitEndLock = Points.Last().Z;
                    }
                }
                return _multiFitEndLock;
            }
            set { setValue(ref _multiFitEndLock, value); }
        }

        LockEnum _multiFitStartLockType = LockEnum.Max;
        /// <summary>
        /// Used only while MultiFitStartElevationUse is true. In CalculateMultiFitDrain, Max makes
        /// the lock an upper bound, Min a lower bound and Fixed both.
        /// </summary>
        [Cache(LockEnum.Max)]
        public LockEnum MultiFitStartLockType { get { return _multiFitStartLockType; } set { setValue(ref _multiFitStartLockType, value); } }

        LockEnum _multiFitEndLockType;
        /// <summary>
        /// Same meaning as the start lock type, applied to the end of the drain.
        /// </summary>
        [Cache(LockEnum.Min)]
        public LockEnum MultiFitEndLockType { get { return _multiFitEndLockType; } set { setValue(ref _multiFitEndLockType, value); } }

        double _multiFitMaxSlopeAsRatio;
        /// <summary>
        /// Paired in the same way as the best fit slopes. These defaults are positive, while the
        /// best fit defaults are negative. CalculateMultiFitDrain receives the percentages as
        /// MaxSlopePerCent and MinSlopePerCent.
        /// </summary>
        [Cache(200)]
        public double MultiFitMaxSlopeAsRatio { get { return _multiFitMaxSlopeAsRatio; } set { setValue(ref _multiFitMaxSlopeAsRatio, value); setValue(ref _multiFitMaxSlopeAsPercent, UnitConversions.Ratio2Percent(value)); } }

        double _multiFitMaxSlopeAsPercent;
        [Cache(10)]
        public double MultiFitMaxSlopeAsPercent { get { return _multiFitMaxSlopeAsPercent; } set { setValue(ref _multiFitMaxSlopeAsPercent, value); setValue(ref _multiFitMaxSlopeAsRatio, UnitConversions.Percent2Ratio(value)); } }

        double _multiFitMinSlopeAsRatio;
        [Cache(500)]
        public double MultiFitMinSlopeAsRatio { get { return _multiFitMinSlopeAsRatio; } set { setValue(ref _multiFitMinSlopeAsRatio, value); setValue(ref _multiFitMinSlopeAsPercent, UnitConversions.Ratio2Percent(value)); } }

        double _multiFitMinSlopeAsPercent;
        [Cache(0.02)]
        public double MultiFitMinSlopeAsPercent
        {
            get { return _multiFitMinSlopeAsPercent; }
            set
            {
                setValue(ref _multiFitMinSlopeAsPercent, value);
                setValue(ref _multiFitMinSlopeAsRatio, UnitConversions.Percent2Ratio(value));
            }
        }

        bool _multiFitStartElevationUse = false;
        /// <summary>
        /// When false the start lock is not applied: RecalculateDrainProfileFromSettings sends
        /// double.MinValue with no lock type, which leaves both start bounds empty.
        /// </summary>
        [Cache(false)]
        public bool MultiFitStartElevationUse { get { return _multiFitStartElevationUse; } set { setValue(ref _multiFitStartElevationUse, value); } }

        bool _multiFitEndElevationUse = false;
        /// <summary>
        /// Same switch for the end lock.
        /// </summary>
        [Cache(false)]
        public bool MultiFitEndElevationUse { get { return _multiFitEndElevationUse; } set { setValue(ref _multiFitEndElevationUse, value); } }

        #endregion fit method fields

        #region optimized method fields

        double _optimizedMinDepth = 0d;
        [Cache(0)]
        public double OptimizedMinDepth { get { return _optimizedMinDepth; } set { setValue(ref _optimizedMinDepth, value); } }

        double _optimizedOptimumDepth = 0d;
        [Cache(0)]
        public double OptimizedOptimumDepth { get { return _optimizedOptimumDepth; } set { setValue(ref _optimizedOptimumDepth, value); } }

        double _optimizedMinSlopePercent = 0d;
        [Cache(0)]
        public double OptimizedMinSlopePercent { get { return _optimizedMinSlopePercent; } set { setValue(ref _optimizedMinSlopePercent, value); } }

        /// <summary>
        /// Has no backing field: reads and writes go through OptimizedMinSlopePercent, so only the
        /// percentage is stored and notified.
        /// </summary>
        public double OptimizedMinSlopeRatio
        {
            get => UnitConversions.Percent2Ratio(this.OptimizedMinSlopePercent);
            set => this.OptimizedMinSlopePercent = UnitConversions.Ratio2Percent(value);
        }

        double _optimizedMaxSlopePercent = 0d;
        public double OptimizedMaxSlopePercent { get { return _optimizedMaxSlopePercent; } set { setValue(ref _optimizedMaxSlopePercent, value); } }

        /// <summary>
        /// Converted through OptimizedMaxSlopePercent in the same way as the minimum.
        /// </summary>
        public double OptimizedMaxSlopeRatio
        {
            get => UnitConversions.Percent2Ratio(this.OptimizedMaxSlopePercent);
            set => this.OptimizedMaxSlopePercent = UnitConversions.Ratio2Percent(value);
        }

        SmoothingIntensity _optimizedSlopeSmooth;
        /// <summary>
        /// Choosing an intensity overwrites OptimizedMaxSlopeChangeRate with a preset: Off clears
        /// it to null, Min sets 2.0, Max 0.5 and Higher 0.1, so a smaller number is a tighter
        /// limit. The preset is applied only when the intensity actually changes, so re-selecting
        /// the current intensity keeps a hand-edited rate.
        /// </summary>
        [Cache(SmoothingIntensity.Min)]
        public SmoothingIntensity OptimizedSlopeSmooth
        {
            get { return _optimizedSlopeSmooth; }
            set
            {
                if (setValue(ref _optimizedSlopeSmooth, value))
                {
                    switch (value)
                    {
                        case SmoothingIntensity.Off:
                            OptimizedMaxSlopeChangeRate = null;
                            break;
                        case SmoothingIntensity.Min:
                            OptimizedMaxSlopeChangeRate = 2.0;
                            break;
                        case SmoothingIntensity.Max:
                            OptimizedMaxSlopeChangeRate = 0.5;
                            break;
                        case SmoothingIntensity.Higher:
                            OptimizedMaxSlopeChangeRate = 0.1;
                            break;
                    }
                }
            }
        }

        double? _optimizedMaxSlopeChangeRate;
        /// <summary>
        /// Null means no limit is set. It has no Cache attribute, and it is filled by the smoothing
        /// preset or by direct assignment.
        /// </summary>
        public double? OptimizedMaxSlopeChangeRate
        {
            get { return _optimizedMaxSlopeChangeRate; }
            set { setValue(ref _optimizedMaxSlopeChangeRate, value); }
        }

        bool _optimizedUseEndAt;
        [Cache(false)]
        public bool OptimizedUseEndAt { get { return _optimizedUseEndAt; } set { setValue(ref _optimizedUseEndAt, value); } }

        double _optimizedEndAtDistance;
        [Cache(20)]
        public double OptimizedEndAtDistance { get { return _optimizedEndAtDistance; } set { setValue(ref _optimizedEndAtDistance, value); } }

        double _optimizedEndAtDepth = 0;
        public double OptimizedEndAtDepth { get { return _optimizedEndAtDepth; } set { setValue(ref _optimizedEndAtDepth, value); } }

        #endregion optimized method fields

        /// <summary>
        /// Chainage/elevation pairs: X is the distance along the drain from the first vertex and Y
        /// the design elevation. Recalculation produces one pair per vertex of Points, which
        /// GetVectorValue requires. Changing Points afterwards breaks that match until the profile
        /// is rebuilt.
        /// </summary>
        protected List<Point> _drainProfile;
        [JsonIgnore]
        [XmlIgnore]
        public List<Point> DrainProfile
        {
            get { return _drainProfile; }
            set { setValue(ref _drainProfile, value); }
        }

        protected Point[] _minCutProfile = null;
        [JsonIgnore()]
        [XmlIgnore()]
        public virtual Point[] MinCutProfile
        {
            get { return _minCutProfile; }
            set { setValue(ref _minCutProfile, value); }
        }
        protected Point[] _maxCutProfile = null;
        [JsonIgnore()]
        [XmlIgnore()]
        public virtual Point[] MaxCutProfile
        {
            get { return _maxCutProfile; }
            set { setValue(ref _maxCutProfile, value); }
        }

        bool _minCutGuideUse;
        [Cache(false)]
        public bool MinCutGuideUse { get { return _minCutGuideUse; } set { setValue(ref _minCutGuideUse, value); } }

        /// <summary>
        /// The two guide setters keep MinCutGuide ≤ MaxCutGuide by dragging the other value along.
        /// With max 1.0, setting min to 1.5 also sets max to 1.5, and the nested setter finds the
        /// pair ordered and stops.
        /// </summary>
        double _minCutGuide = 0;
        [Cache(0.0)]
        public double MinCutGuide
        {
            get { return _minCutGuide; }
            set
            {
                setValue(ref _minCutGuide, value);
                if (MaxCutGuide < value) MaxCutGuide = value;
            }
        }

        bool _maxCutGuideUse;
        [Cache(false)]
        public bool MaxCutGuideUse { get { return _maxCutGuideUse; } set { setValue(ref _maxCutGuideUse, value); } }

        double _maxCutGuide = 0;
        /// <summary>
        /// Counterpart rule: lowering the max below the min lowers the min to match.
        /// </summary>
        [Cache(0.0)]
        public double MaxCutGuide
        {
            get { return _maxCutGuide; }
            set
            {
                setValue(ref _maxCutGuide, value);
                if (MinCutGuide > value) MinCutGuide = value;
            }
        }

        bool _goesUphill;
        /// <summary>
        /// Not computed on read; RecalculateGoesUphillProperty must be called after DrainProfile
        /// changes to refresh it.
        /// </summary>
        [JsonIgnore]
        public bool GoesUphill
        {
            get { return _goesUphill; }
            set
            {
                setValue(ref _goesUphill, value);
            }
        }

        [NonSerialized]
        bool _isReversed = false;
        public bool IsReversed
        {
            get { return _isReversed; }
            set
            {
                setValue(ref _isReversed, value);
                onPropertyChanged("IsReversed");
            }
        }

        /// <summary>
        /// Note that this is a OLD-STYLE method of splitting that is still used when exporting drainlines, but supercede for progression report which should use distancity version.
        /// </summary>
        public DrainLine SplitDrain(double splitDistance)
        {
            // Works on the simplified RealPoints, so both halves hold reduced vertices and
            // splitDistance is measured along them.
            List<XYZPoint> setOfPointsA = this.RealPoints.ToList();
            var setOfPoints = setOfPointsA.Select(point => point.ToPoint3D()).ToList();
            Point3D ptAtSpecifiedLength = PolyLineUtils.PointAtDistanceAlongLine(setOfPoints, splitDistance);
            Point3D ptOnPolyline = new Point3D();
            // Finds the first vertex whose running length from the start exceeds splitDistance and
            // keeps the vertex before it as the last of the first half. Vertices at chainage 0, 10
            // and 25 split at 12 pick vertex 1 (chainage 10). The prefix length is recomputed from
            // the start at each step.
            for (int iSetOfPointsIndex = 0; iSetOfPointsIndex < setOfPointsA.Count; iSetOfPointsIndex++)
            {
                double tmpdistance = PolyLineUtils.LengthOfPolyline(setOfPoints.Take(iSetOfPointsIndex + 1));
                if (tmpdistance > splitDistance)
                {
                    ptOnPolyline = setOfPoints[Math.Max(0, iSetOfPointsIndex - 1)];
                    break;
                }
            }
            // A split distance at or beyond the full length never triggers the break, so the
            // default Point3D is left. That default is taken as failure, reported to the user, and
            // null is returned.
            if (ptOnPolyline == new Point3D())
            {
                MessageBoxHelper.ShowNonblocking("Unable to split the drain due to an error. Please contact support".Translate(), "", button: MessageBoxButton.OK, icon: MessageBoxImage.None);
                return null;
            }

            var newPointA = new XYZPoint(ptAtSpecifiedLength);
            // Both halves share the new point at the split distance. In the example the first half
            // becomes [v0, v1, split] and the second [split, v2]. IndexOf finds the first vertex
            // equal to the chosen one.
            var listA = setOfPoints.Take(setOfPoints.IndexOf(ptOnPolyline) + 1).Select(point => new XYZPoint(point)).ToList();
            listA.Add(newPointA);

            var listB = setOfPoints.Skip(setOfPoints.IndexOf(ptOnPolyline) + 1).Select(point => new XYZPoint(point)).ToList();
            listB.Insert(0, newPointA);





            // The first half replaces this drain's own points, so the drain is shortened in place.
            // The second half is returned as a new drain that gets the name with " Split"
            // appended, the type markers and the link through the copy constructor, but not this
            // drain's design settings.
            var DrainA = this;
            DrainA.RealPoints = listA;

            var DrainB = new DrainLine(this) { Name = this.Name + " Split", RealPoints = listB };

            return DrainB;
        }

        /// <summary>
        /// A null source gives null rather than an empty collection. Each drain is copied with the
        /// copy constructor, so only name, vertices, type markers and link carry over.
        /// </summary>
        public static ObservableCollection<DrainLine> CloneList(IEnumerable<DrainLine> source)
        {
            if (source == null)
            {
                return null;
            }
            return source.Select(sourceDrainLine => new DrainLine(sourceDrainLine)).ToObservable();
        }

        /// <summary>
        /// Assigning the reversed list through Points re-derives RealPoints and rehooks the change
        /// handler. DrainProfile and the multi fit locks are left as they were, so the profile
        /// still follows the old direction until it is recalculated.
        /// </summary>
        public virtual void ReversePoints()
        {
            if (Points == null)
            {
                return;
            }
            Points = Points.Reverse().ToObservable();
            IsReversed = !IsReversed;
        }

        /// <summary>
        /// Unlike RecalculateDrainProfileFromSettings, this stores the sampled surface itself as
        /// the profile, optionally forced downhill at minSlopePercent by alwaysDecreaseElevation.
        /// With no RealPoints it returns quietly, but a null raster throws.
        /// </summary>
        public void SetDrainProfileFromSurface(RasterStoreFast designRaster, bool alwaysDecreaseElevation = false, double minSlopePercent = 0.0)
        {
            if (RealPoints == null) { return; }

            if (designRaster == null)
            {
                throw new ArgumentNullException(nameof(designRaster));
            }

            interpolatePoints(designRaster);
            DrainProfile = GetPointsAsChainage(designRaster, alwaysDecreaseElevation, minSlopePercent).ToList();
        }

        /// <summary>
        /// Uses half the smaller cell dimension, so cells of 1 × 2 units give segments of at most
        /// 0.5 and neighbouring vertices sit no more than half a cell apart when the raster is
        /// sampled.
        /// </summary>
        private void interpolatePoints(RasterStoreFast raster)
        {
            interpolatePoints(Math.Min(raster.CellWidth, raster.CellHeight) / 2);
        }

        /// <summary>
        /// Densifies from RealPoints rather than the current Points, so repeated calls start from
        /// the same reduced shape. Points is replaced only when the vertex count would change; an
        /// equal count leaves Points untouched.
        /// </summary>
        protected virtual void interpolatePoints(double maxSegmentLength)
        {
            var newPoints = PolyLineUtils.LimitSegmentLength(RealPoints, maxSegmentLength).ToList();
            if (Points.Count == newPoints.Count)
            {
                return;
            }
            Points = newPoints.ToObservable();
        }

        /// <param name="previousDesign">Only required for BestFit</param>
        /// <param name="multiFitMessageAlarm">This bool is for controling the flow of multifit related dialog window popups.</param>
        /// <param name="backupName">This is the optional parameter for safe handling of drain name.</param>
        public void RecalculateDrainProfileFromSettings(RasterStoreFast workingDesign, RasterStoreFast previousDesign, LengthTypes multiFitLengthType = LengthTypes.metres, bool multiFitMessageAlarm = true, string backupName = null, CancellationToken cancellationToken = default(CancellationToken))
        {
            // Nothing happens without RealPoints, and a missing working design throws. A null
            // previousDesign only matters for best fit, where GetPointsAsChainage then uses the
            // vertices' own Z values as the reference.
            if (RealPoints == null) { return; }
            if (workingDesign == null)
            {
                throw new ArgumentNullException(nameof(workingDesign));
            }

            // Densifying before sampling gives the chainage list, and so DrainProfile, one entry
            // per vertex of the final Points.
            interpolatePoints(workingDesign);

            var surfaceDistancesAndValues = GetPointsAsChainage(workingDesign); // This is heavy load task.
            switch (CreateMethod)
            {
                case DrainCreateMethod.Linear:
                    DrainProfile = this.calculateLinearDrain(surfaceDistancesAndValues, cancellationToken);
                    break;
                case DrainCreateMethod.BestFit:
                    // The reference is sampled over the same densified Points, so its entries line
                    // up index by index with the working profile, as CalculateBestFitDrain
                    // requires.
                    var surfaceReferenceDistancesAndValues = GetPointsAsChainage(previousDesign);
                    DrainProfile = CalculateBestFitDrain(
                        this.IsRoad,
                        surfaceDistancesAndValues,
                        surfaceReferenceDistancesAndValues,
                        this.BestFitMinSlopeAsPercent,
                        this.BestFitMaxSlopeAsPercent,
                        this.BestFitMinCut,
                        this.BestFitMaxCut,
                        cancellationToken).ToList();
                    break;
                case DrainCreateMethod.MultiFit:
                    // An unused end lock is sent as double.MinValue with a null lock type;
                    // CalculateMultiFitDrain then sets no bound for that end, so the value is
                    // ignored.
                    var start = this.MultiFitStartElevationUse ? this.MultiFitStartLock : double.MinValue;
                    LockEnum? startlockType = this.MultiFitStartElevationUse ? this.MultiFitStartLockType : null;
                    var end = this.MultiFitEndElevationUse ? this.MultiFitEndLock : double.MinValue;
                    LockEnum? endlockType = this.MultiFitEndElevationUse ? this.MultiFitEndLockType : null;
                    var outputPoints = CalculateMultiFitDrain(
                        surfaceDistancesAndValues,
                        start,
                        startlockType,
                        end,
                        endlockType,
                        this.MultiFitMaxSlopeAsPercent,
                        this.MultiFitMinSlopeAsPercent,
                        this.MultiFitCutFillRatio,
                        out bool result,
                        out string resultMessage,
                        multiFitLengthType,
                        cancellationToken).ToList();
                    // On failure DrainProfile keeps its earlier value, and the reason is shown
                    // only when multiFitMessageAlarm is set. The message uses backupName when Name
                    // is null.
                    this.DidMultiFitSucceed = result;
                    if (result)
                    {
                        // A cancellation that arrives after a successful solve still stops the new
                        // profile from being stored.
                        cancellationToken.ThrowIfCancellationRequested();
                        DrainProfile = outputPoints.ToList();
                    }
                    else
                    {
                        if (multiFitMessageAlarm)
                        {
                            MessageBoxHelper.ShowNonblocking("Couldn’t create a drain design for '{0}'.".Translate(Name ?? backupName) + Environment.NewLine + "Reason: ".Translate() + resultMessage.Translate(), "Multi fit design alert".Translate(), button: MessageBoxButton.OK, icon: MessageBoxImage.None);
                        }
                    }
                    break;
                // Any other create method returns without touching DrainProfile.
                default: return;
            }

        }

        /// <summary>
        /// Returns null, not an empty list, when there are no samples. Elevation = slope% / 100 ×
        /// chainage + intercept, where the intercept already includes LinearOffset. Example: slope
        /// −0.5 % and intercept 100 give 99.8 at chainage 40.
        /// </summary>
        protected List<Point> calculateLinearDrain(IEnumerable<Point> surfaceDistancesAndValues, CancellationToken cancellationToken)
        {
            if (surfaceDistancesAndValues == null || !surfaceDistancesAndValues.Any()) { return null; }

            double intercept = double.NaN;
            // With no stored slope, a free line is fitted and its slope is kept as a percentage,
            // so later runs reuse it until the slope is set back to NaN.
            if (double.IsNaN(LinearSlopePercentage))
            {
                LinearBestFitParams param = new LinearBestFitParams(surfaceDistancesAndValues.ToList());

                LinearSlopePercentage = param.Slope;
                // Slopes smaller than 1e-7 in size are snapped to exactly zero before conversion.
                if (Math.Abs(LinearSlopePercentage) < 0.0000001)
                {
                    LinearSlopePercentage = 0;
                }
                intercept = param.Intercept + LinearOffset;
                // Converts the fitted fraction to percent after the snap, so a fitted −0.005
                // becomes −0.5 %. The property briefly holds the fraction before this line.
                LinearSlopePercentage = 100 * LinearSlopePercentage;
            }
            else
            {
                // With the slope fixed, only the intercept is fitted for the stored percentage.
                var paramSlopeSpecified = LineOfBestFit.GetLineOfBestFitWhenSlopeConstant(surfaceDistancesAndValues.ToList(), this.LinearSlopePercentage);
                intercept = paramSlopeSpecified.Intercept + LinearOffset;
            }

            cancellationToken.ThrowIfCancellationRequested();
            return surfaceDistancesAndValues.Select(point => new Point(point.X, ((this.LinearSlopePercentage / 100) * point.X) + intercept)).ToList();
        }

        /// <summary>
        /// Lazy iterator: sampling and the cancellation checks happen only as the caller
        /// enumerates, and each new enumeration samples again. It yields one point per vertex of
        /// Points. X is the running 2D distance from the first vertex. Y is the raster value there,
        /// or the vertex's own Z when no raster is given or the raster holds its null value. Both
        /// are rounded to 0.001.
        /// </summary>
        public IEnumerable<Point> GetPointsAsChainage(RasterStoreFast elevationRaster = null, bool alwaysDecreaseElevation = false, double minSlopePercent = 0.0, CancellationToken cancellationToken = default(CancellationToken))
        {
            if (Points is null || !Points.Any())
            {
                yield break;
            }

            // Converts percent to fraction, so 0.5 % becomes 0.005.
            double minSlopeFraction = 0.01 * minSlopePercent;

            // For the first segment the downhill cap is measured from this vertex's stored Z, not
            // from the sampled value yielded for it.
            XYZPoint previousPoint = Points.First();
            double totalDistance = 0;

            double z = previousPoint.Z;
            if (elevationRaster != null)
            {
                z = RasterMorphs.GetRasterValueClosestQuad(elevationRaster, previousPoint);
                if (z == elevationRaster.NullValue)
                {
                    z = previousPoint.Z;
                }
            }
            cancellationToken.ThrowIfCancellationRequested();
            yield return new Point(0, z.RoundToNearest(0.001));
            foreach (XYZPoint point in Points.Skip(1))
            {
                double deltaX = point.X - previousPoint.X;
                double deltaY = point.Y - previousPoint.Y;
                // Only X and Y add to the chainage; height differences between vertices are
                // ignored.
                double distanceBetweenPoints = Math.Sqrt(deltaX * deltaX + deltaY * deltaY);
                totalDistance += distanceBetweenPoints;

                z = point.Z;
                if (elevationRaster != null)
                {
                    z = RasterMorphs.GetRasterValueClosestQuad(elevationRaster, point);
                    if (z == elevationRaster.NullValue)
                    {
                        z = point.Z;
                    }
                }

                // Forces each value below the previous one by at least the minimum slope over the
                // segment, and always by at least 1e-7. Example: previous 100, segment 10 and 0.5
                // % give a ceiling of 99.95, so a sampled 100.2 becomes 99.95 while 99.8 stays.
                if (alwaysDecreaseElevation)
                {
                    z = Math.Min(z, previousPoint.Z - Math.Max(1e-7, distanceBetweenPoints * minSlopeFraction));
                }

                yield return new Point(totalDistance.RoundToNearest(0.001), z.RoundToNearest(0.001));
                previousPoint = point;
                // The capped, unrounded value is carried forward, so each cap builds on the one
                // before and the drop accumulates along the line.
                if (alwaysDecreaseElevation)
                {
                    previousPoint.Z = z;
                }
                cancellationToken.ThrowIfCancellationRequested();
            }
        }

        /// <summary>
        /// Marks the raster cells the drain may change by filling a buffer around its vertex line.
        /// With fewer than two vertices it marks nothing. As a side effect it refreshes
        /// BankBottomPolygon when DrainBottomWidth is positive.
        /// </summary>
        public BitArray2D getAffectedPixels(RasterStoreFast rasterStore, CancellationToken cancellationToken = default(CancellationToken))
        {
            BitArray2D pixels = rasterStore.MakeBitArray2D();

            if (Points.Count <= 1)
            {
                return pixels;
            }

            // NOTE: the double multiplier is related to allowing double precision in calculations while only performing operations on Integers
            double doubleMultiplier = 100;

            // Clipper works on integers, so coordinates are scaled by 100 and kept to 0.01-unit
            // steps. Results are divided by the same factor on the way back.
            var clipPathTemp = Points.Select(p => new IntPoint(p.X * doubleMultiplier, p.Y * doubleMultiplier)).ToList();

            if (DrainBottomWidth > 0)
            {
                ClipperOffset offset = new ClipperOffset();
                offset.AddPath(clipPathTemp, JoinType.jtRound, EndType.etOpenRound);
                List<List<IntPoint>> offsetPointsTemp = new List<List<IntPoint>>();

                // Offsets each side by half the bottom width, with at least 0.5 scaled units
                // (0.005 map units). A bottom width of 4 gives 200 scaled units, which is 2 map
                // units either side.
                offset.Execute(ref offsetPointsTemp, Math.Max((DrainBottomWidth / 2) * doubleMultiplier, 0.5));

                // An empty offset tells the user to widen the bottom, then aborts the caller's
                // operation with OperationCanceledException.
                if (offsetPointsTemp.Count == 0)
                {
                    MessageBoxHelper.ShowNonblocking("Drain Bottom Width is too small.".Translate() + Environment.NewLine + "Please use bigger Drain Bottom Width.".Translate(), "Error".Translate(), button: MessageBoxButton.OK, icon: MessageBoxImage.None);
                    throw new OperationCanceledException();
                }

                this.BankBottomPolygon = offsetPointsTemp[0].Select(p => new Point(p.X / doubleMultiplier, p.Y / doubleMultiplier)).ToList();
                // Repeats the first point so the polygon is stored as a closed ring.
                this.BankBottomPolygon.Add(this.BankBottomPolygon.FirstOrDefault());
            }
            cancellationToken.ThrowIfCancellationRequested();

            // With batters on, the buffer reaches 100 units past the bottom edge to take in the
            // batter slopes; without them it covers only the bottom. It is capped at
            // MAX_DRAIN_WIDTH: width 4 with batters gives min(100, 2 + 100) = 100, and without
            // batters 2.
            double DrainRoadWidthBetweenBatters = 100d;
            if (!BatterAngleUse)
            {
                DrainRoadWidthBetweenBatters = 0d;
            }

            double width = Math.Min(MAX_DRAIN_WIDTH, DrainBottomWidth / 2 + DrainRoadWidthBetweenBatters);

            var offset2 = new ClipperOffset();
            offset2.AddPath(clipPathTemp, JoinType.jtRound, EndType.etOpenRound);
            List<List<IntPoint>> offsetPointsTemp2 = new List<List<IntPoint>>();
            offset2.Execute(ref offsetPointsTemp2, width * doubleMultiplier);
            // When the offset yields no ring, no cells are marked.
            if (offsetPointsTemp2.Count == 0)
            {
                return pixels;
            }
            // Only the first ring of the offset result is filled.
            var offsetpointsbatter = offsetPointsTemp2[0].Select(p => new Point(p.X / doubleMultiplier, p.Y / doubleMultiplier)).ToList();

            // Ring reduction at 0.01 tolerance thins the vertices of the rounded ends before the
            // scan-line fill.
            offsetpointsbatter = Shapes2DHelper.LineSimplifier.DouglasPeuckerRingReduction(offsetpointsbatter, 0.01);

            foreach (var point in rasterStore.GridPointsInPolygonByScanLineOblique(offsetpointsbatter, cancellationToken))
            {
                pixels[point] = true;
            }

            return pixels;
        }

        /// <summary>
        /// Returns the elevation the drain imposes at utmPoint, or existingResult where it imposes
        /// none, and reports the plan distance to the drain. It searches all of Points directly
        /// rather than the 2D tree. It throws unless DrainProfile holds exactly one entry per
        /// vertex.
        /// </summary>
        public double GetVectorValue(RasterStoreFast designRaster, Point utmPoint, double existingResult, out double closestDistance)
        {
            if (designRaster is null)
            {
                throw new ArgumentNullException(nameof(designRaster));
            }
            if (Points is null)
            {
                throw new ArgumentNullException(nameof(Points));
            }
            if (DrainProfile is null || DrainProfile.Count != Points.Count)
            {
                throw new Exception("Drain profile doesn't match expectations");
            }

            // startOfProfileSegment indexes both Points and DrainProfile, which is why their
            // counts must match.
            var (ptNearestOnDrain, (pointA, pointB)) = PolyLineUtils.GetNearestPointAndSegmentOnLine(Points, utmPoint, out int startOfProfileSegment);
            closestDistance = (ptNearestOnDrain - utmPoint).Length;

            // stop design override care taking
            double result = existingResult;

            // Points farther than MAX_DRAIN_WIDTH keep existingResult untouched.
            if (closestDistance <= MAX_DRAIN_WIDTH)
            {
                // Linear interpolation along the segment: 30 % of the way from 100.0 to 99.0 gives
                // 99.7. A segment with equal ends takes the start elevation.
                double proportionAlongLine = pointA == pointB ? 0 : PolyLineUtils.ProportionOfDistanceAlongSegment(pointA, pointB, ptNearestOnDrain);

                var elevationOfDrain =
                    DrainProfile[startOfProfileSegment].Y * (1 - proportionAlongLine) +
                    DrainProfile[startOfProfileSegment + 1].Y * proportionAlongLine;

                // Inside half the bottom width the drain elevation replaces the existing value
                // outright, whatever ForceBatters is.
                if (closestDistance < DrainBottomWidth / 2)
                {
                    result = elevationOfDrain;
                }
                else if (BatterAngleUse)
                {
                    // A zero percentage means no batter on that side. With asymmetric batters,
                    // points where CrossProduct(pointA, pointB, utmPoint) is negative use the
                    // right-hand percentage; all others use the left one.
                    double? batterToPerformOn = this.BatterAnglePercentage != 0 ? this.BatterAnglePercentage : null;
                    if (this.AsymmetricBatters && (UnitConversions.CrossProduct(pointA, pointB, utmPoint) < 0))
                    {
                        batterToPerformOn = this.RightBatterAnglePercentage != 0 ? this.RightBatterAnglePercentage : null;
                    }

                    // look for batter angle
                    if (batterToPerformOn.HasValue)
                    {
                        var batterValue = batterToPerformOn.GetValueOrDefault();
                        // The batter starts at the bottom edge. Example: drain elevation 50,
                        // batter 25 %, distance 6 and bottom width 4 give 50 + 0.25 × (6 − 2) =
                        // 51.
                        result = elevationOfDrain + ((batterValue / 100) * ((closestDistance) - DrainBottomWidth / 2));
                        if (ForceBatters == false)
                        {
                            // A rising batter is kept only where it is not above existingResult,
                            // and a falling one only where it is above it, so rising batters can
                            // only lower and falling ones can only raise. Example: 51 against an
                            // existing 50.5 keeps 50.5.
                            if ((batterValue >= 0) == (result > existingResult))
                            {
                                result = existingResult;
                            }
                        }
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Static. Passes the profile heights, slope limits, cut/fill ratio and end bounds to the
        /// solver's BalanceDrain model, then adds its per-point offsets to the heights. It returns
        /// one point per input point. Errors other than cancellation become resultMessage and are
        /// not thrown.
        /// </summary>
        public static IEnumerable<System.Windows.Point> CalculateMultiFitDrain(IEnumerable<System.Windows.Point> surfaceDistancesAndValues, double startLock, LockEnum? startLockType, double endLock, LockEnum? endLockType, double maxSlope, double minSlope, double cutFillRatio, out bool result, out string resultMessage, LengthTypes lengthType, CancellationToken cancellationToken = default(CancellationToken))
        {
            List<Point> originalPoints = surfaceDistancesAndValues.ToList();
            List<Point> returnValue = new List<Point>();
            result = false;
            resultMessage = string.Empty;
            try
            {
                // x in heights[x] should correspond to the math model indexing.
                List<Point> uniquePoints = new List<Point>();
                int uniquePointsCount = 0;
                // Consecutive points with the same chainage, such as coincident vertices after
                // rounding to 0.001, are collapsed so the model gets one height per station; the
                // first of each run is kept.
                foreach (Point point in originalPoints)
                {
                    if (uniquePointsCount != 0 && uniquePoints[uniquePointsCount - 1].X == point.X) { continue; }
                    uniquePoints.Add(point);
                    uniquePointsCount++;
                }

                double[] noduleHeights = uniquePoints.Select(p => p.Y).ToArray(); // Area of Dig for deeper surface in default implementation.

                DrainBalanceLimits.LengthTypes lengthTypeActual = DrainBalanceLimits.LengthTypes.metres;
                // The two LengthTypes enums are matched by member name; a name missing from the
                // solver's enum falls back to metres.
                try
                {
                    lengthTypeActual = (DrainBalanceLimits.LengthTypes)Enum.Parse(typeof(DrainBalanceLimits.LengthTypes), lengthType.ToString());
                }
                catch (Exception)
                {
                    lengthTypeActual = DrainBalanceLimits.LengthTypes.metres;
                }
                // DrainLengthM is the chainage span from the first to the last unique point. An
                // empty profile fails at this index and ends up in the catch below as
                // resultMessage, with result still false.
                var param = new DrainBalanceLimits
                {
                    PointsCount = uniquePoints.Count,
                    DrainLengthM = uniquePoints[uniquePoints.Count - 1].X - uniquePoints[0].X,
                    MaxSlopePerCent = maxSlope,
                    MinSlopePerCent = minSlope,
                    CutFillRatio = cutFillRatio,
                    LengthType = lengthTypeActual
                };


                // Max sets only an upper bound, Min only a lower bound, and Fixed both to the lock
                // value. With no lock type both bounds are cleared and the lock value is ignored.
                if (startLockType != null)
                {
                    switch (startLockType)
                    {
                        case LockEnum.Max:
                            param.MinStartElevationM = null;
                            param.MaxStartElevationM = startLock;
                            break;
                        case LockEnum.Min:
                            param.MinStartElevationM = startLock;
                            param.MaxStartElevationM = null;
                            break;
                        case LockEnum.Fixed:
                            param.MinStartElevationM = startLock;
                            param.MaxStartElevationM = startLock;
                            break;
                    }
                }
                else
                {
                    param.MinStartElevationM = null;
                    param.MaxStartElevationM = null;
                }

                if (endLockType != null)
                {
                    switch (endLockType)
                    {
                        case LockEnum.Max:
                            param.MinEndElevationM = null;
                            param.MaxEndElevationM = endLock;
                            break;
                        case LockEnum.Min:
                            param.MinEndElevationM = endLock;
                            param.MaxEndElevationM = null;
                            break;
                        case LockEnum.Fixed:
                            param.MinEndElevationM = endLock;
                            param.MaxEndElevationM = endLock;
                            break;
                    }
                }
                else
                {
                    param.MinEndElevationM = null;
                    param.MaxEndElevationM = null;
                }

                LpSolver.lpsolver getBalanceDrainmodel = new LpSolver.lpsolver();
                double[] edit;

                edit = new double[uniquePoints.Count];
                // The solver returns one offset per unique point and writes its success flag
                // straight into result. The callback asks it to stop once cancellation is
                // requested.
                edit = getBalanceDrainmodel.BalanceDrain(noduleHeights, param, out result, (number, message) => cancellationToken.IsCancellationRequested);

                // now put output back into appropriate place in the original set of points.
                int pointNumber = 0;
                int uniquePointNumber = 0;
                // Expands the unique results back to the original length. Stations 0, 0, 5 with
                // offsets e0, e1 give (0, y0 + e0), (0, y0 + e0), (5, y1 + e1): each duplicate
                // copies the unique point before it.
                foreach (Point originalPoint in originalPoints)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    if (pointNumber != 0 && originalPoints[pointNumber - 1].X == originalPoint.X)
                    {
                        returnValue.Add(new Point(uniquePoints[uniquePointNumber - 1].X, uniquePoints[uniquePointNumber - 1].Y + edit[uniquePointNumber - 1]));
                        pointNumber++;
                        continue;
                    }

                    returnValue.Add(new Point(uniquePoints[uniquePointNumber].X, uniquePoints[uniquePointNumber].Y + edit[uniquePointNumber]));
                    pointNumber++;
                    uniquePointNumber++;
                }
            }
            catch (OperationCanceledException)
            {
                // Cancellation is rethrown so callers can abort; other failures only set the
                // message.
                throw;
            }
            catch (Exception ex)
            {
                // An inner exception's message is used as it stands; otherwise the outer message
                // is translated.
                if (ex.InnerException != null)
                {
                    resultMessage = ex.InnerException.Message;
                }
                else
                {
                    resultMessage = ex.Message.Translate();
                }
            }
            // After a failure this can be empty or partly filled, so callers should check result
            // before using it.
            return returnValue;



        }

        /// <summary>
        /// Static. Shifts an existing profile with the solver's OptimizeDrain model under depth and
        /// slope limits, then optionally bends its tail to finish at a given depth. Profiles of
        /// zero or one point come back unchanged with isOptimal true; a single point takes
        /// endAtDepth as its elevation when endAtGivenDepth is set.
        /// </summary>
        public static List<Point> CalculateOptimumDepthDrain(IEnumerable<Point> existingProfile, double? minDepth, double optimumDepth, double minSlopePercent, double maxSlopePercent, double? maxSlopeChangePercentPerMeter, bool endAtGivenDepth, double endAtDepth, double distanceToEndDepth, out bool isOptimal, CancellationToken cancellationToken = default(CancellationToken))
        {
            // A null profile is handled as an empty one.
            var existingProfileList = existingProfile?.ToList() ?? new List<Point>();

            List<Point> returnValue = new List<Point>();

            if (existingProfileList.Count <= 1)
            {
                isOptimal = true;
                if (endAtGivenDepth && existingProfileList.Count == 1)
                {
                    existingProfileList[0] = new Point(existingProfileList[0].X, endAtDepth);
                }
                return existingProfileList;
            }
            else
            {
                isOptimal = false;
            }

            // x in heights[x] should correspond to the math model indexing.
            List<Point> uniquePoints = new List<Point>();
            int uniquePointsCount = 0;
            foreach (Point point in existingProfileList)
            {
                if (uniquePointsCount != 0 && uniquePoints[uniquePointsCount - 1].X == point.X) { continue; }
                uniquePoints.Add(point);
                uniquePointsCount++;
            }

            // Raises optimumDepth to minDepth when it is smaller. A null minDepth never compares
            // greater, so it leaves optimumDepth alone.
            if (minDepth > optimumDepth)
            {
                optimumDepth = minDepth.Value;
            }
            var param = new DrainOptimizerLimits
            {
                MinDepthM = minDepth,
                OptimumDepthM = optimumDepth,
                EndAtDepthM = endAtGivenDepth ? endAtDepth : null,
                DistanceToEndDepthM = distanceToEndDepth,
                MinSlopePerCent = minSlopePercent,
                MaxSlopePerCent = maxSlopePercent,
                MaxSlopeChangePercentPerMeter = maxSlopeChangePercentPerMeter
            };

            LpSolver.lpsolver getOptimalModel = new LpSolver.lpsolver();

            // isOptimal comes from the solver. Unlike the multi fit method, exceptions here are
            // not caught.
            double[] edit = getOptimalModel.OptimizeDrain(uniquePoints, param, out isOptimal, (number, message) => cancellationToken.IsCancellationRequested);

            // now put output back into appropriate place in the original set of points.
            int pointNumber = 0;
            int uniquePointNumber = 0;
            // Same duplicate expansion as the multi fit method: each original point takes the
            // result of the unique station it belongs to.
            foreach (Point originalPoint in existingProfileList)
            {
                cancellationToken.ThrowIfCancellationRequested();
                if (pointNumber == 0 || existingProfileList[pointNumber - 1].X != originalPoint.X)
                {
                    uniquePointNumber++;
                    returnValue.Add(new Point(uniquePoints[uniquePointNumber - 1].X, uniquePoints[uniquePointNumber - 1].Y + edit[uniquePointNumber - 1]));
                    pointNumber++;
                    continue;
                }

                returnValue.Add(new Point(uniquePoints[uniquePointNumber - 1].X, uniquePoints[uniquePointNumber - 1].Y + edit[uniquePointNumber - 1]));
                pointNumber++;
            }

            // Replaces the tail so it runs straight from the optimized profile at xA = last
            // station − distanceToEndDepth to the target (last original elevation − endAtDepth).
            // Example: last station 100, distance 20, elevation 50, depth 1 give target 49. If the
            // profile is 48.6 at 80, the shift is 0.4 and the point at 90 becomes 49 − 0.5 × 0.4 =
            // 48.8.
            if (endAtGivenDepth)
            {
                // After running optimized profile, the shift the remaining end points to a specific offset away
                //from the last point without disturbing rest of profile.
                var lastCalcStation = existingProfileList[(existingProfileList.Count) - 1].X;
                var lastCalcValue = existingProfileList[(existingProfileList.Count) - 1].Y - (endAtDepth);
                var xA = lastCalcStation - distanceToEndDepth;
                //get point n closer to start
                int throwReturnNumber = 0;
                var valueToUseAsMax = PolyLineUtils.InterpolateForY(returnValue, xA, out throwReturnNumber);
                var deltaToMove = lastCalcValue - valueToUseAsMax;
                // Walks back from the end while stations lie beyond xA. returnValue and
                // existingProfileList have the same length, so their indices match.
                for (int i = existingProfileList.Count - 1; (i >= 0) && (existingProfileList[i].X > xA); i--)
                {
                    returnValue[i] = new Point(returnValue[i].X, lastCalcValue - (((lastCalcStation - returnValue[i].X) / distanceToEndDepth) * deltaToMove));
                }
            }
            return returnValue;
        }

        public string GetNameWithDrainType()
        {
            // The first matching marker wins, in the order autodrain, pattern, manual, terrace. A
            // driven drain gets its bare Name, which may be null.
            if (IsAutodrain)
                return "Autodrain".Translate() + " " + this.Name;
            else if (IsPatternDrain)
                return "Pattern Drain".Translate() + " " + this.Name;
            else if (IsManualDrain)
                return "Manual Drain".Translate() + " " + this.Name;
            else if (IsTerraceDrain)
                return "Terrance".Translate() + " " + this.Name;
            else
                return Name;
        }

        /// <summary>
        /// Static. Builds a profile from two samplings of the same stations: working (the current
        /// design) and previous (the reference). Both lists are read by the same index, so they
        /// must match in length and order. A forward pass applies the targets and minSlope, a
        /// backward pass limits the fall with maxSlope, and a last pass enforces maxCut.
        /// </summary>
        public static List<Point> CalculateBestFitDrain(bool preferFill, IEnumerable<Point> surfaceDistancesAndValues, IEnumerable<Point> surfaceDistancesAndValuesPrevious, double minSlope, double maxSlope, double minCut, double maxCut, CancellationToken cancellationToken = default(CancellationToken))
        {
            List<Point> _surfaceDistancesAndValuesWorking = surfaceDistancesAndValues.ToList();
            List<Point> _surfaceDistancesAndValuesPrevious = surfaceDistancesAndValuesPrevious.ToList();
            // Target elevation at one station: the reference minus minCut, compared with the
            // working surface. preferFill takes the higher of the two and otherwise the lower.
            // Example: reference 100, minCut 0.5, working 99.8 gives 99.5 normally and 99.8 with
            // preferFill. Each call also checks for cancellation.
            double getMinCutElevation(int index)
            {
                cancellationToken.ThrowIfCancellationRequested();
                if (preferFill)
                {
                    return Math.Max(_surfaceDistancesAndValuesWorking[index].Y, _surfaceDistancesAndValuesPrevious[index].Y - minCut);
                }
                else
                {
                    return Math.Min(_surfaceDistancesAndValuesWorking[index].Y, _surfaceDistancesAndValuesPrevious[index].Y - minCut);
                }
            }
            // An empty working sampling gives an empty profile.
            if (_surfaceDistancesAndValuesWorking == null || !_surfaceDistancesAndValuesWorking.Any())
            { return new List<Point>(); }

            // The first point sits at chainage 0 rather than the input's first X;
            // GetPointsAsChainage always starts at 0, so the two agree.
            List<Point> profile = new List<Point>(_surfaceDistancesAndValuesWorking.Count)
            {
                new Point(0, getMinCutElevation(0))
            };

            // Build up profile by applying minimum slope and checking whether the selected min cut "profile minus minCut" on surface raster
            // which will achieve the cut that is closest to min cut allowed but still iaddresses the current surface.
            for (int i = 0; i < _surfaceDistancesAndValuesWorking.Count - 1; i++)
            {
                // Each next point is the lower of its target and the previous point moved by
                // minSlope over the gap. Example: previous 100, gap 10, minSlope −0.02 % give
                // 99.998, so a target of 100.1 becomes 99.998 while 99.5 stays.
                double parent = profile[i].Y;
                double currentMinCut = getMinCutElevation(i + 1);
                double distance = _surfaceDistancesAndValuesWorking[i + 1].X - _surfaceDistancesAndValuesWorking[i].X;
                double delta = parent + (distance * minSlope / 100);
                double newY = currentMinCut <= delta ? currentMinCut : delta;
                profile.Add(new Point(_surfaceDistancesAndValuesWorking[i + 1].X, newY));
            }

            // Reverse loop through the elements collection and recalculate every point based on the next parent and maximum slope
            for (int i = profile.Count - 1; i > 0; i--)
            {
                // Going from the end back, each earlier point is lowered when needed so it sits no
                // more than the maxSlope fall above the next. Example: next point 98, gap 10,
                // maxSlope −10 % allow at most 99, so 99.4 becomes 99.
                double child = profile[i].Y;
                double distance = profile[i].X - profile[i - 1].X;
                double delta = child - (distance * maxSlope / 100);
                double newY = profile[i - 1].Y >= delta ? delta : profile[i - 1].Y;
                profile[i - 1] = new Point(profile[i - 1].X, newY);
            }

            // Adjust max cuts as maximum returns lower numbers because min and max slopes differ in Best Fit options(rather than Max slope use for both as default settings my used for Multi Fit options.)
            for (int i = 0; i < _surfaceDistancesAndValuesWorking.Count; i++)
            {
                // Points more than maxCut below the reference surface are raised to exactly maxCut
                // below it. This pass runs last, so it takes precedence over the slope passes.
                double surfaceDistans = _surfaceDistancesAndValuesPrevious[i].Y;
                double profilePoint = profile[i].Y;
                double variance = surfaceDistans - profilePoint;
                if (variance > maxCut)
                {
                    profilePoint = surfaceDistans - maxCut;
                    profile[i] = new Point(profile[i].X, profilePoint);
                }
            }

            return profile;
        }

        public void RecalculateGoesUphillProperty()
        {
            // True as soon as any profile point is higher than the one before it. A null profile
            // or one with fewer than two points counts as not uphill.
            bool goesUp = false;
            if (this.DrainProfile != null && this.DrainProfile.Skip(1).Any())
            {
                Point last = this.DrainProfile.First();
                foreach (var point in this.DrainProfile.Skip(1))
                {
                    if (point.Y > last.Y)
                    {
                        goesUp = true;
                        break;
                    }
                    last = point;
                }
            }
            this.GoesUphill = goesUp;
        }

        public override string ToString()
        {
            return Name;
        }

        public string ToStringForActivityLog()
        {
            // Builds a multi-line, translated summary of the drain and the settings of its create
            // method; the length is measured over Points. Over-cut lines appear only when their
            // flag is set.
            string infoForDrainProfiles =
                "Drain:".Translate() + " " + this.Name + Environment.NewLine +
                "Type:".Translate() + " " + this.CreateMethod.Description().Translate() + Environment.NewLine +
                "Length:".Translate() + " " + PolyLineUtils.Length(this.Points).FormatAsChosenLengthUnits("F2", null) + Environment.NewLine;
            switch (this.CreateMethod)
            {
                case (DrainCreateMethod.BestFit):
                    infoForDrainProfiles +=
                        "Min Slope:".Translate() + " " + this.BestFitMinSlopeAsPercent.ToString("F2") + "%" + Environment.NewLine +
                        "Max Slope:".Translate() + " " + this.BestFitMaxSlopeAsPercent.ToString("F2") + "%" + Environment.NewLine +
                        "Min Cut:".Translate() + " " + this.BestFitMinCut.FormatAsChosenLengthUnits("F2", null) + Environment.NewLine +
                        "Max Cut:".Translate() + " " + this.BestFitMaxCut.FormatAsChosenLengthUnits("F2", null) + Environment.NewLine +
                        (this.IsBestFitBottomOverCut ? "Drain Bottom Max Cut:".Translate() + " " + this.BestFitBottomMaxCut.FormatAsChosenLengthUnits("F2", null) + Environment.NewLine : "") +
                        (this.IsBestFitSlopeOverCut ? "Drain Backslope Max Cut:".Translate() + " " + this.BestFitSlopeMaxCut.FormatAsChosenLengthUnits("F2", null) + Environment.NewLine : "");
                    break;
                case (DrainCreateMethod.Linear):
                    infoForDrainProfiles +=
                        "Slope:".Translate() + " " + this.LinearSlopePercentage.ToString("F2") + "%" + Environment.NewLine +
                        "Offset:".Translate() + " " + this.LinearOffset.FormatAsChosenLengthUnits("F2", null);
                    break;
                case (DrainCreateMethod.MultiFit):
                    infoForDrainProfiles +=
                        "Min Slope:".Translate() + " " + this.MultiFitMinSlopeAsPercent.ToString("F2") + "%" + Environment.NewLine +
                        "Max Slope:".Translate() + " " + this.MultiFitMaxSlopeAsPercent.ToString("F2") + "%" + Environment.NewLine;

                    if (this.MultiFitStartElevationUse)
                    {
                        infoForDrainProfiles += "Start elevation was set to be {0} {1}".Translate(this.MultiFitStartLockType.Description().ToLower().Translate(), this.MultiFitStartLock.FormatAsChosenLengthUnits("F2", null));
                        infoForDrainProfiles += Environment.NewLine;
                    }
                    if (this.MultiFitEndElevationUse)
                    {
                        infoForDrainProfiles += "End elevation was set to be {0} {1}".Translate(this.MultiFitEndLockType.Description().ToLower().Translate(), this.MultiFitEndLock.FormatAsChosenLengthUnits("F2", null));
                        infoForDrainProfiles += Environment.NewLine;
                    }

                    break;
                default:
                    // Any create method other than the three listed throws.
                    throw new NotSupportedException();
            }


            // Reports ForceBatters under the label Lock Backslope; the Yes/No words are not
            // translated.
            infoForDrainProfiles += "Lock Backslope".Translate() + ": " + (this.ForceBatters ? "Yes" : "No") + Environment.NewLine;

            // don't put to activity log any longer info related to reference surface on a drain (section) level

            infoForDrainProfiles +=
                "Bottom Width".Translate() + ": " + this.DrainBottomWidth.FormatAsChosenLengthUnits("F2", null) +
                Environment.NewLine;

            return infoForDrainProfiles;
        }

        /// <summary>
        /// Lets outside code raise a change notification for any property name, for values changed
        /// without going through a setter.
        /// </summary>
        public virtual void TriggerPropertyChanged(string propertyName)
        {
            onPropertyChanged(propertyName);
        }

        /// <summary>
        /// Copies design settings only, not geometry, name, type markers or profiles. The create
        /// method and ForceBatters always come over, then just the settings of that method, then
        /// bottom width and batters.
        /// </summary>
        public void CopySettingsFrom(DrainLine selected, bool multiFitElevationCopy, bool recalculateSlope)
        {
            CreateMethod = selected.CreateMethod;
            ForceBatters = selected.ForceBatters;
            if (CreateMethod == DrainCreateMethod.BestFit)
            {
                // Best fit slopes go straight into the backing fields, so the source's percent and
                // ratio arrive exactly as stored instead of one being recomputed from the other.
                // All four are then notified together.
                this._bestFitMinSlopeAsPercent = selected.BestFitMinSlopeAsPercent;
                this._bestFitMinSlopeAsRatio = selected.BestFitMinSlopeAsRatio;
                this._bestFitMaxSlopeAsPercent = selected.BestFitMaxSlopeAsPercent;
                this._bestFitMaxSlopeAsRatio = selected.BestFitMaxSlopeAsRatio;
                this.onPropertyChanged(nameof(BestFitMinSlopeAsPercent), nameof(BestFitMaxSlopeAsPercent), nameof(BestFitMaxSlopeAsRatio), nameof(BestFitMinSlopeAsRatio));
                BestFitMinCut = selected.BestFitMinCut;
                BestFitMaxCut = selected.BestFitMaxCut;
                IsRoad = selected.IsRoad;
            }
            else if (CreateMethod == DrainCreateMethod.Linear)
            {
                LinearOffset = selected.LinearOffset;

                // recalculateSlope resets the slope to NaN, so the next linear calculation fits a
                // fresh slope to this drain's own surface.
                if (recalculateSlope)
                    LinearSlopePercentage = double.NaN;
                else
                    LinearSlopePercentage = selected.LinearSlopePercentage;
            }
            else if (CreateMethod == DrainCreateMethod.MultiFit)
            {
                MultiFitCutFillRatio = selected.MultiFitCutFillRatio;
                // For each slope the ratio setter runs before the percent setter, and each setter
                // rewrites its partner, so the copied percentages decide the final values.
                MultiFitMaxSlopeAsRatio = selected.MultiFitMaxSlopeAsRatio;
                MultiFitMaxSlopeAsPercent = selected.MultiFitMaxSlopeAsPercent;
                MultiFitMinSlopeAsRatio = selected.MultiFitMinSlopeAsRatio;
                MultiFitMinSlopeAsPercent = selected.MultiFitMinSlopeAsPercent;
                if (multiFitElevationCopy)
                {
                    // Copied only on request, so a target drain can keep its own start and end
                    // elevations.
                    MultiFitStartElevationUse = selected.MultiFitStartElevationUse;
                    MultiFitEndElevationUse = selected.MultiFitEndElevationUse;
                    MultiFitStartLock = selected.MultiFitStartLock;
                    MultiFitStartLockType = selected.MultiFitStartLockType;
                    MultiFitEndLock = selected.MultiFitEndLock;
                    MultiFitEndLockType = selected.MultiFitEndLockType;
                }
            }

            DrainBottomWidth = selected.DrainBottomWidth;

            // Batter values go into backing fields and are notified together.
            // RightBatterAnglePercentage is read through its getter, so the source's effective
            // right value is stored, which is its left value when symmetric. AsymmetricBatters is
            // set last, so its notifications follow the copied values.
            this._batterAngleUse = selected.BatterAngleUse;
            this._batterAnglePercentage = selected.BatterAnglePercentage;
            this._rightBatterAnglePercentage = selected.RightBatterAnglePercentage;
            this.onPropertyChanged("BatterAnglePercentage", "BatterAngleDegrees", "RightBatterAnglePercentage", "RightBatterAngleDegrees");
            AsymmetricBatters = selected.AsymmetricBatters;
        }

        /// <summary>
        /// Makes a copy of this drain by serializing it to JSON and reading it back.
        /// </summary>
        /// <returns>Returns a copy of THIS drain</returns>
        public DrainLine Clone()
        {
            // Members marked JsonIgnore, such as Points, DrainProfile and the 2D tree, are not
            // written. RealPoints is written, and assigning it on the copy rebuilds Points from
            // the reduced vertices, so the copy holds no densified vertices. The copy is also
            // built through the parameterless constructor.
            return JsonConvert.DeserializeObject<DrainLine>(JsonConvert.SerializeObject(this));
        }

        public T Clone<T>()
        {
            // Same round trip, but the JSON is read into T, so members are matched by name and any
            // that T lacks are dropped.
            return JsonConvert.DeserializeObject<T>(JsonConvert.SerializeObject(this));
        }
    }
}
