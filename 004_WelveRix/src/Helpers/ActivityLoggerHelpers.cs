/*
 * Records user activities as LogActivity entries and renders them as report text, each entry a
 * ruled block with title, timestamp, settings and outcome. LatestDesignInfo builds the page design
 * summary in three steps. First it takes the newest design entry, or failing that the newest entry
 * mentioning "Earth works". Then it adds per-region stats, and finally whole-field earthworks
 * figures from the app's project. If the earthworks raster is missing, it is calculated first, so
 * building this text can change project state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows;
using MapLib;

using static NGettext.Wpf.Translation;

namespace WelveRix.Helpers
{
    public static class LogActivityExtensions
    {
        public static string ToStringForReporting(this IEnumerable<LogActivity> activities)
        {
            // Each entry's text already starts with a rule line, so a single newline between
            // entries still separates them visually.
            return string.Join(Environment.NewLine, activities.Select(a => a.ToString()));
        }
    }


    public class LogActivity
    {
        /// <summary>
        /// Time of recording is not strictly necessary since items are presumed to be in chronological order in the log, but it can be useful to know when the activity was recorded, especially if the log is saved to a file and reviewed later.
        /// </summary>
        public DateTime TimeOfRecording = DateTime.Now;


        public string Title;
        public string Outcome;
        public string Settings;
        
        /// <summary>
        /// This is useful to quickly identify which recent activity should be included in the design info shown on the print pages.
        /// </summary>
        public bool IsDesignActivity { get; set; }




        public override string ToString()
        {
            // Two 40-character rules placed side by side make an 80-underscore separator line.
            string sectionSplitter = new string('_', 40);

            var sb = new StringBuilder();


            sb.AppendLine(sectionSplitter + sectionSplitter);
            sb.AppendLine(Title);
            sb.AppendLine("[" + TimeOfRecording.ToShortDateString() + " " + TimeOfRecording.ToShortTimeString() + "] ");


            if (!string.IsNullOrWhiteSpace(Settings))
            {
                sb.AppendLine(Settings);
                sb.AppendLine();
            }


            if (!string.IsNullOrWhiteSpace(Outcome))
            {
                sb.AppendLine();
                sb.AppendLine(Outcome);
            }


            // trim any whitespace/line-breaks at the end
            string str = sb.ToString();
            // The separator line is always appended first and is not whitespace, so this loop can
            // never empty str and the index stays valid.
            while (char.IsWhiteSpace(str[str.Length - 1]))
                str = str.Remove(str.Length - 1, 1);


            return str;
        }
    }




    public static class ActivityLogExtensions
    {
        /// <summary>
        /// This is used for printing the design on the bottom left of the pages. Either the latest logged design, or the earthworks stats.
        /// </summary>
        public static string LatestDesignInfo(this IEnumerable<LogActivity> logs, IEnumerable<PolyRegion> regions)
        {
            string results = string.Empty;
            string NL = Environment.NewLine;
            string hr = new string('_', 67); //<hr />


            // Dropping null entries lets the IsDesignActivity and ToString calls below run on
            // every remaining entry.
            logs = logs?.Where(log => log != null);


            string logDesign = null;

            if (logs != null && logs.Any())
            {
                string earthWorks = NGettext.Wpf.Translation._("Earth works");
                // The fallback searches each entry's rendered text for the current language's
                // translation of "Earth works".
                var latestDesign = logs.LastOrDefault(log => log.IsDesignActivity) ?? logs.LastOrDefault(log => log.ToString().Contains(earthWorks));

                logDesign = latestDesign?.ToString();

                if (logDesign != null)
                {
                    logDesign = Models.AppModel.MOST_RECENT_DESIGN + NL + hr + logDesign;
                }


                // Regions without Stats are skipped; the query is lazy, so Any and Join each
                // enumerate regions.
                var regionOperations = regions?.Where(r => r?.Stats != null).Select(r => r.Name + NL + hr + r.Stats?.ToString());

                if (regionOperations != null && regionOperations.Any())
                {
                    if (logDesign != null)
                        logDesign += NL + NL + NL;


                    // When no design entry was found, logDesign is null and += yields just the
                    // region text.
                    logDesign += Models.AppModel.REGION_STATS + NL + hr + NL + (string.Join(NL + NL + hr + NL, regionOperations));
                }
            }




            string whileFieldDesign = null;

            var project = Models.AppModel.Instance.ProjectVariables;
            if (project != null)
            {
                if(project.CurrentRaster(SurfaceLayerTypesV2.Earthworks) == null)
                {
                    // The calculation is wrapped in a transaction on the current history store;
                    // when there is no current store, it runs without one.
                    project.SurfaceRasterStoresHistory.Current?.BeginTransaction();
                    CutFill.Calculate(Models.AppModel.Instance, project, true);
                    project.SurfaceRasterStoresHistory.Current?.EndTransaction();
                }


                whileFieldDesign = DesignStatsCalculator.FormatEarthworksStats(project.CurrentRaster(SurfaceLayerTypesV2.Earthworks), project);
            }
                



            // results stays empty unless design or region text exists, and the whole-field text
            // follows the closing rule; with neither, an empty string is returned.
            if (logDesign != null)
            {
                logDesign += NL + NL + NL + hr + NL;
                results = logDesign;
            }

            
            if (whileFieldDesign != null)
            {
                results += Models.AppModel.WHOLE_FIELD + " " + whileFieldDesign;
            }

            return results;
        }
    }
}
