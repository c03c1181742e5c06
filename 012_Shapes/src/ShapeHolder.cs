/*
 * Pairs a shape with a ShapeTypes tag; nothing checks that the tag matches the shape.
 */
namespace Shapes
{
    public class ShapeHolder
    {
        public ShapeTypes Type;

        public IShape Shape;

        public ShapeHolder(ShapeTypes type, IShape shape)
        {
            Type = type;
            Shape = shape;
        }
    }
}
