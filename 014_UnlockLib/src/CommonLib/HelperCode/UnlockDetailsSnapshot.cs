/*
 * Holds one customer's unlock record: contact details, the unlock code, the activation domain and
 * licence start and expiry dates, plus derived checks for whether the licence is active for a
 * product. Encode turns the snapshot into JSON, then Base64, then an encrypted string keyed by the
 * machine id, and Decode undoes those steps in reverse, so both sides need the same machine id.
 * GenerateDomain builds the per-machine domain string sent when activating, and TryUpdate copies
 * the server's answer back in. Expiry uses two sentinels, DateTime.MaxValue and
 * DEFAULTLICENSEEXPIRY, and IsUsingExpiration treats both as no expiry.
 */
using Newtonsoft.Json;
using System;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Text.RegularExpressions;
using UnlockLib;

namespace CommonLib.HelperCode
{
    public sealed class UnlockDetailsSnapshot : NotifyPropertyChanged
    {
        /// <summary>
        /// Sentinel expiry value and the initial expiry of a new snapshot, or of a deserialised one
        /// whose JSON lacks an expiry; IsUsingExpiration treats it, like DateTime.MaxValue, as not
        /// using expiration.
        /// </summary>
        public static readonly DateTime DEFAULTLICENSEEXPIRY = DateTime.MinValue.AddDays(1);
        private string _name = string.Empty;
        private string _email = string.Empty;

        [Required]
        public string Name
        {
            get => _name;
            // Input is trimmed; null stays null because of the conditional access.
            set => setValue(ref _name, value?.Trim());
        }

        [Required]
        public string Email
        {
            get => _email;
            set => setValue(ref _email, value?.Trim());
        }

        private string _town;

        public string AddressCity
        {
            get => _town;
            set => setValue(ref _town, value);
        }

        private string _state;

        public string AddressState
        {
            get => _state;
            set => setValue(ref _state, value);
        }

        private string _country;

        public string AddressCountry
        {
            get => _country;
            set => setValue(ref _country, value);
        }

        [JsonIgnore]
        public bool IsDealerDemo => UnlockCodeHelper.IsDealerDemoCode(UnlockCode);

        private string _unlockCode = string.Empty;

        [Required]
        public string UnlockCode
        {
            get => _unlockCode;
            // Trimmed like Name; IsDealerDemo is computed from this code, so its name is passed to
            // setValue along with the change.
            set => setValue(ref _unlockCode, value?.Trim(), nameof(IsDealerDemo));
        }

        private string _domain = null;

        public string Domain
        {
            get => _domain;
            set => setValue(ref _domain, value);
        }

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public DateTime LicenseStart
        {
            get => _licenseStart;
            set => setValue(ref _licenseStart, value);
        }

        private DateTime _licenseStart = DateTime.MinValue;

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public DateTime LicenseExpiry
        {
            get => _licenseExpiry;
            // IsAfterExpiry and IsUsingExpiration both read this date, so their names go to
            // setValue as well.
            set => setValue(ref _licenseExpiry, value, nameof(IsAfterExpiry), nameof(IsUsingExpiration));
        }

        private DateTime _licenseExpiry = DEFAULTLICENSEEXPIRY;
        private static readonly short MAXDOMAINLENGTH = 256;

        public string GenerateDomain(string machineID = null)
        {
            // With no argument the cached machine id is used.
            machineID = machineID ?? UnlockCodeHelper.CalculatedMachineId;

            var addressParts = new[] { AddressCity, AddressState }
                .Where(x => !string.IsNullOrWhiteSpace(x)).Select(x => x.Trim());
            var addressString = string.Join(" ", addressParts);
            var parts = new[] { Name, Email, addressString }
                .Where(x => !string.IsNullOrWhiteSpace(x)).Select(x => x.Trim());
            var domain = string.Join("-", parts);
            // Hyphens are stripped from the id before it is appended.
            machineID = "-ID " + machineID.Replace("-", "");
            var full = domain.Substring(0, Math.Min(domain.Length, MAXDOMAINLENGTH - machineID.Length)) + machineID;
            var legalDomain = Regex.Replace(full, "[^@+a-zA-Z0-9.-_/ ]", "_");
            return legalDomain;

        }

        public string Encode()
        {
            return CryptoHelpers.EncryptString(Base64.Encode(JsonConvert.SerializeObject(this)), UnlockCodeHelper.CalculatedMachineId);

        }

        public static UnlockDetailsSnapshot Decode(string encryptedContent)
        {
            try
            {
                // Blank input skips decoding and returns null.
                if (!string.IsNullOrWhiteSpace(encryptedContent))
                {
                    var result = JsonConvert.DeserializeObject<UnlockDetailsSnapshot>(Base64.Decode(CryptoHelpers.StringDecrypt(encryptedContent, UnlockCodeHelper.CalculatedMachineId)));

                    // IsUsingExpiration is false for both sentinels, so this normalises a non-demo
                    // record without a real expiry to MaxValue.
                    if (result.IsDealerDemo == false && result.IsUsingExpiration == false)
                    {
                        //Fixes bug introduced in 1.7.1.2 - When a completely unlimited licence *without a codeword*
                        //  is unlocked from the dealer's site, it generates a json with *no* 
                        //  LicenceExpiry or LicenceStart. That json would then have the defaults set on
                        //  deserialisation. From 1.7.1.7 onwards, we want that *type* of code to generate 
                        //  an unlock that has a fully unlimited licence expiry (max value).
                        result.LicenseExpiry = DateTime.MaxValue;
                    }

                    return result;
                }
            }

            catch (Exception ex)
            {
                // Any exception from decrypting, decoding or parsing is logged and turns into a
                // null result rather than propagating.
                Telemetry.TrackException(ex);
                Telemetry.Error("Failed to decrypt", ("encryptedContent", encryptedContent));
            }
            return null;
        }

        public bool IsActive(SolroraSoftwareNames expectedProduct)
        {
            // Activation is required: a blank Domain makes the snapshot inactive even with a valid
            // code and valid dates.
            var isCorrectProduct = MatchesProduct(expectedProduct) && !string.IsNullOrWhiteSpace(Domain);
            return !IsBeforeStart && !IsAfterExpiry && isCorrectProduct;
        }

        public bool ShowDealerDemoExpirationWarning
        {
            // Shown only for an active dealer demo that has a real expiry date.
            get => IsDealerDemo && IsActive(GlobalProperties.ApplicationName) && IsUsingExpiration;
        }

        public bool ShowLicenceExpirationWarning
        {
            // True for an active non-demo licence within 14 days of expiry; an expiry on day 20
            // triggers it from day 6 onwards.
            get => !IsDealerDemo && IsActive(GlobalProperties.ApplicationName) && (DateTime.UtcNow.AddDays(14) > LicenseExpiry);
        }

        public bool IsBeforeStart => DateTime.UtcNow < LicenseStart;
        /// <summary>
        /// Sentinel expiries never count as expired, even though DEFAULTLICENSEEXPIRY lies in the
        /// past.
        /// </summary>
        public bool IsAfterExpiry => DateTime.UtcNow > LicenseExpiry && IsUsingExpiration;



        public bool IsUsingExpiration => LicenseExpiry != DateTime.MaxValue && LicenseExpiry != DEFAULTLICENSEEXPIRY;

        /// <summary>
        /// Hours are measured from UTC now, days from DateTimeExtensions.QLDNow.
        /// </summary>
        public int HoursUntilLicenceExpiration => (LicenseExpiry - DateTime.UtcNow).TotalHours.RoundDownToNearest(1);
        public double DaysUntilLicenceExpiration => (LicenseExpiry - DateTimeExtensions.QLDNow).TotalDays.RoundDownToNearest(0.5);

        public bool MatchesProduct(SolroraSoftwareNames expectedProduct)
            => UnlockCodeHelper.IsValidCode(UnlockCode, expectedProduct);
        public void SetTelemetry()
        {
            // The fallback text applies only to null names and emails; the fourth argument is true
            // when the licence is not active.
            CommonLib.Telemetry.SetUserInfo(UnlockCodeHelper.CalculatedMachineId,
                Name ?? "Unknown or demo",
                Email ?? "Unknown or demo",
                !IsActive(GlobalProperties.ApplicationName),
                IsDealerDemo,
                LicenseExpiry);
        }
        /// <summary>
        /// Updates unlock based on a given response from the server.
        /// </summary>
        /// <param name="response"></param>
        /// <returns>returns trues if any new data has been set. Otherwise false.</returns>
        public bool TryUpdate(WordpressLicenceAPI.APIResponse response)
        {
            // Each field is compared before it is overwritten so isModified reflects the incoming
            // change; all four setters run whether or not the values differ.
            bool isModified = false;
            isModified |= Domain != response.SentDomain;
            Domain = response.SentDomain;
            isModified |= UnlockCode != response.SentUnlock;
            UnlockCode = response.SentUnlock;
            // A missing start becomes MinValue, so there is no start restriction, and a missing
            // expiry becomes MaxValue, so the licence never expires; a response with neither date
            // yields an always-started, unlimited licence.
            var licenseStart = response.LicenseStart ?? DateTime.MinValue;
            var licenseExpiry = response.LicenseExpiry ?? DateTime.MaxValue;
            isModified |= LicenseStart != licenseStart;
            LicenseStart = licenseStart;
            isModified |= LicenseExpiry != licenseExpiry;
            LicenseExpiry = licenseExpiry;
            return isModified;
        }
    }
}
