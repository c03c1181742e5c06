using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Media.Media3D;
using CommonLib.HelperCode;
using CommonLib.MatrixMath;
using Xunit;

namespace WelveRix.Tests.CommonLibTests
{
    public class GeometryTests
    {
        [Fact]
        public void ShiftingPassesMovesEachPassAlongItsOwnDirection()
        {
            // two passes 50 m apart: east along y = 0, then back west along y = 50
            var points = new[] { new XYZPoint(0, 0, 1), new XYZPoint(1, 0, 2), new XYZPoint(2, 0, 3),
                                 new XYZPoint(2, 50, 4), new XYZPoint(1, 50, 5), new XYZPoint(0, 50, 6) };

            var shifted = PolyLineUtils.ShiftLines(points, 0.5, 10);

            Assert.Equal(new[] { 0.5, 1.5, 2.5, 1.5, 0.5, -0.5 }, shifted.Select(p => System.Math.Round(p.X, 9)));
            Assert.Equal(points.Select(p => p.Y), shifted.Select(p => System.Math.Round(p.Y, 9)));
            Assert.Equal(points.Select(p => p.Z), shifted.Select(p => p.Z));
        }

        [Fact]
        public void SplineWithoutHandlesIsTheStraightLineAndBezierHitsItsMiddle()
        {
            var spline = new Spline();
            spline.Nodes.Add(new SplineNode { NodeCoords = new Point(0, 0) });
            spline.Nodes.Add(new SplineNode { NodeCoords = new Point(10, 20) });

            var path = spline.GetBezierPath();

            Assert.Equal(11, path.Count);
            Assert.All(path, p => Assert.Equal(2 * p.X, p.Y, 9));
            Assert.Equal(new Point(10, 20), path.Last());
            Assert.Equal(new Point(2, 1.5), Bezier.FindOnBezier(new Point(0, 0), new Point(0, 2), new Point(4, 2), new Point(4, 0), 0.5));
        }

        [Fact]
        public void MatrixSolvesTheNormalEquationsOfAPlaneFit()
        {
            // z = 2y - 3x + 7 sampled at five points, solved as TopoLib does: (ZᵀZ) b = Zᵀy
            double[,] z = { { 0, 0, 1 }, { 1, 0, 1 }, { 0, 1, 1 }, { 2, 3, 1 }, { 4, 1, 1 } };
            double[] y = Enumerable.Range(0, 5).Select(i => 2 * z[i, 0] - 3 * z[i, 1] + 7).ToArray();

            var data = (Matrix)z;
            var transposed = data.Transpose(CancellationToken.None);
            var result = Matrix.Multiply(transposed, data, CancellationToken.None).SolveFor(transposed * (Matrix)y, CancellationToken.None);

            var coefficients = (double[])result;
            Assert.Equal(new[] { 2.0, -3.0, 7.0 }, coefficients.Select(c => System.Math.Round(c, 9)));

            var inverse = Matrix.Multiply(transposed, data, CancellationToken.None).Invert();
            var identity = inverse * Matrix.Multiply(transposed, data, CancellationToken.None);
            Assert.Equal(1, identity[1, 1], 9);
            Assert.Equal(0, identity[0, 2], 9);
        }

        [Fact]
        public void SingularMatrixThrows()
        {
            var singular = new Matrix(2, 2);
            singular[0, 0] = 1; singular[0, 1] = 2;
            singular[1, 0] = 2; singular[1, 1] = 4;

            Assert.Throws<SingularMatrixException>(() => singular.Invert());
            Assert.Throws<SingularMatrixException>(() => new Matrix(3, 3).SolveFor(new double[3], CancellationToken.None));
        }
        [Fact]
        public void DrainSegmentHelpersMeasureAlongTheSegment()
        {
            // a drain's elevation is interpolated by the proportion along its nearest segment (DrainLine)
            Assert.Equal(0.25, PolyLineUtils.ProportionOfDistanceAlongSegment(new XYZPoint(0, 0, 0), new XYZPoint(8, 0, 0), new Point(2, 1)), 9);

            // a 3 m long, 4 m high segment limited to 2 m pieces is cut at equal steps, not past its end
            var limited = new[] { new Point3D(0, 0, 0), new Point3D(3, 0, 4) }.LimitSegmentLength(2).ToList();
            Assert.Equal(new[] { 0.0, 1, 2, 3 }, limited.Select(p => System.Math.Round(p.X, 9)));
            Assert.Equal(new[] { 0.0, 4.0 / 3, 8.0 / 3, 4 }.Select(z => System.Math.Round(z, 9)), limited.Select(p => System.Math.Round(p.Z, 9)));
        }

        [Fact]
        public void MultiPointsWithTheSameValuesAreEqual()
        {
            var a = new MultiXYZPoint<double>(1, 2, new List<double> { 3, 4 });
            var b = new MultiXYZPoint<double>(1, 2, new List<double> { 3, 4 });
            Assert.Equal(a, b);
            Assert.Equal(a.GetHashCode(), b.GetHashCode());
            Assert.NotEqual(a, new MultiXYZPoint<double>(1, 2, new List<double> { 3, 5 }));
        }

        [Fact]
        public void MovingAverageOfAShortProfileHasNoGaps()
        {
            var averaged = PolyLineUtils.MovingAverageY(new[] { new Point(0, 1), new Point(1, 3) }, 5).ToList();

            Assert.Equal(new[] { 2.0, 2.0 }, averaged.Select(p => p.Y));
        }

        [Fact]
        public void PoseTurnsToAPointStraightToItsSide()
        {
            // facing south, a point due east is made the pose's right (SweepLine's anchor)
            var pose = new Pose(new Point3D(0, 0, 0), new Vector(0, -1)).ButTryMakeRight(new Point(5, 0), true);

            Assert.Equal(new Vector(1, 0), pose.OrientationRight);
        }
    }
}
