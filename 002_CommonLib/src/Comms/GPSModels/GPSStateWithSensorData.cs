using System.Collections.Generic;
using System.Linq;
using CommonLib.Models;

namespace CommonLib.Comms.GPSModels
{
    /// <summary>
    /// The first implement's GPS state together with the readings of the logging sensor it carries.
    /// </summary>
    public class GPSStateWithSensorData : GPSStateWithBladeYaw
    {
        private const int MaximumKeptMessages = 200;
        private readonly List<ISerialMessage> _sensorMessages = new List<ISerialMessage>();
        private readonly aggregateMessage _aggregator = new aggregateMessage();

        public GPSStateWithSensorData(Implement implementIndex) : base(implementIndex)
        {
        }

        /// <summary> The sensor messages kept since the last aggregation. </summary>
        public List<ISerialMessage> SensorData => _sensorMessages;

        public void AddSensorData(SensorReading reading)
        {
            lock (_sensorMessages)
            {
                _sensorMessages.Add(reading);
                if (_sensorMessages.Count > MaximumKeptMessages)
                    _sensorMessages.RemoveAt(0);
            }
        }

        /// <summary>
        /// Joins the sensor sentences received since the last call into readings (per the configured sensor) and
        /// averages the readings of the latest kind; null when there are none.
        /// </summary>
        public SensorReading AggregateAndAverageLastSensorData(bool keepData)
        {
            lock (_sensorMessages)
            {
                var readings = _aggregator.aggregateMessages(GPSManager.Config.SensorMode, _sensorMessages).OfType<SensorReading>().ToList();
                if (!keepData)
                    _sensorMessages.Clear();
                return SensorReading.Average(readings);
            }
        }

        public List<ExportCol> ToColumns() => new List<ExportCol>
        {
            new ExportCol("GpsTime", GpsTime),
            new ExportCol("LatitudeDD", Latitude),
            new ExportCol("LongitudeDD", Longitude),
            new ExportCol("GpsQuality", (int)FixQuality),
            new ExportCol("NumSats", NumberOfSatellites),
            new ExportCol("DOP", VDOP),
            new ExportCol("Altitude", UtmPositionRaw.Z),
            new ExportCol("AltitudeUnits", "M"),
            new ExportCol("DiffTime", DifferentialTime),
            new ExportCol("ComputerTime", LocalTimeOfReading),
        };
    }
}
