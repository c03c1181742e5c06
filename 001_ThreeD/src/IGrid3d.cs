using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Media3D;

namespace ThreeD
{
  /// <summary>
  /// A surface grid shown in the 3D viewer: its model, its extent, and the view settings the viewer passes on to it.
  /// </summary>
  public interface IGrid3d
  {
    GeometryModel3D Model { get; }
    Extent3d Extent { get; }
    Point SceneOrigin { get; set; }
    Color ColorUnderTexture { get; set; }
    int TriangleCount { get; }
    double ZScale { get; set; }
    int DownsampleFactor { get; set; }
    void InitializeRoughGrid();
    void ShowRoughModel(bool showRough);
  }
}
