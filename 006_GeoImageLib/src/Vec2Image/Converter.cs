/*
 * Rasterizes the shapes of an IDataSource into a Bitmap and records the map extent that the
 * bitmap's pixels cover, so the bitmap can be placed on a map. Convert first fits the requested
 * size and margins to the source's aspect ratio with adjustOutputSize. It then maps the bitmap
 * corners back to map coordinates to build the output extent, and finally draws every shape from
 * the data source, converting each part to pixels with TransformToBitmapSpace. Shapes with
 * SymbolInfo take their pens and brushes from the shared GDIObjectCache, and shapes without it use
 * this converter's own defaults. Convert stores the image size, margins and data source in fields
 * that the helpers read, so one instance must not run two conversions at once.
 */
using GeoImageLib.Vec2Image.DataSources;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;

namespace GeoImageLib.Vec2Image
{
    /// <summary>
    /// Converter class converts spatial data in a data source into a bitmap image.
    /// </summary>
    public class Converter
    {
        private static readonly Color DEFAULT_LINE_COLOR = Color.Black;
        private static readonly Color DEFAULT_POLYGON_COLOR = Color.FromArgb(192, 192, 192);
        private static readonly Color DEFAULT_POLYGON_OUTLINE_COLOR = Color.FromArgb(16, 16, 16);
        private static readonly Color DEFAULT_MARKER_COLOR = Color.Red;
        private const int DEFAULT_IMAGE_MARGIN = 0;
        private const int DEFAULT_LINE_WIDTH = 2;
        private const int DEFAULT_MARKER_SIZE = 7;
        private const DataSources.MarkerShape DEFAULT_MARKER_SHAPE = DataSources.MarkerShape.Circle;
        private const int MAX_MARKER_SIZE = 200;
        private const int DEFAULT_JPEG_QUALITY = 90;

        /// <summary>
        /// Set by Convert and read by the drawing and transform helpers afterwards; these fields
        /// are only meaningful during and after a Convert call.
        /// </summary>
        private DataSources.IDataSource _dataSource = null;
        private int _imageWidth;
        private int _imageHeight;
        /// <summary>
        /// Margins as requested through SetMargin, never negative. Convert copies them into the
        /// effective margins before adjusting, so a conversion never alters what was requested.
        /// </summary>
        private int _specifiedHorizontalMargin;
        private int _specifiedVerticalMargin;
        /// <summary>
        /// Effective margins after adjustOutputSize. Both transforms use these, not the requested
        /// ones, so the extent and the drawing always agree.
        /// </summary>
        private int _horizontalMargin;      // in pixels
        private int _verticalMargin;        // in pixels
        private Pen _linePen;
        private Brush _polygonFill;
        private Pen _polygonOutline;
        private Brush _markerFill;
        private int _markerSize;
        private int _jpegQuality;

        /// <summary>
        /// Gets or sets a value that indicates whether to make background color transparent in converted bitmap.
        /// </summary>
        public bool IsBackgroundColorTransparent { get; set; }

        /// <summary>
        /// Gets or sets the background color of the converted image.
        /// </summary>
        public Color BackgroundColor { get; set; }

        /// <summary>
        /// Gets or sets a value that indicates whether to apply anti-aliasing to the converted images.
        /// </summary>
        public bool AntiAlias { get; set; }

        /// <summary>
        /// Gets or sets the pen used to draw lines. The colour and width is set as in the input. Only affects shapes where no color is specified in the input.
        /// </summary>
        public Pen LinePen {
            // Created on first read, so this getter never returns null unless null was assigned
            // through the setter.
            get
            {
                if (_linePen == null)
                {
                    _linePen = new Pen(DEFAULT_LINE_COLOR, DEFAULT_LINE_WIDTH); 
                }

                return _linePen;
            }
            // The setter disposes the previous pen. The converter owns what is assigned, and a pen
            // read earlier from this property becomes unusable once it is replaced.
            set 
            { 
                if(_linePen != null)
                    _linePen.Dispose();
                _linePen = value; 
            }
        }

        /// <summary>
        /// Gets or sets the brush used to draw polygon fills. Only affects shapes where no color is specified in the input.
        /// </summary>
        public Brush PolygonFill
        {
            get 
            {
                if (_polygonFill == null)
                {
                    _polygonFill = new SolidBrush(DEFAULT_POLYGON_COLOR);
                }

                return _polygonFill;
            }
            // Same ownership rule as LinePen: the replaced brush is disposed.
            set 
            {
                if (_polygonFill != null)
                    _polygonFill.Dispose();
                _polygonFill = value; 
            }
        }

        /// <summary>
        /// Gets or sets the pen used to draw polygon outlines. The colour and width is set as in the input. Only affects shapes where no color is specified in the input.
        /// </summary>
        public Pen PolygonOutline
        {
            get 
            {
                if (_polygonOutline == null)
                {
                    _polygonOutline = new Pen(DEFAULT_POLYGON_OUTLINE_COLOR, 1);
                }

                return _polygonOutline;
            }
            set 
            {
                if (_polygonOutline != null)
                    _polygonOutline.Dispose();
                _polygonOutline = value; 
            }
        }

        /// <summary>
        /// Gets or sets the brush used to draw marker symbols. Only affects shapes where no color is specified in the input.
        /// </summary>
        public Brush MarkerFill
        {
            get 
            {
                if (_markerFill == null)
                {
                    _markerFill = new SolidBrush(DEFAULT_MARKER_COLOR);
                }

                return _markerFill;
            }
            set 
            {
                if (_markerFill != null)
                    _markerFill.Dispose();
                _markerFill = value; 
            }
        }

        /// <summary>
        /// Gets or sets the size of marker symbols excluding the border. If 0, marker symbols will not appear. Only affects shapes where no size is specified in the input.
        /// </summary>
        public int MarkerSize
        {
            get { return _markerSize; }
            set
            {
                // Range is 0 to MAX_MARKER_SIZE inclusive; out-of-range values throw instead of
                // being clamped.
                if (value < 0 || value > MAX_MARKER_SIZE)
                {
                    throw new ArgumentException("Invalid marker size.", "MarkerSize");
                }

                _markerSize = value;
            }
        }

        /// <summary>
        /// Gets or sets the shape of marker symbols. Only affects shapes where no shape is specified in the input.
        /// </summary>
        public DataSources.MarkerShape MarkerShape { get; set; }

        /// <summary>
        /// Gets or sets the quality value of the converted JPEG images. This property takes a value between 0 and 100.
        /// </summary>
        public int JpegQuality
        { 
            get { return _jpegQuality; }
            set
            {
                if (value < 0 || value > 100)
                {
                    throw new ArgumentException("Invalid value for JPEG quality.", "JpegQuality");
                }

                _jpegQuality = value;
            }
        }

        /// <summary>
        /// an objects that keeps track of the horizontal and vertical posotion, rotation and size of the image
        /// inside a world file (tfw) should not be null after the image has been converted
        /// </summary>
        public Extent LastExtent
        {
            // Always returns the same Extent object. Each Convert overwrites its fields in place,
            // so a caller holding it sees the newest extent.
            get { return _lastExtent; }
        }

        /// <summary>
        /// a member variable that keeps track of the current position, rotation and size of the created image
        /// </summary>
        private Extent _lastExtent = new Extent();

        /// <summary>
        /// MarkerSize and JpegQuality are set through their properties, so the defaults also pass
        /// the range checks.
        /// </summary>
        public Converter()
        {
            SetMargin(DEFAULT_IMAGE_MARGIN);
            this.BackgroundColor = Color.White;
            this.AntiAlias = true;
            this.JpegQuality = DEFAULT_JPEG_QUALITY;
            this.MarkerSize = DEFAULT_MARKER_SIZE;
            this.MarkerShape = DEFAULT_MARKER_SHAPE;
        }

        /// <summary>
        /// Creates a <see cref="Bitmap"/> instance from the spatial data in a data source.
        /// </summary>
        /// <param name="dataSource">The data source containing spatial data.</param>
        /// <param name="width">The width of the converted bitmap.</param>
        /// <param name="height">The height of the converted bitmap.</param>
        /// <returns>A <see cref="Bitmap"/> instance.</returns>
        public Bitmap Convert(DataSources.IDataSource dataSource, int width, int height)
        {
            // Passing _lastExtent itself by reference makes the ReferenceEquals test in the other
            // overload true, so no extra copy is made.
            return Convert(dataSource,width,height,ref _lastExtent);
        }

        /// <summary>
        /// Converts with the extent written into geoExtent as well as LastExtent. geoExtent is
        /// dereferenced whenever it is a different object from _lastExtent, so it must not be null
        /// then.
        /// </summary>
        public Bitmap Convert(IDataSource dataSource, int width, int height, ref Extent geoExtent)
        {
            if (dataSource == null)
            {
                throw new ArgumentException("Data source cannot be null.", "dataSource");
            }

            _dataSource = dataSource;

            _imageWidth = width;
            _imageHeight = height;

            // calculate
            _horizontalMargin = _specifiedHorizontalMargin;
            _verticalMargin = _specifiedVerticalMargin;
            // May change the width, the height and both effective margins. A zero size is derived
            // from the aspect ratio, and when both sizes are given, one axis's margin grows so the
            // drawing area keeps the source's aspect ratio. Example: a 200x100 image with margins
            // 0 and source aspect 1.0 gets a drawing width of 100 and a horizontal margin of 50.
            adjustOutputSize(
                    dataSource.Extent.AspectRatio,
                    ref _imageWidth,
                    ref _imageHeight,
                    ref _horizontalMargin,
                    ref _verticalMargin
                );


            // calculate the lat/lon bounds of the output image != input extent
            Point BottomLeft = new Point(0, _imageHeight); // pixel position
            // Mapping the bitmap corners back through the margins makes the output extent larger
            // than the data extent. In the 200x100 example with data x from 0 to 10, pixel 0 maps
            // to x = -5 and pixel 200 to x = 15, so the bitmap covers twice the data width.
            double minx, miny;
            transformFromBitmapSpace(BottomLeft, dataSource.Extent, out minx, out miny); // map space

            Point TopRight = new Point(_imageWidth, 0); // pixel position
            double maxx, maxy;
            transformFromBitmapSpace(TopRight, dataSource.Extent, out maxx, out maxy); // map space

            _lastExtent.MinX = minx;
            _lastExtent.MaxX = maxx;
            _lastExtent.MinY = miny;
            _lastExtent.MaxY = maxy;

            if (!ReferenceEquals(geoExtent, _lastExtent))
            {
                geoExtent.CopyFrom(_lastExtent);
            }

            if (_imageHeight < 0 || _imageWidth < 0)
            {
                throw new InvalidOperationException("The image appears to be invalid");
            }

            // This constructor creates a 32bpp ARGB bitmap, so MakeTransparent below has an alpha
            // channel to clear.
            Bitmap bmp = new Bitmap(_imageWidth, _imageHeight);

            using (Graphics gr = Graphics.FromImage(bmp))
            {
                drawShapes(gr);
            }

            // Applied after drawing, so any drawn pixel that exactly matches BackgroundColor also
            // becomes transparent, not only the cleared background.
            if (this.IsBackgroundColorTransparent)
            {
                bmp.MakeTransparent(this.BackgroundColor);
            }

            return bmp;
        }

        /// <summary>
        /// Sets values in pixels for the vertical and horizontal margins, avoids duplicated symbols at the edges.
        /// </summary>
        /// <param name="margin">margin size, in pixels</param>
        public void SetMargin(int margin)
        {
            SetMargin(margin, margin);
        }

        /// <summary>
        /// Sets values in pixels for the vertical and horizontal margins, avoids duplicated symbols at the edges.
        /// </summary>
        /// <param name="horizontal">horizontal margin size, in pixels</param>
        /// <param name="vertical">vertical margin size, in pixels</param>
        public void SetMargin(int horizontal, int vertical)
        {
            // Negative values become 0. The values take effect only at the next Convert, which may
            // still shrink or grow them to fit the image.
            _specifiedHorizontalMargin = (horizontal > 0) ? horizontal : 0;
            _specifiedVerticalMargin   = (vertical > 0) ? vertical : 0;
        }

        /// <summary>
        /// Draws symbols on top of background
        /// </summary>
        /// <param name="gr">A Graphics object</param>
        private void drawShapes(Graphics gr)
        {
            // Clears to BackgroundColor, then reads shapes until GetNextShape returns null. Each
            // shape is a list of parts, and each part is a flat x,y coordinate array.
            SmoothingMode mode = this.AntiAlias ? SmoothingMode.HighQuality : SmoothingMode.HighSpeed;
            gr.SmoothingMode = mode;
            gr.Clear(this.BackgroundColor);
           
            // Rewinds the source so each Convert reads every shape from the first one.
            _dataSource.ResetShapes();

            List<double[]> inputShape;
            Point[] bitmapShape;
            SymbolInfo symbolInfo = null;

            while ((inputShape = _dataSource.GetNextShape(out var shapeType, ref symbolInfo)) != null)
            {
                GraphicsPath gp = null;
                // A polygon with several parts, for example an outer ring with holes, is collected
                // into one GraphicsPath and filled once; with the path's default alternate fill
                // mode, an inner ring leaves a hole. A single-part polygon is drawn directly from
                // its points.
                if (inputShape.Count > 1 && shapeType == ShapeType.Polygon)
                {
                    gp = new GraphicsPath();
                }
                foreach (double[] shapePart in inputShape)
                {
                    bitmapShape = TransformToBitmapSpace(shapePart, _dataSource.Extent);

                    switch (shapeType)
                    {
                        case ShapeType.Point:
                            drawMarkers(gr, bitmapShape, symbolInfo);
                            break;
                        case ShapeType.Line:
                            drawLine(gr, bitmapShape, symbolInfo);
                            break;
                        case ShapeType.Polygon:
                            if (gp != null)
                            {
                                gp.AddPolygon(bitmapShape);
                            }
                            else
                            {
                                drawPolygon(gr, bitmapShape, symbolInfo);
                            }
                            break;
                    }
                }
                if (gp != null)
                {
                    drawPolygon(gr, gp, symbolInfo);
                    gp.Dispose();
                }
                // symbolInfo is passed by ref, so it is reset before the next read. If the source
                // gives no symbol for the next shape, it stays null and the defaults apply instead
                // of the previous shape's style.
                symbolInfo = null;
            }
        }

        /// <summary>
        /// Draws marker symbols on top of background
        /// </summary>
        /// <param name="gr">A Graphics object</param>
        /// <param name="bitmapPoints">marker positions in pixels</param>
        /// <param name="symbolInfo">contains size, shape, color etc.</param>
        private void drawMarkers(Graphics gr, Point[] bitmapPoints, SymbolInfo symbolInfo)
        {
            Brush b;
            DataSources.MarkerShape ms;
            int m;

            // With SymbolInfo, the brush comes from the shared cache and the shape and size from
            // the symbol; without it, MarkerFill, MarkerShape and MarkerSize are used.
            if (symbolInfo != null)
            {
                //Don't draw transparent symbols. Don't use non-transparent colors when antialias is true as symbols will have trancolucent boarders.
                if (symbolInfo.FillColor.A == 0)
                {
                    return;
                }

                b = GDIObjectCache.GetBrush(symbolInfo.FillColor.ToArgb());
                ms = symbolInfo.MarkerShape;
                m = symbolInfo.MarkerSize;
            }
            else
            {
                b = MarkerFill;
                ms = MarkerShape;
                m = MarkerSize;
            }

            if (b != null && m > 0)
            {
                // half rounds down. For the default size 7, a circle at x starts at x - 3 and is 7
                // pixels wide.
                int half = m / 2;
                // One three-point array is reused for every triangle so that no array is allocated
                // per point; it is only created when the shape is Triangle.
                Point[] triblePoints = (ms == DataSources.MarkerShape.Triangle ? new Point[3] : null);

                for (int i = 0; i < bitmapPoints.Length; i++)
                {
                    int x = bitmapPoints[i].X;
                    int y = bitmapPoints[i].Y;

                    switch (ms)
                    {
                        case DataSources.MarkerShape.Circle:
                            gr.FillEllipse(b, x - half, y - half, m, m);
                            break;
                        case DataSources.MarkerShape.Square:
                            gr.FillRectangle(b, x - half, y - half, m, m);
                            break;
                        case DataSources.MarkerShape.Triangle:
                            // The triangle points upward, with base corners at y + half and apex
                            // at y - half. Its width is 2 * half, which is one pixel narrower than
                            // m when m is odd.
                            triblePoints[0].X = x - half;
                            triblePoints[0].Y = y + half;
                            triblePoints[1].X = x;
                            triblePoints[1].Y = y - half;
                            triblePoints[2].X = x + half;
                            triblePoints[2].Y = y + half;
                            gr.FillPolygon(b, triblePoints);
                            break;
                    }
                }
            }
        }

        /// <summary>
        /// Draws polyline on top of background
        /// </summary>
        /// <param name="gr">A Graphics object</param>
        /// <param name="bitmapPoints">The points of the line in pixels</param>
        /// <param name="symbolInfo">contains color and width</param>
        private void drawLine(Graphics gr, Point[] bitmapPoints, SymbolInfo symbolInfo)
        {
            Pen p;

            if (symbolInfo != null)
            {
                // Don't draw transparent symbols. Don't use non-transparent colors when antialias is true as symbols will have trancolucent boarders.
                if (symbolInfo.LineColor.A == 0)
                {
                    return;
                }

                // Cached pens are shared across all conversions, so this method never disposes
                // them.
                p = GDIObjectCache.GetPen(symbolInfo.LineColor.ToArgb(), symbolInfo.LineWidth);
            }
            else
            {
                p = LinePen;
            }

            if (p != null)
            {
                // Each part is drawn as an open polyline; the last point is not joined back to the
                // first.
                gr.DrawLines(p, bitmapPoints);
            }
        }

        /// <summary>
        /// Draws polygon on top of background
        /// </summary>
        /// <param name="gr">A Graphics object</param>
        /// <param name="path">The polygon path in pixels</param>
        /// <param name="symbolInfo">contains fill and outline colors and outline width</param>
        private void drawPolygon(Graphics gr, GraphicsPath path, SymbolInfo symbolInfo)
        {
            Brush b;
            Pen p;

            // Unlike markers and lines, polygons are not skipped for a zero alpha: a transparent
            // colour still gets a cached brush or pen and simply draws nothing visible.
            if (symbolInfo != null)
            {
                b = GDIObjectCache.GetBrush(symbolInfo.FillColor.ToArgb());
                p = GDIObjectCache.GetPen(symbolInfo.LineColor.ToArgb(), symbolInfo.LineWidth);
            }
            else
            {
                b = PolygonFill;
                p = PolygonOutline;
            }

            if (b != null)
            {
                // The fill is drawn before the outline, so the outline stays on top.
                gr.FillPath(b, path);
            }

            if (p != null)
            {
                gr.DrawPath(p, path);
            }
        }

        /// <summary>
        /// Same styling as the path overload, but for a single ring given as points. DrawPolygon
        /// closes the ring back to its first point.
        /// </summary>
        internal void drawPolygon(Graphics gr, Point[] bitmapPoints, SymbolInfo symbolInfo)
        {
            Brush b;
            Pen p;

            if (symbolInfo != null)
            {
                b = GDIObjectCache.GetBrush(symbolInfo.FillColor.ToArgb());
                p = GDIObjectCache.GetPen(symbolInfo.LineColor.ToArgb(), symbolInfo.LineWidth);
            }
            else
            {
                b = PolygonFill;
                p = PolygonOutline;
            }

            if (b != null)
            {
                gr.FillPolygon(b, bitmapPoints);
            }

            if (p != null)
            {
                gr.DrawPolygon(p, bitmapPoints);
            }
        }

        /// <summary>
        /// Transforms the input spatial data to a bitmap space. Input are x,y pairs in map coordinates,
        /// the output is an array of pixel locations on the output image.
        /// </summary>
        /// <param name="shape">A spatial data</param>
        /// <param name="extent">The extent of the data source containing the data to convert</param>
        /// <returns>An array of <see cref="Point"/> instances.</returns>
        internal Point[] TransformToBitmapSpace(double[] shape, Extent extent)
        {
            // The drawing area is the image minus the margin on both sides of each axis.
            int bWidth = _imageWidth - 2 * _horizontalMargin;
            int bHeight = _imageHeight - 2 * _verticalMargin;
            // Coordinates are interleaved as x0, y0, x1, y1 and so on; the shift drops a trailing
            // unpaired value.
            int pointCount = shape.Length >> 1;

            Point[] bitmapShape = new Point[pointCount];

            double xx, yy, normalizedX_0to1, normalizedY_0to1; // 0 to 1
            double minx = extent.MinX;
            double miny = extent.MinY;
            // A zero or negative extent size is replaced by 1 to avoid dividing by zero, so all
            // points on a degenerate axis land at the margin.
            double dWidth = (extent.Width > 0) ? extent.Width : 1;
            double dHeight = (extent.Height > 0) ? extent.Height : 1;

            for (int i = 0, j = 0; i < pointCount; ++i, j += 2)
            {
                xx = shape[j];
                yy = shape[j + 1];

                normalizedX_0to1 = (xx - minx) / dWidth; // 0 to 1
                normalizedY_0to1 = (yy - miny) / dHeight;  // 0 to 1

                // The cast truncates toward zero rather than rounding, so each point can shift by
                // up to one pixel.
                bitmapShape[i].X = (int) (_horizontalMargin + normalizedX_0to1 * bWidth);
                // Y is flipped because map y grows upward while pixel y grows downward: MinY maps
                // to _imageHeight - _verticalMargin and MaxY maps to _verticalMargin. Example:
                // height 100, margin 0, extent y from 0 to 10: y = 2.5 gives 100 - 0.25 * 100 =
                // 75.
                bitmapShape[i].Y = (int) (_imageHeight - _verticalMargin - normalizedY_0to1 * bHeight);
            }

            return bitmapShape;
        }

        /// <summary>
        /// Transforms a single pixel coordinate into geographic space (x,y).
        /// If the input pixel is outside the drawing area, the returned coordinates lie outside the extent. 
        /// </summary>
        /// <param name="point">point in bitmap space</param>
        /// <param name="x">the map space x coordinate</param>
        /// <param name="y">the map space y coordinate</param>
        /// <param name="extent">The extent of the data source containing the data to convert</param>
        private void transformFromBitmapSpace(Point point, Extent extent, out double x, out double y)
        {
            // spatial output canvas, may be smaller than the image, e.g. margins

            double xx = point.X;
            double yy = point.Y;

            int bWidth = _imageWidth - 2 * _horizontalMargin;
            int bHeight = _imageHeight - 2 * _verticalMargin;

            double minx = extent.MinX;
            double miny = extent.MinY;
            double dWidth = (extent.Width > 0) ? extent.Width : 1;
            double dHeight = (extent.Height > 0) ? extent.Height : 1;

            // This is the inverse of TransformToBitmapSpace without the int truncation. Pixel
            // (_horizontalMargin, _imageHeight - _verticalMargin) gives (MinX, MinY), and pixels
            // inside the margins give coordinates outside the extent.
            double normalizedX_0to1 = (xx - _horizontalMargin) / (bWidth);  // x position, normalised to 0-1
            x = normalizedX_0to1 * dWidth + minx;

            double normalizedY_0to1 = (_imageHeight - _verticalMargin - yy) / (bHeight);  // y position, normalised to 0-1
            y = normalizedY_0to1 * dHeight + miny;
        }

        /// <summary>
        /// Given 2 arguments out of three (width, height, aspectRatio) then calculate the other one.
        /// If width and height are known ( > 0) then aspect ratio will be appropriately adjusted.
        /// If any argument is left out ( = 0) then that is the one which gets calculated.
        /// Method also handles margins on the output canvas.
        /// </summary>
        /// <param name="sourceAspectRatio">Given value</param>
        /// <param name="imgWidth">Output value</param>
        /// <param name="imgHeight">Output value</param>
        /// <param name="horizontalMargin">Output value</param>
        /// <param name="verticalMargin">Output value</param>
        private static void adjustOutputSize(double sourceAspectRatio, ref int imgWidth, ref int imgHeight,
                                             ref int horizontalMargin, ref int verticalMargin)
        {
            // A negative size counts as not given and is later derived like a zero.
            if (imgWidth < 0)
            {
                imgWidth = 0;
            }

            if (imgHeight < 0)
            {
                imgHeight = 0;
            }

            // do quality check on margins
            if (imgWidth > 0)
            {
                // if margins are too large then make them equal and a little smaller than the width
                if (imgWidth <= horizontalMargin * 2)
                {
                    horizontalMargin = (imgWidth - 1) >> 1;
                }
            }
            if (imgHeight > 0)
            {
                // if margins are too large then make them equal and a little smaller than the height
                if (imgHeight <= verticalMargin * 2)
                {
                    verticalMargin = (imgHeight - 1) >> 1;
                }
            }
            else if (imgWidth == 0)
            {
                // At least one dimension must be positive.
                throw new ArgumentException("Both image width and height are 0.");
            }

            // calculate optimal size
            int w, h;
            // Stays true unless a missing dimension was derived from a positive aspect ratio. The
            // fit below therefore runs when both sizes were given, or when the missing side was
            // copied from the other because the aspect ratio was not positive.
            bool calculated = true;

            if (imgWidth == 0)
            {
                // calculate width
                h = imgHeight - 2 * verticalMargin;
                if (sourceAspectRatio > 0)
                {
                    // Example: height 100, vertical margin 10, aspect 1.5 gives a drawing height
                    // of 80 and a drawing width of 120, so the image width is 120 plus both
                    // horizontal margins.
                    w = (int)(sourceAspectRatio * h);
                    imgWidth = w + 2 * horizontalMargin;
                    calculated = false;
                }
                else
                {
                    imgWidth = imgHeight;
                }
            }
            else if (imgHeight == 0)
            {
                // calculate height
                w = imgWidth - 2 * horizontalMargin;
                if (sourceAspectRatio > 0)
                {
                    h = (int)(w / sourceAspectRatio);
                    imgHeight = h + 2 * verticalMargin;
                    calculated = false;
                }
                else
                {
                    imgHeight = imgWidth;
                }
            }

            if (calculated)
            {
                // calculate aspect ratio
                w = imgWidth - 2 * horizontalMargin;
                h = imgHeight - 2 * verticalMargin;

                double displayAspect = w / ((double)h);

                // With a zero source aspect ratio, each margin becomes half the image, so almost
                // no drawing area is left; an odd size keeps 1 pixel.
                if (sourceAspectRatio == 0)
                {
                    // 0-width input, then put all of the available canvas into margins
                    horizontalMargin = imgWidth >> 1;
                    verticalMargin = imgHeight >> 1;

                    return;
                }

                // the image is wider than the display aspect ratio
                if (displayAspect >= sourceAspectRatio)
                {
                    // try to see is we can have a simpler aspect without changing the width and height
                    int currentWidthWithJustHeightChanged = (int)(h * sourceAspectRatio);
                    horizontalMargin = (imgWidth - currentWidthWithJustHeightChanged) >> 1;

                    // if equal margins then reduce 1px margin to avoid clipping exact half pixels. The full 1px will be adjusted with a projection later
                    if (horizontalMargin * 2 == imgWidth)
                    {
                        horizontalMargin = (int)Math.Floor((imgWidth - 1) / 2.0);
                    }
                }
                else
                {
                    // try to see is we can have a simpler aspect without changing the width and height
                    int currentHeightWithJustWidthChanged = (int)(w / sourceAspectRatio);
                    verticalMargin = (imgHeight - currentHeightWithJustWidthChanged) >> 1;

                    // if equal margins then reduce 1px margin to avoid clipping exact half pixels. The full 1px will be adjusted with a projection later
                    if (verticalMargin * 2 == imgHeight)
                    {
                        verticalMargin = (int)Math.Floor((imgHeight -1) / 2.0);
                    }
                }
            }
        }
    }
}
