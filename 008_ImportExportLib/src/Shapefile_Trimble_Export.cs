/*
 * Shapefile exporter that sets IsTrimble on the base Shapefile_Export and supplies its own name,
 * description and file-dialog filter.
 */
using System.ComponentModel;
using static NGettext.Wpf.Translation;

namespace ImportExportLib
{
    public class Shapefile_Trimble_Export : Shapefile_Export
    {
        public Shapefile_Trimble_Export() : base()
        {
            IsTrimble = true;
        }

        /// <summary>
        /// Hides the base static filter, so only code that names this type gets the Trimble filter.
        /// </summary>
        public static new string DefaultFileDialogFilter
        {
            get { return "Trimble Shapefiles (*.shp)|*.shp"; }
        }

		public override string Name
        {
            get { return _("Shapefile (Trimble)"); }
        }

        public override string Description
        {
            get { return _("A shapefile in the format that Trimble expects."); }
        }
    }
}
