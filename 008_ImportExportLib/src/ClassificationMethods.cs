/*
 * Byte-backed classification methods; Manual and SetBreaks share value 3, so they compare equal.
 */
using System.ComponentModel;

namespace ImportExportLib
{
    public enum ClassificationMethods : byte
    {
        [Description("Standard Deviation")]
        StdDev = 1,
        EqualInterval = 2,
        SetBreaks = 3,
        Manual = SetBreaks,
        EqualArea = 4,
        Custom = 255,
    }
}
