/*
 * A Binding whose constructors both set ConverterCulture to CultureInfo.CurrentUICulture, so value
 * converters format and parse with the UI culture.
 */
using System.Globalization;
using System.Windows.Data;

namespace CommonLib.HelperCode
{
    public class CultureAwareBinding : Binding
    {
        public CultureAwareBinding()
        {
            ConverterCulture = CultureInfo.CurrentUICulture;
        }

        public CultureAwareBinding(string path)
            : base(path)
        {
            ConverterCulture = CultureInfo.CurrentUICulture;
        }
    }
}
