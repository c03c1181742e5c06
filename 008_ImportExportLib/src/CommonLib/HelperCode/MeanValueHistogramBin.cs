/*
 * Collects the Y values that fall into one X bin and keeps them as running totals in a
 * DataStatistics object, so the bin can be drawn as a mean with a band of one standard deviation.
 * The histogram builders create one instance per bin and call AddValue for each point placed in
 * it. They also set the display fields, such as BinValue and BinValueActual.
 */
using System;
using System.Runtime.CompilerServices;
using System.Windows.Media;

namespace CommonLib.HelperCode
{
    [PropertyChanged.DoNotNotify]
    public class MeanValueHistogramBin: NotifyPropertyChanged
    {
        public MeanValueHistogramBin()
        {
            Stats = new DataStatistics();
            BinValueActualPair = false;
        }

        public void AddValue(double value)
        {
            // The first value sets both bounds, and later values widen only the side they exceed.
            // For the values 3, 7 and 5 this gives min 3, max 7, Count 3, Sum 15 and SumOfSquares
            // 83.
            if (Stats.Count == 0)
            {
                Stats.Maximum = value;
                Stats.Minimum = value;
            }
            else if (value > Stats.Maximum)
                Stats.Maximum = value;
            else if (value < Stats.Minimum)
                Stats.Minimum = value;

            Stats.Count++;
            Stats.Sum += value;
            Stats.SumOfSquares += Math.Pow(value, 2.0);
        }

        public DataStatistics Stats { get; set; }
        public double MeanPlus1Sd
        {
            get{return Stats.Mean + Stats.StandardDeviation;}
        }

        public double MeanMinus1Sd
        {
            get{return Stats.Mean - Stats.StandardDeviation;}
        }

        private string _binLabel = string.Empty;
        public string BinLabel
        {
            get { return _binLabel; }
            set{setValue(ref _binLabel, value, nameof(BinLabel));}
        }

        private string _binLabel2 = string.Empty;

        public string BinLabel2
        {
            get => _binLabel2;
            set{setValue(ref _binLabel2, value, nameof(BinLabel2));}
        }

        public double BinValue { get; set; }
        public double BinValueActual { get; set; }
        public double BinValueActual1 { get; set; }
        public double BinValueActual2 { get; set; }
        public bool BinValueActualPair { get; set; }
        public Brush BinColor { get; set; }
        public double TrueArea { get; set; }
        public double PixelWidthInMeters { get; set; }
    }
}
