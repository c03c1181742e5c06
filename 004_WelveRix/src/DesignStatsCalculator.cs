using CommonLib;
using CommonLib.HelperCode;
using WelveRix.Helpers;
using WelveRix.Models;
using MapLib;
using NGettext.Wpf;
using System.Collections.ObjectModel;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace WelveRix
{
    public class DesignStatsCalculator
    {
        public static readonly string HEADLINEELEMENT = "_";

        public static LogActivity GenerateAndLogStats(AppModel appModel, IEnumerable<DrainLine> drainsApplied = null)
        {
            var stats = GenerateStats(appModel, drainsApplied);
            return LogStats(appModel, stats);
        }

        public static LogActivity LogStats(AppModel appModel, LogActivity stats)
        {
            LorvaLioProjectVariablesV2 projectVariables = appModel.ProjectVariables;
            var selectedRegion = projectVariables.Temp.SelectedRegion;
            if (selectedRegion != null)
            {
                var earthWorks = CutFill.Calculate(appModel, selectedRegion);
                var regionStats = new LogActivity() { Title = stats.Title, Outcome = FormatEarthworksStats(earthWorks, projectVariables), Settings = stats.Settings };
                selectedRegion.Stats = regionStats.ToString();
            }
            else
            {
                foreach (var selectableRegion in projectVariables.PolyRegions)
                {
                    var earthWorks = CutFill.Calculate(appModel, selectableRegion);
                    var regionStats = new LogActivity() { Title = stats.Title, Outcome = FormatEarthworksStats(earthWorks, projectVariables), Settings = stats.Settings };
                    selectableRegion.Stats = regionStats.ToString();
                }
            }

            RasterStoreFast cutFillRaster = null;
            if ((projectVariables.SurfaceRasterStoresHistory.Current?.TryGetValue(SurfaceLayerTypesV2.CutAndFill, out cutFillRaster) ?? false) && cutFillRaster != null)
            {
                var cutFillStats = MapLib.Models.CutFillStats.Calculate(cutFillRaster);
                projectVariables.Temp.CutFillStats = cutFillStats;
            }

            appModel.ProjectVariables.ActivityLog.Add(stats);
            return stats;
        }

        public static LogActivity GenerateStats(AppModel appModel, IEnumerable<DrainLine> drainsApplied = null)
        {
            LorvaLioProjectVariablesV2 projectVariables = appModel.ProjectVariables;

            LogActivity stats = new LogActivity();
            var cutFillRaster = projectVariables.SurfaceRasterStoresHistory.Current?.GetValueIfExist(SurfaceLayerTypesV2.CutAndFill);
            if (cutFillRaster != null) { stats.Outcome = FormatEarthworksStats(cutFillRaster, projectVariables); }

            switch (projectVariables.Temp.CurrentWizardStep)
            {
                case LorvaLioWizardSteps.SurfaceCreationStep:
                    {
                        stats.Title = Translation._("Surfaced");
                        stats.Settings =
                              Translation._("Elevation radius:") + " " + projectVariables.SurfacingSearchDistanceElevation + Environment.NewLine
                            + Translation._("Drain radius:") + " " + projectVariables.SurfacingSearchDistanceDrains + Environment.NewLine
                            + Translation._("Pixel Size:") + " " + appModel.ApplicationSettings.SurfacePixelSize;

                        break;
                    }
                case LorvaLioWizardSteps.DesignStep:
                    {
                        stats.IsDesignActivity = true;
                        switch (projectVariables.Temp.CurrentDesignType)
                        {
                            case LorvaLioDesignTypes.BestFit:
                                {
                                    stats.Title = Translation._("Best Fit (Plane setup)");
                                    stats.Settings = projectVariables.Temp.BestFitParameters.ToStringForActivityLog(appModel.ApplicationSettings.SlopeDisplay);
                                    stats.Settings += Environment.NewLine + Translation._("Cut/Fill target ratio:") + " " + projectVariables.CutFillRatio;
                                    stats.Settings = addGlobalDesignSettings(projectVariables, stats.Settings, true);
                                    break;
                                }
                            case LorvaLioDesignTypes.MultiFit:
                                {
                                    stats.Title = Translation._("Multi Fit (Strip parameters)");
                                    stats.Settings = projectVariables.Temp.SlopeVariables.ToStringForActivityLog(appModel.ApplicationSettings.SlopeDisplay);
                                    stats.Settings += Environment.NewLine + Translation._("Cut/Fill target ratio:") + " " + projectVariables.CutFillRatio;
                                    stats.Settings = addGlobalDesignSettings(projectVariables, stats.Settings, true);
                                    break;
                                }
                            case LorvaLioDesignTypes.Smooth:
                                {
                                    stats.Title = Translation._("Smooth");
                                    stats.Settings = projectVariables.Temp.SmoothParameters.ToStringForActivityLog();
                                    if (!projectVariables.Temp.SmoothParameters.UseMaxSlopeSmooth)
                                    {
                                        stats.Settings += Environment.NewLine + Translation._("Cut/Fill target ratio:") + " " + projectVariables.CutFillRatio;
                                    }

                                    stats.Settings = addGlobalDesignSettings(projectVariables, stats.Settings, !projectVariables.Temp.SmoothParameters.UseMaxSlopeSmooth);

                                    break;
                                }
                            case LorvaLioDesignTypes.Offset:
                                {
                                    stats.Title = Translation._("Offset");
                                    stats.Settings = Translation._("Offset:") + " " + projectVariables.Temp.OffSetValue.FormatAsChosenLengthUnits("F2");
                                    stats.Settings = addGlobalDesignSettings(projectVariables, stats.Settings);

                                    break;
                                }
                            case LorvaLioDesignTypes.SurfaceDrains:
                                {
                                    stats.Title = Translation._("Designed Drains");

                                    if (drainsApplied != null)
                                    {
                                        var drainStats = new List<string>();
                                        foreach (var d in appModel.ProjectVariables.CurrentDrains)
                                        {
                                            drainStats.Add(d.ToStringForActivityLog());
                                        }
                                        stats.Settings = String.Join(Environment.NewLine + Environment.NewLine, drainStats);
                                        if (projectVariables.Temp.UseDrainsCutFillRatio && !projectVariables.AnyDrainBattersLocked)
                                        {
                                            stats.Settings += Environment.NewLine + Translation._("Cut/Fill target ratio:") + " " + projectVariables.CutFillRatio;
                                        }
                                        stats.Settings = addGlobalDesignSettings(projectVariables, stats.Settings, projectVariables.Temp.UseDrainsImport && !projectVariables.AnyDrainBattersLocked);
                                    }
                                    else
                                    {
                                        Telemetry.Warn("No drains supplied. Something wong?");
                                    }
                                    break;
                                }
                            case LorvaLioDesignTypes.AutoDrains:
                                {
                                    stats.Title = Translation._("Auto Drains");
                                    stats.Outcome = Translation._("Outcome") + Environment.NewLine +
                                        StringExtensions.Repeat(HEADLINEELEMENT, 41) + Environment.NewLine +
                                        Translation._("Created auto drains:") + projectVariables.Drains.Count(d => d.IsAutodrain);
                                    stats.Settings = projectVariables.AutoDrains.ToStringForActivityLog();
                                    break;
                                }
                            case LorvaLioDesignTypes.PatternDrains:
                                {
                                    stats.Title = Translation._("Pattern Drains");
                                    stats.Outcome = Translation._("Outcome") + Environment.NewLine +
                                        StringExtensions.Repeat(HEADLINEELEMENT, 41) + Environment.NewLine +
                                        Translation._("Created pattern drains:") + " " + drainsApplied.Count();
                                    stats.Settings = projectVariables.PatternDrains.ToStringForActivityLog();
                                    break;
                                }
                            case LorvaLioDesignTypes.ManualDrains:
                                {
                                    stats.Title = Translation._("Manual Drains");
                                    stats.Outcome = Translation._("Outcome") + Environment.NewLine +
                                        StringExtensions.Repeat(HEADLINEELEMENT, 41) + Environment.NewLine +
                                        Translation._("Created manual drain") + drainsApplied.FirstOrDefault().Name + Environment.NewLine +
                                        Translation._("Length:") + " " + appModel.ProjectVariables.Temp.ManualDrainLength.FormatAsChosenLengthUnits("F2") + Environment.NewLine +
                                        Translation._("Nodes:") + " " + appModel.ProjectVariables.Temp.ManualDrainNodes.Count();
                                    break;
                                }
                            case LorvaLioDesignTypes.Levees:
                                {
                                    stats.Title = Translation._("Levees");
                                    stats.Outcome = null;
                                    stats.Settings = appModel.ProjectVariables.ContoursCreationModel.ToStringForActivityLog();
                                    break;
                                }
                        }
                        break;
                    }
            }
            CacheUtil.CacheValues(appModel.ProjectVariables);
            return stats;
        }

        private static string addGlobalDesignSettings(LorvaLioProjectVariablesV2 projectVariables, string settings, bool useImport = false)
        {
            settings += Environment.NewLine;

            if (useImport)
            {
                settings += Translation._("Chosen import:") + " " + projectVariables.ImportVolume.FormatAsChosenVolumeUnits("F2") + Environment.NewLine;
            }

            settings += Translation._("Applied to region:") + " " + (projectVariables.Temp.SelectedRegion == null ? AppModel.WHOLE_FIELD : projectVariables.Temp.SelectedRegion.Name) + Environment.NewLine
                + Translation._("Applied To:") + " " + (projectVariables.Temp.UseDesignSurface ? Translation._("Design") : Translation._("Elevation"));
            return settings;
        }

        public static string FormatEarthworksStats(RasterStoreFast cutFillRaster, LorvaLioProjectVariablesV2 projectVariables)
        {
            if (cutFillRaster == null) { return String.Empty; }
            var stats = MapLib.Models.CutFillStats.Calculate(cutFillRaster);
            return FormatEarthworksStats(stats, projectVariables);
        }

        public static string FormatEarthworksStats(MapLib.Models.CutFillStats cutFillStats, LorvaLioProjectVariablesV2 projectVariables)
        {
            var outcomeLocal = cutFillStats.ImportVolume;
            var totalAreaLocal = cutFillStats.Area.SquareMeters2ChosenAreaUnits();
            var areaOfCutLocal = cutFillStats.AreaOfCut.SquareMeters2ChosenAreaUnits();
            var maxCutM = cutFillStats.MaxCut.Meters2ChosenLengthUnits();
            var areaOfFillLocal = cutFillStats.AreaOfFill.SquareMeters2ChosenAreaUnits();
            var maxFillM = cutFillStats.MaxFill.Meters2ChosenLengthUnits();
            var volCut = Math.Abs(cutFillStats.VolumeOfCut).CubicMeters2ChosenVolumeUnits();
            var volFill = cutFillStats.VolumeOfFill.CubicMeters2ChosenVolumeUnits();
            var import = outcomeLocal.CubicMeters2ChosenVolumeUnits();
            string lengthUnitAbbrev = Units.CurrentLengthUnitAbbreviation();
            string areaUnitAbbrev = Units.CurrentAreaUnitAbbreviation();
            string volUnitAbbrev = Units.CurrentSolidVolumeUnitAbbreviation();
            var HEADLINE_STRING = Translation._("Earth works details");

            var sb = new System.Text.StringBuilder();
            sb.AppendLine(HEADLINE_STRING);
            sb.AppendLine(StringExtensions.Repeat(HEADLINEELEMENT, 41));
            sb.AppendLine(Translation._("Total area:") + " " + totalAreaLocal.ToString("F1") + " " + areaUnitAbbrev);

            var drainAmount = 0.0;
            if (projectVariables.Drains?.Any() ?? false)
            {
                foreach (var drain in projectVariables.Drains)
                {
                    drainAmount += CommonLib.HelperCode.PolyLineUtils.Length(drain.Points).Meters2ChosenLengthUnits();
                }
                sb.AppendLine(Translation._("Total drain length") + String.Format(": {0}{1}", Math.Round(drainAmount, 2), Units.CurrentLengthUnitAbbreviation()));
            }

            sb.AppendLine(Translation._("Total cut area:") + " " + areaOfCutLocal.ToString("F1") + " " + areaUnitAbbrev);
            sb.AppendLine(Translation._("Max cut:") + " " + maxCutM.ToString("F2") + " " + lengthUnitAbbrev);
            sb.AppendLine(Translation._("Total fill area:") + " " + areaOfFillLocal.ToString("F1") + " " + areaUnitAbbrev);
            sb.AppendLine(Translation._("Max fill:") + " " + maxFillM.ToString("F2") + " " + lengthUnitAbbrev);
            sb.AppendLine(Translation._("Total cut volume:") + " " + volCut.ToString("F0") + " " + volUnitAbbrev + " (" + (volCut / totalAreaLocal).ToString("F1") + "  " + volUnitAbbrev + "/" + areaUnitAbbrev + ")");
            sb.AppendLine(Translation._("Total fill volume:") + " " + volFill.ToString("F0") + " " + volUnitAbbrev + " (" + (volFill / totalAreaLocal).ToString("F1") + "  " + volUnitAbbrev + "/" + areaUnitAbbrev + ")");
            if (0 != AppModel.Instance.ApplicationSettings.EstimatedCost)
            {
                double cost = (AppModel.Instance.ApplicationSettings.EstimatedCost).CubicMeters2ChosenVolumeUnits() * Math.Abs(volCut);
                sb.AppendLine(Translation._("Estimated cost:") + " " + AppModel.Instance.ApplicationSettings.Convert2CustomCurrency(cost));
            }
            var ratio = ((cutFillStats.VolumeOfFill == 0) || (cutFillStats.VolumeOfCut) == 0) ? "---" : Math.Abs(Math.Abs(cutFillStats.VolumeOfCut) / cutFillStats.VolumeOfFill).ToString("F2");
            sb.AppendLine(Translation._("Actual cut/fill ratio:") + " " + ratio);

            return sb.ToString();
        }
    }
}
