namespace ThreeD
{
  /// <summary>
  /// Geographic metadata a caller attaches to a grid (Grid3d.GeoMetaData); the viewer itself reads none of it.
  /// </summary>
  public class GeoInfo
  {
  }
}
