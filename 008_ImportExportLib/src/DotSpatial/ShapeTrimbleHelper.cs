/*
 * Adds a fixed set of attribute columns to a DotSpatial feature set and stamps every feature with
 * the current date and time.
 */
using System;
using System.Data;
using System.Linq;
using DotSpatial.Data;

namespace ImportExportLib.DotSpatial
{
    public static class ShapeTrimbleHelper
    {
        /// <summary>
        /// Adds nine columns, skipping any that already exist, then writes Date and Time on each
        /// feature's row; the other new columns stay empty. Time is 12-hour with an AM/PM
        /// designator, e.g. 02:05:09PM. Every feature must be a Feature, or the cast throws.
        /// </summary>
        public static FeatureSet AddTrimbleColumns(FeatureSet featureSet)
        {
            featureSet = addDataColumns(featureSet, "Date", typeof(DateTime));
            featureSet = addDataColumns(featureSet, "Time", typeof(string));
            featureSet = addDataColumns(featureSet, "Version", typeof(string));
            featureSet = addDataColumns(featureSet, "Id", typeof(long));
            featureSet = addDataColumns(featureSet, "Name", typeof(string));
            featureSet = addDataColumns(featureSet, "Length", typeof(double));
            featureSet = addDataColumns(featureSet, "Dist1", typeof(double));
            featureSet = addDataColumns(featureSet, "Dist2", typeof(double));
            featureSet = addDataColumns(featureSet, "UniqueID", typeof(string));

            foreach (IFeature _feature in featureSet.Features)
            {
                Feature dotSpatialFeature = (Feature)_feature;
                dotSpatialFeature.DataRow.BeginEdit();
                var dateColumnIndex = dotSpatialFeature.DataRow.Table.Columns.IndexOf("Date");
                dotSpatialFeature.DataRow[dateColumnIndex] = DateTime.Now;
                var timeColumnIndex = dotSpatialFeature.DataRow.Table.Columns.IndexOf("Time");
                dotSpatialFeature.DataRow[timeColumnIndex] = DateTime.Now.ToString("hh:mm:sstt");
                dotSpatialFeature.DataRow.EndEdit();
            }
            return featureSet;
        }
        
        /// <summary>
        /// Adds one column unless the name is null, empty or already present, and returns the same
        /// set so calls can be chained.
        /// </summary>
        public static FeatureSet addDataColumns(FeatureSet featureSet, string columnName, Type type)
        {
            if (!string.IsNullOrEmpty(columnName))
            {
                if (!featureSet.DataTable.Columns.Contains(columnName))
                {
                    featureSet.DataTable.Columns.Add(new DataColumn(columnName, type));
                }
            }
            return featureSet;
        }
    }
}
