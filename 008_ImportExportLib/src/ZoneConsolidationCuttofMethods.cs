namespace MapLib
{
    /// <summary>How ZoneConsolidatorOneShot decides that a zone is too small to keep.</summary>
    public enum ZoneConsolidationCuttofMethods
    {
        None,
        MinimumArea,
        MinimumPercent,
        AreaInField = MinimumArea
    }
}
