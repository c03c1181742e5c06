/*
 * Keeps a polyline (Points, with a 2D copy in Points2D) and a set of SweepProfiles placed by
 * distance along it, and turns them into terrain results. GetElevationForPoint projects a UTM or
 * grid point onto the line, takes a signed side offset, finds the two profiles that bracket it
 * through the cached WorkingProfiles and GetProfileSegment, and blends their elevations before
 * applying the cut/fill Priority. GetBitmask buffers the line by MaxDistance to mark the raster
 * cells a sweep can touch, and GetGuidelines traces offset polylines from each profile's guideline
 * offsets. Property-change notifications mark WorkingProfiles stale and rebuild Points2D, so later
 * queries see edited points and profiles. PrepareImportExportArray must run before
 * UpdateImportExportValues adds cut and fill volumes into per-distance bins.
 */
using CommonLib;
using CommonLib.HelperCode;
using Microsoft.WindowsAPICodePack.Dialogs;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.Serialization;
using System.Threading;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media.Media3D;
using HashTable_Bits = System.UInt64;
using Point = System.Windows.Point;
using PropertyChangedRecursiveEventHandler = CommonLib.HelperCode.PropertyChangedRecursiveEventHandler;
using Vector = System.Windows.Vector;
using System.Collections.ObjectModel;
using System.Xml.Serialization;
using ClipperLib;
using EndType = ClipperLib.EndType;


namespace MapLib.Design_Tools
{
    /// <summary>
    /// Relies on setValue from NotifyPropertyChangedRecursive to raise notifications, which the
    /// constructor's handlers use to keep derived state in step.
    /// </summary>
    public class SweepLine : NotifyPropertyChangedRecursive, IDisposable
    {

        #region guideline generation

        /// <summary>
        /// Fraction v is the position between the bracketing profiles; e.g. profiles at 10 and 30
        /// with a query at 15 give v = (15 - 10) / (30 - 10) = 0.25. Returns null when there are no
        /// working profiles.
        /// </summary>
        [Obsolete("This won't handle profiles with differing numbers of nodes")]
        public SweepProfile GetInterpolatedProfile(double distanceAlongLine)
        {
            var (prevProfile, nextProfile) = GetProfileSegment(distanceAlongLine);

            // GetProfileSegment returns nulls only when there are no working profiles.
            if(prevProfile == null || nextProfile == null) return null;

            double v;
            // A single profile or an exact hit comes back as the same profile twice, so no
            // interpolation fraction is needed.
            if(prevProfile == nextProfile)
                v = 0;
            else
                  v = (distanceAlongLine - prevProfile.Distance) / (nextProfile.Distance - prevProfile.Distance);
            // Rejects any fraction outside the closed range 0 to 1.
            if (v < 0 || v > 1) throw new InvalidOperationException($"Invalid {v} value");

            return prevProfile.InterpolateWith(nextProfile, v);
        }

        /// <summary>
        /// Searches WorkingProfiles, which is sorted by Distance. Distances outside the covered
        /// range are clamped to the nearest end profile. E.g. with distances 0, 40 and 100 and a
        /// query of 55, the loop passes 0 and 40, then stops at 100 and returns (40, 100).
        /// </summary>
        public (SweepProfile PrevProfile, SweepProfile NextProfile) GetProfileSegment(double distanceAlongLine)
        {
            if(WorkingProfiles is null || !WorkingProfiles.Any()) return (null, null);
            // With one profile, every distance maps to that profile.
            if(WorkingProfiles.CountIs(1)) return (WorkingProfiles.First(), WorkingProfiles.First());

            if(distanceAlongLine <= WorkingProfiles.First().Distance)
                return (WorkingProfiles.First(), WorkingProfiles.First());
               else if(distanceAlongLine >= WorkingProfiles.Last().Distance)
                          return (WorkingProfiles.Last(), WorkingProfiles.Last());
                    else
                    {
                        // The first iteration leaves both on the first profile. After that,
                        // prevProfile trails nextProfile by one element.
                        var prevProfile = WorkingProfiles.First();
                        var nextProfile = prevProfile;

                        foreach(var p in WorkingProfiles)
                        {
                            prevProfile = nextProfile;
                            nextProfile = p;

                            var q = p.Distance;
                            // The strictly-greater test runs before the equality test. An exact
                            // match on p cannot also be greater, so it falls through to the (p, p)
                            // return.
                            if(q > distanceAlongLine) return (prevProfile, nextProfile);
                            if(q == distanceAlongLine) return (p, p);
                        }


                        //should never get here
                        return (nextProfile, nextProfile);
                    }
        }

        /// <summary>
        /// Starts from an empty mask sized by the raster store. If there are no points, that
        /// all-false mask is returned unchanged.
        /// </summary>
        public BitArray2D GetBitmask(RasterStoreFast rasterStore, CancellationToken cancellationToken = default)
        {
            var mask = rasterStore.MakeBitArray2D();
            if(Points is null || !Points.Any()) return mask;

            // Recomputed here so the buffer width reflects the current profiles or override.
            refreshMaxDistance();

            // Buffers the 2D path by MaxDistance, shaping the line ends according to EndType.
            var boundingPolygon = PolyLineUtils.GetBoundingPolygon(Points2D, MaxDistance, EndType, cancellationToken);

            // The grid cells inside the buffer polygon are the only ones set to true.
            var gridPoints = RasterMorphs.GridPointsInPolygonByScanLineOblique(rasterStore, boundingPolygon, cancellationToken)
                                         .ToList();

            foreach(var gp in gridPoints) mask[gp] = true;

            return mask;
        }


        /// <summary>
        /// An override, when set, wins outright. Otherwise each profile's reach is its edge-node
        /// offset plus the larger of a quarter of that offset and the batter's estimated reach,
        /// taking the larger side and rounding up. E.g. first node X = -8, last X = 12, left reach
        /// 3, right reach 1 gives max(8 + 3, 12 + 3) = 15. That stays below the floor of 25, so
        /// MaxDistance is 25.
        /// </summary>
        public void refreshMaxDistance()
        {
            if(MaxDistanceOverride is int v)
            {
                MaxDistance = v;
                return;
            }

            // Replaces the initial value of 50 with a floor of 25 before any profile can raise it.
            MaxDistance = 25; //some safe default.
            foreach(var profile in Profiles)
            {
                double cutDist = 0, fillDist = 0;
                if(profile.Nodes.Any())
                {
                    // The first node's offset is paired with the left batter and the last node's
                    // with the right batter. A profile with no nodes contributes only its batter
                    // reaches.
                    cutDist = System.Math.Abs(profile.Nodes.First().X);
                    fillDist = System.Math.Abs(profile.Nodes.Last().X);
                }

                var leftBatter = profile.BatterLeft;
                var rightBatter = profile.BatterRight;

                var cutLength = System.Math.Max(cutDist / 4, leftBatter.GetEstimatedReach());
                var fillLength = System.Math.Max(fillDist / 4, rightBatter.GetEstimatedReach());

                var bigger = (int) System.Math.Ceiling(System.Math.Max(cutDist + cutLength, fillDist + fillLength));
                MaxDistance = System.Math.Max(MaxDistance, bigger);
            }
        }

        /// <summary>
        /// Holds 50 until refreshMaxDistance first runs; only that method assigns it.
        /// </summary>
        public int MaxDistance { get; private set; } = 50;

        /// <summary>
        /// When set, refreshMaxDistance copies it into MaxDistance and skips the profile scan.
        /// </summary>
        public int? MaxDistanceOverride { get; set; }

        /// <summary>
        /// Profiles are added before the suppression flag is applied.
        /// </summary>
        public SweepLine(IEnumerable<SweepProfile> profiles = null, bool isPropertyChangesSuppressed = false)
        {
            if(profiles != null)
                Profiles.AddAll(profiles);
            IsPropertyChangesSuppressed = isPropertyChangesSuppressed;
            PropertyChanged += (s, e) =>
                               {
                                   // Rebuilds Points2D whenever a Points notification fires, so
                                   // the 2D path used by elevation and guideline code matches the
                                   // 3D points.
                                   if(e.PropertyName == nameof(Points)) Points2D = Points.ToPointsList();
                               };
            PropertyChangedRecursive += sweepLine_PropertyChangedRecursive;
        }

        /// <summary>
        /// Handles change paths reported from this object and its nested profiles.
        /// </summary>
        private void sweepLine_PropertyChangedRecursive(object sender, string propertyNames)
        {
            // On a closed line, every profile distance is wrapped into [0, perimeter) when any
            // Distance changes. E.g. with perimeter 100, -30 becomes (-30 % 100 + 100) % 100 = 70,
            // and 130 becomes 30.
            if(propertyNames.EndsWith(".Distance") && IsPolygon)
            { // keep values mod polyline length
                for(var i = 0; i < Profiles.Count; i++)
                {
                    var profile = Profiles[i];
                    var totalLength = PolyLineUtils.Length(Points.Concat(Points.Take(1)));
                    profile.Distance = (profile.Distance % totalLength + totalLength) % totalLength;
                }
            }
            // Invalidates the cached working list only after it has been built at least once.
            if(_workingProfiles != null && (propertyNames.Contains(nameof(SweepLine.Profiles)) ||
                                            propertyNames.Contains(typeof(SweepProfile).Name)))
                _workingProfilesStale = true;
        }


        /// <summary>
        /// Json.NET also invokes these callbacks, so Clone populates properties with notifications
        /// suppressed and turns them back on afterwards.
        /// </summary>
        [OnDeserializing]
        internal void OnDeserializingMethod(StreamingContext context) { IsPropertyChangesSuppressed = true; }

        [OnDeserialized]
        internal void OnDeserializedMethod(StreamingContext context) { IsPropertyChangesSuppressed = false; }


        /// <summary>
        /// Builds offset polylines that follow the path, one per guideline rank, across each run of
        /// consecutive profiles that share a guideline count. Offsets are interpolated linearly
        /// between profiles and bent around vertices by turnCorner. Each entry carries a flag that
        /// is true when the guide wraps a closed path.
        /// </summary>
        public List<(bool ClosedPath, List<Point> Guideline)> GetGuidelines()
        {
            //ClosedPath used to indicate when guide lines are produced from closed paths
            //and should thus be extended across the vertex to form closed curves

            //expecting client to utilise the boolean where closed curves are required

            var pathClosed = IsPolygon;

            // Only guides with at least two points, excluding queued leading partials, end up
            // here.
            var result = new List<(bool ClosedPath, List<Point> Guideline)>();

            // On closed paths this holds the leading fragment of a guide that starts before the
            // seam, so it can be appended to the trailing fragment.
            Queue<(bool ClosedPath, List<Point> Guideline)> partials = null; // beginning_0<--->0_end;

            // Sorted copy of the profiles. The phantom profiles added below never reach Profiles
            // itself.
            var profiles = Profiles.OrderBy(p => p.Distance)
                                   .ToList(); // ALWAYS work on a copy and ensure that we have some initial profile preceeding the path


            // index of last profile starting before start of polyline
            var iFrom = profiles.Count - 1; // better twice than too late ...

            // Picks the profile just before the first one at or after distance 0. E.g. distances
            // -5, 3, 20 give iFrom = 0; if none is non-negative, the last index is kept.
            for(var j = 0; j < profiles.Count; j++)
                if(profiles[j].Distance >= 0)
                {
                    iFrom = Math.Max(0, j - 1); // ... but not too early
                    break; // not less than this below, nor any further
                }

            var path = Points2D?.ToList();

            // Makes sure the last vertex repeats the first, so the final segment returns to the
            // start.
            if(pathClosed && path != null)
            {
                if(path.First() != path.Last())
                    path.Add(path[0]);
            }

            var pathLength = PolyLineUtils.Length(path);

            if(pathClosed)
            {
                partials = new Queue<(bool ClosedPath, List<Point> Guideline)>();

                // With at least three vertices and two profiles, adds wrap-around phantoms: one
                // before the start at last.Distance - pathLength using the last profile's
                // guidelines, and one past the end at first.Distance + pathLength using the
                // first's. E.g. pathLength 100 with profiles at 10 and 70 adds phantoms at -30 and
                // 110.
                if(path is { Count: >= 3 } && profiles.Count >= 2)
                {
                    var first = profiles.FirstOrDefault();
                    var last = profiles.LastOrDefault();

                    if(last.Distance > 0 && first.Distance >= 0)
                    {
                        // overtake the head going backwards
                        // note: we use the guidelines of the former profile, but assume the preceeding profile is positioned at the polyline head
                        var pp = new SweepProfile();
                        pp.Distance = last.Distance - pathLength;
                        pp.Guidelines = last.Guidelines;
                        profiles = profiles.Prepend(pp).ToList();
                    }

                    if(first.Distance < pathLength && last.Distance <= pathLength)
                    {
                        var cc = new SweepProfile();
                        cc.Distance = first.Distance + pathLength;
                        cc.Guidelines = first.Guidelines;
                        profiles = profiles.Append(cc).ToList();
                    }
                }
            }

            var prevProf = profiles.FirstOrDefault();
            if(profiles.Count > 0 && iFrom > 0) prevProf = profiles[iFrom];

            // Start segment and start distance of the run currently being traced. generateGuides
            // reads both, and the loop below advances them.
            var groupStartSegmentIndex = 0;
            double guideStartDistance = 0;
            List<double> distance = null;
            int[] profileSegmentIndex = null;

            // Needs a profile and at least two points; otherwise the result stays empty.
            if(prevProf != null && Points2D != null && Points2D.CountIsGreaterOrEqualTo(2))
            {
                var tt = 0.0;

                // distance[a] is the cumulative length to vertex a. E.g. vertices (0,0), (3,4),
                // (3,10) give 0, 5, 11.
                distance = new List<double>(path.Count) {tt};

                for(var a = 1; a < path.Count; a++)
                {
                    tt += (path[a - 1] - path[a]).Length;
                    distance.Add(tt);
                }

                // Segment index for each profile, clamped to the last segment so profiles past the
                // end still map to a real segment.
                profileSegmentIndex = profiles.Select(segmentIndexOf)
                                              .ToArray(); // where does a new distance cross into the next leg of path

                // When the guideline count changes between neighbours, the current run ends
                // halfway between them and the next run starts there. E.g. 2 guidelines at 20 and
                // 3 at 40 split the runs at 30.
                for(var iToBelow = iFrom + 1; iToBelow < profiles.Count; iToBelow++)
                {
                    var profile = profiles[iToBelow];
                    if(profile.Guidelines.Count != prevProf.Guidelines.Count)
                    {
                        // point on guide line so that last guideline end conist
                        var lastGuideDistance = 0.5 * (prevProf.Distance + profile.Distance);
                        var segmentIndexOfEndDistance =
                            PolyLineUtils.GetLineSegmentIndexFromDistance(path, lastGuideDistance);

                        generateGuides(iFrom, iToBelow, lastGuideDistance, segmentIndexOfEndDistance);

                        iFrom = iToBelow;
                        groupStartSegmentIndex = segmentIndexOfEndDistance;
                        guideStartDistance = lastGuideDistance;
                    }

                    prevProf = profile;
                }

                // The final run extends to the full path length and ends on the last segment.
                generateGuides(iFrom, profiles.Count, pathLength, path.Count - 2);
            }

            return result;

            int segmentIndexOf(SweepProfile prof) // convert profile distance to line segment index
            {
                // Min keeps the index within the last segment (path.Count - 2).
                return Math.Min(path.Count - 2, PolyLineUtils.GetLineSegmentIndexFromDistance(path, prof.Distance));
            }

            // Traces one polyline per guideline rank for profiles iFrom up to, but not including,
            // iToBelow, ending at distanceForEndOfGuide.
            void generateGuides(int iFrom, int iToBelow, double distanceForEndOfGuide, int segmentIndexOfEndDistance)
            {
                // A guide is closed only when a closed path is covered by a single run that spans
                // every profile.
                var closedGuide = pathClosed && iFrom == 0 && iToBelow == profiles.Count;
                var range = prevProf.Guidelines.Count;
                // A value of -1 means plain appending. A positive value switches addGuidePoint to
                // loop-avoiding insertion.
                var imaginaryGuideStartIndex = -1;
                var locals = default(GuideState);

                for(var g = 0; g < range; g++) // will be worked out by profile, but don't overthink it
                {
                    locals.guide = [];
                    locals.profile1 = profiles[iFrom];
                    // Offsets are sorted ascending, so the g-th guide pairs the g-th smallest
                    // offset of each profile.
                    locals.offset1 = locals.profile1.Guidelines.OrderBy(o => o).ToList()[g]; // use proportionate guide location
                    locals.k = groupStartSegmentIndex;
                    // Positions the window at the run's start vertex. The nextSegment call below
                    // then makes from to the start of the first segment being walked.
                    locals.to = path[locals.k];

                    // At the final vertex of a closed path, the look-ahead wraps to path[1],
                    // because path[0] repeats the last vertex. On an open path it degenerates to
                    // the same point with a nominal length of 1.
                    if(locals.k + 1 >= path.Count & pathClosed)
                    {
                        locals.then = path[1];
                        locals.nextSegmentLength = distance[1] - distance[0];
                    }
                    else
                        if(locals.k + 1 >= path.Count)
                        {
                            locals.then = path[locals.k];
                            locals.nextSegmentLength = 1;
                        }
                        else
                        {
                            locals.then = path[locals.k + 1];
                            locals.nextSegmentLength = distance[locals.k + 1] - distance[locals.k];
                        }

                    locals.unitStepNext = PolyLineUtils.GetUnitStep(locals.to, locals.then);
                    // Rotates the step a quarter turn, (x, y) to (y, -x); e.g. (1, 0) becomes (0,
                    // -1). Offsets are measured along this vector.
                    locals.unitShiftNext = new Vector(locals.unitStepNext.Y, -locals.unitStepNext.X);
                    nextSegment(ref locals);

                    // True only for a run starting at or past the path end, such as the phantom
                    // after the end.
                    var profile1IsBehindTail = locals.profile1.Distance >= pathLength;

                    var isIgnoredPartial = false;
                    // A start point is emitted when profile1 lies on or after the path start, or
                    // for a single-profile run on an open path.
                    if(locals.profile1.Distance >= 0 || (iFrom == iToBelow - 1 && !pathClosed))
                    {
                        // How far into the current segment the run starts; distance[k - 1] is the
                        // start of that segment. A negative value on a closed path marks the
                        // leading partial. Because the list is shared by reference, later points
                        // still accumulate in the queued fragment.
                        var extraDistance = guideStartDistance - distance[locals.k - 1];
                        if(pathClosed && extraDistance < 0 && !closedGuide)
                        {
                            // first (or last) partial
                            isIgnoredPartial = true;
                            partials.Enqueue((closedGuide, locals.guide));
                        }


                        addGuidePoint(
                                      locals.from + (locals.offset1 * locals.unitShift) +
                                      (Math.Max(0, extraDistance) * locals.unitStep), ref imaginaryGuideStartIndex, ref locals);

                        // Walks the vertices before profile1's segment at a constant offset.
                        while(locals.k <= profileSegmentIndex[iFrom]) // in starting segment
                        {
                            Point here = locals.from + (locals.offset1 * locals.unitShift) +
                                         (locals.unitStep * locals.segmentLength);
                            var comingIn = locals.to - locals.from;
                            var goingOut = locals.then - locals.to;

                            // note if we're looking at a partial it is extremely rare to need to look behind the start of
                            // the partial. Thus handling the start as the if above but avoiding extra distance adjustment
                            //	this should be revisited if anyone claims it creates weird artifacts
                            turnCorner(here, comingIn, goingOut, locals.offset1, locals.offset1, locals.offset1,
                                       ref imaginaryGuideStartIndex, ref locals);

                            nextSegment(ref locals);
                        }

                        // Distance from the current segment start to profile1, capped at the path
                        // end. The point there sits at profile1's own offset.
                        var distRemaining = Math.Min(locals.profile1.Distance,
                                                     pathLength) - distance[locals.k - 1];
                        // fastforward from a vertex location to the distance of the next profile
                        if(distRemaining > 0)
                        {
                            addGuidePoint(locals.from + (distRemaining * locals.unitStep) +
                                          (locals.offset1 * locals.unitShift), ref imaginaryGuideStartIndex, ref locals);
                        }
                    }

                    // Seeded with offset1 so the tail loop below has a valid offset even when
                    // there are no intermediate profiles.
                    locals.offset2 = locals.offset1;
                    for(var p = iFrom + 1; p < iToBelow; p++)
                    {
                        var profile2 = profiles[p];
                        locals.offset2 = profile2.Guidelines.OrderBy(o => o).ToList()[g];

                        // Pairs are traced only where profile2 is at or after the start and
                        // profile1 is not beyond the end.
                        if(profile2.Distance >= 0 && locals.profile1.Distance <= pathLength)
                        {
                            // When profile1 lies before the start, the guide begins at the segment
                            // start with the offset interpolated to distance 0.
                            if(locals.profile1.Distance < 0)
                            {
                                // no points yet added to guide because this point is offset2 on profile1, but is before the
                                // point at offset1 // BUT this shouldn't happen twice in a row and so is set up for already
                                // above

                                //?This if statement is only really needed in the rare case where a previous profile has ended
                                //?within the polyline
                                var offsetValue = offsetAt(0, ref locals, profile2);
                                addGuidePoint(locals.from + (offsetValue * locals.unitShift), ref imaginaryGuideStartIndex, ref locals);
                            }

                            // locals.profile1 ---- intermediate profiles where between vertices of polyline the guidelines can "cheat" by proceeding 
                            // in a straight line---- profile2
                            var offsetBef = locals.offset1;
                            // At each vertex up to profile2's segment, the offset is interpolated
                            // at that vertex's distance.
                            while(locals.k <= profileSegmentIndex[p])
                            {
                                var offset = offsetAt(distance[locals.k], ref locals, profile2);

                                Point outerCornerCertoOnSeg =
                                    locals.from + (offset * locals.unitShift) + (locals.unitStep * locals.segmentLength);

                                // At the last vertex or a straight continuation (identical unit
                                // steps), no corner is needed and a single point is enough.
                                if(locals.k == path.Count - 1 || locals.unitStep == locals.unitStepNext)
                                {
                                    addGuidePoint(outerCornerCertoOnSeg, ref imaginaryGuideStartIndex, ref locals);
                                }
                                else
                                {
                                    var comingIn = locals.to - locals.from;
                                    var goingOut = locals.then - locals.to;

                                    // Offset at the far end of the next segment, giving turnCorner
                                    // the outgoing offset line.
                                    var offsetNext = offsetAt(distance[locals.k] + locals.nextSegmentLength,
                                                              ref locals, profile2);

                                    turnCorner(outerCornerCertoOnSeg, comingIn, goingOut, offsetBef, offset, offsetNext,
                                               ref imaginaryGuideStartIndex, ref locals);
                                }

                                offsetBef = offset;
                                nextSegment(ref locals);
                            }

                            // fastforward to end
                            if(profile2.Distance > pathLength)
                            {
                                var offsetValue = offsetAt(pathLength, ref locals, profile2);
                                addGuidePoint(
                                              locals.from +
                                              ((distanceForEndOfGuide - distance[locals.k - 1]) *
                                               locals.unitStep) +
                                              (offsetValue * locals.unitShift), ref imaginaryGuideStartIndex, ref locals);
                            }
                            else // fastforward to profile
                            {
                                addGuidePoint(locals.from + ((profile2.Distance - distance[locals.k - 1]) *
                                                             locals.unitStep) + (locals.offset2 * locals.unitShift),
                                              ref imaginaryGuideStartIndex, ref locals);
                            }

                            // profile2 becomes the start of the next pair.
                            locals.profile1 = profile2;
                            locals.offset1 = locals.offset2;
                        }
                    }

                    // After the run's last profile, the guide continues at a constant offset2
                    // through the end segment, then stops at distanceForEndOfGuide.
                    if(locals.profile1.Distance < pathLength)
                    {
                        // finishing with the source polyline, any following profiles are ahead of polyline end

                        while(locals.k <= segmentIndexOfEndDistance) // in ending segment
                        {
                            Point here = locals.from + (locals.offset2 * locals.unitShift) +
                                         (locals.unitStep * locals.segmentLength);

                            // turnCorner reads the last guide point, so an empty guide is skipped
                            // and reported instead.
                            if(locals.guide.Count > 0)
                            {
                                var comingIn = locals.to - locals.from;
                                var goingOut = locals.then - locals.to;
                                turnCorner(here, comingIn, goingOut, locals.offset2, locals.offset2, locals.offset2,
                                           ref imaginaryGuideStartIndex, ref locals);
                            }
                            else
                            {
                                Telemetry.Warn("Avoided out-of-range-index exception by not outputting guide points",
                                               ("Profile count", profiles.Count),
                                               ("profile1.Distance", locals.profile1.Distance),
                                               ("Path length", pathLength));
                            }

                            nextSegment(ref locals);
                        }

                        // fastforward to guide end
                        addGuidePoint(
                                      locals.from + (locals.offset2 * locals.unitShift) +
                                      ((distanceForEndOfGuide - distance[locals.k - 1]) * locals.unitStep),
                                      ref imaginaryGuideStartIndex, ref locals);
                    }

                    // Closes the loop for a whole closed guide, or joins the trailing fragment to
                    // the leading one across the seam.
                    if(closedGuide || (pathClosed & profile1IsBehindTail))
                    {
                        // last partial
                        if(iToBelow == profiles.Count)
                        {
                            var comingIn = locals.to - locals.from;
                            var goingOut = locals.then - locals.to;
                            // in a closed path, we need profiles to bookend and wrap around the account
                            var boumt = locals.guide[locals.guide.Count - 1];
                            // replace boumt with a more accurate offset
                            locals.guide.RemoveAt(locals.guide.Count - 1);

                            if (closedGuide)
                            {
                                var boumt1 = locals.guide[0];
                                while (boumt1.X == locals.guide[0].X && boumt1.Y == locals.guide[0].Y)
                                    locals.guide.RemoveAt(0);
                            }
                            
                            turnCorner(boumt, comingIn, goingOut, locals.offset2, locals.offset2, locals.offset2,
                                       ref imaginaryGuideStartIndex, ref locals);
 
                            // Appends the queued leading partial, minus its repeated leading
                            // points, so the guide continues across the start vertex.
                            if(pathClosed & profile1IsBehindTail)
                            {
                                var prevPartial = partials.Dequeue();
                                var nextPartial = prevPartial.Item2;

                                //Try eliminating duplicate leading points
                                Point startPoint = nextPartial[0];
                                int i = 0;
                                while (i < nextPartial.Count && startPoint.X == nextPartial[i].X && startPoint.Y == nextPartial[i].Y)
                                    i++;

                                foreach (var pt in nextPartial.Skip(i))
                                    addGuidePoint(pt, ref imaginaryGuideStartIndex, ref locals);
                            }
                        }
                    }

                    // Single-point guides and the queued leading partial are left out of the
                    // result.
                    if(locals.guide.Count > 1 && !isIgnoredPartial) result.Add((closedGuide, locals.guide));
                }
            }

            // Slides the from/to/then window one vertex forward, carrying the look-ahead steps and
            // shifts into the current ones. Afterwards to is path[k] and from is path[k - 1].
            void nextSegment(ref GuideState locals)
            {
                locals.k++;
                locals.from = locals.to;
                locals.to = locals.then;
                locals.segmentLength = locals.nextSegmentLength;

                if(locals.k + 1 >= path.Count)
                {
                    // Closed paths wrap to path[1]. Open paths extrapolate a straight continuation
                    // of the same length past the last vertex.
                    if(pathClosed)
                    {
                        locals.then = path[1];
                        locals.nextSegmentLength = distance[1] - distance[0];
                    }
                    else
                    {
                        // hypothetical approach to stack profiles a little beyond the end of the line in order to "angle against" a batter
                        // that's yet to exist.
                        locals.then = locals.to + (locals.to - locals.from);
                        locals.nextSegmentLength = locals.segmentLength;
                    }
                }
                else
                {
                    locals.then = path[locals.k + 1];
                    locals.nextSegmentLength = distance[locals.k + 1] - distance[locals.k];
                }

                locals.unitStep = locals.unitStepNext;
                locals.unitStepNext = PolyLineUtils.GetUnitStep(locals.to, locals.then);
                locals.unitShift = locals.unitShiftNext;
                locals.unitShiftNext = new Vector(locals.unitStepNext.Y, -locals.unitStepNext.X);
            }

            // Linear interpolation of the offset by distance between profile1 and profile2. E.g.
            // offsets 2 at 10 and 6 at 30 give 4 at distance 20. When both profiles sit at the
            // same distance, their mean is used.
            static double offsetAt(double dist, ref GuideState locals, SweepProfile profile2)
            {
                if(locals.profile1.Distance != profile2.Distance)
                    return locals.offset1 + ((locals.offset2 - locals.offset1) *
                                             (dist - locals.profile1.Distance) /
                                             (profile2.Distance - locals.profile1.Distance));

                return 0.5 * (locals.offset1 + locals.offset2);
            }

            // Normally skips a point identical to the last one. In loop-avoiding mode it defers to
            // AddPointWithoutLoops and returns to normal mode once that reports true.
            static void addGuidePoint(Point point, ref int imaginaryGuideStartIndex, ref GuideState locals)
            {
                if(imaginaryGuideStartIndex > 0)
                {
                    // often simpler to just append point, but if this happens to extrude a loop because we're at the end of the guideline we'll end up
                    // overwriting points significant to the node before the transition to cutting uphill.
                    if(PolyLineUtils.AddPointWithoutLoops(locals.guide, point))
                        imaginaryGuideStartIndex = -1;
                }
                else
                    if(locals.guide.Count == 0 || (locals.guide[locals.guide.Count - 1].X != point.X ||
                                                   locals.guide[locals.guide.Count - 1].Y != point.Y))
                        locals.guide.Add(point);
            }

            // Chooses how the offset line bends at vertex to: an arc on the outside of the turn,
            // the intersection of the incoming and outgoing offset segments on the inside, the
            // angle bisector, or a fallback that enters loop-avoiding mode.
            static void turnCorner(Point carryOnToEndOfSegmentPt,
                                   Vector comingIn, Vector goingOut, double offsetBef, double offsetNow, double offsetAft,
                                   ref int imaginaryGuideStartIndex, ref GuideState locals)
            {
                // The sign of the 2D cross product of the incoming and outgoing vectors gives the
                // turn direction.
                var lecturn = (comingIn.X * goingOut.Y) - (comingIn.Y * goingOut.X) < 0;
                var unitTurn = Vector.AngleBetween(goingOut, comingIn);

                // Interior angle at the vertex: 180 for a straight continuation, 90 for a
                // right-angle turn.
                var endAngle = 180 - System.Math.Abs(unitTurn);

                var outerTurn = UnitConversions.Rad2Deg(lecturn ?
                                                            offsetBef / locals.segmentLength +
                                                            offsetAft / locals.nextSegmentLength
                                                                      : -offsetBef / locals.segmentLength -
                                                                        offsetAft / locals.nextSegmentLength);

                // the point where these two lines intersect is the point of intersection of (corner + offsetNow * unitShiftNext) and (corner + offsetAft * unitShiftNext + unitStepNext * nextSegmentLength)
                var offsetIntersect =
                    PolyLineUtils.FindIntersectionOfLineSegmentWithLineSegment(
                                                                               locals.guide[locals.guide.Count - 1], carryOnToEndOfSegmentPt,
                                                                               locals.to + (offsetNow * locals.unitShiftNext),
                                                                               locals.to + (offsetAft * locals.unitShiftNext) +
                                                                               (locals.unitStepNext *
                                                                                locals.nextSegmentLength), true);

                // Turn direction combined with the sign of the offset selects the outside of the
                // corner, where the guide sweeps around the vertex at radius offsetNow.
                if(lecturn ^ offsetNow > 0)
                {
                    addGuidePoint(carryOnToEndOfSegmentPt, ref imaginaryGuideStartIndex, ref locals);

                    // Splits the sweep into pieces of at most 20 degrees of the interior angle.
                    // E.g. endAngle 90 gives 5 parts of 18 degrees of turn each and 4 intermediate
                    // points.
                    var parts = (int) System.Math.Ceiling(endAngle / 20.0);
                    var angleUpdate = unitTurn / parts;
                    for(var i = 1; i < parts; i++)
                        addGuidePoint(
                                      locals.to + (offsetNow * locals.unitShift.Rotate(i * angleUpdate)),
                                      ref imaginaryGuideStartIndex, ref locals);
                    addGuidePoint(locals.to + (offsetNow * locals.unitShiftNext), ref imaginaryGuideStartIndex, ref locals);
                }
                else if(offsetIntersect != null)
                {
                    addGuidePoint(offsetIntersect.Value, ref imaginaryGuideStartIndex, ref locals);
                }
                else
                    if(outerTurn < endAngle)
                    {
                        // The bisector point is offsetNow / sin(endAngle / 2) from the vertex;
                        // e.g. offset 2 at a 90-degree corner gives about 2.83.
                        var dist = offsetNow / System.Math.Sin(UnitConversions.Deg2Rad(endAngle / 2));
                        var angularBisector = -locals.unitStep.Rotate(-endAngle / 2);
                        addGuidePoint(locals.to + (dist * angularBisector), ref imaginaryGuideStartIndex, ref locals);
                    }
                    else
                    {
                        // most common end of looped guide

                        // preferred approach is to put corner + offsetNow * unitShiftNext at end of guide, but that may break down in extreme skewing in conditions
                        addGuidePoint(carryOnToEndOfSegmentPt, ref imaginaryGuideStartIndex, ref locals);
                        addGuidePoint(locals.to + (offsetNow * locals.unitShiftNext), ref imaginaryGuideStartIndex, ref locals);
                        // Later points go through loop-avoiding insertion until one is accepted.
                        imaginaryGuideStartIndex = locals.guide.Count;
                    }
            }
        }

        /// <summary>
        /// Walking cursor shared by generateGuides and its helpers: the current segment (from to
        /// to), the look-ahead vertex then, their lengths, unit steps and shifts, and the active
        /// profile offsets and guide list.
        /// </summary>
        private struct GuideState
        {
            public int k;
            public Point from;
            public Point to;
            public Point then;
            public double segmentLength;
            public double nextSegmentLength;
            public Vector unitStep;
            public Vector unitStepNext;
            public Vector unitShift;
            public Vector unitShiftNext;
            public SweepProfile profile1;
            public double offset1;
            public double offset2;
            public List<Point> guide;
        }

        // reverse of PolyLineUtils.PartialSumArrayDistances
        public double GetMidDistanceTryAfter(SweepProfile selectedSweepProfile)
        {
            // Midpoint between the selected profile and the next one by distance; e.g. 20 and 50
            // give 35. The last profile returns the polyline length.
            var profiles = Profiles.OrderBy(p => p.Distance).ToList();
            var start = selectedSweepProfile.Distance;

            var index = profiles.IndexOf(selectedSweepProfile);
            if(index == profiles.Count - 1) return PolyLineUtils.Length(Points);

            var end = profiles[index + 1].Distance;

            return ((end - start) / 2) + start;
        }
        #endregion
        /// <summary>
        /// Controls how a forced design elevation replaces the existing surface: only when higher
        /// (FillOnly), only when lower (CutOnly), or always (Force). The value 0 is not a member,
        /// and getForceOrCutFill throws for it.
        /// </summary>
        public enum SweepLineType
        {
            FillOnly = 1,
            CutOnly = 2,
            Force = 3
        }


        /// <summary>
        /// Force is the default, so design values replace the surface unconditionally.
        /// </summary>
        private SweepLineType _priority = SweepLineType.Force;
        private IEnumerable<Point3D> _points;
        private IEnumerable<Point> _points2D;
        /// <summary>
        /// Each import/export bin covers 2 * pixelWidth of line length.
        /// </summary>
        public const double PIXELS_IN_IMPORT_EXPORT_BIN = 2;

        /// <summary>
        /// Converts the grid cell to UTM and forwards to the point overload.
        /// </summary>
        public double GetElevationForPoint(RasterStoreFast existingSurface, PoInt gridPoint, out double distanceAlongLine, double? distanceFromLine = null)
        {
            var pointInUTM = RasterMorphs.GridPoint2UTM(existingSurface, gridPoint);
            return GetElevationForPoint(existingSurface, pointInUTM, out distanceAlongLine, distanceFromLine);
        }

        public double GetElevationForPoint(RasterStoreFast existingSurface, PoInt gridPoint)
        {
            var pointInUTM = RasterMorphs.GridPoint2UTM(existingSurface, gridPoint);
            return GetElevationForPoint(existingSurface, pointInUTM, out _);
        }

        /// <summary>
        /// Throws when there are no profiles or no points. distanceFromLine, when not supplied, is
        /// the perpendicular distance to the nearest segment, positive on the right side.
        /// </summary>
        public double GetElevationForPoint(RasterStoreFast existingSurface, Point utmPoint, out double distanceAlongLine, double? distanceFromLine = null)
        {

            if(WorkingProfiles is null || !WorkingProfiles.Any())
                throw new InvalidOperationException("No profiles have been set");
            if(Points2D is null || !Points2D.Any())
                throw new InvalidOperationException("No points in line");

            var path = Points2D as List<Point> ?? Points2D.ToList();

            var (p2l, segment) = PolyLineUtils.GetNearestPointAndSegmentOnLine(path, utmPoint, out var segmentIndex);

            // An index of -1 from the nearest-segment search is treated as the first segment.
            if(segmentIndex == -1) segmentIndex = 0;
            distanceAlongLine = PolyLineUtils.DistanceOfPointAlongLine(path, p2l);
            var isRightSideOfLine = PolyLineUtils.IsRightSideOfLine(utmPoint, path, segmentIndex);
            if(!distanceFromLine.HasValue)
            {
                distanceFromLine = PolyLineUtils.DistanceOfPointToLine(segment.From, segment.To, utmPoint, false) *
                                   (isRightSideOfLine ? 1 : -1);
            }


            // The anchor is the pose on the 3D line at the projected distance, so anchor.Z is the
            // line's own elevation.
            var anchor = PolyLineUtils.PoseAtDistanceAlongLine2D(Points, distanceAlongLine);

            anchor = anchor.ButTryMakeRight(utmPoint, isRightSideOfLine);

            // A single profile is evaluated directly, with no bracketing or weighting.
            if(WorkingProfiles.CountIs(1))
            {
                var singleProfileAlerted = WorkingProfiles.First().GetElevation(distanceFromLine.Value, anchor, existingSurface);
                return getForceOrCutFill(singleProfileAlerted.force, singleProfileAlerted.cut, singleProfileAlerted.fill, existingSurface, anchor, distanceFromLine.Value, utmPoint, isRightSideOfLine, WorkingProfiles.First());
            }


            var (prevProfile, nextProfile) = GetProfileSegment(distanceAlongLine);
            // Falls back to the existing surface, or its NullValue, when no bracketing profiles
            // are found.
            if(prevProfile is null || nextProfile is null)
            {
                var inv = existingSurface.GetElevation(utmPoint);
                return inv ?? existingSurface.NullValue;
            }

            if(prevProfile == nextProfile)
            {
                //there is only (at least at this point) one profile at distanceFromLine - no need to interpolate or weight.
                var alerted = prevProfile.GetElevation(distanceFromLine.Value, anchor, existingSurface);
                return getForceOrCutFill(alerted.force, alerted.cut, alerted.fill, existingSurface, anchor, distanceFromLine.Value, utmPoint, isRightSideOfLine, prevProfile);
            }

            //get the weighting for each of the two nodes:
            var weighting = distanceAlongLine == prevProfile.Distance || nextProfile.Distance == prevProfile.Distance
                                ? 0
                                : (distanceAlongLine - prevProfile.Distance) / (nextProfile.Distance - prevProfile.Distance);

            //the classic cross-section between the anchor at the left and right offset
            var nearCSBed = PolyLineUtils.Interpolate(prevProfile.Nodes.First().Location, nextProfile.Nodes.First().Location, weighting);
            // Near and far edges of the cross-section are the first and last nodes of both
            // profiles, blended by the along-line weighting.
            var farCSbed = PolyLineUtils.Interpolate(prevProfile.Nodes.Last().Location, nextProfile.Nodes.Last().Location, weighting);

            //handle the ceiling and floor in the classic cross-section
            if(prevProfile.Nodes.First().Positioning == NodeRule.Surface || nextProfile.Nodes.First().Positioning == NodeRule.Surface)
            {
                // Surface-positioned edge nodes are re-evaluated using the difference between the
                // existing surface at the node's offset and the anchor elevation.
                var ct = anchor.OffsetRight(nearCSBed.X);
                var surfaceValue = existingSurface.GetElevation(ct);
                var baseSurface = anchor.Z;
                var difference = surfaceValue - baseSurface;
                nearCSBed = PolyLineUtils.Interpolate(prevProfile.Nodes.First().GetLocation(difference),
                                                     nextProfile.Nodes.First().GetLocation(difference), weighting);
            }

            if(prevProfile.Nodes.Last().Positioning == NodeRule.Surface || nextProfile.Nodes.Last().Positioning == NodeRule.Surface)
            {
                var dt = anchor.OffsetRight(farCSbed.X);
                var surfaceValue = existingSurface.GetElevation(dt);
                var baseSurface = anchor.Z;
                var difference = surfaceValue - baseSurface;
                farCSbed = PolyLineUtils.Interpolate(prevProfile.Nodes.Last().GetLocation(difference),
                                                    nextProfile.Nodes.Last().GetLocation(difference), weighting);
            }


            // Beyond either edge node, the point falls in the batter zone.
            if(distanceFromLine < nearCSBed.X || distanceFromLine > farCSbed.X)
            {
                //full flat poly
                var prevBatter = isRightSideOfLine ? prevProfile.BatterRight : prevProfile.BatterLeft;
                var nextBatter = isRightSideOfLine ? nextProfile.BatterRight : nextProfile.BatterLeft;

                double cut, fill;

                //handle the null category
                if(prevBatter.Cut == 90)
                    cut = nextBatter.Cut; //this is null
                else if(nextBatter.Cut == 90)
                    cut = prevBatter.Cut; //this is null
                else
                    cut = weight(prevBatter.Cut, nextBatter.Cut, weighting);

                // As with a cut of 90, a fill of -90 marks an absent value, so the other profile's
                // fill is used without blending.
                if(prevBatter.Fill == -90)
                    fill = nextBatter.Fill; //this is null
                else if(nextBatter.Fill == -90)
                    fill = prevBatter.Fill; //this is null
                else
                    fill = weight(prevBatter.Fill, nextBatter.Fill, weighting);

                // Minimum and maximum batter lengths are blended linearly with the same weighting.
                var minLengthCut = weight(prevBatter.MinLengthCut, nextBatter.MinLengthCut, weighting);
                var minLengthFill = weight(prevBatter.MinLengthFill, nextBatter.MinLengthFill, weighting);
                var maxLength = weight(prevBatter.MaxLength, nextBatter.MaxLength, weighting);

                //find the cut fill
                var furthestX = distanceFromLine >= farCSbed.X ? farCSbed : nearCSBed;
                // The batter is measured from whichever edge the point lies beyond.
                var (cutReading, fillReading) = SweepBatter.GetElevation(cut, fill, maxLength, anchor.Z, distanceFromLine.Value, furthestX);

                // Horizontal distance past that edge, compared against the minimum batter lengths.
                var dd = Math.Abs((double)(distanceFromLine - furthestX.X));
                //just return (or existingSurface?)
                var here = existingSurface.GetElevation(anchor.X, anchor.Y);
                return getCutFillBatterOnly(anchor.Z, here, cutReading, fillReading, existingSurface.GetElevation(utmPoint) ?? existingSurface.NullValue, dd, minLengthCut, minLengthFill);
            }


            //interpolate between the two
            var previousPointX = isRightSideOfLine ? prevProfile.Nodes.Last().X : prevProfile.Nodes.First().X;
            // Inside the cross-section, each profile is sampled at the same fraction of its own
            // edge offset. E.g. offset 3 with a blended edge at 6 gives 0.5, so edges at 4 and 8
            // are sampled at 2 and 4.
            var nextPointx = isRightSideOfLine ? nextProfile.Nodes.Last().X : nextProfile.Nodes.First().X;

            var ratio = (isRightSideOfLine ? farCSbed : nearCSBed).X;
            var interpDist = (double)(distanceFromLine / ratio);
            // A 0/0 case, with zero offset and a zero edge, is mapped to the centre.
            if(double.IsNaN(interpDist)) interpDist = 0;

            var prv = prevProfile.GetElevation(previousPointX * interpDist, anchor, existingSurface);
            var prev = getForceOrCutFill(prv.force, prv.cut, prv.fill, existingSurface, anchor, distanceFromLine, utmPoint, isRightSideOfLine, prevProfile);

            var nxt = nextProfile.GetElevation(nextPointx * interpDist, anchor, existingSurface);
            var next = getForceOrCutFill(nxt.force, nxt.cut, nxt.fill, existingSurface, anchor, distanceFromLine, utmPoint, isRightSideOfLine, nextProfile);

            // Weighting 0 returns the previous profile's value, and 1 returns the next.
            return weight(prev, next, weighting);

            // Linear blend; e.g. 10 and 20 at 0.25 give 12.5. Equal inputs are returned unchanged.
            static double weight(double up, double adv, double weighting) => up != adv ? up * (1 - weighting) + adv * weighting : up;

        }

        /// <summary>
        /// Chooses between the cut reading, the fill reading and the existing elevation. Within the
        /// minimum length of an edge, a reading is taken regardless of Priority if it matches the
        /// centre situation (design below ground for cut, above for fill). Otherwise cut applies
        /// when not FillOnly and at or below ground, and fill when not CutOnly and at or above
        /// ground. E.g. ground 100, cut 98, no fill, distance 5, minimum 2, Force returns 98.
        /// </summary>
        private double getCutFillBatterOnly(double profileCenterValue, double? elevationCenterValue, double? cutValue, double? fillValue, double sourceElevation,
                                            double batterDistance, double minCutLength, double minFillLength)
        {
            var retVal = sourceElevation;
            bool cutTooHigh = cutValue is double && batterDistance <= minCutLength && (fillValue == null || profileCenterValue < elevationCenterValue);
            bool fillTooLow = fillValue is double && batterDistance <= minFillLength && (cutValue == null || profileCenterValue > elevationCenterValue);
            var higherFill = cutValue is double newCut && Priority != SweepLineType.FillOnly && !fillTooLow && (cutValue <= sourceElevation);
            var lowerFill = fillValue is double newFill && Priority != SweepLineType.CutOnly && !cutTooHigh && fillValue >= sourceElevation;
            if(cutTooHigh || higherFill)
                retVal = cutValue.Value;
            else if(fillTooLow || lowerFill)
                retVal = fillValue.Value;


            // Results within 0.0001 of the existing elevation snap to it exactly.
            if (Math.Abs(retVal - sourceElevation) < .0001) retVal = sourceElevation;
            return retVal;
        }

        /// <summary>
        /// Exact equality of the first and last 3D points. A single-point line also counts; a null
        /// or empty line does not.
        /// </summary>
        public bool IsPolygon => Points != null && Points.Any() && Points.First() == Points.Last();



        internal void PrepareImportExportArray(double pixelWidth)
        {
            // One bin per 2 * pixelWidth plus one; e.g. length 100 and pixelWidth 5 give ceil(10)
            // + 1 = 11 bins.
            ImportExportValues = new CutFill[(int)Math.Ceiling((PolyLineUtils.Length(Points2D) / (2 * pixelWidth)) + 1)];
        }

        internal void UpdateImportExportValues(double distanceAlongLine, double pixelWidth, double value)
        {
            // Distances outside the array are ignored. The lock on the array instance guards
            // concurrent additions to the same bins.
            var index = (int)Math.Floor((distanceAlongLine / (2 * pixelWidth)));
            lock(ImportExportValues)
            {
                if(index >= 0 && index < ImportExportValues.Length)
                {
                    // Positive values add to Fill; negative values add their magnitude to Cut.
                    if(value > 0)
                        ImportExportValues[index].Fill += (float)value;
                    else
                        ImportExportValues[index].Cut -= (float)value;
                }

            }

        }

        public SweepLineType Priority
        {
            get => _priority;
            set => setValue(ref _priority, value);
        }

        /// <summary>
        /// A forced value is applied according to Priority, falling back to the existing elevation
        /// when Priority rejects it. Without one, the batter choice is made using the distance past
        /// the edge node on the point's side.
        /// </summary>
        private double getForceOrCutFill(double? forceValue, double? cutValue, double? fillValue, RasterStoreFast existingSurface,
                                        Pose anchor, double? distanceFromLine, Point utmPoint, bool isRightSideOfLine, SweepProfile profile)
        {

            var sourceVal = existingSurface.GetElevation(utmPoint);
            var sourceValue = sourceVal ?? existingSurface.NullValue;
            if(forceValue is double force)
            {
                //remember in the cut-only case e.g. if the corner- node is equal to the existing surface, then there's no
                //cut at all in that direction. force is being given below
               
                switch(Priority)
                {
                    case SweepLineType.FillOnly:
                        if(force > sourceValue) return(force);
                        break;
                    case SweepLineType.CutOnly:
                        if(force < sourceValue) return(force);
                        break;
                    case SweepLineType.Force:
                        return (force); //force layers
                    default:
                        throw new ArgumentException("Unknown Priority type: "+Priority.Description());
                }

                return (sourceValue);
            }

            // The right side uses the last node and BatterRight; the left side uses the first node
            // and BatterLeft.
            var last = isRightSideOfLine ? profile.Nodes.Last() : profile.Nodes.First();
            var current = Math.Abs(distanceFromLine.Value - last.X);
            var mCl = (isRightSideOfLine ? profile.BatterRight : profile.BatterLeft).MinLengthCut;
            var mFl = (isRightSideOfLine ? profile.BatterRight : profile.BatterLeft).MinLengthFill;
            //just return (or existingSurface?)
            var here = existingSurface.GetElevation(anchor.X, anchor.Y);
            return getCutFillBatterOnly(anchor.Z, here, cutValue, fillValue, sourceValue, current, mCl, mFl);
        }


        #region member variables

        private object _tag;
        /// <summary>
        /// Empty until PrepareImportExportArray sizes it.
        /// </summary>
        private CutFill[] _importExportValues = Array.Empty<CutFill>();
        private string _name = string.Empty;
        /// <summary>
        /// Readonly, so Profiles always exposes the same collection instance.
        /// </summary>
        private readonly ObservableCollection<SweepProfile> _profiles = new ObservableCollection<SweepProfile>();


        /// <summary>
        /// Setting the points raises the notification that rebuilds Points2D and marks the working
        /// profiles for rebuilding.
        /// </summary>
        public IEnumerable<Point3D> Points
        {
            get => _points;
            set
            {
                setValue(ref _points, value);
                _workingProfilesStale = true;
            }
        }

        [JsonIgnore]
        public IEnumerable<Point> Points2D
        {
            get
            {
                // Built lazily from Points when not yet set.
                if(_points2D is null) setValue(ref _points2D, Points?.ToPointsList());
                return _points2D;
            }
            private set
            {
                setValue(ref _points2D, value);
            }
        }

        [JsonIgnore]
        public CutFill[] ImportExportValues
        {
            get => _importExportValues;
            set => setValue(ref _importExportValues, value);
        }

        public string Name
        {
            get => _name;
            set => setValue(ref _name, value);
        }
        #endregion



        public ObservableCollection<SweepProfile> Profiles => _profiles;

        /// <summary>
        /// Starts stale, so the first read of WorkingProfiles builds the list.
        /// </summary>
        private bool _workingProfilesStale = true;
        /// <summary>
        /// Used by GetBitmask for the shape of the buffer at the line ends.
        /// </summary>
        private ClipperLib.EndType _endType = ClipperLib.EndType.etOpenButt;

        private List<SweepProfile> _workingProfiles { get; set; }

        /// <summary>
        /// Sorted copy of Profiles, cached until marked stale. On closed lines with a profile count
        /// other than one, clones shifted by one perimeter are added at both ends so distances near
        /// the seam still have a bracketing pair. E.g. perimeter 100 with profiles at 10 and 70
        /// gives -30, 10, 70, 110.
        /// </summary>
        [JsonIgnore] [XmlIgnore] internal List<SweepProfile> WorkingProfiles
        {
            get
            {
                if(!_workingProfilesStale) return _workingProfiles;

                List<SweepProfile> result = Profiles.OrderBy(p => p.Distance).ToList();

                if(IsPolygon && result.Count != 1)
                {
                    // add something that distinguishes each overtake into its leading that it's the last and the nextprofile>last
                    var first = result.First();
                    var last = result.Last();

                    var sp1 = first.Clone();
                    sp1.Distance = first.Distance + PolyLineUtils.Length(Points);
                    result.Add(sp1);

                    var sp0 = last.Clone();
                    sp0.Distance = last.Distance - PolyLineUtils.Length(Points);
                    result.Insert(0,sp0);
                }



                _workingProfilesStale = false;
                return _workingProfiles = result;
            }

        }

        public ClipperLib.EndType EndType
        {
            get => _endType;
            set => setValue(ref _endType, value);
        }

        /// <summary>
        /// Deep copy via a JSON round trip. Members marked JsonIgnore, such as Points2D,
        /// ImportExportValues and Tag, are not carried over.
        /// </summary>
        public virtual SweepLine Clone() => JsonConvert.DeserializeObject<SweepLine>(JsonConvert.SerializeObject(this));

        /// <summary>
        /// Same round trip, deserialized as T.
        /// </summary>
        public T Clone<T>() => JsonConvert.DeserializeObject<T>(JsonConvert.SerializeObject(this));


        /// <summary>
        /// Forwards to the base only while not yet disposed.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if(!Disposed)
            {
                base.Dispose(disposing);
            }

        }

        /// <summary>
        /// Excluded from JSON and XML serialization, so clones do not keep it.
        /// </summary>
        [JsonIgnore] [XmlIgnore]
        public object Tag { get => _tag; set => setValue(ref _tag, value); } //used to carry project-specific notation/anything attached to Sweepline
    }
}
