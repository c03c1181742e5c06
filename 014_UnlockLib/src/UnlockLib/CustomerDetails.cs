/*
 * Obsolete change-notifying holder of a customer's name, city, state and email, still used by
 * InvoiceRecord; FromShapshot copies the matching fields out of an UnlockDetailsSnapshot.
 */
using CommonLib;
using CommonLib.HelperCode;
using System;
using System.Web;

namespace UnlockLib
{
    [Obsolete("Use UnlockDetailsSnapshot instead.")]
    public class CustomerDetails : CommonLib.HelperCode.NotifyPropertyChanged
    {

        public string Name { get => _name; set => setValue(ref _name, value); }
        public string City { get => _city; set => setValue(ref _city, value); }
        public string State { get => _state; set => setValue(ref _state, value); }
        public string Email { get => _email; set => setValue(ref _email, value); }

        private string _name = string.Empty;
        private string _city = string.Empty;
        private string _state = string.Empty;
        private string _email = string.Empty;

        /// <summary>
        /// Copies values unchanged, mapping AddressCity and AddressState to City and State;
        /// AddressCountry, the unlock code and the licence data are not carried over.
        /// </summary>
        public static CustomerDetails FromShapshot(UnlockDetailsSnapshot snapshot)
        {
            return new CustomerDetails
            {
                Name = snapshot.Name,
                City = snapshot.AddressCity,
                State = snapshot.AddressState,
                Email = snapshot.Email
            };
        }
    }
}
