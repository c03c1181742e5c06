using System.Linq;
using CommonWindows.HelperCode;
using OxyPlot;
using OxyPlot.Axes;
using OxyPlot.Series;
using Xunit;

namespace WelveRix.Tests.CommonWindows
{
    public class OxyplotHelpersTests
    {
        [Fact]
        public void CrossingSeriesMeetWhereTheirSegmentsCross()
        {
            var ground = new[] { new DataPoint(0, 0), new DataPoint(4, 4), new DataPoint(10, 4) };
            var design = new[] { new DataPoint(0, 3), new DataPoint(10, 3) };

            var hits = OxyplotHelpers.FindIntersections(ground, design).ToList();

            var hit = Assert.Single(hits);
            Assert.Equal(3, hit.intersection.X, 9);
            Assert.Equal(3, hit.intersection.Y, 9);
            Assert.Equal((new DataPoint(0, 0), new DataPoint(4, 4)), hit.line1);
            Assert.Equal((new DataPoint(0, 3), new DataPoint(10, 3)), hit.line2);

            Assert.Empty(OxyplotHelpers.FindIntersections(ground, new[] { new DataPoint(0, 5), new DataPoint(10, 5) }));
            Assert.Empty(OxyplotHelpers.FindIntersections(ground, new[] { new DataPoint(0, 3) }));
        }

        [Fact]
        public void ResetZoomFitsTheAxesToTheData()
        {
            var plot = new PlotModel();
            plot.Axes.Add(new LinearAxis { Position = AxisPosition.Bottom });
            plot.Axes.Add(new LinearAxis { Position = AxisPosition.Left });
            var series = new LineSeries();
            series.Points.AddRange(new[] { new DataPoint(0, 5), new DataPoint(10, 7) });
            plot.Series.Add(series);

            OxyplotHelpers.ResetZoom(plot);

            Assert.Equal((0d, 10d), (plot.Axes[0].ActualMinimum, plot.Axes[0].ActualMaximum));
            Assert.Equal((5d, 7d), (plot.Axes[1].ActualMinimum, plot.Axes[1].ActualMaximum));
        }
    }
}
