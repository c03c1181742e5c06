// Stand-in for OxyPlot.Wpf (not served): draws what OxyPlot.Core's plot model renders (lines,
// polygons, text, clipping) onto a WPF DrawingContext. Shapes it does not override come to it as
// polygons through OxyPlot.Core's RenderContextBase; images are not drawn.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Media;

namespace OxyPlot.Wpf
{
    internal sealed class WpfRenderContext : RenderContextBase
    {
        private readonly DrawingContext _dc;
        private readonly double _pixelsPerDip;
        private int _clipCount;

        public WpfRenderContext(DrawingContext dc, double pixelsPerDip)
        {
            _dc = dc;
            _pixelsPerDip = pixelsPerDip;
            RendersToScreen = true;
        }

        public override int ClipCount => _clipCount;

        public override void PushClip(OxyRect clippingRectangle)
        {
            _dc.PushClip(new RectangleGeometry(new Rect(clippingRectangle.Left, clippingRectangle.Top,
                Math.Max(0, clippingRectangle.Width), Math.Max(0, clippingRectangle.Height))));
            _clipCount++;
        }

        public override void PopClip()
        {
            _dc.Pop();
            _clipCount--;
        }

        public override void DrawLine(IList<ScreenPoint> points, OxyColor stroke, double thickness, EdgeRenderingMode edgeRenderingMode, double[] dashArray, LineJoin lineJoin)
        {
            if (points.Count < 2 || !stroke.IsVisible() || thickness <= 0)
                return;
            _dc.DrawGeometry(null, toPen(stroke, thickness, dashArray, lineJoin), toGeometry(points, false));
        }

        public override void DrawPolygon(IList<ScreenPoint> points, OxyColor fill, OxyColor stroke, double thickness, EdgeRenderingMode edgeRenderingMode, double[] dashArray, LineJoin lineJoin)
        {
            if (points.Count < 2)
                return;
            var brush = fill.IsVisible() ? ToBrush(fill) : null;
            var pen = stroke.IsVisible() && thickness > 0 ? toPen(stroke, thickness, dashArray, lineJoin) : null;
            if (brush != null || pen != null)
                _dc.DrawGeometry(brush, pen, toGeometry(points, true));
        }

        public override void DrawText(ScreenPoint p, string text, OxyColor fill, string fontFamily, double fontSize, double fontWeight, double rotate,
            OxyPlot.HorizontalAlignment halign, OxyPlot.VerticalAlignment valign, OxySize? maxSize)
        {
            if (string.IsNullOrEmpty(text) || !fill.IsVisible() || fontSize <= 0)
                return;
            var formatted = format(text, fill, fontFamily, fontSize, fontWeight);
            if (maxSize.HasValue)
            {
                formatted.MaxTextWidth = Math.Max(1, maxSize.Value.Width);
                formatted.MaxTextHeight = Math.Max(1, maxSize.Value.Height);
                formatted.Trimming = TextTrimming.CharacterEllipsis;
            }
            double dx = halign == OxyPlot.HorizontalAlignment.Center ? -formatted.Width / 2 : halign == OxyPlot.HorizontalAlignment.Right ? -formatted.Width : 0;
            double dy = valign == OxyPlot.VerticalAlignment.Middle ? -formatted.Height / 2 : valign == OxyPlot.VerticalAlignment.Bottom ? -formatted.Height : 0;

            _dc.PushTransform(new TranslateTransform(p.X, p.Y));
            _dc.PushTransform(new RotateTransform(rotate));
            _dc.DrawText(formatted, new Point(dx, dy));
            _dc.Pop();
            _dc.Pop();
        }

        public override OxySize MeasureText(string text, string fontFamily, double fontSize, double fontWeight)
        {
            if (string.IsNullOrEmpty(text) || fontSize <= 0)
                return new OxySize(0, 0);
            var formatted = format(text, OxyColors.Black, fontFamily, fontSize, fontWeight);
            return new OxySize(formatted.WidthIncludingTrailingWhitespace, formatted.Height);
        }

        private FormattedText format(string text, OxyColor fill, string fontFamily, double fontSize, double fontWeight)
        {
            var weight = FontWeight.FromOpenTypeWeight(Math.Clamp(fontWeight > 0 ? (int)fontWeight : 400, 1, 999));
            var typeface = new Typeface(new FontFamily(fontFamily ?? "Segoe UI"), FontStyles.Normal, weight, FontStretches.Normal);
            return new FormattedText(text, CultureInfo.CurrentCulture, FlowDirection.LeftToRight, typeface, fontSize, ToBrush(fill), _pixelsPerDip);
        }

        internal static Brush ToBrush(OxyColor color)
        {
            var brush = new SolidColorBrush(Color.FromArgb(color.A, color.R, color.G, color.B));
            brush.Freeze();
            return brush;
        }

        private static Pen toPen(OxyColor stroke, double thickness, double[] dashArray, LineJoin lineJoin)
        {
            var pen = new Pen(ToBrush(stroke), thickness)
            {
                LineJoin = lineJoin == LineJoin.Round ? PenLineJoin.Round : lineJoin == LineJoin.Bevel ? PenLineJoin.Bevel : PenLineJoin.Miter,
            };
            if (dashArray != null && dashArray.Length > 0)
                pen.DashStyle = new DashStyle(dashArray, 0);
            pen.Freeze();
            return pen;
        }

        private static StreamGeometry toGeometry(IList<ScreenPoint> points, bool closed)
        {
            var geometry = new StreamGeometry();
            using (var context = geometry.Open())
            {
                context.BeginFigure(new Point(points[0].X, points[0].Y), closed, closed);
                for (int i = 1; i < points.Count; i++)
                    context.LineTo(new Point(points[i].X, points[i].Y), true, false);
            }
            geometry.Freeze();
            return geometry;
        }
    }
}
