// Stand-in for DotSpatial.Projections.Transforms (not served): names the map projection of a
// ProjectionInfo; the projection mathematics itself is ProjNET's (see ProjectionInfo).
namespace DotSpatial.Projections.Transforms
{
    public interface ITransform
    {
        string Name { get; }
    }

    public class TransverseMercator : ITransform
    {
        public string Name => "Transverse_Mercator";
    }

    /// <summary>A transverse Mercator that is one of the 60 UTM zones.</summary>
    public class UniversalTransverseMercator : TransverseMercator
    {
    }

    internal class NamedTransform : ITransform
    {
        public NamedTransform(string name)
        {
            Name = name;
        }

        public string Name { get; }
    }
}
