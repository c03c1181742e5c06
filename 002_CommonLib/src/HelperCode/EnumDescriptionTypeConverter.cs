using System;
using System.ComponentModel;
using System.Globalization;

namespace CommonLib.HelperCode
{
    /// <summary> Shows an enum's values by their [Description] (see EnumExtensions.Description), e.g. in combo boxes. </summary>
    public class EnumDescriptionTypeConverter : EnumConverter
    {
        public EnumDescriptionTypeConverter(Type type) : base(type)
        {
        }

        public override object ConvertTo(ITypeDescriptorContext context, CultureInfo culture, object value, Type destinationType)
        {
            if (destinationType == typeof(string) && value is Enum enumValue)
                return enumValue.Description();
            return base.ConvertTo(context, culture, value, destinationType);
        }
    }
}
