/*
 * Keeps a table of flow depth against wetted perimeter and flow area, and interpolates in it. Add
 * builds the table in rising depth order, GetGeometryAt reads an area and perimeter for any depth,
 * and StartCombinedFrom copies the lower part of the table into a new instance. The three lists
 * stay parallel, one entry per stored depth. MinH and MaxH hold the first and last heights passed
 * to Add.
 */
using System;
using System.ComponentModel;
using System.Linq;

namespace MapLib.Design_Tools
{
    /// <summary>
    /// Values start at 1, so default(NodeRule) is 0 and names no member; the Description attribute
    /// gives display text for LongSection only.
    /// </summary>
    public enum NodeRule
    {
        [Description("Long Section")]
        LongSection = 1,
        Surface = 2
    }

    /// <summary>
    /// Also starts at 1, so the default value 0 is not a member.
    /// </summary>
    public enum CurveLink
    {
        Smooth = 1,
        Corner = 2
    }

    namespace SweepModels
    {
        // <summary>Converts flow to a flow depth, given the parameters in the constructor.</summary>
        public class ManningGeometry
        {
            /// <summary>
            /// Index i of each list describes the same depth, and the stored depths rise strictly
            /// because Add drops repeated heights.
            /// </summary>
            private System.Collections.Generic.List<double>? _depth; //flow depth in m
            private System.Collections.Generic.List<double>? _perimeter; //wetted perimeter
            private System.Collections.Generic.List<double>? _area; //Flow area

            /// <summary>
            /// Starts at negative infinity so that a first finite H passes the H &gt; MaxH test in
            /// Add and is stored.
            /// </summary>
            public double MaxH { get; private set; } = double.NegativeInfinity;

            public ManningGeometry()
            {
                _depth = new();
                _perimeter = new();
                _area = new();
            }

            /// <summary>
            /// Set only by the first Add and stays 0 until then.
            /// </summary>
            public double MinH { get; private set; }

            /// <summary>
            /// Heights must not decrease, and a lower H throws; an H equal to the last one is
            /// accepted but not stored, so the first perimeter and area given for a height are
            /// kept.
            /// </summary>
            public void Add(double H, double perimeter, double area)
            {
                // This is -1 on an empty table, but it is only read in the else branch, where the
                // list has entries.
                var n = _depth.Count - 1;


                if (_depth.Count == 0)
                    MinH = H;
                else if (H < _depth[n])
                    throw new ArgumentException($"{nameof(ManningGeometry)} only accepts heights that increase, but {H} < {_depth[n]}.", nameof(H));

                if (H > MaxH)
                {
                    _depth.Add(H);
                    _perimeter.Add(perimeter);
                    _area.Add(area);
                }

                MaxH = H;
            }


            /// <summary>
            /// Returns (0, 0) when the table is empty or flowDepth is at or below MinH, and the
            /// last entry at or above MaxH, with no extrapolation; otherwise it interpolates
            /// linearly between the stored depths on either side.
            /// </summary>
            public (double Area, double Perimiter) GetGeometryAt(double flowDepth)
            {
                double perimeter = 0, area = 0;

                if (_depth.Count > 0 && flowDepth > MinH)
                {
                    if (flowDepth >= MaxH || _depth.Count == 1)
                    {
                        area = _area.Last();
                        perimeter = _perimeter.Last();
                    }
                    else
                    {
                        // Finds the first stored depth at or above flowDepth; with depths 0, 1, 2
                        // and areas 0, 4, 10, a flowDepth of 1.5 stops at i = 2 with r1 = r2 =
                        // 0.5, giving area 0.5 × 4 + 0.5 × 10 = 7.
                        for (int i = 1; i < _depth.Count; i++)
                        {
                            if (flowDepth <= _depth[i])
                            {
                                var dis = _depth[i] - _depth[i - 1];

                                if (dis > 0)
                                {
                                    var r1 = (_depth[i] - flowDepth) / dis;
                                    var r2 = (flowDepth - _depth[i - 1]) / dis;

                                    area = r1 * _area[i - 1] + r2 * _area[i];
                                    perimeter = r1 * _perimeter[i - 1] + r2 * _perimeter[i];
                                    break;
                                }
                                else
                                {
                                    // Add never stores equal neighbouring depths, but a zero gap
                                    // takes the lower entry instead of dividing by zero.
                                    area = _area[i - 1];
                                    perimeter = _perimeter[i - 1];
                                    break;
                                }
                            }
                        }
                    }
                }

                return (area, perimeter);
            }


            /// <summary>Returns a new ManningGeometry, starting from the specified height onward.</summary>
            public ManningGeometry StartCombinedFrom(double heightOfNewStart)
            {
                // Copies entries in order while their depth is at most heightOfNewStart and stops
                // at the first deeper one, so the result holds the table up to that height; it is
                // empty if the first depth is already above it. Going through Add sets the copy's
                // MinH and MaxH.
                var result = new ManningGeometry();

                for (int i = 0; i < _depth.Count; i++)
                {
                    if (_depth[i] > heightOfNewStart)
                        break;
                    else
                        result.Add(_depth[i], _perimeter[i], _area[i]);
                }

                return result;
            }
        }
    }
}
