/*
 * Converts lengths, areas, volumes and velocities between base units (meters, square meters, cubic
 * meters, meters per second) and the units chosen in MeasurementSettings, and formats values with
 * matching abbreviations. Many Chosen methods read MeasurementSettings.Instance on each call and
 * delegate to a pair of explicit-unit methods whose factors are inverses, such as Meters2 with
 * AnyLengthUnits2Meters, or SquareMeters2 with AnyAreaUnits2SquareMeters. A value converted out
 * and back therefore returns to its base figure, up to floating-point error. A separate group
 * handles InteropLengthUnits through a table of meters-per-unit scales and throws on any unit it
 * does not list.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using CommonLib.Properties;

namespace CommonLib.HelperCode
{
   /// <summary>
   /// Provides unit conversion helpers and other units.
   /// </summary>
   public static class Units
   {

      #region area / length / volume conversion
      /// <summary>
      /// SquareMeters2 multiplies by these area factors and AnyAreaUnits2SquareMeters divides by
      /// the same ones, so 10000 m² becomes 1 ha and 1 ha becomes 10000 m² again.
      /// </summary>
      public const Double SQUARE_METERS_TO_HECTARES_MULTIPLIER = 0.0001;
      public const Double SQUARE_METERS_TO_ACRES_MULTIPLIER = 0.000247104;
      public const Double SQUARE_METERS_TO_SQUARE_FEET_MULTIPLIER = 10.76391041670972;
      /// <summary>
      /// Length and velocity conversions here use this factor in both directions: meters to feet
      /// divides by it and feet to meters multiplies, so 1.5 m becomes about 4.92 ft.
      /// </summary>
      public const Double FEET_TO_METERS_MULTIPLIER = 0.3048;
      public const Double METERS_TO_FEET_MULTIPLIER = 3.2808399;

      /// <summary>
      /// Returns a string abbreviation of the current length unit in the MeasurementSettings.
      /// </summary>
      /// <returns></returns>
      public static String CurrentLengthUnitAbbreviation()
      {
         // Reads the setting at call time, so the abbreviation follows any later change to the
         // chosen length unit.
         return LengthUnitAbbreviation(MeasurementSettings.Instance.LengthType);
      }

      /// <summary>
      /// Returns a string abbreviation for the passed-in length type.
      /// </summary>
      public static String LengthUnitAbbreviation(LengthTypes lengthType)
      {
         switch (lengthType)
         {
            case LengthTypes.Meters:
               return "m";
            case LengthTypes.Feet:
               return "ft";
            case LengthTypes.Inches:
               return "in";
            case LengthTypes.Millimeters:
               return "mm";
            case LengthTypes.Centimeters:
               return "cm";
            default:
               // An unlisted length type yields an empty string, so formatted values then carry no
               // unit suffix.
               return String.Empty;
         }
      }

      /// <summary>
      /// Returns a string abbreviation of the current area unit in the MeasurementSettings.
      /// </summary>
      /// <returns></returns>
      public static String CurrentAreaUnitAbbreviation()
      {
         return AreaUnitAbbreviation(MeasurementSettings.Instance.AreaType);
      }

      /// <summary>
      /// Returns a string abbreviation for the passed-in area type.
      /// </summary>
      public static String AreaUnitAbbreviation(AreaTypes areaType)
      {
         switch (areaType)
         {
            case AreaTypes.Hectares:
               return "ha";
            case AreaTypes.Acres:
               return "ac";
            default:
               return String.Empty;
         }
      }

      /// <summary>
      /// Returns a string abbreviation of the current small area unit in the MeasurementSettings.
      /// </summary>
      /// <returns></returns>
      public static String CurrentSmallAreaUnitAbbreviation()
      {
         // Pairs with the small flag of SquareMeters2: a hectare setting shows small areas in m²
         // and an acre setting in ft².
         switch (MeasurementSettings.Instance.AreaType)
         {
            case AreaTypes.Hectares:
               return "m²";
            case AreaTypes.Acres:
               return "ft²";
            default:
               return String.Empty;
         }
      }

      /// <summary>
      /// Returns a string abbreviation of the current solid measurement volume unit in the MeasurementSettings.
      /// </summary>
      /// <returns></returns>
      public static String CurrentSolidVolumeUnitAbbreviation()
      {
         // Starts empty, so any volume type not listed below returns an empty abbreviation instead
         // of failing.
         string retValue = String.Empty;
         switch (MeasurementSettings.Instance.SolidVolumeType)
         {
            case SolidVolumeTypes.CubicMeters:
               retValue = "m³";
               break;
            case SolidVolumeTypes.CubicFeet:
               retValue = "ft³";
               break;
            case SolidVolumeTypes.CubicYards:
               retValue = "yd³";
               break;
         }
         return retValue;
      }

      /// <summary>
      /// Sorts the chosen length unit into metric or imperial.
      /// </summary>
      public static bool CurrentLengthUnitIsMetric()
      {
         switch (MeasurementSettings.Instance.LengthType)
         {
            case LengthTypes.Millimeters:
            case LengthTypes.Centimeters:
            case LengthTypes.Meters:
               return true;

            case LengthTypes.Inches:
            case LengthTypes.Feet:
               return false;

            default:
               // An unlisted length type is an error here, whereas the abbreviation and conversion
               // methods fall back silently for the same input.
               throw new DataException("Unknown unit type: " + MeasurementSettings.Instance.LengthType);
         }
      }

      /// <summary>
      /// Formats the passed-in length in string terms with the unit abbreviation in MeasurementSettings appended to the end.
      /// </summary>
      public static String FormatAsChosenLengthUnits(this double meters, string stringFormat = "F2", NumberFormatInfo numberFormat = null)
      {
         // Converts first, then formats with the given pattern and provider (a null provider means
         // the current culture), then appends the abbreviation with no space, so 1.5 m with Feet
         // chosen and F2 gives 4.92ft.
         return Meters2ChosenLengthUnits(meters).ToString(stringFormat, numberFormat) + Units.CurrentLengthUnitAbbreviation();
      }

      /// <summary>
      /// Formats the passed-in volume in string terms with the unit abbreviation in MeasurementSettings appended to the end.
      /// </summary>
      public static String FormatAsChosenVolumeUnits(this double cubicMeters, string stringFormat = "F2", NumberFormatInfo numberFormat = null)
      {
         return CubicMeters2ChosenVolumeUnits(cubicMeters).ToString(stringFormat, numberFormat) + Units.CurrentSolidVolumeUnitAbbreviation();
      }

      /// <summary>
      /// Formats the passed-in irrigation volume in string terms with the unit abbreviation in MeasurementSettings appended to the end.
      /// </summary>
      public static String FormatAsChosenIrrigationUnits(double cubicMeters, string stringFormat = "F2", NumberFormatInfo numberFormat = null)
      {
         // Irrigation volume is a liquid volume with its own setting, separate from the solid
         // volume used by FormatAsChosenVolumeUnits, and unlike the length and volume versions
         // this is not an extension method.
         return CubicMeters2ChosenIrrigationVolumeUnits(cubicMeters).ToString(stringFormat, numberFormat) + Units.CurrentIrrigationVolumeUnitAbbreviation();
      }

      /// <summary>
      /// Formats the passed-in water depth in string terms with the unit abbreviation in MeasurementSettings appended to the end.
      /// </summary>
      public static String FormatAsChosenWaterDepthUnits(double meters, string stringFormat = "N2", NumberFormatInfo numberFormat = null)
      {
         // Defaults to N2 rather than F2, so large depths get group separators, as in 1,234.57
         // under a culture that uses commas.
         return Meters2ChosenWaterDepthUnits(meters).ToString(stringFormat, numberFormat) + Units.CurrentWaterDepthUnitAbbreviation();
      }

      /// <summary>
      /// Formats the passed-in area in string terms with the unit abbreviation in MeasurementSettings appended to the end.
      /// </summary>
      public static String FormatAsChosenAreaUnits(double squareMeters, String stringFormat = "F2", NumberFormatInfo numberFormat = null)
      {
         return SquareMeters2ChosenAreaUnits(squareMeters).ToString(stringFormat, numberFormat) + Units.CurrentAreaUnitAbbreviation();
      }

      /// <summary>
      /// Formats the passed-in velocity in string terms with the unit abbreviation in MeasurementSettings appended to the end.
      /// </summary>
      public static String FormatAsChosenVelocityUnits(double metersPerSecond, String stringFormat = "F2", NumberFormatInfo numberFormat = null)
      {
         // Converts from meters per second to the chosen velocity unit before formatting, and
         // appends an empty suffix for an unlisted velocity type.
         return MetersPerSecond2ChosenVelocityUnits(metersPerSecond).ToString(stringFormat, numberFormat) + CurrentVelocityUnitAbbreviation();
      }

      /// <summary>
      /// Returns a string abbreviation of the current water depth unit in the MeasurementSettings.
      /// </summary>
      /// <returns></returns>
      public static String CurrentWaterDepthUnitAbbreviation()
      {
         // Water depth reuses the LengthTypes abbreviations but is keyed by its own setting.
         return LengthUnitAbbreviation(MeasurementSettings.Instance.WaterDepthType);
      }

      /// <summary>
      /// Returns a string abbreviation of the current irrigation measurement volume unit in the MeasurementSettings.
      /// </summary>
      /// <returns></returns>
      public static String CurrentIrrigationVolumeUnitAbbreviation()
      {
         string retValue = String.Empty;
         switch (MeasurementSettings.Instance.IrrigationVolumeType)
         {
            case LiquidVolumeTypes.MegaLiters:
               retValue = "Ml";
               break;
            case LiquidVolumeTypes.Liters:
               retValue = "l";
               break;
            case LiquidVolumeTypes.USGallons:
               retValue = "ga";
               break;
            case LiquidVolumeTypes.AcreFeet:
               retValue = "AF";
               break;
         }
         return retValue;
      }

      /// <summary>
      /// Returns a string representation of the current irrigation measurement volume unit in the MeasurementSettings.
      /// </summary>
      /// <returns></returns>
      public static String CurrentIrrigationVolumeUnitName()
      {
         return MeasurementSettings.Instance.IrrigationVolumeType.Description();
      }

      /// <summary>
      /// Returns a string abbreviation of the current velocity measurement unit in the MeasurementSettings.
      /// </summary>
      /// <returns></returns>
      public static String CurrentVelocityUnitAbbreviation()
      {
         switch (MeasurementSettings.Instance.VelocityUnitType)
         {
            case VelocityUnitTypes.MetersPerSecond:
               return "m/s";
            case VelocityUnitTypes.FeetPerSecond:
               return "ft/s";
            case VelocityUnitTypes.MetersPerMinute:
               return "m/min";
            case VelocityUnitTypes.FeetPerMinute:
               return "ft/min";
            case VelocityUnitTypes.MetersPerHour:
               return "m/hr";
            case VelocityUnitTypes.KilometersPerHour:
               return "km/hr";
            case VelocityUnitTypes.MilesPerHour:
               return "mph";
            default:
               return String.Empty;
         }
      }

      /// <summary>
      /// Extension form over the length setting, so 2.0.Meters2ChosenLengthUnits() with Centimeters
      /// chosen gives 200.
      /// </summary>
      public static double Meters2ChosenLengthUnits(this double value)
      {
         return Meters2(MeasurementSettings.Instance.LengthType, value);
      }

      /// <summary>
      /// Converts the passed-in length in Meters to the named Length Type.
      /// </summary>
      /// <param name="lengthType"></param>
      /// <param name="valueMeters"></param>
      /// <returns></returns>
      public static double Meters2(LengthTypes lengthType, double valueMeters)
      {
         // An unlisted type returns the value unchanged, as if it were meters;
         // AnyLengthUnits2Meters mirrors each case with the inverse factor, so a round trip
         // returns the input.
         switch (lengthType)
         {
            case LengthTypes.Meters:
               return valueMeters;
            case LengthTypes.Feet:
               return valueMeters / FEET_TO_METERS_MULTIPLIER;
            case LengthTypes.Inches:
               // Inches use their own factor rather than FEET_TO_METERS_MULTIPLIER, and
               // AnyLengthUnits2Meters divides by the same figure.
               return valueMeters * 39.3700787;
            case LengthTypes.Centimeters:
               return valueMeters * 100;
            case LengthTypes.Millimeters:
               return valueMeters * 1000;
            default:
               return valueMeters;
         }
      }

      public static double AnyLengthUnits2Meters(LengthTypes lengthType, double value)
      {
         switch (lengthType)
         {
            case LengthTypes.Meters:
               return value;
            case LengthTypes.Feet:
               return value * FEET_TO_METERS_MULTIPLIER;
            case LengthTypes.Inches:
               return value / 39.3700787;
            case LengthTypes.Centimeters:
               return value / 100;
            case LengthTypes.Millimeters:
               return value / 1000;
            default:
               return value;
         }

      }


      public static double GetNicelyRoundedLengthUnits(double sourceInMeters, LengthTypes? looksNiceIn = null)
      {
         double retValue;
         // An explicit unit overrides the setting; null falls back to
         // MeasurementSettings.Instance.
         LengthTypes types = looksNiceIn ?? MeasurementSettings.Instance.LengthType;
         // Rounding happens in the display unit, and the rounded figure is turned back into
         // meters. The result is therefore in meters, but its display-unit form is the figure
         // GetNicelyRounded returned, up to floating-point error.
         retValue = Meters2(types, sourceInMeters);
         retValue = retValue.GetNicelyRounded();
         return AnyLengthUnits2Meters(types, retValue);
      }

      public static double GetNicelyRoundedVolumeUnits(double sourceInMeters, SolidVolumeTypes? looksNiceIn = null)
      {
         double retValue;
         SolidVolumeTypes types = looksNiceIn ?? MeasurementSettings.Instance.SolidVolumeType;
         // Follows the same convert, round and convert-back order as the length version, with
         // cubic meters as the base unit.
         retValue = CubicMeters2(types, sourceInMeters);
         retValue = retValue.GetNicelyRounded();
         return AnyVolumeUnits2CubicMeters(types, retValue);
      }

      public static double GetNicelyRoundedAreaUnits(double sourceInMeters, AreaTypes? looksNiceIn = null)
      {
         double retValue;
         AreaTypes types = looksNiceIn ?? MeasurementSettings.Instance.AreaType;
         // Passes false for the small flag in both directions, so rounding happens in hectares or
         // acres.
         retValue = SquareMeters2(types, sourceInMeters, false);
         retValue = retValue.GetNicelyRounded();
         return AnyAreaUnits2SquareMeters(types, retValue, false);
      }

      public static double GetNicelyRoundedSmallAreaUnits(double sourceInMeters, AreaTypes? looksNiceIn = null)
      {
         double retValue;
         AreaTypes types = looksNiceIn ?? MeasurementSettings.Instance.AreaType;
         // Passes true in both directions, so hectare settings round in m² and acre settings round
         // in ft².
         retValue = SquareMeters2(types, sourceInMeters, true);
         retValue = retValue.GetNicelyRounded();
         return AnyAreaUnits2SquareMeters(types, retValue, true);
      }


      public static double ChosenLengthUnits2Meters(double value)
      {
         return AnyLengthUnits2Meters(MeasurementSettings.Instance.LengthType, value);
      }

      /// <summary>
      /// Water depth is a length with its own setting, so it can differ from the main length unit.
      /// </summary>
      public static double Meters2ChosenWaterDepthUnits(double value)
      {
         return Meters2(MeasurementSettings.Instance.WaterDepthType, value);
      }

      public static double ChosenWaterDepthUnits2Meters(double value)
      {
         return AnyLengthUnits2Meters(MeasurementSettings.Instance.WaterDepthType, value);
      }


      public static double Feet2ChosenLengthUnits(double value)
      {
         // Feet pass through meters first: 10 ft is 3.048 m, which comes out as 304.8 with
         // Centimeters chosen.
         return Meters2ChosenLengthUnits(value * FEET_TO_METERS_MULTIPLIER);
      }

      /// <summary>
      /// Converts the passed-in value to meters assuming it is in feet.
      /// </summary>
      /// <param name="value"></param>
      /// <returns></returns>
      public static double FeetToMeters(double value)
      {
         return value * FEET_TO_METERS_MULTIPLIER;
      }

      public static double Inches2ChosenLengthUnits(double value)
      {
         // Converts straight from inches without passing through meters. With Feet chosen, 24
         // inches gives 2; with Millimeters chosen, 1 inch gives 25.4; an unlisted type returns
         // the value unchanged.
         switch (MeasurementSettings.Instance.LengthType)
         {
            case LengthTypes.Meters:
               return value / 39.3700787;
            case LengthTypes.Feet:
               return value / 12;
            case LengthTypes.Inches:
               return value;
            case LengthTypes.Centimeters:
               return value * 2.54;
            case LengthTypes.Millimeters:
               return value * 25.4;
            default:
               return value;
         }
      }

      public static double Inches2ChosenWaterDepthUnits(double value)
      {
         // Uses the same factors as Inches2ChosenLengthUnits but is keyed by the water depth
         // setting.
         switch (MeasurementSettings.Instance.WaterDepthType)
         {
            case LengthTypes.Meters:
               return value / 39.3700787;
            case LengthTypes.Feet:
               return value / 12;
            case LengthTypes.Inches:
               return value;
            case LengthTypes.Centimeters:
               return value * 2.54;
            case LengthTypes.Millimeters:
               return value * 25.4;
            default:
               return value;
         }
      }

      public static double ChosenWaterDepthUnits2Inches(double value)
      {
         // Divides by the size of one inch in the chosen depth unit. With Feet chosen that size is
         // 1/12, so 2 ft gives 24 inches; with an unlisted type the size is 1 and the value comes
         // back unchanged.
         return value / Inches2ChosenWaterDepthUnits(1);
      }



      public static double SquareMeters2ChosenAreaUnits(this double value)
      {
         return SquareMeters2(MeasurementSettings.Instance.AreaType, value, false);
      }

      public static double SquareMeters2(AreaTypes areaType, double value, bool small = false)
      {
         // Starts from the input, so an unlisted area type passes the value through unconverted.
         double retValue = value;
         switch (areaType)
         {
            case AreaTypes.Hectares:
               // For small areas, hectare settings keep plain m² and acre settings give ft². So
               // 100 m² with small set and Acres chosen gives about 1076.39 ft², while 10000 m²
               // without it gives 2.47104 ac.
               retValue = small ? value : value * SQUARE_METERS_TO_HECTARES_MULTIPLIER;
               break;
            case AreaTypes.Acres:
               retValue = small ? value * SQUARE_METERS_TO_SQUARE_FEET_MULTIPLIER : value * SQUARE_METERS_TO_ACRES_MULTIPLIER;
               break;
         }
         return retValue;
      }

      public static double SquareMeters2ChosenSmallAreaUnits(double value)
      {
         return SquareMeters2(MeasurementSettings.Instance.AreaType, value, true);
      }

      public static double ChosenAreaUnits2SquareMeters(double value)
      {
         // Uses the default small = false, so the value is read as hectares or acres.
         return AnyAreaUnits2SquareMeters(MeasurementSettings.Instance.AreaType, value);
      }

      public static double ChosenSmallAreaUnits2SquareMeters(double value)
      {
         // Works as the inverse of SquareMeters2 with small set, written out by hand: a hectare
         // setting already means m², and an acre setting divides square feet back to m².
         switch (MeasurementSettings.Instance.AreaType)
         {
            case AreaTypes.Hectares:
               return value;
            case AreaTypes.Acres:
               return value / Units.SQUARE_METERS_TO_SQUARE_FEET_MULTIPLIER;
            default:
               return value;
         }
      }

      public static double AnyAreaUnits2SquareMeters(AreaTypes areaType, double value, bool small = false)
      {
         double retValue = value;
         switch (areaType)
         {
            case AreaTypes.Hectares:
               // Divides by the same multipliers SquareMeters2 multiplies by, so 1 ha with small
               // false becomes 10000 m².
               retValue = small ? value : value / SQUARE_METERS_TO_HECTARES_MULTIPLIER;
               break;
            case AreaTypes.Acres:
               retValue = small ? value / SQUARE_METERS_TO_SQUARE_FEET_MULTIPLIER : value / SQUARE_METERS_TO_ACRES_MULTIPLIER;
               break;
         }
         return retValue;
      }


      /// <summary>
      /// Extension form; like the other Chosen methods it reads the setting on every call, so
      /// results change when the setting does.
      /// </summary>
      public static double CubicMeters2ChosenVolumeUnits(this double value)
      {
         return CubicMeters2(MeasurementSettings.Instance.SolidVolumeType, value);
      }

      public static double CubicMeters2(SolidVolumeTypes solidVolumeType, double value)
      {
         // An unlisted volume type returns the input unchanged; AnyVolumeUnits2CubicMeters divides
         // by these same factors, so 1 m³ becomes about 35.31 ft³ and back again.
         double retValue = value;
         switch (solidVolumeType)
         {
            case SolidVolumeTypes.CubicMeters:
               retValue = value;
               break;
            case SolidVolumeTypes.CubicYards:
               retValue = value * 1.307950619;
               break;
            case SolidVolumeTypes.CubicFeet:
               retValue = value * 35.3146667;
               break;
         }
         return retValue;
      }

      public static double ChosenVolumeUnits2CubicMeters(double value)
      {
         return AnyVolumeUnits2CubicMeters(MeasurementSettings.Instance.SolidVolumeType, value);
      }

      public static double AnyVolumeUnits2CubicMeters(SolidVolumeTypes solidVolumeType, double value)
      {
         double retValue = value;
         switch (solidVolumeType)
         {
            case SolidVolumeTypes.CubicMeters:
               retValue = value;
               break;
            case SolidVolumeTypes.CubicYards:
               retValue = value / 1.307950619;
               break;
            case SolidVolumeTypes.CubicFeet:
               retValue = value / 35.3146667;
               break;
         }
         return retValue;
      }


      /// <summary>
      /// Has its own switch instead of delegating, but its factors are the inverses of those in
      /// AnyLiquidVolumeUnits2CubicMeters. So 1 m³ is 0.001 Ml, 1000 l or about 264.17 ga, and
      /// acre-feet divide, so 1233.483 m³ is 1 AF.
      /// </summary>
      public static double CubicMeters2ChosenIrrigationVolumeUnits(double value)
      {
         double retValue = value;
         switch (MeasurementSettings.Instance.IrrigationVolumeType)
         {
            case LiquidVolumeTypes.MegaLiters:
               retValue = value * 0.001;
               break;
            case LiquidVolumeTypes.Liters:
               retValue = value * 1000;
               break;
            case LiquidVolumeTypes.USGallons:
               retValue = value * 264.172052;
               break;
            case LiquidVolumeTypes.AcreFeet:
               retValue = value / 1233.483;
               break;
         }
         return retValue;
      }

      /// <summary>
      /// Delegates to the explicit-unit method, unlike its counterpart
      /// CubicMeters2ChosenIrrigationVolumeUnits, so a new liquid unit must be added to both
      /// switches.
      /// </summary>
      public static double ChosenIrrigationVolumeUnits2CubicMeters(double value)
      {
         return AnyLiquidVolumeUnits2CubicMeters(MeasurementSettings.Instance.IrrigationVolumeType, value);
      }

      public static double AnyLiquidVolumeUnits2CubicMeters(LiquidVolumeTypes irrigationVolumeType, double value)
      {
         double retValue = value;
         switch (irrigationVolumeType)
         {
            case LiquidVolumeTypes.MegaLiters:
               // Dividing by 0.001 is multiplying by 1000, so 1 Ml becomes 1000 m³.
               retValue = value / 0.001;
               break;
            case LiquidVolumeTypes.Liters:
               retValue = value / 1000;
               break;
            case LiquidVolumeTypes.USGallons:
               retValue = value / 264.172052;
               break;
            case LiquidVolumeTypes.AcreFeet:
               retValue = value * 1233.483;
               break;
         }
         return retValue;
      }


      public static double MetersPerSecond2ChosenVelocityUnits(double value)
      {
         // Time units scale by 60 or 3600, so 1 m/s is 60 m/min, 3600 m/hr, 3.6 km/hr or 2.23694
         // mph. Feet-based units then divide by FEET_TO_METERS_MULTIPLIER, so 1 m/s is about
         // 196.85 ft/min.
         switch (MeasurementSettings.Instance.VelocityUnitType)
         {
            case VelocityUnitTypes.MetersPerSecond:
               return value;
            case VelocityUnitTypes.FeetPerSecond:
               return value / FEET_TO_METERS_MULTIPLIER;
            case VelocityUnitTypes.MetersPerMinute:
               return value * 60;
            case VelocityUnitTypes.FeetPerMinute:
               return (value * 60) / FEET_TO_METERS_MULTIPLIER;
            case VelocityUnitTypes.MetersPerHour:
               return value * 60 * 60;
            case VelocityUnitTypes.KilometersPerHour:
               return value * 60 * 60 / 1000;
            case VelocityUnitTypes.MilesPerHour:
               return value * 2.23694;
            default:
               return value;
         }
      }


      public static double ChosenVelocityUnits2MetersPerSecond(double value)
      {
         return AnyVelocityUnits2MetersPerSecond(MeasurementSettings.Instance.VelocityUnitType, value);
      }

      /// <summary>
      /// Inverts MetersPerSecond2ChosenVelocityUnits case by case but takes the unit as a
      /// parameter, so 3.6 km/hr returns 1 m/s.
      /// </summary>
      public static double AnyVelocityUnits2MetersPerSecond(VelocityUnitTypes velocityType, double value)
      {
         switch (velocityType)
         {
            case VelocityUnitTypes.MetersPerSecond:
               return value;
            case VelocityUnitTypes.FeetPerSecond:
               return value * FEET_TO_METERS_MULTIPLIER;
            case VelocityUnitTypes.MetersPerMinute:
               return value / 60;
            case VelocityUnitTypes.FeetPerMinute:
               return (value / 60) * FEET_TO_METERS_MULTIPLIER;
            case VelocityUnitTypes.MetersPerHour:
               return value / 60 / 60;
            case VelocityUnitTypes.KilometersPerHour:
               return value / 60 / 60 * 1000;
            case VelocityUnitTypes.MilesPerHour:
               return value / 2.23694;
            default:
               return value;
         }
      }

      #endregion


      public static double AnyLengthUnits2Meters(InteropLengthUnits unit, double measurement)
      {
         // Overload for InteropLengthUnits that multiplies by the meters-per-unit scale, so 2
         // Miles gives 3218.688 m.
         return LengthScaleMeters(unit) * measurement;
      }

      public static double LengthScaleMeters(InteropLengthUnits unit)
      {
         // Each case gives the length of one unit in meters; Feet and InternationalFeet share one
         // factor.
         switch (unit)
         {
            case InteropLengthUnits.Meters: return 1;
            case InteropLengthUnits.Feet:
            case InteropLengthUnits.InternationalFeet: return FEET_TO_METERS_MULTIPLIER;
            case InteropLengthUnits.UsSurveyFeet: return 0.304800609601219;
            case InteropLengthUnits.Centimeters: return 0.01;
            case InteropLengthUnits.DECIMETER: return 0.1;
            case InteropLengthUnits.Millimeters: return 0.001;
            case InteropLengthUnits.Kilometers: return 1000;
            case InteropLengthUnits.Inches: return 0.0254000000259080;
            case InteropLengthUnits.Miles: return 1609.344;
            case InteropLengthUnits.UsSurveyMiles: return 1609.34721869444;
         }
         // Reached only when no case returns, so an unlisted unit throws here, unlike the
         // LengthTypes overloads, which pass values through unchanged.
         throw new KeyNotFoundException("Unknown length unit");
      }
      public static string LengthUnitAbbreviation(InteropLengthUnits unit)
      {
         switch (unit)
         {
            case InteropLengthUnits.Meters: return "m";
            case InteropLengthUnits.Feet:
            case InteropLengthUnits.InternationalFeet: return "ft";
            case InteropLengthUnits.UsSurveyFeet: return "us-ft";
            case InteropLengthUnits.Centimeters: return "cm";
            case InteropLengthUnits.DECIMETER: return "dm";
            case InteropLengthUnits.Millimeters: return "mm";
            case InteropLengthUnits.Kilometers: return "km";
            case InteropLengthUnits.Inches: return "in";
            case InteropLengthUnits.Miles: return "mi";
            case InteropLengthUnits.UsSurveyMiles: return "us-mi";
         }
         // Follows the same unlisted-unit rule as LengthScaleMeters, so the two switches need
         // matching cases.
         throw new KeyNotFoundException("Unknown length unit");
      }

      /// <summary>
      ///  Returns a linear multiplier, that you can use to do conversion from
      ///    one unit to another
      /// </summary>
      /// <param name="from">From this unit...</param>
      /// <param name="to">... to this unit.</param>
      public static double LengthScale(InteropLengthUnits from, InteropLengthUnits to)
      {
         // Divides meters per from-unit by meters per to-unit: Miles to Kilometers gives 1609.344
         // / 1000 = 1.609344, and an unlisted unit on either side throws.
         return LengthScaleMeters(from) / LengthScaleMeters(to);
      }

      /// <summary>
      /// Returns the value, expressed as a different units.
      /// </summary>
      /// <param name="value">The quantity to be rescaled.</param>
      /// <param name="from">Value expressed in what unit, before the rescaling.</param>
      /// <param name="to">Value expressed in what unit, after the rescaling.</param>
      public static double LengthRescale(double value, InteropLengthUnits from, InteropLengthUnits to)
      {
         // For example, 2 Miles to Kilometers gives 2 × 1.609344 = 3.218688.
         return value * LengthScale(from, to);
      }
   }
}
