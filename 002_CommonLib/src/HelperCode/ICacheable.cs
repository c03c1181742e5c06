namespace CommonLib.HelperCode
{
    /// <summary>
    /// Marks a class whose [Cache] properties CacheUtil saves and restores (CacheValues, RestoreFromCache).
    /// </summary>
    public interface ICacheable
    {
    }
}
