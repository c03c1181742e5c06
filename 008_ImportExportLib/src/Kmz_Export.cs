/*
 * Exports the same way as the KML exporter but under its own name and description, with .kmz as
 * the default extension and a dialog filter offering both formats.
 */
using CommonLib;
namespace ImportExportLib
{
    public class KMZ_Export : KML_Export
    {
        /// <summary>
        /// "new" hides the inherited static filter; the overriding FileDialogFilter below returns
        /// this one.
        /// </summary>
        new public static string DefaultFileDialogFilter => "kml/kmz (*.kml,*.kmz)|*.kml;*.kmz|kmz files (*.kmz)|*.kmz|kml files (*.kml)|*.kml";

        override public string Name => NGettext.Wpf.Translation._("KMZ");
        override public string Description => NGettext.Wpf.Translation._("Like KML, but produces a single file. Is a standard geospatial format used by Google Earth and several other programs.");
        public static string DefaultExtension = ".kmz";
        override public string Extension {get { return DefaultExtension; } }
        override public string FileDialogFilter => DefaultFileDialogFilter;

    }

}
