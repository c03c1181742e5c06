/*
 * Change-notifying record linking a customer's details to an unlock code and to who claimed it and
 * on which computer.
 */
using CommonLib;
using CommonLib.HelperCode;
using Newtonsoft.Json;
using UnlockLib.HelperCode;


namespace UnlockLib
{
    public class InvoiceRecord : CommonLib.HelperCode.NotifyPropertyChanged
    {
        /// <summary>
        /// Starts with an empty CustomerDetails so the property is not null on a new record; every
        /// setter goes through setValue.
        /// </summary>
        private CustomerDetails _customerDetails = new CustomerDetails();
        private string _unlockCode = string.Empty;
        private string _claimedBy;
        private string _claimedByComputerName;

        public CustomerDetails CustomerDetails { get => _customerDetails; set => setValue(ref _customerDetails, value); }
        public string UnlockCode { get => _unlockCode; set => setValue(ref _unlockCode, value); }
        public string ClaimedBy { get => _claimedBy; set => setValue(ref _claimedBy, value); }
        public string ClaimedByComputerName { get => _claimedByComputerName; set => setValue(ref _claimedByComputerName, value); }
    }
}
