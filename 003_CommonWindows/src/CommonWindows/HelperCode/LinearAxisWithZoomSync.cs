using OxyPlot;
using OxyPlot.Axes;

namespace CommonWindows.HelperCode
{
    /// <summary>
    /// Same as a normal linear axis, but allows the zoom to be reset after changes are made
    /// </summary>
    public class LinearAxisWithZoomSync : LinearAxis
    {
        public void ResetViewMinAndMax()
        {
            ViewMinimum = ViewMaximum = double.NaN;
        }

        public override void Reset()
        {
            Minimum = Maximum = double.NaN;
            base.Reset();
        }
    }
}
