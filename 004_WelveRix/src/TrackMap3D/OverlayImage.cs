/*
 * A georeferenced picture laid over the map (satellite imagery, a loaded image, a computed
 * depressions or watershed picture), with how opaque it is drawn (Transparency, 0 to 100) and a
 * flag that asks the map to draw it again.
 */
using CommonLib.HelperCode;
using GeoImageLib.GeoImages;

namespace TrackMap3D
{
    public class OverlayImage : NotifyPropertyChanged
    {
        private string _path;
        private AnnotationTypes _annotationType;
        private GeoImage _image;
        private double _transparency = 100;
        private bool _forceRedraw;

        public string Path { get => _path; set => setValue(ref _path, value); }

        public AnnotationTypes AnnotationType { get => _annotationType; set => setValue(ref _annotationType, value); }

        public GeoImage Image { get => _image; set => setValue(ref _image, value); }

        /// <summary>Opacity in percent: 0 hides the image, 100 draws it solid.</summary>
        public double Transparency { get => _transparency; set => setValue(ref _transparency, value); }

        public bool ForceRedraw { get => _forceRedraw; set => setValue(ref _forceRedraw, value); }
    }
}
