/*
 * Splits a list of numbers into equal-width buckets and computes statistics for each bucket.
 * BucketNumbersLinearly builds the bucket lists, ShowResults turns them into DataStatistics keyed
 * by bucket index, and SwathBucketsStats carries both results side by side.
 */
using CommonLib.HelperCode;
using System;
using System.Collections.Generic;

namespace MapLib
{
    public class SwathBucketsStats
    {
        /// <summary>
        /// List of buckets where each bucket contains completed squared swath widths
        /// </summary>
        public List<List<double>> buckets;
        /// <summary>
        /// Dictionary of buckets where each bucket contains statistics of completed squared  swath widths
        /// </summary>
        public Dictionary<int, DataStatistics> bucketsStatistics;

        public SwathBucketsStats(List<List<double>> buckets, Dictionary<int, DataStatistics> bucketsStatistics)
        {
            this.buckets = buckets;
            this.bucketsStatistics = bucketsStatistics;
        }
    }

    public class BucketNumbers
    {
        /// <summary>
        /// Bucket i covers [min + i*size, min + (i+1)*size). With min 0, max 10 and 5 buckets the
        /// size is 2, so 3 lands in bucket 1 and 10 in bucket 4. Empty data returns bucketCount
        /// empty lists.
        /// </summary>
        public static List<List<double>> BucketNumbersLinearly(List<double> data, int bucketCount, double min = Double.NaN, double max = Double.NaN)
        {
            int n = data.Count;

            // Calculate min and max if not provided
            if (Double.IsNaN(min) || Double.IsNaN(max))
            {
                min = double.MaxValue;
                max = double.MinValue;

                for (int i = 0; i < n; i++)
                {
                    if (data[i] < min)
                    {
                        min = data[i];
                    }
                    if (data[i] > max)
                    {
                        max = data[i];
                    }
                }
            }

            var bucketSize = (max - min) / bucketCount;

            List<List<double>> buckets = new List<List<double>>(bucketCount);
            for (int i = 0; i < bucketCount; i++)
            {
                buckets.Add(new List<double>());
            }


            // Place data points in appropriate buckets
            for (int i = 0; i < n; i++)
            {
                // Handle the case where data[i] equals max
                if (data[i] == max)
                {
                    buckets[bucketCount - 1].Add(data[i]);
                }
                else
                {
                    int bucketIndex = (int)((data[i] - min) / bucketSize);
                    buckets[bucketIndex].Add(data[i]);
                }
            }

            return buckets;
        }

        public static Dictionary<int, DataStatistics> ShowResults(List<List<double>> buckets)
        {
            Dictionary<int, DataStatistics> result = new Dictionary<int, DataStatistics>();

            // The keys run from 0 to buckets.Count - 1, matching the list positions.
            for (int i = 0; i < buckets.Count; i++)
            {
                result.Add(i, new DataStatistics(buckets[i]));
            }

            return result;
        }
    }
}
