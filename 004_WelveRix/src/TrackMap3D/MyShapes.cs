/*
 * The map's vector annotations: circles, squares, diamonds, polylines, text and triangles, all in
 * map (UTM) units. Each shape renders itself into a WPF drawing for the map control, and the Draw
 * extension paints a list of shapes onto a System.Drawing bitmap that covers a given envelope (the
 * report images).
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using DrawingBitmap = System.Drawing.Bitmap;
using DrawingGraphics = System.Drawing.Graphics;
using PointF = System.Drawing.PointF;

namespace TrackMap3D
{
    public abstract class MyShape
    {
        protected MyShape(Color color)
        {
            Color = color;
        }

        public object Tag { get; set; }

        public Color Color { get; set; }

        public abstract Rect Extent { get; }

        /// <summary>Draws the shape in map units; mapToScreen is the map-to-screen transform in force.</summary>
        internal abstract void Render(DrawingContext dc, Matrix mapToScreen);

        /// <summary>Draws the shape onto a bitmap; toPixel maps a map point to the bitmap, pixelsPerUnit scales sizes.</summary>
        internal abstract void Draw(DrawingGraphics g, Func<Point, PointF> toPixel, float pixelsPerUnit);

        protected Brush brush => new SolidColorBrush(Color);

        protected System.Drawing.Color drawingColor => System.Drawing.Color.FromArgb(Color.A, Color.R, Color.G, Color.B);

        protected static PointF[] pixels(IEnumerable<Point> points, Func<Point, PointF> toPixel) => points.Select(toPixel).ToArray();
    }

    public class MyCircle : MyShape
    {
        public MyCircle(Point center, double width, Color color) : base(color)
        {
            Center = center;
            Width = width;
        }

        public Point Center { get; set; }
        public double Width { get; set; }

        public override Rect Extent => new Rect(Center.X - Width / 2, Center.Y - Width / 2, Width, Width);

        internal override void Render(DrawingContext dc, Matrix mapToScreen)
        {
            dc.DrawEllipse(brush, null, Center, Width / 2, Width / 2);
        }

        internal override void Draw(DrawingGraphics g, Func<Point, PointF> toPixel, float pixelsPerUnit)
        {
            var c = toPixel(Center);
            var r = Math.Max(1f, (float)Width / 2 * pixelsPerUnit);
            using var b = new System.Drawing.SolidBrush(drawingColor);
            g.FillEllipse(b, c.X - r, c.Y - r, 2 * r, 2 * r);
        }
    }

    public class MyRectangle : MyShape
    {
        public MyRectangle(Rect rect, Color color) : base(color)
        {
            Rect = rect;
        }

        public Rect Rect { get; set; }

        public override Rect Extent => Rect;

        internal override void Render(DrawingContext dc, Matrix mapToScreen)
        {
            dc.DrawRectangle(brush, null, Rect);
        }

        internal override void Draw(DrawingGraphics g, Func<Point, PointF> toPixel, float pixelsPerUnit)
        {
            using var b = new System.Drawing.SolidBrush(drawingColor);
            g.FillPolygon(b, pixels(new[] { Rect.TopLeft, Rect.TopRight, Rect.BottomRight, Rect.BottomLeft }, toPixel));
        }
    }

    public class MyDiamond : MyShape
    {
        public MyDiamond(Point center, double width, Color color) : base(color)
        {
            Center = center;
            Width = width;
        }

        public Point Center { get; set; }
        public double Width { get; set; }

        public override Rect Extent => new Rect(Center.X - Width / 2, Center.Y - Width / 2, Width, Width);

        IEnumerable<Point> corners()
        {
            var h = Width / 2;
            yield return new Point(Center.X, Center.Y + h);
            yield return new Point(Center.X + h, Center.Y);
            yield return new Point(Center.X, Center.Y - h);
            yield return new Point(Center.X - h, Center.Y);
        }

        internal override void Render(DrawingContext dc, Matrix mapToScreen)
        {
            dc.DrawGeometry(brush, null, ShapeGeometry.Polygon(corners(), true));
        }

        internal override void Draw(DrawingGraphics g, Func<Point, PointF> toPixel, float pixelsPerUnit)
        {
            using var b = new System.Drawing.SolidBrush(drawingColor);
            g.FillPolygon(b, pixels(corners(), toPixel));
        }
    }

    public class MyPolyline : MyShape
    {
        public MyPolyline(IEnumerable<Point> points, Color color, double width) : base(color)
        {
            Points = points?.ToList() ?? new List<Point>();
            Width = width;
        }

        public IList<Point> Points { get; }
        public double Width { get; set; }

        public override Rect Extent
        {
            get
            {
                var r = Rect.Empty;
                foreach (var p in Points)
                    r.Union(p);
                return r;
            }
        }

        internal override void Render(DrawingContext dc, Matrix mapToScreen)
        {
            if (Points.Count < 2)
                return;
            // at least one screen pixel wide, however far the map is zoomed out
            var minWidth = 1 / Math.Max(1e-9, Math.Abs(mapToScreen.M11));
            dc.DrawGeometry(null, new Pen(brush, Math.Max(Width, minWidth)), ShapeGeometry.Polygon(Points, false));
        }

        internal override void Draw(DrawingGraphics g, Func<Point, PointF> toPixel, float pixelsPerUnit)
        {
            if (Points.Count < 2)
                return;
            using var pen = new System.Drawing.Pen(drawingColor, Math.Max(1f, (float)Width * pixelsPerUnit));
            g.DrawLines(pen, pixels(Points, toPixel));
        }
    }

    public class MyText : MyShape
    {
        public MyText(string text, Point position, string fontFamily, double size, double angle = 0, double yOffsetRatio = 0,
            Color color = default, bool showBackground = false, bool applyAutodropScale = false) : base(color)
        {
            Text = text;
            Position = position;
            FontFamily = fontFamily;
            Size = size;
            Angle = angle;
            YOffsetRatio = yOffsetRatio;
            ShowBackground = showBackground;
            ApplyAutodropScale = applyAutodropScale;
        }

        public string Text { get; set; }
        public Point Position { get; set; }
        public string FontFamily { get; set; }
        /// <summary>Text height in map units.</summary>
        public double Size { get; set; }
        public double Angle { get; set; }
        /// <summary>Vertical shift as a share of the text height (negative moves it below the position).</summary>
        public double YOffsetRatio { get; set; }
        public bool ShowBackground { get; set; }
        public bool ApplyAutodropScale { get; set; }

        public override Rect Extent => new Rect(Position, Position);

        internal override void Render(DrawingContext dc, Matrix mapToScreen)
        {
            if (string.IsNullOrEmpty(Text))
                return;
            var text = new FormattedText(Text, CultureInfo.CurrentCulture, FlowDirection.LeftToRight, new Typeface(FontFamily ?? "Arial"),
                Math.Max(Size, 0.01), brush, 1.0);
            var origin = new Point(Position.X, Position.Y + YOffsetRatio * Size);
            // the map flips Y; flip the text back about its own origin and turn it by its angle
            dc.PushTransform(new MatrixTransform(1, 0, 0, -1, 0, 2 * origin.Y));
            dc.PushTransform(new RotateTransform(-Angle, origin.X, origin.Y));
            var topLeft = new Point(origin.X - text.Width / 2, origin.Y - text.Height / 2);
            if (ShowBackground)
                dc.DrawRectangle(new SolidColorBrush(Color.FromArgb(160, 0, 0, 0)), null, new Rect(topLeft, new Size(text.Width, text.Height)));
            dc.DrawText(text, topLeft);
            dc.Pop();
            dc.Pop();
        }

        internal override void Draw(DrawingGraphics g, Func<Point, PointF> toPixel, float pixelsPerUnit)
        {
            if (string.IsNullOrEmpty(Text))
                return;
            var p = toPixel(new Point(Position.X, Position.Y + YOffsetRatio * Size));
            using var font = new System.Drawing.Font(FontFamily ?? "Arial", Math.Max(6f, (float)Size * pixelsPerUnit), System.Drawing.GraphicsUnit.Pixel);
            var size = g.MeasureString(Text, font);
            var state = g.Save();
            g.TranslateTransform(p.X, p.Y);
            g.RotateTransform((float)-Angle);
            if (ShowBackground)
            {
                using var back = new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(160, 0, 0, 0));
                g.FillRectangle(back, -size.Width / 2, -size.Height / 2, size.Width, size.Height);
            }
            using var b = new System.Drawing.SolidBrush(drawingColor);
            g.DrawString(Text, font, b, -size.Width / 2, -size.Height / 2);
            g.Restore(state);
        }
    }

    public class MyTriangle : MyShape
    {
        /// <summary>An arrow head at center, width across and height along heading (degrees clockwise from north).</summary>
        public MyTriangle(Point center, double width, double height, double heading, Color color) : base(color)
        {
            Center = center;
            Width = width;
            Height = height;
            Heading = heading;
        }

        public Point Center { get; set; }
        public double Width { get; set; }
        public double Height { get; set; }
        public double Heading { get; set; }

        public override Rect Extent => new Rect(Center.X - Height / 2, Center.Y - Height / 2, Height, Height);

        IEnumerable<Point> corners()
        {
            var rad = Heading * Math.PI / 180;
            var along = new Vector(Math.Sin(rad), Math.Cos(rad));
            var across = new Vector(along.Y, -along.X);
            yield return Center + along * Height / 2;
            yield return Center - along * Height / 2 + across * Width / 2;
            yield return Center - along * Height / 2 - across * Width / 2;
        }

        internal override void Render(DrawingContext dc, Matrix mapToScreen)
        {
            dc.DrawGeometry(brush, null, ShapeGeometry.Polygon(corners(), true));
        }

        internal override void Draw(DrawingGraphics g, Func<Point, PointF> toPixel, float pixelsPerUnit)
        {
            using var b = new System.Drawing.SolidBrush(drawingColor);
            g.FillPolygon(b, pixels(corners(), toPixel));
        }
    }

    internal static class ShapeGeometry
    {
        public static Geometry Polygon(IEnumerable<Point> points, bool closed)
        {
            var list = points.ToList();
            var figure = new PathFigure { StartPoint = list.FirstOrDefault(), IsClosed = closed, IsFilled = closed };
            figure.Segments.Add(new PolyLineSegment(list.Skip(1), true));
            return new PathGeometry(new[] { figure });
        }
    }

    public static class MyShapeExtensions
    {
        /// <summary>
        /// Paints the shapes onto a bitmap that shows the given map envelope (north up, the envelope
        /// filling the whole bitmap).
        /// </summary>
        public static void Draw(this IEnumerable<MyShape> shapes, Rect envelope, DrawingBitmap bitmap)
        {
            if (shapes == null || bitmap == null || envelope.IsEmpty || envelope.Width <= 0 || envelope.Height <= 0)
                return;
            var sx = bitmap.Width / envelope.Width;
            var sy = bitmap.Height / envelope.Height;
            PointF toPixel(Point p) => new PointF((float)((p.X - envelope.X) * sx), (float)((envelope.Bottom - p.Y) * sy));
            using var g = DrawingGraphics.FromImage(bitmap);
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            foreach (var shape in shapes.Where(s => s != null))
                shape.Draw(g, toPixel, (float)Math.Min(sx, sy));
        }
    }
}
