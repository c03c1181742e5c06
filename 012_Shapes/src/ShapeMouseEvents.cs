/*
 * Pair a shape with WPF mouse or mouse-button event arguments, both held in public fields.
 */
using System.Windows.Input;

namespace Shapes
{
    public class ShapeMouseEventArgs
    {
        public IShape Shape;

        public MouseEventArgs MouseEventArgs;
    }

    public class OnShapeMouseButtonEventArgs
    {
        public IShape Shape;

        public MouseButtonEventArgs MouseButtonEventArgs;
    }
}
