using System;
using System.Windows;
using CommonLib.HelperCode;

namespace VelroRa.HelperCode.FileComponents {
    /// <summary>
    /// Holds all the pieces of data needed to register this data layer somewhere in the real world.
    /// </summary>
    [Serializable]
    public class PctiGeoreferenceInfo : NotifyPropertyChanged {

        private int _numberOfColumns = 0;
        private int _numberOfRows = 0;
        private double _pixelSize = 1;
        private Point _origin = new Point(0, 0);
        private int _sRID = 0;
        private string _wktProj = null;

        /// <summary>
        /// The number of columns of data that make up this data layer.
        /// </summary>
        public int NumberOfColumns { get => _numberOfColumns; set => setValue(ref _numberOfColumns, value); }

        /// <summary>
        /// The number of rows of data that make up this data layer.
        /// </summary>
        public int NumberOfRows { get => _numberOfRows; set => setValue(ref _numberOfRows, value); }

        /// <summary>
        /// The distance between the centers of adjacent pixels.
        /// </summary>
        public double PixelSize { get => _pixelSize; set => setValue(ref _pixelSize, value); }

        /// <summary>
        /// The location of the upper left hand corner of the upper left hand pixel.
        /// </summary>
        public Point Origin { get => _origin; set => setValue(ref _origin, value); }

        /// <summary>
        /// An optional standard id for the projection that this layer uses.
        /// </summary>
        /// https://epsg.io/
        public int SRID { get => _sRID; set => setValue(ref _sRID, value); }

        /// <summary>
        /// A marker of the projection this layer uses.
        /// </summary>
        public string WKTProj { get => _wktProj; set => setValue(ref _wktProj, value); }
    }
}
