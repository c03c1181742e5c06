/*
 * Holds one field record read from a card image, with one property per stored value plus derived
 * values. Raw integer properties keep the stored units. The computed properties scale bench
 * altitude, north and master bench coordinates into doubles and read four option bits out of
 * flags. BenchmarkTotalAltitude adds the benchmark point's z to the bench altitude, using IsMetric
 * to pick the z scale.
 */
using System;
using System.Text;
using System.Windows;

namespace ImportExportLib.QuareNo.Trimble
{
    public class Field
    {
        /// <summary>
        /// The first_* and next_* values are byte offsets into the card image; TrimbleStorage
        /// follows them and treats zero as no entry.
        /// </summary>
        public UInt32 next_block { get; set; }
        public UInt32 first_field { get; set; }         
        public UInt32 next_field { get; set; }

        public UInt32 first_laser { get; set; }
        public UInt32 first_interior { get; set; }
        public UInt32 first_inc_border { get; set; }
        public UInt32 first_exc_border { get; set; }

        public UInt32 first_progress_interior { get; set; }
        public UInt32 first_progress_inc_border { get; set; }
        public UInt32 first_progress_exc_border { get; set; }
        public UInt32 first_section { get; set; }

        public UInt32 first_hinge { get; set; }
        public UInt32 first_design { get; set; }
        public UInt32 first_original { get; set; }

        /// <summary>
        /// Takes up to 32 bytes on the card; when written, longer names are cut and non-ASCII
        /// characters are converted to ASCII.
        /// </summary>
        public String name {get;set; }                       
        public UInt32 date { get; set; }                 //This is unsigned.
        public UInt16 time { get; set; }                  //This is unsigned.
        public UInt32 north { get; set; }        //This is unsigned.
        public Real_3D_Point benchmark { get; set; }       

        public Int16 x_slope { get; set; }
        public UInt16 y_slope { get; set; }
        public UInt16 flags { get; set; }            //This is unsigned.
        public UInt32 first_bench { get; set; }
        public UInt32 first_no_laser { get; set; }

        public Int32 bench_lat { get; set; }
        public Int32 bench_long { get; set; }
        public UInt16 border_offset { get; set; }
        public Int32 bench_alt { get; set; }

        /// <summary>
        /// Stored as an integer count of thousandths, so a bench_alt of 123456 reads as 123.456.
        /// </summary>
        public double BenchAltMeters
        {
            get { return (double)bench_alt / 1000; }
            // Halves round away from zero before the cast to int: 0.0625 becomes 62.5 and then 63,
            // and -0.0625 becomes -63.
            set { bench_alt = (Int32)Math.Round(value * 1000, 0, MidpointRounding.AwayFromZero); }
        }

        /// <summary>
        /// Needs benchmark to be set; with BenchAltMeters 100 and z 400 on a metric card the result
        /// is 101.0.
        /// </summary>
        public double BenchmarkTotalAltitude
        {
            get
            {
				return BenchAltMeters + benchmark.AltitudeDeltaMeters(IsMetric);
            }
        }

		public UInt32 unused_1 { get; set; }

        /// <summary>
        /// Metric is signalled by bit 3 being clear, so flags 0x0008 gives false and flags 0 gives
        /// true.
        /// </summary>
        public Boolean IsMetric
        {
            get
            {
                return !getBit(flags, 3);
            }
        }

        /// <summary>
        /// Bits 2, 1 and 0 of flags back NorthAngle, LatLong and LaserSlopes, each true when its
        /// bit is set.
        /// </summary>
        public Boolean NorthAngle
        {
            get
            {
                return getBit(flags, 2);
            }
        }

        public Boolean LatLong
        {
            get
            {
                return getBit(flags, 1);
            }
        }

        public Boolean LaserSlopes
        {
            get
            {
                return getBit(flags, 0);
            }
        }


        /// <summary>
        /// Tests one bit by masking with 1 shifted left by offset; offset 3 masks 0x0008.
        /// </summary>
        private Boolean getBit(UInt16 bits, Int32 offset)
        {
            return (bits & (1 << offset)) != 0;
        }

        /// <summary>
        /// Divides both stored values by 3,600,000, so 3600000 gives 1.0; longitude becomes X and
        /// latitude becomes Y of the System.Windows point.
        /// </summary>
        public Point MasterBench
        {
            get
            {
                return new Point((double)bench_long/3600000,
                                 (double)bench_lat/3600000);
            }
        }

        /// <summary>
        /// Divides north by 10,000,000, so a stored 900000000 reads as 90.0.
        /// </summary>
        public double NorthDegrees
        {
            get
            {
                return (double)north / 10000000;
            }
        }

        /// <summary>
        /// Builds a multi-line dump with one label and value per line and appends the benchmark
        /// point's own multi-line text, so benchmark must not be null.
        /// </summary>
        public override String ToString()
        {
            StringBuilder strBuilder = new StringBuilder();
            strBuilder.AppendLine(">> Field");
            strBuilder.AppendLine("next_block: " + next_block.ToString());
            strBuilder.AppendLine("first_field: " + next_field.ToString());
            strBuilder.AppendLine("first_laser: " + first_laser.ToString());
            strBuilder.AppendLine("first_interior: " + first_interior.ToString());
            strBuilder.AppendLine("first_inc_border: " + first_inc_border.ToString());
            strBuilder.AppendLine("first_exc_border: " + first_exc_border.ToString());
            strBuilder.AppendLine("first_progress_interior: " + first_progress_interior.ToString());
            strBuilder.AppendLine("first_progress_inc_border: " + first_progress_inc_border.ToString());
            strBuilder.AppendLine("first_progress_exc_border: " + first_progress_exc_border.ToString());
            strBuilder.AppendLine("first_section: " + first_section.ToString());
            strBuilder.AppendLine("first_hinge: " + first_hinge.ToString());
            strBuilder.AppendLine("first_design: " + first_design.ToString());
            strBuilder.AppendLine("first_original: " + first_original.ToString());
            strBuilder.AppendLine("name: " + name);
            strBuilder.AppendLine("date: " + date.ToString());
            strBuilder.AppendLine("time: " + time.ToString());
            strBuilder.AppendLine("north: " + north.ToString());
            strBuilder.AppendLine("benchmark: " + benchmark.ToString());
            strBuilder.AppendLine("x_slope: " + x_slope.ToString());
            strBuilder.AppendLine("y_slope: " + y_slope.ToString());
            strBuilder.AppendLine("flags: " + flags.ToString());
            strBuilder.AppendLine("first_bench: " + first_bench.ToString());
            strBuilder.AppendLine("first_no_laser: " + first_no_laser.ToString());
            strBuilder.AppendLine("bench_lat: " + bench_lat.ToString());
            strBuilder.AppendLine("bench_long: " + bench_long.ToString());
            strBuilder.AppendLine("border_offset: " + border_offset.ToString());
            strBuilder.AppendLine("bench_alt: " + bench_alt.ToString());
            strBuilder.AppendLine("unused_1: " + unused_1.ToString());

            return strBuilder.ToString();
        }
    }
}
