using System.Collections;

namespace CommonLib.HelperCode
{
    /// <summary> What a run of constrained-slope strips works on: the selected cells and the slope settings. </summary>
    public class StripParameters
    {
        public BitArray SelectionBitArray { get; set; }
        public double SlopeDirection { get; set; }
        public double StripWidth { get; set; }
        public DirectionalBestFitMethods DirectionalBestFitMethod { get; set; }
        public double SlopeMinimum { get; set; }
        public double SlopeMaximum { get; set; }
        public double SectionLength { get; set; }
        public bool CalculateOnlyCutsForMinMaxSlope { get; set; }
        public bool CalculateStripCrossSlopeFits { get; set; }
        public double CutFillRatio { get; set; }
        public double TargetCutFillRatio { get; set; }
    }
}
