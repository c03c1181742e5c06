using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;

namespace CommonLib.HelperCode
{
    public static class EnumExtensions
    {
        /// <summary>
        /// Gets a description or friendly name (from PascalCase to Pascal Case) or blank if nothing is found.
        /// </summary>
        /// <remarks>Flags are combined with a comma, separator.</remarks>
        public static string Description(this Enum value)
        {
            if (value == null) return string.Empty;

            var output = new List<string>();

            if (!value.GetType().GetCustomAttributes<FlagsAttribute>().Any())
            {
                getDescription(value, output, value);
            }
            else
            {
                foreach (var v in Enum.GetValues(value.GetType()).Cast<Enum>().Distinct())
                    if (value.HasFlag(v) && (!v.Equals(Enum.ToObject(value.GetType(), 0)) || v.Equals(value)))
                    {
                        getDescription(value, output, v);
                    }
            }

            return string.Join(", ", output);
        }

        private static void getDescription(Enum value, List<string> output, Enum v)
        {
            // the first declared name of the value, so that a value with aliases keeps its own name
            var field = value.GetType().GetFields(BindingFlags.Public | BindingFlags.Static).FirstOrDefault(f => Equals(f.GetValue(null), v));

            if (field != null)
            {
                var customAttributes = field.GetCustomAttributes(typeof(DescriptionAttribute), false) as DescriptionAttribute[];

                if (customAttributes is { Length: > 0 })
                {
                    output.Add(customAttributes[0].Description);
                    return;
                }
            }

            //fall back on using the friendly name of the enumeration item.
            output.Add(toFriendlyName(field?.Name ?? v.ToString()));
        }

        private static string toFriendlyName(string value)
        {
            //From http://stackoverflow.com/questions/272633/add-spaces-before-capital-letters
            //according to this, it maximizes performance vs LINQ, etc.

            if (value == null) return string.Empty;
            if (value.Trim().Length == 0) return string.Empty;

            value = value.Substring(0, 1).ToUpperInvariant() + value.Substring(1, value.Length - 1);
            var output = new List<string>();
            var m = System.Text.RegularExpressions.Regex.Match(value, @"([A-Z]+(?![a-z])|\d+|[A-Z][a-z]+|(?![A-Z])[a-z]+)+");
            if (m.Success)
                foreach (var capture in m.Groups[1].Captures.Cast<System.Text.RegularExpressions.Capture>())
                    output.Add(capture.Value);
            return string.Join(" ", output.ToArray());
        }
    }
}
