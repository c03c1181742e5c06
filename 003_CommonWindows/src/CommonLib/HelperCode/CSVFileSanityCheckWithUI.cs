/*
 * Decides whether a CSV header names an elevation column. For example, " Height (ft)" is
 * lowercased, stripped of its unit and trimmed to "height", which then matches exactly.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace CommonLib.HelperCode;

public static class CSVFileSanityCheckWithUI
{
    static bool isElevationColumn(string column)
    {
        column = column.ToLower()
            .Replace("(ft)", "").Replace("(m)", "")
            .Trim();
        return _pattern.Any(p => p == column);
    }
    private static readonly List<string> _pattern = new List<string>(new[] { "elev", "elevation", "height", "z", "alt", "altitude" });
}
