/*
 * Picks an importer for a file from the public, non-abstract IImport types found by reflection,
 * and shares one projection-data object. The type scan runs once on a background task started by
 * the static constructor. Each lookup waits on its Result, so an early call may block until
 * scanning finishes.
 */
using CommonLib.HelperCode;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace ImportExportLib
{
    public class ImportFactory
    {
        private static readonly Task<List<IImport>> ALLIMPORTS;

        static ImportFactory()
        {
            // Each type is built through its parameterless constructor and sorted by Name, so
            // GetAllImports returns a stable order.
            ALLIMPORTS = Task.Run(() => ReflectionUtils.NonAbstractTypesImplementingInterface(typeof(IImport))
            .Where(t => t.IsPublic).Select(t => (IImport)System.Activator.CreateInstance(t)).OrderBy(x => x.Name)
            .ToList());
        }

        public static IImport GetImportForFile(string filePath)
        {
            // These two suffixes are matched before extension lookup, and lowercasing makes the
            // test case-insensitive.
            if (filePath.ToLower().EndsWith("rcd"))
                return new RCD_Import();
            if (filePath.ToLower().EndsWith("jd-data"))
                return new ADAPT_Import();

            var imports = ALLIMPORTS.Result.OfType<IImportSingleFile>().Where(import => string.Equals(import.Extension, Path.GetExtension(filePath), System.StringComparison.InvariantCultureIgnoreCase)).ToList();
            // Content is only sniffed when several importers share the extension and the file
            // exists; otherwise the first match, or null, is returned.
            if (imports.Count > 1 && File.Exists(filePath))
            {
                // Field Level XML and LandXML both read .xml files: the file's root element tells them apart.
                using (var reader = System.Xml.XmlReader.Create(new StreamReader(filePath), new System.Xml.XmlReaderSettings { DtdProcessing = System.Xml.DtdProcessing.Ignore }))
                {
                    bool isFieldLevel = reader.MoveToContent() == System.Xml.XmlNodeType.Element && reader.LocalName == nameof(QuareNo.FieldLevelXml.field_level);
                    // A field_level root picks the field-level importer; any other root picks the
                    // first non-field-level one. If that fails, the first match is used.
                    return imports.FirstOrDefault(import => import is FieldLevelXML_Import == isFieldLevel) ?? imports.First();
                }
            }

            return imports.FirstOrDefault();
        }
        public static IImportSingleFile GetImportByExtension(string extension)
        {
            return ALLIMPORTS.Result.OfType<IImportSingleFile>().FirstOrDefault(import => string.Equals(import.Extension, extension, System.StringComparison.InvariantCultureIgnoreCase));
        }

        public static List<IImport> GetAllImports()
        {
            return ALLIMPORTS.Result;
        }

        static readonly ReprojectionHelpers.SelectProjectionData PROJECTIONDATA = new ReprojectionHelpers.SelectProjectionData();
        /// <summary>
        /// Every caller gets the same instance, refreshed for the current coordinate system type on
        /// each call.
        /// </summary>
        internal static ReprojectionHelpers.SelectProjectionData GetProjectionSingleton()
        {
            PROJECTIONDATA.OnCoordinateSystemTypeChanged();
            return PROJECTIONDATA;
        }
    }
}
