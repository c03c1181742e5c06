/*
 * Holds a column name with its current and new value as three settable strings, all filled by the
 * constructor.
 */
namespace CommonWindows
{
    public class ColumnCurrentAndNewData
    {
        public string ColumnName { get; set; }
        public string Current { get; set; }
        public string New { get; set; }
        public ColumnCurrentAndNewData(string columnName, string current, string newValue)
        {
            ColumnName = columnName;
            Current = current;
            New = newValue;
        }
    }
}
