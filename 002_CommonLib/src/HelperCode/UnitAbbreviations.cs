using System;
using System.Globalization;
using System.Windows.Data;

namespace CommonLib.HelperCode
{
    /// <summary> Converters from a unit setting (LengthTypes) to its abbreviation, e.g. "m". </summary>
    public static class LengthUnits
    {
        public static IValueConverter Short { get; } = new UnitAbbreviationConverter(v => v is LengthTypes t ? Units.LengthUnitAbbreviation(t) : string.Empty);
    }

    /// <summary> Converters from an area setting (AreaTypes) to its abbreviation: Short for areas ("ha"), SmallShort for small areas ("m²"). </summary>
    public static class AreaUnits
    {
        public static IValueConverter Short { get; } = new UnitAbbreviationConverter(v => v is AreaTypes t ? Units.AreaUnitAbbreviation(t) : string.Empty);
        public static IValueConverter SmallShort { get; } = new UnitAbbreviationConverter(v => Units.CurrentSmallAreaUnitAbbreviation());
    }

    /// <summary> Converters from a solid volume setting (SolidVolumeTypes) to its abbreviation, e.g. "m³". </summary>
    public static class VolumeUnits
    {
        public static IValueConverter Short { get; } = new UnitAbbreviationConverter(v => Units.CurrentSolidVolumeUnitAbbreviation());
    }

    internal class UnitAbbreviationConverter : IValueConverter
    {
        private readonly Func<object, string> _abbreviation;

        public UnitAbbreviationConverter(Func<object, string> abbreviation) => _abbreviation = abbreviation;

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture) => _abbreviation(value);

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => throw new NotSupportedException();
    }
}
