/*
 * Options for merging guide lines, valued 10, 20 and 90, each with a display Description.
 */
using System.ComponentModel;

namespace ImportExportLib
{
    public enum GuideMergeOption
    {
        [Description("Smart merge")]
        SmartMerge = 10,
        [Description("Merge all")]
        MergeAll = 20,
        [Description("Don't merge")]
        NoMerge = 90,
    }
}
