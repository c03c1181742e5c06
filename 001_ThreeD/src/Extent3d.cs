using System;
using System.Windows.Media.Media3D;

namespace ThreeD
{
  /// <summary>
  /// An axis-aligned box. A new box made without bounds is empty (min above max) until Include grows it.
  /// </summary>
  public class Extent3d
  {
    public Extent3d()
    {
      MinX = MinY = MinZ = double.MaxValue;
      MaxX = MaxY = MaxZ = double.MinValue;
    }

    public Extent3d(double minX, double minY, double minZ, double maxX, double maxY, double maxZ)
    {
      MinX = minX;
      MinY = minY;
      MinZ = minZ;
      MaxX = maxX;
      MaxY = maxY;
      MaxZ = maxZ;
    }

    public Extent3d(Extent3d other) : this(other.MinX, other.MinY, other.MinZ, other.MaxX, other.MaxY, other.MaxZ)
    {
    }

    public double MinX { get; set; }
    public double MinY { get; set; }
    public double MinZ { get; set; }
    public double MaxX { get; set; }
    public double MaxY { get; set; }
    public double MaxZ { get; set; }

    public double SizeX => MaxX - MinX;
    public double SizeY => MaxY - MinY;

    public Point3D Center => new Point3D((MinX + MaxX) / 2, (MinY + MaxY) / 2, (MinZ + MaxZ) / 2);

    /// <summary>
    /// Grows this box to hold the other one too.
    /// </summary>
    public void Include(Extent3d other)
    {
      MinX = Math.Min(MinX, other.MinX);
      MinY = Math.Min(MinY, other.MinY);
      MinZ = Math.Min(MinZ, other.MinZ);
      MaxX = Math.Max(MaxX, other.MaxX);
      MaxY = Math.Max(MaxY, other.MaxY);
      MaxZ = Math.Max(MaxZ, other.MaxZ);
    }

    /// <summary>
    /// Whether the point lies inside the box in plan (edges included).
    /// </summary>
    public bool Contains(double x, double y)
    {
      return x >= MinX && x <= MaxX && y >= MinY && y <= MaxY;
    }

    /// <summary>
    /// The part of the plan (x, y) that both boxes cover, with this box's z range; null when they don't overlap.
    /// </summary>
    public Extent3d Get2dOverlap(Extent3d other)
    {
      double minX = Math.Max(MinX, other.MinX);
      double maxX = Math.Min(MaxX, other.MaxX);
      double minY = Math.Max(MinY, other.MinY);
      double maxY = Math.Min(MaxY, other.MaxY);
      if (minX > maxX || minY > maxY)
        return null;
      return new Extent3d(minX, minY, MinZ, maxX, maxY, MaxZ);
    }
  }
}
