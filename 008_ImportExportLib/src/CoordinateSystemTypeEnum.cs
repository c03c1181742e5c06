/*
 * Marks a coordinate system as geographic or projected; Unknown is 0, the enum default.
 */
namespace ImportExportLib
{
    public enum CoordinateSystemTypeEnum
    {
        Unknown = 0,
        Geographic = 1,
        Projected = 2,
    }
}
