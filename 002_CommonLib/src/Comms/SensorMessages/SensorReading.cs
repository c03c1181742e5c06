using System;
using System.Collections.Generic;
using System.Linq;
using CommonLib.Models;

namespace CommonLib.Comms
{
    /// <summary>
    /// A reading of a logging sensor (EM conductivity, depth sounder): named values, the first being the one surveyed.
    /// Missing values are NaN and left out of the columns.
    /// </summary>
    public abstract class SensorReading : ISerialMessage
    {
        private readonly string[] _columnNames;
        internal double[] Values;

        protected SensorReading(params string[] columnNames)
        {
            _columnNames = columnNames;
            Values = Enumerable.Repeat(double.NaN, columnNames.Length).ToArray();
        }

        public DateTime LocalTimeOfReading { get; private set; } = DateTime.Now;

        public double Reading1 => Values[0];

        public List<ExportCol> ToColumns() =>
            _columnNames.Select((name, i) => (name, value: Values[i])).Where(c => !double.IsNaN(c.value))
                .Select(c => new ExportCol(c.name, c.value)).ToList();

        /// <summary>
        /// The readings of the latest reading's kind, averaged value by value; null when there are none.
        /// </summary>
        internal static SensorReading Average(IList<SensorReading> readings)
        {
            var last = readings.LastOrDefault();
            if (last == null)
                return null;
            var same = readings.Where(r => r.GetType() == last.GetType()).ToList();
            var average = (SensorReading)last.MemberwiseClone();
            average.Values = new double[last.Values.Length];
            for (int i = 0; i < average.Values.Length; i++)
            {
                var values = same.Select(r => r.Values[i]).Where(v => !double.IsNaN(v)).ToList();
                average.Values[i] = values.Count == 0 ? double.NaN : values.Average();
            }
            return average;
        }
    }
}
