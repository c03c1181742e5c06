using CommonLib;
using CommonLib.HelperCode;
using WelveRix.Views.Windows;
using JohnDeereInterface;
using MapLib;
using NGettext.Wpf;
using SharpKml.Base;
using SurfaceLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Web;
using System.Windows;
using static NGettext.Wpf.Translation;

namespace WelveRix.Models
{
    public partial class AppModel : NotifyPropertyChanged
    {
		public async Task<bool> ApplyDrains(IEnumerable<DrainLine> applyTo)
		{
			ProjectVariables.Temp.HasChangedClonedRasterStore = true;
			ProjectVariables.SurfaceRasterStoresHistory.BeginTransaction();
			ProjectVariables.SurfaceRasterStoresHistory.Current.Remove(SurfaceLayerTypesV2.Drains);
			ProjectVariables.SurfaceRasterStoresHistory.Current.Remove(SurfaceLayerTypesV2.DrainsIntersByType);   // If user previously looked at these, they're wrong now 
			// we put the original .Current in 'rasters' for calculations, we do not edit it. 
			var rasters = ProjectVariables.SurfaceRasterStoresHistory.Current;
			var useDesign = ProjectVariables.Temp.UseDesignSurface;
			var originalDns = rasters[SurfaceLayerTypesV2.DesignNoShoulders];					// surface lines are drawn on, but no drains yet
			var currentDesign = rasters[SurfaceLayerTypesV2.Design];
			var existingDesign = ProjectVariables.SurfaceRasterStoresHistory.Previous[SurfaceLayerTypesV2.Design];	// where the original design was. I.e. this..
			//		usually '.Design', unless revert operations have happened, e.g. you reverted to .JustCellTech and then drew again, in which case .Previous is .DesignNoShoulders, whereas .Design is .JustCellTech.


			var drains = applyTo?.ToList() ?? new List<DrainLine>();
			#region Validate first
			foreach (var drain in applyTo)
			{
				// if best fit, validate min / max slope and cut before creating
				if (drain.CreateMethod == DrainCreateMethod.BestFit)
				{
					if (drain.BestFitMinSlopeAsPercent > drain.BestFitMaxSlopeAsPercent)
					{
						MessageBoxHelper.ShowNonblocking(_("Min slope is greater than max slope.") + Environment.NewLine + _("Change the parameters and try again."), _("Error applying {0}", drain.Name), MessageBoxButton.OK, MessageBoxImage.None);
						return false;
					}

					if (drain.BestFitMinCut > drain.BestFitMaxCut)
					{
						MessageBoxHelper.ShowNonblocking(_("Min cut is greater than max cut.") + Environment.NewLine + _("Change the parameters and try again."), _("Error applying {0}", drain.Name), MessageBoxButton.OK, MessageBoxImage.None);
						return false;
					}
				}

				if (drain.BatterAngleUse == false || drain.BatterAnglePercentage == 0)
				{
					if (drain.DrainBottomWidth == 0 )
					{
						MessageBoxHelper.ShowNonblocking(_("Enter Drain Bottom Width or use Backslope."), _("Error applying {0}", drain.Name), MessageBoxButton.OK, MessageBoxImage.None);
						return false;
					}
				}
			}
			#endregion

			// drains crossing the ones being applied; checked afterwards to see whether they were changed
			var drainsWhichWillBeAffected = applyTo.SelectMany(DrainsWhichWillBeAffected).ToList();  

			//find out what the cutfillRatio is
			var cutFillRatio = double.NaN;
			var balanceField = !drains.Any(d => d.ForceBatters) && (ProjectVariables.Temp.UseDrainsCutFillRatio || ProjectVariables.Temp.UseDrainsImport);
			if (balanceField && ProjectVariables.Temp.UseDrainsCutFillRatio && ProjectVariables.Temp.DrainsCutFillRatio > 0)
			{
				cutFillRatio = ProjectVariables.Temp.DrainsCutFillRatio;
			}

			var importVolume = 0d;
			if (balanceField && ProjectVariables.Temp.UseDrainsImport)
			{
				importVolume = ProjectVariables.ImportVolume;
			}


			// Validate rest
			var goesUphillNames = new List<string>();
			var uphillNames = new List<string>();
			var weirdCutsNames = new List<string>();
			foreach (var drain in drains)
			{
				if (drain != null)
				{
					if (drain.DrainBottomWidth < 0)
					{
						drain.DrainBottomWidth = MapperPage_Vellezo.SetDefaultDrainBottomWidth(this);
					}
				}

				if (Permissions.DesignDrains_MutlifitSlopes_Enabled != Permission.Full)
					drain.CreateMethod = DrainCreateMethod.Analytical;

				// check for any roads with positive offsets, or drains with negative offsets
				var isWrongSign = (drain.OverallRoadBatters && drain.LinearOffset < 0) || (drain.OverallDrainBatters && drain.LinearOffset > 0);		// these are 'sanity checks'. So yes, information is discarded, but that's okay.
				if (drain.CreateMethod == DrainCreateMethod.Analytical && isWrongSign)
					uphillNames.Add(drain.Name);

				// check for min/max cut that don't match road/drain
				var isWrongCut = (drain.IsRoad && drain.BestFitMinCut > 0) || (!drain.IsRoad && drain.BestFitMaxCut < 0);		// these are 'sanity checks'. So yes, information is discarded, but that's okay.
				if (drain.CreateMethod == DrainCreateMethod.BestFit && isWrongCut)
					weirdCutsNames.Add(drain.Name);

				if (drain.DrainProfile == null)
				{
					//The settings have changed since DrainProfile was computed. Recalculate it _before_ fitting a plane!
					drain.RecalculateDrainProfileFromSettings(useDesign ? currentDesign : originalDns, existingDesign, ApplicationSettings.LengthType, true);
					if (drain.CreateMethod == DrainCreateMethod.MultiFit && !drain.DidMultiFitSucceed)  // method failed
						return false;
				}
				else if (drain.CreateMethod == DrainCreateMethod.MultiFit)
				{
					var targetSurface = useDesign ? currentDesign : originalDns;
					drain.RecalculateDrainProfileFromSettings(targetSurface, existingDesign, AppModel.Instance.ApplicationSettings.LengthType, true);
					if ((drain.CreateMethod == DrainCreateMethod.MultiFit) && !drain.DidMultiFitSucceed)
						return false;
				}
				drain.RecalculateGoesUphillProperty();
				if (drain.GoesUphill)
					goesUphillNames.Add(drain.Name);
			}

			// Sanity checks:
			if (goesUphillNames.Any() && MessageBoxHelper.Show("'" + string.Join("', '", goesUphillNames) + "' " + Translation.GetPluralString("is not downhill all the way.", "are not downhill all the way.", goesUphillNames.Count, string.Join("', '", goesUphillNames)) + Environment.NewLine + _("Press OK to continue, or Cancel to alter drain parameters."), "Drains", MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK)
				return false;

			if (uphillNames.Any())
			{
				var tooManyDrains = Translation.GetPluralString("has a vertical offset that doesn't match the road/drain/backslope setting.", "have vertical offsets that don't match their road/drain/backslope setting.", uphillNames.Count, string.Join("', '", uphillNames));
				var explanation = _("We expect drains to have negative vertical offsets. If not intended this could produce strange results.{0}Press OK to continue, or Cancel to alter drain parameters.", Environment.NewLine);
				if (MessageBoxHelper.Show("'" + string.Join("', '", uphillNames) + "' " + tooManyDrains + " " + explanation, _("Sanity check."), MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK)
					return false;
			}

			if (weirdCutsNames.Any())
			{
				var tooManyDrains = Translation.GetPluralString("has a min or max cut that doesn't match the road/drain setting.", "have min or max cuts that don't match their road/drain setting.", weirdCutsNames.Count, string.Join("', '", weirdCutsNames));
				var explanation = _("We expect drains to have positive min cuts and roads to have negative max cuts. If not intended this could produce strange results.{0}Press OK to continue, or Cancel to alter drain parameters.", Environment.NewLine);
				if (MessageBoxHelper.Show("'" + string.Join("', '", weirdCutsNames) + "' " + tooManyDrains + " " + explanation, _("Sanity check."), MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK)
					return false;
			}

			using (BusyIndicationStatus.Start(_("Applying drains"), isIndeterminate: true)) //wait cursor and lock out UI
			{
				using (var track = Telemetry.TrackFunction("Applying Drains", this.BusyIndicationStatus, ("Drain Count", drains.Count)))
				{
					track.AddParameter("Cut Fill Ratio", cutFillRatio);
					track.AddParameter("Import Volume", importVolume);

					#region actually recalc the surface
					await Task.Run(() =>
					{
					//apply drains to proper surface
					new DrainApplicator().ApplyDrains(
						useDesign ? currentDesign : originalDns,			// which surface to apply them to
						existingDesign,							// which surface we try to avoid
						drains,
						ApplicationEnvironment.Name == EnvironmentNames.Production,
						cutFillRatio,
						importVolume,
						maximumDrainyness: ApplicationSettings.LengthType == ByteLengthType.CompleteZeroPointSeventyEight ? 399.0 / 1000.0 : 4.99,        // drains might stretch more than this, but it is not guaranteed
						(s, p) => this.ProgressChangedIfMoreThanProportionIndicated(s, p, ApplyDrainsProgressStageIndex, 0.01)
					);
					});
					#endregion
				}
			}
			#region sanity check that results didn't screw up other drains
			var warn = new List<string>();
			foreach (var otherDrain in drainsWhichWillBeAffected)
			{
				double z = currentDesign.GetRasterValueClosestQuad(otherDrain.intersection.Item1);
				if (Math.Abs(z - otherDrain.RasterElevation) > 0.01)    // tolerate some noise.
				{
					var s = $"{otherDrain.IntersectingDrain.Name} raised/lowered by {Units.FormatAsChosenLengthUnits(z - otherDrain.RasterElevation)}";
					if (!warn.Contains(s))
						warn.Add(s);
				}
			}
			if (warn.Any())
				MessageBoxHelper.ShowNonblocking("Some other drains were affected by this operation. You may want to go check they still drain\n" + string.Join("\n", warn));
			#endregion

			return true;
		}
    }
}
