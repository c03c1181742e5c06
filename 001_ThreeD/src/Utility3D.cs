/*
 * Builds WPF 3D content and image data for showing gridded altitude values: colored bitmaps from
 * 2D arrays, flat or boxed strip meshes, a reference line grid with compass letters and text
 * labels, and texture placement math. CreateXLine, CreateYLine and CreateLine each return a vertex
 * array plus triangle indices shifted by a caller-supplied offset, so several lines can be
 * appended into one shared vertex list. CreateXYLineGrid relies on that, and the four
 * corner-to-center lines it produces are the model that UpdateCenterLines later reshapes, which it
 * only does when the vertex count matches that layout. Null grid cells are recognized by one rule
 * throughout: NaN when the null value is NaN, otherwise equality with it. The texture helpers
 * compare two Extent3d rectangles to derive texture scale and offset and to measure how much of a
 * grid a texture covers, reading alpha through GetAlphaOffset.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Media.Media3D;
using MapLib;

namespace ThreeD
{
	/// <summary>
	/// Stateless helper class: every member is static, so nothing needs constructing and the
	/// methods can be called in any order.
	/// </summary>
	public class Utility3D
	{		
        /// <summary>
        /// Fill color written for every null cell by CreateAltitudeBitmap; it is a mutable public
        /// static field, so reassigning it changes the output of all later bitmap calls in the
        /// process.
        /// </summary>
        public static Color COLOR_NAN = Color.FromArgb(255, 32, 32, 32);

        /// <summary>
        /// Shortcut that treats NaN as the null marker and flips the rows, so the highest second
        /// index of the array lands in the bitmap's top row.
        /// </summary>
        public static WriteableBitmap CreateAltitudeBitmap(double[,] points, IColorProvider colorProvider)
        {
            return CreateAltitudeBitmap(points, colorProvider, Double.NaN, true);
        }

        /// <summary>
        /// Paints one pixel per array cell: the first dimension becomes the bitmap width and the
        /// second the height, so a [300, 200] array gives a 300 by 200 image. Null cells get
        /// COLOR_NAN and the rest go through colorProvider.GetColor, whose alpha is dropped because
        /// the format is Rgb24.
        /// </summary>
        public static WriteableBitmap CreateAltitudeBitmap(double[,] points, IColorProvider colorProvider, double nullValue, bool upsideDown)
        {
            if (points == null)
            {
                throw new ArgumentNullException("points");
            }
            if (colorProvider == null)
            {
                throw new ArgumentNullException("colorProvider");
            }

            // Length counts all elements, so a zero in either dimension is rejected here and width
            // and height below are at least 1.
            if (points.Length == 0)
            {
                throw new ArgumentException("Points cannot be null/empty.", "points");
            }



            int width = points.GetUpperBound(0) + 1;
            int height = points.GetUpperBound(1) + 1;

            // Define parameters used to create the BitmapSource.
            WriteableBitmap bmp = new WriteableBitmap(width, height, 96, 96, PixelFormats.Rgb24, null);

            int pixelDataIndex = 0;
            // Rgb24 gives 3 bytes per pixel and the buffer is packed with no row padding, which is
            // why the stride below is simply width times 3.
            int bytesPerPixel = bmp.Format.BitsPerPixel / 8;
            byte[] pixels = new byte[height * width * bytesPerPixel];

            // Needed because NaN never equals itself, so the equality test alone could never match
            // a NaN null marker.
            bool isNull = Double.IsNaN(nullValue);

            double val;
            Color color;
            for (int y = 0; y < height; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    // With upsideDown, bitmap row y reads array index height - y - 1; for height
                    // 4, row 0 reads index 3 and row 3 reads index 0.
                    if (upsideDown)
                        val = points[x, height - y - 1];
                    else
                        val = points[x, y];

                    // When nullValue is a real number, a NaN cell fails both tests and is passed
                    // to the color provider.
                    if ((isNull && Double.IsNaN(val)) || (val == nullValue))
                    {
                        color = COLOR_NAN;
                    }
                    else
                    {
                        color = colorProvider.GetColor(val);
                    }

                    // Bytes go in R, G, B order to match Rgb24; because y is the outer loop, the
                    // buffer fills row by row from the top, the layout WritePixels expects.
                    pixels[pixelDataIndex] = color.R;
                    pixels[pixelDataIndex + 1] = color.G;
                    pixels[pixelDataIndex + 2] = color.B;
                    pixelDataIndex += bytesPerPixel;
                }

            }
            Int32Rect rect = new Int32Rect(0, 0, width, height);
            int stride = bmp.PixelWidth * bmp.Format.BitsPerPixel / 8;
            // One write covers the whole image, starting at offset 0 of the buffer.
            bmp.WritePixels(rect, pixels, stride, 0);
            return bmp;
        }

        /// <summary>
        /// Scans every cell and reports the smallest and largest non-null values; if there are
        /// none, including a grid with a zero dimension, both outputs are NaN.
        /// </summary>
        public static void GetMinMax(double[,] grid, double nullValue, out double min, out double max)
        {
            if (grid == null)
            {
                throw new ArgumentNullException("grid");
            }


            // Starting at the opposite extremes means any non-null, non-NaN value replaces at
            // least one bound, and that is what sets hasValid.
            min = double.MaxValue;
            max = double.MinValue;

            int width = grid.GetUpperBound(0) + 1;
            int height = grid.GetUpperBound(1) + 1;

            bool isNull = double.IsNaN(nullValue);

            double val;
            bool hasValid = false;

            for (int y = 0; y < height; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    val = grid[x, y];
                    // Null cells fall into the empty branch. When nullValue is a real number, NaN
                    // cells reach the else branch, but every comparison with NaN is false, so they
                    // change neither bound nor hasValid.
                    if ((isNull && double.IsNaN(val)) || (val == nullValue))
                    {

                    }
                    else
                    {
                        if (val > max)
                        {
                            max = val;
                            hasValid = true;
                        }
                        if (val < min)
                        {
                            min = val;
                            hasValid = true;
                        }
                    }
                }

            }

            if (!hasValid)
            {
                min = Double.NaN;
                max = Double.NaN;
            }

        }

        /// <summary>
        /// Wraps caller-built positions and indices into one mesh; only the counts are checked, so
        /// indices pointing past the points are not caught here. The front defaults to blue, and
        /// without backBrush no BackMaterial is set, so back faces are not drawn.
        /// </summary>
        public static GeometryModel3D CreateModel(Point3D[] points, int[] triangleIndices, Brush brush = null, Brush backBrush = null)
        {
            if (points == null || points.Length < 3)
            {
                throw new ArgumentException("Points must contain at least 3 points.", "points");
            }
            if (triangleIndices == null || triangleIndices.Length < 3)
            {
                throw new ArgumentException("Indices must contain at least 3 values.", "indices");
            }



            MeshGeometry3D mesh = new MeshGeometry3D()
            {
                Positions = new Point3DCollection(points),
                TriangleIndices = new Int32Collection(triangleIndices)
            };
            GeometryModel3D model = new GeometryModel3D()
            {
                Geometry = mesh,
                Material = new DiffuseMaterial() { Brush = brush ?? Brushes.Blue }
            };

            if (backBrush != null)
            {
                model.BackMaterial = new DiffuseMaterial() { Brush = backBrush };
            }

            return model;

        }

        /// <summary>
        /// 点の順序は、これで : で0, 2, 1
        /// </summary>
        /// <param name="points"></param>
        /// <param name="brush"></param>
        /// <returns></returns>
        public static GeometryModel3D CreateTriangle(Point3D[] points, Brush brush = null)
        {
            // All passed points go into Positions, but the fixed indices use only the first three,
            // so any extra points are ignored; the 0, 2, 1 order makes the front face the side
            // from which those three points appear clockwise.
            if (points == null || points.Length < 3)
            {
                throw new ArgumentException("Points must contain 3 points.", "points");
            }


            int[] triangleIndices = new int[] { 0, 2, 1 };

            MeshGeometry3D mesh = new MeshGeometry3D()
            {
                Positions = new Point3DCollection(points),
                TriangleIndices = new Int32Collection(triangleIndices)
            };
            return new GeometryModel3D()
            {
                Geometry = mesh,
                Material = new DiffuseMaterial() { Brush = brush ?? Brushes.Blue }
            };

        }

        /// <summary>
        /// Builds a quad from two opposite corners; the two added corners take lowLeft's Z while
        /// corner 0 keeps topRight's own Z, so the quad is flat only when both inputs share a Z.
        /// </summary>
        public static GeometryModel3D CreateRectangle(Point3D lowLeft, Point3D topRight, Brush brush = null)
        {
            double z = lowLeft.Z;
            Point3D[] points = new Point3D[4]
            {
                topRight,
                new Point3D(topRight.X, lowLeft.Y, z),
                lowLeft,
                new Point3D(lowLeft.X, topRight.Y, z)
            };

            // Two triangles share the diagonal from topRight (0) to lowLeft (2); with lowLeft
            // below and left of topRight, both wind counter-clockwise seen from +Z, so the
            // material faces +Z.
            int[] triangleIndices = new int[] { 0, 2, 1, 0, 3, 2 };

            MeshGeometry3D mesh = new MeshGeometry3D()
            {
                Positions = new Point3DCollection(points),
                TriangleIndices = new Int32Collection(triangleIndices)
            };
            // One texture coordinate per position, in the same order; texture V runs downward, so
            // the edge at topRight's Y gets V 0 and the image reads upright when viewed from +Z.
            mesh.TextureCoordinates.Add(new Point(1, 0));
            mesh.TextureCoordinates.Add(new Point(1, 1));
            mesh.TextureCoordinates.Add(new Point(0, 1));
            mesh.TextureCoordinates.Add(new Point(0, 0));

            // The front brush, light gray by default, sits in a MaterialGroup with a single child;
            // no back material is set.
            MaterialGroup matGroupFront = new MaterialGroup();
			matGroupFront.Children.Add(new DiffuseMaterial() { Brush = brush ?? Brushes.LightGray });

			return new GeometryModel3D()
			{
				Geometry = mesh,
				Material = matGroupFront                
			};
		}

        /// <summary>
        /// Builds a square-celled line grid centered on the given bounds, plus compass letters, a
        /// caption and four corner-to-center lines, all returned as separate models. The out values
        /// report the grid's final, enlarged bounds.
        /// </summary>
        public static IEnumerable<GeometryModel3D> CreateXYLineGrid(double minX, double maxX, double minY, double maxY,
            double z, double lineWidth, double spacing, double letterHeight, string cellInfoText,
            bool doubleSided,
            Color color, Color centerLinesColor, out double gridMinX, out double gridMinY, out double gridMaxX, out double gridMaxY,
            Color lettersColor, Color lettersBackgroundColor)
        {
			List<GeometryModel3D> models = new List<GeometryModel3D>();

			// Bounds may arrive in either order; swapping keeps the half-spans below non-negative.
			if (minX > maxX)
            {
                double t = maxX;
                maxX = minX;
                minX = t;
            }
            if (minY > maxY)
            {
                double t = maxY;
                maxY = minY;
                minY = t;
            }

            double centerX = (minX + maxX) / 2;
            double centerY = (minY + maxY) / 2;

            // Each half-span is rounded up to whole spacings so the lines sit symmetrically on the
            // center. Example: minX 0, maxX 25, spacing 10 gives centerX 12.5 and ncol =
            // ceil(1.25) = 2, so the bounds grow to -7.5 and 32.5.
            int ncol = (int)Math.Ceiling((maxX - centerX) / spacing);
            maxX = centerX + (spacing * ncol);
            minX = centerX - (spacing * ncol);
            int nrow = (int)Math.Ceiling((maxY - centerY) / spacing);
            maxY = centerY + (spacing * nrow);
            minY = centerY - (spacing * nrow);

            List<Point3D> vertices = new List<Point3D>();
            List<int> triangleIndices = new List<int>();

            int[] indices;

            // Each call gets the current vertex count as its index offset; that argument is read
            // before AddRange runs, so the new indices point at the vertices being appended. One
            // line through the center comes first, then one pair per offset, 2 * nrow + 1 lines in
            // total.
            vertices.AddRange(CreateXLine(minX, maxX, centerY, z, lineWidth, doubleSided, vertices.Count, out indices));
			triangleIndices.AddRange(indices);

            double y;
			for (int rowOffset = 1; rowOffset <= nrow; rowOffset++)
            {
                y = centerY - rowOffset * spacing;
                vertices.AddRange(CreateXLine(minX, maxX, y, z, lineWidth, doubleSided, vertices.Count, out indices));
				triangleIndices.AddRange(indices);

                y = centerY + rowOffset * spacing;
                vertices.AddRange(CreateXLine(minX, maxX, y, z, lineWidth, doubleSided, vertices.Count, out indices));
				triangleIndices.AddRange(indices);
			}

			vertices.AddRange(CreateYLine(minY, maxY, centerX, z, lineWidth, doubleSided, vertices.Count, out indices));
			triangleIndices.AddRange(indices);

			double x;
			for (int colOffset = 1; colOffset <= ncol; colOffset++)
            {
                x = centerX - colOffset * spacing;
                vertices.AddRange(CreateYLine(minY, maxY, x, z, lineWidth, doubleSided, vertices.Count, out indices));
				triangleIndices.AddRange(indices);

                x = centerX + colOffset * spacing;
                vertices.AddRange(CreateYLine(minY, maxY, x, z, lineWidth, doubleSided, vertices.Count, out indices));
				triangleIndices.AddRange(indices);
			}

			// All grid lines share one mesh and one solid color brush, so they render as a single
			// model.
			MeshGeometry3D mesh = new MeshGeometry3D()
			{
				Positions = new Point3DCollection(vertices),
				TriangleIndices = new Int32Collection(triangleIndices)
			};
			GeometryModel3D model = new GeometryModel3D()
			{
				Geometry = mesh,
				Material = new DiffuseMaterial() { Brush = new SolidColorBrush(color) }
			};

			models.Add(model);

			// Each letter is centered on its edge, three quarters of a letter height beyond it.
			double offset = letterHeight * 0.75;
			models.Add(CreateTextModel("N", centerX, maxY + offset, z, 0, letterHeight, lettersColor, lettersBackgroundColor));
			models.Add(CreateTextModel("S", centerX, minY - offset, z, 0, letterHeight, lettersColor, lettersBackgroundColor));
			models.Add(CreateTextModel("W", minX - offset, centerY, z, 0, letterHeight, lettersColor, lettersBackgroundColor));
			models.Add(CreateTextModel("E", maxX + offset, centerY, z, 0, letterHeight, lettersColor, lettersBackgroundColor));

			x = maxX;
			y = minY - offset;
			// The caption is half the letter height and right-aligned to the grid's right edge, on
			// the same line as the S. CreateTextModel returns null for null or empty text, so the
			// list then holds a null entry.
			models.Add(CreateTextModel(cellInfoText, x, y, z, 0, letterHeight / 2, lettersColor, lettersBackgroundColor, TextAlignment.Right));

			// The center lines.
			gridMinX = centerX - ncol * spacing;
			gridMaxX = centerX + ncol * spacing;
			gridMinY = centerY - nrow * spacing;
			gridMaxY = centerY + nrow * spacing;

			// The lists are reused for a second mesh, so offsets start again at 0. The grid bounds
			// here equal the enlarged bounds above and cX, cY equal the grid center; the four
			// lines from each corner to the center give 4 * 4 vertices, or 4 * 8 when doubleSided,
			// the count UpdateCenterLines requires.
			vertices.Clear();
			triangleIndices.Clear();
			double cX = (gridMinX + gridMaxX) / 2;
			double cY = (gridMinY + gridMaxY) / 2;

			vertices.AddRange(CreateLine(gridMinX, gridMinY, z, cX, cY, z, lineWidth, doubleSided, vertices.Count, out indices));
			triangleIndices.AddRange(indices);

			vertices.AddRange(CreateLine(gridMaxX, gridMinY, z, cX, cY, z, lineWidth, doubleSided, vertices.Count, out indices));
			triangleIndices.AddRange(indices);

			vertices.AddRange(CreateLine(gridMinX, gridMaxY, z, cX, cY, z, lineWidth, doubleSided, vertices.Count, out indices));
			triangleIndices.AddRange(indices);

			vertices.AddRange(CreateLine(gridMaxX, gridMaxY, z, cX, cY, z, lineWidth, doubleSided, vertices.Count, out indices));
			triangleIndices.AddRange(indices);

			mesh = new MeshGeometry3D()
			{
				Positions = new Point3DCollection(vertices),
				TriangleIndices = new Int32Collection(triangleIndices)
			};
			model = new GeometryModel3D()
			{
				Geometry = mesh,
				Material = new DiffuseMaterial() { Brush = new SolidColorBrush(centerLinesColor) }
			};
			models.Add(model);

			return models;
		}

        /// <summary>
        ///   \    \   
        ///    \    \  
        /// </summary>
        /// <param name="minX"></param>
        /// <param name="maxX"></param>
        /// <param name="y"></param>
        /// <param name="z"></param>
        /// <param name="width"></param>
        /// <returns></returns>
        public static Point3D[] CreateXLine(double minX, double maxX, double y, double z, double width, bool threeD, int triangleIndicesOffset, out int[] triangleIndices)
        {
			// Builds a strip along X centered on y, with its width across Y, at height z; every
			// index is shifted by triangleIndicesOffset so it addresses the caller's combined
			// vertex list. With threeD it is a box of 8 vertices and 6 triangles, otherwise a flat
			// quad of 4 vertices and 2 triangles.
			if (minX > maxX)
			{
				double t = maxX;
				maxX = minX;
				minX = t;
			}
			int triangleIndicesCnt = threeD ? 6 * 3 : 6;
			triangleIndices = new int[triangleIndicesCnt];
			
			double lineW2 = width / 2.0;            

            Point3D[] points;

            if (threeD)
            {
				points = new Point3D[8];
				points[0] = new Point3D() { X = minX, Y = y - lineW2, Z = z };
				points[1] = new Point3D() { X = maxX, Y = y - lineW2, Z = z };
				points[2] = new Point3D() { X = minX, Y = y + lineW2, Z = z };
				points[3] = new Point3D() { X = maxX, Y = y + lineW2, Z = z };

				// The lower copy sits half the width below z. Point3D is a struct, so Array.Copy
				// duplicates the values and changing Z on 4 to 7 leaves 0 to 3 untouched.
				double z2 = z - lineW2;
				Array.Copy(points, 0, points, 4, 4);
				points[4].Z = z2;
				points[5].Z = z2;
				points[6].Z = z2;
				points[7].Z = z2;
			}
			else
            {
				points = new Point3D[]
				{
					new Point3D() { X = minX, Y = y - lineW2, Z = z },
					new Point3D() { X = maxX, Y = y - lineW2, Z = z },
					new Point3D() { X = minX, Y = y + lineW2, Z = z },
					new Point3D() { X = maxX, Y = y + lineW2, Z = z },
				};
			}

			int offset = triangleIndicesOffset;
			// Top face: triangles 0-1-2 and 1-3-2 wind counter-clockwise seen from +Z, so the top
			// faces up.
			triangleIndices[0] = offset + 0;
			triangleIndices[1] = offset + 1;
			triangleIndices[2] = offset + 2;
			triangleIndices[3] = offset + 1;
			triangleIndices[4] = offset + 3;
			triangleIndices[5] = offset + 2;

			// Side walls only: the -Y wall joins 0 and 1 with 4 and 5, the +Y wall joins 2 and 3
			// with 6 and 7; the ends and bottom stay open.
			if (threeD)
			{
				// 6, 7, 8
				triangleIndices[6] = offset + 4;
				triangleIndices[7] = offset + 5;
				triangleIndices[8] = offset + 0;
				triangleIndices[9] = offset + 5;
				triangleIndices[10] = offset + 1;
				triangleIndices[11] = offset + 0;

				// 12, 13, 14
				triangleIndices[12] = offset + 7;
				triangleIndices[13] = offset + 6;
				triangleIndices[14] = offset + 3;
				triangleIndices[15] = offset + 6;
				triangleIndices[16] = offset + 2;
				triangleIndices[17] = offset + 3;
			}

			return points;
        }

		/// <summary>
		/// Same layout as CreateXLine turned a quarter: the strip runs along Y centered on x, with
		/// vertices 0 and 2 on the -X edge and 1 and 3 on the +X edge, so the same six top indices
		/// again face +Z.
		/// </summary>
		public static Point3D[] CreateYLine(double minY, double maxY, double x, double z, double width, bool threeD, int triangleIndicesOffset, out int[] triangleIndices)
		{
			if (minY > maxY)
			{
				double t = maxY;
				maxY = minY;
				minY = t;
			}
			int triangleIndicesCnt = threeD ? 6 * 3 : 6;
			triangleIndices = new int[triangleIndicesCnt];

			double lineW2 = width / 2.0;

			Point3D[] points;
			if (threeD)
			{
				points = new Point3D[8];
				points[0] = new Point3D() { X = x - lineW2, Y = minY, Z = z };
				points[1] = new Point3D() { X = x + lineW2, Y = minY, Z = z };
				points[2] = new Point3D() { X = x - lineW2, Y = maxY, Z = z };
				points[3] = new Point3D() { X = x + lineW2, Y = maxY, Z = z };

				double z2 = z - lineW2;
				Array.Copy(points, 0, points, 4, 4);
				points[4].Z = z2;
				points[5].Z = z2;
				points[6].Z = z2;
				points[7].Z = z2;
			}
			else
			{
				points = new Point3D[]
				{
					new Point3D() { X = x - lineW2, Y = minY, Z = z },
					new Point3D() { X = x + lineW2, Y = minY, Z = z },
					new Point3D() { X = x - lineW2, Y = maxY, Z = z },
					new Point3D() { X = x + lineW2, Y = maxY, Z = z },
				};
			}

			int offset = triangleIndicesOffset;
			triangleIndices[0] = offset + 0;
			triangleIndices[1] = offset + 1;
			triangleIndices[2] = offset + 2;
			triangleIndices[3] = offset + 1;
			triangleIndices[4] = offset + 3;
			triangleIndices[5] = offset + 2;

			// Side walls on the -X edge (0, 2, 4, 6) and the +X edge (1, 3, 5, 7), with the same
			// half-width drop; ends and bottom stay open.
			if (threeD)
			{
				// 6, 7, 8
				triangleIndices[6] = offset + 6;
				triangleIndices[7] = offset + 4;
				triangleIndices[8] = offset + 2;
				triangleIndices[9] = offset + 4;
				triangleIndices[10] = offset + 0;
				triangleIndices[11] = offset + 2;

				// 12, 13, 14
				triangleIndices[12] = offset + 5;
				triangleIndices[13] = offset + 7;
				triangleIndices[14] = offset + 1;
				triangleIndices[15] = offset + 7;
				triangleIndices[16] = offset + 3;
				triangleIndices[17] = offset + 1;
			}

			return points;
		}

		/// <summary>
		/// Builds a strip of the given width between two arbitrary points, each end keeping its own
		/// Z so the strip can slope. With threeD it adds a lower copy, two side walls and a bottom:
		/// 8 vertices and 24 indices, against 4 and 6 for a flat strip.
		/// </summary>
		public static Point3D[] CreateLine(double x1, double y1, double z1, double x2, double y2, double z2, double width, bool threeD, int triangleIndicesOffset, out int[] triangleIndices)
		{			
			int pointCnt = threeD ? 8 : 4;
			int triangleIndicesCnt = threeD ? 6 * 4 : 6;

			Point3D[] points = new Point3D[pointCnt];
			triangleIndices = new int[triangleIndicesCnt];

			double lineW2 = width / 2.0;
			
			// Calculate translate direction

			double theta = Math.Atan2(y2 - y1, x2 - x1);
			// The four quadrant branches below all yield the same offset, (sin θ, -cos θ) times
			// half the width, the perpendicular to the right of the direction from point 1 to
			// point 2. Example: (0,0) to (10,0) with width 2 gives θ 0, dx 0, dy -1, so vertices 0
			// and 1 lie at y -1 and vertices 2 and 3 at y +1. A zero-length segment gives θ 0 and
			// that same offset.
			double sina = Math.Abs(Math.Sin(theta));
			double cosa = Math.Abs(Math.Cos(theta));

			theta *= 180 / Math.PI;
			if (theta < 0)
				theta += 360;

			double dx;
			double dy;

			if (theta >= 0 && theta < 90)
			{
				dx = lineW2 * sina;
				dy = -lineW2 * cosa;
			}
			else if (theta >= 90 && theta < 180)
			{
				dx = lineW2 * sina;
				dy = lineW2 * cosa;
			}
			else if (theta >= 180 && theta < 270)
			{
				dx = -lineW2 * sina;
				dy = lineW2 * cosa;
			}
			else // 270 - 360
			{
				dx = -lineW2 * sina;
				dy = -lineW2 * cosa;
			}

			// Unlike CreateXLine and CreateYLine, the lower copy here drops by the full width, not
			// half of it.
			double z2d = width;

			points[0].X = x1 + dx;
			points[0].Y = y1 + dy;
			points[0].Z = z1;
			
			points[1].X = x2 + dx;
			points[1].Y = y2 + dy;
			points[1].Z = z2;
			
			points[2].X = x1 - dx;
			points[2].Y = y1 - dy;
			points[2].Z = z1;

			points[3].X = x2 - dx;
			points[3].Y = y2 - dy;
			points[3].Z = z2;

			if (threeD)
			{
				Array.Copy(points, 0, points, 4, 4);
				points[4].Z = z1 - z2d;
				points[5].Z = z2 - z2d;
				points[6].Z = z1 - z2d;
				points[7].Z = z2 - z2d;
			}

			// Vertices 0 and 1 lie on the right-hand side of the line, so the top triangles wind
			// counter-clockwise seen from +Z in any direction, and the side walls follow the
			// CreateXLine pattern.
			int offset = triangleIndicesOffset;
            triangleIndices[0] = offset + 0;
            triangleIndices[1] = offset + 1;
            triangleIndices[2] = offset + 2;
            triangleIndices[3] = offset + 1;
            triangleIndices[4] = offset + 3;
            triangleIndices[5] = offset + 2;

            if (threeD)
            {
                // 6, 7, 8
                triangleIndices[6] = offset + 4;
                triangleIndices[7] = offset + 5;
                triangleIndices[8] = offset + 0;
                triangleIndices[9] = offset + 5;
                triangleIndices[10] = offset + 1;
                triangleIndices[11] = offset + 0;

                // 12, 13, 14
                triangleIndices[12] = offset + 7;
                triangleIndices[13] = offset + 6;
                triangleIndices[14] = offset + 3;
                triangleIndices[15] = offset + 6;
                triangleIndices[16] = offset + 2;
                triangleIndices[17] = offset + 3;

                // Bottom triangles 4-6-5 and 5-6-7 wind the other way, so the bottom faces down.
                triangleIndices[18] = offset + 4;
                triangleIndices[19] = offset + 6;
                triangleIndices[20] = offset + 5;
                triangleIndices[21] = offset + 5;
                triangleIndices[22] = offset + 6;
                triangleIndices[23] = offset + 7;
            }

			return points;
		}

        /// <summary>
        /// Reshapes the corner-to-center model from CreateXYLineGrid so all four lines meet at
        /// (centerX, centerY, centerZ), letting the center rise or sink while the corners stay at
        /// gridZ. Only Positions is replaced; the count check guarantees the same vertex layout, so
        /// the existing triangle indices still fit.
        /// </summary>
        public static void UpdateCenterLines(GeometryModel3D model, double gridMinX, double gridMinY, double gridMaxX, double gridMaxY,
            double gridZ, double centerX, double centerY, double centerZ, double lineWidth, bool doubleSided)
		{
			MeshGeometry3D mesh = model.Geometry as MeshGeometry3D;
			// A mesh whose vertex count differs from four lines built with the same doubleSided
			// flag is returned from unchanged, with no error.
			if (mesh.Positions.Count != (doubleSided ? 8 : 4) * 4)
			{
				return;
			}

			List<Point3D> vertices = new List<Point3D>();
			List<int> triangleIndices = new List<int>();

			int offset = 0;

			Point3D[] lineVertices;
			int[] indices;

			lineVertices = CreateLine(gridMinX, gridMinY, gridZ, centerX, centerY, centerZ, lineWidth, doubleSided, offset, out indices);
            vertices.AddRange(lineVertices);
            triangleIndices.AddRange(indices);
            // The offset grows by each line's vertex count (4 or 8), matching the vertices.Count
            // offsets used when the grid was created.
            offset += lineVertices.Length;

            lineVertices = CreateLine(gridMaxX, gridMinY, gridZ, centerX, centerY, centerZ, lineWidth, doubleSided, offset, out indices);
			vertices.AddRange(lineVertices);
			triangleIndices.AddRange(indices);
			offset += lineVertices.Length;

			lineVertices = CreateLine(gridMinX, gridMaxY, gridZ, centerX, centerY, centerZ, lineWidth, doubleSided, offset, out indices);
			vertices.AddRange(lineVertices);
			triangleIndices.AddRange(indices);
			offset += lineVertices.Length;

			lineVertices = CreateLine(gridMaxX, gridMaxY, gridZ, centerX, centerY, centerZ, lineWidth, doubleSided, offset, out indices);
			vertices.AddRange(lineVertices);
			triangleIndices.AddRange(indices);
			offset += lineVertices.Length;

			// Assigning a new collection swaps the vertices in place, which needs an unfrozen
			// model; CreateXYLineGrid does not freeze its line models.
			mesh.Positions = new Point3DCollection(vertices);
		}

        /// <summary>
        /// Center-aligned shortcut for the overload below.
        /// </summary>
        public static GeometryModel3D CreateTextModel(string text, double x, double y, double z, double width, double height, Color color, Color backgroundColor)
        {
            return CreateTextModel(text, x, y, z, width, height, color, backgroundColor, TextAlignment.Center);
        }

        /// <summary>
        /// Renders text onto a flat quad at height z that faces +Z: a rounded Border holding a
        /// TextBlock becomes a VisualBrush material. Only one of width and height is kept: pass
        /// width 0 to size by height, or a non-zero width to derive the height.
        /// </summary>
        public static GeometryModel3D CreateTextModel(string text, double x, double y, double z, double width, double height, Color color, Color backColor, TextAlignment horizontalAlignment)
        {
            // Null or empty text yields null rather than a model, so callers that add the result
            // to a list get a null entry.
            if (String.IsNullOrEmpty(text))
            {
                return null;
            }

            // Fixed to false, so only the flat 4-vertex branch is ever used.
            bool threeD = false;

            Border border = new Border
            {
                Padding = new Thickness(2, 0, 3, 0),
                Background = new SolidColorBrush(backColor),
                CornerRadius = new CornerRadius(4),
                Child = new TextBlock { Inlines = { new Run(text) }, Foreground = new SolidColorBrush(color), FontFamily = new FontFamily("Arial"), HorizontalAlignment = HorizontalAlignment.Center }
            };

            // Measuring with unbounded space gives the text's natural size, whose aspect ratio
            // sets the quad's shape.
            border.Measure(new Size(double.MaxValue, double.MaxValue));
            Size desiredSize = border.DesiredSize;

            // The ratio is stretched by 1.2. Example: a desired size of 40 by 16 gives alpha 3.0,
            // so height 2 with width 0 yields width 6, and width 6 yields height 2.
            double alpha = desiredSize.Width / desiredSize.Height * 1.2;
            if (width == 0)
            {
                width = alpha * height;
            }
            else
            {
                height = width / alpha;
            }

            DiffuseMaterial material = new DiffuseMaterial();
            VisualBrush brush = new VisualBrush(border);
            material.Brush = brush;

			int nverts = threeD ? 8 : 4;
			int nindices = threeD ? 12 : 6;

			Point3D[] vertices = new Point3D[nverts];
			int[] triangleIndices = new int[nindices];

			double h2 = height / 2;
			double w2 = width / 2;

			double x0;
			double x1;

            // x is taken as the left edge, the right edge or the center depending on alignment,
            // and any other value is treated as Center; y is always the vertical center.
            switch (horizontalAlignment)
            {
                case TextAlignment.Left:
					x0 = x;
					x1 = x + width;
					break;

				case TextAlignment.Right:
					x0 = x - width;
					x1 = x;
					break;

				case TextAlignment.Center:
				default:
					x0 = x - w2;
					x1 = x + w2;
					break;
				
			}

			double y0 = y - h2;
			double y1 = y + h2;

			vertices[0].X = x0;
			vertices[0].Y = y0;
			vertices[0].Z = z;

			vertices[1].X = x1;
			vertices[1].Y = y0;
			vertices[1].Z = z;

			vertices[2].X = x0;
			vertices[2].Y = y1;
			vertices[2].Z = z;

			vertices[3].X = x1;
			vertices[3].Y = y1;
			vertices[3].Z = z;

			triangleIndices[0] = 0;
			triangleIndices[1] = 1;
			triangleIndices[2] = 2;

			triangleIndices[3] = 1;
			triangleIndices[4] = 3;
			triangleIndices[5] = 2;

			// Vertex 0 at bottom-left takes texture (0, 1), the image's bottom-left, because
			// texture V runs downward; the text reads upright from +Z with Y up.
			Point[] textureCoords = new Point[]
			{
				new Point(0, 1),
				new Point(1, 1),
				new Point(0, 0),
				new Point(1, 0),
			};

			MeshGeometry3D geomModel = new MeshGeometry3D()
			{
				Positions = new Point3DCollection(vertices),
				TriangleIndices = new Int32Collection(triangleIndices),
				TextureCoordinates = new PointCollection(textureCoords)
			};

			GeometryModel3D model = new GeometryModel3D
			{
				Geometry = geomModel,
				Material = material
			};

			// Freezing makes the model read-only; the check skips Freeze when something in the
			// model cannot be frozen, since Freeze would throw then.
			if (model.CanFreeze)
			{
				model.Freeze();
			}

			return model;
		}

        /// <param name="gridExtent"></param>
        /// <param name="textureExtent"></param>
        /// <param name="scaleX"></param>
        /// <param name="offsetX"></param>
        /// <param name="scaleY"></param>
        /// <param name="offsetY"></param>
        /// <returns>overlapped extent or null if there are no overlaps.</returns>
        public static Extent3d CalcTextureCoordinateTransform(Extent3d gridExtent, Extent3d textureExtent,
			out double scaleX, out double offsetX, out double scaleY, out double offsetY)
        {
			// Extents with no 2D overlap give all zeros and null; otherwise scale and offset map
			// the grid's 0-to-1 texture range into the texture's, as texture coordinate = grid
			// coordinate * scale + offset.
			Extent3d overlap = gridExtent.Get2dOverlap(textureExtent);
			if (overlap == null)
			{
				scaleX = scaleY = offsetX = offsetY = 0;
				return null;
			}
			
			// Example: grid MinX 0, SizeX 100 and texture MinX -50, SizeX 200 give scaleX 0.5 and
			// offsetX = 50 / 100 * 0.5 = 0.25, so the grid spans texture U 0.25 to 0.75.
			scaleX = gridExtent.SizeX / textureExtent.SizeX;
			scaleY = gridExtent.SizeY / textureExtent.SizeY;
			offsetX = (gridExtent.MinX - textureExtent.MinX) / gridExtent.SizeX * scaleX;
			// In WPF the Y coordinates are inverted, so texture offset is:
            offsetY = -(gridExtent.MaxY - textureExtent.MaxY) / gridExtent.SizeY * scaleY;

            // Y example: grid MaxY 100, SizeY 100 and texture MaxY 200, SizeY 200 give scaleY 0.5
            // and offsetY 0.5, so the grid's top edge sits halfway down the texture image.
            return overlap;
        }

		/// <summary>
		/// Counts non-null grid cells whose sample point lies on the texture: for a format without
		/// alpha, any point inside textureExtent counts; otherwise only if that pixel's alpha is
		/// above zero. With countAllOverlaps false it returns 1 at the first hit and leaves
		/// coveredPixelsRatio at 0; otherwise it returns the count and sets the ratio of hits to
		/// non-null cells.
		/// </summary>
		public static int CheckOverlap(double[,] grid, Extent3d gridExtent, BitmapSource texture, 
            Extent3d textureExtent, double nullValue, bool countAllOverlaps, out double coveredPixelsRatio)
		{
			coveredPixelsRatio = 0;
			// With no 2D overlap nothing can count, so 0 is returned before the bitmap is read.
			if (CalcTextureCoordinateTransform(gridExtent, textureExtent,
				out double scaleX, out double offsetX, out double scaleY, out double offsetY) == null)
			{
				return 0;
			}

			int texW = texture.PixelWidth;
			int texH = texture.PixelHeight;
			int texBytesPerPixel = texture.Format.BitsPerPixel / 8;

			int texWBytes = texW * texture.Format.BitsPerPixel / 8;
			// GetAlphaOffset gives -1 for formats other than Bgra32 and Pbgra32, and then alpha is
			// never read.
			int texAlpOffset = GetAlphaOffset(texture.Format);
			bool hasAlpha = texAlpOffset >= 0;

			// Store whole texture in a byte array for quick access of alpha.
			byte[] texByteArray = new byte[texWBytes * texture.PixelHeight];
			// The stride is the packed row width in bytes, so a pixel's bytes start at texY *
			// texWBytes + texX * texBytesPerPixel, as used below.
			texture.CopyPixels(texByteArray, texWBytes, 0);
			int overlapCnt = 0;

			GridHelpers.GetSize(grid, out int gridW, out int gridH);

            bool isNull = double.IsNaN(nullValue);

			// Each cell is sampled at its corner: x starts at MinX and y at MaxY, so row gy 0 is
			// the top row and the walk steps right and down by one cell size.
			double cellSizeX = gridExtent.SizeX / gridW;
			double cellSizeY = gridExtent.SizeY / gridH;

            double x;
			double y = gridExtent.MaxY;
			int gridNonNullCnt = 0;
			double val;

			for (int gy = 0; gy < gridH; gy++)
			{
				x = gridExtent.MinX;
				for (int gx = 0; gx < gridW; gx++)
				{
					val = grid[gx, gy];
					// Null cells are skipped before counting, so they affect neither the hit count
					// nor the ratio's denominator.
					if (isNull && Double.IsNaN(val) || val == nullValue)
					{
						x += cellSizeX;
						continue;
					}
					gridNonNullCnt++;

					if (!textureExtent.Contains(x, y))
					{
						x += cellSizeX;
						continue;
					}

					if (!hasAlpha)
					{
						if (!countAllOverlaps)
						{
                            return 1;
                        }
						overlapCnt++;
					}
					else
					{                        
                        // Maps the point to a pixel column; a point exactly on the texture's right
                        // edge gives texX == texW, which the range test skips.
                        int texX = (int)Math.Floor((x - textureExtent.MinX) / textureExtent.SizeX * texW);
						if (texX < 0 || texX >= texW)
						{
							x += cellSizeX;
							continue;
						}
						// Bitmap row 0 is the texture's top edge, MaxY, hence the distance
						// measured down from MaxY.
						int texY = (int)Math.Floor((textureExtent.MaxY - y) / textureExtent.SizeY * texH); // upside down
						if (texY < 0 || texY >= texH)
						{
							x += cellSizeX;
							continue;
						}

						int ptr = texY * texWBytes + texX * texBytesPerPixel;
						// Any non-zero alpha counts as covered, however faint.
						if (texByteArray[ptr + texAlpOffset] > 0)
						{
                            if (!countAllOverlaps)
                            {
								return 1;
							}
							overlapCnt++;
						}
					}
					x += cellSizeX;
				}
				y -= cellSizeY;
			}
			// When every cell is null this is 0.0 / 0, which yields NaN.
			coveredPixelsRatio = (double)overlapCnt / gridNonNullCnt;
			return overlapCnt;
		}

        /// <summary>
        /// Returns the share of the grid's area covered by the texture's extent, or 0 when they are
        /// apart. Example: grid 0..10 by 0..10 and texture 5..15 by 0..10 overlap by 5 * 10 = 50 of
        /// 100, giving 0.5. Extents that only touch pass the test and give 0 area.
        /// </summary>
        public static double CalcExtentOverlap(Extent3d gridExtent, Extent3d textureExtent)
        {
			if (textureExtent.MaxX < gridExtent.MinX || gridExtent.MaxX < textureExtent.MinX ||
				textureExtent.MaxY < gridExtent.MinY || gridExtent.MaxY < textureExtent.MinY)
			{
				return 0;
			}

			double minX = Math.Max(gridExtent.MinX, textureExtent.MinX);
			double maxX = Math.Min(gridExtent.MaxX, textureExtent.MaxX);
			double minY = Math.Max(gridExtent.MinY, textureExtent.MinY);
			double maxY = Math.Min(gridExtent.MaxY, textureExtent.MaxY);
			double a1 = (gridExtent.MaxX - gridExtent.MinX) * (gridExtent.MaxY - gridExtent.MinY);

			double overlap = (maxX - minX) * (maxY - minY);
			return overlap / a1;
		}
		
		/// <summary>
		/// Byte index of alpha inside one pixel: Bgra32 and Pbgra32 both store B, G, R, A, so alpha
		/// is byte 3; -1 tells CheckOverlap the format has no alpha to read.
		/// </summary>
		public static int GetAlphaOffset(PixelFormat format)
		{
			if (format == PixelFormats.Bgra32)
			{
				return 3;
			}
			if (format == PixelFormats.Pbgra32)
			{
				return 3;
			}
			return -1;
		}

	}
}
