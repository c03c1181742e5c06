using CommonLib.HelperCode;

namespace MapLib
{
    /// <summary>A settable drainline in a json file</summary>
    public class ManualDrains : CommonLib.HelperCode.NotifyPropertyChanged, ICacheable
    {
        public ManualDrains()
        {
            CommonLib.HelperCode.CacheUtil.RestoreFromCache(this);
            this.PropertyChanged += (s, e) =>
            {
                WelveRix.Singleton.CommunicationsHub.RequestRedrawManualDrainCopies();
            };
        }

        /// <summary>Returns a representation of the line.</summary>
        public string ToStringForActivityLog()
        {
            return "";
        }
    }
}
