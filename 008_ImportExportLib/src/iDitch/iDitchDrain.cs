/*
 * Extends DrainLine with a ground elevation profile, an as-applied profile and a set of per-pass
 * cut profiles, all indexed by distance along the drain. ApplyDrainDesignAndPopulatePassCount is
 * the main entry point. It densifies the points, derives the chainage profiles and builds the
 * design through applyDrainNoRasters. It then realigns the as-applied profile and, when given a
 * per-pass cut, runs CalculatePasses on a smoothed ground profile. ReversePoints keeps these
 * distance-indexed profiles consistent after the point order flips by mirroring each one's
 * distances. SelectedPass picks a pass, with 1 meaning the design, and PassToText turns it into
 * display text.
 */
using CommonLib.HelperCode;
using DotSpatial.Projections;
using ImportExportLib.DotSpatial;
using MapLib;
using Newtonsoft.Json;
using NGettext.Wpf;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.Remoting;
using System.Threading;
using System.Windows;
using Window = System.Windows.Window;
using System.Xml.Serialization;

namespace iDitch
{
    [Serializable]
    [PropertyChanged.DoNotNotify]
    public class iDitchDrain : DrainLine
    {
        private byte[] _hash;
        /// <summary>
        /// Ground elevation against distance along the drain, rebuilt from the points by
        /// ApplyDrainDesignAndPopulatePassCount, UpdateElevationProfile and ReversePoints.
        /// </summary>
        private Point[] _elevationProfile;
        private bool _isCollectingInReverse;
        /// <summary>
        /// One profile per pass as CalculatePasses builds them: index 0 lies on the design and
        /// higher indices sit nearer the ground. Null when no per-pass cut was supplied.
        /// </summary>
        private List<List<Point>> _passes;
        private bool _probablyReversed;
        /// <summary>
        /// Each instance gets a fresh identifier; a deserialized value replaces it through the ID
        /// setter.
        /// </summary>
        private Guid _id = Guid.NewGuid();
        /// <summary>
        /// Starts empty so the first ApplyDrainDesignAndPopulatePassCount copies the elevation
        /// profile into it.
        /// </summary>
        private Point[] _asAppliedProfile = new Point[0];
        /// <summary>
        /// Clamped to the pass count whenever passes are recalculated.
        /// </summary>
        private int _selectedPass = 1 /*1=Design, otherwise pass number*/;
        /// <summary>
        /// A distance along the drain; ReversePoints mirrors it against the polyline length.
        /// </summary>
        private double? _lastAsAppliedDistance;
        private double? _lastAsAppliedElevation;

        public iDitchDrain()
        {

        }

        public iDitchDrain(string name) : this()
        {
            Name = name;
        }

        /// <summary>
        /// To determine if this drain needs to be reloaded (loading rasters is slow)
        /// </summary>
        [JsonIgnore]
        [XmlIgnore]
        public byte[] Hash
        {
            get => _hash;
            set => setValue(ref _hash, value);
        }

        public Guid ID
        {
            get => _id;
            set => setValue(ref _id, value);
        }

        [JsonIgnore]
        [XmlIgnore]
        public Point[] ElevationProfile
        {
            get => _elevationProfile;
            protected set => setValue(ref _elevationProfile, value);
        }

        /// <summary>
        /// It is not explicitly checked if the order is correct. Use XYZPoint.SortPoints() to make sure.
        /// </summary>
        public override IEnumerable<XYZPoint> RealPoints
        {
            get => base.RealPoints;
            set => base.RealPoints = value;
        }

        public Point[] AsAppliedProfile
        {
            get => _asAppliedProfile;
            set => setValue(ref _asAppliedProfile, value);
        }

        public bool IsCollectingInReverse
        {
            get => _isCollectingInReverse;
            set => setValue(ref _isCollectingInReverse, value);
        }

        [JsonIgnore]
        [XmlIgnore]
        public List<List<Point>> Passes { get => _passes; internal set => setValue(ref _passes, value); }

        [JsonIgnore]
        [XmlIgnore]
        [Obsolete("This will never be populated. Just offset the elevation line yourself :)")]
        public override Point[] MaxCutProfile { get => throw new InvalidOperationException(); set => throw new InvalidOperationException(); }

        [JsonIgnore]
        [XmlIgnore]
        [Obsolete("This will never be populated. Just offset the elevation line yourself :)")]
        public override Point[] MinCutProfile { get => throw new InvalidOperationException(); set => throw new InvalidOperationException(); }

        [JsonIgnore]
        [XmlIgnore]
        public bool ProbablyReversed
        {
            get => _probablyReversed;
            set => setValue(ref _probablyReversed, value);
        }

        public int SelectedPass { get => _selectedPass; set => setValue(ref _selectedPass, value, nameof(SelectedPassDescription)); }

        public string SelectedPassDescription => PassToText(SelectedPass, Passes?.Count);

        /// <summary>
        /// A pass above 1 that exceeds maxPasses gives the translated "MAX", any other pass above 1
        /// gives its number, and 1 or less gives "1=Design". For example, pass 5 with 3 passes
        /// gives MAX, and pass 3 with 3 passes gives "3". With maxPasses null the lifted comparison
        /// is false, so only the number is shown.
        /// </summary>
        public static string PassToText(int pass, int? maxPasses)
        {
            return pass > 1 && pass > maxPasses ? Translation._("MAX") :
                pass > 1 ? string.Format("{0}", pass) : "1=Design";
        }

        /// <summary>
        /// Needs at least two points and flags the drain when its last point is higher than its
        /// first; equal heights leave it false.
        /// </summary>
        public void UpdateProbablyReversed()
        {
            if (Points?.CountIsGreaterOrEqualTo(2) ?? false)
            {
                XYZPoint first = Points.FirstOrDefault();
                if (first != null)
                {
                    XYZPoint last = Points.LastOrDefault();
                    if (last != null)
                    {
                        ProbablyReversed = last.Z > first.Z;
                    }
                }
            }
        }

        /// <summary>
        /// The profile fields are written directly rather than through their setters, so the single
        /// onPropertyChanged call at the end raises every notice together before the values are
        /// cached. The design comes from applyDrainNoRasters, so creation methods it rejects throw
        /// here.
        /// </summary>
        public void ApplyDrainDesignAndPopulatePassCount(double? perPassCut)
        {
            // Densifies the points first so that every profile below is built from the same denser
            // point set.
            interpolatePoints(0.5);
            _elevationProfile = GetPointsAsChainage(null).ToArray();
            _drainProfile = applyDrainNoRasters(new CancellationToken());
            RecalculateGoesUphillProperty();

            // An empty as-applied profile is seeded from the ground. One whose length no longer
            // matches is resampled at each point's cumulative distance, so both profiles share the
            // same stations.
            if(AsAppliedProfile == null || !AsAppliedProfile.Any())
            {
                _asAppliedProfile = ElevationProfile.ToArray();
            }
            else if(AsAppliedProfile.Length != ElevationProfile.Length)
            {
                // Example: with points 0.5 apart, the third point sits at distance 1.0, so it gets
                // the old as-applied elevation interpolated at 1.0, rounded to 0.001.
                double distance = 0;
                XYZPoint previous = Points.First();
                List<Point> newAppliedProfile = new List<Point>();
                int interpolateIndex = 0;

                foreach(var current in Points)
                {
                    distance += (current.ToPoint() - previous.ToPoint()).Length;
                    newAppliedProfile.Add(new Point(distance, PolyLineUtils.InterpolateForY(AsAppliedProfile, distance, out interpolateIndex).RoundToNearest(0.001)));
                    previous = current;
                }

                _asAppliedProfile = newAppliedProfile.ToArray();
            }

            if(perPassCut.HasValue)
            {
                // Passes are cut against a smoothed ground line with a leeway of 0.1 rather than
                // the default 0.15.
                _passes = CalculatePasses(SmoothProfile(ElevationProfile), DrainProfile, perPassCut.Value, 0.1);
                // Keeps the selection inside the new pass count; a selection of 6 with 4 passes
                // becomes 4.
                if (SelectedPass > _passes.Count)
                {
                    _selectedPass = _passes.Count;
                }
            }
            else
            {
                _passes = null;
            }

            onPropertyChanged(
                nameof(ElevationProfile),
                nameof(DrainProfile),
                nameof(AsAppliedProfile),
                nameof(Passes),
                nameof(SelectedPass),
                nameof(SelectedPassDescription)
            );
            CacheUtil.CacheValues(this);
        }

        [Obsolete("Use ApplyDrainDesignAndPopulatePassCount instead")]
        protected override void interpolatePoints(double maxSegmentLength)
        {
            base.interpolatePoints(maxSegmentLength);
        }

        /// <summary>
        /// Just creates the drain. Doesn't apply rasters or as-applied data.
        /// </summary>
        /// <param name="cancellationToken"></param>
        /// <returns></returns>
        public List<Point> applyDrainNoRasters(CancellationToken cancellationToken = default(CancellationToken))
        {
            Point[] points = GetPointsAsChainage(null, false, 0, cancellationToken).ToArray();
            
            switch (CreateMethod)
            {
                case DrainCreateMethod.BEST_FIT:
                    // The same chainage array is given as both point inputs.
                    return DrainLine.CalculateBestFitDrain(IsRoad, points, points, BestFitMinSlopeAsPercent, BestFitMaxSlopeAsPercent, BestFitMinCut, BestFitMaxCut, cancellationToken).ToList();
                case DrainCreateMethod.LINEAR:
                    return calculateLinearDrain(points, cancellationToken);
                case DrainCreateMethod.OPTIMUM:
                    throw new NotImplementedException();
                case DrainCreateMethod.OPTIMIZED:
                    return CalculateOptimumDepthDrain(points,
                                                      OptimizedMinDepth,
                                                      OptimizedOptimumDepth,
                                                      OptimizedMinSlopePercent,
                                                      OptimizedMaxSlopePercent,
                                                      OptimizedMaxSlopeChangeRate,
                                                      OptimizedUseEndAt,
                                                      OptimizedEndAtDepth,
                                                      OptimizedEndAtDistance,
                                                      out _,
                                                      cancellationToken);
                case DrainCreateMethod.TILE:
                    throw new NotImplementedException();
                default:
                    throw new NotImplementedException();
            }
        }

        /// <summary>
        /// Only BEST_FIT and LINEAR return true; every other method returns false, including
        /// OPTIMIZED, which applyDrainNoRasters can compute.
        /// </summary>
        public bool isSupportedDesign()
        {
            switch(CreateMethod)
            {
                case DrainCreateMethod.BEST_FIT:
                case DrainCreateMethod.LINEAR:
                    return true;
                default:
                    return false;
            }
        }

        public void ResetAsApplied()
        {
            AsAppliedProfile = ElevationProfile.ToArray();
        }

        public void UpdateElevationProfile()
        {
            ElevationProfile = GetPointsAsChainage(null).ToArray();
        }

        public override void ReversePoints()
        {
            // Mirrors the stored distance. On a 100-long drain, 30 from the old start becomes 70
            // from the new start.
            if (_lastAsAppliedDistance != null)
            {
                _lastAsAppliedDistance = PolyLineUtils.LengthOfPolyline(RealPoints) - _lastAsAppliedDistance;
            }

            ProbablyReversed = false;
            base.ReversePoints();
            ElevationProfile = GetPointsAsChainage(null).ToArray();

            // The empty fallback keeps the loop from running when Passes is null. Otherwise the
            // loop rewrites the same list in place.
            List<List<Point>> passes = this.Passes ?? new List<List<Point>>();
            for(int i = 0; i < passes.Count; i++)
            {
                List<Point> pass = passes[i];
                List<Point> reversed = new List<Point>(pass.Count);
                // Each profile is reversed and mirrored about its last distance. Distances 0, 10
                // and 25 become 0, 15 and 25, with the elevations carried along. Last() needs
                // every pass to hold a point, and CalculatePasses gives each pass one point per
                // design point.
                double maxDist = pass.Last().X;
                for(int j = pass.Count - 1; j >= 0; j--)
                {
                    reversed.Add(new Point(maxDist - pass[j].X, pass[j].Y));
                }
                Passes[i] = reversed.ToList();
            }

            if(AsAppliedProfile != null && AsAppliedProfile.Length > 0)
            {
                List<Point> reversed = new List<Point>(AsAppliedProfile.Length);
                double maxDist = AsAppliedProfile.Last().X;
                for (int j = AsAppliedProfile.Length - 1; j >= 0; j--)
                {
                    reversed.Add(new Point(maxDist - AsAppliedProfile[j].X, AsAppliedProfile[j].Y));
                }
                AsAppliedProfile = reversed.ToArray();
            }

            if(DrainProfile != null && DrainProfile.Count > 0)
            {
                List<Point> reversed = new List<Point>(DrainProfile.Count);
                double maxDist = DrainProfile.Last().X;
                for (int j = DrainProfile.Count - 1; j >= 0; j--)
                {
                    reversed.Add(new Point(maxDist - DrainProfile[j].X, DrainProfile[j].Y));
                }
                DrainProfile = reversed.ToList();
            }
        }

        /// <summary>
        /// Converts every point from one UTM zone and hemisphere to another. Only Points is
        /// replaced here.
        /// </summary>
        public void ReprojectPoints(int fromUtmZone, string fromUtmNs, int toUtmZone, string toUtmNs)
        {
            ProjectionInfo from = DotSpatialHelpers.GetUTMProjectionInfo(fromUtmZone, fromUtmNs);
            ProjectionInfo to = DotSpatialHelpers.GetUTMProjectionInfo(toUtmZone, toUtmNs);
            Points = DotSpatialHelpers.Reproject(Points, from, to).ToObservable();
        }

        /// <summary>
        /// Splits the cut between the ground line (original) and the design into layers of
        /// perPassCut depth. Each design point gets a pass count, and the result holds one profile
        /// per pass with one point per design point. Points whose last pass would be a small
        /// leftover are absorbed into one fewer pass with deeper cuts. Both inputs are read as
        /// sorted by distance.
        /// </summary>
        public static List<List<Point>> CalculatePasses(IEnumerable<Point> original, List<Point> design, double perPassCut, double leeway = 0.15)
        {
            List<List<Point>> result = new List<List<Point>>();

            // NaN and anything under 0.001 are rejected before any work is done.
            if(double.IsNaN(perPassCut) || perPassCut < 0.001)
            {
                throw new ArgumentOutOfRangeException(nameof(perPassCut), Translation._("The per pass cut depth must be greater than a millimeter (0.04in)."));
            }

            // A null or empty design or ground line returns an empty list.
            if ((design?.Any() ?? false) && original?.Any() == true)
            {
                // design and original are sorted by distance along the ditch.
                List<double> calculatePassFractions()
                {
                    List<double> fractions = new List<double>();
                    int fractionIndex = 0;
                    for (int i = 0; i < design.Count; i++)
                    {
                        double designX = design[i].X;
                        double designY = design[i].Y;
                        double originalY = PolyLineUtils.InterpolateForY(original, designX, out fractionIndex);

                        // The number of passes needed, as a fraction. Ground 10.0 over design 9.55
                        // with a cut of 0.15 gives 3.0, or 3 passes; ground 10.0 over 9.54 gives
                        // about 3.07, which rounds up to 4.
                        fractions.Add((originalY - designY) / perPassCut);
                    }
                    return fractions; // The pass count is the ceiling of the result.
                }

                List<double> passCutFraction = calculatePassFractions();
                List<int> passCount = new List<int>();
                List<bool> passExcess = new List<bool>(); // Mark true if ACTUALLY absorbed excess.
                int maxPasses = 0;
                void addPass(int passesHere, bool actuallyAbsorbedExcess)
                {
                    passCount.Add(passesHere);
                    passExcess.Add(actuallyAbsorbedExcess);
                    if(passesHere > maxPasses)
                    {
                        maxPasses = passesHere;
                    }
                }

                int indexHere = 0;
                double passCutLast = passCutFraction[0];
                int passLast = (int)Math.Ceiling(passCutLast);
                bool inExcessLast = false;
                
                // Tests whether a point needing passNumber passes uses only a sliver of its last
                // pass. That sliver must be positive, at most 0.6 and at most leeway times the
                // earlier passes. The point must also either raise the count above passLast when
                // starting a run, or stay at passLast within a run. At one pass the limit is 0, so
                // a single pass is never in excess.
                bool isInExcess(double frac, int passNumber)
                {
                    double within = frac - (passNumber - 1);
                    // Example with leeway 0.1: a fraction of 3.2 needs 4 passes, and the sliver is
                    // 0.2. That is within 0.1 × 3 = 0.3, so when passLast is 3, the point starts
                    // an excess run.
                    return within > 0 && within <= 0.6 && within <= leeway * (passNumber - 1) && (!inExcessLast && passNumber > passLast || inExcessLast && passNumber == passLast);
                }

                void addEmptyPassLists()
                {
                    // Create result list of passes with appropriate lengths
                    result.Clear();
                    for (int j = 0; j < maxPasses; j++)
                    {
                        result.Add(new List<Point>());
                    }
                }

                inExcessLast = isInExcess(passCutLast, passLast);

                // Figure out which segments go in which passes
                for (int i = 0; i < passCutFraction.Count; i++)
                {
                    double frac = passCutFraction[i];
                    int passesHere = (int)Math.Ceiling(frac);
                    bool inExcessHere = isInExcess(frac, passesHere);

                    // in excess has become false
                    if (inExcessLast && !inExcessHere)
                    {
                        
                        // A run of in-excess points has ended, so its deferred counts are filled
                        // in now. If the count dropped below the run's level, the run was a short
                        // bump and is absorbed at one pass fewer. If not, it keeps its full count.
                        // The current point then gets its own count.
                        bool bumpForEndScenario = passesHere < passLast;
                        int newPassCount = bumpForEndScenario ? passLast - 1 : passLast;

                        // change in-excess segments to be a pass lower
                        for(; indexHere < i; indexHere++)
                        {
                            addPass(newPassCount, bumpForEndScenario);
                        }

                        addPass(passesHere, false);
                    }

                    // In excess has become true
                    if(!inExcessLast & inExcessHere)
                    {
                        // Starts an excess run: the count and start index are remembered, and the
                        // points are given counts only once the run ends.
                        passLast = passesHere;
                        indexHere = i;
                    }

                    // no change in excess, but based on pass count
                    if (!inExcessHere && !inExcessLast)
                    {
                        passLast = passesHere;
                        addPass(passesHere, false);
                    }

                    inExcessLast = inExcessHere;
                }

                // A run still open at the end of the drain is absorbed at one pass fewer.
                if (inExcessLast)
                {
                    for (; indexHere < passCutFraction.Count; indexHere++)
                    {
                        addPass(passLast - 1, true);
                    }
                }

                // One empty profile for each pass up to the largest count assigned.
                addEmptyPassLists();

                int interpolateIndex = 0;
                for (int designIndex = 0; designIndex < design.Count; designIndex++)
                {
                    for (int passIndex = 0; passIndex < maxPasses; passIndex++)
                    {
                        double x = design[designIndex].X;
                        double y0 = PolyLineUtils.InterpolateForY(original, x, out interpolateIndex);
                        double y1 = design[designIndex].Y;
                        double passCutHere;

                        if(passCount[designIndex] > 0)
                        {
                            var passCutMod = (y0 - y1);
                            // If the cut fits within the assigned passes, each pass sits a whole
                            // perPassCut above the one below it. An absorbed point's deeper cut is
                            // instead shared equally between its passes.
                            if (passCutMod <= passCount[designIndex] * perPassCut)
                            {
                                passCutHere = passIndex * perPassCut;
                            }
                            else
                            {
                                // Example: ground 10.0 over design 9.68 absorbed into 3 passes
                                // gives steps of about 0.107: 9.68, 9.787, 9.893, and then 10.0
                                // for a fourth pass.
                                passCutHere = passIndex * passCutMod / passCount[designIndex];
                            }
                        }
                        else
                        {
                            // A count of zero or less happens only when the ground is at or below
                            // the design, so every pass stays on the design.
                            passCutHere = 0;
                        }

                        // Don't fill-fit if y0 is less than y1
                        if (y0 > y1)
                        {
                            // Capped at the ground so that higher passes never rise above the
                            // surface.
                            var y = Math.Min(y0, y1 + passCutHere);
                            result[passIndex].Add(new Point(x, y));
                        }
                        else
                        {
                            // Where the ground is at or below the design, every pass follows the
                            // design and nothing is filled.
                            result[passIndex].Add(new Point(x, y1));
                        }
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// The ground line is smoothed with a moving average of Y before
        /// ApplyDrainDesignAndPopulatePassCount computes passes from it.
        /// </summary>
        public static IEnumerable<Point> SmoothProfile(IEnumerable<Point> profile)
        {
            return PolyLineUtils.MovingAverageY(profile, 5, 0.8); 
        }
    }
}
