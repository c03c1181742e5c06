/*
 * Central source of the application's fixed constants, remembered grower, farm and field
 * selections, and the file-system locations it uses. Most folders sit under the machine-wide
 * common application data folder, and the product-specific settings folder is derived from the
 * running application's name as reported by Telemetry. Several getters create their folder on
 * access so callers can write into it directly, while CookieFolder, PdfTempFolder and the temp
 * subfolders other than ShapefileFromJdocTempFolder are only composed as strings. Static members
 * serve most paths; the single instance carries the editable values and the error log path.
 */
using System;
using System.IO;
using System.Reflection;
using System.Web;
using System.Windows;

namespace CommonLib.HelperCode
{
    public sealed class GlobalProperties
    {
        public static GlobalProperties Instance { get; } = new GlobalProperties();

        public const string DEFAULTADDRESS = "Unit 1, 1 Sample Street\nExampletown, Example State\nPHONE +00 000 000 000";
        public string SupportEmail { get; set; } = "support@vendor.example";
        public string VADataPath { get; set; } = @"c:\va_data";

        public const string DotNetDownloadPageUrl = @"https://dotnet.microsoft.com/download/thank-you/net48";
        public const string DotNetDownloadUrl = @"https://go.microsoft.com/fwlink/?linkid=2088631";
        public const string JohnDeereFileLink = @"https://files.deere.com";
        /// <summary>
        /// Multiply degrees by this to get radians; MovePoint in PointExtensions uses it.
        /// </summary>
        public const double DEG2RAD = Math.PI / 180;
        public const string JohnDeereFieldAnalyzerLink = "https://field-analyzer.deere.com/#/field-analyzer";

        public string LastGrower { get; set; } = string.Empty;
        public string LastFarm { get; set; } = string.Empty;
        public string LastField { get; set; } = string.Empty;

        /// <summary>
        /// The private constructor keeps Instance as the only object.
        /// </summary>
        private GlobalProperties() { }

        public static string ProgramDataFolder(SolroraSoftwareNames appName)
        {
            string pdFolder = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            string appFolder = "SOLRORA\\";
            string softwareName = appName.Description();
            // Two product values get " 2" appended to the folder name; every other product uses
            // its description alone.
            string bVersion = appName == SolroraSoftwareNames.SOLRORAVellezo2 || appName == SolroraSoftwareNames.SOLRORADesign2 ? " 2" : "";

            return Path.Combine(pdFolder, appFolder + softwareName + bVersion);
        }

        public static string GlobalSettingsPath
        {
            get
            {
                string globalSettingsPath = ProgramDataFolder(ApplicationName);

                // CreateDirectory does nothing when the folder already exists, so calling it on
                // every read guarantees the folder is present.
                Directory.CreateDirectory(globalSettingsPath);
                return globalSettingsPath;
            }
        }

        public static string CookieFolder => GlobalSettingsPath + "\\Cookie";

        public static string PdfTempFolder => GlobalSettingsPath + @"/Temp/PDF";

        private static string _tempAreaPath;
        public static string TempPath
        {
            get
            {
                // The path is computed once and cached; setting TempPath to null or empty makes
                // the next read rebuild and create the default folder.
                if (string.IsNullOrEmpty(_tempAreaPath))
                {
                    _tempAreaPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "SOLRORA\\Temp");
                    Directory.CreateDirectory(_tempAreaPath);
                }
                return _tempAreaPath;
            }
            set => _tempAreaPath = value;
        }

        private string _errorLogsPath = null;
        public string ErrorLogsPath
        {
            get
            {
                // Same lazy pattern, but per instance: assigning null restores the default under
                // GlobalSettingsPath on the next read, while an assigned path is returned as is
                // and not created.
                if (_errorLogsPath == null)
                {
                    _errorLogsPath = Path.Combine(GlobalSettingsPath, "ErrorLogs");
                    Directory.CreateDirectory(_errorLogsPath);
                }
                return _errorLogsPath;
            }
            set => _errorLogsPath = value;
        }

        public static string ManagedTCIFilesPath
        {
            get
            {
                string saveFilePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "SOLRORA", "Saves");

                Directory.CreateDirectory(saveFilePath);
                return saveFilePath;
            }
        }

        public static SolroraSoftwareNames ApplicationName => Telemetry.ApplicationName;

        public static bool IsSupportDemo()
        {
            // Returns false only for the two listed desktop products; every other application,
            // including any enum value added later, counts as supporting demo.
            switch (ApplicationName)
            {
                case SolroraSoftwareNames.SOLRORAVellezoDesktop:
                case SolroraSoftwareNames.SOLRORADesignPlus:
                    return false;
                default:
                    return true;
            }
        }

        public static bool IsSquirrel => InstalledProgramsHelper.IsSquirrelUpdate(ApplicationName);

        public static string BootstrapPath => getBootstrapPath(Telemetry.ApplicationName);

        internal static string getBootstrapPath(SolroraSoftwareNames product)
        {
            // IsSquirrel is evaluated for the running application, not for the product argument;
            // when it is true, the entry assembly's own path is returned.
            if (IsSquirrel)
                return System.Reflection.Assembly.GetEntryAssembly().Location;

            // One product uses its description alone as the folder name, every other gets " 2"
            // appended, and the executable inside is named after the description.
            string productFolder = product.Description() + (product == SolroraSoftwareNames.iDITCH ? string.Empty : " 2"); 

            return Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + "\\SOLRORA\\" + productFolder + "\\" + product.Description() + ".exe";
        }

        public static string CommonDataFolder => Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\SOLRORA\\Common";

        public static string CurverUploadTempFolder => TempPath + "\\RCDCurve";
        public static string ShapefileUploadTempFolder => TempPath + "\\Shapefile";
        public static string ShapefilePrescriptionUploadTempFolder => TempPath + "\\ShapefilePrescription";
        public static string SampleProjectTempFolder => TempPath + "\\Sample";

        public static string ShapefileFromJdocTempFolder
        {
            get
            {
                var shapefileFromJDocTempFolder = TempPath + "\\shapefileFromJdoc";

                // Unlike the other temp subfolders, this one is created on first use.
                if (!Directory.Exists(shapefileFromJDocTempFolder))
                {
                    Directory.CreateDirectory(shapefileFromJDocTempFolder);
                }

                return shapefileFromJDocTempFolder;
            }
        }
    }
}
