using System;
using System.Collections.Generic;
using System.Windows.Media;
using CommonLib.HelperCode;

namespace MapLib
{
    /// <summary>
    /// The colour tables rasters are drawn with: continuous tables (256 entries, index 1..255
    /// spans the data range, 0 is unused) and discrete lists of value ranges.
    /// </summary>
    public static class ColorTablesLib
    {
        static readonly Color[] thermal = { Color.FromRgb(0, 0, 255), Color.FromRgb(0, 255, 255), Color.FromRgb(0, 255, 0), Color.FromRgb(255, 255, 0), Color.FromRgb(255, 0, 0) };
        static readonly Color magenta = Color.FromRgb(255, 0, 255);
        static readonly Color green = Color.FromRgb(0, 160, 0);
        static readonly Color nearZero = Color.FromRgb(240, 240, 240);
        static readonly Color cut = Color.FromRgb(220, 0, 0);
        static readonly Color fill = Color.FromRgb(0, 0, 220);

        static Color blend(Color a, Color b, double t)
        {
            t = Math.Max(0, Math.Min(1, t));
            return Color.FromRgb((byte)Math.Round(a.R + (b.R - a.R) * t), (byte)Math.Round(a.G + (b.G - a.G) * t), (byte)Math.Round(a.B + (b.B - a.B) * t));
        }

        /// <summary>Index 1..255 runs through the given colours evenly.</summary>
        static ContinuousColorTables fromColors(params Color[] colors)
        {
            var table = new ContinuousColorTables();
            for (int i = 1; i < 256; i++)
            {
                var position = (i - 1) / 254.0 * (colors.Length - 1);
                var segment = Math.Min((int)position, colors.Length - 2);
                var color = blend(colors[segment], colors[segment + 1], position - segment);
                table.ColorTableRed[i] = color.R;
                table.ColorTableGreen[i] = color.G;
                table.ColorTableBlue[i] = color.B;
            }
            return table;
        }

        public static ContinuousColorTables DefaultThermalContinuousColorTable() => fromColors(thermal);

        public static ContinuousColorTables ReversedThermalContinuousColorTable()
        {
            var colors = (Color[])thermal.Clone();
            Array.Reverse(colors);
            return fromColors(colors);
        }

        public static ContinuousColorTables DefaultGreenToRedContinuousColorTable() => fromColors(Color.FromRgb(0, 255, 0), Color.FromRgb(255, 0, 0));

        public static ContinuousColorTables DefaultWaterDepthContinuousColorTable() => fromColors(Color.FromRgb(190, 230, 255), Color.FromRgb(0, 0, 139));

        /// <summary>The surface table the user chose in the colour scheme settings.</summary>
        public static ContinuousColorTables SelectedContinuousColorTable()
        {
            return ColorSchemeSettings.Instance.SurfaceColorSchemeV2 == LorvaLioSurfaceColorSchemesV2.Reversed_Thermal
                ? ReversedThermalContinuousColorTable()
                : DefaultThermalContinuousColorTable();
        }

        /// <summary>True when the raster is drawn from its discrete colour list.</summary>
        public static bool DiscreteColorTablesAreValid<T>(this T rasterStore) where T : RasterStore
        {
            return rasterStore?.ColorTableList != null && rasterStore.ColorTableList.Count > 0;
        }

        /// <summary>
        /// A discrete list of 255 equal ranges over the raster's values (values beyond them take the
        /// end colours), coloured from its
        /// continuous table (or the selected one when it has none).
        /// </summary>
        public static List<DiscreteColorTableEntry> CreateColorTableListFromContinuousColorTable(RasterStoreFast rasterStore)
        {
            var list = new List<DiscreteColorTableEntry>();
            var stats = rasterStore.ZStatistics;
            if (stats == null || stats.Count == 0 || double.IsNaN(stats.Minimum) || double.IsNaN(stats.Maximum))
            {
                return list;
            }
            var table = rasterStore.ContinuousColorTable == null || rasterStore.ContinuousColorTable.IsDefault()
                ? SelectedContinuousColorTable()
                : rasterStore.ContinuousColorTable;
            if (stats.Maximum == stats.Minimum)
            {
                var color = table.MatchColor(128);
                list.Add(new DiscreteColorTableEntry(stats.Minimum, stats.Maximum, color.R, color.G, color.B, 255));
                return list;
            }
            var step = (stats.Maximum - stats.Minimum) / 255;
            for (int i = 1; i < 256; i++)
            {
                var color = table.MatchColor(i);
                var maximum = i == 255 ? stats.Maximum : stats.Minimum + i * step;
                var minimum = stats.Minimum + (i - 1) * step;
                list.Add(new DiscreteColorTableEntry(minimum, maximum, color.R, color.G, color.B, 255));
            }
            return list;
        }

        /// <summary>
        /// Ranges symmetric about zero: <paramref name="bands"/> on each side up to
        /// <paramref name="range"/>, coloured from the zero colour out to the end colours; the
        /// outermost ranges run to infinity.
        /// </summary>
        static List<DiscreteColorTableEntry> zeroBalanced(double range, int bands, Color negative, Color positive, Color zero)
        {
            var list = new List<DiscreteColorTableEntry>();
            if (!(range > 0) || double.IsInfinity(range))
            {
                range = 1;
            }
            var step = range / bands;
            for (int i = bands; i >= 1; i--)
            {
                var color = blend(zero, negative, (double)i / bands);
                list.Add(new DiscreteColorTableEntry(i == bands ? double.NegativeInfinity : -i * step, -(i - 1) * step, color.R, color.G, color.B, 255));
            }
            for (int i = 1; i <= bands; i++)
            {
                var color = blend(zero, positive, (double)i / bands);
                list.Add(new DiscreteColorTableEntry((i - 1) * step, i == bands ? double.PositiveInfinity : i * step, color.R, color.G, color.B, 255));
            }
            return list;
        }

        public static List<DiscreteColorTableEntry> CreateZeroBalancedColorTableListMagentaToGreen(double maxRange) => zeroBalanced(maxRange, 10, magenta, green, nearZero);

        static double stdDevRange(DataStatistics stats, int deviations)
        {
            var range = deviations * stats.StandardDeviation;
            return range > 0 ? range : Math.Max(Math.Abs(stats.Minimum), Math.Abs(stats.Maximum));
        }

        public static List<DiscreteColorTableEntry> CreateZeroBalancedColorTableListTrimbleCutFill1StdDev(DataStatistics stats) => zeroBalanced(stdDevRange(stats, 1), 5, cut, fill, nearZero);

        public static List<DiscreteColorTableEntry> CreateZeroBalancedColorTableListTrimbleCutFill2StdDev(DataStatistics stats) => zeroBalanced(stdDevRange(stats, 2), 5, cut, fill, nearZero);

        public static List<DiscreteColorTableEntry> CreateZeroBalancedColorTableListTrimbleCutFill3StdDev(DataStatistics stats) => zeroBalanced(stdDevRange(stats, 3), 5, cut, fill, nearZero);

        /// <summary>
        /// The cut/fill list of a scheme: values within the zero range are neutral, cut (below)
        /// and fill (above) darken towards the data's extremes; bi-aspect uses one colour each.
        /// </summary>
        public static List<DiscreteColorTableEntry> ConvertColorSchemeToColorTableList(LorvaLioCutFillColorSchemesV2 scheme, double zeroCutFillRange, DataStatistics stats)
        {
            zeroCutFillRange = Math.Abs(zeroCutFillRange);
            var list = new List<DiscreteColorTableEntry>();
            if (scheme == LorvaLioCutFillColorSchemesV2.BiAspect)
            {
                list.Add(new DiscreteColorTableEntry(double.NegativeInfinity, -zeroCutFillRange, cut.R, cut.G, cut.B, 255));
                list.Add(new DiscreteColorTableEntry(-zeroCutFillRange, zeroCutFillRange, nearZero.R, nearZero.G, nearZero.B, 255));
                list.Add(new DiscreteColorTableEntry(zeroCutFillRange, double.PositiveInfinity, fill.R, fill.G, fill.B, 255));
                return list;
            }
            const int bands = 5;
            var minimum = stats == null || double.IsNaN(stats.Minimum) ? -zeroCutFillRange : Math.Min(stats.Minimum, -zeroCutFillRange);
            var maximum = stats == null || double.IsNaN(stats.Maximum) ? zeroCutFillRange : Math.Max(stats.Maximum, zeroCutFillRange);
            var cutStep = (-zeroCutFillRange - minimum) / bands;
            for (int i = bands; i >= 1; i--)
            {
                var color = blend(Color.FromRgb(255, 200, 200), cut, (double)i / bands);
                list.Add(new DiscreteColorTableEntry(i == bands ? double.NegativeInfinity : -zeroCutFillRange - i * cutStep, -zeroCutFillRange - (i - 1) * cutStep, color.R, color.G, color.B, 255));
            }
            list.Add(new DiscreteColorTableEntry(-zeroCutFillRange, zeroCutFillRange, green.R, green.G, green.B, 255));
            var fillStep = (maximum - zeroCutFillRange) / bands;
            for (int i = 1; i <= bands; i++)
            {
                var color = blend(Color.FromRgb(200, 200, 255), fill, (double)i / bands);
                list.Add(new DiscreteColorTableEntry(zeroCutFillRange + (i - 1) * fillStep, i == bands ? double.PositiveInfinity : zeroCutFillRange + i * fillStep, color.R, color.G, color.B, 255));
            }
            return list;
        }
    }
}
