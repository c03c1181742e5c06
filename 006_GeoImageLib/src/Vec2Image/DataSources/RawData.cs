/*
 * In-memory data source that holds a list of features and serves them one at a time to a drawer
 * through ResetShapes and GetNextShape. Every AddFeature path widens an untransformed extent.
 * Setting CoordinateTransform replaces the exposed Extent with that extent's corners reprojected.
 * It also makes GetNextShape return transformed copies of each part, while the stored coordinates
 * stay as they were added. Dispose has no work to do.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using GeoImageLib.Vec2Image.CoordinateTransform;

namespace GeoImageLib.Vec2Image.DataSources
{
    public class RawData : IDataSource, IDisposable
    {
        public const ShapeType DEFAULT_SHAPE_TYPE = ShapeType.Line;

        private Extent _extent;
        /// <summary>
        /// Bounds of the coordinates as added, before any transform; it grows with every
        /// AddFeature.
        /// </summary>
        private readonly Extent _originalExtent;
        /// <summary>
        /// Position of the next feature to return, or -1 once iteration is exhausted or there are
        /// no features.
        /// </summary>
        private int _currentShapeIndex;
        private ICoordinateTransform _transform;

        public readonly List<Feature> Features;

        public ICoordinateTransform CoordinateTransform
        {
            get
            {
                return _transform;
            }
            set
            {
                _transform = value;
                if (_transform == null)
                {
                    // Clearing the transform shares the original extent object itself, so its
                    // later growth shows through Extent.
                    _extent = _originalExtent;
                    return;
                }
                // Computed once here, so features added after the transform is set do not widen
                // this transformed extent.
                _extent = _originalExtent.Transform(_transform);
            }
        }

        public ShapeType ShapeType { get; set; }
        public Extent Extent
        {
            // If no transform has been set, the first read stores a copy of the original bounds,
            // so AddFeature calls after that read do not change what Extent returns.
            get { return _extent ?? (_extent = new Extent(_originalExtent)); }
        }

        public RawData(ShapeType shapeType)
        {
            _originalExtent = new Extent();
            ShapeType = shapeType;
            Features = new List<Feature>();
        }

        public RawData()
            : this(ShapeType.Line)
        {

        }

        /// <summary>
        /// Initializes the data source with a shape and a shape type.
        /// </summary>
        /// <param name="shape">The shape to display.</param>
        /// <param name="shapeType">The shape type.</param>
        public RawData(double[] shape, ShapeType shapeType)
            : this(shapeType)
        {
            AddFeature(shape, shapeType);
        }

        /// <summary>
        /// Initializes the data source with a list of shapes and a shape type.
        /// </summary>
        /// <param name="shapes">A list of shapes.</param>
        /// <param name="shapeType">The shape type.</param>
        public RawData(List<double[]> shapes, ShapeType shapeType)
            : this(shapeType)
        {
            // Rejects a null list before any feature is added; a null element inside the list
            // makes AddFeature throw.
            if (shapes == null)
            {
                throw new ArgumentException("Shapes cannot be null.", nameof(shapes));
            }
            Features = new List<Feature>();
            foreach (var shape in shapes)
            {
                AddFeature(shape, shapeType);
            }
        }

        /// <summary>
        /// Initializes the data source with a list of lists of double arrays 
        /// and a shape type.
        /// </summary>
        /// <param name="shapes">
        /// A list of collections of double arrays. Each collection can represent a
        /// multipart polygon, with a double array representing a part/ring.
        /// </param>
        /// <param name="shapeType">The shape type.</param>
        public RawData(List<List<double[]>> shapes, ShapeType shapeType)
            : this(shapeType)
        {
            if (shapes == null)
            {
                throw new ArgumentException("Shapes cannot be null.", nameof(shapes));
            }
            foreach (var shape in shapes)
            {
                // Each inner list becomes one multipart feature with no symbol; this path does not
                // check the shape type.
                var feature = new Feature(shape, shapeType, null);
                Features.Add(feature);
                _originalExtent.Include(feature);
            }
        }

        public void AddFeature(double[] shape, ShapeType shapeType)
        {
            AddFeature(shape, shapeType, null);
        }

        public void AddFeature(double[] shape, ShapeType shapeType, SymbolInfo symbolInfo)
        {
            if (shape == null)
            {
                throw new ArgumentException("Shape cannot be null.", nameof(shape));
            }
            var feature = new Feature(shape, shapeType, symbolInfo);
            Features.Add(feature);
            _originalExtent.Include(feature);
        }

        public void AddFeature(List<double[]> parts, ShapeType shapeType)
        {
            AddFeature(parts, shapeType, null);
        }

        public void AddFeature(List<double[]> parts, ShapeType shapeType, SymbolInfo symbolInfo)
        {
            if (parts == null)
            {
                throw new ArgumentException("Parts cannot be null.", nameof(parts));
            }
            // A multipart feature must carry a concrete type of its own, so Multiple is refused.
            if (shapeType == ShapeType.Multiple)
            {
                throw new ArgumentException("Invalid value for shape type.", nameof(shapeType));
            }
            var feature = new Feature(parts, shapeType, symbolInfo);
            Features.Add(feature);
            _originalExtent.Include(feature);
        }

        /// <summary>
        /// Resets the internal pointer to the first shape. Required for IDataSource.
        /// </summary>
        public void ResetShapes()
        {
            // With nothing to draw, -1 makes the next GetNextShape return null at once.
            if (Features == null || Features.Count == 0)
            {
                _currentShapeIndex = -1;
                return;
            }
            _currentShapeIndex = 0;
        }

        /// <summary>
        /// Returns the next shape for drawing and increments the internal pointer.
        /// Required for IDataSource.
        /// </summary>
        public List<double[]> GetNextShape(out ShapeType shapeType, ref SymbolInfo symbolInfo)
        {
            // Set before the early return so callers always get a value for the out parameter;
            // once iteration is exhausted, that value is the data source's own type.
            shapeType = ShapeType;
            if (_currentShapeIndex < 0)
            {
                return null;
            }
            var feature = Features[_currentShapeIndex++];
            // Past the last feature the index becomes -1, so the call after the last shape returns
            // null and ends the loop.
            if (_currentShapeIndex >= Features.Count)
            {
                _currentShapeIndex = -1;
            }

            shapeType = feature.ShapeType;
            // Replaces the caller's symbol, even with null when the feature has none.
            symbolInfo = feature.SymbolInfo;
            var resultData = feature.Parts;
            if (CoordinateTransform == null)
            {
                return resultData;
            }
            // Returns new arrays for each part, so drawing never alters feature.Parts.
            return Utility.Transform(resultData, CoordinateTransform);
        }

        public void Dispose()
        {
        }
    }
}
