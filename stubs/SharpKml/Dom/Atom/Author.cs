// Stand-in for SharpKml.Dom.Atom (not served): the atom:author of a KML feature.
namespace SharpKml.Dom.Atom
{
    public class Author
    {
        public string Name { get; set; }
    }
}
