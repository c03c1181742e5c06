/*
 * Holds two field records, Bench and Card, each with a ToString that prints one field per line.
 * Bench's main constructor turns a UTM point into a benchmark offset from a master bench given in
 * latitude and longitude. That offset is rotated by the row direction and scaled into short
 * integers.
 */
using CommonLib.HelperCode;
using ImportExportLib.Models;
using SharpKml.Engine;
using System;
using System.Runtime.CompilerServices;
using System.Text;
using System.Windows;
using System.Windows.Media.Media3D;

namespace ImportExportLib.QuareNo.Trimble
{
    public class Bench
    {
        public const int BENCH_NAME_LENGTH = 32;

        /// <summary>
        /// Leaves every field at its default, so name stays null.
        /// </summary>
        public Bench()
        {
        }

        /// <summary>
        /// Converts details to lat/lon, then uses Vincenty to measure two legs: from the master
        /// along X to p1, and from p1 along Y to details. Each leg takes the sign of its coordinate
        /// difference. The signed pair is rotated by rowDirectionDegrees. x and y are stored as
        /// four times the result and z as 400 times the height difference, truncated to short.
        /// Example: a rotated X of 12.3 gives 49, and a rise of 0.125 gives a z of 50.
        /// </summary>
        public Bench(XYZPoint details, XYZPoint masterBenchLL, double rowDirectionDegrees, int utmZone, string utmNs)
        {
            var detailsLL = CoordsConvert.ConvertUtmToLl(details.ToPoint(), utmZone, utmNs);
            var p1 = new Point(detailsLL.X, masterBenchLL.Y);
            double distanceFromMasterPointVerticallyLL = SphericalCoordCalcs.VincentyDistance(masterBenchLL.ToPoint(), p1);
            double distanceFromMasterPointHorizontallyLL = SphericalCoordCalcs.VincentyDistance(p1, detailsLL);
            if (detailsLL.X < masterBenchLL.X)
            {
                distanceFromMasterPointVerticallyLL = -distanceFromMasterPointVerticallyLL;
            }

            if (detailsLL.Y < masterBenchLL.Y)
            {
                distanceFromMasterPointHorizontallyLL = -distanceFromMasterPointHorizontallyLL;
            }
            var rotatedPoint = UnitConversions.RotatePointAroundOrigin(rowDirectionDegrees, new Point(distanceFromMasterPointVerticallyLL, distanceFromMasterPointHorizontallyLL));
            benchmark = new Real_3D_Point
            {
                x = (short)(4 * rotatedPoint.X),
                y = (short)(4 * rotatedPoint.Y),
                z = (short)(400 * (details.Z - masterBenchLL.Z))

            };
            // name is taken only from a non-blank string Tag; otherwise it stays null.
            if (details.Tag is string tag && !String.IsNullOrWhiteSpace(tag))
            {
                this.name = tag;
            }
        }
        public UInt32 next_block { get; set; }
        public UInt32 next_bench { get; set; }
        public String name { get; set; }
        public Real_3D_Point benchmark { get; set; }
        public UInt16 unused_1 { get; set; }
        public UInt32 unused_2 { get; set; }

        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();

            sb.AppendLine(">> Bench");
            sb.AppendLine("next_block: " + next_block);
            sb.AppendLine("first_field: " + next_bench);
            sb.AppendLine("name: " + name);
            sb.AppendLine("benchmark: " + benchmark.ToString());
            sb.AppendLine("unused_1: " + unused_1);
            sb.AppendLine("unused_2: " + unused_2);

            return sb.ToString();
        }
    }

    /// <summary>
    /// Plain record of fixed-width unsigned fields plus a name; ToString lists every field under
    /// its own label.
    /// </summary>
    public class Card
    {
        public UInt32 next_block { get; set; }
        public UInt32 first_field { get; set; }
        public UInt32 first_free { get; set; }
        public UInt32 id { get; set; }
        public UInt16 version { get; set; }
        public UInt16 revision { get; set; }
        public String name { get; set; }
        public UInt32 date { get; set; }
        public UInt16 time { get; set; }
        public UInt16 flag { get; set; }
        public UInt32 checksum { get; set; }
        public UInt32 anti_checksum { get; set; }
        public UInt32 first_time { get; set; }
        public UInt32 unused_1 { get; set; }
        public UInt32 unused_2 { get; set; }

        /// <summary>
        /// Sets id to a fixed magic value; all other fields start at zero or null.
        /// </summary>
        public Card()
        {
            id = 0x53504C50; // "PLPS" in Ascii
        }

        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();

            sb.AppendLine(">> Card");
            sb.AppendLine("next_block: " + next_block);
            sb.AppendLine("first_field: " + first_field);
            sb.AppendLine("first_free: " + first_free);
            sb.AppendLine("id: " + id);
            sb.AppendLine("version: " + version);
            sb.AppendLine("revision: " + revision);
            sb.AppendLine("name: " + name);
            sb.AppendLine("date: " + date);
            sb.AppendLine("time: " + time);
            sb.AppendLine("flag: " + flag);
            sb.AppendLine("checksum: " + checksum);
            sb.AppendLine("anti_checksum: " + anti_checksum);
            sb.AppendLine("first_time: " + first_time);
            sb.AppendLine("unused_1: " + unused_1);
            sb.AppendLine("unused_2: " + unused_2);

            return sb.ToString();
        }
    }
}
