/*
 * Turns a 2D height grid, indexed [x, y], into a textured WPF 3D surface, and keeps the mesh, its
 * material and its transform in step as callers change textures, vertical scale or grid data. The
 * full mesh, the reduced-resolution rough mesh, the background brush and the material are each
 * built on first read and then cached. Mutators drop a cache by setting it to null and, if a
 * GeometryModel3D already exists, reassign its Material or Geometry so that the getter rebuilds it
 * at once. Heights are stored relative to ZMin, and one shared scale-then-translate transform
 * places both Model and WireModel in scene coordinates. Texture-coordinate overlays are always
 * recomputed from the coordinates first generated for each mesh, so repeated calls do not
 * compound.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Media.Media3D;

namespace ThreeD
{
  /// <summary>
  /// Height surface that layers a primary background texture, secondary textures keyed by index,
  /// and drawing textures into one material.
  /// </summary>
  public class Grid3d : IGrid3d
  {
    /// <summary>
    /// Shared counter across all instances, incremented each time a mesh is generated, which gives
    /// every new mesh build a fresh Id.
    /// </summary>
    private static int _gridMeshId;
    /// <summary>
    /// Attached property stored on each generated or adopted MeshGeometry3D and pointing back to
    /// its owning Grid3d, so a mesh can be traced back to the grid that produced it.
    /// </summary>
    public static readonly DependencyProperty Grid3dProperty =
          DependencyProperty.RegisterAttached(
          "Grid3dParent",
          typeof(Grid3d),
          typeof(MeshGeometry3D),
          new PropertyMetadata(null)
          );

    public static readonly Color DEFAULT_COLOR_UNDER_TEXTURE = Color.FromArgb(255, 240, 240, 240);
    private Size _size;
    private double _zScale;
    private MeshGeometry3D _meshGeometry3dRough;
    private GeometryModel3D _geometryModel3d;
    /// <summary>
    /// Left unfrozen, because ZScale changes its ScaleZ in place.
    /// </summary>
    private readonly ScaleTransform3D _scaleTransform;
    private readonly TranslateTransform3D _translateTransform;
    private readonly Transform3DGroup _transform;
    /// <summary>
    /// Texture coordinates as first generated for the full and rough meshes;
    /// TransformTextureCoordinates and ResetTextureCoordinates start from these.
    /// </summary>
    private PointCollection _originalTextureCoordinates;
    private PointCollection _originalTextureCoordinatesRough;
    private bool _showingRough;
    /// <summary>
    /// Last overlay transform applied; they start at 0, so the first TransformTextureCoordinates
    /// call with a non-zero scale never takes the unchanged-transform shortcut.
    /// </summary>
    private double _textureScaleX;
    private double _textureScaleY;
    private double _textureOffsetX;
    private double _textureOffsetY;
    private BitmapSource _texture { get; set; }
    private BitmapSource _originalTexture { get; set; }
    /// <summary>
    /// Cell reduction used for the rough mesh; the DownsampleFactor setter clamps it to 1..16, and
    /// at 1 no rough mesh is built.
    /// </summary>
    private int _downsampleFactor = 2;
    /// <summary>
    /// Secondary layers by caller-chosen index; a null value keeps the slot but adds no layer.
    /// </summary>
    private readonly Dictionary<int, ImageBrush> _secondaryTextureBrushes = new Dictionary<int, ImageBrush>();
    private readonly List<DrawingBrush> _drawingBrushes = new List<DrawingBrush>();

    public Grid3d(double[,] grid, Point origin, Size size, double nullValue)
    {
      GridData = grid;
      NullValue = nullValue;
      Origin = origin;
      _size = size;

      // The grid's height range, skipping null cells, gives ZMin and ZMax, which define the
      // vertical extent and the base for the heights stored in the mesh.
      Utility3D.GetMinMax(grid, nullValue, out var zMin, out var zMax);
      ZMin = zMin;
      ZMax = zMax;
      // Assigning ZMin moved ZOffset by the old value (0) minus the new ZMin, so it is reset here
      // to start at zero; only later ZMin changes then add to it.
      ZOffset = 0;

      Extent = new Extent3d(Origin.X, Origin.Y, ZMin, Origin.X + _size.Width, Origin.Y + _size.Height, ZMax);

      _zScale = 1.0;
      _scaleTransform = new ScaleTransform3D(1.0, 1.0, _zScale);
      // The translation adds back Origin and the ZMin of construction, undoing the subtraction of
      // ZMin applied to each vertex in createMesh; it is frozen because it never changes.
      _translateTransform = new TranslateTransform3D(Origin.X, Origin.Y, ZMin);
      _translateTransform.Freeze();
      _transform = new Transform3DGroup();
      // Scale comes first, so ZScale stretches heights about the stored base before the
      // translation lifts them into place.
      _transform.Children.Add(_scaleTransform);
      _transform.Children.Add(_translateTransform);
    }

    public Grid3d(double[,] grid, Point origin, Size size, double nullValue, BitmapSource texture) : this(grid, origin, size, nullValue)
    {
      if (texture != null && texture.CanFreeze)
      {
        texture.Freeze();
      }
      _texture = texture;

      // Kept so ClearOverlay can restore this texture after Texture or SetTexture has replaced it.
      _originalTexture = _texture;
    }

    public Grid3d(double[,] grid, Point origin, Size size, double nullValue, IColorProvider colorProvider) : this(grid, origin, size, nullValue)
    {
      // The texture is generated from the grid heights through the color provider, so this
      // constructor needs no bitmap.
      _texture = Utility3D.CreateAltitudeBitmap(grid, colorProvider, nullValue, false);
      _texture.Freeze();

      _originalTexture = _texture;
    }

    private MeshGeometry3D _surfaceMesh_;
    private MeshGeometry3D _surfaceMesh
    {
      get
      {
        if (_surfaceMesh_ == null)
        {
          // The mesh spans 0..Width and 0..Height in local coordinates with heights relative to
          // ZMin; _transform supplies the origin offset.
          _surfaceMesh_ = createMeshFromGrid(GridData, 0d, 0d, _size.Width, _size.Height, NullValue, ZMin, false);
          // Captured once per mesh build as the base for later overlay transforms.
          _originalTextureCoordinates = _surfaceMesh_.TextureCoordinates;
        }
        return _surfaceMesh_;
      }
    }

    private MeshGeometry3D _meshGeometry3DRough
    {
      get
      {
        if (_meshGeometry3dRough is object)
        {
          return _meshGeometry3dRough;
        }       

        if (_downsampleFactor == 1)
        {
          return null; //No point in having a rough version that is exactly like the original.
        }

        // The rough grid is downsampled and grown by one pixel into null cells, then meshed over
        // the same size, so it covers the same area with fewer triangles.
        double[,] roughGrid = MapLib.GridHelpers.DownsampleGrid(GridData, _downsampleFactor, NullValue);
        MapLib.GridHelpers.CreepGridInPlaceBySinglePixel(roughGrid, NullValue);
        _meshGeometry3dRough = createMeshFromGrid(roughGrid, 0d, 0d, _size.Width, _size.Height, NullValue, ZMin, false);
        _originalTextureCoordinatesRough = _meshGeometry3dRough.TextureCoordinates;

        return _meshGeometry3dRough;
      }
    }

    public GeometryModel3D Model
    {
      get
      {
        if (_geometryModel3d != null)
          return _geometryModel3d;
        // Reading _surfaceMesh builds the mesh on first use; the material is likewise built when
        // _material is read below.
        var mesh = _surfaceMesh;
        if (mesh == null)
          return null;

        _geometryModel3d = new GeometryModel3D
        {
          Geometry = mesh,
          Material = _material,
          Transform = _transform
        };

        return _geometryModel3d;
      }
    }

    private GeometryModel3D _wireModel;
    public GeometryModel3D WireModel
    {
      get
      {
        if (_wireModel != null)
          return _wireModel;
        // The wireframe is derived from the full mesh, not the rough one, and shares _transform,
        // so ZScale changes move it together with the surface.
        var wireMesh = MapLib.MeshHelpers.ToWireframe(_surfaceMesh, 0.1);
        if (wireMesh == null)
          return null;


        DiffuseMaterial material = new DiffuseMaterial()
        {
          Brush = new SolidColorBrush(Colors.Red)
        };

        _wireModel = new GeometryModel3D
        {
          Geometry = wireMesh,
          Material = material,
          Transform = _transform
        };

        return _wireModel;
      }
    }

    [Obsolete("use the setter instead")]
    private Color _backgroundColor = Colors.LightGray;
    public Color BackgroundColor
    {
      get { return _backgroundColor; }
      // Setting a color drops the current texture and cached brush, so the rebuilt background is a
      // solid brush of this color.
      set
      {
        _backgroundColor = value;
        _texture = null;
        _material = null;
        _backgroundBrush = null;
        // Reading _material after nulling it rebuilds the MaterialGroup, so an existing model
        // shows the change at once.
        if (_geometryModel3d != null)
          _geometryModel3d.Material = _material;
      }
    }

    public BitmapSource Texture
    {
      get
      {
        return _texture;
      }
      set
      {
        // Assigning the same instance returns early and keeps the cached material.
        if (_texture == value)
          return;
        _texture = value;
        _material = null;
        _backgroundBrush = null;
        if (_geometryModel3d != null)
          _geometryModel3d.Material = _material;
      }
    }

    /// <summary>
    /// Sets the primary texture with an explicit brush transform; unlike Texture, the supplied
    /// brush is kept rather than rebuilt from the bitmap. A null bitmap clears the texture through
    /// the Texture setter, leaving a solid BackgroundColor brush.
    /// </summary>
    public void SetTexture(BitmapSource bitmap,
                                  double scaleX,
                                  double scaleY,
                                  double offsetX,
                                  double offsetY,
                                  double opacity = -1)
    {
      if (bitmap == null)
      {
        Texture = null;
        return;
      }

      if (bitmap.CanFreeze)
        bitmap.Freeze();

      // Absolute viewport units place the image in texture-coordinate space, the default unit
      // viewport matching mesh coordinates 0..1.
      ImageBrush brush = new ImageBrush(bitmap) { ViewportUnits = BrushMappingMode.Absolute };

      // Scale is applied before translation, so offsets are in texture units after scaling; with
      // scale 1 and offset 0 no transform is attached.
      var transform = new TransformGroup();
      if (scaleX != 1.0 || scaleY != 1.0)
      {
        transform.Children.Add(new ScaleTransform(scaleX, scaleY));
      }
      if (offsetX != 0.0 || offsetY != 0.0)
      {
        transform.Children.Add(new TranslateTransform(offsetX, offsetY));
      }
      if (transform.Children.Count > 0)
      {
        transform.Freeze();
        brush.Transform = transform;
      }
      // The default opacity of -1 leaves the brush at its own opacity; any value of 0 or more
      // overrides it.
      if (opacity >= 0)
      {
        brush.Opacity = opacity;
      }

      brush.Freeze();

      _texture = bitmap;
      _backgroundBrush = brush;

      _material = null;
      if (_geometryModel3d != null)
      {
        _geometryModel3d.Material = _material;
      }
    }

    public void SetTextureOpacity(double opacity)
    {
      // The cached brush is frozen, so a changed opacity needs a clone; reading _backgroundBrush
      // first builds a default brush if none is cached.
      Brush newBrush = _backgroundBrush.Clone();
      newBrush.Opacity = opacity;
      newBrush.Freeze();
      _backgroundBrush = newBrush;

      _material = null;
      if (_geometryModel3d != null)
      {
        _geometryModel3d.Material = _material;
      }
    }

    /// <summary>
    /// Stores an extra texture layer under index, replacing any earlier one there; a null bitmap
    /// stores a null entry, which adds no layer. Negative indices are rejected.
    /// </summary>
    public void SetSecondaryTexture(int index,
                                               BitmapSource bitmap,
                                               double scaleX,
                                               double scaleY,
                                               double offsetX,
                                               double offsetY,
                                               double opacity = -1)
    {
      if (index < 0)
        throw new ArgumentException("Invalid texture index.");

      ImageBrush brush = null;

      if (bitmap != null)
      {
        // This brush is left unfrozen, which is what lets SetSecondaryTextureOpacity change its
        // Opacity in place without rebuilding the material.
        brush = new ImageBrush(bitmap) { ViewportUnits = BrushMappingMode.Absolute };

        var transform = new TransformGroup();
        if (scaleX != 1.0 || scaleY != 1.0)
        {
          transform.Children.Add(new ScaleTransform(scaleX, scaleY));
        }
        if (offsetX != 0.0 || offsetY != 0.0)
        {
          transform.Children.Add(new TranslateTransform(offsetX, offsetY));
        }
        if (transform.Children.Count > 0)
        {
          transform.Freeze();
          brush.Transform = transform;
        }
        if (opacity >= 0)
        {
          brush.Opacity = opacity;
        }
      }

      _secondaryTextureBrushes[index] = brush;

      _material = null;
      if (_geometryModel3d != null)
      {
        _geometryModel3d.Material = _material;
      }
    }

    public void SetSecondaryTextureOpacity(int index, double opacity)
    {
      if (index < 0)
        throw new ArgumentException("Invalid texture index.");

      // Missing or null entries are ignored; no material rebuild happens here because the live
      // brush is changed directly.
      if (_secondaryTextureBrushes.TryGetValue(index, out var brush) && (brush != null))
      {
        brush.Opacity = opacity;
      }
    }

    public IEnumerable<(int index, double opacity)> GetSecondaryTextureOpacities()
    {
      foreach (var kvp in _secondaryTextureBrushes)
      {
        var brush = kvp.Value;
        // Null entries are skipped, so only layers that exist are reported.
        if (brush != null)
          yield return (kvp.Key, brush.Opacity);
      }
    }

    /// <summary>
    /// Gets the full set of textures on this grid with texture index as the key.
    /// Primary background = 0, secondary textures are 1+
    /// </summary>
    public Dictionary<int, BitmapSource> GetTextures()
    {
      Dictionary<int, BitmapSource> textures = new Dictionary<int, BitmapSource>
      {
        { 0, _texture }
      };

      // Secondary layers keep their own index as key, next to the primary texture at key 0.
      foreach (var kvp in _secondaryTextureBrushes)
      {
        if (kvp.Value != null)
          textures.Add(kvp.Key, kvp.Value.ImageSource as BitmapSource);
      }

      return textures;
    }

    /// <returns>The newly created brush</returns>
    public DrawingBrush AddDrawingTexture(Drawing drawing, Rect extent, double opacity = 1)
    {
      if (drawing == null)
        return null;
      DrawingBrush brush = new DrawingBrush
      {
        Drawing = drawing,
        Opacity = opacity
      };

      //Make texture as cacheable bitmap
      RenderOptions.SetCachingHint(brush, CachingHint.Cache);
      // The cached bitmap is re-rendered only when the rendered scale moves outside half to double
      // the size it was cached at.
      RenderOptions.SetCacheInvalidationThresholdMinimum(brush, 0.5);
      RenderOptions.SetCacheInvalidationThresholdMaximum(brush, 2.0);

      //Set texture offset and scale
      Extent3d origExtent = OriginalExtent;
      // Extent is mapped to fractions of the grid's scene extent; for example, MinX 1000, SizeX
      // 200 and a rect at X 1050 with Width 100 give offsetX 0.25 and scaleX 0.5.
      double offsetX = (extent.X - origExtent.MinX) / origExtent.SizeX;
      double offsetY = (extent.Y - origExtent.MinY) / origExtent.SizeY;
      double scaleX = extent.Width / origExtent.SizeX;
      double scaleY = extent.Height / origExtent.SizeY;
      TransformGroup transformGroup = new TransformGroup();
      if (scaleX != 1.0 || scaleY != 1.0)
      {
        transformGroup.Children.Add(new ScaleTransform(scaleX, scaleY));
      }
      if (offsetX != 0.0 || offsetY != 0.0)
      {
        transformGroup.Children.Add(new TranslateTransform(offsetX, offsetY));
      }
      // This pair maps y to 1 - y, so the drawing, placed with Y increasing upward, lines up with
      // texture coordinates whose Y runs down the grid rows.
      transformGroup.Children.Add(new ScaleTransform(1, -1));
      transformGroup.Children.Add(new TranslateTransform(0, 1));
      brush.Transform = transformGroup;

      brush.Viewport = new Rect(0, 0, 1, 1);
      brush.TileMode = TileMode.None;
      brush.ViewportUnits = BrushMappingMode.Absolute;

      brush.Freeze();

      // Drawing layers are stacked in the order added, above the primary and secondary textures.
      _drawingBrushes.Add(brush);

      _material = null;
      if (_geometryModel3d != null)
      {
        _geometryModel3d.Material = _material;
      }

      return brush;
    }

    public void RemoveDrawingTexture(DrawingBrush drawingBrush)
    {
      // Removal is by reference, so only the brush returned by AddDrawingTexture removes its
      // layer.
      _drawingBrushes.Remove(drawingBrush);

      _material = null;
      if (_geometryModel3d != null)
      {
        _geometryModel3d.Material = _material;
      }
    }

    public void ClearDrawingTextures()
    {
      _drawingBrushes.Clear();
      _material = null;
      if (_geometryModel3d != null)
      {
        _geometryModel3d.Material = _material;
      }
    }

    public double ZScale
    {
      get { return _zScale; }
      set
      {
        // Zero or negative values are ignored, keeping the previous scale.
        if (value <= 0.0)
          return;
        _zScale = value;
        // Because both models share _transform, this stretches the surface and the wireframe
        // without rebuilding any mesh.
        _scaleTransform.ScaleZ = _zScale;
      }
    }

    public Point Origin { get; }
    /// <summary>
    /// Grid extent shifted by SceneOrigin back into the coordinates the scene was offset from;
    /// sizes and the Z range stay unchanged.
    /// </summary>
    public Extent3d OriginalExtent
    {
      get
      {
        Extent3d result = new Extent3d();
        result.MinX = Extent.MinX + SceneOrigin.X;
        result.MaxX = result.MinX + Extent.SizeX;
        result.MinY = Extent.MinY + SceneOrigin.Y;
        result.MaxY = result.MinY + Extent.SizeY;
        result.MinZ = ZMin;
        result.MaxZ = ZMax;
        return result;
      }
    }

    private Material _material_;
    private Material _material
    {
      get
      {
        if (_material_ != null)
        {
          return _material_;
        }

        // Layers go from bottom to top: an optional solid color under an image background, the
        // background itself, secondary textures by ascending index, then drawing textures in
        // insertion order.
        MaterialGroup materialGroup = new MaterialGroup();

        Brush background = _backgroundBrush;

        DiffuseMaterial diffuseMaterial;
        if (background != null)
        {
          // The under-color is added only for image backgrounds and a non-transparent color, so
          // transparent areas of the image show it instead of nothing.
          if (background is ImageBrush && _colorUnderTexture_.A != 0)
          {
            DiffuseMaterial colorUnderTextureMaterial = new DiffuseMaterial()
            {
              Brush = new SolidColorBrush(_colorUnderTexture_)
            };
            colorUnderTextureMaterial.Freeze();
            colorUnderTextureMaterial.Brush.Freeze();
            materialGroup.Children.Add(colorUnderTextureMaterial);
          }

          diffuseMaterial = new DiffuseMaterial()
          {
            Brush = background
          };
          diffuseMaterial.Freeze();
          materialGroup.Children.Add(diffuseMaterial);
        }

        foreach (var kvp in _secondaryTextureBrushes.OrderBy(x => x.Key))
        {
          var secondaryBackground = kvp.Value;
          if (secondaryBackground != null)
          {
            diffuseMaterial = new DiffuseMaterial()
            {
              Brush = secondaryBackground
            };
            // Unlike the other layers this material stays unfrozen, since its brush's opacity can
            // still change.
            materialGroup.Children.Add(diffuseMaterial);
          }
        }

        for (int i = 0; i < _drawingBrushes.Count; i++)
        {
          var drawingBrush = _drawingBrushes[i];

          if (drawingBrush != null)
          {
            diffuseMaterial = new DiffuseMaterial()
            {
              Brush = drawingBrush
            };
            diffuseMaterial.Freeze();
            materialGroup.Children.Add(diffuseMaterial);
          }
        }

        _material_ = materialGroup;

        return _material_;
      }
      set
      {
        // Setting null here is how callers drop the cache; the next read rebuilds the group.
        _material_ = value;
      }
    }

    private Color _colorUnderTexture_ = DEFAULT_COLOR_UNDER_TEXTURE;

    public Color ColorUnderTexture
    {
      get
      {
        return _colorUnderTexture_;
      }
      set
      {
        _colorUnderTexture_ = value;

        // A cached MaterialGroup is rebuilt so the under-color layer is added, dropped or
        // recolored; with no cached material nothing happens now and the next build uses the new
        // color.
        if (_material_ is MaterialGroup m)
        {
          if (_colorUnderTexture_.A == 0)
          {
            _material = null;
            if (_geometryModel3d != null)
            {
              _geometryModel3d.Material = _material;
            }
          }
          else
          {
            if (m != null && m.Children.Count > 0 && m.Children[0] is DiffuseMaterial d1)
            {
              _material = null;
              if (_geometryModel3d != null)
              {
                _geometryModel3d.Material = _material;
              }
            }
          }
        }
        else if (_material_ is DiffuseMaterial d2)
        {
          // A lone DiffuseMaterial is recolored in place instead of being rebuilt.
          d2.Brush = new SolidColorBrush(_colorUnderTexture_);
        }

      }
    }


    [Obsolete("Don't use backing properties")] private Brush _backgroundBrush_ { get; set; }

    private Brush _backgroundBrush
    {
      get
      {
        if (_backgroundBrush_ != null)
        {
          return _backgroundBrush_; // Already computed, no need to recompute.
        }

        Brush result;

        // With no texture the background is BackgroundColor; otherwise an ImageBrush over the unit
        // texture space.
        if (_texture == null)
        {
          result = new SolidColorBrush(BackgroundColor);
        }
        else
        {
          result = new ImageBrush(_texture) { ViewportUnits = BrushMappingMode.Absolute };
        }

        _backgroundBrush_ = result;

        var b = result;
        // Frozen after it is cached; the cached and returned brush are the same object, so the
        // cached brush is frozen too.
        b.Freeze(); //This is about 10 ms
        return b;
      }

      set
      {
        _backgroundBrush_ = value;
      }
    }

    public Point SceneOrigin { get; set; }
    public double[,] GridData { get; set; }

    /// <summary>
    /// Rebuilds the surface from smallGrid while taking the height range from fullGrid, so a
    /// reduced grid keeps the full data's vertical extent. A non-NaN zMin overrides the computed
    /// minimum.
    /// </summary>
    public void ReplaceMesh(double[,] smallGrid, double[,] fullGrid, double zMin)
    {
      if (fullGrid == null)
        throw new ArgumentNullException(nameof(fullGrid));

      Size size = _size;

      Utility3D.GetMinMax(fullGrid, NullValue, out var zMin2, out var zMax);
      ZMin = zMin2;
      ZMax = zMax;
      if (!double.IsNaN(zMin))
      {
        // Each ZMin change adds the old minus the new value to ZOffset; for example, moving ZMin
        // from 10 to 4 adds 6.
        ZMin = zMin;
      }

      Extent = new Extent3d(Origin.X, Origin.Y, ZMin, Origin.X + size.Width, Origin.Y + size.Height, ZMax);

      GridData = smallGrid;

      _surfaceMesh_ = createMeshFromGrid(GridData, 0d, 0d, _size.Width, _size.Height, NullValue, ZMin, false);
      _originalTextureCoordinates = _surfaceMesh_.TextureCoordinates;
      // The rough mesh belongs to the old grid, so it is dropped and rebuilt from the new GridData
      // on next use.
      _meshGeometry3dRough = null;


      if (Model is null) throw new InvalidOperationException("Model was null");
      // Model builds itself from the new mesh if it did not exist; otherwise its geometry is
      // swapped.
      Model.Geometry = _surfaceMesh_;
    }

    /// <summary>
    /// Adopts an externally built mesh as the surface, tagging it with this grid and freezing it
    /// when possible before showing it.
    /// </summary>
    public void SetMeshGeometryDirect(MeshGeometry3D mesh)
    {
      mesh.SetCurrentValue(Grid3dProperty, this);
      if (mesh.CanFreeze)
      {
        mesh.Freeze();
      }
      _surfaceMesh_ = mesh;
      Model.Geometry = mesh;
    }

    public double NullValue { get; }

    public Size GridSize
    {
      get
      {
        // Dimension 0 is the x (column) count and dimension 1 the y (row) count, matching how
        // createMesh indexes the grid.
        int w = GridData.GetUpperBound(0) + 1;
        int h = GridData.GetUpperBound(1) + 1;
        return new Size(w, h);
      }
    }

    public int TriangleCount
    {
      get
      {
        // Each triangle takes three indices; reading this builds the mesh if needed.
        return _surfaceMesh.TriangleIndices.Count / 3;
      }
    }

    public int DownsampleFactor
    {
      get
      {
        return _downsampleFactor;
      }

      set
      {
        // Out-of-range values are clamped, e.g. 0 becomes 1 and 20 becomes 16; the rough mesh is
        // always dropped so the next read uses the new factor.
        _downsampleFactor = value;

        if (_downsampleFactor < 1)
        {
          _downsampleFactor = 1;
        }
        else if (_downsampleFactor > 16)
        {
          _downsampleFactor = 16;
        }

        _meshGeometry3dRough = null;
      }
    }

    public int Id { get; private set; }

    public object GridDataSource 
    { get; set; }
    public GeoInfo GeoMetaData 
    { get; set; }



    #region Z-buffer
    private double _zMin;
    public double ZMin
    {
      get
      {
        return _zMin;
      }
      private set
      {
        // ZOffset accumulates how far ZMin has moved downward, the old minus the new value on
        // every change.
        ZOffset += _zMin - value;
        _zMin = value;
      }
    }

    public double ZMax { get; private set; }
    public double ZOffset { get; private set; }
    #endregion

    public Extent3d Extent { get; private set; } = new Extent3d();

    #region PRIVATE
    private MeshGeometry3D createMeshFromGrid(double[,] grid,
                                            double originX,
                                            double originY,
                                            double width,
                                            double height,
                                            double nullValue,
                                            double zMin,
                                            bool flipTextureY)
    {
      var mesh = createMesh(grid, originX, originY, width, height, nullValue, zMin, flipTextureY);
      // Every build, including the rough mesh, takes a new Id from the shared counter.
      Id = _gridMeshId = _gridMeshId + 1;
      // Tagging must happen before Freeze, because a frozen mesh can no longer take property
      // values.
      mesh.SetCurrentValue(Grid3dProperty, this);
      if (mesh.CanFreeze)
      {
        mesh.Freeze();
      }
      return mesh;
    }


    /// <summary>
    /// Turns the grid into mesh vertices, triangles and texture coordinates. Cells that are NaN, or
    /// equal to nullValue when that is not NaN, get no vertex, and triangles touching them are
    /// dropped. Vertices sit on a regular lattice over width and height, with zOffset subtracted
    /// from each height.
    /// </summary>
    static MeshGeometry3D createMesh(double[,] grid,
                                               double originX,
                                               double originY,
                                               double width,
                                               double height,
                                               double nullValue,
                                               double zOffset,
                                               bool flipTextureY)
    {
      if (grid == null)
        throw new ArgumentNullException(nameof(grid));

      if (grid.Length == 0)
        throw new ArgumentException("Bad grid data.", nameof(grid));

      int w = grid.GetUpperBound(0) + 1;
      int h = grid.GetUpperBound(1) + 1;
      // A single column or row gets step 0 to avoid dividing by zero; otherwise e.g. width 100
      // over 5 columns gives steps of 25.
      double xStep = (w == 1) ? 0 : (width / (w - 1));
      double yStep = (h == 1) ? 0 : (height / (h - 1));

      bool useNaN = double.IsNaN(nullValue);

      //Create points and a 2d index array pointing to these points
      int ptIndex = 0;
      int[,] validPointIndices = new int[w, h];
      int nonNullCount = 0;
      // This first pass only counts vertices so the point list is allocated once at the right
      // size.
      for (int iy = 0; iy < h; iy++)
      {
        for (int ix = 0; ix < w; ix++)
        {
          double z = grid[ix, iy];
          if (double.IsNaN(z))
            continue;
          if (useNaN || z != nullValue)
            ++nonNullCount;
        }
      }

      var points = new List<Point3D>(nonNullCount);
      // Row 0 is placed at the top edge (originY + height) and each later row moves down by yStep.
      var y = originY + height;
      for (int iy = 0; iy < h; iy++)
      {
        var x = originX;
        for (int ix = 0; ix < w; ix++)
        {
          double z = grid[ix, iy];
          if (double.IsNaN(z) || (!useNaN && z == nullValue))
          {
            // -1 marks a cell with no vertex; addTrianglesFrom checks for it when forming
            // triangles.
            validPointIndices[ix, iy] = -1;
          }
          else
          {
            var point = new Point3D(x, y, z - zOffset);
            points.Add(point);
            validPointIndices[ix, iy] = ptIndex;
            ++ptIndex;
          }

          x = x + xStep;
        }

        y = y - yStep;
      }

      // Capacity is the maximum of two triangles of three indices per cell, e.g. a 3x3 grid
      // reserves 2*2*6 = 24.
      var triangleIndices = new List<int>((h - 1) * (w - 1) * 2 * 3);
      var textureCoords = new Point[ptIndex];
      // Passed as upsideDown, choosing the TL, BL, TR winding; with rows running toward lower y
      // this is counterclockwise seen from +Z, so front faces point up.
      var tessellate = true;
      addTrianglesFrom(validPointIndices, triangleIndices, tessellate, textureCoords, flipTextureY);

      triangleIndices.TrimExcess();
      points.TrimExcess();

      MeshGeometry3D meshGeometry3D = new MeshGeometry3D
      {
        Positions = new Point3DCollection(points),
        TriangleIndices = new Int32Collection(triangleIndices),
        TextureCoordinates = new PointCollection(textureCoords)
      };

      return meshGeometry3D;
    }

    /// <summary>
    /// Builds two triangles per grid cell from its four corner indices, and fills texture
    /// coordinates in the same row-major, null-skipping order as createMesh adds vertices, so
    /// coordinate i belongs to vertex i.
    /// </summary>
    private static void addTrianglesFrom(
      int[,] validPointIndices,
      List<int> triangleIndices,
      bool upsideDown,
      Point[] textureCoordinates,
      bool flipTextureY)
    {
      var currentPointIndex = 0;
      int topLeft, topRight, bottomLeft, bottomRight;

      var h = validPointIndices.GetLength(1);
      var w = validPointIndices.GetLength(0);
      for (int iy = 0; iy < h; iy++)
      {
        for (int ix = 0; ix < w; ix++)
        {
          topLeft = validPointIndices[ix, iy];

          if (iy < (h - 1) && ix < (w - 1))
          {
            topRight = validPointIndices[ix + 1, iy];
            bottomLeft = validPointIndices[ix, iy + 1];
            bottomRight = validPointIndices[ix + 1, iy + 1];

            //add the triangles
            if (topLeft >= 0 && topRight >= 0 && bottomLeft >= 0)
            {
              if (!upsideDown)
              {
                triangleIndices.Add(topLeft);
                triangleIndices.Add(topRight);
                triangleIndices.Add(bottomLeft);
              }
              else
              {
                triangleIndices.Add(topLeft);
                triangleIndices.Add(bottomLeft);
                triangleIndices.Add(topRight);
              }
            }
            else if (bottomLeft < 0 && topLeft >= 0 && topRight >= 0 && bottomRight >= 0)
            {
              if (!upsideDown)
              {
                triangleIndices.Add(topLeft);
                triangleIndices.Add(topRight);
                triangleIndices.Add(bottomRight);
              }
              else
              {
                triangleIndices.Add(topLeft);
                triangleIndices.Add(bottomRight);
                triangleIndices.Add(topRight);
              }
            }

            // The second triangle covers the lower-right half; when only topRight is missing, the
            // fallback uses the other three corners instead.
            if (topRight >= 0 && bottomRight >= 0 && bottomLeft >= 0)
            {
              if (!upsideDown)
              {
                triangleIndices.Add(topRight);
                triangleIndices.Add(bottomRight);
                triangleIndices.Add(bottomLeft);
              }
              else
              {
                triangleIndices.Add(topRight);
                triangleIndices.Add(bottomLeft);
                triangleIndices.Add(bottomRight);
              }
            }
            else if (topRight < 0 && topLeft >= 0 && bottomLeft >= 0 && bottomRight >= 0)
            {
              if (!upsideDown)
              {
                triangleIndices.Add(topLeft);
                triangleIndices.Add(bottomRight);
                triangleIndices.Add(bottomLeft);
              }
              else
              {
                triangleIndices.Add(topLeft);
                triangleIndices.Add(bottomLeft);
                triangleIndices.Add(bottomRight);
              }
            }
          }

          //set the texture coordinates [0,1] x [0,1]
          if (topLeft >= 0)
          {
            // Coordinates span 0..1 across the grid, e.g. column 2 of 5 gives 0.5; a single column
            // or row maps to 0.
            var tx = w == 1 ? 0 : ix / (double)(w - 1);
            textureCoordinates[currentPointIndex].X = tx;
            var ty = h == 1 ? 0 : iy / (double)(h - 1);
            // flipTextureY reverses rows, so row 0 takes V = 1 instead of 0.
            textureCoordinates[currentPointIndex].Y = flipTextureY ? 1.0 - ty : ty;
            ++currentPointIndex;
          }
        }
      }
    }

    /// <summary>
    /// In NaN mode only NaN counts as null; otherwise only an exact match with nullValue does.
    /// </summary>
    private static bool isNotNull(double value, double nullValue, bool useNaN)
    {
      if (useNaN)
        return !double.IsNaN(value);
      return !(value == nullValue);
    }

    /// <summary>
    /// Adds the cell's height to a running sum and count for averaging; cells outside the grid and
    /// null cells leave both unchanged.
    /// </summary>
    private static void accumulateZ(ref double zSum,
                                         ref int zCount,
                                         double[,] grid,
                                         int x,
                                         int y,
                                         double nullValue,
                                         bool useNaN)
    {
      if ((x < 0) || (x >= grid.GetLength(0)))
        return;
      if ((y < 0) || (y >= grid.GetLength(1)))
        return;

      var z = grid[x, y];
      if (!isNotNull(z, nullValue, useNaN))
        return;

      zSum += z;
      zCount += 1;
    }

    #endregion

    public double SuggestZScale()
    {
      // A flat grid returns 1; otherwise the scale lifts the height range to at least 5% of the
      // longer side.
      double max = _size.Width >= _size.Height ? _size.Width : _size.Height;
      double range = ZMax - ZMin;
      if (range == 0)
      {
        return 1.0;
      }

      double result = 1.0;
      double minVerticalExag = max * 0.05; //5% of longest side of grid
      if (range < minVerticalExag)
      {
        // E.g. a 1000 x 500 grid with range 10 gives a minimum of 50 and a scale of 5; a range of
        // 50 or more keeps 1.
        result = minVerticalExag / range;
      }
      return result;
    }

    public void ShowRoughModel(bool showRough)
    {
      if (showRough)
      {
        if (_showingRough)
          return;

        // No rough mesh exists at factor 1, so the request is ignored and the state stays
        // not-rough.
        if (_downsampleFactor == 1) //Rough grid would be same as the fine grid
        {
          return;
        }

        Model.Geometry = _meshGeometry3DRough;
      }
      else
      {
        if (!_showingRough)
          return;

        Model.Geometry = _surfaceMesh;
      }

      // Reached only when the geometry was actually swapped, so the flag tracks what the model
      // shows.
      _showingRough = !_showingRough;
    }

    public double GetOriginalZ(double transformedZ)
    {
      // Undoes scale and translation; e.g. construction ZMin 100, ZScale 2 and scene Z 160 give
      // (160 - 100) / 2 + 100 = 130.
      return ((transformedZ - _translateTransform.OffsetZ) / _zScale) + ZMin;
    }

    /// <summary>
    /// Remaps texture coordinates so the texture spans the given bounds instead of the grid extent.
    /// Returns false without change when the bounds miss the grid and transformIfNoOverlap is
    /// false; otherwise true.
    /// </summary>
    public bool TransformTextureCoordinates(double minX, double minY, double maxX, double maxY, bool transformIfNoOverlap)
    {
      Extent3d boundsToTrans = new Extent3d(minX, minY, 0, maxX, maxY, 0);
      Utility3D.CalcTextureCoordinateTransform(Extent, boundsToTrans, out var scaleX, out var offsetX, out var scaleY, out var offsetY);

      if (Extent.Get2dOverlap(boundsToTrans) == null && !transformIfNoOverlap)
      {
        return false;
      }

      // Skips the mesh clone when the requested transform matches the one already applied.
      if (scaleX == _textureScaleX && scaleY == _textureScaleY &&
          offsetX == _textureOffsetX && offsetY == _textureOffsetY)
      {
        return true;
      }

      // Built from the original coordinates, not the current ones, so each call replaces the
      // previous transform instead of stacking on it.
      var points = transformCoordinates(_originalTextureCoordinates, scaleX, scaleY, offsetX, offsetY);

      _surfaceMesh_ = withTextureCoordinates(_surfaceMesh, points);
      _textureScaleX = scaleX;
      _textureScaleY = scaleY;
      _textureOffsetX = offsetX;
      _textureOffsetY = offsetY;

      // Reading the property here builds the rough mesh if it is missing and the factor is above
      // 1, so both meshes stay aligned.
      if (_meshGeometry3DRough != null)
      {
        points = transformCoordinates(_originalTextureCoordinatesRough, scaleX, scaleY, offsetX, offsetY);
        _meshGeometry3dRough = withTextureCoordinates(_meshGeometry3DRough, points);
      }

      return true;
    }

    private PointCollection transformCoordinates(PointCollection points,
                                                 double scaleX,
                                                 double scaleY,
                                                 double offsetX,
                                                 double offsetY)
    {
      var newCoords = new Point[points.Count];
      var count = points.Count;
      for (int i = 0; i < count; i++)
      {
        newCoords[i].X = (points[i].X) * scaleX + offsetX;
        var newY = (points[i].Y) * scaleY + offsetY;
        newCoords[i].Y = newY;
      }

      return new PointCollection(newCoords);
    }

    private MeshGeometry3D withTextureCoordinates(MeshGeometry3D mesh, PointCollection points)
    {
      // Generated meshes are frozen, so new coordinates need a clone; the clone is tagged again
      // with this grid.
      var copy = mesh.Clone();
      copy.SetCurrentValue(Grid3dProperty, this);
      copy.TextureCoordinates = points;
      if (copy.CanFreeze)
        copy.Freeze();
      // The model shows the copy in place of the mesh it replaces.
      if (_geometryModel3d != null && _geometryModel3d.Geometry == mesh)
        _geometryModel3d.Geometry = copy;
      return copy;
    }

    public void ResetTextureCoordinates()
    {
      if (_surfaceMesh != null)
        _surfaceMesh_ = withTextureCoordinates(_surfaceMesh, _originalTextureCoordinates);
      if (_meshGeometry3dRough != null)
        _meshGeometry3dRough = withTextureCoordinates(_meshGeometry3dRough, _originalTextureCoordinatesRough);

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
    /// The result is the 2D overlap of the grid extent with the given extent; checkAtGridCellLevel
    /// does not change it.
    /// </summary>
    public Extent3d Intersect2D(Extent3d extent, bool checkAtGridCellLevel)
    {
      return Extent.Get2dOverlap(extent);
    }

    public void ClearOverlay()
    {
      ResetTextureCoordinates();
      // Going through the Texture setter drops the cached brush and material, so the original
      // texture is shown again.
      this.Texture = _originalTexture;
    }

    public void InitializeRoughGrid()
    {
      // Reading the property builds the rough mesh now rather than on first ShowRoughModel.
      var m = _meshGeometry3DRough;
    }
  }
}
