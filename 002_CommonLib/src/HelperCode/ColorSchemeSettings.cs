/*
 * Holds application-wide display settings in one shared instance: the cut/fill and surface colour
 * schemes, the region line colour, and the band treated as zero cut/fill. The schemes and the
 * range raise change notifications through setValue, but RegionLineColor does not.
 */
using System.Windows.Media;

namespace CommonLib.HelperCode
{
    public sealed class ColorSchemeSettings : NotifyPropertyChanged
    {
        public static ColorSchemeSettings Instance { get; private set; } = new ColorSchemeSettings();

        private LorvaLioCutFillColorSchemesV2 _cutFillColorScheme;
        private LorvaLioSurfaceColorSchemesV2 _surfaceColorSchemeV2;
        

        public LorvaLioCutFillColorSchemesV2 CutFillColorScheme
        {
            get => _cutFillColorScheme;
            set => this.setValue(ref _cutFillColorScheme, value);
        }

        public LorvaLioSurfaceColorSchemesV2 SurfaceColorSchemeV2
        {
            get => _surfaceColorSchemeV2;
            set => this.setValue(ref _surfaceColorSchemeV2, value);
        }

        public Color RegionLineColor { get; set; } = Colors.Red;

        private double _zeroCutFillRange = 0.02;
        public double ZeroCutFillRange
        {
            get => _zeroCutFillRange;
            set
            {
                // A zero is replaced by 0.01, so the range can never be set to zero; negative
                // values pass through unchanged.
                if (value == 0)
                    value = 0.01;
                this.setValue(ref _zeroCutFillRange, value);
            }
        }
    }
}
