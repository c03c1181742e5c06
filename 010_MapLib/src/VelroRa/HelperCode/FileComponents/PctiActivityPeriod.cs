using System;
using CommonLib.HelperCode;

namespace VelroRa.HelperCode.FileComponents {
    /// <summary>
    /// Used to organize the time span an activity took place.
    /// </summary>
    [Serializable]
    public class PctiActivityPeriod : NotifyPropertyChanged {
        #region Fields

        DateTime _startDate = DateTime.MinValue;
        DateTime _endDate = DateTime.MaxValue;

        #endregion

        #region Properties

        /// <summary>
        /// The first day of the activity.
        /// </summary>
        public DateTime StartDate {
            get {
                return _startDate;
            }
            set {
                setValue(ref _startDate, value);
            }
        }

        /// <summary>
        /// The last day of the activity.
        /// </summary>
        public DateTime EndDate {
            get {
                return _endDate;
            }
            set {
                setValue(ref _endDate, value);
            }
        }

        #endregion Properties
    }
}
