/*
 * Renders a control's current appearance into a bitmap. It paints the control with a VisualBrush
 * onto a DrawingVisual of the control's size, and returns null when the control has no area.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;


namespace CommonLib.HelperCode
{
    public class CaptureUserControlVisual
    {
        public static RenderTargetBitmap Capture(Control userControl)
        {
            // Sizes are truncated to whole pixels at 96 DPI, one pixel per device-independent
            // unit; a control that has not been laid out yet has zero size.
            var height = (int) userControl.ActualHeight;
            var width = (int) userControl.ActualWidth;

            if (height * width > 0)
            {
                var rtb =
                    new RenderTargetBitmap(width, height,
                        96, 96, PixelFormats.Pbgra32);
                var dv = new DrawingVisual();
                var dc = dv.RenderOpen();
                var vb = new VisualBrush(userControl);
                // The drawing context must be closed before Render, otherwise the rectangle is not
                // committed to the visual.
                using (dc)
                {
                    dc.DrawRectangle(vb, null,
                        new Rect(
                            new Point(0, 0),
                            new Point(width, height)));
                }

                rtb.Render(dv);

                return rtb;
            }

            return null;
        }
    }
}
