using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using CommonLib;
using CommonLib.HelperCode;
using CommonLib.Models;
using ImportExportLib.Models;
using NGettext.Wpf;
using static NGettext.Wpf.Translation;

namespace ImportExportLib
{
    /// <summary>
    /// Imports PCTXYZ files (BRIROREN VA Gateway points output).
    /// </summary>
    /// <seealso cref="ImportExportLib.ImportBase" />
    /// <seealso cref="ImportExportLib.IImportSingleFile" />
    public class PCTXYZ_Import : ImportBase, IImportSingleFile
    {
        /// <summary>
        /// Default extension to use for importing.
        /// </summary>
        public static string DefaultExtension = ".pctxyz";

        public PCTXYZ_Import() : base(() => _("PCTXYZ file"), "BRIROREN-XYZ", false, false, false, true)
        { }

        /// <summary>
        /// The default file dialog filter
        /// </summary>
        public static string DefaultFileDialogFilter => "PCTXYZ files (*" + DefaultExtension + ")|*" + DefaultExtension;

        /// <summary>
        /// The file extension to use for this file type
        /// </summary>
        public string Extension => DefaultExtension;

        /// <summary>
        /// A filter string to show when selecting a file
        /// </summary>
        public string FileDialogFilter => DefaultFileDialogFilter;

        /// <summary>
        /// Gets a description for this Import type (often used in UI Dialogs to explain formatting, etc).
        /// </summary>
        public override string Description => _("Points exported by BRIROREN VA Gateway");

        #region Serialized Data
        /// <summary>
        /// The serialized content of a PCTXYZ file.
        /// </summary>
        [Serializable]
        public class BrirorenXyzList : IHasUtmZoneUtmNS
        {
            /// <summary>
            /// The points
            /// </summary>
            [System.Xml.Serialization.XmlIgnore]
            public List<XYZPoint> XYZPoints { get; set; } = new List<XYZPoint>();

            /// <summary>
            /// The points
            /// </summary>
            public string XYZPointsString
            {
                get => XYZPointHelpers.XYZPointsToString(XYZPoints);
                set => XYZPoints = XYZPointHelpers.StringToXYZPoints(value);
            }

            /// <summary>
            /// Gets or sets the 'UTM Zone'. This is typically a number between 1-60.
            /// -1 indicates no zone is set (one was never imported and none has been configured (that is allowed...).
            /// </summary>
            /// <value>
            /// The 'UTM Zone'.
            /// </value>
            public int UtmZone { get; set; } = -1;

            /// <summary>
            /// Gets or sets the upper/lower case 'N|S' for these points.
            /// </summary>
            /// <value>
            /// The value for 'N|S'.
            /// </value>
            public string UtmNS { get; set; } = "S";
        }
        #endregion

        /// <summary>
        /// Imports the PCTXYZ Data.
        /// </summary>
        /// <param name="path">The path to import from</param>
        /// <param name="tracker"></param>
        /// <param name="progressChanged"></param>
        /// <param name="cancellationToken">The cancellation token.</param>
        /// <returns>ImportResults.</returns>
        internal override Task<ImportResults> ImportInternal(string path, Tracker tracker, System.ComponentModel.ProgressChangedEventHandler progressChanged = null, CancellationToken cancellationToken = default)
        {
            using var sr = new StreamReader(path);
            var xmlSer = new System.Xml.Serialization.XmlSerializer(typeof(BrirorenXyzList));
            if (!(xmlSer.Deserialize(sr) is BrirorenXyzList importedData))
            {
                return Task.FromResult(ImportResults.Error(_("Unable to find any data in the given file")));
            }

            if (!UTMManager.IsUtmZone(importedData.UtmZone))
            {
                return Task.FromResult(ImportResults.Error(
                    _(
                        "The file is invalid as the UTM zone is non-nonsensical.")));
            }

            if ((importedData.UtmZone != UtmManager.UTMZone) || (importedData.UtmNS != UtmManager.UTMNS))
            {
                if (!UtmManager.SetUTMZoneIfRequired(importedData.UtmZone, importedData.UtmNS))
                {
                    return Task.FromResult(ImportResults.Error(
                        _(
                            "Can't import the data, it's too far away from current data")));
                }

                //Since operational utmZone differs, we need to account for the movement/flip
                var tempUtmManager = new UTMManager(importedData.UtmZone, importedData.UtmNS);

                for (var i = 0; i < importedData.XYZPoints.Count; i++)
                {
                    var point = importedData.XYZPoints[i];
                    var wpt = UtmManager.LatLon2UTM(tempUtmManager.UTM2LatLon(point.Y, point.X));
                    point.X = wpt.X;
                    point.Y = wpt.Y;
                }
            }

            var importResults = new ImportResults
            {
                PointLayers = new[] { new ImportPointsLayer
                {
                    Name = Path.GetFileNameWithoutExtension(path),
                    Points = new List<IList<XYZPoint>>
                    {
                        importedData.XYZPoints
                    }
                }
            }
            };
            return Task.FromResult(importResults);
        }
    }
}
