/*
 * A serializable grid layer holding a double grid with its UTM zone, origin, pixel size and null
 * value. Its GridString property turns the grid into either space-separated text or a compact
 * Base64 encoding for DataContract serialization. Setting Grid, Origin or PixelSize discards the
 * cached statistics, and setting Grid also drops EdgesKdTree, so both are rebuilt only against
 * current data. Serialization failures surface as GridSerializerException carrying the layer.
 */
using System.Windows;
using System.Runtime.Serialization;
using CommonLib.Models;
using System.Xml.Serialization;
using TwoDTree.Double;
using CommonLib.HelperCode;
using System;

namespace MapLib
{
    [Serializable]
    [DataContract]
    public class SerializableGridLayer : IHasUtmZoneUtmNS
    {
        [DataMember]
        public int UtmZone { get; set; } = -1;

        [DataMember]
        public string UtmNS { get; set; } = "S";

        /// <summary>
        /// The GridString setter's text parser and the encoders all use the current value, so
        /// NullValue must be set before GridString is assigned for it to take effect there.
        /// </summary>
        [DataMember]
        public double NullValue { get; set; } = Double.MaxValue;

        [DataMember]
        public double PixelSize { get { return _pixelSize; } set { _pixelSize = value; _stats = null; } }

        [DataMember]
        public Point Origin { get { return _origin; } set { _origin = value; _stats = null; } }

        [XmlIgnore]
        public double[,] Grid { get { return _grid; } set { _grid = value; _stats = null; EdgesKdTree = null; } }

        [XmlIgnore]
        public GridStringFormats GridStringFormat { get; set; } = GridStringFormats.Text;

        public enum GridStringFormats { Text, Encoded }

        [DataMember]
        public virtual string GridString
        {
            get
            {
                try
                {
                    // Text format writes values separated by spaces and rows by newlines. Encoded
                    // format uses the compact lossy offset encoding. Both run through
                    // RunWith.RetryIfRunsOutOfMemory.
                    return RunWith.RetryIfRunsOutOfMemory(() => { return GridStringFormat == GridStringFormats.Text ? GridHelpers.SerializeGridToString(this.Grid, " ", "\n", this.NullValue) : SerializableGridLayerHelpers.FormatGridOffsetsString(this); });
                }
                catch (Exception ex)
                {
                    throw new GridSerializerException(this, ex);
                }
            }
            set
            {
                // The format is detected from content: a space or newline means text, otherwise
                // the value is read as Base64. Base64 output from Convert contains neither
                // character. A null value clears Grid.
                if (value != null && (value.Contains(" ") || value.Contains("\n")))
                {
                    Grid = value == null ? null : GridHelpers.DeserializeGridFromString(value, " ", "\n", this.NullValue);
                }
                else
                {
                    Grid = value == null ? null : SerializableGridLayerHelpers.ParseGridOffsetsString(value);
                }
            }
        }
        private double _pixelSize = double.NaN;

        private Point _origin = new Point(0.0, 0.0);

        [XmlIgnore]
        public TwoDTree.Double.TwoDTree<double> EdgesKdTree { get; set; }

        [XmlIgnore]
        public Rect Envelope { get { return new Rect(Origin, new Size(Grid.GetLength(0) * PixelSize, Grid.GetLength(1) * PixelSize)); } }

        private double[,] _grid;

        [XmlIgnore]
        public DataStatistics Stats { get { if (_stats == null) _stats = new DataStatistics(this.Grid, this.NullValue); return _stats; } }

        private DataStatistics _stats = null;

        public class GridSerializerException : Exception
        {
            /// <summary>
            /// Keeps the layer that failed, so a handler can inspect the grid that could not be
            /// serialized.
            /// </summary>
            public GridSerializerException(SerializableGridLayer serializableGridLayer, Exception innerException) : base("GridSerializerException", innerException)
            {
                SerializableGridLayer = serializableGridLayer;
            }
            public SerializableGridLayer SerializableGridLayer { get; }       
        }
    }
}
