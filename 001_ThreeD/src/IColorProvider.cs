using System.Windows.Media;

namespace ThreeD
{
  /// <summary>
  /// Gives the colour of a value, e.g. of an elevation.
  /// </summary>
  public interface IColorProvider
  {
    Color GetColor(double value);
  }
}
