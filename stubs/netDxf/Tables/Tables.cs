// Stand-in for netDxf.Tables (not served): the named table entries of a DXF file: layers and line types.
using System.Linq;

namespace netDxf.Tables
{
    public abstract class TableObject
    {
        /// <summary>Characters a DXF table name can't hold.</summary>
        internal static readonly char[] InvalidCharacters = "\\<>/?\":;*|,=`".ToCharArray();

        protected TableObject(string name)
        {
            Name = name;
        }

        public string Name { get; }

        /// <summary>True when the text can be a DXF table name: not empty and none of \ &lt; &gt; / ? " : ; * | , = `.</summary>
        public static bool IsValidName(string name)
        {
            return !string.IsNullOrWhiteSpace(name) && name.IndexOfAny(InvalidCharacters) < 0;
        }
    }

    public class Layer : TableObject
    {
        internal Layer(string name)
            : base(name)
        {
        }

        public AciColor Color { get; internal set; } = AciColor.Default;

        internal static Layer Default => new Layer("0");
    }

    public class Linetype : TableObject
    {
        public Linetype(string name, string description)
            : base(name)
        {
            Description = description;
        }

        internal string Description { get; }

        internal static Linetype Continuous => new Linetype("CONTINUOUS", "Solid line");
    }
}
