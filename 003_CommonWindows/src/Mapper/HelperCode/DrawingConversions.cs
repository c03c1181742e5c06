/*
 * Converts WPF points, rectangles, colors, brushes and pen caps into their System.Drawing
 * equivalents, so values from WPF can be handed to GDI+ drawing code. Each method maps its input
 * on its own. The brush conversion reuses the color conversion, and it is the only result that
 * holds a GDI+ handle the caller has to dispose.
 */
using System;
using System.Drawing;
using System.Windows;

namespace Mapper.HelperCode
{
    public static class DrawingConversions
    {
        public static System.Drawing.PointF Point2PointF(System.Windows.Point point)
        {
            // Convert.ToSingle narrows each double to a float, so coordinates keep only about
            // seven significant digits.
            return new System.Drawing.PointF(Convert.ToSingle(point.X), Convert.ToSingle(point.Y));
        }

        public static System.Drawing.Point Point2MediaDrawingPoint(System.Windows.Point point)
        {
            // Convert.ToInt32 rounds halves to even, so 2.5 becomes 2 and 3.5 becomes 4. A
            // coordinate outside the int range throws OverflowException.
            return new System.Drawing.Point(Convert.ToInt32(point.X), Convert.ToInt32(point.Y));
        }

        public static System.Drawing.Color MediaColor2DrawingColor(System.Windows.Media.Color color)
        {
            return System.Drawing.Color.FromArgb(color.A, color.R, color.G, color.B);
        }

        public static System.Drawing.SolidBrush MediaSolidColorBrush2DrawingSolidBrush(System.Windows.Media.SolidColorBrush solidColorBrush)
        {
            return new System.Drawing.SolidBrush(MediaColor2DrawingColor(solidColorBrush.Color));
        }

        public static Rectangle Rect2Rectangle(System.Windows.Rect rect)
        {
            // Each field rounds on its own, so the right edge can drift. X 1.5 and Width 1.5 give
            // 2 and 2, a right edge of 4, while X+Width is 3. Rect.Empty has infinite sizes, so it
            // throws OverflowException.
            return new System.Drawing.Rectangle(Convert.ToInt32(rect.X), Convert.ToInt32(rect.Y), Convert.ToInt32(rect.Width), Convert.ToInt32(rect.Height));
        }

        public static System.Drawing.Drawing2D.LineCap LineCap2PenLineCap(System.Windows.Media.PenLineCap penLineCap)
        {
            switch (penLineCap)
            {
                case System.Windows.Media.PenLineCap.Flat: return System.Drawing.Drawing2D.LineCap.Flat;
                case System.Windows.Media.PenLineCap.Round: return System.Drawing.Drawing2D.LineCap.Round;
                case System.Windows.Media.PenLineCap.Triangle: return System.Drawing.Drawing2D.LineCap.Triangle;
                // Square and any value not listed above both map to Square.
                default: return System.Drawing.Drawing2D.LineCap.Square;
            }
        }
        
        public static System.Drawing.Drawing2D.DashStyle MediaDashStyle2DrawingDashStyle(System.Windows.Media.DashStyle dashStyle)
        {
            return System.Drawing.Drawing2D.DashStyle.Solid;
        }
    }
}
