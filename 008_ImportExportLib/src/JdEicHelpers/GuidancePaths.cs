/*
 * The program's own model of John Deere display guidance (in-house JdEicHelpers): AB lines, AB
 * curves, curved track lines and SWM (ditch/levee/split) track sets, in longitude (X) and
 * latitude (Y), as the RCD import reads them and the RCD export writes them.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using CommonLib.HelperCode;
using JohnDeere.EIC.Models;
using JohnDeere.EIC.Models.RCD.Spatial;

namespace JdEicHelpers
{
    /// <summary>The display generation an RCD card is written for.</summary>
    public enum SystemType
    {
        [Description("GreenStar 2")] GS2,
        [Description("GreenStar 3")] GS3,
        [Description("Gen 4")] GS4
    }

    /// <summary>The kinds of guidance a display holds.</summary>
    public enum CurveTypes
    {
        [Description("None")] NONE,
        [Description("AB Line")] ABLine,
        [Description("AB Curve")] ABCurve,
        [Description("Curved Track Line")] CurvedTrackLine,
        [Description("Single Curved Track Line")] SingleCurvedTrackLine,
        [Description("Split Track Set")] SplitTrackSet,
        [Description("Single Split Track Set")] SingleSplitTrackSet,
        [Description("Ditch Track")] DitchTrack,
        [Description("Levee Track")] LeveeTrack
    }

    /// <summary>A guidance object named under a client, farm and field.</summary>
    public interface IGuidancePath : IEicObject
    {
    }

    public abstract class GuidancePath : IGuidancePath
    {
        public string Name { get; set; }
        public string Client { get; set; }
        public string Farm { get; set; }
        public string Field { get; set; }
        public DateTime LastModified { get; set; }
        public double EastShiftComponent { get; set; }
        public double NorthShiftComponent { get; set; }
    }

    public class TramLineAttribute
    {
        public TramLineAttribute(double tramOffset, double tramSpacing)
        {
            TramOffset = tramOffset;
            TramSpacing = tramSpacing;
        }

        public double TramOffset { get; }
        public double TramSpacing { get; }
    }

    public class ABLine : GuidancePath
    {
        public bool Active { get; set; }
        public string SaveMethod { get; set; }
        public XYZPoint APoint { get; set; }
        public XYZPoint BPoint { get; set; }
        public double Heading { get; set; }
        public TramLineAttribute TramLineAttribute { get; set; }
    }

    public class ABCurveSet : GuidancePath
    {
        public XYZPoint APoint { get; set; }
        public XYZPoint BPoint { get; set; }
        public double Heading { get; set; }
        public string SignalType { get; set; }
        public List<XYZPoint> CenterCurve { get; set; } = new List<XYZPoint>();
        public TramLineAttribute TramLineAttribute { get; set; }
    }

    /// <summary>A curved track line: its points are kept relative to RefPoint on the display.</summary>
    public class AdaptiveCurveSet : GuidancePath
    {
        public string FileName { get; set; }
        public string GeometryType { get; set; }
        public string SignalType { get; set; }
        public XYZPoint RefPoint { get; set; }
        public uint ShapeCount { get; set; }
        public List<XYZPoint> Curve { get; set; } = new List<XYZPoint>();
    }

    /// <summary>A set of SWM tracks (ditch, levee or split tracks).</summary>
    public class SwmCurveSet : GuidancePath
    {
        public SwmCurveSet(CurveTypes curveType)
        {
            EicObjectType = curveType.Description();
        }

        /// <summary>The description of the set's <see cref="CurveTypes"/>.</summary>
        public string EicObjectType { get; set; }
        public string FileName { get; set; }
        public string GeometryType { get; set; }
        public string SignalType { get; set; }
        public XYZPoint RefPoint { get; set; }
        public uint ShapeCount { get; set; }
        public List<IAbLine> Tracks { get; set; } = new List<IAbLine>();
    }

    /// <summary>One track of a <see cref="SwmCurveSet"/>; Z of a ditch track's points is its slope.</summary>
    public class Track : IAbLine
    {
        public Guid ID { get; set; } = Guid.NewGuid();
        public string Name { get; set; }
        public int NumberOfSegments { get; set; }
        public XYZPoint APoint { get; set; }
        public XYZPoint BPoint { get; set; }
        public double Heading { get; set; }
        public double EastShiftComponent { get; set; }
        public double NorthShiftComponent { get; set; }
        public List<XYZPoint> Path { get; set; }
    }
}
