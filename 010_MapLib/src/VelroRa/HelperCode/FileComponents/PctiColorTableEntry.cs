using System;
using CommonLib.HelperCode;

namespace VelroRa.HelperCode.FileComponents {
    /// <summary>
    /// Holds the attributes for rendering a single color bin.
    /// </summary>
    [Serializable]
    public class PctiColorTableEntry : NotifyPropertyChanged {
        public double _minimumValue = double.MinValue;
        public double _maximumValue = double.MaxValue;
        public int _redIntensity;
        public int _greenIntensity;
        public int _blueIntensity;
        public int _opacity;

        /// <summary>
        /// Lowest data value of this bin.
        /// </summary>
        public double MinimumValue { get => _minimumValue; set => setValue(ref _minimumValue, value); }

        /// <summary>
        /// Highest data value of this bin.
        /// </summary>
        public double MaximumValue { get => _maximumValue; set => setValue(ref _maximumValue, value); }

        /// <summary>
        /// Red intensity of this bin.
        /// </summary>
        public int RedIntensity { get => _redIntensity; set => setValue(ref _redIntensity, value); }

        /// <summary>
        /// Green intensity of this bin.
        /// </summary>
        public int GreenIntensity { get => _greenIntensity; set => setValue(ref _greenIntensity, value); }

        /// <summary>
        /// Blue intensity of this bin.
        /// </summary>
        public int BlueIntensity { get => _blueIntensity; set => setValue(ref _blueIntensity, value); }

        /// <summary>
        /// Opacity of this bin.
        /// </summary>
        public int Opacity { get => _opacity; set => setValue(ref _opacity, value); }
    }
}
