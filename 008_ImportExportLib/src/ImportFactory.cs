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
            ALLIMPORTS = Task.Run(() => ReflectionUtils.NonAbstractTypesImplementingInterface(typeof(IImport))
            .Where(t => t.IsPublic).Select(t => (IImport)System.Activator.CreateInstance(t)).OrderBy(x => x.Name)
            .ToList());
        }

        public static IImport GetImportForFile(string filePath)
        {
            if (filePath.ToLower().EndsWith("rcd"))
                return new RCD_Import();
            if (filePath.ToLower().EndsWith("jd-data"))
                return new ADAPT_Import();

            return ALLIMPORTS.Result.OfType<IImportSingleFile>().FirstOrDefault(import => string.Equals(import.Extension, Path.GetExtension(filePath), System.StringComparison.InvariantCultureIgnoreCase));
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
        internal static ReprojectionHelpers.SelectProjectionData GetProjectionSingleton()
        {
            PROJECTIONDATA.OnCoordinateSystemTypeChanged();
            return PROJECTIONDATA;
        }
    }
}
