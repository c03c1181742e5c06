// Stand-in for the GPS receiver (a device): writes NMEA 0183 sentences (GGA, VTG, GSA, and on request the grade
// controller's $JD,ATT attitude and $JD,VOLTS) computed from a given path to a serial port at a given rate.
// On Linux a pseudo-terminal pair gives the program a real port:
//   socat -d -d pty,raw,echo=0,link=/tmp/gpsA pty,raw,echo=0,link=/tmp/gpsB
//   dotnet run --project stubs/GpsReceiver -- --port /tmp/gpsA --start -27.5,151.9,400 --heading 90 --speed 8
// and the program opens /tmp/gpsB.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Text;
using System.Threading;

namespace GpsReceiver
{
    public static class Program
    {
        private const string Usage =
            "GpsReceiver --port NAME [--baud 115200] [--rate 5] (--path FILE.csv | --start LAT,LON,ALT --heading DEG) [--speed KMH]\n" +
            "            [--fix 4] [--sats 12] [--vdop 1.2] [--attitude YAW,PITCH,ROLL] [--volts V] [--count N]\n" +
            "  --path: lines of lat,lon,alt (decimal degrees, metres), driven at --speed; the program stops at its end.\n" +
            "  --fix: GGA fix quality (0 none, 1 GPS, 2 DGPS, 4 RTK, 5 float RTK). --count: epochs to write (default: endless).";

        private const double EarthRadius = 6378137;
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        public static int Main(string[] args)
        {
            var o = new Dictionary<string, string>();
            for (int i = 0; i + 1 < args.Length; i += 2)
                o[args[i].TrimStart('-')] = args[i + 1];
            if (!o.ContainsKey("port") || !o.ContainsKey("path") && !o.ContainsKey("start"))
            {
                Console.Error.WriteLine(Usage);
                return 2;
            }

            double rate = Number(o, "rate", 5), speedKmh = Number(o, "speed", 5);
            int count = (int)Number(o, "count", int.MaxValue);
            List<double[]> path = o.TryGetValue("path", out var file)
                ? File.ReadAllLines(file).Where(l => l.Trim().Length > 0 && !char.IsLetter(l.Trim()[0])).Select(Numbers).ToList()
                : null;
            double[] start = path?[0] ?? Numbers(o["start"]);
            double heading = Number(o, "heading", 0);

            using var port = new SerialPort(o["port"], (int)Number(o, "baud", 115200)) { Encoding = Encoding.ASCII, WriteTimeout = 2000 };
            port.Open();
            double travelled = 0;
            for (int epoch = 0; epoch < count; epoch++)
            {
                double[] position;
                if (path == null)
                    position = Offset(start, heading, travelled);
                else if (!Along(path, travelled, out position, out heading))
                    break;

                port.Write(Sentences(o, position, heading, speedKmh));
                travelled += speedKmh / 3.6 / rate;
                Thread.Sleep(TimeSpan.FromSeconds(1 / rate));
            }
            return 0;
        }

        /// <summary>
        /// One epoch's sentences at the position (lat, lon, alt) moving on the heading.
        /// </summary>
        public static string Sentences(IDictionary<string, string> o, double[] position, double heading, double speedKmh)
        {
            var time = DateTime.UtcNow.ToString("HHmmss.ff", Inv);
            int fix = (int)Number(o, "fix", 4);
            var s = new StringBuilder();
            s.Append(Sentence(string.Format(Inv, "GPGGA,{0},{1},{2},{3},{4},{5},{6:00},0.8,{7:0.000},M,0.0,M,{8},{9}", time,
                Angle(Math.Abs(position[0]), 2), position[0] < 0 ? "S" : "N", Angle(Math.Abs(position[1]), 3), position[1] < 0 ? "W" : "E",
                fix, (int)Number(o, "sats", 12), position.Length > 2 ? position[2] : 0, fix >= 2 ? "1.0" : "", fix >= 2 ? "0001" : "")));
            s.Append(Sentence(string.Format(Inv, "GPVTG,{0:0.00},T,{0:0.00},M,{1:0.000},N,{2:0.000},K,{3}", heading, speedKmh / 1.852, speedKmh, fix >= 4 ? "D" : "A")));
            s.Append(Sentence(string.Format(Inv, "GPGSA,A,3,01,02,03,04,05,06,07,08,09,10,11,12,1.5,0.8,{0:0.0}", Number(o, "vdop", 1.2))));
            if (o.TryGetValue("attitude", out var attitude))
                s.Append(Sentence("JD,ATT," + attitude));
            if (o.TryGetValue("volts", out var volts))
                s.Append(Sentence("JD,VOLTS," + volts));
            return s.ToString();
        }

        /// <summary>
        /// $body*CC with the XOR checksum of body, and CR LF.
        /// </summary>
        public static string Sentence(string body) => "$" + body + "*" + body.Aggregate(0, (c, ch) => c ^ ch).ToString("X2") + "\r\n";

        private static string Angle(double degrees, int degreeDigits)
        {
            double whole = Math.Floor(degrees);
            return whole.ToString(new string('0', degreeDigits), Inv) + ((degrees - whole) * 60).ToString("00.0000000", Inv);
        }

        private static double[] Offset(double[] from, double headingDegrees, double metres)
        {
            double h = headingDegrees * Math.PI / 180, north = metres * Math.Cos(h), east = metres * Math.Sin(h);
            return new[]
            {
                from[0] + north / EarthRadius * 180 / Math.PI,
                from[1] + east / (EarthRadius * Math.Cos(from[0] * Math.PI / 180)) * 180 / Math.PI,
                from.Length > 2 ? from[2] : 0,
            };
        }

        /// <summary>
        /// The point the distance along the path and the heading of its leg; false past the path's end.
        /// </summary>
        private static bool Along(List<double[]> path, double distance, out double[] position, out double heading)
        {
            position = path[path.Count - 1];
            heading = 0;
            for (int i = 1; i < path.Count; i++)
            {
                double[] a = path[i - 1], b = path[i];
                double north = (b[0] - a[0]) * Math.PI / 180 * EarthRadius;
                double east = (b[1] - a[1]) * Math.PI / 180 * EarthRadius * Math.Cos(a[0] * Math.PI / 180);
                double length = Math.Sqrt(north * north + east * east);
                heading = (Math.Atan2(east, north) * 180 / Math.PI + 360) % 360;
                if (distance <= length)
                {
                    double t = length == 0 ? 0 : distance / length;
                    position = new[] { a[0] + t * (b[0] - a[0]), a[1] + t * (b[1] - a[1]), a.ElementAtOrDefault(2) + t * (b.ElementAtOrDefault(2) - a.ElementAtOrDefault(2)) };
                    return true;
                }
                distance -= length;
            }
            return path.Count == 1 && distance == 0;
        }

        private static double[] Numbers(string csv) => csv.Split(',').Select(v => double.Parse(v, Inv)).ToArray();

        private static double Number(IDictionary<string, string> o, string key, double fallback) =>
            o.TryGetValue(key, out var v) ? double.Parse(v, Inv) : fallback;
    }
}
