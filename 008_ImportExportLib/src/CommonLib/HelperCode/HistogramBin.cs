/*
 * Holds one histogram bar: its value, colour, covered area, that area as a percent, and text
 * labels for display. Properties written through setValue raise change notifications from the
 * NotifyPropertyChanged base. The plain auto-properties do not notify, and the DoNotNotify
 * attribute stops the PropertyChanged weaver from adding notifications to them. The histogram
 * builders set BinArea first and then derive BinAreaPercent from it.
 */
using System;
using System.Windows.Media;

namespace CommonLib.HelperCode
{
    [Serializable()]
    [PropertyChanged.DoNotNotify]
    public class HistogramBin: NotifyPropertyChanged
    {
        public HistogramBin()
        {
        }

        public HistogramBin(double binValue, Brush binColor, double binArea)
        {
            BinValue = binValue;
            BinColor = binColor;
            BinArea = binArea;
        }

        public double BinValue { get; set; }
        public double BinValueActual { get; set; }
        public string BinTitle { get; set; }
        
        private Brush _binColor;
        public Brush BinColor
        {
            get { return _binColor; }
            set
            {
                setValue(ref _binColor, value, nameof(BinColor));
                // Freezing makes the brush read-only, which lets WPF share it and use it on
                // threads other than the one that created it.
                _binColor.Freeze();
            }
        }

        private double _binArea;
        public double BinArea
        {
            get { return _binArea; }
            set{setValue(ref _binArea, value, nameof(BinArea));}
        }

        private double _binAreaPercent;
        public double BinAreaPercent
        {
            get { return _binAreaPercent; }
            set{setValue(ref _binAreaPercent, value, nameof(BinAreaPercent));}
        }

        private string _binLabel = string.Empty;
        public string BinLabel
        {
            get { return _binLabel; }
            set { setValue(ref _binLabel, value, nameof(BinLabel)); }
        }

        private string _binLabel2 = string.Empty;

        public string BinLabel2
        {
            get => _binLabel2;
            set{setValue(ref _binLabel2, value, nameof(BinLabel2));}
        }
    }
}
