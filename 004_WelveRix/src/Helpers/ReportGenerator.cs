/*
 * Builds a printable field report and turns it into a PDF. GeneratePDFReportAsync asks the user
 * for a PDF path and creates a fresh temporary folder. It then calls GenerateHTMLOutput, which
 * renders the surface rasters, levee and drain maps, region maps and text sections into PNG and
 * BMP files plus one HTML page in that folder. convertHTMLToPdf hands that page to the wkhtmltopdf
 * converter, and the folder is deleted afterwards. displayRaster and writeImageOut append image
 * markup to a shared StringBuilder, and createRegionIndicationBitmap composites one region over
 * the whole field; failures become message boxes and telemetry, and a null HTML path stops the
 * conversion.
 */
using CommonLib.HelperCode;
using CommonWindows.Extensions;
using WelveRix.Controls;
using WelveRix.Models;
using MapLib;
using Microsoft.Win32;
using NGettext.Wpf;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Web;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Text.RegularExpressions;
using TrackMap3D;
using WkHtmlToXSharp;

namespace WelveRix.Helpers
{
    /// <summary>
    /// Holds no per-instance state; all work goes through static methods, and the static converter
    /// field is the only thing kept between calls.
    /// </summary>
    public class ReportGenerator
    {
        /// <summary>
        /// Runs once before the class is first used, so the native bundles are registered before
        /// any converter is created; by the rule below, the 64-bit bundle is tried before the
        /// 32-bit one.
        /// </summary>
        static ReportGenerator()
        {
            // Register the different library bundles.
            // Order matters. The last one registered will be checked first.
            WkHtmlToXLibrariesManager.Register(new Win32NativeBundle());
            WkHtmlToXLibrariesManager.Register(new Win64NativeBundle());
        }

        /// <summary>
        /// Saves the HTML output to a file
        /// </summary>
        public static async Task GeneratePDFReportAsync(ObservableDictionaryCloneable<SurfaceLayerTypesV2, RasterStoreFast> current, string wholeFieldStats, IEnumerable<LogActivity> activityLog, IEnumerable<PolyRegion> polyRegions, ContourCollection contourCollection, IEnumerable<DrainLine> drainLines, LorvaLioCutFillColorSchemesV2 cutFillColorScheme, double zeroCutFillRange, double? gridLinesSpacing = null)
        {
            // Declared outside the try so both catch blocks can test it. It stays empty if the
            // dialog is cancelled or throws, and File.Exists on an empty path returns false.
            var pdfPath = string.Empty;
            try
            {
                // The suggested name joins a translated label with the current time in round-trip
                // ("o") format, so each suggestion differs from the last.
                var sfd = new SaveFileDialog()
                {
                    Title = Translation._("Save records to PDF"),
                    // defaultExt doesn't work unless we include it in the filter too.
                    DefaultExt = ".pdf",
                    Filter = "PDF files (.pdf)|*.pdf",
                    AddExtension = true,
                    CheckPathExists = true,
                    FileName = FileHelpers.MakeValidFileName(Translation._("SOLRORA Software Design") + " " + DateTime.Now.ToString("o")),
                };

                // Show save file dialog box
                var result = sfd.ShowDialog(CommonLib.HelperCode.ActiveWindow.Get);

                // Process save file dialog box results
                if (result == true)
                {
                    // ShowDialog returns a nullable bool, so a cancel (false) or null skips the
                    // whole report and the method ends without any message.
                    pdfPath = sfd.FileName;
                    // The telemetry scope spans generation, conversion and the final prompt;
                    // t.Success is cleared only when the HTML step returns null.
                    using (var t = CommonLib.Telemetry.TrackFunction("Print"))
                    {
                        // need to wait until temp folder is gone so we can create a new one
                        //   must use a unique temp folder.  The html/pdf conversion process will freeze if you try to reuse the same one
                        var tempFolder = Path.Combine(Path.GetTempPath(), FileHelpers.MakeValidFileName(Translation._("SOLRORA Software Design") + " " + DateTime.Now.ToString("o")));
                        // The "o" timestamp carries fractional seconds, so sleeping 100 ms and
                        // rebuilding the name gives a different folder; the loop only ends on a
                        // name that does not exist yet.
                        while(Directory.Exists(tempFolder))
                        {
                            System.Threading.Thread.Sleep(100);
                            tempFolder = Path.Combine(Path.GetTempPath(), FileHelpers.MakeValidFileName("SOLRORA Software Design " + DateTime.Now.ToString("o")));
                        }

                        // The finally block removes the temp folder and all its images whether
                        // conversion succeeds, throws or returns early.
                        try
                        {
                            // The activity log is HTML-encoded here because GenerateHTMLOutput
                            // pastes it into a pre block unchanged; a null log ends up null or
                            // empty, and that section is then skipped.
                            string output = await ReportGenerator.GenerateHTMLOutput(
                                current, wholeFieldStats, HttpUtility.HtmlEncode(activityLog?.ToStringForReporting()), polyRegions, contourCollection, drainLines, cutFillColorScheme, zeroCutFillRange, tempFolder, gridLinesSpacing: gridLinesSpacing);

                            // A null result means GenerateHTMLOutput has already shown the user a
                            // message, so only the telemetry is marked failed and no PDF is
                            // written.
                            if (string.IsNullOrEmpty(output))
                            {
                                t.Success = false;
                                return;
                            }
                            // output is the path of the HTML file, not its markup; image quality
                            // is fixed at 100.
                            convertHTMLToPdf(output, pdfPath, 100);
                        }
                        finally
                        {
                            if (Directory.Exists(tempFolder))
                            {
                                Directory.Delete(tempFolder, true);
                            }
                        }

                        // Reached only after a successful conversion; answering Yes opens Explorer
                        // with the new PDF selected.
                        if (MessageBoxHelper.Show(Translation._("A PDF report has been created at") + " " + pdfPath + Environment.NewLine + Translation._("Would you like to browse to the file location?"), Translation._("Report creation finished"), MessageBoxButton.YesNo, MessageBoxImage.Asterisk) == MessageBoxResult.Yes)
                        {
                            Process.Start("explorer.exe", "/select, \"" + pdfPath + "\"");
                        }
                        return;
                    }
                }
            }
            catch (DllNotFoundException ex)
            {
                // The loader's own message is the fallback text when the runtime check cannot
                // explain the failure.
                var message = ex.Message;
                // A missing native DLL may come from a missing Visual C++ runtime, so the registry
                // check decides which message the user sees.
                if (!IsVC2015OrGreaterInstalled())
                {
                    message = Translation._("It is possible your system is missing some needed code. We recommend you download and install the latest version of the Microsoft Visual C++ runtime. Check with SOLRORA for more information if you are not able to do this.");
                    CommonLib.Telemetry.TrackException(ex, true, ("info", "User was informed that updated VC++ is missing"));
                }
                // Note: if VC++ is installed we don't know why the particular DLL failed to load.
                //   We still want telemetry to know its event occurred so we know we have a problem
                MessageBoxHelper.ShowNonblocking(message, Translation._("There was a problem creating PDF"));
                // This runs in both branches, so when the runtime is missing the exception is
                // tracked twice, once with the extra info tag.
                CommonLib.Telemetry.TrackException(ex, true);
            }
            catch (Exception ex)
            {
                // An existing PDF that cannot be written is reported as a file-in-use problem and
                // returns without telemetry. Every other failure shows its message and is tracked,
                // including the wrapped surface-map errors thrown by displayRaster.
                if ((ex is IOException || ex is UnauthorizedAccessException) && File.Exists(pdfPath))
                {
                    MessageBoxHelper.ShowNonblocking(Translation._("Can't access to {0}.", Path.GetFileName(pdfPath)) + Environment.NewLine + Translation._("Please check this file is opened by another program."));
                    return;
                }
                else
                {
                    MessageBoxHelper.ShowNonblocking(Translation._("There was a problem creating PDF:") + " " + ex.Message);
                }
                CommonLib.Telemetry.TrackException(ex);
            }
        }

        /// <summary>
        /// Scans the installer dependency keys under HKLM for a Visual C++ runtime from 2015 or
        /// later. For example, a DisplayName of "Microsoft Visual C++ 2015-2022 Redistributable
        /// (x64)" matches the prefix, contains no excluded year and returns true, while one
        /// containing 2013 is skipped. Returns false if the parent key is absent or nothing
        /// qualifies.
        /// </summary>
        public static bool IsVC2015OrGreaterInstalled()
        {
            string uninstallKey = @"SOFTWARE\Classes\Installer\Dependencies";
            var excludeYears = new string[] { "2005", "2008", "2010", "2012", "2013" };
            using (var parentKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(uninstallKey))
            {
                if (parentKey == null)
                {
                    return false;
                }

                // Subkeys whose names contain dotnet or microsoft, in any letter case, are
                // filtered out before they are opened; for the rest only the DisplayName value is
                // tested.
                foreach (var keyName in parentKey.GetSubKeyNames().Where(n => !n.ToLower().Contains("dotnet") && !n.ToLower().Contains("microsoft")))
                {
                    using (var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(uninstallKey + "\\" + keyName))
                    {
                        //returns the display name value for the given installed program.
                        var displayName = key.GetValue("DisplayName")?.ToString();
                        if (string.IsNullOrEmpty(displayName))
                        {
                            continue;
                        }

                        // The escaped plus signs make the pattern match the literal text "C++ 20",
                        // so any 20xx release passes this first test.
                        if (Regex.IsMatch(displayName, @"Microsoft Visual C\+\+ 20"))
                        {
                            var hasYear = false;
                            foreach (var year in excludeYears)
                            {
                                // The years are plain digits, so IsMatch works here as a substring
                                // test on the display name.
                                if (Regex.IsMatch(displayName, year))
                                {
                                    hasYear = true;
                                    break;
                                }
                            }
                            // Move to the next instance if matched a year we don't want
                            if (hasYear)
                            {
                                continue;
                            }
                            // Else, we found a valid version we can use.
                            return true;
                        }
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Public and static, so it holds the converter from the most recent conversion; each call
        /// to convertHTMLToPdf replaces it with a new instance.
        /// </summary>
        public static IHtmlToPdfConverter converter;
        /// <summary>
        /// Reads the whole HTML file into memory, converts it in one call and writes the PDF bytes,
        /// replacing any existing file at pdfPath. The markup is passed as a string, and the images
        /// it references are given by absolute temp-folder paths.
        /// </summary>
        private static void convertHTMLToPdf(string htmlPath, string pdfPath, int imageQuality = 100)
        {
            // A null, empty or missing path throws, and the caller's general catch turns that into
            // a message box.
            if (string.IsNullOrEmpty(htmlPath) || !File.Exists(htmlPath))
            {
                throw new Exception(Translation._("Source HTML file was not found."));
            }
            string HtmlContent = File.ReadAllText(htmlPath);
            converter = new WkHtmlToPdfConverter();
            converter.GlobalSettings.ImageQuality = imageQuality;
            byte[] buf = converter.Convert(HtmlContent);
            File.WriteAllBytes(pdfPath, buf);
        }


        /// <summary>
        /// Writes one HTML page and its images into targetFolder and returns the page's path, or
        /// null after a message if a region image or the page cannot be written. The three required
        /// layers are read before the background task starts; the As Applied layers are optional.
        /// Sections appear in order: elevation, design, cut and fill, as-applied layers, field
        /// stats, levees, drains, each live region, activity log.
        /// </summary>
        public static async Task<string> GenerateHTMLOutput(ObservableDictionaryCloneable<SurfaceLayerTypesV2, RasterStoreFast> current, string wholeFieldStats, string activityLog, IEnumerable<PolyRegion> polyRegions, ContourCollection contourCollection, IEnumerable<DrainLine> drainLines, LorvaLioCutFillColorSchemesV2 cutFillColorScheme, double zeroCutFillRange, string targetFolder, double? gridLinesSpacing)
        {
            var elevationRaster = current[SurfaceLayerTypesV2.Elevation];
            var designRaster = current[SurfaceLayerTypesV2.Design];
            var cutFillRaster = current[SurfaceLayerTypesV2.CutFill];
            var elevationAsAppliedRaster = current.GetValueIfExist(SurfaceLayerTypesV2.ElevationAsApplied);
            var cutFullAsAppliedRaster = current.GetValueIfExist(SurfaceLayerTypesV2.CutFillAsApplied);
            // The rendering runs on a thread-pool thread. WPF controls cannot be created there, so
            // displayRaster switches to the UI dispatcher to build its colour key.
            return await Task.Run(() =>
            {
                int height = 0, width = 0;
                BitmapSource bitmap = null;

                // provide a default if not set specifically
                if (!gridLinesSpacing.HasValue || gridLinesSpacing == 0)
                {
                    // A null or zero spacing falls back to a size derived from the elevation
                    // raster. The captured variable is reassigned, so every later cast to double
                    // sees a value.
                    gridLinesSpacing = RasterMorphs.GetDefaultGridSize(elevationRaster);
                }

                // The HTML file name is fixed, so only the fresh folder keeps separate reports
                // apart.
                var outputFile = Path.Combine(targetFolder, "SOLRORA Software.html");
                if (!Directory.Exists(targetFolder))
                {
                    Directory.CreateDirectory(targetFolder);
                }

                var title = Translation._("SOLRORA Software Output");

                StringBuilder sb = new StringBuilder();
                sb.AppendLine("<html>");
                sb.AppendLine("<head>");
                sb.AppendLine("<meta http-equiv=Content-Type content=\"text/html; charset = utf-16\">");
                sb.AppendLine("<title>" + title + "</title>");
                sb.AppendLine("</head>");

                //a css class for phycical page break when saving to PDF
                sb.AppendLine("<style>");
                // Every h2 with class break starts a new PDF page; the first elevation heading
                // leaves it out so it stays under the title.
                sb.AppendLine(".break { page-break-before: always}");
                sb.AppendLine("</style>");

                sb.AppendLine("<body>");
                sb.AppendLine("<center>");
                sb.AppendLine("<hr/>");
                sb.AppendLine("<h1>" + title + " - " + DateTime.Now.ToLongDateString() + "</h1>");
                sb.AppendLine("<hr/>");

                //Raster objects to be rendered out as images
                sb.AppendLine(displayRaster(Translation._("Elevation"), elevationRaster, targetFolder,(double) gridLinesSpacing,false));

                // only add the design to the output if we are not a WotC file
                if (GlobalProperties.ApplicationName != SolroraSoftwareNames.WotC)
                {
                    sb.AppendLine(displayRaster(Translation._("Design"), designRaster, targetFolder, (double)gridLinesSpacing, true));
                }

                // The cut/fill colour table must be set before displayRaster, which reads
                // ContinuousColorTable for the colour key; the table is set even when the section
                // is not shown.
                RasterMorphs.SetContinuousColorTable(cutFillRaster, cutFillColorScheme, zeroCutFillRange);

                if (GlobalProperties.ApplicationName != SolroraSoftwareNames.WotC)
                {
                    sb.AppendLine(displayRaster(Translation._("Cut and Fill"), cutFillRaster, targetFolder, (double)gridLinesSpacing, true));
                }

                // GetValueIfExist yields null for an absent layer, so these sections appear only
                // when as-applied data exists.
                if (elevationAsAppliedRaster != null)
                {
                    sb.AppendLine(displayRaster(Translation._("Elevation As Applied"), elevationAsAppliedRaster, targetFolder, (double)gridLinesSpacing, true));
                }
                if (cutFullAsAppliedRaster != null)
                {
                    sb.AppendLine(displayRaster(Translation._("Cut and Fill As Applied"), cutFullAsAppliedRaster, targetFolder, (double)gridLinesSpacing, true));
                }

                // Overall field metrics
                sb.AppendLine("<br/><br/><br/><pre>");
                // Inserted as is inside a pre block, so its own line breaks and column spacing are
                // kept.
                sb.AppendLine(wholeFieldStats);
                sb.AppendLine("</pre>");

                sb.AppendLine("<br />");

                //contour (LEVEE) summary information
                if (contourCollection?.Contours?.Any() == true)
                {
                    // The null-conditional chain compared with true lets a null collection, a null
                    // Contours list or an empty list skip the whole section.
                    sb.AppendLine("<h2 class='break'>" + Translation._("Levees") + "</h2><pre>");
                    // The levee map is the design surface with gridlines, copied to a
                    // System.Drawing bitmap so the contour shapes can be drawn on it, with the
                    // design envelope mapping map coordinates to pixels.
                    var rasterBitmap = RasterBitmapHelpers.Raster2Bitmap(designRaster, false);
                    // add gridlines
                    WriteableBitmap rasterBitmapWithGridLines = RasterBitmapHelpers.DrawGridLines(designRaster, rasterBitmap, (double)gridLinesSpacing);
                    var bitmap2 = rasterBitmapWithGridLines.ToBitmap();

                    var shapefile = new AnnotationShapes();
                    shapefile.UpdateContourShapes(contourCollection, null);
                    shapefile.AllShapes.Draw(designRaster.Envelope, bitmap2);
                    writeImageOut(targetFolder, (double)gridLinesSpacing, bitmap2, sb);

                    //Output details of all levees (contours)
                    var totalLength = 0d;
                    foreach (var contour in contourCollection.Contours)
                    {
                        // Raw lengths are summed before formatting, so the total is formatted once
                        // in the chosen units rather than built from rounded parts.
                        var sectionLength = contour.Line.LengthOfPolyline();
                        totalLength += sectionLength;

                        sb.AppendLine($"<b>{contour.Label}</b>: {sectionLength.FormatAsChosenLengthUnits()}<br/>");
                    }

                    //total length
                    sb.AppendLine("<b>" + Translation._("Total Length of all levees") + $"</b>: {totalLength.FormatAsChosenLengthUnits()}<br/>");

                    sb.AppendLine("</pre>");
                }

                sb.AppendLine("<br />");

                // drains summary information
                if (drainLines?.Any() == true)
                {
                    sb.AppendLine("<h2 class='break'>" + Translation._("Drains") + "</h2><pre>");
                    var rasterBitmap = RasterBitmapHelpers.Raster2Bitmap(designRaster, false);
                    // add gridlines
                    WriteableBitmap rasterBitmapWithGridLines = RasterBitmapHelpers.DrawGridLines(designRaster, rasterBitmap, (double)gridLinesSpacing);
                    var bitmap2 = rasterBitmapWithGridLines.ToBitmap();

                    // Drains come from their own shape factory, and the resulting shapes are drawn
                    // directly rather than through AllShapes.
                    var shapefile = AnnotationShapes.createDrainLineShapesForPdf(drainLines, null, LorvaLioWizardSteps.ImproveOutput, LorvaLioDesignTypes.AutoDrains, true, false);
                    shapefile.Draw(designRaster.Envelope, bitmap2);
                    writeImageOut(targetFolder, (double)gridLinesSpacing, bitmap2, sb);

                    //Output details of all drains
                    var totalLength = 0d;
                    foreach (var drain in drainLines)
                    {
                        var sectionLength = drain.Points.LengthOfPolyline();
                        totalLength += sectionLength;

                        sb.AppendLine("<b>" + drain.Name + "</b>: " + sectionLength.FormatAsChosenLengthUnits() + "<br/>");
                    }

                    //total length
                    sb.AppendLine("<b>" + Translation._("Total Length of all drains") + "</b>: " + totalLength.FormatAsChosenLengthUnits() + "<br/>");

                    sb.AppendLine("</pre>");
                }
                sb.AppendLine("<hr/>");

                if (polyRegions != null)
                {
                    // The gridded elevation bitmap is built once and reused as the background of
                    // every region image.
                    var elevationBitmap = (RasterBitmapHelpers.Raster2Bitmap(elevationRaster, false));
                    var elevationBitmapWithGridLines = RasterBitmapHelpers.DrawGridLines(elevationRaster, elevationBitmap, (double)gridLinesSpacing);
                    var designRasterSelected = designRaster;

                    //output region images to PDF
                    foreach (var region in polyRegions.Where(r => !r.IsDeleted))
                    {
                        // Deleted regions are filtered out; each remaining region starts on its
                        // own page.
                        sb.AppendLine("<center>");
                        sb.AppendLine("<h2 class='break'>" + Translation._("Region") + $" {region.UserFriendlyId}</h2>");

                        var sizer = -1;
                        var rotataion = -1;
                        // 192 is the alpha of the white wash laid over the whole map (192 of 255,
                        // about three quarters opaque), so the region drawn on top is the only
                        // area in full colour.
                        var bitmapWithGridlinesAndHighlightOnRegion = createRegionIndicationBitmap(designRasterSelected, elevationBitmapWithGridLines, region.SourceRaster, 192, (double)gridLinesSpacing);
                        // The region image is saved as a PNG in the temp folder, named after the
                        // region's UserFriendlyId.
                        var outputFileRegion = Path.Combine(targetFolder, region.UserFriendlyId + ".png");

                        // save the map with the selected region
                        try
                        {
                            bitmapWithGridlinesAndHighlightOnRegion.SaveImage(
                                outputFileRegion, sizer, rotataion, out height, out width, out bitmap);
                        }
                        catch (Exception ex)
                        {
                            // A failed region image aborts the whole report: null goes back to
                            // GeneratePDFReportAsync, which then skips the conversion.
                            MessageBoxHelper.ShowNonblocking(Translation._("There was a problem saving the region map.") + " " + Translation._("Saving has been halted."), "");
                            CommonLib.Telemetry.TrackException(ex);
                            // Halt the export.
                            return null;
                        }

                        sb.AppendLine("<br />");
                        sb.AppendLine("\t<img src='" + outputFileRegion + "' style='width:auto; height: 100%; '/>");
                        sb.AppendLine("</center>");

                        // write the stats
                        sb.AppendLine("<br/><br/><br/><pre>");

                        sb.AppendLine(region.Stats);

                        if (contourCollection?.Contours?.Any() == true)
                        {
                            sb.AppendLine("<br/><h2 >" + Translation._("Levees Stats for region") + "</h2><pre>");

                            //Output details of all levees (contours) only for the selected region
                            var totalLength = 0d;
                            // Only contours whose RegionId equals this region's Id are listed; a
                            // region with none still gets the heading and a zero total.
                            foreach (var contour in contourCollection.Contours.Where(c => c.RegionId == region.Id))
                            {
                                var sectionLength = contour.Line.LengthOfPolyline();
                                totalLength += sectionLength;

                                sb.AppendLine($"<b>{contour.Label}</b>: {sectionLength.FormatAsChosenLengthUnits()}<br/>");
                            }

                            //total length
                            sb.AppendLine("<b>" + Translation._("Total Length of all contours") + $"</b>: {totalLength.FormatAsChosenLengthUnits()}<br/>");
                            sb.AppendLine("</pre>");
                        }

                        sb.AppendLine("</pre>");
                    }
                }

                if (!string.IsNullOrEmpty(activityLog))
                {
                    sb.AppendLine($"<h2 class='break'>{Translation._("Activity Log")}</h2><pre>");
                    sb.AppendLine("<br/><pre>");
                    // The em dash is written as a numeric entity, like the degree sign below, so
                    // the converter receives only ASCII for it.
                    sb.AppendLine(activityLog.Replace("—", "&#8212;"));
                    sb.AppendLine("</pre>");
                }

                sb.AppendLine("</body>");
                sb.AppendLine("</html>");

                var html = sb.ToString();

                // We can't trust converting the degree character in some tools.
                //   Lets convert it to its HTML entity: https://www.w3schools.com/charsets/ref_html_utf8.asp
                html = html.Replace("°", "&deg;");

                // If WriteAllTextWithRetry still fails, the exception is tracked, the user sees
                // the path and message, and null stops the PDF step.
                try
                {
                    // Write the HTML string to a file
                    FileHelpers.WriteAllTextWithRetry(outputFile, html);
                }
                catch (Exception ex)
                {
                    CommonLib.Telemetry.TrackException(ex);
                    MessageBoxHelper.ShowNonblocking($"Problem writing {outputFile}" + Environment.NewLine + $"Exception: {ex.Message}");
                    return null;
                }

                // Return HTML filename
                return outputFile;
            });
        }

        /// <summary>
        /// Returns an HTML fragment holding a heading with the length unit, the gridded surface
        /// image with its grid label, and a colour key PNG. Bitmap errors are tracked and rethrown
        /// as a translated message naming the surface, which reaches the user through the general
        /// catch in GeneratePDFReportAsync.
        /// </summary>
        private static string displayRaster(string surfaceName, RasterStoreFast rasterStore, string targetFolder, double gridLinesSpacing, bool addPageBreakBefore=true)
        {
            WriteableBitmap rasterBitmapWithGridLines;
            try
            {
                // set up a new canvas for the 2D field view
                var rasterBitmap = RasterBitmapHelpers.Raster2Bitmap(rasterStore);
                // add gridlines
                rasterBitmapWithGridLines = RasterBitmapHelpers.DrawGridLines(rasterStore, rasterBitmap, (double)gridLinesSpacing);
            }
            catch (Exception ex)
            {
                CommonLib.Telemetry.TrackException(ex);
                throw new Exception(Translation._("There was a problem saving the surface map.") + Environment.NewLine + Translation._("Name") + " : " + surfaceName);
            }

            // Invoke blocks the background task until the UI thread has built, laid out and saved
            // the key, then hands back the PNG path.
            var keyPngPath = Application.Current.Dispatcher.Invoke(() =>
            {
                var colorbarKey = new CtrlColorbarKeyForPrinting();
                // The minimum and maximum from ZStatistics are in meters; they are converted to
                // the chosen units and rounded to 0.01 for the key labels.
                colorbarKey.SetValues(
                    Units.Meters2ChosenLengthUnits(rasterStore.ZStatistics.Minimum).RoundToNearest(.01),
                    Units.Meters2ChosenLengthUnits(rasterStore.ZStatistics.Maximum).RoundToNearest(.01),
                    rasterStore.ContinuousColorTable);

                // The control is not in any window, so Measure, Arrange and UpdateLayout at 300 by
                // 50 give it a size before ToPng renders it.
                colorbarKey.Measure(new System.Windows.Size(300, 50));
                colorbarKey.Arrange(new System.Windows.Rect(new System.Windows.Size(300, 50)));
                colorbarKey.UpdateLayout();
                // The file is named after the surface, for example "ElevationKey.png", so it
                // follows the translated surface name.
                var pngPath = Path.Combine(targetFolder, surfaceName + "Key.png");

                //create a Memory Stream to hold the png bytes
                using (var ms = colorbarKey.ToPng())
                {
                    //Write the stream contents out to a file on the disk
                    FileHelpers.WriteMemoryStreamToDisk(pngPath, ms);
                }
                return pngPath;

            });

            StringBuilder sb = new StringBuilder();

            // With no page break the surface gets a rule and a plain heading and stays on the
            // current page, as the elevation map does under the title.
            if( addPageBreakBefore)
            {
                sb.AppendLine("<h2 class='break'>" + surfaceName + " (" + Units.CurrentLengthUnitAbbreviation() + ")</h2>");
            }
            else
            {
                sb.AppendLine("<hr />");
                sb.AppendLine("<h2>" + surfaceName + " (" + Units.CurrentLengthUnitAbbreviation() + ")</h2>");
            }

            // The map image is appended before the key, so the key sits below the map.
            writeImageOut(targetFolder, gridLinesSpacing, rasterBitmapWithGridLines.ToBitmap(), sb);

            sb.AppendLine("<br />");

            sb.AppendLine("<img src='" + keyPngPath + "'/>");

            return sb.ToString();
        }

        /// <summary>
        /// Saves the bitmap as a randomly named BMP in targetFolder, then appends an img tag sized
        /// to the page and a right-aligned grid label.
        /// </summary>
        private static void writeImageOut(string targetFolder, double gridLinesSpacing, System.Drawing.Bitmap bitmap, StringBuilder sb)
        {
            // The spacing is converted from meters and repeated on both sides; with a spacing of
            // 5, meters as the chosen unit and "m" as its abbreviation, the label reads "5m x 5m".
            var gridDetails = string.Format("{0}{1} x {0}{1}", Units.Meters2ChosenLengthUnits(gridLinesSpacing), Units.CurrentLengthUnitAbbreviation());

            // A random name keeps the several images of one report from overwriting each other;
            // they are removed with the folder.
            var tempImageToDisk = Path.Combine(targetFolder, Path.GetRandomFileName() + ".bmp");
            bitmap.Save(tempImageToDisk);

            //output the annotated design
            double height = 800;
            double width = 1000;
            // Trace of the sizing test, which compares 800/1000 = 0.8 with the bitmap's
            // width/height. A 2000 x 1000 bitmap (2.0) gives width 800 and height 400; a 500 x
            // 1000 bitmap (0.5) takes the other branch and gives width 500 and height 1000.
            double newHeight, newWidth;
            //resize the image to fit a page
            if ((height / width) <= ((double)bitmap.Width / bitmap.Height))
            {
                newWidth = height;
                newHeight = (bitmap.Height * height) / bitmap.Width;
            }
            else
            {
                newWidth = ((bitmap.Width * width) / bitmap.Height);
                newHeight = width;
            }

            sb.AppendLine("<br />");
            // The computed sizes go into the height and width attributes, and src is the absolute
            // BMP path.
            sb.AppendLine(string.Format("\t<img src='{0}' height='{1}px' width='{2}px' />", tempImageToDisk, newHeight, newWidth));
            sb.AppendLine("<div  style='width: 100%;text-align: right;'>" + gridDetails + "</div>");
        }

        /// <summary>
        /// Returns a bitmap the size of elevationBitmap with three layers: the full map, a white
        /// wash whose alpha is nonRegionTransparency, and the gridded region image drawn at the
        /// region's position. Both rasters' envelopes map world coordinates to pixel positions.
        /// </summary>
        private static BitmapSource createRegionIndicationBitmap(RasterStoreFast baseElevationRaster, BitmapSource elevationBitmap, RasterStoreFast regionRaster, byte nonRegionTransparency, double gridLinesSpacing) {
            //convert our raster to a  bitmap (so it can be overlayed on another bitmap) and add gridlines
            var appendedRegionRaster = RasterMorphs.MergeRasters(baseElevationRaster.Envelope, new[] { regionRaster });
            var regionBitmap = appendedRegionRaster.Raster2Bitmap();
            var regionBitmapWithGridLines = RasterBitmapHelpers.DrawGridLines(appendedRegionRaster, regionBitmap, gridLinesSpacing);

            var group = new DrawingVisual();
            // Drawing commands collect in the DrawingVisual until dc.Close below; only then can
            // the visual be rendered.
            DrawingContext dc = group.RenderOpen();
            var elevationRect = new Rect(0, 0, elevationBitmap.Width, elevationBitmap.Height);

            //draw entire elevation map
            dc.DrawImage(elevationBitmap, elevationRect);

            //WE can draw a white square over the map to make the rest of the elevation map more transparent
            dc.DrawRectangle(new SolidColorBrush(System.Windows.Media.Color.FromArgb(nonRegionTransparency, 255, 255, 255)), null, new Rect(0, 0, elevationBitmap.Width, elevationBitmap.Height));

            //find position of just the region in the overall map
            var elevationGridEnvelope = baseElevationRaster.Envelope;
            var regionGridEnvelope = appendedRegionRaster.Envelope;
            // Horizontal placement scales world X offsets to pixels: with a base X of 0, a width
            // of 100 and a 500 px bitmap, a region from X 20 to 50 gives a start of 100 and an end
            // of 250.
            var regionStart = (regionGridEnvelope.X - elevationGridEnvelope.X) / elevationGridEnvelope.Width * elevationBitmap.Width;
            var regionEnd = (regionGridEnvelope.X + regionGridEnvelope.Width - elevationGridEnvelope.X) / elevationGridEnvelope.Width * elevationBitmap.Width;

            // Y is flipped because map Y grows upward while pixel rows grow downward. With a base
            // Y of 0, a height of 100 and a 400 px bitmap, a region from Y 60 to 80 gets a top of
            // (100-80)/100*400 = 80 and a bottom of (100-60)/100*400 = 160.
            var regionTop = (elevationGridEnvelope.Y + elevationGridEnvelope.Height - (regionGridEnvelope.Y + regionGridEnvelope.Height)) / elevationGridEnvelope.Height * elevationBitmap.Height;
            var regionBottom = (elevationGridEnvelope.Y + elevationGridEnvelope.Height - regionGridEnvelope.Y) / elevationGridEnvelope.Height * elevationBitmap.Height;

            //now draw it onto the image.
            var regionRect = new Rect(regionStart, regionTop, regionEnd - regionStart, regionBottom - regionTop);
            dc.DrawImage(regionBitmapWithGridLines, regionRect);

            dc.Close();
            // At 96 DPI one device-independent unit equals one pixel, which is how the
            // Width/Height-based rectangles above are placed on a bitmap of PixelWidth by
            // PixelHeight.
            RenderTargetBitmap bmp = new RenderTargetBitmap(elevationBitmap.PixelWidth, elevationBitmap.PixelHeight, 96, 96, PixelFormats.Pbgra32);
            bmp.Render(group);
            return bmp;
        }

    }
}
