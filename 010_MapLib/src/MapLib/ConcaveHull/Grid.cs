/*
 * Buckets points into square cells keyed by floor(x/cellSize) and floor(y/cellSize), held in a
 * sparse column-then-row dictionary that the constructor fills once. RangePoints gathers the
 * points from every cell a box touches. ExtendBbox widens a box by whole cells before such a
 * query, RemovePoint drops a point so later queries skip it, and Count totals what remains.
 */
using CommonLib.HelperCode;
using System;
using System.Collections.Generic;
using System.Windows;

namespace MapLib.ConcaveHull
{
	public class Grid
	{
		private readonly double _cellSize;
		readonly Dictionary<int, Dictionary<int, List<Point>>> _cells = new Dictionary<int, Dictionary<int, List<Point>>>();

		public Grid(List<Point> points, double cellSize)
		{
			_cellSize = cellSize;
			foreach (var point in points)
			{
				Point<int> cell = point2CellXY(point);
				var x = cell.X;
				var y = cell.Y;

				if (!_cells.ContainsKey(x))
				{
					_cells[x] = new Dictionary<int, List<Point>>();
				}
				if (!_cells[x].ContainsKey(y))
				{
					_cells[x][y] = new List<Point>();
				}
				_cells[x][y].Add(point);
			}
		}

		/// <summary>
		/// The code floors rather than truncates: with cell size 10, the point (25, -3) maps to
		/// cell (2, -1), not (2, 0).
		/// </summary>
		private Point<int> point2CellXY(Point point)
		{
			int x = Convert.ToInt32(Math.Floor(point.X / _cellSize));
			int y = Convert.ToInt32(Math.Floor(point.Y / _cellSize));

			return new Point<int>(x, y);
		}

		/// <summary>
		/// bbox is read as [minX, minY, maxX, maxY]; with cell size 10 and factor 2, [0,0,50,50]
		/// becomes [-20,-20,70,70].
		/// </summary>
		public double[] ExtendBbox(double[] bbox, double scaleFactor)
		{
			return new[] {
					bbox[0] - (scaleFactor * _cellSize),
					bbox[1] - (scaleFactor * _cellSize),
					bbox[2] + (scaleFactor * _cellSize),
					bbox[3] + (scaleFactor * _cellSize)
				};
		}

		/// <summary>
		/// Whole boundary cells are included, so points slightly outside the box can appear; a min
		/// above the max on either axis yields an empty list.
		/// </summary>
		public List<Point> RangePoints(double[] bbox)
		{
			var tl = point2CellXY(new Point(bbox[0], bbox[1]));
			var br = point2CellXY(new Point(bbox[2], bbox[3]));

			var rangePoints = new List<Point>();
			for (int x = tl.X; x <= br.X; x++)
			{
				for (int y = tl.Y; y <= br.Y; y++)
				{
					rangePoints.AddRange(cellPoints(x, y));
				}
			}

			return rangePoints;
		}

		private List<Point> cellPoints(int x, int y)
		{
			if (_cells.ContainsKey(x) == false || !_cells[x].ContainsKey(y))
			{
				return new List<Point>();
			}
			return _cells[x][y];
		}

		/// <summary>
		/// Removes the first exact coordinate match and returns that cell's own list.
		/// </summary>
		public List<Point> RemovePoint(Point point)
		{
			var cell = point2CellXY(point);
			var points = _cells[cell.X][cell.Y];

			var i = -1;
			for (var index = 0; index < points.Count; index++)
			{
				if (points[index].X == point.X && points[index].Y == point.Y)
				{
					i = index;
					break;
				}
			}

			_cells[cell.X][cell.Y].RemoveAt(i);

			return points;
		}

		public int Count()
		{
			int total = 0;
			foreach (var cols in _cells)
			{
				foreach (var points in cols.Value)
				{
					total += points.Value.Count;
				}
			}
			return total;
		}
	}
}
