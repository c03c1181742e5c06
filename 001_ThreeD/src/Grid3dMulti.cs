/*
 * Builds a WPF 3D surface from a 2D height grid and manages how it is painted. createMesh turns
 * each non-null cell into a vertex and each grid square into up to two triangles. The frozen mesh
 * sits in a GeometryModel3D whose transform scales Z and then translates by the origin and a
 * reference elevation. The material is a lazily rebuilt MaterialGroup: an optional under-color, a
 * primary texture or color brush, up to 15 secondary image brushes, then any drawing brushes.
 * Every setter that changes a layer drops the cached material and, if the model exists, reassigns
 * it. A second, downsampled mesh can be swapped in, and texture coordinates can be remapped from
 * saved originals, cloning frozen meshes first.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Media.Media3D;
using MapLib;

namespace ThreeD
{
    /// <summary>
    /// Each mesh this class creates carries its owner in the attached Grid3dMultiParent property,
    /// so a MeshGeometry3D can be mapped back to the instance that built it.
    /// </summary>
    public class Grid3dMulti : IGrid3d
    {
        private static readonly Color DEFAULT_COLOR = Colors.LightGray;
        private static readonly Color DEFAULT_TRACK_SHAPE_COLOR = Colors.Blue;
        /// <summary>
        /// Opaque (alpha 255) near-white, so by default a solid layer is painted beneath image
        /// textures; an alpha of 0 removes that layer.
        /// </summary>
        public static Color DEFAULT_COLOR_UNDER_TEXTURE = Color.FromArgb(255, 240, 240, 240);
        /// <summary>
        /// Registered with MeshGeometry3D as owner type; createMeshFromGrid and unfrozenMesh set it
        /// on every mesh they produce.
        /// </summary>
        public static readonly DependencyProperty Grid3dMultiProperty = DependencyProperty.RegisterAttached("Grid3dMultiParent",
            typeof(Grid3dMulti), typeof(MeshGeometry3D), new PropertyMetadata(null));

        public static void SetGrid3dMultiParent(DependencyObject element, Grid3dMulti value)
        {
            element.SetValue(Grid3dMultiProperty, value);
        }

        public static Grid3dMulti GetGrid3dMultiParent(DependencyObject element)
        {
            return (Grid3dMulti)element.GetValue(Grid3dMultiProperty);
        }

        /// <summary>
        /// Replaced in the constructor by the grid's X/Y footprint and its Z range.
        /// </summary>
        private readonly Extent3d _extent = new Extent3d();
        /// <summary>
        /// Indexed [column, row], x first; the constructor stores the caller's array reference.
        /// </summary>
        private readonly double[,] _grid;
        private readonly double _nullValue;
        private Point _origin;
        private Size _size;
        private readonly double _zMin;
        private readonly double _zMax;
        /// <summary>
        /// Reaches the scene only through _scaleTransform; the ZScale setter keeps it above zero.
        /// </summary>
        private double _zScale;
        /// <summary>
        /// Mesh caches built on first access; the Rough one comes from a downsampled copy of the
        /// grid.
        /// </summary>
        private MeshGeometry3D? _meshGeometry3d_;
        private MeshGeometry3D? _meshGeometry3dRough_;
        private GeometryModel3D? _geometryModel3d;
        private readonly ScaleTransform3D _scaleTransform;
        private readonly TranslateTransform3D _translateTransform;
        private readonly Transform3DGroup _transform;
        /// <summary>
        /// Texture coordinates captured when each mesh is first built; TransformTextureCoordinates
        /// always starts from these so repeated calls do not compound, and ResetTextureCoordinates
        /// restores them.
        /// </summary>
        private System.Windows.Media.PointCollection? _originalTextureCoordinates;
        private System.Windows.Media.PointCollection? _originalTextureCoordinatesRough;
        /// <summary>
        /// Added to the extent's MinX and MinY to produce OriginalExtent.
        /// </summary>
        private Point _sceneOrigin;
        /// <summary>
        /// Cached composite material; null means the next read of _material rebuilds it from the
        /// current layers.
        /// </summary>
        private Material? _material_;
        private DiffuseMaterial? _trackShapeMaterial_;

        private Color _materialColor = DEFAULT_COLOR;
        private Color _trackShapeMaterialColor = DEFAULT_TRACK_SHAPE_COLOR;
        /// <summary>
        /// Clamped to 1..16 by DownsampleFactor; 1 means no rough mesh exists.
        /// </summary>
        private int _downsampleFactor = 2;
        private BitmapSource? _texture;
        private Brush? _materialBrush_;
        private Brush? _trackShapeMaterialBrush_;
        /// <summary>
        /// Set through the ImageBrush property; when non-null it replaces _materialBrush as the
        /// primary layer.
        /// </summary>
        private Brush? _drawingBrush;
        private string? _filename;
        private string? _name;
        private string? _comment;
        private Color _colorUnderTexture = DEFAULT_COLOR_UNDER_TEXTURE;
        /// <summary>
        /// Subtracted from every vertex Z when meshes are built and added back by
        /// _translateTransform, so local heights sit near zero and Z scaling pivots on this level.
        /// </summary>
        private readonly double _zOffset;
        /// <summary>
        /// Fixed at 15 slots; SetTexture2..SetTexture10 fill slots 0..8.
        /// </summary>
        private readonly ImageBrush[] _secondaryTextureBrushes = new ImageBrush[15];
        private readonly List<DrawingBrush> _drawingBrushes = new List<DrawingBrush>();
        /// <summary>
        /// True while the rough mesh is the model's geometry.
        /// </summary>
        private bool _showingRough = false;
        /// <summary>
        /// Taken from the shared counter each time createMeshFromGrid runs, so it reflects the most
        /// recent mesh built for this grid, full or rough.
        /// </summary>
        private int _id = 0;
        private BitmapSource? _originalTexture;

        /// <summary>
        /// Last transform applied by TransformTextureCoordinates, compared there to skip rebuilding
        /// identical coordinates.
        /// </summary>
        private double _textureScaleX;
        private double _textureScaleY;
        private double _textureOffsetX;
        private double _textureOffsetY;

        /// <summary>
        /// The Z offset is referentZ when given; otherwise it is zMin only when the whole range
        /// lies on one side of zero (zMin*zMax &gt; 0). Example: zMin 100, zMax 250 gives offset
        /// 100 and local heights 0..150; a range of -20..30, or one touching 0, gives offset 0.
        /// </summary>
        public Grid3dMulti(double[,] grid, Point origin, Size size, double nullValue, double referentZ)
        {
            _grid = grid;
            _nullValue = nullValue;
            _origin = origin;
            _size = size;

            // Fills the readonly _zMin/_zMax through Utility3D.GetMinMax with the grid's null
            // value.
            Utility3D.GetMinMax(grid, nullValue, out _zMin, out _zMax);
            if (!double.IsNaN(referentZ))
            {
                _zOffset = referentZ;
            }
            else
            {
                _zOffset = 0.0;
                if (_zMin * _zMax > 0)
                {
                    _zOffset = _zMin;
                }
            }
            _extent = new Extent3d(origin.X, origin.Y, _zMin, origin.X + size.Width, origin.Y + size.Height, _zMax);

            _zScale = 1;
            // Scale runs before translate, so world Z = local Z * zScale + _zOffset. Example:
            // offset 100, scale 2, local 150 gives 400.
            _scaleTransform = new ScaleTransform3D(1, 1, _zScale);
            _translateTransform = new TranslateTransform3D(origin.X, origin.Y, _zOffset);
            _transform = new Transform3DGroup();
            _transform.Children.Add(_scaleTransform);
            _transform.Children.Add(_translateTransform);
        }

        /// <summary>
        /// Uses NaN both as null marker and as referentZ, so NaN cells become holes and the Z
        /// offset is chosen automatically.
        /// </summary>
        public Grid3dMulti(double[,] grid, Point origin, Size size) : this(grid, origin, size, double.NaN, double.NaN)
        {
        }

        /// <summary>
        /// Also remembers the texture as the one ClearOverlay restores.
        /// </summary>
        public Grid3dMulti(double[,] grid, Point origin, Size size, double nullValue, double referentZ, BitmapSource texture) : this(grid, origin, size, nullValue, referentZ)
        {
            _texture = texture;
            _originalTexture = _texture;
        }

        /// <summary>
        /// Colors a bitmap from the grid heights via the color provider and uses it as both current
        /// and original texture.
        /// </summary>
        public Grid3dMulti(double[,] grid, Point origin, Size size, double nullValue, double referentZ, IColorProvider colorProvider) : this(grid, origin, size, nullValue, referentZ)
        {
            _texture = Utility3D.CreateAltitudeBitmap(grid, colorProvider, nullValue, false);
            _originalTexture = _texture;
        }

        /// <summary>
        /// Full-resolution mesh laid out over 0..Width by 0..Height in local space; the origin is
        /// applied by the model transform, not the vertices.
        /// </summary>
        private MeshGeometry3D? _meshGeometry3D
        {
            get
            {
                if (_meshGeometry3d_ == null)
                {
                    _meshGeometry3d_ = createMeshFromGrid(_grid, 0, 0, _size.Width, _size.Height, _nullValue, _zOffset, false);
                    _originalTextureCoordinates = _meshGeometry3d_.TextureCoordinates;
                }

                return _meshGeometry3d_;
            }
        }

        /// <summary>
        /// Returns null when the downsample factor is 1. Otherwise the grid is downsampled,
        /// CreepGridInPlaceBySinglePixel is run on the copy, and the mesh is laid over the same
        /// Width and Height so it covers the same area as the full mesh.
        /// </summary>
        private MeshGeometry3D? _meshGeometry3DRough
        {
            get
            {
                if (_meshGeometry3dRough_ == null)
                {
                    if (_downsampleFactor == 1) return null;
                    double[,] grid = GridHelpers.DownsampleGridOld(_grid, _downsampleFactor, _nullValue);
                    GridHelpers.CreepGridInPlaceBySinglePixel(grid, _nullValue);
                    _meshGeometry3dRough_ = createMeshFromGrid(grid, 0, 0, _size.Width, _size.Height, _nullValue, _zOffset, false);
                    _originalTextureCoordinatesRough = _meshGeometry3dRough_.TextureCoordinates;
                }

                return _meshGeometry3dRough_;
            }
        }

        /// <summary>
        /// Built once from the full mesh, current material and shared transform; later layer
        /// changes write straight into this same model.
        /// </summary>
        public GeometryModel3D? Model
        {
            get
            {
                if (_geometryModel3d == null)
                {
                    MeshGeometry3D? geometry = _meshGeometry3D;
                    if (geometry == null)
                    {
                        return null;
                    }

                    _geometryModel3d = new GeometryModel3D
                    {
                        Geometry = geometry,
                        Material = _material,
                        Transform = _transform
                    };
                }

                return _geometryModel3d;
            }
        }

        /// <summary>
        /// Setting a color clears _texture so the primary brush becomes solid; _originalTexture is
        /// kept, so ClearOverlay can bring the texture back.
        /// </summary>
        public Color Color
        {
            get
            {
                return _materialColor;
            }
            set
            {
                _materialColor = value;
                _texture = null;
                _material_ = null;
                _materialBrush_ = null;
                if (_geometryModel3d != null)
                {
                    _geometryModel3d.Material = _material;
                }
            }
        }

        /// <summary>
        /// Equality is by reference; the primary brush is rebuilt from the new texture on the next
        /// material read.
        /// </summary>
        public BitmapSource? Texture
        {
            get
            {
                return _texture;
            }
            set
            {
                if (_texture == value)
                {
                    return;
                }
                _texture = value;
                // Update material
                _material_ = null;
                _materialBrush_ = null;
                if (_geometryModel3d != null)
                {
                    _geometryModel3d.Material = _material;
                }
            }
        }

        /// <summary>
        /// Makes the bitmap both the current texture and the one ClearOverlay restores.
        /// </summary>
        public void SetOriginalTexture(BitmapSource? texture)
        {
            _originalTexture = texture;
            Texture = texture;
        }

        /// <summary>
        /// Builds the primary ImageBrush directly: scale is added before translate, so it applies
        /// first. A negative opacity leaves the brush default. A null bitmap goes through Texture,
        /// which clears the brush. A non-null _drawingBrush still takes precedence as the primary
        /// layer.
        /// </summary>
        public void SetTexture(BitmapSource? bitmap, double scaleX, double scaleY, double offsetX, double offsetY, double opacity = -1)
        {
            if (bitmap == null)
            {
                Texture = null;
                return;
            }

            ImageBrush? ib = null;
            ib = new ImageBrush(bitmap) { ViewportUnits = BrushMappingMode.Absolute };
            TransformGroup transform = new TransformGroup();
            if (scaleX != 1 || scaleY != 1)
            {
                transform.Children.Add(new ScaleTransform(scaleX, scaleY));
            }
            if (offsetX != 0 || offsetY != 0)
            {
                transform.Children.Add(new TranslateTransform(offsetX, offsetY));
            }

            if (transform.Children.Count > 0)
            {
                ib.Transform = transform;
            }

            if (opacity >= 0) ib.Opacity = opacity;

            _texture = bitmap;
            _materialBrush_ = ib;
            _material_ = null;
            if (_geometryModel3d != null)
            {
                _geometryModel3d.Material = _material;
            }
        }

        /// <summary>
        /// Brushes from _materialBrush are frozen, so one is cloned before its opacity can change
        /// and the material is rebuilt to reference the clone. An unfrozen brush is already in the
        /// live material and is changed in place. Nothing happens when no primary brush exists yet.
        /// </summary>
        public void SetTextureOpacity(double opacity)
        {
            if (_materialBrush_ != null)
            {
                if (_materialBrush_.IsFrozen)
                {
                    _materialBrush_ = _materialBrush_.Clone();
                    _material_ = null;
                }
                _materialBrush_.Opacity = opacity;
                if (_material_ == null && _geometryModel3d != null)
                {
                    _geometryModel3d.Material = _material;
                }
            }
        }

        /// <summary>
        /// SetTexture2 through SetTexture10 map to secondary slots 0 through 8; slots 9..14 are
        /// reachable only via SetSecondaryTexture.
        /// </summary>
        public void SetTexture2(BitmapSource? bitmap, double scaleX, double scaleY, double offsetX, double offsetY)
        {
            SetSecondaryTexture(0, bitmap, scaleX, scaleY, offsetX, offsetY);
        }

        public void SetTexture3(BitmapSource? bitmap, double scaleX, double scaleY, double offsetX, double offsetY)
        {
            SetSecondaryTexture(1, bitmap, scaleX, scaleY, offsetX, offsetY);
        }

        public void SetTexture4(BitmapSource? bitmap, double scaleX, double scaleY, double offsetX, double offsetY)
        {
            SetSecondaryTexture(2, bitmap, scaleX, scaleY, offsetX, offsetY);
        }

        public void SetTexture5(BitmapSource? bitmap, double scaleX, double scaleY, double offsetX, double offsetY)
        {
            SetSecondaryTexture(3, bitmap, scaleX, scaleY, offsetX, offsetY);
        }

        public void SetTexture6(BitmapSource? bitmap, double scaleX, double scaleY, double offsetX, double offsetY)
        {
            SetSecondaryTexture(4, bitmap, scaleX, scaleY, offsetX, offsetY);
        }

        public void SetTexture7(BitmapSource? bitmap, double scaleX, double scaleY, double offsetX, double offsetY)
        {
            SetSecondaryTexture(5, bitmap, scaleX, scaleY, offsetX, offsetY);
        }

        public void SetTexture8(BitmapSource? bitmap, double scaleX, double scaleY, double offsetX, double offsetY)
        {
            SetSecondaryTexture(6, bitmap, scaleX, scaleY, offsetX, offsetY);
        }

        public void SetTexture9(BitmapSource? bitmap, double scaleX, double scaleY, double offsetX, double offsetY)
        {
            SetSecondaryTexture(7, bitmap, scaleX, scaleY, offsetX, offsetY);
        }

        public void SetTexture10(BitmapSource? bitmap, double scaleX, double scaleY, double offsetX, double offsetY)
        {
            SetSecondaryTexture(8, bitmap, scaleX, scaleY, offsetX, offsetY);
        }

        /// <summary>
        /// A null bitmap empties the slot. Filled slots are layered above the primary brush in
        /// index order, so higher indexes paint over lower ones.
        /// </summary>
        public void SetSecondaryTexture(int index, BitmapSource? bitmap, double scaleX, double scaleY, double offsetX, double offsetY, double opacity = -1)
        {
            if (index < 0 || index >= _secondaryTextureBrushes.Length)
            {
                throw new ArgumentException("Invalid texture index.");
            }

            ImageBrush? brush = null;
            if (bitmap != null)
            {
                brush = new ImageBrush(bitmap) { ViewportUnits = BrushMappingMode.Absolute };

                TransformGroup transform = new TransformGroup();
                if (scaleX != 1 || scaleY != 1)
                {
                    transform.Children.Add(new ScaleTransform(scaleX, scaleY));
                }

                if (offsetX != 0 || offsetY != 0)
                {
                    transform.Children.Add(new TranslateTransform(offsetX, offsetY));
                }

                if (transform.Children.Count > 0)
                {
                    brush.Transform = transform;
                }

                if (opacity >= 0) brush.Opacity = opacity;
            }

            _secondaryTextureBrushes[index] = brush;
            _material_ = null;
            if (_geometryModel3d != null)
            {
                _geometryModel3d.Material = _material;
            }
        }

        /// <summary>
        /// Changes the brush in place without rebuilding the material; this class does not freeze
        /// these brushes, so the live material shows the change. An empty slot is ignored.
        /// </summary>
        public void SetSecondaryTextureOpacity(int index, double opacity)
        {
            if (index < 0 || index >= _secondaryTextureBrushes.Length)
            {
                throw new ArgumentException("Invalid texture index.");
            }

            ImageBrush? brush = _secondaryTextureBrushes[index];
            if (brush != null)
            {
                brush.Opacity = opacity;
            }
        }

        /// <summary>
        /// Maps a world-space rectangle to 0..1 texture space relative to OriginalExtent. Example:
        /// MinX 1000, SizeX 500, extent X 1100, width 100 gives offset 0.2, scale 0.2. Returns null
        /// for a null drawing, otherwise the frozen brush, which RemoveDrawingTexture needs.
        /// </summary>
        public DrawingBrush? AddDrawingTexture(Drawing drawing, Rect extent, double opacity = 1)
        {
            if (drawing == null) return null;

            var db = new DrawingBrush
            {
                Drawing = drawing,
                Opacity = opacity,
            };
            RenderOptions.SetCachingHint(db, CachingHint.Cache);
            RenderOptions.SetCacheInvalidationThresholdMinimum(db, 0.5);
            RenderOptions.SetCacheInvalidationThresholdMaximum(db, 2.0);

            Extent3d originalExtent = OriginalExtent;
            double offsetX = (extent.X - originalExtent.MinX) / originalExtent.SizeX;
            double offsetY = (extent.Y - originalExtent.MinY) / originalExtent.SizeY;
            double scaleX = extent.Width / originalExtent.SizeX;
            double scaleY = extent.Height / originalExtent.SizeY;
            TransformGroup transform = new TransformGroup();
            if (scaleX != 1 || scaleY != 1)
            {
                transform.Children.Add(new ScaleTransform(scaleX, scaleY));
            }

            if (offsetX != 0 || offsetY != 0)
            {
                transform.Children.Add(new TranslateTransform(offsetX, offsetY));
            }

            // The flip is required because createMesh gives texture v = 0 to the grid's first row,
            // which it places at the highest Y. Example: Y offset 0.2, scale 0.2 maps drawing y
            // 0..1 to 0.2..0.4, then to 0.8..0.6.
            transform.Children.Add(new ScaleTransform(1, -1));
            transform.Children.Add(new TranslateTransform(0, 1));
            db.Transform = transform;

            db.Viewport = new Rect(0, 0, 1, 1);
            db.TileMode = TileMode.None;
            db.ViewportUnits = BrushMappingMode.Absolute;
            db.Freeze();

            _drawingBrushes.Add(db);
            _material_ = null;
            if (_geometryModel3d != null)
            {
                _geometryModel3d.Material = _material;
            }

            return db;
        }

        /// <summary>
        /// Removes by reference; the material is rebuilt even when the brush was not in the list.
        /// </summary>
        public void RemoveDrawingTexture(DrawingBrush? drawingBrush)
        {
            _drawingBrushes.Remove(drawingBrush);
            _material_ = null;
            if (_geometryModel3d != null)
            {
                _geometryModel3d.Material = _material;
            }
        }

        public void ClearDrawingTextures()
        {
            _drawingBrushes.Clear();
            _material_ = null;
            if (_geometryModel3d != null)
            {
                _geometryModel3d.Material = _material;
            }
        }

        /// <summary>
        /// Non-positive values are ignored; only the shared scale transform changes, and the mesh
        /// is left as is.
        /// </summary>
        public double ZScale
        {
            get { return _zScale; }
            set
            {
                if (value <= 0)
                {
                    return;
                }
                _zScale = value;
                _scaleTransform.ScaleZ = _zScale;
            }
        }

        public Point Origin
        {
            get { return _origin; }
        }

        public Extent3d Extent
        {
            get { return _extent; }
        }

        /// <summary>
        /// Shifts the X/Y footprint by SceneOrigin and keeps its size; Z is the raw grid range, not
        /// offset. Example: MinX 0, SizeX 500, scene origin X 1000 gives 1000..1500.
        /// </summary>
        public Extent3d OriginalExtent
        {
            get
            {
                Extent3d ext = new Extent3d();
                ext.MinX = _extent.MinX + _sceneOrigin.X;
                ext.MaxX = ext.MinX + _extent.SizeX;
                ext.MinY = _extent.MinY + _sceneOrigin.Y;
                ext.MaxY = ext.MinY + _extent.SizeY;
                ext.MinZ = _zMin;
                ext.MaxZ = _zMax;

                return ext;
            }
        }

        /// <summary>
        /// Later children paint over earlier ones, in this order: the under-color (only under an
        /// ImageBrush primary with non-zero alpha), the primary brush, secondary slots by index,
        /// and drawing brushes in the order added. The result is cached until a setter clears
        /// _material_.
        /// </summary>
        private Material _material
        {
            get
            {
                if (_material_ != null)
                {
                    return _material_;
                }
                MaterialGroup material = new MaterialGroup();

                Brush mb = _drawingBrush ?? _materialBrush; 
                DiffuseMaterial dm;

                if (mb != null) 
                {
                    if (mb is ImageBrush && _colorUnderTexture.A != 0)
                    {
                        DiffuseMaterial bottom = new DiffuseMaterial
                        {
                            Brush = new SolidColorBrush(_colorUnderTexture)
                        };
                        material.Children.Add(bottom);
                    }

                     dm = new DiffuseMaterial
                    {
                        Brush = mb
                    };

                    material.Children.Add(dm);
                }

                for (int i = 0; i < _secondaryTextureBrushes.Length; i++) 
                { 
                    var brush = _secondaryTextureBrushes[i];
                    if (brush != null) 
                    {
                        dm = new DiffuseMaterial { Brush = brush }; 
                        material.Children.Add(dm);
                    }
                }

                for (int i = 0; i < _drawingBrushes.Count; i++)
                {
                    var brush = _drawingBrushes[i];
                    if (brush != null)
                    {
                        dm = new DiffuseMaterial { Brush = brush };
                        material.Children.Add(dm);
                    }
                }

                _material_ = material;
                return _material_;
            }
        }

        /// <summary>
        /// Builds and caches one diffuse material from the track-shape brush on first read.
        /// </summary>
        private Material _trackShapeMaterial
        {
            get
            {
                if (_trackShapeMaterial_ != null)
                {
                    return _trackShapeMaterial_;
                }
                Brush brush = _trackShapeMaterialBrush;
                _trackShapeMaterial_ = new DiffuseMaterial()
                {
                    Brush = brush
                };
                return _trackShapeMaterial_;
            }
        }

        /// <summary>
        /// Tries to avoid a full rebuild. Alpha 0 forces a rebuild so the under layer is dropped.
        /// Otherwise, if the first child is a solid layer under an ImageBrush primary, only its
        /// brush is replaced; any other shape rebuilds, which adds the layer when it was absent.
        /// With nothing cached, only the field changes and the next build uses it.
        /// </summary>
        public Color ColorUnderTexture
        {
            get
            {
                return _colorUnderTexture;
            }
            set
            {
                _colorUnderTexture = value;
                if (_material_ is MaterialGroup)
                {
                    if (_colorUnderTexture.A == 0)
                    {
                        _material_ = null;
                        if (_geometryModel3d != null)
                        {
                            _geometryModel3d.Material = _material;
                        }
                    }
                    else
                    {
                        MaterialGroup? material = _material_ as MaterialGroup;
                        if (material != null && material.Children.Count > 0)
                        {
                            DiffuseMaterial? dm = material.Children[0] as DiffuseMaterial;
                            if (dm != null && dm.Brush is SolidColorBrush && _materialBrush_ is ImageBrush)
                            {

                                dm.Brush = new SolidColorBrush(_colorUnderTexture);
                            }
                            else
                            {
                                _material_ = null;
                                if (_geometryModel3d != null)
                                {
                                    _geometryModel3d.Material = _material;
                                }
                            }
                        }
                    }
                }
                else
                {
                    DiffuseMaterial? material = _material_ as DiffuseMaterial;
                    if (material != null)
                    {
                        material.Brush = new SolidColorBrush(_colorUnderTexture);
                    }
                }
            }
        }

        /// <summary>
        /// Image brush from _texture when present, otherwise a solid brush of _materialColor. It is
        /// frozen, which is why SetTextureOpacity clones it.
        /// </summary>
        private Brush _materialBrush
        {
            get
            {
                if (_materialBrush_ != null)
                {
                    return _materialBrush_;
                }

                if (_texture != null)
                {
                    _materialBrush_ = new ImageBrush(_texture) { ViewportUnits = BrushMappingMode.Absolute};
                }
                else
                {
                    _materialBrush_ = new SolidColorBrush(_materialColor);
                }
                _materialBrush_.Freeze();

                return _materialBrush_;
            }
        }

        private Brush _trackShapeMaterialBrush
        {
            get
            {
                if (_trackShapeMaterialBrush_ != null)
                {
                    return _trackShapeMaterialBrush_;
                }
                _trackShapeMaterialBrush_ = new SolidColorBrush(_trackShapeMaterialColor);

                return _trackShapeMaterialBrush_;
            }
        }

        /// <summary>
        /// Accepts any Brush; the under-color layer is added only when the chosen primary is an
        /// ImageBrush.
        /// </summary>
        public System.Windows.Media.Brush? ImageBrush
        {
            get
            {
                return _drawingBrush;
            }
            set
            {
                _drawingBrush = value;
                // Update material; the texture brush stays for when the image brush is cleared
                _material_ = null;
                if (_geometryModel3d != null)
                {
                    _geometryModel3d.Material = _material;
                }
            }
        }

        public string Filename
        {
            get
            {
                return _filename ?? string.Empty;
            }
            set
            {
                _filename = value;
            }
        }

        public string Name
        {
            get
            {
                return _name ?? string.Empty;
            }
            set
            {
                _name = value;
            }
        }

        public string Comment
        {
            get
            {
                return _comment ?? string.Empty;
            }
            set
            {
                _comment = value;
            }
        }

        public Point SceneOrigin
        {
            get
            {
                return _sceneOrigin;
            }
            set
            {
                _sceneOrigin = value;
            }
        }

        public double[,] Data
        {
            get
            {
                return _grid;
            }
        }

        public double NullValue
        {
            get
            {
                return _nullValue;
            }
        }

        /// <summary>
        /// Width is the column count (dimension 0) and Height the row count (dimension 1).
        /// </summary>
        public Size GridSize
        {
            get
            {
                int columns = _grid.GetUpperBound(0) + 1;
                int rows = _grid.GetUpperBound(1) + 1;
                return new Size(columns, rows);
            }
        }

        /// <summary>
        /// Reading this builds the full mesh if it does not exist yet.
        /// </summary>
        public int TriangleCount
        {
            get
            {
                return _meshGeometry3D.TriangleIndices.Count / 3;
            }
        }

        /// <summary>
        /// Clamped to 1..16; the rough mesh cache is dropped and rebuilt on its next access.
        /// </summary>
        public int DownsampleFactor
        {
            get
            {
                return _downsampleFactor;
            }
            set
            {
                _downsampleFactor = value;
                if (_downsampleFactor < 1) _downsampleFactor = 1;
                if (_downsampleFactor > 16) _downsampleFactor = 16;

                _meshGeometry3dRough_ = null;
            }
        }

        /// <summary>
        /// Zero until the first mesh is built.
        /// </summary>
        public int Id
        {
            get
            {
                return _id;
            }
        }

        public object? GridDataSource { get; set; }
        public GeoInfo? GeoMetaData { get; set; }
        public double[,]? GridData { get; set; }

        /// <summary>
        /// Shared by all instances; each mesh creation takes the next value.
        /// </summary>
        private static int _gridMeshId;
        /// <summary>
        /// Freezing the mesh means any later texture-coordinate edit must go through unfrozenMesh.
        /// </summary>
        private MeshGeometry3D createMeshFromGrid(double[,] points, double originX, double originY, double width, double height,
            double nullValue, double zOffset = 0, bool flipTextureY = true)
        {
            MeshGeometry3D mesh = createMesh(points, originX, originY, width, height, nullValue, zOffset, flipTextureY);
            _id = ++_gridMeshId;

            mesh.SetCurrentValue(Grid3dMultiProperty, this);

            if (mesh.CanFreeze)
            {
                mesh.Freeze();
            }

            return mesh;
        }

        /// <summary>
        /// Throws for a null or empty grid. Column x is placed at originX + stepX*x and row y at
        /// originY + height - stepY*y, so row 0 is the top (highest Y). Example: 3 columns over
        /// width 10 gives step 5 and X values 0, 5, 10; a single column or row gets step 0.
        /// </summary>
        private static MeshGeometry3D createMesh(double[,] points, double originX, double originY, double width, double height,
            double nullValue, double zOffset, bool flipTextureY)
        {
            if (points == null || points.Length == 0)
            {
                throw new ArgumentException("Bad data.", nameof(points));
            }
            var columns = points.GetUpperBound(0) + 1;
            var rows = points.GetUpperBound(1) + 1;
            var stepX = columns == 1 ? 0 : width / (columns - 1);
            var stepY = rows == 1 ? 0 : height / (rows - 1);
            int count = rows * columns;
            var vertexCounter = 0;
            int[,] vertexIndex = new int[columns, rows];

            List<Point3D> positions = new List<Point3D>(count);
            // When nullValue is NaN, NaN cells are dropped; otherwise cells equal to nullValue are
            // dropped.
            bool isNull = double.IsNaN(nullValue);
            for (var y = 0; y < rows; y++)
            {
                var py = originY + height - stepY * y;
                for (var x = 0; x < columns; x++)
                {
                    var px = originX + stepX * x;
                    var val = points[x, y];
                    if ((!isNull || !double.IsNaN(val)) && val != nullValue)
                    {
                        var pt = new Point3D(px, py, val - zOffset);
                        positions.Add(pt);
                        vertexIndex[x, y] = vertexCounter;
                        vertexCounter++;
                    }
                    else
                    {
                        // -1 marks a missing vertex; any triangle touching it is skipped below.
                        vertexIndex[x, y] = -1;
                    }
                }
            }

            // For each pixel, if there's a pixel to bottom right, establish triangle(s).
            // All the indexes for the four points around the cell are calculated.

            List<int> triangleIndex = new List<int>((rows - 1) * (columns - 1) * 2 * 3);
            System.Windows.Point[] textureCoordinates = new System.Windows.Point[vertexCounter];
            bool isClock = true;

            int index = 0;
            for (var y = 0; y < rows; y++)
            {
                for (var x = 0; x < columns; x++)
                {
                    var topLeft = vertexIndex[x, y];
                    if (y < rows - 1 && x < columns - 1)
                    {
                        var bottomRight = vertexIndex[x + 1, y + 1];
                        var topRight = vertexIndex[x + 1, y];
                        var bottomLeft = vertexIndex[x, y + 1];

                        // Triangle 1: t l, b l, t r : Triangle 2: t r, b l, b r
                        if (topLeft >= 0 && topRight >= 0 && bottomLeft >= 0)
                        {
                            if (!isClock) {
                                triangleIndex.Add(topLeft);
                                triangleIndex.Add(topRight);
                                triangleIndex.Add(bottomLeft);
                            }
                            else
                            {
                                // This order is counterclockwise when seen from +Z, the side WPF
                                // treats as the front face, so the surface faces up.
                                triangleIndex.Add(topLeft);
                                triangleIndex.Add(bottomLeft);
                                triangleIndex.Add(topRight);
                            }
                        }
                        if (topRight >= 0 && bottomRight >= 0 && bottomLeft >= 0)
                        {
                            if (!isClock)
                            {
                                triangleIndex.Add(topRight);
                                triangleIndex.Add(bottomRight);
                                triangleIndex.Add(bottomLeft);
                            }
                            else
                            {
                                triangleIndex.Add(topRight);
                                triangleIndex.Add(bottomLeft);
                                triangleIndex.Add(bottomRight);
                            }
                        }
                    }

                    // Coordinates are written in the same row-major order and with the same skips
                    // as the vertices, so index matches each vertex index. Example: 5 columns, x =
                    // 2 gives u = 0.5.
                    if (topLeft >= 0)
                    {
                        textureCoordinates[index].X = columns == 1 ? 0 : x / (double)(columns - 1);
                        var ty = rows == 1 ? 0 : y / (double)(rows - 1);
                        textureCoordinates[index].Y = flipTextureY ? 1 - ty : ty;
                        index++;
                    }
                }
            }

            var mesh = new MeshGeometry3D()
            {
                Positions = new Point3DCollection(positions),
                TriangleIndices = new System.Windows.Media.Int32Collection(triangleIndex),
                TextureCoordinates = new System.Windows.Media.PointCollection(textureCoordinates)
            };

            return mesh;
        }

        /// <summary>
        /// Raises the vertical range to at least 5% of the longer side and never returns below 1.
        /// Example: 1000 by 600 with heights 10..30 gives range 20 against a minimum of 50, so 2.5.
        /// A flat grid returns 1.
        /// </summary>
        public double SuggestZScale()
        {
            double longer = _size.Width >= _size.Height ? _size.Width : _size.Height;
            double verticalRange = _zMax - _zMin;
            if (verticalRange == 0.0)
            {
                return 1.0;
            }

            double scale = 1.0; // default value, no need to scale
            double minVertical = longer * 0.05; // We attempt to make the vertical range at least 5% as long as the longer side.
            if (verticalRange < minVertical)
            {
                scale = minVertical / verticalRange;
            }

            return scale;
        }

        /// <summary>
        /// Nothing happens if the model is already in the requested state, or if the factor is 1
        /// when asking for rough. The model must be obtainable, and the rough mesh is built on
        /// first use.
        /// </summary>
        public void ShowRoughModel(bool showRough)
        {
            if (showRough)
            {
                if (_showingRough) return;
                if (_downsampleFactor == 1) return;
                Model!.Geometry = _meshGeometry3DRough;
                _showingRough = !_showingRough;
            }
            else
            {
                if (_showingRough == false) return;
                Model!.Geometry = _meshGeometry3D;
                _showingRough = !_showingRough;
            }
        }

        /// <summary>
        /// Inverts the model transform, which scales about local zero and then adds _zOffset.
        /// Example: offset 100, scale 2, world 400 gives (400-100)/2+100 = 250.
        /// </summary>
        public double GetOriginalZ(double transfomredZ)
        {
            var originalZ = (transfomredZ - _zOffset) / _zScale + _zOffset;
            return originalZ;
        }

        /// <summary>
        /// A null result from CalcTextureCoordinateTransform means no overlap, and then false is
        /// returned unless transformIfNoOverlap. The full mesh must already exist. Reading the
        /// rough property builds that mesh when the factor exceeds 1, and then remaps it too.
        /// Returns true when the coordinates were applied or already matched.
        /// </summary>
        public bool TransformTextureCoordinates(double minX, double minY, double maxX, double maxY, bool transformIfNoOverlap)
        {
            Extent3d extent = new Extent3d(minX, minY, 0, maxX, maxY, 0);
            double scaleX, offsetX, scaleY, offsetY;
            if (Utility3D.CalcTextureCoordinateTransform(_extent, extent, out scaleX, out offsetX, out scaleY, out offsetY) == null && 
                !transformIfNoOverlap)
            {
                return false;   // if the output isn't requested and there's no intersection, then no changes.
            }

            if (scaleX == _textureScaleX && scaleY == _textureScaleY && offsetX == _textureOffsetX && offsetY == _textureOffsetY) 
            {
                // no changes, return without doing anything.
                return true; 
            }

            System.Windows.Media.PointCollection ps = transformCoordinates(_originalTextureCoordinates!, scaleX, scaleY, offsetX, offsetY);
            _meshGeometry3d_ = unfrozenMesh(_meshGeometry3d_!);
            _meshGeometry3d_.TextureCoordinates = ps;

            _textureScaleX = scaleX;
            _textureScaleY = scaleY;
            _textureOffsetX = offsetX;
            _textureOffsetY = offsetY;

            if (_meshGeometry3DRough != null)
            {
                ps = transformCoordinates(_originalTextureCoordinatesRough!, scaleX, scaleY, offsetX, offsetY); 
                _meshGeometry3dRough_ = unfrozenMesh(_meshGeometry3dRough_!);
                _meshGeometry3dRough_.TextureCoordinates = ps;
            }

            return true;
        }

        /// <summary>
        /// Clones a frozen mesh, stamps the owner on the copy, and swaps it into the model if the
        /// model was showing the original; an unfrozen mesh is returned unchanged.
        /// </summary>
        private MeshGeometry3D unfrozenMesh(MeshGeometry3D mesh)
        {
            if (!mesh.IsFrozen) return mesh;
            MeshGeometry3D copy = mesh.Clone();
            copy.SetCurrentValue(Grid3dMultiProperty, this);
            if (_geometryModel3d != null && _geometryModel3d.Geometry == mesh)
            {
                _geometryModel3d.Geometry = copy;
            }
            return copy;
        }

        /// <summary>
        /// Each point becomes (u*scaleX + offsetX, v*scaleY + offsetY). Example: u 0.5, scaleX 2,
        /// offsetX -0.5 gives 0.5.
        /// </summary>
        private System.Windows.Media.PointCollection transformCoordinates(System.Windows.Media.PointCollection points, double scaleX, double scaleY, double offsetX, double offsetY)
        {
            Point[] cc = new Point[points.Count];
            int count = points.Count;
            for (int i = 0; i < count; i++)
            {
                cc[i].X = points[i].X * scaleX + offsetX;
                double y = points[i].Y * scaleY + offsetY;
                cc[i].Y = y;
            }
            var clone = new System.Windows.Media.PointCollection(cc);
            return clone;
        }

        public void ResetTextureCoordinates()
        {
            if (_meshGeometry3d_ != null)
            {
                _meshGeometry3d_ = unfrozenMesh(_meshGeometry3d_);
                _meshGeometry3d_.TextureCoordinates = _originalTextureCoordinates;
            }

            if (_meshGeometry3dRough_ != null)
            {
                _meshGeometry3dRough_ = unfrozenMesh(_meshGeometry3dRough_);
                _meshGeometry3dRough_.TextureCoordinates = _originalTextureCoordinatesRough;
            }

            // Records identity as the current transform, so an identical later request is skipped.
            _textureScaleX = 1;
            _textureScaleY = 1;
            _textureOffsetX = 0;
            _textureOffsetY = 0;
        }

        public Extent3d Intersect2D(Extent3d extent)
        {
            return Intersect2D(extent, false);
        }

        /// <summary>
        /// Returns the 2D overlap of this grid's extent with the given one.
        /// </summary>
        public Extent3d Intersect2D(Extent3d extent, bool checkAtGridCellLevel)
        {
            return _extent.Get2dOverlap(extent);
        }

        /// <summary>
        /// Restores the original texture through the Texture setter, so the material is rebuilt.
        /// </summary>
        public void ClearOverlay()
        {
            ResetTextureCoordinates();
            Texture = _originalTexture;
        }

        /// <summary>
        /// Reading the property builds the rough mesh ahead of time, so the first
        /// ShowRoughModel(true) call does not pay for it.
        /// </summary>
        public void InitializeRoughGrid()
        {
            var unused = _meshGeometry3DRough;
        }

        /// <summary>
        /// Searches for an integer divisor so that (columns/denom)*(rows/denom) fits maxCellCount.
        /// Example: 1000x1000 with limit 300000 stops at denom 2, giving 250000 cells. Afterwards
        /// denom drops by one when the final count is further from the limit than the count before
        /// it. When no divisor is applied, the input array itself is returned.
        /// </summary>
        public static double[,] LimitGridSize(double[,] grid, int maxCellCount, double nullValue, bool creepBigger = false)
        {
            GridHelpers.GetSize(grid, out int columns, out int rows);
            int count = columns * rows;
            int denom = 1;
            int diff = 0;
            while (count > maxCellCount)
            {
                diff = Math.Abs(maxCellCount - count);
                denom++;
                count = columns / denom * (rows / denom);
                // Integer division can reach zero cells; the loop then steps back one divisor and
                // stops. Example: 5 columns by 1 row with limit 2 gives 0 at denom 2, returns to
                // denom 1, and the grid comes back unchanged.
                if (count == 0)
                {
                    denom--;
                    count = columns / denom * (rows / denom);
                    break;
                }
            }

            if (denom == 1)
            {
                return grid;
            }

            if (Math.Abs(maxCellCount - count) > diff)
            {
                denom--;
            }

            var outGrid = GridHelpers.DownsampleGrid(grid, denom, nullValue, default);
            // Creep runs only on a newly produced grid, so the caller's array is never modified
            // here.
            if (creepBigger && grid != outGrid)
            {
                GridHelpers.CreepGridInPlaceBySinglePixel(outGrid, nullValue);
            }
            return outGrid;
        }
    }
}
