/*
 * Groups one shape's coordinate parts with its shape type and optional symbol. The single-array
 * constructor wraps its array in a one-element list, so Parts is always a list of flat x,y arrays
 * that extents and drawing iterate over.
 */
using System.Collections.Generic;

namespace GeoImageLib.Vec2Image.DataSources
{
    public class Feature
    {
        /// <summary>Constructs a new feature.</summary>
        /// <param name="part">The part of a shape.</param>
        /// <param name="type">The shape type.</param>
        /// <param name="symbol">The symbol information.</param>
        public Feature(double[] part, ShapeType type, SymbolInfo symbol)
            : this(new List<double[]> { part }, type, symbol)
        {
        }

        /// <summary>Constructs a new feature.</summary>
        /// <param name="parts">The parts of a shape.</param>
        /// <param name="type">The shape type.</param>
        /// <param name="symbol">The symbol information.</param>
        public Feature(List<double[]> parts, ShapeType type, SymbolInfo symbol)
        {
            // Stores the caller's list itself, so later changes to that list show up in Parts.
            Parts = parts;
            ShapeType = type;
            SymbolInfo = symbol;
        }

        public ShapeType ShapeType { get; }
        public List<double[]> Parts { get; }
        public SymbolInfo SymbolInfo { get; }
    }
}
