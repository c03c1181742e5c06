/*
 * Two field level variants, FMX and TMX, numbered from zero.
 */
namespace ImportExportLib
{
    public enum FieldLevelIITypes
    {
        FMX = 0,
        TMX = 1,
    }
}
