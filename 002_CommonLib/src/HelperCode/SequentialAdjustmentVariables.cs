/*
 * Holds settings for stepping through a series of evenly spaced directions from StartDirection to
 * EndDirection, raising a change notification for each property. A handler subscribed in the
 * constructor recomputes Interval whenever the start, end or count changes. Interval therefore
 * follows those three values except when Count is 1.
 */
using System;
using System.Xml.Serialization;

namespace CommonLib.HelperCode
{
    [Serializable]
    public class SequentialAdjustmentVariables : NotifyPropertyChanged
    {
        public SequentialAdjustmentVariables()
        {
            PropertyChanged += sequentialAdjustmentVariables_PropertyChanged;
        }

        /// <summary>
        /// Interval is the clockwise angle from start to end split into Count - 1 gaps. The
        /// defaults agree with this: 170 over 17 gaps gives the initial Interval of 10.
        /// </summary>
        private void sequentialAdjustmentVariables_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            switch (e.PropertyName)
            {
                case nameof(StartDirection):
                case nameof(EndDirection):
                case nameof(Count):
                    // With one position there are no gaps, so Interval keeps its previous value
                    // instead of dividing by zero. Setting Interval raises another
                    // PropertyChanged, which this switch ignores, so the handler does not loop.
                    if (Count != 1)
                        Interval = AngleCalcs.DifferenceBetweenAnglesInClockwiseDirection(StartDirection, EndDirection) / (Count - 1);
                    break;
            }
        }

        private bool _isEnabled;

        public bool IsEnabled
        {
            get { return _isEnabled; }
            set { this.setValue(ref _isEnabled, value); }
        }

        private double _startDirection;

        public double StartDirection
        {
            get { return _startDirection; }
            set { this.setValue(ref _startDirection, value); }
        }

        private double _endDirection = 170.0;

        public double EndDirection
        {
            get { return _endDirection; }
            set { this.setValue(ref _endDirection, value); }
        }

        private int _count = 18;

        public int Count
        {
            get { return _count; }
            set { this.setValue(ref _count, value); }
        }

        private int _countCurrent;


        public int CountCurrent
        {
            get { return _countCurrent; }
            set { this.setValue(ref _countCurrent, value); }
        }



        private double _interval = 10;

        public double Interval
        {
            get { return _interval; }
            set { this.setValue(ref _interval, value); }
        }
    }
}
