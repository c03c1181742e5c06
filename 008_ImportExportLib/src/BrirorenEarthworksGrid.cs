/*
 * The .BrirorenEarthworksGrid file: up to three grids of one site (elevation, plane of best fit,
 * cut/fill), written as XML.
 */
using System.ComponentModel;
using System.IO;
using System.Xml.Serialization;
using CommonLib.HelperCode;
using MapLib;

namespace ImportExportLib
{
    public class BrirorenEarthworksGrid
    {
        public SerializableGridLayer ElevationGrid { get; set; }
        public SerializableGridLayer PlaneOfBestFitGrid { get; set; }
        public SerializableGridLayer CutFillGrid { get; set; }
    }

    internal static class XmlStreamExtensions
    {
        /// <summary>Reads an XML-serialized object from the stream, reporting when it starts and ends.</summary>
        public static T Deserialize<T>(this Stream stream, ProgressChangedEventHandler progressChanged = null)
        {
            progressChanged.Report(0);
            var value = (T)new XmlSerializer(typeof(T)).Deserialize(stream);
            progressChanged.Report(100);
            return value;
        }
    }
}
