/*
 * Holds a shape made of several point arrays, together with an areas array stored as given and
 * fill and pen settings. It caches one bounding box for all parts together. Replacing PolyParts or
 * changing LineWidth makes the next read rebuild the box and raise BoundingBoxChanged.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;

namespace Shapes
{
    public class ShapePolyLineWithHoles : Shape
    {
        public List<Point[]> PolyParts
        {
            get { return _polyParts; }
            set
            {
                _polyParts = value;
                // Cleared on the field because only the getter is overridden; edits made inside
                // the arrays do not clear it.
                _boundingBox = Rect.Empty;
            }
        }

        public float Tension;

        public Color LineColor = Colors.Black;
        /// <summary>
        /// Alpha 0 makes the default fill invisible.
        /// </summary>
        public Brush Fill = new SolidColorBrush(Color.FromArgb(0,0,0,0));
        public double LineWidth = 1.0;
        public DashStyle Dash = DashStyles.Solid;
        public PenLineCap EndCap;
        public double[] PolyPartsAreas;

        private Rect _boundingBox = Rect.Empty;
        private double _boundingBoxLineWidth;

        public override Rect BoundingBox
        {
            get
            {
                // Only a null PolyParts skips the rebuild, and then Rect.Empty is returned.
                if ((_boundingBox.IsEmpty || _boundingBoxLineWidth != LineWidth) && _polyParts != null)
                {
                    _boundingBoxLineWidth = LineWidth;
                    // The seed is the first point of the first part with a LineWidth square. The
                    // loop then checks every point of every part, holes included, against it.
                    _boundingBox = new Rect(PolyParts[0][0], new Size(LineWidth, LineWidth));
                    //* Traverse through all parts, including holes
                    for (int k = 0; k < PolyParts.Count; k++)
                    {
                        Point[] p = PolyParts[k];

                        for (int i = 0; i < p.Length; i++)
                        {
                            // E.g. one part (4,4),(0,6) with width 1 seeds (4,4,1,1). The point
                            // (0,6) moves X to 0 with width 5 and sets height 2, giving (0,4,5,2),
                            // which is padded to (-0.5,3.5,6,3).
                            if (p[i].X < _boundingBox.X)
                            {
                                _boundingBox.Width = _boundingBox.Width + (_boundingBox.X - p[i].X);
                                _boundingBox.X = p[i].X;
                            }
                            if (p[i].X > _boundingBox.Right)
                            {
                               _boundingBox.Width = p[i].X - _boundingBox.X;
                            }
                            if (p[i].Y < _boundingBox.Y)
                            {
                                _boundingBox.Height = _boundingBox.Height + (_boundingBox.Y - p[i].Y);
                                _boundingBox.Y = p[i].Y;
                            }
                            if (p[i].Y > _boundingBox.Y + _boundingBox.Height)
                            {
                                _boundingBox.Height = p[i].Y - _boundingBox.Y;
                            }
                        }
                    }

                    _boundingBox = new Rect(new Point(_boundingBox.X - LineWidth / 2, _boundingBox.Y - LineWidth / 2), new Size(_boundingBox.Width + LineWidth, _boundingBox.Height + LineWidth));
                    RaiseBoundsChanged();
                }
                return _boundingBox;
            }
        }

        private List<Point[]> _polyParts;

        // Various constructors

        public ShapePolyLineWithHoles()
        {
        }

        /// <summary>
        /// This overload keeps the default transparent fill and leaves Id at 0.
        /// </summary>
        public ShapePolyLineWithHoles(List<Point[]> polyParts, double[] polyPartsAreas,
            Color lineColor, double lineWidth, DashStyle dash, PenLineCap endCap, string name)
        {
            PolyParts = polyParts;
            PolyPartsAreas = polyPartsAreas;
            LineColor = lineColor;
            LineWidth = lineWidth;
            ShapeName = name;
            Dash = dash;
            EndCap = endCap;
        }

        public ShapePolyLineWithHoles(List<Point[]> polyParts, double[] polyPartsAreas,
			Color lineColor, Brush fill, double lineWidth, DashStyle dash, PenLineCap endCap, string name, int id)
		{
			PolyParts = polyParts;
			PolyPartsAreas = polyPartsAreas;
			LineColor = lineColor;
			LineWidth = lineWidth;
			Fill = fill;
			ShapeName = name;
			Dash = dash;
		    EndCap = endCap;
            Id = id;
        }
    }
}
