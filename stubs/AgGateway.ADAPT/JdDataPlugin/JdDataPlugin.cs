// Part of the stand-in for AgGateway ADAPT (not served): an ADAPT plugin of this program's own. The maker's
// plugin that reads a display's JD-Data folder can't be had; this one reads a JD-Data folder in a plain form of
// its own, written from what the ADAPT import reads. Each *.csv file in JD-Data (or below it) is one logged
// operation: first "Name: value" lines (Grower, Farm, Field, Operation, Start and End, the times as
// 2026-03-01T08:00:00), then the line "Longitude,Latitude,Elevation" and one logged point a line (degrees and
// metres, with a '.' for the decimal point). Growers, farms and fields of one name become one catalog entry.
// ImportExportLib installs the plugin in the "ADAPT" folder beside itself, where the import looks.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using AgGateway.ADAPT.ApplicationDataModel.ADM;
using AgGateway.ADAPT.ApplicationDataModel.Common;
using AgGateway.ADAPT.ApplicationDataModel.LoggedData;
using AgGateway.ADAPT.ApplicationDataModel.Logistics;
using AgGateway.ADAPT.ApplicationDataModel.Shapes;

namespace AdaptJdData
{
    public class JdDataPlugin : IPlugin
    {
        private const string PointsHeader = "Longitude,Latitude,Elevation";
        private static int lastId;

        public string Name => "JD-Data (plain)";

        public void Initialize(string args)
        {
        }

        /// <summary>Reads the JD-Data folder inside the data folder into one model; none when there is no such folder.</summary>
        public IList<ApplicationDataModel> Import(string dataPath)
        {
            var folder = Path.Combine(dataPath, "JD-Data");
            if (!Directory.Exists(folder))
                return new List<ApplicationDataModel>();

            var model = new ApplicationDataModel();
            var loggedData = new List<LoggedData>();
            foreach (var file in Directory.GetFiles(folder, "*.csv", SearchOption.AllDirectories).OrderBy(f => f, StringComparer.Ordinal))
            {
                var lines = File.ReadAllLines(file);
                var header = Array.FindIndex(lines, l => l.Trim().Equals(PointsHeader, StringComparison.OrdinalIgnoreCase));
                if (header < 0)
                    throw new InvalidDataException("'" + file + "' has no line '" + PointsHeader + "'.");
                var values = lines.Take(header).Select(l => l.Split(new[] { ':' }, 2)).Where(p => p.Length == 2)
                    .ToDictionary(p => p[0].Trim(), p => p[1].Trim(), StringComparer.OrdinalIgnoreCase);
                var records = lines.Skip(header + 1).Where(l => l.Trim().Length > 0).Select(l => l.Split(','))
                    .Select(v => new SpatialRecord { Geometry = new Point { X = number(v[0]), Y = number(v[1]), Z = v.Length > 2 ? number(v[2]) : null } })
                    .ToList();

                loggedData.Add(new LoggedData
                {
                    GrowerId = idOf(model.Catalog.Growers, value(values, "Grower"), g => g.Name, (g, n) => g.Name = n, g => g.Id),
                    FarmId = idOf(model.Catalog.Farms, value(values, "Farm"), f => f.Description, (f, n) => f.Description = n, f => f.Id),
                    FieldId = idOf(model.Catalog.Fields, value(values, "Field"), f => f.Description, (f, n) => f.Description = n, f => f.Id),
                    TimeScopes = new List<TimeScope>
                    {
                        new TimeScope { DateContext = DateContextEnum.PlannedDateRange, TimeStamp1 = time(value(values, "Start")) },
                        new TimeScope { DateContext = DateContextEnum.WorkDateRange, TimeStamp1 = time(value(values, "End")) }
                    },
                    OperationData = new List<OperationData> { new OperationData { OperationType = value(values, "Operation"), GetSpatialRecords = () => records } }
                });
            }
            model.Documents.LoggedData = loggedData;
            return new List<ApplicationDataModel> { model };
        }

        private static string value(Dictionary<string, string> values, string name)
        {
            return values.TryGetValue(name, out var text) && text.Length > 0 ? text : null;
        }

        private static double number(string text)
        {
            return double.Parse(text.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture);
        }

        private static DateTime? time(string text)
        {
            return text == null ? null : DateTime.Parse(text, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
        }

        /// <summary>The reference id of the catalog entry of that name, made when new; null for no name.</summary>
        private static int? idOf<T>(List<T> catalog, string name, Func<T, string> nameOf, Action<T, string> setName, Func<T, CompoundIdentifier> id) where T : new()
        {
            if (name == null)
                return null;
            var entry = catalog.FirstOrDefault(e => nameOf(e) == name);
            if (entry == null)
            {
                entry = new T();
                setName(entry, name);
                id(entry).ReferenceId = Interlocked.Increment(ref lastId);
                catalog.Add(entry);
            }
            return id(entry).ReferenceId;
        }
    }
}
