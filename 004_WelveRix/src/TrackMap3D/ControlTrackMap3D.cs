/*
 * The map control: a plain 2D top-down view in map (UTM) units. It draws raster textures (one per
 * texture index), overlay images and named layers of vector shapes, plus a direction arrow or
 * circle that design blades use as an indicator. The mouse wheel zooms, a right or middle drag pans,
 * and map clicks, moves and the Delete key are reported in map units. In arrow mode a left drag
 * lays the arrow from the press point to the release point and reports both ends.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace TrackMap3D
{
    /// <summary>A reference point on the map (Pt in map units).</summary>
    public class PointOfInterest
    {
        public PointOfInterest(Point pt, string name = null)
        {
            Pt = pt;
            Name = name;
        }

        public Point Pt { get; set; }
        public string Name { get; set; }
    }

    /// <summary>Where a mouse command happened, in map units, and with which button.</summary>
    public class MouseCommandArguments
    {
        public MouseCommandArguments(Point position, MouseButton? button = null)
        {
            Position = position;
            Button = button;
        }

        public Point Position { get; }
        public MouseButton? Button { get; }
    }

    public class ControlTrackMap3D : FrameworkElement
    {
        private class Texture
        {
            public BitmapSource Bitmap;
            public Rect Envelope;
            public double Opacity = 1;
        }

        private readonly SortedDictionary<int, Texture> _textures = new SortedDictionary<int, Texture>();
        private readonly Dictionary<string, IList<MyShape>> _layers = new Dictionary<string, IList<MyShape>>();
        private readonly List<string> _layerOrder = new List<string>();
        private IList<OverlayImage> _overlays = new List<OverlayImage>();

        private Point _viewCenter;
        private double _scale = 1; // screen pixels per map unit
        private Point? _panFrom;
        private Point? _arrowFrom;

        public ControlTrackMap3D()
        {
            Focusable = true;
            ClipToBounds = true;
            SizeChanged += (s, e) => InvalidateVisual();
        }

        #region Events

        public event Action<MouseCommandArguments> MapClicked;
        public event Action<MouseCommandArguments> MapMouseMoved;
        public event Action<MouseCommandArguments> DeleteItem;
        /// <summary>The arrow was laid by a drag in arrow mode: from, to (map units).</summary>
        public event Action<Point, Point> ArrowMoved;

        #endregion

        #region Extent

        /// <summary>The extent of what the map holds (rasters first, else shapes).</summary>
        public Rect GridExtent
        {
            get
            {
                var r = Rect.Empty;
                foreach (var t in _textures.Values)
                    r.Union(t.Envelope);
                if (r.IsEmpty)
                    foreach (var s in _layers.Values.SelectMany(l => l))
                        r.Union(s.Extent);
                return r;
            }
        }

        public Point GridCenter
        {
            get
            {
                var r = GridExtent;
                return r.IsEmpty ? _viewCenter : new Point(r.X + r.Width / 2, r.Y + r.Height / 2);
            }
        }

        public void ZoomAll()
        {
            ZoomTo(GridExtent);
        }

        public void ZoomTo(Rect extent)
        {
            if (extent.IsEmpty)
                return;
            _viewCenter = new Point(extent.X + extent.Width / 2, extent.Y + extent.Height / 2);
            var w = Math.Max(ActualWidth, 100);
            var h = Math.Max(ActualHeight, 100);
            _scale = Math.Min(w / Math.Max(extent.Width, 1), h / Math.Max(extent.Height, 1)) * 0.95;
            InvalidateVisual();
        }

        #endregion

        #region Content

        public void SetTexture(BitmapSource bitmap, Rect envelope, int textureIndex)
        {
            if (bitmap == null)
            {
                RemoveTexture(textureIndex);
                return;
            }
            var opacity = _textures.TryGetValue(textureIndex, out var old) ? old.Opacity : 1;
            var wasEmpty = GridExtent.IsEmpty;
            _textures[textureIndex] = new Texture { Bitmap = bitmap, Envelope = envelope, Opacity = opacity };
            if (wasEmpty)
                ZoomAll();
            InvalidateVisual();
        }

        public void RemoveTexture(int textureIndex)
        {
            if (_textures.Remove(textureIndex))
                InvalidateVisual();
        }

        public void SetTextureOpacity(double opacity, int textureIndex)
        {
            if (_textures.TryGetValue(textureIndex, out var t))
            {
                t.Opacity = Math.Max(0, Math.Min(1, opacity));
                InvalidateVisual();
            }
        }

        /// <summary>Replaces the shapes of a named layer (null or empty removes it). Layers draw in the order first set.</summary>
        public void SetShapes(string layer, IEnumerable<MyShape> shapes)
        {
            var list = shapes?.Where(s => s != null).ToList();
            if (list == null || list.Count == 0)
                _layers.Remove(layer);
            else
            {
                _layers[layer] = list;
                if (!_layerOrder.Contains(layer))
                    _layerOrder.Add(layer);
            }
            InvalidateVisual();
        }

        public void SetOverlays(IEnumerable<OverlayImage> overlays)
        {
            _overlays = overlays?.ToList() ?? new List<OverlayImage>();
            InvalidateVisual();
        }

        public void Clear()
        {
            _textures.Clear();
            _layers.Clear();
            _layerOrder.Clear();
            _overlays = new List<OverlayImage>();
            ClearArrow();
            InvalidateVisual();
        }

        #endregion

        #region Arrow indicator

        private Point? _arrowOrigin;
        private double _arrowAngle;
        private double _arrowLength;
        private bool _arrowIsCircle;

        /// <summary>When on, a left drag lays the arrow instead of clicking the map.</summary>
        public bool ArrowMode { get; set; }

        /// <summary>Shows an arrow from origin, angle degrees clockwise from north and length long, or a circle of that radius.</summary>
        public void ShowArrow(Point origin, double angleDegrees, double length, bool isCircle)
        {
            _arrowOrigin = origin;
            _arrowAngle = angleDegrees;
            _arrowLength = length;
            _arrowIsCircle = isCircle;
            InvalidateVisual();
        }

        public void ClearArrow()
        {
            _arrowOrigin = null;
            InvalidateVisual();
        }

        #endregion

        #region Coordinates

        private Matrix mapToScreen => new Matrix(_scale, 0, 0, -_scale, ActualWidth / 2 - _viewCenter.X * _scale, ActualHeight / 2 + _viewCenter.Y * _scale);

        public Point ScreenToMap(Point screen)
        {
            var m = mapToScreen;
            m.Invert();
            return m.Transform(screen);
        }

        /// <summary>How many map units one screen pixel covers now.</summary>
        public double UnitsPerPixel => 1 / _scale;

        #endregion

        #region Rendering

        protected override void OnRender(DrawingContext dc)
        {
            dc.DrawRectangle(Brushes.Transparent, null, new Rect(0, 0, ActualWidth, ActualHeight));
            var m = mapToScreen;

            foreach (var t in _textures.Values)
                drawImage(dc, m, t.Bitmap, t.Envelope, t.Opacity);

            foreach (var o in _overlays.Where(o => o?.Image?.Bitmap != null))
            {
                o.ForceRedraw = false;
                drawImage(dc, m, o.Image.Bitmap, o.Image.Extent, o.Transparency / 100.0);
            }

            dc.PushTransform(new MatrixTransform(m));
            foreach (var name in _layerOrder)
                if (_layers.TryGetValue(name, out var shapes))
                    foreach (var s in shapes)
                        s.Render(dc, m);
            dc.Pop();

            if (_arrowOrigin is Point a)
            {
                var pen = new Pen(Brushes.OrangeRed, 3);
                var sa = m.Transform(a);
                if (_arrowIsCircle)
                {
                    var r = _arrowLength * _scale;
                    dc.DrawEllipse(null, pen, sa, r, r);
                }
                var rad = _arrowAngle * Math.PI / 180;
                var tip = m.Transform(a + new Vector(Math.Sin(rad), Math.Cos(rad)) * _arrowLength);
                dc.DrawLine(pen, sa, tip);
                dc.DrawEllipse(Brushes.OrangeRed, null, tip, 5, 5);
            }
        }

        private static void drawImage(DrawingContext dc, Matrix m, BitmapSource bitmap, Rect envelope, double opacity)
        {
            if (bitmap == null || envelope.IsEmpty)
                return;
            var topLeft = m.Transform(new Point(envelope.Left, envelope.Bottom));
            var bottomRight = m.Transform(new Point(envelope.Right, envelope.Top));
            dc.PushOpacity(opacity);
            dc.DrawImage(bitmap, new Rect(topLeft, bottomRight));
            dc.Pop();
        }

        #endregion

        #region Mouse

        protected override void OnMouseWheel(MouseWheelEventArgs e)
        {
            base.OnMouseWheel(e);
            var screen = e.GetPosition(this);
            var before = ScreenToMap(screen);
            _scale *= e.Delta > 0 ? 1.25 : 0.8;
            var after = ScreenToMap(screen);
            _viewCenter += before - after;
            InvalidateVisual();
            e.Handled = true;
        }

        protected override void OnMouseDown(MouseButtonEventArgs e)
        {
            base.OnMouseDown(e);
            Focus();
            var screen = e.GetPosition(this);
            if (e.ChangedButton == MouseButton.Right || e.ChangedButton == MouseButton.Middle)
            {
                _panFrom = screen;
                CaptureMouse();
                return;
            }
            if (e.ChangedButton == MouseButton.Left)
            {
                if (ArrowMode)
                {
                    _arrowFrom = ScreenToMap(screen);
                    CaptureMouse();
                }
                else
                    MapClicked?.Invoke(new MouseCommandArguments(ScreenToMap(screen), e.ChangedButton));
            }
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            var screen = e.GetPosition(this);
            if (_panFrom is Point from)
            {
                _viewCenter += (from - screen) / _scale * new Matrix(1, 0, 0, -1, 0, 0);
                _panFrom = screen;
                InvalidateVisual();
            }
            MapMouseMoved?.Invoke(new MouseCommandArguments(ScreenToMap(screen)));
        }

        protected override void OnMouseUp(MouseButtonEventArgs e)
        {
            base.OnMouseUp(e);
            var to = ScreenToMap(e.GetPosition(this));
            if (_arrowFrom is Point from && e.ChangedButton == MouseButton.Left)
            {
                _arrowFrom = null;
                ArrowMoved?.Invoke(from, to);
            }
            _panFrom = null;
            ReleaseMouseCapture();
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);
            if (e.Key == Key.Delete)
            {
                DeleteItem?.Invoke(new MouseCommandArguments(ScreenToMap(Mouse.GetPosition(this))));
                e.Handled = true;
            }
        }

        #endregion
    }
}
