using System.Windows;
using Shapes;
using Xunit;

namespace WelveRix.Tests.Shapes
{
    public class ShapeTests
    {
        [Fact]
        public void CircleBoundsCoverRadiusAndBoundaryAndRaiseChangeOnce()
        {
            var circle = new ShapeCircle(10, 20, 3, null, "c") { BoundaryWidth = 1 };
            var raised = 0;
            circle.BoundingBoxChanged += (s, e) => raised++;

            Assert.Equal(new Rect(6, 16, 8, 8), circle.BoundingBox);
            Assert.Equal(6, circle.MinX);
            Assert.Equal(24, circle.MaxY);
            Assert.Equal(1, raised);
        }

        [Fact]
        public void CircleBoundsFollowAMoveOrResize()
        {
            var circle = new ShapeCircle(10, 20, 3, null, "c") { BoundaryWidth = 1 };
            var raised = 0;
            circle.BoundingBoxChanged += (s, e) => raised++;
            _ = circle.BoundingBox;

            circle.Center = new Point(0, 0);
            circle.Radius = 5;

            Assert.Equal(new Rect(-6, -6, 12, 12), circle.BoundingBox);
            Assert.Equal(2, raised);
        }
    }
}
