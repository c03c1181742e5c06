using Newtonsoft.Json;
using System.Collections.Generic;
using System.Linq;

namespace CommonLib.Models
{
    // this is used for exporting data

    public class ExportCol
    {
        public ExportCol()
        {

        }
        public ExportCol(string name, object value) : this()
        {
            Name = name;
            Value = value;
        }

        [JsonProperty("N")]
        public string Name { get; set; }
        [JsonProperty("V")]
        public object Value { get; set; }
    }

    public static class ExportColExtensions
    {
        /// <summary>
        /// Find a column, be doing a case insensitive match, and return the value, if not return default.
        /// </summary>
        /// <param name="col"></param>
        /// <param name="name"></param>
        /// <returns></returns>
        public static object FindOrDefault(this IEnumerable<ExportCol> col, string name)
        {
            if (col == null)
                return null;
            return col.FirstOrDefault(c => string.Equals(c.Name, name, System.StringComparison.InvariantCultureIgnoreCase))?.Value;
        }
    }
}
