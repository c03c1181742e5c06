namespace ImportExportLib
{
    public enum CoordinateSystemTypeEnum
    {
        Geographic = 1,
        Projected = 2,
    }
}
