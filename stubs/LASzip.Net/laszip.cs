// Stand-in for LASzip.Net (not served): reads uncompressed LAS 1.0-1.4 files (the public header, the
// variable length records and the point records of formats 0-10). LAZ compression can't be had here:
// compressed files are refused with an exception that says so.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Media.Media3D;

namespace LASzip.Net
{
    public class laszip : IDisposable
    {
        private string _fileName;

        private laszip()
        {
        }

        /// <summary>The public header of the file opened, null before one is opened.</summary>
        public laszip_header header { get; private set; }

        public static laszip Create()
        {
            return new laszip();
        }

        /// <summary>Reads the header and variable length records of a LAS file.</summary>
        public void OpenReader(string file_name)
        {
            if (string.Equals(Path.GetExtension(file_name), ".laz", StringComparison.OrdinalIgnoreCase))
            {
                throw lazRefused(file_name);
            }
            using (var stream = File.OpenRead(file_name))
            using (var reader = new BinaryReader(stream))
            {
                var h = new laszip_header();
                if (stream.Length < 227 || Encoding.ASCII.GetString(reader.ReadBytes(4)) != "LASF")
                {
                    throw new InvalidDataException("'" + Path.GetFileName(file_name) + "' is not a LAS file (it doesn't start with LASF).");
                }
                stream.Position = 24;
                h.version_major = reader.ReadByte();
                h.version_minor = reader.ReadByte();
                stream.Position = 94;
                h.header_size = reader.ReadUInt16();
                h.offset_to_point_data = reader.ReadUInt32();
                var vlrCount = reader.ReadUInt32();
                var format = reader.ReadByte();
                h.point_data_record_length = reader.ReadUInt16();
                long count = reader.ReadUInt32();
                stream.Position = 131;
                h.x_scale_factor = reader.ReadDouble();
                h.y_scale_factor = reader.ReadDouble();
                h.z_scale_factor = reader.ReadDouble();
                h.x_offset = reader.ReadDouble();
                h.y_offset = reader.ReadDouble();
                h.z_offset = reader.ReadDouble();
                h.max_x = reader.ReadDouble();
                h.min_x = reader.ReadDouble();
                h.max_y = reader.ReadDouble();
                h.min_y = reader.ReadDouble();
                ulong evlrStart = 0;
                uint evlrCount = 0;
                if (h.version_major == 1 && h.version_minor >= 4 && h.header_size >= 375)
                {
                    stream.Position = 235;
                    evlrStart = reader.ReadUInt64();
                    evlrCount = reader.ReadUInt32();
                    var count14 = reader.ReadUInt64();
                    if (count == 0 || count14 > (ulong)count)
                    {
                        count = (long)count14;
                    }
                }

                // variable length records: 54 byte header, then the data
                stream.Position = h.header_size;
                for (var i = 0; i < vlrCount && stream.Position + 54 <= stream.Length; i++)
                {
                    reader.ReadUInt16();
                    var userId = Encoding.ASCII.GetString(reader.ReadBytes(16)).TrimEnd('\0');
                    var recordId = reader.ReadUInt16();
                    var length = reader.ReadUInt16();
                    reader.ReadBytes(32);
                    h.vlrs.Add(new laszip_vlr { user_id = userId, record_id = recordId, data = reader.ReadBytes(length) });
                }
                // extended variable length records (LAS 1.4): 60 byte header
                if (evlrCount > 0 && evlrStart > 0 && (long)evlrStart < stream.Length)
                {
                    stream.Position = (long)evlrStart;
                    for (var i = 0; i < evlrCount && stream.Position + 60 <= stream.Length; i++)
                    {
                        reader.ReadUInt16();
                        var userId = Encoding.ASCII.GetString(reader.ReadBytes(16)).TrimEnd('\0');
                        var recordId = reader.ReadUInt16();
                        var length = reader.ReadUInt64();
                        reader.ReadBytes(32);
                        h.vlrs.Add(new laszip_vlr { user_id = userId, record_id = recordId, data = reader.ReadBytes((int)Math.Min(length, int.MaxValue)) });
                    }
                }

                // a set bit 6 or 7 of the format, or the LASzip record, marks LAZ compression
                if ((format & 0xC0) != 0 || h.vlrs.Any(v => v.user_id == "laszip encoded"))
                {
                    throw lazRefused(file_name);
                }
                if (format > 10)
                {
                    throw new NotSupportedException("'" + Path.GetFileName(file_name) + "' has LAS point format " + format + "; formats 0 to 10 can be read.");
                }
                h.point_data_format = format;
                h.number_of_point_records = count;
                header = h;
                _fileName = file_name;
            }
        }

        /// <summary>Every point record of the file, read from the file as it is enumerated.</summary>
        public IEnumerable<laszip_point> ReadAllPoints()
        {
            if (header == null)
            {
                throw new InvalidOperationException("No LAS file is open.");
            }
            var h = header;
            var fileName = _fileName;
            using (var stream = new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 16))
            {
                stream.Position = h.offset_to_point_data;
                var record = new byte[h.point_data_record_length];
                // point formats 6-10 keep the class in a byte of its own; 0-5 in the low 5 bits of byte 15
                var extended = h.point_data_format >= 6;
                for (long i = 0; i < h.number_of_point_records; i++)
                {
                    if (stream.Read(record, 0, record.Length) < record.Length)
                    {
                        yield break;
                    }
                    yield return new laszip_point
                    {
                        X = BitConverter.ToInt32(record, 0),
                        Y = BitConverter.ToInt32(record, 4),
                        Z = BitConverter.ToInt32(record, 8),
                        classification = extended ? record[16] : (byte)(record[15] & 0x1F)
                    };
                }
            }
        }

        /// <summary>The scaled and offset coordinates of every point of the file.</summary>
        public IEnumerable<Point3D> ReadAllCoordinates()
        {
            return ReadAllCoordinates(ReadAllPoints());
        }

        /// <summary>The scaled and offset coordinates (x = X * scale + offset, ...) of these points.</summary>
        public IEnumerable<Point3D> ReadAllCoordinates(IEnumerable<laszip_point> points)
        {
            var h = header ?? throw new InvalidOperationException("No LAS file is open.");
            return points.Select(p => new Point3D(
                p.X * h.x_scale_factor + h.x_offset,
                p.Y * h.y_scale_factor + h.y_offset,
                p.Z * h.z_scale_factor + h.z_offset));
        }

        public void Dispose()
        {
            header = null;
            _fileName = null;
        }

        private static NotSupportedException lazRefused(string fileName)
        {
            return new NotSupportedException("'" + Path.GetFileName(fileName) + "' is LAZ (compressed LAS). LAZ decompression (LASzip) is not available in this program; decompress the file to .las first and import that.");
        }
    }

    /// <summary>The public header of a LAS file.</summary>
    public class laszip_header
    {
        internal byte version_major;
        internal byte version_minor;
        internal ushort header_size;
        internal uint offset_to_point_data;
        internal byte point_data_format;
        internal ushort point_data_record_length;
        internal long number_of_point_records;
        internal double x_scale_factor;
        internal double y_scale_factor;
        internal double z_scale_factor;
        internal double x_offset;
        internal double y_offset;
        internal double z_offset;

        public double min_x;
        public double max_x;
        public double min_y;
        public double max_y;

        /// <summary>The variable length records (and, for LAS 1.4, the extended ones).</summary>
        public List<laszip_vlr> vlrs = new List<laszip_vlr>();
    }

    public class laszip_vlr
    {
        internal string user_id;

        public ushort record_id;

        public byte[] data;
    }

    /// <summary>A point record: the raw integer coordinates and the classification.</summary>
    public class laszip_point
    {
        internal int X;
        internal int Y;
        internal int Z;

        public byte classification;
    }
}
