/*
 * Models a serializable season with a name and a date range that raises property-change
 * notifications. It defaults to "All Seasons" running from DateTime.MinValue to DateTime.MaxValue.
 * It also relays change notifications from its attached activity period as a change of its own
 * ActivityPeriod property.
 */
using CommonLib.HelperCode;
using System;
using System.Xml.Serialization;

namespace VelroRa.HelperCode.FileComponents
{
	[Serializable]
    public class PctiSeason : NotifyPropertyChanged
    {
        #region Public Properties
        private string _name = "All Seasons";
        public string Name
        {
            get { return _name; }
            set { setValue(ref _name, value); onPropertyChanged(); }
        }

        private DateTime _startDate = DateTime.MinValue;
        public DateTime StartDate
        {
            get { return _startDate; }
            set { setValue(ref _startDate, value); onPropertyChanged(); }
        }

        private DateTime _endDate = DateTime.MaxValue;
        public DateTime EndDate
        {
            get { return _endDate; }
            set { setValue(ref _endDate, value); onPropertyChanged(); }
        }

        private PctiActivityPeriod _activityPeriod;
        public PctiActivityPeriod ActivityPeriod
        {
            get { return _activityPeriod; }
            set
            {
                // Moves the change subscription from the old period to the new one, so only the
                // attached period forwards changes and a replaced one stops doing so. Null on
                // either side is skipped.
                if (_activityPeriod != value)
                {
                    if (_activityPeriod != null)
                    {
                        _activityPeriod.PropertyChanged -= activityPeriod_PropertyChanged;
                    }
                    setValue(ref _activityPeriod, value);

                    if (_activityPeriod != null)
                    {
                        _activityPeriod.PropertyChanged += activityPeriod_PropertyChanged;
                    }
                    onPropertyChanged();
                }
            }
        }


        #endregion

        #region Private Methods
        /// <summary>
        /// Any property change inside the period, whatever its name, is reported as a change of
        /// ActivityPeriod.
        /// </summary>
        private void activityPeriod_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            onPropertyChanged("ActivityPeriod");
        }

        #endregion
    }
}
