using System.ComponentModel;

namespace ImportExportLib
{
    public enum ClassificationMethods : byte
    {
        [Description("Standard Deviation")]
        StdDev = 1,
        EqualInterval = 2,
        SetBreaks = 3,
        EqualArea = 4,
        Custom = 255,
    }
}
