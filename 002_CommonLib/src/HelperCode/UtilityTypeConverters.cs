/*
 * Holds WPF binding converters and a web client. ItemToIndex numbers an item by its position in an
 * items control. ConvertDecimalDegreesTo exposes one part of a decimal-degree angle, such as
 * degrees, minutes or seconds, and rebuilds the whole angle when that part is edited. Enumerabl
 * trims or de-duplicates a bound sequence. CookieAwareWebClient keeps one cookie container across
 * its requests and records the cookies of the latest response.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using CommonLib.Models;
using System.Linq;
using System.Web;
using System.Net;
using Microsoft.ApplicationInsights.DataContracts;
using Newtonsoft.Json;
using Telemetry = CommonLib.Telemetry;

namespace CommonLib.HelperCode
{
    /// <summary>
    /// Multi value converter that returns the index of an item (first value)
    /// in an items control (second value) as a string, counting from the given start index
    /// </summary>
    public class ItemToIndex : IMultiValueConverter
    {
        /// <summary>
        /// Added to the zero-based IndexOf result, so a value of 1 numbers items from 1.
        /// </summary>
        private readonly int _indexZero;
        public ItemToIndex(int indexZero = 1) => _indexZero = indexZero;

        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            object item = values[0];
            var itemsControl = values[1] as ItemsControl;
            // Returning UnsetValue lets the binding fall back until the control value is
            // available.
            if (itemsControl == null)
                return DependencyProperty.UnsetValue;
            // IndexOf returns -1 for an item that is not in Items, so a missing item shows "0"
            // with OneIndexed and "-1" with ZeroIndexed.
            var index = itemsControl.Items.IndexOf(item) + _indexZero;
            return index.ToString();
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture) =>
            throw new NotSupportedException();
        /// <summary>
        /// Shared instances for XAML; the public constructor accepts any other starting number.
        /// </summary>
        public static ItemToIndex ZeroIndexed { get; } = new ItemToIndex(0);
        public static ItemToIndex OneIndexed { get; } = new ItemToIndex(1);
    }
    public class ConvertDecimalDegreesTo : IValueConverter
    {
        /// <summary>
        /// This nested enum named Type hides System.Type inside the class, which is why the
        /// converter signatures write System.Type in full.
        /// </summary>
        public enum Type
        {
            [System.ComponentModel.Description("Decimal Degrees (DD.dddd)")]
            DecimalDegrees,
            [System.ComponentModel.Description("")]
            TopConDegrees,
            [System.ComponentModel.Description("")]
            TopConMinutes,
            [System.ComponentModel.Description("")]
            TopConSeconds,
            [System.ComponentModel.Description("Degrees Decimal Minutes (DD MM.mmmm)")]
            DM_Degrees,
            [System.ComponentModel.Description("")]
            DM_Minutes,
            [System.ComponentModel.Description("Degrees Minutes Seconds (DD MM SS.ssss)")]
            DMS_Degrees,
            [System.ComponentModel.Description("")]
            DMS_Minutes,
            [System.ComponentModel.Description("")]
            DMS_Seconds
        }

        private readonly Type _type;

        /// <summary>
        /// Instances exist only for these six parts. The remaining enum values have no case in
        /// convert and would reach its NotSupportedException.
        /// </summary>
        public static ConvertDecimalDegreesTo TopconDegrees { get; } = new ConvertDecimalDegreesTo(Type.TopConDegrees);
        public static ConvertDecimalDegreesTo DM_Degrees { get; } = new ConvertDecimalDegreesTo(Type.DM_Degrees);
        public static ConvertDecimalDegreesTo DM_Minutes { get; } = new ConvertDecimalDegreesTo(Type.DM_Minutes);
        public static ConvertDecimalDegreesTo DMS_Degrees { get; } = new ConvertDecimalDegreesTo(Type.DMS_Degrees);
        public static ConvertDecimalDegreesTo DMS_Minutes { get; } = new ConvertDecimalDegreesTo(Type.DMS_Minutes);
        public static ConvertDecimalDegreesTo DMS_Seconds { get; } = new ConvertDecimalDegreesTo(Type.DMS_Seconds);

        private ConvertDecimalDegreesTo(Type type)
        {
            _type = type;
        }

        public object Convert(object value, System.Type targetType, object parameter, CultureInfo culture)
        {
            // Null and UnsetValue pass through untouched, and any other value that is not a double
            // throws, so bind only double sources.
            if ((value == null)
                || (value == DependencyProperty.UnsetValue))
                return value;

            double dd;
            if (value is double)
                dd = (double)value;
            else
                throw new ArgumentException("Value was not a double");

            return convert(dd);
        }

        private double convert(double dd)
        {
            // Each instance extracts one part, and the whole decomposition is recomputed on every
            // call.
            switch (_type)
            {
                case Type.TopConDegrees:
                    return UnitConversions.DD2TopconDMS((DecimalDegrees)dd).Formatted;
                case Type.DM_Degrees:
                    return UnitConversions.DD2DM(dd).Degrees;
                case Type.DM_Minutes:
                    return UnitConversions.DD2DM(dd).Minutes;
                case Type.DMS_Degrees:
                    return UnitConversions.DD2DMS((DecimalDegrees)dd).Degrees;
                case Type.DMS_Minutes:
                    return UnitConversions.DD2DMS((DecimalDegrees)dd).Minutes;
                case Type.DMS_Seconds:
                    return UnitConversions.DD2DMS((DecimalDegrees)dd).Seconds;
                default:
                    throw new NotSupportedException();
            }
        }

        public object ConvertBack(object value, System.Type targetType, object parameter, CultureInfo culture)
        {
            // The parameter must carry the current angle in decimal degrees, because editing one
            // part needs the others. When there is no new value, the old angle is handed back.
            if ((value == null)
                || (value == DependencyProperty.UnsetValue))
                return parameter;

            // getDouble converts both objects; a missing result on either side throws
            // ArgumentNullException.
            var dd = parameter.getDouble(null);
            var newVal = value.getDouble(null);

            if (!dd.HasValue)
                throw new ArgumentNullException("dd");

            if (!newVal.HasValue)
                throw new ArgumentNullException("newVal");

            var result = convertBack(dd, newVal);

            return result.SetReturnType(targetType);
        }

        /// <summary>
        /// Rebuilds the angle by decomposing the current value, replacing one part and parsing the
        /// composed text back into decimal degrees.
        /// </summary>
        private double convertBack(double? dd, double? newVal)
        {
            switch (_type)
            {
                case Type.TopConDegrees:
                    // The Topcon case ignores dd and converts the new value on its own.
                    return (double)UnitConversions.TopconDMS2DD((TopconDegreesMinutesSeconds)newVal.Value);
                case Type.DM_Degrees:
                    var dm = UnitConversions.DD2DM(dd.Value);
                    // Degrees are cut to an integer, e.g. 12.7 becomes 12; DM minutes below keep
                    // their fraction.
                    dm.Degrees = (int)newVal.Value;
                    return (double)UnitConversions.DM2DD(dm.ToString(CultureInfo.InvariantCulture));
                case Type.DM_Minutes:
                    dm = UnitConversions.DD2DM(dd.Value);
                    dm.Minutes = newVal.Value;
                    return (double)UnitConversions.DM2DD(dm.ToString(CultureInfo.InvariantCulture));

                case Type.DMS_Degrees:
                    var dms = UnitConversions.DD2DMS((DecimalDegrees)dd.Value);
                    dms.Degrees = (int)newVal.Value;
                    return (double)UnitConversions.DMS2DD((string)dms);
                case Type.DMS_Minutes:
                    dms = UnitConversions.DD2DMS((DecimalDegrees)dd.Value);
                    // DMS minutes are truncated like the degrees; only the seconds keep a
                    // fraction.
                    dms.Minutes = (int)newVal.Value;
                    return (double)UnitConversions.DMS2DD((string)dms);
                case Type.DMS_Seconds:
                    dms = UnitConversions.DD2DMS((DecimalDegrees)dd.Value);
                    dms.Seconds = newVal.Value;
                    return (double)UnitConversions.DMS2DD((string)dms);

                default:
                    throw new NotSupportedException();
            }
        }
    }
    /// <summary>
    /// Enumerable converter to covert enums into enumerable, provides a take x number
    /// taking the count from the enumerable if x is higher. typically used for loops
    /// </summary>
    public class Enumerabl : IValueConverter
    {
        /// <summary>
        /// Provides a take feature method with value
        /// </summary>
        public static Enumerabl Take { get; } = new Enumerabl();

        /// <summary>
        /// Provides a take and distinct feature method with value
        /// </summary>
        public static Enumerabl DistintAndTake { get; } = new Enumerabl();

        private Enumerabl() { }

        /// <summary>
        /// Convert is the most basic function of the Converter class. 
        /// It receives a value, and returns a converted value. 
        /// It has options for the target type, a conversion parameter, and the culture in which the conversion is run. 
        /// </summary>
        /// <param name="value"></param>
        /// <param name="targetType"></param>
        /// <param name="parameter"></param>
        /// <param name="culture"></param>
        /// <returns></returns>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // The cast to object accepts any non-generic sequence; a value that is not a sequence
            // gives null.
            var enumerable = value.getEnumerable()?.Cast<object>();
            if (enumerable == null)
            {
                return null;
            }

            // Both instances share this class, so the behaviour is chosen by comparing this with
            // the static DistintAndTake instance.
            if (this == DistintAndTake)
            {
                // Distinct compares the items with their default equality.
                enumerable = enumerable.Distinct();
            }

            var takeCount = parameter.getInt();
            if(takeCount.HasValue)
            {
                // With an integer parameter the first n items are returned, or fewer if the
                // sequence is shorter. The result is a lazy LINQ query that runs again each time
                // it is enumerated.
                return enumerable.Take(takeCount.GetValueOrDefault());
            }

            // Without a count, Take hands back the original value untouched, while DistintAndTake
            // returns the de-duplicated query.
            return this == DistintAndTake ? enumerable : value;
        }

        /// <summary>
        /// ConvertBack is the less commonly used counterpart. 
        /// It is not supported by this converter.
        /// </summary>
        /// <param name="value"></param>
        /// <param name="targetType"></param>
        /// <param name="parameter"></param>
        /// <param name="culture"></param>
        /// <returns></returns>
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }

    }
    public class CookieAwareWebClient : WebClient
    {
        /// <summary>
        /// The same container is attached to every HTTP request of this client, so the cookies it
        /// holds are sent on later requests and HttpWebRequest adds response cookies to it.
        /// </summary>
        public CookieContainer CookiesRequest = new CookieContainer();
        /// <summary>
        /// Each response overwrites this, so it holds only the cookies of the most recent one.
        /// </summary>
        public CookieCollection CookiesResponse;

        protected override WebRequest GetWebRequest(Uri address)
        {
            var request = base.GetWebRequest(address);
            if (request is HttpWebRequest)
            {
                (request as HttpWebRequest).CookieContainer = CookiesRequest;
            }
            return request;
        }

        protected override WebResponse GetWebResponse(WebRequest request)
        {
            // The cast expects an HTTP response; any other response type makes it throw
            // InvalidCastException.
            var response = (HttpWebResponse)base.GetWebResponse(request);
            CookiesResponse = response.Cookies;
            return response;
        }

        protected override WebResponse GetWebResponse(WebRequest request, IAsyncResult result)
        {
            // The asynchronous path records the cookies the same way as the synchronous one.
            var response = (HttpWebResponse)base.GetWebResponse(request, result);
            CookiesResponse = response.Cookies;
            return response;
        }
    }
}
