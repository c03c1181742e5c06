namespace ImportExportLib
{
    /// <summary>
    /// Marks an import whose options the user sets before it runs (projection, pixel size,
    /// the data to include, …).
    /// </summary>
    public interface IImportNeedsUserInput
    {
    }
}
