namespace CommonLib.Models
{
    /// <summary> Has coordinates in a UTM zone. </summary>
    public interface IHasUtmZone
    {
        int UtmZone { get; set; }
    }

    /// <summary> Has coordinates in a UTM hemisphere ("N" or "S"). </summary>
    public interface IHasUtmNS
    {
    }

    /// <summary> Has coordinates in a UTM zone and hemisphere. </summary>
    public interface IHasUtmZoneUtmNS
    {
    }
}
