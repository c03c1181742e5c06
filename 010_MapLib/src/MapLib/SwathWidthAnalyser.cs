using CommonLib.HelperCode;
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO.Packaging;
using System.Linq;
using System.Threading;

using TwoDTree.Double;
using Tuple = System.Tuple;

namespace MapLib
{
    public static class SwathWidthAnalyser
    {
        public static readonly double MAX_SEARCH_RADIUS = 75; // distance to search for points within
        public static readonly double SEARCH_RADIUS_THRESHOLD = 2; // cm to add to search radius for left or right points
        public static readonly double SEARCH_ANGLE_IN_DEGREE = 15; // angles within this radius can be on a different row
        public static readonly double DRIVING_ANGLE_EPS_IN_DEGREE = 15; // angles within this radius are on the same row

        
        public static readonly double MAX_SEARCH_RADIUS_SQUARED = Math.Pow(MAX_SEARCH_RADIUS, 2);
        public static readonly double SEARCH_RADIUS_THRESHOLD_SQUARED = Math.Pow(SEARCH_RADIUS_THRESHOLD, 2); // cm to add to search radius for left or right points
        public static readonly double SEARCH_ANGLE_IN_DEGREE_SQUARED = Math.Pow(SEARCH_ANGLE_IN_DEGREE, 2); // angles within this radius can be on a different row
        public static readonly double DRIVING_ANGLE_EPS_IN_DEGREE_SQUARED = Math.Pow(DRIVING_ANGLE_EPS_IN_DEGREE, 2); // angles within this radius are on the same row
        
        private static List<double> getSwathWidths(TrackPoints trackData, ProgressChangedEventHandler onProgressChanged = null, CancellationToken cancellationToken = default)
        {
            var swathWidths = new List<double>();

            try
            {
                var kdTree = trackData.GetKdTree(cancellationToken);

                cancellationToken.ThrowIfCancellationRequested();

                var tempSearchRadius = MAX_SEARCH_RADIUS;

                var totalPoints = trackData.Count();
                var prevProgress = 0;

                //Loop through first sweath and see how many neighours are on the  right hand side
                for (int currentPointIndex = 0; currentPointIndex < totalPoints; currentPointIndex++)
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    var currentPoint = trackData.get(currentPointIndex);
                    var points = kdTree.RadialSearchSortedNodes(currentPoint.GetPosition().X, currentPoint.GetPosition().Y, MAX_SEARCH_RADIUS, cancellationToken);

                    var normalDirectionInDegree = (currentPoint.GetHeading() + 90);

                    double? shortSwathValue = null;

                    for (int innerPointIndex = 0; innerPointIndex < points.Count(); innerPointIndex++)
                    {
                        cancellationToken.ThrowIfCancellationRequested();

                        var point = points[innerPointIndex];

                        if (point.Key < SEARCH_RADIUS_THRESHOLD_SQUARED)
                            continue;

                        var innerTrackPoint = point.Value.Value;
                        var directionInDegree = AngleCalcs.GetVectorDirectionsInDegree(currentPoint.GetPosition(), innerTrackPoint.GetPosition());

                        //is innerTrackPoint on the right hand side or left hand side of current point
                        if (Math.Abs(AngleCalcs.NormalizeAngle180To180(directionInDegree - normalDirectionInDegree)) > SEARCH_ANGLE_IN_DEGREE &&
                            Math.Abs(AngleCalcs.NormalizeAngle180To180(directionInDegree - normalDirectionInDegree + 180)) > SEARCH_ANGLE_IN_DEGREE
                            )
                        {
                            //neither right hand side nor left  hand side
                            continue;
                        }

                        if (Math.Abs(AngleCalcs.NormalizeAngle180To180(currentPoint.GetHeading() - innerTrackPoint.GetHeading())) > DRIVING_ANGLE_EPS_IN_DEGREE &&
                        Math.Abs(AngleCalcs.NormalizeAngle180To180(currentPoint.GetHeading() - innerTrackPoint.GetHeading() + 180)) > DRIVING_ANGLE_EPS_IN_DEGREE
                        )
                        {
                            //we are not on same sweath
                            continue;
                        }

                        //we found the shortest distance for this loop , try not to go outside this loop
                        shortSwathValue = point.Key;//m
                        swathWidths.Add(point.Key);
                        break;
                    }

                    if (shortSwathValue == null)
                    {
                        if (tempSearchRadius < MAX_SEARCH_RADIUS)
                        {
                            currentPointIndex--;
                            tempSearchRadius = MAX_SEARCH_RADIUS;
                            continue;
                        }
                    }
                    else
                    {
                        tempSearchRadius = ((double)shortSwathValue + tempSearchRadius) / 2 + SEARCH_RADIUS_THRESHOLD;
                    }

                    // Check for progress change
                    int currentProgress = 100 * currentPointIndex / totalPoints;
                    if (currentProgress >= prevProgress)
                    {
                        onProgressChanged?.Invoke(null, new ProgressChangedEventArgs(currentProgress, null));
                        prevProgress = currentProgress;
                    }
                }
            }
            catch
            (OperationCanceledException)
            {
                // Explicitly invoke garbage collection immediately
                GC.Collect();
            }

            return swathWidths; //return value outside the try catch block
        }

        /// <summary>
        /// Returns a list of squared swath widths
        /// </summary>
        /// <param name="list3DPoints"></param>
        /// <param name="onProgressChanged"></param>
        /// <param name="cancellationToken"></param>
        /// <returns></returns>
        public static List<double> GetSwathWidthsSquared(IEnumerable<XYZPoint> list3DPoints, ProgressChangedEventHandler onProgressChanged = null, CancellationToken cancellationToken = default)
        {
            ExceptionHelper.ThrowIfArgNull(list3DPoints, nameof(list3DPoints));

            var points2d = list3DPoints.To2dPoints().ToArray();
            var trackPoints = new TrackPoints(points2d, SEARCH_RADIUS_THRESHOLD);
            return getSwathWidths(trackPoints, onProgressChanged, cancellationToken);
        }

        /// <summary>
        /// <para> Returns the sarest swath width in meters </para>
        /// </summary>
        /// <param name="list3DPoints"></param>
        /// <param name="onProgressChanged"></param>
        /// <param name="cancellationToken"></param>
        /// <param name="bucketSize"></param>
        /// <returns></returns>
        public static double GetSwathWidth(IEnumerable<XYZPoint> list3DPoints, ProgressChangedEventHandler onProgressChanged = null, CancellationToken cancellationToken = default, int bucketSize = 30)
        {
            var swathWidths = GetSwathWidthsSquared(list3DPoints, onProgressChanged, cancellationToken);

            // A low bucket size clusters the data into close ranges and gets the mean of the most repeated cluster
            // This potentially reduces the effect of skewness in the data 
            var bukcetsStats = GetSwathBucketsStats(swathWidths, bucketSize);

            List<double> swathWidthAverages = new List<double>();
            int max = 0;
            foreach (var bucket in bukcetsStats)
            {
                if (bucket.Item2.Count > max)
                {
                    max = bucket.Item2.Count;
                    swathWidthAverages = new List<double>() { bucket.Item2.Mean };
                }
                else if (bucket.Item2.Count == max)
                {
                    swathWidthAverages.Add(bucket.Item2.Mean);
                }
            }

            // Returns the shortest of the average of the most repeated cluster clusters
            // The shortest average will reduce the virtual row space bias 
            // in case the average of most repeated cluster is more than one
            return Math.Sqrt(swathWidthAverages[0]);
        }

        public static IEnumerable<IList<T>> GroupBySize<T>(this IEnumerable<T> source, int groupSize,
            Func<T, T, bool> comparer)
        {
            if (source == null)
            {
                yield break;
            }
            if (groupSize == 0)
            {
                yield break;
            }

            var wholeGroup = new List<T>();
            var singleGroup = new List<T>();
            var backlog = new Queue<IList<T>>();

            T first = default(T);
            bool allSame = true;
            int count = 0;
            foreach (T item in source)
            {
                if (count == 0)
                {
                    first = item;
                }

                if (allSame)
                {
                    if (!comparer(item, first))
                    {
                        while (backlog.Count > 0)
                        {
                            yield return backlog.Dequeue();
                        }
                        allSame = false;
                    }
                }

                singleGroup.Add(item);
                if (allSame)
                {
                    wholeGroup.Add(item);
                }
                if (singleGroup.Count == groupSize)
                {
                    if (allSame)
                    {
                        backlog.Enqueue(singleGroup);
                    }
                    else
                    {
                        yield return singleGroup;
                    }
                    singleGroup = new List<T>();
                }
                count++;
            }

            if (count == 0)
            {
                yield break;
            }

            if (allSame && (count % groupSize) == 0)
            {
                yield return wholeGroup;
                yield break;
            }

            while (backlog.Count > 0)
            {
                yield return backlog.Dequeue();
            }

            if (singleGroup.Count > 0)
            {
                yield return singleGroup;
            }
        }

        /// <summary>
        /// Buckets the squared swath widths linearly into the given number of buckets
        /// </summary>
        /// <returns>Sqaured swath widths bucketed as specified by user in each bucket</returns>
        public static List<Tuple<List<double>, DataStatistics>> GetSwathBucketsStats(List<double> swathWidths, int bucketCount)
        {
	        var bucketsStats = new List<Tuple<List<double>, DataStatistics>>();

	        foreach (var bucket in BucketNumbers.BucketNumbersLinearly(swathWidths, bucketCount))
	        {
		        bucketsStats.Add(new Tuple<List<double>, DataStatistics>(bucket, new DataStatistics(bucket)));
	        }

			return bucketsStats;
		}
    }
}
