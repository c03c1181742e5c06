// Stand-in for HelixToolkit.Wpf (not served): a plain 3-D viewport over WPF's own Viewport3D, with
// the camera and the child visuals handed on to it, and a sun light. It adds no mouse camera control
// of its own.
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Media3D;

[assembly: XmlnsDefinition("http://helix-toolkit.org/wpf", "HelixToolkit.Wpf")]

namespace HelixToolkit.Wpf
{
    [ContentProperty(nameof(Children))]
    public class HelixViewport3D : Decorator
    {
        private readonly Viewport3D _viewport = new Viewport3D();

        public HelixViewport3D()
        {
            // a logical child, so bindings in the camera find names in the XAML around the viewport
            Child = _viewport;
        }

        public ProjectionCamera Camera
        {
            get => (ProjectionCamera)_viewport.Camera;
            set => _viewport.Camera = value;
        }

        public Visual3DCollection Children => _viewport.Children;
    }

    /// <summary>White light falling from above and to the side, plus a little ambient light.</summary>
    public class SunLight : ModelVisual3D
    {
        public SunLight()
        {
            var lights = new Model3DGroup();
            lights.Children.Add(new AmbientLight(Color.FromRgb(0x40, 0x40, 0x40)));
            lights.Children.Add(new DirectionalLight(Colors.White, new Vector3D(-1, -1, -2)));
            Content = lights;
        }
    }
}
