// Stand-in for the John Deere display-file SDK (not served): shape layers (shapes of parts of
// points, walked with cursors) and the per-point value columns added to them. A column's value is
// the one of the layer's current point: the point last made while writing, the cursor's point
// while reading.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using JohnDeere.EIC.SpatialTools.Common;
using JohnDeere.EIC.SpatialTools.Interfaces;
using JohnDeere.EIC.SpatialTools.Renderings;
using JohnDeere.RepresentationSystem;
using JohnDeere.UnitSystem;
using Newtonsoft.Json;

namespace JohnDeere.EIC.SpatialTools.Interfaces
{
    public interface ISpatialShapeLayer
    {
        uint ShapeCount { get; }
        IShape CurrentShape { get; }
        void ResetShapeCursor();
        bool MoveToNextShape();
    }

    public interface IShape
    {
        IPart CurrentPart { get; }
        void ResetPartCursor();
        bool MoveToNextPart();
        IPart NewPart();
    }

    public interface IPart
    {
        ShapePoint CurrentPoint { get; }
        void ResetPointCursor();
        bool MoveToNextPoint();
        ShapePoint NewPoint();
    }
}

namespace JohnDeere.EIC.SpatialTools.Renderings
{
    [JsonObject(MemberSerialization.OptIn)]
    public class ShapePoint
    {
        private readonly UnitOfMeasure xUnit;
        private readonly UnitOfMeasure yUnit;

        internal ShapePoint(UnitOfMeasure xUnit, UnitOfMeasure yUnit, int index)
        {
            this.xUnit = xUnit;
            this.yUnit = yUnit;
            Index = index;
            SetXY(0, 0);
        }

        [JsonConstructor]
        private ShapePoint() { }

        /// <summary>The point's place in its layer, which its column values are kept under.</summary>
        [JsonProperty] internal int Index { get; private set; }

        [JsonProperty] public VariableNumber X { get; private set; }

        [JsonProperty] public VariableNumber Y { get; private set; }

        public void SetXY(double x, double y)
        {
            X = new VariableNumber(null, xUnit ?? X?.SourceUnitOfMeasure, x);
            Y = new VariableNumber(null, yUnit ?? Y?.SourceUnitOfMeasure, y);
        }
    }
}

namespace JohnDeere.EIC.SpatialTools.Common
{
    /// <summary>A column of values, one per point of a shape layer.</summary>
    [JsonObject(MemberSerialization.OptIn, IsReference = true)]
    public class SpatialValue<T>
    {
        internal SpatialValue(DefShapeLayerBase layer)
        {
            Layer = layer;
        }

        [JsonConstructor]
        private protected SpatialValue() { }

        [JsonProperty] internal DefShapeLayerBase Layer { get; private set; }

        [JsonProperty] internal List<T> Values { get; private set; } = new List<T>();

        public T Value
        {
            get
            {
                int index = Layer?.Current?.Index ?? -1;
                return index >= 0 && index < Values.Count ? Values[index] : default(T);
            }
            set
            {
                var point = Layer?.Current ?? throw new InvalidOperationException("The layer has no point to set a value on.");
                while (Values.Count <= point.Index)
                    Values.Add(default(T));
                Values[point.Index] = value;
            }
        }
    }

    /// <summary>A column of numbers, each with its representation and unit.</summary>
    public class SpatialValueNumber : SpatialValue<VariableNumber>
    {
        [JsonConstructor]
        private SpatialValueNumber() { }

        public VariableNumber Number => Value;
    }
}

namespace JohnDeere.EIC.SpatialTools
{
    [JsonObject(MemberSerialization.OptIn, IsReference = true)]
    public abstract class DefShapeLayerBase : ISpatialShapeLayer
    {
        private int shapeCursor = -1;

        protected DefShapeLayerBase(UnitOfMeasure xUnit, UnitOfMeasure yUnit)
        {
            XUnit = xUnit;
            YUnit = yUnit;
        }

        [JsonProperty] internal UnitOfMeasure XUnit { get; private set; }

        [JsonProperty] internal UnitOfMeasure YUnit { get; private set; }

        [JsonProperty] internal List<LayerShape> Shapes { get; private set; } = new List<LayerShape>();

        [JsonProperty] internal int PointCount { get; set; }

        /// <summary>The point whose column values are read and written.</summary>
        internal ShapePoint Current { get; set; }

        public uint ShapeCount => (uint)Shapes.Count;

        public IShape CurrentShape => shapeCursor >= 0 && shapeCursor < Shapes.Count ? Shapes[shapeCursor] : null;

        public IShape NewShape()
        {
            var shape = new LayerShape { Layer = this };
            Shapes.Add(shape);
            return shape;
        }

        public void ResetShapeCursor()
        {
            shapeCursor = -1;
        }

        public bool MoveToNextShape()
        {
            if (shapeCursor + 1 >= Shapes.Count)
                return false;
            shapeCursor++;
            Shapes[shapeCursor].ResetPartCursor();
            Current = Shapes[shapeCursor].Parts.FirstOrDefault()?.Points.FirstOrDefault();
            return true;
        }

        public SpatialValue<double> AddSpatialValueDouble() => new SpatialValue<double>(this);

        public SpatialValue<byte[]> AddSpatialValueBinary() => new SpatialValue<byte[]>(this);

        [OnDeserialized]
        private void linkShapes(StreamingContext context)
        {
            foreach (var shape in Shapes)
            {
                shape.Layer = this;
                foreach (var part in shape.Parts)
                    part.Layer = this;
            }
        }
    }

    public class DefPointShapeLayer : DefShapeLayerBase
    {
        public DefPointShapeLayer(UnitOfMeasure xUnit, UnitOfMeasure yUnit) : base(xUnit, yUnit) { }

        [JsonConstructor]
        private DefPointShapeLayer() : base(null, null) { }
    }

    public class DefLineShapeLayer : DefShapeLayerBase
    {
        public DefLineShapeLayer(UnitOfMeasure xUnit, UnitOfMeasure yUnit) : base(xUnit, yUnit) { }

        [JsonConstructor]
        private DefLineShapeLayer() : base(null, null) { }
    }

    [JsonObject(MemberSerialization.OptIn)]
    internal class LayerShape : IShape
    {
        private int partCursor = -1;

        internal DefShapeLayerBase Layer { get; set; }

        [JsonProperty] internal List<ShapePart> Parts { get; private set; } = new List<ShapePart>();

        public IPart CurrentPart => Parts.Count == 0 ? null : Parts[Math.Min(Math.Max(partCursor, 0), Parts.Count - 1)];

        public void ResetPartCursor()
        {
            partCursor = -1;
            foreach (var part in Parts)
                part.ResetPointCursor();
        }

        public bool MoveToNextPart()
        {
            if (partCursor + 1 >= Parts.Count)
                return false;
            partCursor++;
            Parts[partCursor].ResetPointCursor();
            Layer.Current = Parts[partCursor].Points.FirstOrDefault();
            return true;
        }

        public IPart NewPart()
        {
            var part = new ShapePart { Layer = Layer };
            Parts.Add(part);
            return part;
        }
    }

    [JsonObject(MemberSerialization.OptIn)]
    internal class ShapePart : IPart
    {
        private int pointCursor = -1;

        internal DefShapeLayerBase Layer { get; set; }

        [JsonProperty] internal List<ShapePoint> Points { get; private set; } = new List<ShapePoint>();

        public ShapePoint CurrentPoint => Points.Count == 0 ? null : Points[Math.Min(Math.Max(pointCursor, 0), Points.Count - 1)];

        public void ResetPointCursor()
        {
            pointCursor = -1;
        }

        public bool MoveToNextPoint()
        {
            if (pointCursor + 1 >= Points.Count)
                return false;
            pointCursor++;
            Layer.Current = Points[pointCursor];
            return true;
        }

        public ShapePoint NewPoint()
        {
            var point = new ShapePoint(Layer.XUnit, Layer.YUnit, Layer.PointCount++);
            Points.Add(point);
            Layer.Current = point;
            return point;
        }
    }
}
